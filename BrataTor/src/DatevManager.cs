/*
 * Fetches a DATEV contact book as XML through the DATEV client plug-in and turns it into
 * DatevContact objects. The constructor starts the plug-in and registers two books keyed by
 * contract identifier. GetDatevContacts calls RequestContactsXML, which maps the book identifier
 * to its element name and runs a read request through the proxy's request helper and handler. That
 * request returns an XmlReader, which is loaded into an XmlDocument, disposed, and handed to
 * DatevXML for parsing. Failures before parsing are logged and end in an empty list.
 */
using System.Collections.Generic;
using System.Xml;
using Datev.Sdd.Data.ClientPlugIn;
using Datev.Sdd.Data.ClientInterfaces;
using Serilog;

namespace BrataTor
{
    public class DatevManager
    {
        /// <summary>
        /// Set up once in the constructor; Phonebooks returns this same list instance, so callers
        /// that modify it change the manager's books.
        /// </summary>
        private List<DatevContactBook> MyBooks;
        public List<DatevContactBook> Phonebooks { get { return MyBooks; } }
        private object FieldsLock = new object();

        public DatevManager()
        {
            // Runs before the books are registered and before any request reaches Proxy.Instance.
            ClientPlugInStartup.Start();
            MyBooks = new List<DatevContactBook>();
            MyBooks.Add(new DatevContactBook(DatevContact.ContractIdentifierOrganization, "Organizations"));
            MyBooks.Add(new DatevContactBook(DatevContact.ContractIdentifierPerson, "Persons"));
        }

        /// <summary>
        /// Returns null for an unknown book identifier or any failed step. On success the caller
        /// owns the returned reader and is responsible for disposing it.
        /// </summary>
        private XmlReader RequestContactsXML(string bookID)
        {
            string elementName = null;
            if (bookID == DatevContact.ContractIdentifierPerson) elementName = DatevContact.ElementNamePerson;
            else if (bookID == DatevContact.ContractIdentifierOrganization) elementName = DatevContact.ElementNameOrganization;
            IRequestHelper request_helper = null;
            try { request_helper = Proxy.Instance.RequestHelper; }
            catch (System.Exception ex) { Log.Error("couldn't get request helper, exception: {0}", ex.ToString()); }
            IRequestHandler request_handler = null;
            try { request_handler = Proxy.Instance.RequestHandler; }
            catch (System.Exception ex) { Log.Error("couldn't get request handler, exception: {0}", ex.ToString()); }
            // Both proxy members and a known element name are required; if any one is missing, the
            // request ends here.
            if (request_helper == null || request_handler == null || elementName == null) return null;

            Request request = null;
            try { request = request_helper.CreateDataObjectCollectionAccessReadRequest(elementName, bookID, DatevContact.DataEnvironment, DatevContact.FilterExpressionEmpty); }
            catch (System.Exception ex) { Log.Error("couldn't create request, exception: {0}", ex.ToString()); }
            if (request == null) return null;

            Response response = null;
            try { response = request_handler.Execute(request); }
            catch (System.Exception ex) { Log.Error("couldn't process request, exception: {0}", ex.ToString()); }
            // A response without data is handled like a failure, so the caller cannot tell an
            // empty book from a failed call.
            if (response == null || !response.HasData) { Log.Error("no data"); return null; }

            XmlReader reader = null;
            try { reader = response.CreateReader(); }
            catch (System.Exception ex) { Log.Error("couldn't get data, exception: {0}", ex.ToString()); }
            return reader;
        }

        public List<DatevContact> GetDatevContacts(string bookID)
        {
            XmlReader document = null;
            try { document = RequestContactsXML(bookID); }
            catch (System.Exception ex) { Log.Error("couldn't request contacts xml, exception: {0}", ex.ToString()); }
            if (document == null) { Log.Error("couldn't get datev contacts xml for book {0}", bookID); return new List<DatevContact>(); }
            var xmlDoc = new XmlDocument();
            // The using block disposes the reader once loading ends, whether or not Load throws.
            try { using (document) xmlDoc.Load(document); }
            catch (System.Exception ex) { Log.Error("couldn't parse xml, exception: {0}", ex.ToString()); return new List<DatevContact>(); }

            // Parsing runs outside any catch here, and the parser returns only contacts that have
            // at least one phone or fax number.
            var xmlParser = new DatevXML(xmlDoc);
            List<DatevContact> contacts = xmlParser.ParseContacts(bookID);
            Log.Information("{0} datev contacts in book {1}", contacts.Count, bookID);
            return contacts;
        }
    }
}
