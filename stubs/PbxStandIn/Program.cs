// Stand-in for the phone system (PBX) whose REST API BrataTor's PBXManager calls: the console
// program that runs PbxServer on 127.0.0.1.
//   mono PbxStandIn.exe <port> <user> <password> <id>:<name>:<type> ...
// e.g. mono PbxStandIn.exe 8089 admin secret 1:Kunden:1 2:Firmen:1 3:Intern:3
using System;
using System.Collections.Generic;
using System.Threading;

namespace PbxStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: PbxStandIn.exe <port> <user> <password> <id>:<name>:<type> ...");
                return 1;
            }
            List<PbxBook> books = new List<PbxBook>();
            for (int i = 3; i < args.Length; i++)
            {
                string[] parts = args[i].Split(':');
                books.Add(new PbxBook(parts[0], parts.Length > 1 ? parts[1] : parts[0], parts.Length > 2 ? parts[2] : "1"));
            }
            PbxServer server = new PbxServer(args[1], args[2], books);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("PBX stand-in on http://127.0.0.1:{0}/api/v1, user '{1}'", args[0], args[1]);
            foreach (PbxBook book in books) Console.WriteLine("  phonebook {0} '{1}' (type {2})", book.ID, book.Name, book.Type);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
