namespace BrataTor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Serilog;

    /// <summary>
    /// The tray menu's Settings screen: the PBX connection and sync settings, stored in the registry
    /// through PBXManager's setters, and for each phonebook row of the current host the PBX
    /// phonebook it goes to, whether it is enabled, and the status its sync reports.
    /// </summary>
    public class SettingsBox : Form
    {
        private class PhonebookRow
        {
            public int RowID;
            public ComboBox Book;
            public CheckBox Enabled;
            public Label Status;
        }

        private TextBox server, user, pass;
        private CheckBox useHttp, syncEnabled;
        private NumericUpDown syncPeriod;
        private Panel rowsPanel;
        private List<PhonebookRow> rows = new List<PhonebookRow>();

        public SettingsBox()
        {
            Text = "Einstellungen";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 330);

            server = AddField("server", "Server:", 15);
            user = AddField("user", "Benutzer:", 45);
            pass = AddField("pass", "Passwort:", 75);
            pass.PasswordChar = '*';
            useHttp = new CheckBox { Name = "usehttp", Text = "HTTP statt HTTPS", Location = new Point(130, 105), AutoSize = true };
            syncEnabled = new CheckBox { Name = "syncenabled", Text = "Synchronisierung aktiv", Location = new Point(130, 130), AutoSize = true };
            syncPeriod = new NumericUpDown { Name = "syncperiod", Location = new Point(130, 157), Width = 60, Minimum = 0, Maximum = 8760 };
            rowsPanel = new Panel { Location = new Point(15, 195), Size = new Size(530, 80) };
            Button save = new Button { Name = "save", Text = "Speichern", Location = new Point(370, 290), Width = 80 };
            save.Click += OnSave;
            Button close = new Button { Name = "close", Text = "Schließen", Location = new Point(460, 290), Width = 80 };
            close.Click += (sender, e) => Close();
            Controls.Add(new Label { Text = "Intervall (Stunden):", Location = new Point(15, 160), AutoSize = true });
            Controls.AddRange(new Control[] { useHttp, syncEnabled, syncPeriod, rowsPanel, save, close });
        }

        private TextBox AddField(string name, string label, int y)
        {
            TextBox box = new TextBox { Name = name, Location = new Point(130, y), Width = 250 };
            Controls.Add(new Label { Text = label, Location = new Point(15, y + 3), AutoSize = true });
            Controls.Add(box);
            return box;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadValues();
        }

        private void LoadValues()
        {
            server.Text = Program.PBX.Host;
            user.Text = Program.PBX.User;
            pass.Text = Program.PBX.Pass;
            useHttp.Checked = Program.PBX.UseHttp;
            syncEnabled.Checked = Program.PBX.SyncEnabled;
            syncPeriod.Value = Math.Max(syncPeriod.Minimum, Math.Min(syncPeriod.Maximum, Program.PBX.SyncPeriod));
            LoadRows();
        }

        /// <summary>
        /// One line per phonebook row of the current host: its DATEV book, the PBX book chosen
        /// from the cached list (the first entry is "none"), the enabled flag and the status.
        /// </summary>
        private void LoadRows()
        {
            rowsPanel.Controls.Clear();
            rows.Clear();
            List<DatevContactBook> datevBooks = Program.SQL.GetDatevPhonebooks();
            List<PBXContactBook> pbxBooks = Program.SQL.GetPbxPhonebooks();
            int y = 0;
            foreach (SQLPhonebook pb in Program.SQL.GetPhonebooks())
            {
                DatevContactBook datevBook = datevBooks.FirstOrDefault(b => b.ID == pb.DatevID);
                PhonebookRow row = new PhonebookRow { RowID = pb.RowID };
                row.Book = new ComboBox { Name = "book" + pb.RowID, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", Location = new Point(140, y), Width = 170 };
                row.Book.Items.Add(new PBXContactBook(null, ""));
                row.Book.Items.AddRange(pbxBooks.ToArray());
                row.Book.SelectedItem = pbxBooks.FirstOrDefault(b => b.ID == pb.PbxID) ?? row.Book.Items[0];
                row.Enabled = new CheckBox { Name = "enabled" + pb.RowID, Text = "aktiv", Checked = pb.Enabled, Location = new Point(320, y), AutoSize = true };
                row.Status = new Label { Name = "status" + pb.RowID, Text = pb.Status, Location = new Point(390, y + 3), AutoSize = true };
                rowsPanel.Controls.AddRange(new Control[] { new Label { Text = datevBook != null ? datevBook.Name : pb.DatevID, Location = new Point(0, y + 3), AutoSize = true }, row.Book, row.Enabled, row.Status });
                rows.Add(row);
                y += 30;
            }
        }

        private void OnSave(object sender, EventArgs e)
        {
            Program.PBX.Host = server.Text;
            Program.PBX.User = user.Text;
            Program.PBX.Pass = pass.Text;
            Program.PBX.UseHttp = useHttp.Checked;
            Program.PBX.SyncEnabled = syncEnabled.Checked;
            Program.PBX.SyncPeriod = (int)syncPeriod.Value;
            try
            {
                Program.PBX.ApplySettings();
            }
            catch (Exception ex)
            {
                Log.Error("couldn't apply pbx connection settings, exception: {0}", ex.ToString());
            }
            Program.SQL.Host = Program.PBX.Host;
            Program.SQL.SetPbxPhonebooks(Program.PBX.Phonebooks);
            foreach (PhonebookRow row in rows)
            {
                // A row without a PBX phonebook is stored disabled, so it is never queued for sync.
                PBXContactBook book = (PBXContactBook)row.Book.SelectedItem;
                Program.SQL.SetPhonebook(row.RowID, row.Enabled.Checked && book.ID != null, book.ID);
            }
            LoadValues();
        }

        public void SyncStarted(int rowID)
        {
            OnRow(rowID, row => row.Book.Enabled = row.Enabled.Enabled = false);
        }

        public void SyncFinished(int rowID)
        {
            OnRow(rowID, row => row.Book.Enabled = row.Enabled.Enabled = true);
        }

        /// <summary>
        /// Keeps the status the sync reports and shows it on the row.
        /// </summary>
        public void OnSyncStatusAsync(int rowID, string status)
        {
            Program.SQL.SetPhonebookStatus(rowID, status);
            OnRow(rowID, row => row.Status.Text = status);
        }

        /// <summary>
        /// Called on the sync thread: passes the change of the row to the UI thread. A box that has
        /// no window (never shown, or closed) shows nothing, and never throws into the sync.
        /// </summary>
        private void OnRow(int rowID, Action<PhonebookRow> change)
        {
            if (!IsHandleCreated || IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    PhonebookRow row = rows.Find(r => r.RowID == rowID);
                    if (row != null && !IsDisposed) change(row);
                }));
            }
            catch (Exception ex)
            {
                Log.Debug("settings box closed, exception: {0}", ex.Message);
            }
        }
    }
}
