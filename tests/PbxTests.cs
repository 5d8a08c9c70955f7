using System.Collections.Generic;
using System.Linq;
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
                for (int i = 0; i < 230; i++)
                {
                    setup.Server.CreateContact(new Dictionary<string, string> { { "phonebook_id", i < 210 ? "1" : "2" }, { "name", "Kontakt " + i }, { "type", "external" } });
                }

                List<PBXContact> book = Program.PBX.GetContacts("1");
                Assert.Equal(210, book.Select(c => c.ID).Distinct().Count());
                Assert.Contains(book, c => c.Name == "Kontakt 209");
                Assert.Equal(230, Program.PBX.GetContacts(null).Count);
                // A book the PBX doesn't know is a failure, not an empty book.
                Assert.Null(Program.PBX.GetContacts("3"));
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
                Assert.Equal(new[] { "Firma A", "0301", "a@example.org", "external" }, new[] { created["name"], created["office"], created["email"], created["type"] });

                // The reply to a contact in an unknown book carries no id.
                Assert.Null(Program.PBX.CreateContact(new PBXContact { PhonebookID = "9", Name = "Firma B" }));

                Program.PBX.Pass = "wrong";
                Assert.Equal("", Program.PBX.CreateContact(new PBXContact { PhonebookID = "2", Name = "Firma C" }));
                Assert.Single(setup.Server.GetContacts("2"));
            }
        }
    }
}
