/*
 * Tests PBXManager's contact calls: paging through books, keeping phonebook ids, and creating
 * contacts, with the results an unknown book or a wrong password give. Most tests reach the
 * manager through Program.PBX inside SyncSetup, whose Server the test fills and inspects. One test
 * uses a bare HttpListener that answers every request with the same page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrataTor;
using Xunit;

namespace Tests
{
    public class PbxTests
    {
        [Fact]
        public void GetContactsPagesThroughMoreThanOnePage()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                // 210 contacts in book 1 and 20 in book 2.
                for (int i = 0; i < 230; i++)
                {
                    setup.Server.CreateContact(new Dictionary<string, string> { { "phonebook_id", i < 210 ? "1" : "2" }, { "name", "Kontakt " + i }, { "type", "external" } });
                }

                List<PBXContact> book = Program.PBX.GetContacts("1");
                // Counting distinct ids shows no contact came twice across pages.
                Assert.Equal(210, book.Select(c => c.ID).Distinct().Count());
                Assert.Contains(book, c => c.Name == "Kontakt 209");
                // A null book id reads every book: 210 + 20 = 230.
                Assert.Equal(230, Program.PBX.GetContacts(null).Count);
                // A book the PBX doesn't know is a failure, not an empty book.
                Assert.Null(Program.PBX.GetContacts("3"));
            }
        }

        [Fact]
        public void GetContactsKeepsTheReceivedPhonebookId()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                setup.Server.CreateContact(new Dictionary<string, string> { { "phonebook_id", "2" }, { "name", "Firma A" } });
                PBXContact contact = Program.PBX.GetContacts("2").Single();
                // The reply has no source id field.
                Assert.Equal(new[] { "2", "" }, new[] { contact.PhonebookID, contact.SourceDBID });
            }
        }

        [Fact]
        public void APageWithoutRecordsBeforeTheTotalIsAFailedRead()
        {
            using (new BrataTorSetup())
            {
                // A PBX whose every page is empty while it reports five contacts.
                int port = BrataTorSetup.FreePort();
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() =>
                {
                    // Every request gets the same empty page claiming a total of 5.
                    byte[] page = Encoding.UTF8.GetBytes("{\"type\":\"success\",\"result\":{\"records\":[],\"total\":5}}");
                    try { while (true) { HttpListenerContext context = listener.GetContext(); context.Response.OutputStream.Write(page, 0, page.Length); context.Response.Close(); } }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();

                PBXManager pbx = new PBXManager { Host = "127.0.0.1:" + port, UseHttp = true };
                // Runs on a task so a read that never ends shows as a timeout instead of hanging
                // the test.
                Task<List<PBXContact>> read = Task.Run(() => pbx.GetContacts("1"));
                Assert.True(read.Wait(10000), "GetContacts asks for the same page again and again");
                Assert.Null(read.Result);
                // Closing the listener makes GetContext throw, which ends the serving thread
                // through its catch.
                listener.Close();
            }
        }

        [Fact]
        public void CreateContactReturnsTheNewIdNullWithoutOneAndEmptyOnFailure()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                string id = Program.PBX.CreateContact(new PBXContact { PhonebookID = "2", Name = "Firma A", Office = "0301", Email = "a@example.org" });
                Dictionary<string, string> created = setup.Server.GetContacts("2").Single();
                Assert.Equal(created["id"], id);
                // The type, not given in the contact, arrives as "external".
                Assert.Equal(new[] { "Firma A", "0301", "a@example.org", "external" }, new[] { created["name"], created["office"], created["email"], created["type"] });

                // The reply to a contact in an unknown book carries no id.
                Assert.Null(Program.PBX.CreateContact(new PBXContact { PhonebookID = "9", Name = "Firma B" }));

                // A wrong password makes the request fail.
                Program.PBX.Pass = "wrong";
                // A failure gives "", not null, and stores nothing.
                Assert.Equal("", Program.PBX.CreateContact(new PBXContact { PhonebookID = "2", Name = "Firma C" }));
                Assert.Single(setup.Server.GetContacts("2"));
            }
        }
    }
}
