using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Datev.Sdd.Data.ClientPlugIn;
using DatevCtiBuddyLib;
using Microsoft.Win32;
using RaldaLia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// RaldaLia started as Program.Main starts it, on a UI thread of its own, with BrataTor's
    /// surroundings (AppData, its database, the example DATEV data, the settings key) and the TAPI
    /// stand-in's lines "Talrira 201" and "Talrira 202".
    /// </summary>
    public class RaldaLiaApp : IDisposable
    {
        public readonly BrataTorSetup Setup = new BrataTorSetup();
        public fmRaldaLia Form;
        public BL BL;
        private readonly Thread ui;
        private bool closed;

        public RaldaLiaApp(string extension)
        {
            // The tests play the far end themselves, so the TAPI stand-in's console gets no input.
            // Reading the test host's own input stops the whole run when that is a terminal the
            // run sits in the background of.
            Console.SetIn(System.IO.TextReader.Null);
            Environment.SetEnvironmentVariable("TAPI_LINES", "Talrira 201;Talrira 202");
            SetExtension(extension);
            new BrataTor.SQLManager();
            ClientPlugInStartup.Start();
            ManualResetEvent loaded = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new fmRaldaLia();
                Form.Load += (s, e) => loaded.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(loaded.WaitOne(20000));
            BL = (BL)typeof(fmRaldaLia).GetField("m_bl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public static void SetExtension(string extension)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Talrira\CTIConnect\Settings"))
                key.SetValue("user", extension);
        }

        public static bool WaitFor(Func<bool> condition, int ms = 8000)
        {
            for (int waited = 0; !condition(); waited += 100)
            {
                if (waited > ms) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static object Active(Guid clsId)
        {
            object obj;
            uint reserved = 0;
            ROT.GetActiveObject(ref clsId, ref reserved, out obj);
            return obj;
        }

        /// <summary>Closes the main form as the tray's "Exit" does.</summary>
        public void Close()
        {
            // Once only: a second Invoke, posted while the closing UI thread ends its loop, would wait forever.
            if (closed) return;
            closed = true;
            // The registry poll runs for the life of the process; the test host outlives the form.
            ((Thread)typeof(fmRaldaLia).GetField("registryThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)).Abort();
            // Popups still open are closed while their BL lives, as a user would before Exit.
            if (!Form.IsDisposed)
                Form.Invoke(new Action(() =>
                {
                    foreach (fmCallData popup in Application.OpenForms.OfType<fmCallData>().ToList()) popup.Close();
                    Form.Close();
                }));
            ui.Join(10000);
        }

        public void Dispose()
        {
            Close();
            Setup.Dispose();
        }
    }

    public class RaldaLiaStartTests
    {
        [Fact]
        public void StartLoadsContactsRegistersTheAdapterFollowsTheExtensionAndExitRevokes()
        {
            using (RaldaLiaApp app = new RaldaLiaApp("202"))
            {
                BL bl = app.BL;
                Assert.Same(app.Form, bl.form);
                Assert.IsType<BuddyAdapter>(RaldaLiaApp.Active(bl.ClsIDBuddy));
                Assert.Equal(new[] { "0301234567" }, bl.contactsList_Persons.Single(c => c.Name == "Erika Mustermann").kommunikationen.Select(k => k.Telefonnummer));
                Assert.Contains(bl.contactsList_Institutions, c => c.Id == "I-1002" && c.ContactType == 'I');

                Assert.True(RaldaLiaApp.WaitFor(() => bl.CurTapiLineName == "Talrira 202"));
                Assert.Equal("202", bl.CurTapiLineExtension);
                Assert.True(bl.CurTapiLine.IsOpen);
                Assert.Equal(2, app.Form.Invoke(new Func<int>(() => app.Form.CBTAPILines.Items.Count)));

                RaldaLiaApp.SetExtension("201");
                Assert.True(RaldaLiaApp.WaitFor(() => bl.CurTapiLineName == "Talrira 201", 5000));

                // A popup disposed through IDisposable leaves the BL it shares with the main form.
                app.Form.Invoke(new Action(() => ((IDisposable)new fmCallData(bl, new CallData(false))).Dispose()));
                Assert.IsType<BuddyAdapter>(RaldaLiaApp.Active(bl.ClsIDBuddy));
                Assert.True(bl.tapi.TapiOk);

                object adapter = RaldaLiaApp.Active(bl.ClsIDBuddy);
                app.Close();
                Assert.NotSame(adapter, RaldaLiaApp.Active(bl.ClsIDBuddy));
                Assert.False(bl.tapi.TapiOk);
            }
        }

        [Fact]
        public void CallHistoryRoundTripThroughWriteCallToHistoryAndGetCallData()
        {
            using (new BrataTorSetup())
            {
                ClientPlugInStartup.Start();
                BL bl = new BL();
                try
                {
                    CallData cd = new CallData(true);
                    cd.DatevPhoneNumber = "0301234567";
                    cd.DatevClientID = "p-2001";
                    cd.DatevClientName = "Erika Mustermann";
                    cd.SetDataSourceAdressaten();
                    cd.DatevDirection = ENUM_DIRECTION.eDirIncoming;
                    cd.DatevCallState = ENUM_CALLSTATE.eCSConnected;
                    cd.BeginCall = new DateTime(2024, 5, 6, 7, 8, 9);
                    cd.EndCall = new DateTime(2024, 5, 6, 7, 9, 10);
                    cd.DatevNote = "Rückruf";
                    bl.WriteCallToHistory(cd);
                    // Writing the call again updates its row.
                    cd.DatevCallState = ENUM_CALLSTATE.eCSFinished;
                    cd.DatevNote = "Rückruf morgen";
                    bl.WriteCallToHistory(cd);

                    IDatevCtiHistory adapter = (IDatevCtiHistory)RaldaLiaApp.Active(bl.ClsIDBuddy);
                    DatevCallData asked = new DatevCallData { CallID = cd.DatevCallID };
                    adapter.GetCallData(asked);
                    Assert.Equal(new object[] { "0301234567", "P-2001", "Erika Mustermann", "DATEV_Adressaten", ENUM_DIRECTION.eDirIncoming, ENUM_CALLSTATE.eCSFinished, cd.BeginCall, cd.EndCall, "Rückruf morgen" },
                        new object[] { asked.CalledNumber, asked.AdressatenId, asked.Adressatenname, asked.DataSource, asked.Direction, asked.CallState, asked.Begin, asked.End, asked.Note });

                    // An id the history doesn't hold leaves the record as it was.
                    DatevCallData unknown = new DatevCallData { Note = "unverändert" };
                    adapter.GetCallData(unknown);
                    Assert.Equal("unverändert", unknown.Note);
                    Assert.Equal(ENUM_DIRECTION.eDirUnknown, unknown.Direction);
                }
                finally
                {
                    bl.Dispose();
                }
            }
        }

        [Fact]
        public void ContactsKeepOnlyPhoneNumbersDigitsAndALeadingPlus()
        {
            using (new BrataTorSetup())
            {
                ClientPlugInStartup.Start();
                ContactsList all = new ContactsList();
                all.LoadContacts_All(true);
                // Sorted by name; only medium 1 counts, so contacts without a phone are listed empty.
                Assert.Equal(all.Select(c => c.Name).OrderBy(n => n), all.Select(c => c.Name));
                Assert.Equal(new[] { "+4991112340", "+499111234100", "+499111234200" }, all.Single(c => c.Id == "I-1001").kommunikationen.Select(k => k.Telefonnummer));
                Assert.Empty(all.Single(c => c.Id == "P-2003").kommunikationen);
            }

            CtiListItem item = new CtiListItem("X", " Name ", 'P');
            item.ReadKommunikationen(XElement.Parse("<Kommunikationen><Kommunikation><Medium>1</Medium><Nummer> +49 (89) 12-34+5</Nummer></Kommunikation>" +
                "<Kommunikation><Medium>1</Medium><Nummer>  </Nummer></Kommunikation></Kommunikationen>"));
            Assert.Equal("Name", item.Name);
            Assert.Equal(new[] { "+498912345" }, item.kommunikationen.Select(k => k.Telefonnummer));
            // An entry without a medium fails the whole list, so the loaders leave that contact out.
            Assert.ThrowsAny<Exception>(() => item.ReadKommunikationen(XElement.Parse("<Kommunikationen><Kommunikation><Nummer>1</Nummer></Kommunikation></Kommunikationen>")));
        }
    }
}
