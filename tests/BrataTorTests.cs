/*
 * Tests BrataTor's start, its tray handlers, the timer that launches the phone client, its
 * database setup and its settings dialog, each inside a BrataTorSetup using block. BrataTorSetup
 * snapshots the settings registry key and two environment variables, then points the programs at a
 * temporary AppData and the example data; Dispose puts all of it back. Private members such as
 * Main, the tray handlers and OnSyncTimer are reached through reflection. Window code runs on its
 * owning thread through Invoke. Tests assign Program.PBX and Program.SQL themselves before calling
 * code that reads those statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrataTor;
using Microsoft.Win32;
using PbxStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BrataTor's surroundings for a test: a fresh AppData (database and log) in a temporary folder,
    /// the example DATEV data from stubs/DatevData, and the settings key's values, put back on
    /// Dispose.
    /// </summary>
    public class BrataTorSetup : IDisposable
    {
        /// <summary>
        /// Only this key's values are saved and restored; subkeys under it are left as they are.
        /// </summary>
        const string SettingsKey = @"Software\Talrira\CTIConnect\Settings";
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no dashes) gives each setup its own folder, so no two
        /// tests share a database or log.
        /// </summary>
        public readonly string AppData = Path.Combine(Path.GetTempPath(), "bratatortest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Dispose deletes every value of the key and writes these back, so values a test added
        /// vanish and values it changed revert.
        /// </summary>
        private readonly Dictionary<string, object> savedValues = new Dictionary<string, object>();
        /// <summary>
        /// Field initializers run before the constructor body, so the old values are read before
        /// the constructor overwrites them; a null here makes Dispose remove the variable again.
        /// </summary>
        private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string oldData = Environment.GetEnvironmentVariable("DATEV_DATA_DIR");

        public BrataTorSetup()
        {
            // CreateSubKey opens the key or creates it, so a machine without settings still gives
            // an empty snapshot instead of failing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                foreach (string name in key.GetValueNames()) savedValues[name] = key.GetValue(name);
            // Main creates the program's folder under AppData, as SQLManager does.
            Directory.CreateDirectory(Path.Combine(AppData, "Talrira", "DatevIntegration"));
            // Mono resolves the application-data folder from XDG_CONFIG_HOME, so the database and
            // log land under AppData.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("DATEV_DATA_DIR", DatevData);
        }

        /// <summary>
        /// Walks up from the test binary's folder until one holds stubs/DatevData; TrimEnd makes
        /// GetDirectoryName return the parent, e.g. "/r/tests/bin/Debug/" becomes "/r/tests/bin",
        /// then "/r/tests".
        /// </summary>
        public static string DatevData
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs", "DatevData"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return Path.Combine(dir, "stubs", "DatevData");
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick an unused loopback port. The probe stops at once so the caller
        /// can bind that port.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs the constructor's steps in reverse: registry values first, then the environment
        /// variables.
        /// </summary>
        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                foreach (string name in key.GetValueNames()) key.DeleteValue(name);
                foreach (KeyValuePair<string, object> value in savedValues) key.SetValue(value.Key, value.Value);
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Environment.SetEnvironmentVariable("DATEV_DATA_DIR", oldData);
        }
    }

    public class BrataTorStartTests
    {
        /// <summary>
        /// Calls a private tray handler by name with a null sender and empty args. Invoke runs it
        /// on the window's UI thread and blocks until it returns, as a menu click would.
        /// </summary>
        static void Tray(string handler)
        {
            MethodInfo method = typeof(Window).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            Program.Window.Invoke(new Action(() => method.Invoke(Program.Window, new object[] { null, EventArgs.Empty })));
        }

        [Fact]
        public void MainStartsWithoutPbxOpensTheTrayScreensAndExits()
        {
            using (BrataTorSetup setup = new BrataTorSetup())
            {
                // Nothing listens there: the start must log the failure and go on.
                new PBXManager { Host = "127.0.0.1:" + BrataTorSetup.FreePort(), UseHttp = true };
                // Cleared so the wait below sees only the window this Main creates, not one left
                // from an earlier test.
                Program.Window = null;
                // Main is private, static and takes no parameters, hence the null target and null
                // arguments.
                Thread main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
                // Windows Forms needs a single-threaded apartment for its message loop.
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                // Loaded: the window's OnLoad takes it out of the taskbar, which makes its handle anew.
                for (int i = 0; i < 300 && main.IsAlive && (Program.Window == null || Program.Window.ShowInTaskbar || !Program.Window.IsHandleCreated); i++) Thread.Sleep(100);
                // The wait gives up after 300 × 100 ms = 30 s; if Main ended meanwhile, this fails
                // here.
                Assert.True(main.IsAlive, "Main returned at start");

                Assert.True(File.Exists(Path.Combine(setup.AppData, "Talrira", "DatevIntegration", "contact_sync.sqlite")));
                List<SQLPhonebook> rows = Program.SQL.GetPhonebooks();
                Assert.Equal(new[] { DatevContact.ContractIdentifierOrganization, DatevContact.ContractIdentifierPerson }, rows.Select(r => r.DatevID));
                // Books added by the start begin switched off.
                Assert.All(rows, r => Assert.False(r.Enabled));
                Assert.Equal(new[] { "Organizations", "Persons" }, Program.SQL.GetDatevPhonebooks().Select(b => b.Name));
                Assert.Equal(2, Program.Datev.GetDatevContacts(DatevContact.ContractIdentifierPerson).Count);

                Tray("OnAbout");
                Tray("OnSettings");
                // Visible and OpenForms are read on the UI thread that owns the forms, through
                // Invoke.
                Assert.True((bool)Program.Window.Invoke(new Func<bool>(() => Program.Window.settingsBox.Visible && Application.OpenForms.OfType<AboutBox>().Any(f => f.Visible))));

                Tray("OnExit");
                // Join returns false if the message loop is still running after 15 s.
                Assert.True(main.Join(15000), "Main did not end after Exit");
            }
        }

        [Fact]
        public void TheTimerStartsThePhoneClientOnlyWhileItsMutexIsMissing()
        {
            using (BrataTorSetup setup = new BrataTorSetup())
            {
                string marker = Path.Combine(setup.AppData, "started");
                string client = Path.Combine(setup.AppData, "client.sh");
                // The client appends a line to the marker, so each launch shows up as that file
                // existing.
                File.WriteAllText(client, "#!/bin/sh\necho x >> " + marker + "\n");
                // The process is started directly, so the script needs the execute bit.
                System.Diagnostics.Process.Start("chmod", "+x " + client).WaitForExit();
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Talrira\CTIConnect\Settings"))
                    key.SetValue("TalriraDatevCTI_Path", client);
                // Built directly rather than through Main; the tick is then called by hand instead
                // of waiting for the timer.
                Program.PBX = new PBXManager();
                Program.SQL = new SQLManager();
                Window window = new Window();
                MethodInfo tick = typeof(Window).GetMethod("OnSyncTimer", BindingFlags.NonPublic | BindingFlags.Instance);

                string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                using (new Mutex(false, (user.Substring(user.LastIndexOf('\\') + 1) + "RaldaLia").ToUpper()))
                {
                    tick.Invoke(window, new object[] { null, EventArgs.Empty });
                    Thread.Sleep(1000);
                    Assert.False(File.Exists(marker), "started although the client's mutex exists");
                }
                // Leaving the using block disposed the mutex, so it is missing for this tick.
                tick.Invoke(window, new object[] { null, EventArgs.Empty });
                // Polls up to 50 × 100 ms = 5 s for the script to run.
                for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
                Assert.True(File.Exists(marker), "not started although the client's mutex is missing");
                window.Dispose();
            }
        }

        [Fact]
        public void TheDatabaseFolderIsCreatedOnAFirstRun()
        {
            using (BrataTorSetup setup = new BrataTorSetup())
            {
                // Removing the program's folder gives the state of a first run; the constructor
                // alone must rebuild it.
                Directory.Delete(Path.Combine(setup.AppData, "Talrira"), true);
                new SQLManager();
                Assert.True(File.Exists(Path.Combine(setup.AppData, "Talrira", "DatevIntegration", "contact_sync.sqlite")));
            }
        }

        [Fact]
        public void ThePbxBooksAreCachedOncePerIdAndVanishedOnesDropped()
        {
            using (new BrataTorSetup())
            {
                SQLManager sql = new SQLManager();
                sql.SetPbxPhonebooks(new List<PBXContactBook> { new PBXContactBook("1", "Kunden"), new PBXContactBook("2", "Firmen") });
                // Null and empty ids are dropped, "1" is absent and removed, "2" stays, and the
                // duplicate "4" keeps its last name, "Neu 2".
                sql.SetPbxPhonebooks(new List<PBXContactBook> { new PBXContactBook(null, "Ohne"), new PBXContactBook("", "Leer"), new PBXContactBook("2", "Firmen"), new PBXContactBook("4", "Neu"), new PBXContactBook("4", "Neu 2") });
                Assert.Equal(new[] { "2 Firmen", "4 Neu 2" }, sql.GetPbxPhonebooks().Select(b => b.ID + " " + b.Name));
            }
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too; Single throws if the name is missing or appears twice.
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void SettingsAreStoredAndShownAgainAfterARestart()
        {
            using (BrataTorSetup setup = new BrataTorSetup())
            {
                int port = BrataTorSetup.FreePort();
                PbxServer server = new PbxServer("admin", "GeHeim", new[] { new PbxBook("1", "Kunden", "1"), new PbxBook("2", "Firmen", "1") });
                server.Start(port);
                try
                {
                    Program.PBX = new PBXManager();
                    Program.SQL = new SQLManager();
                    Program.SQL.SetDatevPhonebooks(new DatevManager().Phonebooks);

                    SettingsBox box = new SettingsBox();
                    box.Show();
                    Find<TextBox>(box, "server").Text = "127.0.0.1:" + port;
                    // A leading space and a capital letter; after the restart it reads back as
                    // "admin".
                    Find<TextBox>(box, "user").Text = " Admin";
                    Find<TextBox>(box, "pass").Text = "GeHeim";
                    Find<CheckBox>(box, "usehttp").Checked = true;
                    Find<CheckBox>(box, "syncenabled").Checked = false;
                    Find<NumericUpDown>(box, "syncperiod").Value = 5;
                    // The first save connects to the new host, which creates the rows and their
                    // book lists used next.
                    Find<Button>(box, "save").PerformClick();
                    // The new host's rows, with the PBX's books to choose from.
                    SQLPhonebook persons = Program.SQL.GetPhonebooks().Single(pb => pb.DatevID == DatevContact.ContractIdentifierPerson);
                    // Index 2 is the entry read back later as "Firmen".
                    Find<ComboBox>(box, "book" + persons.RowID).SelectedIndex = 2;
                    Find<CheckBox>(box, "enabled" + persons.RowID).Checked = true;
                    Find<Button>(box, "save").PerformClick();
                    box.Close();

                    // The sync reports to boxes never shown and closed: nothing throws, the status is kept.
                    new SettingsBox().SyncStarted(persons.RowID);
                    new SettingsBox().OnSyncStatusAsync(persons.RowID, "Verarbeitung 50%");
                    box.SyncFinished(persons.RowID);

                    // A restart, as Main does it.
                    Program.PBX = new PBXManager();
                    Program.SQL = new SQLManager();
                    // Same order as Main: settings, then the SQL host, then the PBX's current
                    // books.
                    Program.PBX.ApplySettings();
                    Program.SQL.Host = Program.PBX.Host;
                    Program.SQL.SetPbxPhonebooks(Program.PBX.Phonebooks);
                    SQLPhonebook stored = Program.SQL.GetPhonebooks().Single(pb => pb.RowID == persons.RowID);
                    Assert.Equal("2", stored.PbxID);
                    Assert.True(stored.Enabled);

                    box = new SettingsBox();
                    box.Show();
                    // 5m because NumericUpDown.Value is a decimal.
                    Assert.Equal(new object[] { "127.0.0.1:" + port, "admin", "GeHeim", true, false, 5m },
                                 new object[] { Find<TextBox>(box, "server").Text, Find<TextBox>(box, "user").Text, Find<TextBox>(box, "pass").Text,
                                                Find<CheckBox>(box, "usehttp").Checked, Find<CheckBox>(box, "syncenabled").Checked, Find<NumericUpDown>(box, "syncperiod").Value });
                    Assert.Equal("Firmen", ((PBXContactBook)Find<ComboBox>(box, "book" + persons.RowID).SelectedItem).Name);
                    Assert.True(Find<CheckBox>(box, "enabled" + persons.RowID).Checked);
                    Assert.Equal("Verarbeitung 50%", Find<Label>(box, "status" + persons.RowID).Text);

                    // From the sync thread, the status reaches the shown row.
                    Thread sync = new Thread(() => box.OnSyncStatusAsync(persons.RowID, "ok"));
                    sync.Start();
                    sync.Join();
                    // The status is posted to this thread, which owns the box; DoEvents lets it
                    // run, for up to 50 × 20 ms = 1 s.
                    for (int i = 0; i < 50 && Find<Label>(box, "status" + persons.RowID).Text != "ok"; i++) { Application.DoEvents(); Thread.Sleep(20); }
                    Assert.Equal("ok", Find<Label>(box, "status" + persons.RowID).Text);
                    box.Close();
                }
                finally
                {
                    // The server stops even when an assertion above fails.
                    server.Stop();
                }
            }
        }
    }
}
