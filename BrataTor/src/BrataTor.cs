namespace BrataTor
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;

    public class Window : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;

        private AboutBox aboutBox;
        public SettingsBox settingsBox;

        private System.Windows.Forms.Timer syncTimer;

        public Window()
        {
            Text = "BrataTor";

            // Set timer
            syncTimer = new System.Windows.Forms.Timer();
            // The tick fires every 1000 ms on the UI thread, so both the phonebook scan and the
            // client check below repeat once per second.
            syncTimer.Interval = 1000;
            syncTimer.Tick += new EventHandler(OnSyncTimer);
            syncTimer.Enabled = true;

            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Settings", OnSettings);
            trayMenu.MenuItems.Add("About", OnAbout);
            trayMenu.MenuItems.Add("Exit", OnExit);

            // Create a tray icon.
            trayIcon = new NotifyIcon();
            trayIcon.Text = "BrataTor";
            trayIcon.Icon = Properties.Resources.datev;

            // Add menu to tray icon and show it.
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;

            aboutBox = new AboutBox();

            settingsBox = new SettingsBox();
        }

        public void ShowNotification(string title, string text)
        {
            // The balloon is shown from the tray icon with a 3000 ms timeout.
            trayIcon.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Only the tray icon stays visible, so the form is reachable solely through the tray
            // menu.
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.

            base.OnLoad(e);
        }

        protected override void Dispose(bool isDisposing)
        {
            // Disposing the tray icon here removes it from the notification area when the form is
            // disposed.
            if (isDisposing)
            {
                // Release the icon resource.
                trayIcon.Dispose();
            }

            base.Dispose(isDisposing);
        }

        protected void OnSyncTimer(object sender, EventArgs args)
        {
            // first pass data to queue
            foreach (SQLPhonebook pb in Program.SQL.GetPhonebooks())
            {
                // Only enabled phonebooks whose state is Disabled are considered, and none at all
                // while PBX syncing is turned off.
                if (!pb.Enabled || pb.State != (int)SQLPhonebookState.Disabled) continue;
                if (!Program.PBX.SyncEnabled) continue;

                // SyncPeriod is in hours: with SyncPeriod 2, a phonebook last synced 121 minutes
                // ago is queued, one synced 119 minutes ago is not.
                if ((DateTime.Now - pb.LastSync).TotalMinutes > 60 * Program.PBX.SyncPeriod)
                {
                    // Setting the state to Updated before enqueuing makes the check above skip
                    // this phonebook on later ticks, so it is queued once rather than every
                    // second.
                    Program.SQL.SetPhonebookState(pb.RowID, (int)SQLPhonebookState.Updated);
                    Program.EnqueueSync(pb.RowID);
                }
            }

            const string MutexName = "RaldaLia";
            string currentUserAccount;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) currentUserAccount = identity.Name;
            currentUserAccount = currentUserAccount.Substring(currentUserAccount.LastIndexOf('\\') + 1);
            currentUserAccount += MutexName;
            bool first;

            try
            {
                // The phone client is taken as running when a mutex named after the upper-cased
                // user plus "RaldaLia" already exists. Creating and disposing our own handle
                // only probes for it, and any failure counts as running, so nothing is started.
                Mutex mutex = new Mutex(false, currentUserAccount.ToUpper(), out first);
                mutex.Dispose();
            }
            catch (Exception)
            {
                first = false;
            }
            // The client is started only when the mutex was newly created and the configured
            // executable exists.
            if (first && File.Exists(Program.PBX.CTIPath))
            {
                // Process.Start may return null under shell execute, hence the null check;
                // disposing only releases the handle and does not wait for the client.
                Process.Start(new ProcessStartInfo(Program.PBX.CTIPath) { UseShellExecute = true })?.Dispose();
            }
        }

        protected void OnSettings(object sender, EventArgs e)
        {
            // fix for dispose error - reinitialize the form after close
            if (settingsBox.IsDisposed)
            {
                // A form closed after Show() is disposed, so a new instance is created instead of
                // reusing it.
                settingsBox = new SettingsBox();
            }
            else
            {
                // An already open box is raised rather than duplicated.
                settingsBox.BringToFront();
            }

            settingsBox.StartPosition = FormStartPosition.CenterScreen;
            settingsBox.Show();
        }

        protected void OnExit(object sender, EventArgs e)
        {
            Serilog.Log.Information("user closed the application");
            Application.Exit();
        }

        protected void OnAbout(object sender, EventArgs e)
        {
            // fix for dispose error - reinitialize the form after close
            if (aboutBox.IsDisposed)
            {
                aboutBox = new AboutBox();
            }
            else
            {
                aboutBox.BringToFront();
            }

            aboutBox.StartPosition = FormStartPosition.CenterScreen;
            aboutBox.Show();
        }
    }

    public enum DatevConnectionState { Disconnected, InConnection, Connected, Error };

    public enum DatevSyncState { No, InSyncBooks, InSyncContacts };

    /// <summary>
    /// States are stored and compared as integers through casts, so Disabled is 0 and Updated is 1,
    /// and reordering members would change stored values.
    /// </summary>
    public enum SQLPhonebookState { Disabled, Updated, Syncing, Paused, Aborted};

    public enum DatevContactType { Person, Organization};
}
