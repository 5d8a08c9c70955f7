/*
 * Starts the application: prepares the app-data folder and log file, loads an embedded icon font,
 * and creates the Datev, PBX and SQL managers shared through static fields. It then seeds the
 * database with both sides' phonebook lists and runs the main window. A background thread takes
 * the phonebook row IDs that EnqueueSync puts on SyncQueue under SyncMutex, and syncs one row at a
 * time. Each sync fetches the row's Datev and PBX contacts and hands both to
 * SQLManager.SyncContacts, which reports progress through the window's OnSyncStatusAsync. After
 * the window closes, NeedShutdown stops the thread and Main waits up to five seconds before
 * releasing the font.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Text;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using System.Diagnostics;
using Datev.Sdd.Data.ClientPlugIn;
using System.Net;

namespace BrataTor
{
    public static class Program
    {
        public static string HomePath;
        public static string LogFileName;
        /// <summary>
        /// Main sets Datev, PBX, SQL and PFC before the sync thread starts. Window is assigned
        /// after the thread has started, just before Application.Run.
        /// </summary>
        public static DatevManager Datev;
        public static PBXManager PBX;
        public static SQLManager SQL;
        public static Window Window;
        public static PrivateFontCollection PFC;
        public static Dictionary<string, string> DatevPBXBookMap;
        public static Dictionary<string, List<DatevContact>> DatevContacts;

        /// <summary>
        /// Main creates SyncQueue and SyncMutex, so EnqueueSync only works once Main has reached
        /// that point.
        /// </summary>
        static Queue<SyncItem> SyncQueue;
        /// <summary>
        /// A Mutex belongs to the thread that acquired it, so each WaitOne is released by
        /// ReleaseMutex in the same method, on the same thread.
        /// </summary>
        static Mutex SyncMutex;
        static Thread SyncThread;
        static bool NeedShutdown = false;
        /// <summary>
        /// Duplicates are not filtered: enqueuing the same row twice syncs it twice, one after the
        /// other.
        /// </summary>
        public static void EnqueueSync(int rowID)
        {
            SyncMutex.WaitOne();
            SyncQueue.Enqueue(new SyncItem(rowID));
            SyncMutex.ReleaseMutex();
        }
        /// <summary>
        /// Handles at most one queued item per second, in the order they arrived. An exception in
        /// one sync is logged and ends the row as failed: status "err", state back to 0.
        /// </summary>
        static void SyncThreadProc()
        {
            Log.Information("sync thread start");
            while (!NeedShutdown)
            {
                SyncItem item = null;
                // The mutex is held only to take one item. The sync itself runs after releasing
                // it, so EnqueueSync doesn't wait for a long sync.
                SyncMutex.WaitOne();
                if (SyncQueue.Count > 0)
                {
                    item = SyncQueue.Dequeue();
                }
                SyncMutex.ReleaseMutex();
                if (item != null)
                {
                    try
                    {
                        // The row shows state Updated while the sync runs, and goes back to
                        // Disabled afterwards, both on success and in the catch below.
                        // SyncContacts catches its own errors and reports "err" itself, so this
                        // catch sees exceptions raised outside it, for example by the phonebook
                        // lookup or the window calls.
                        SQL.SetPhonebookState(item.RowID, (int)SQLPhonebookState.Updated);
                        Window.settingsBox.SyncStarted(item.RowID);
                        SyncPhonebook(item.RowID);
                        Window.settingsBox.SyncFinished(item.RowID);
                        SQL.SetPhonebookState(item.RowID, (int)SQLPhonebookState.Disabled);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("sync thread exception: {0}", ex.ToString());
                        Window.settingsBox.OnSyncStatusAsync(item.RowID, "err");
                        Window.settingsBox.SyncFinished(item.RowID);
                        SQL.SetPhonebookState(item.RowID, (int)SQLPhonebookState.Disabled);
                    }
                }
                // The one-second pause runs after every pass. Ten queued rows take at least ten
                // seconds, and a shutdown request is noticed within about a second once no sync is
                // running.
                Thread.Sleep(1000);
            }
            Log.Information("sync thread exit");
        }

        public delegate void SyncStatusDelegate(int rowID, string status);

        /// <summary>
        /// Looks the row up among SQL.GetPhonebooks, which only returns rows of the current host. A
        /// row ID that isn't there, such as one of another host, returns without any status report.
        /// </summary>
        public static void SyncPhonebook(int rowID)
        {
            SQLPhonebook phonebook = null;
            foreach (SQLPhonebook pbook in SQL.GetPhonebooks())
            {
                if (pbook.RowID == rowID)
                {
                    phonebook = pbook;
                    break;
                }
            }
            if (phonebook == null)
            {
                return;
            }

            SyncStatusDelegate func = Window.settingsBox.OnSyncStatusAsync;

            Serilog.Log.Information("getting datev contacts...");
            func(rowID, "DATEV-Telefonbücher laden...");
            // The Datev contacts are read first and the PBX ones second. A null PBX list from a
            // failed fetch is passed on, and SyncContacts turns it into an "err" result.
            List<DatevContact> datevContacts = Datev.GetDatevContacts(phonebook.DatevID);
            Serilog.Log.Information("getting pbx contacts...");
            func(rowID, "PBX-Telefonbücher laden...");
            List<PBXContact> pbxContacts = PBX.GetContacts(phonebook.PbxID);
            Serilog.Log.Information("syncing...");
            SQL.SyncContacts(phonebook.RowID, datevContacts, pbxContacts, func);
        }

        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors. Main adds this
        /// callback to ServicePointManager, so it applies process-wide to connections made through
        /// that stack.
        /// </summary>
        public static bool ValidateRemoteCertificate(System.Object sender, X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            SyncMutex = new Mutex();
           
            NeedShutdown = false;
            StringBuilder path = new StringBuilder(260);
            WinAPI.SHGetSpecialFolderPath(IntPtr.Zero, path, (int)WinAPI.CSIDL.APPDATA, false);

            // log file creation
            path.Append("\\Talrira\\");
            Directory.CreateDirectory(Path.GetDirectoryName(path.ToString()));
            path.Append("DatevIntegration\\");
            HomePath = path.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(HomePath));
            // The global minimum level is Information, so Debug calls, such as the contact
            // responses PBXManager logs, are dropped even though the file sink accepts Verbose.
            // The file is limited to 10 * 1024 * 1024 = 10,485,760 bytes; since rolling on size
            // isn't enabled, events past that limit are not written.
            Log.Logger = new LoggerConfiguration()
                        .MinimumLevel
                        .Information()
                        .WriteTo.Console()
                        .WriteTo.File(HomePath + "datevsynclog.txt", Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 10 * 1024 * 1024, retainedFileCountLimit: 1)
                        .CreateLogger();
            Log.Information("----------------------");

            ComputerInfo info = new ComputerInfo();
            Log.Information("OS: {0}/{1}/{2}", info.OSFullName, info.OSVersion, info.OSPlatform);
            Log.Information("Culture: {0}", info.InstalledUICulture);
            Log.Information("RAM: {0}/{1}", info.AvailablePhysicalMemory / 1024 / 1024, info.TotalPhysicalMemory / 1024 / 1024);
            Log.Information("ProcessName: {0}", System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe");
            // font initialization
            IntPtr fontPtr = IntPtr.Zero;
            try
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                PFC = new PrivateFontCollection();
                byte[] fontData = Properties.Resources.talrira_icons;
                fontPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(fontData.Length);
                System.Runtime.InteropServices.Marshal.Copy(fontData, 0, fontPtr, fontData.Length);
                // The collection reads the font from this memory, so it is freed only after the
                // collection, when the window has closed.
                PFC.AddMemoryFont(fontPtr, fontData.Length);
            }
            catch (Exception ex)
            {
                Log.Error("startup exception: {0}", ex.ToString());
                return;
            }
            SyncQueue = new Queue<SyncItem>();
            Datev = new DatevManager();
            PBX = new PBXManager();
            SQL = new SQLManager();
            // init
            try
            {
                // load settings
                PBX.ApplySettings();
            }
            catch (Exception ex)
            {
                // A failed phonebook request is only logged, and startup goes on with
                // PBX.Phonebooks still empty.
                Log.Error("couldn't apply pbx connection settings, exception: {0}", ex.ToString());
            }
            // Setting SQL.Host runs ResetHost, which creates the default phonebook rows for this
            // host. It has to come before SetPbxPhonebooks, which reads and writes rows of the
            // current host only.
            SQL.Host = PBX.Host;
            SQL.SetDatevPhonebooks(Datev.Phonebooks);
            // When ApplySettings failed the list is empty. SetPbxPhonebooks then treats every
            // cached book of this host as vanished and clears their pbx_id mappings.
            SQL.SetPbxPhonebooks(PBX.Phonebooks);

            SyncThread = new Thread(SyncThreadProc);
            SyncThread.IsBackground = true;
            SyncThread.Start();

            // init finished
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Window = new Window();
            Application.Run(Window);
            
            NeedShutdown = true;
            // After NeedShutdown is set, Join waits up to 5000 ms for the current sync, if any, to
            // finish.
            if (SyncThread.Join(5000) == false)
            {
                Log.Warning("sync thread couldn't exit in time, data loss may happen");
            }
            PFC.Dispose();
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(fontPtr);
        }
    }
}
