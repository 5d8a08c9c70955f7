/*
 * Keeps a call history in a SQLite file under the user's roaming application data folder, one row
 * per call keyed by call id. The constructor opens the connection and creates the table when
 * missing. That one open connection then serves every later write and read until Dispose closes
 * it. SQLiteCallHist carries a call from the DATEV call data to the write and back from the read.
 * Times are stored as invariant-culture text in a fixed pattern and enums as integers, and reading
 * reverses both.
 */
using System;
using System.Globalization;
using System.Text;
using DatevCtiBuddyLib;
using Serilog;

namespace RaldaLia {
    /// <summary>
    /// The call history: one row per call, keyed by its DATEV call id, in its own database next to
    /// the synced contacts. The file and its table are created when missing.
    /// </summary>
    internal class SQLiteCallHistMngr : IDisposable {
        public const string DB_CallHist_FileName = "call_history.sqlite";
        private const int MAX_PATH = 260;
        /// <summary>
        /// The fixed, zero-padded layout sorts correctly as text and is parsed back by ParseExact
        /// with the same pattern. Precision below a millisecond is dropped on write, so a time read
        /// back can differ from the one written by under 1 ms.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private System.Data.SQLite.SQLiteConnection conn;

        public SQLiteCallHistMngr() {
            StringBuilder tmpAppData = new StringBuilder(MAX_PATH);
            WinAPI.SHGetSpecialFolderPath(IntPtr.Zero, tmpAppData, (int)WinAPI.CSIDL.APPDATA, false);
            String dbPath = tmpAppData + "\\Talrira\\DatevIntegration\\";
            // For a path ending in a backslash, GetDirectoryName returns the folder itself, so
            // CreateDirectory builds the whole folder chain. It does nothing when the folder
            // already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dbPath));
            String dbName = dbPath + DB_CallHist_FileName;

            Log.Information("Connecting to call history '{0}'", dbName);
            // The connection stays open for the object's whole life, so the object has to be
            // disposed to release the file.
            conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbName + ";Version=3;encoding=UTF8;");
            conn.Open();
            // With "if not exists", the constructor can run against an existing file without
            // touching its rows. A table that is already there with other columns is left as it
            // is.
            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(
                "create table if not exists call_history (call_id text primary key, client_id text, client_name text, " +
                "begin_time text, end_time text, sync_id text, phone_num text, callstate integer, phonebook_id text, " +
                "direction integer, note text)", conn)) {
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose() {
            // Setting conn to null makes a second Dispose do nothing.
            if (this.conn != null) {
                this.conn.Close();
                this.conn.Dispose();
                this.conn = null;
            }
        }

        /// <summary>
        /// Inserts the call, or replaces its row when the call id is already there.
        /// </summary>
        public void WriteCallHistObj(SQLiteCallHist hist) {
            // Because call_id is the primary key, "insert or replace" deletes the old row and
            // writes a new one, so every column is overwritten, not merged. A call saved again
            // with an empty note loses its earlier note.
            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(
                "insert or replace into call_history (call_id, client_id, client_name, begin_time, end_time, sync_id, phone_num, " +
                "callstate, phonebook_id, direction, note) values (@callId, @clientId, @clientName, @begin, @end, @syncId, " +
                "@phoneNum, @callState, @phonebookId, @direction, @note)", conn)) {
                cmd.Parameters.AddWithValue("@callId", hist.CALL_ID);
                cmd.Parameters.AddWithValue("@clientId", hist.CLIENT_ID);
                cmd.Parameters.AddWithValue("@clientName", hist.CLIENT_NAME);
                cmd.Parameters.AddWithValue("@begin", hist.BEGIN.ToString(DateFormat, CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@end", hist.END.ToString(DateFormat, CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@syncId", hist.SYNC_ID);
                cmd.Parameters.AddWithValue("@phoneNum", hist.PHONE_NUM);
                // Enums are stored by their integer value, so renumbering ENUM_CALLSTATE or
                // ENUM_DIRECTION changes what old rows read back as.
                cmd.Parameters.AddWithValue("@callState", (int)hist.CALLSTATE);
                cmd.Parameters.AddWithValue("@phonebookId", hist.PHONEBOOK_ID);
                cmd.Parameters.AddWithValue("@direction", (int)hist.DIRECTION);
                cmd.Parameters.AddWithValue("@note", hist.NOTE);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when the history holds no call with that id.
        /// </summary>
        public SQLiteCallHist ReadCallHistObj(string callId) {
            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(
                "select * from call_history where call_id=@callId", conn)) {
                cmd.Parameters.AddWithValue("@callId", callId);
                using (System.Data.SQLite.SQLiteDataReader rdr = cmd.ExecuteReader()) {
                    if (!rdr.Read())
                        return null;
                    // ToString turns a NULL column into an empty string, so text fields never come
                    // back null. A NULL begin or end time would fail ParseExact and throw.
                    return new SQLiteCallHist {
                        CALL_ID = rdr["call_id"].ToString(),
                        CLIENT_ID = rdr["client_id"].ToString(),
                        CLIENT_NAME = rdr["client_name"].ToString(),
                        BEGIN = DateTime.ParseExact(rdr["begin_time"].ToString(), DateFormat, CultureInfo.InvariantCulture),
                        END = DateTime.ParseExact(rdr["end_time"].ToString(), DateFormat, CultureInfo.InvariantCulture),
                        SYNC_ID = rdr["sync_id"].ToString(),
                        PHONE_NUM = rdr["phone_num"].ToString(),
                        CALLSTATE = (ENUM_CALLSTATE)Convert.ToInt32(rdr["callstate"]),
                        PHONEBOOK_ID = rdr["phonebook_id"].ToString(),
                        DIRECTION = (ENUM_DIRECTION)Convert.ToInt32(rdr["direction"]),
                        NOTE = rdr["note"].ToString()
                    };
                }
            }
        }
    }

    /// <summary>
    /// One call of the history; PHONEBOOK_ID holds the record's data source.
    /// </summary>
    internal class SQLiteCallHist {
        public string CALL_ID;
        public string CLIENT_ID;
        public string CLIENT_NAME;
        public DateTime BEGIN;
        public DateTime END;
        public string SYNC_ID;
        public string PHONE_NUM;
        public ENUM_CALLSTATE CALLSTATE;
        public string PHONEBOOK_ID;
        public ENUM_DIRECTION DIRECTION;
        public string NOTE;

        public SQLiteCallHist() {
        }

        /// <summary>
        /// The DATEV record is copied field by field, with CalledNumber going to PHONE_NUM and
        /// DataSource to PHONEBOOK_ID.
        /// </summary>
        public SQLiteCallHist(CallData cd) {
            DatevCallData d = cd.DatevCallData;
            CALL_ID = d.CallID;
            CLIENT_ID = d.AdressatenId;
            CLIENT_NAME = d.Adressatenname;
            BEGIN = d.Begin;
            END = d.End;
            SYNC_ID = d.SyncID;
            PHONE_NUM = d.CalledNumber;
            CALLSTATE = d.CallState;
            PHONEBOOK_ID = d.DataSource;
            DIRECTION = d.Direction;
            NOTE = d.Note;
        }
    }
}
