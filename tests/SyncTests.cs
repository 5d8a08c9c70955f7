/*
 * Tests the phonebook sync from DATEV person XML into an in-process PBX server, driven through
 * Program's static managers. SyncSetup points those statics at a local server on a free port and
 * writes person XML into a temporary data folder. An environment variable naming that folder is
 * set before any manager is created. Each test builds a SyncSetup in a using block, so Dispose
 * always tears it down. Most tests write persons, enable the Persons row for PBX book "1", call
 * Program.SyncPhonebook and read the server's contacts back. Two tests call SQLManager's
 * MergeContacts and UpdateContact directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrataTor;
using PbxStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Program's statics set up as Main does, against an in-process PBX stand-in with books "1" and
    /// "2", and BrataTorSetup's fresh AppData, which holds the test's own DATEV data too. The settings
    /// in the registry are put back on Dispose.
    /// </summary>
    public class SyncSetup : IDisposable
    {
        /// <summary>
        /// The PBX the sync writes to; tests read and change its contacts directly to check or
        /// disturb what a sync did.
        /// </summary>
        public readonly PbxServer Server;
        /// <summary>
        /// The same folder as the setup's AppData, so the persons file written here lives and dies
        /// with the test.
        /// </summary>
        public readonly string DataDir;
        private readonly BrataTorSetup setup = new BrataTorSetup();

        public SyncSetup()
        {
            // The DATEV data is the test's own, in the temporary AppData folder.
            DataDir = setup.AppData;
            // Set before any manager below is created, so a manager that reads it while being
            // built sees the test folder.
            Environment.SetEnvironmentVariable("DATEV_DATA_DIR", DataDir);

            // A free port per setup keeps servers from different tests apart.
            int port = BrataTorSetup.FreePort();
            // The same user and password go to PBXManager below, so changing Pass later makes its
            // requests fail. The second book lets a test move a contact away from book "1".
            Server = new PbxServer("admin", "secret", new[] { new PbxBook("1", "Kunden", "1"), new PbxBook("2", "Firmen", "1") });
            Server.Start(port);

            Program.Datev = new DatevManager();
            Program.PBX = new PBXManager();
            Program.PBX.Host = "127.0.0.1:" + port;
            Program.PBX.User = "admin";
            Program.PBX.Pass = "secret";
            Program.PBX.UseHttp = true;
            Program.SQL = new SQLManager();
            // ApplySettings runs before SQL.Host and SetPbxPhonebooks take their values from PBX,
            // so they see the settings already applied.
            Program.PBX.ApplySettings();
            Program.SQL.Host = Program.PBX.Host;
            Program.SQL.SetDatevPhonebooks(Program.Datev.Phonebooks);
            Program.SQL.SetPbxPhonebooks(Program.PBX.Phonebooks);
            Program.Window = new Window();
        }

        public void Dispose()
        {
            // Teardown runs roughly in reverse of construction: the window, then the server, then
            // the setup, and last the data folder.
            Program.Window.Dispose();
            Server.Stop();
            setup.Dispose();
            Directory.Delete(DataDir, true);
        }

        /// <summary>
        /// Writes the DATEV persons: each (id, name, home phone, e-mail, street).
        /// </summary>
        public void WritePersons(params string[][] persons)
        {
            // Each person array is read by index 0 to 4 and concatenated into the XML unescaped,
            // so values must not hold markup characters. Medium 1 carries the home phone and
            // medium 2 the e-mail. Every person gets the same postal code, city and nation. An
            // empty phone gives an empty Nummer element.
            string xml = "<Browse><KontaktDetails>" + string.Concat(persons.Select(p =>
                "<KontaktDetail ID=\"" + p[0] + "\" Status=\"1\" IstEhekontakt=\"0\"><Kontakt><Langname>" + p[1] + "</Langname><Typ>1</Typ>" +
                "<Kommunikationen><Kommunikation><Medium>1</Medium><Nummer>" + p[2] + "</Nummer></Kommunikation>" +
                "<Kommunikation><Medium>2</Medium><Nummer>" + p[3] + "</Nummer></Kommunikation></Kommunikationen>" +
                "<Anschriften><Anschrift><Adressart>STR</Adressart><StrassePostfach>" + p[4] + "</StrassePostfach><PLZ>10115</PLZ><Ort>Berlin</Ort><Nation>DE</Nation></Anschrift></Anschriften>" +
                "</Kontakt></KontaktDetail>")) + "</KontaktDetails></Browse>";
            // Written beside and moved in place, as an editor saves.
            string file = Path.Combine(DataDir, DatevContact.ContractIdentifierPerson + ".xml");
            File.WriteAllText(file + ".new", xml);
            // File.Delete does nothing when the file is missing, so the first write takes the same
            // path as later ones.
            File.Delete(file);
            File.Move(file + ".new", file);
        }

        /// <summary>
        /// The host's Persons row, mapped to PBX book "1" and enabled.
        /// </summary>
        public SQLPhonebook EnablePersons()
        {
            // First throws if the host has no Persons row. The row is read before SetPhonebook, so
            // its Status and LastSync are stale; tests read them again through GetPhonebooks.
            SQLPhonebook row = Program.SQL.GetPhonebooks().First(pb => pb.DatevID == DatevContact.ContractIdentifierPerson);
            Program.SQL.SetPhonebook(row.RowID, true, "1");
            return row;
        }

        /// <summary>
        /// The DATEV persons holding only Anna Alt, synced once into PBX book "1": the Persons row.
        /// </summary>
        public SQLPhonebook SyncAnna()
        {
            // The persons file is written before the row is enabled, and the sync runs only after
            // both.
            WritePersons(new[] { "P1", "Anna Alt", "030 111", "anna@example.org", "Weg 1" });
            SQLPhonebook row = EnablePersons();
            Program.SyncPhonebook(row.RowID);
            return row;
        }
    }

    public class SyncTests
    {
        [Fact]
        public void SyncPhonebookCreatesModifiesAndErasesPbxContacts()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                // The third person has no home phone, and only the two with a number are expected
                // in book "1".
                setup.WritePersons(new[] { "P1", "Anna Alt", "030 111", "anna@example.org", "Weg 1" },
                                   new[] { "P2", "Bert Bau", "030 222", "bert@example.org", "Weg 2" },
                                   new[] { "P3", "Carl Ohne", "", "carl@example.org", "Weg 3" });
                SQLPhonebook row = setup.EnablePersons();

                Program.SyncPhonebook(row.RowID);

                List<Dictionary<string, string>> book = setup.Server.GetContacts("1");
                Assert.Equal(new[] { "Anna Alt", "Bert Bau" }, book.Select(c => c["name"]).OrderBy(n => n));
                Dictionary<string, string> anna = book.First(c => c["name"] == "Anna Alt");
                // The space in the DATEV number is gone on the PBX: "030 111" arrives as "030111".
                Assert.Equal("030111", anna["home"]);
                Assert.Equal("anna@example.org", anna["email"]);
                // Street and city come from the DATEV address, and the contact is typed external.
                Assert.Equal("Weg 1", anna["address"]);
                Assert.Equal("Berlin", anna["city"]);
                Assert.Equal("external", anna["type"]);

                // The second run has only the first person, with a new number. The second person
                // must be erased, and the first modified in place with its PBX id unchanged.
                setup.WritePersons(new[] { "P1", "Anna Alt", "030 999", "anna@example.org", "Weg 1" });
                Program.SyncPhonebook(row.RowID);

                book = setup.Server.GetContacts("1");
                Assert.Single(book);
                Assert.Equal(anna["id"], book[0]["id"]);
                Assert.Equal("030999", book[0]["home"]);
                // The status is read afresh, since row still holds the values from before the
                // syncs.
                Assert.Equal("ok", Program.SQL.GetPhonebooks().First(pb => pb.RowID == row.RowID).Status);
            }
        }

        [Fact]
        public void FailedPbxReadEndsTheSyncAsFailedAndKeepsTheContacts()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                SQLPhonebook row = setup.SyncAnna();
                // The PBX id is kept to show that the later successful run updates this contact
                // rather than creating it again.
                string id = setup.Server.GetContacts("1").Single()["id"];

                setup.WritePersons(new[] { "P1", "Anna Alt", "030 111", "anna@example.org", "Weg 1" },
                                   new[] { "P2", "Bert Bau", "030 222", "bert@example.org", "Weg 2" });
                // Only the password now differs from the server's, so the sync's PBX requests are
                // refused while the DATEV side has a new person to add.
                Program.PBX.Pass = "wrong";
                Program.SyncPhonebook(row.RowID);
                // A failed sync reports "err" and leaves last_sync at the never-synced date, so the row is due again.
                SQLPhonebook failed = Program.SQL.GetPhonebooks().First(pb => pb.RowID == row.RowID);
                Assert.Equal("err", failed.Status);
                Assert.Equal(new DateTime(2000, 1, 1), failed.LastSync);

                Program.PBX.Pass = "secret";
                // With the password back, the row syncs again. The new person is added and the
                // first keeps its id, so the failed run erased nothing.
                Program.SyncPhonebook(row.RowID);
                List<Dictionary<string, string>> book = setup.Server.GetContacts("1");
                Assert.Equal(new[] { "Anna Alt", "Bert Bau" }, book.Select(c => c["name"]).OrderBy(n => n));
                Assert.Equal(id, book.First(c => c["name"] == "Anna Alt")["id"]);
            }
        }

        [Fact]
        public void ADetachedContactIsDeletedFromThePbxOnce()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                SQLPhonebook row = setup.SyncAnna();
                // Moved to the other book on the PBX, so book 1 no longer holds it.
                setup.Server.ModifyContact(setup.Server.GetContacts("1").Single()["id"], new Dictionary<string, string> { { "phonebook_id", "2" } });

                // The stand-in prints each request it handles.
                StringWriter requests = new StringWriter();
                // Output is redirected only around the sync and restored in finally, so a throwing
                // sync cannot leave Console writing into the StringWriter.
                TextWriter console = Console.Out;
                Console.SetOut(requests);
                try { Program.SyncPhonebook(row.RowID); }
                finally { Console.SetOut(console); }
                // Exactly one printed request may contain " DELETE ": the contact that left book
                // "1" is deleted once. The server then holding no contacts at all shows it is gone
                // from book "2" as well.
                Assert.Single(requests.ToString().Split('\n'), line => line.Contains(" DELETE "));
                Assert.Empty(setup.Server.GetContacts(null));
                Assert.Equal("ok", Program.SQL.GetPhonebooks().First(pb => pb.RowID == row.RowID).Status);
            }
        }

        [Fact]
        public void MergeTakesDatevFieldsAndKeepsThePbxOwnedOnes()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                // The DATEV side has no home number. The PBX side fills fields DATEV does not
                // have, and also e-mail and phone, which DATEV will overwrite.
                DatevContact datev = new DatevContact("D1", DatevContact.ContractIdentifierPerson, "Anna Alt") { Email = "a@example.org", OtherPhoneNumber = "1", BusinessPhoneNumber = "2", FaxNumber = "3", Address = "Weg 1", City = "Berlin" };
                PBXContact pbx = new PBXContact { ID = "7", Name = "Alt", Type = "external", Extension = "12", Mobile = "0170", HomeMobile = "0171", NamePrefix = "Dr.", Note = "n", Email = "old@example.org", Phone = "9" };

                SQLContact merged = Program.SQL.MergeContacts(datev, pbx);

                // Read position by position: the ids come from their own sides, and both names
                // from DATEV. E-mail, other phone as phone, business phone as office, fax, address
                // and city also come from DATEV. So the PBX phone "9" is replaced by "1", and home
                // is empty rather than kept.
                Assert.Equal(new[] { "7", "D1", "Anna Alt", "Anna Alt", "a@example.org", "1", "2", "", "3", "Weg 1", "Berlin" },
                             new[] { merged.PbxID, merged.DatevID, merged.PbxName, merged.DatevName, merged.PbxEmail, merged.PbxPhone, merged.PbxOffice, merged.PbxHome, merged.PbxFax, merged.PbxAddress, merged.PbxCity });
                // These PBX-owned fields pass from the PBX contact unchanged.
                Assert.Equal(new[] { "external", "12", "0170", "0171", "Dr.", "n" },
                             new[] { merged.PbxType, merged.PbxExtension, merged.PbxMobile, merged.PbxHomeMobile, merged.PbxNamePrefix, merged.PbxNote });
            }
        }

        [Fact]
        public void OnlyTrackedFieldsCountAsAChange()
        {
            using (SyncSetup setup = new SyncSetup())
            {
                SQLContact stored = new SQLContact { DatevName = "Anna", PbxPhone = "1" };

                // Name on the PBX side, extension, name prefix, hash and note are copied but are no change.
                SQLContact untracked = new SQLContact { DatevName = "Anna", PbxPhone = "1", PbxName = "A.", PbxExtension = "12", PbxNamePrefix = "Dr.", PbxHash = "h", PbxNote = "n" };
                // UpdateContact writes into stored and returns whether a tracked field differed.
                // Here it copies every untracked field, as the next assert checks, yet returns
                // false.
                Assert.False(Program.SQL.UpdateContact(stored, untracked));
                Assert.Equal(new[] { "A.", "12", "Dr.", "h", "n" }, new[] { stored.PbxName, stored.PbxExtension, stored.PbxNamePrefix, stored.PbxHash, stored.PbxNote });

                // DatevName and PbxPhone are tracked, so changing either returns true. Stored
                // takes the new value, so each later call is compared against the updated contact.
                Assert.True(Program.SQL.UpdateContact(stored, new SQLContact { DatevName = "Anna B", PbxPhone = "1" }));
                Assert.Equal("Anna B", stored.DatevName);
                Assert.True(Program.SQL.UpdateContact(stored, new SQLContact { DatevName = "Anna B", PbxPhone = "2" }));
                // null and "" differ.
                Assert.True(Program.SQL.UpdateContact(stored, new SQLContact { DatevName = "Anna B", PbxPhone = "2", PbxCity = null }));
            }
        }
    }
}
