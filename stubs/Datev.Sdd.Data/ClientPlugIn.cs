// Stand-in for DATEV's client plug-in data layer (Datev.Sdd.Data.ClientPlugIn and
// Datev.Sdd.Data.ClientInterfaces), which can't be had on this machine. It serves each contract's
// collection from the file "<contract id>.xml" in the folder named by the environment variable
// DATEV_DATA_DIR; no file, no data. stubs/DatevData holds example data.
using System;
using System.IO;
using System.Xml;
using Datev.Sdd.Data.ClientInterfaces;

namespace Datev.Sdd.Data.ClientInterfaces
{
    public class Request
    {
        public string ElementName { get; }
        public string ContractId { get; }

        public Request(string elementName, string contractId)
        {
            ElementName = elementName;
            ContractId = contractId;
        }
    }

    public class Response : IDisposable
    {
        private readonly string file;

        public Response(string file) { this.file = file; }

        public bool HasData { get { return file != null && File.Exists(file); } }

        public XmlReader CreateReader() { return XmlReader.Create(file); }

        public void Dispose() { }
    }

    public interface IRequestHelper
    {
        Request CreateDataObjectCollectionAccessReadRequest(string elementName, string contractId, string dataEnvironment, string filter);
    }

    public interface IRequestHandler
    {
        Response Execute(Request request);
    }
}

namespace Datev.Sdd.Data.ClientPlugIn
{
    public static class ClientPlugInStartup
    {
        public static void Start() { Proxy.Instance = new Proxy(); }
    }

    public class Proxy : IRequestHelper, IRequestHandler
    {
        public static Proxy Instance { get; internal set; }

        public IRequestHelper RequestHelper { get { return this; } }
        public IRequestHandler RequestHandler { get { return this; } }

        public Request CreateDataObjectCollectionAccessReadRequest(string elementName, string contractId, string dataEnvironment, string filter)
        {
            return new Request(elementName, contractId);
        }

        public Response Execute(Request request)
        {
            string folder = Environment.GetEnvironmentVariable("DATEV_DATA_DIR");
            return new Response(string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, request.ContractId + ".xml"));
        }
    }
}
