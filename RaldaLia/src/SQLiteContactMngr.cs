/*
 * Gives read-only access to a synced SQLite contact file in the user's roaming application data
 * folder. SQLiteContactMngr keeps one connection, which TryConnect opens on first use. The
 * constructor and every lookup call TryConnect, so after a failed open each later call tries
 * again, and Dispose closes and drops the connection. The two single-contact lookups run a
 * parameterised query, copy the first row into a SQLiteContact and close their reader themselves.
 * OpenContacts, NextContact and CloseContacts instead let a caller walk all rows and leave the
 * reader with the caller. A SQLiteContact copies its columns into string fields when it is built,
 * so it stays readable after its reader is closed.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Serilog;

namespace RaldaLia {
    /// <summary>
    /// Opens the synced contact database read-only and looks contacts up by phone number or client
    /// ID.
    /// </summary>
    internal class SQLiteContactMngr : IDisposable {
        /// <summary>
        /// This file name is joined to the data folder path in TryConnect, and the sync file must
        /// already exist under that name.
        /// </summary>
        public const string DB_Contacts_FileName = "contact_sync.sqlite";
        /// <summary>
        /// This sets the capacity of the buffer that receives the folder path, matching the Windows
        /// path limit of 260 characters.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Null means there is no connection; only TryConnect sets it, and a failed open or Dispose
        /// resets it to null.
        /// </summary>
        private System.Data.SQLite.SQLiteConnection conn;
        /// <summary>
        /// This is null when no connection could be opened, and the connection is closed and
        /// disposed together with the manager.
        /// </summary>
        public System.Data.SQLite.SQLiteConnection Conn { get { return this.conn; } }

        #region Constructor & Destructor
        /// <summary>
        /// A failed open does not throw here: the object is still created without a connection, a
        /// message box is shown, and the next lookup retries.
        /// </summary>
        public SQLiteContactMngr() {
            TryConnect();
        }

        /// <summary>
        /// A second call finds conn null and does nothing.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing branch does any work; with false, nothing is released.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposing) {
                if (this.conn != null) {
                    if (this.conn.State != System.Data.ConnectionState.Closed) {
                        this.conn.Close();
                    }
                    this.conn.Dispose();
                    // Clearing the field lets a later TryConnect open a new connection even after
                    // Dispose.
                    this.conn = null;
                }
            }
        }
        #endregion

        #region Database Conversion
        /// <summary>
        /// Connects lazily and only once; returns whether a usable connection exists. Every lookup
        /// calls this first, so a failed open is retried on the next lookup.
        /// </summary>
        public bool TryConnect() {
            if (this.conn == null) {
                // Every step from the folder lookup to the open runs inside one try, so a failure
                // in any of them reaches the catch below and leaves no connection.
                try {
                    StringBuilder tmpAppData = new StringBuilder(MAX_PATH);
                    // The roaming application data folder is written into the buffer; its size
                    // matches MAX_PATH.
                    WinAPI.SHGetSpecialFolderPath(IntPtr.Zero, tmpAppData, (int)WinAPI.CSIDL.APPDATA, false);

                    #region "Build Config File Path"
                    // Because the path ends in a backslash, GetDirectoryName returns the folder
                    // itself without that backslash, and CreateDirectory creates that folder
                    // rather than its parent.
                    String configPath = tmpAppData + "\\Talrira\\";

                    //Ensure, that path for databse exists
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(configPath));
                    #endregion

                    #region "Build Database File Path"
                    // The database folder lies one level below the folder created above;
                    // CreateDirectory also creates any parent that is missing.
                    String dbPath = tmpAppData + "\\Talrira\\DatevIntegration\\";
                    //Ensure, that path for databse exists
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dbPath));

                    // dbPath already ends in a backslash, so the file name is appended directly.
                    String dbName = dbPath + DB_Contacts_FileName;
                    #endregion

                    // This is logged before the open, so it appears for failed attempts too.
                    Log.Information("Connecting to database '{0}'", dbName);

                    // FailIfMissing makes opening throw when the sync file does not exist yet,
                    // instead of creating an empty database; Read Only keeps this class from
                    // changing the synced data.
                    conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbName + ";Version=3;encoding=UTF8;"
                        + "Read Only=True;Cache Size=3000;FailIfMissing=True;");
                    conn.Open();
                } catch (Exception ex) {
                    // A connection object that was built but did not open is disposed before the
                    // field is cleared, so the next attempt starts from scratch.
                    if (conn != null) {
                        conn.Dispose();
                    }
                    conn = null;
                    // The message box is modal on the calling thread, so the lookup that started
                    // the attempt waits until the user closes it, and each failed attempt shows it
                    // again.
                    MessageBox.Show(ex.Message, "SQLite error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // This is true only when an open succeeded, either now or on an earlier call.
            return this.conn != null;
        }
        #endregion
        #region SQLite access
        /// <summary>
        /// Returns null when no connection is available. The caller owns the reader and must pass
        /// it to CloseContacts.
        /// </summary>
        public System.Data.SQLite.SQLiteDataReader OpenContacts() {
            // The result is not used here; conn is checked directly instead, which is the same
            // test.
            TryConnect();
            System.Data.SQLite.SQLiteDataReader rdr = null;

            if (conn != null) {
                // select * returns every column, and SQLiteContact picks values out by column
                // name, so the column order does not matter.
                System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("select * from contacts", conn);
                // Errors from the query itself, such as a missing contacts table, are not caught
                // and reach the caller, unlike errors while connecting.
                rdr = cmd.ExecuteReader();
            }
            return rdr;
        }

        /// <summary>
        /// Returns null at the end of the rows or when the reader is null, which ends an iteration
        /// loop.
        /// </summary>
        public SQLiteContact NextContact(System.Data.SQLite.SQLiteDataReader rdr) {
            // A typical walk is: rdr = OpenContacts(); while ((c = NextContact(rdr)) != null)
            // {...}; CloseContacts(rdr).
            SQLiteContact contactObj = null;
            if (rdr != null) {
                if (rdr.Read()) {
                    contactObj = new SQLiteContact(rdr);
                }
            }
            return contactObj;
        }

        /// <summary>
        /// Passing null, which OpenContacts returns when there is no connection, does nothing.
        /// </summary>
        public void CloseContacts(System.Data.SQLite.SQLiteDataReader rdr) {
            if (rdr != null) {
                rdr.Close();
                rdr.Dispose();
                // Only the local copy is cleared; the caller's variable still refers to the closed
                // reader.
                rdr = null;
            }
        }

        /// <summary>
        /// Matches the number exactly against all seven phone columns; no normalisation is done, so
        /// "+49 30" and "030" differ.
        /// </summary>
        public SQLiteContact GetContact_byPhone(String phone) {
            // The result is null when there is no connection, the number is empty or no row
            // matches; otherwise it is the first matching contact.
            SQLiteContact contactObj = null;
            TryConnect();
            System.Data.SQLite.SQLiteDataReader rdr = null;

            if (conn != null) {
                String coreQuery = String.Empty;
                String whereClause = String.Empty;

                coreQuery = "select * from contacts ";
                // A null or empty number returns null without querying, so an empty string never
                // matches blank columns.
                if (!string.IsNullOrEmpty(phone)) {
                    // Parameters keep the number out of the SQL text, so characters such as quotes
                    // in it cannot change the query.
                    whereClause = " where (pbx_extension=@phone1 or pbx_phone=@phone2 or pbx_office=@phone3 or pbx_home=@phone4 " +
                        "or pbx_home_mobile=@phone5 or pbx_fax=@phone6 or pbx_mobile=@phone7)";
                } else {
                    return contactObj;
                }

                // Disposing the command while its reader is open leaves it to the reader's close.
                using (System.Data.SQLite.SQLiteCommand cmdContact = new System.Data.SQLite.SQLiteCommand(coreQuery + whereClause, conn)) {
                    if (!String.IsNullOrEmpty(whereClause)) {
                        cmdContact.Parameters.AddWithValue("@phone1", phone);
                        cmdContact.Parameters.AddWithValue("@phone2", phone);
                        cmdContact.Parameters.AddWithValue("@phone3", phone);
                        cmdContact.Parameters.AddWithValue("@phone4", phone);
                        cmdContact.Parameters.AddWithValue("@phone5", phone);
                        cmdContact.Parameters.AddWithValue("@phone6", phone);
                        cmdContact.Parameters.AddWithValue("@phone7", phone);
                    }
                    rdr = cmdContact.ExecuteReader();
                }
            }
            // rdr stays null when there is no connection, so that case falls through and returns
            // null.
            if (rdr != null) {
                // Only the first matching row is used; with duplicate numbers, which contact wins
                // depends on row order.
                if (rdr.Read()) {
                    contactObj = new SQLiteContact(rdr);
                }

                // The reader is closed before returning, so the connection is free for the next
                // query and the contact holds only copied strings.
                rdr.Close();
                rdr.Dispose();
                rdr = null;
            }
            return contactObj;
        }

        /// <summary>
        /// Exact match on datev_id; returns null for empty input, no match or no connection.
        /// </summary>
        public SQLiteContact GetContact_byDatevID(String datevID) {
            // This follows the same flow as GetContact_byPhone, with a single parameter.
            SQLiteContact contactObj = null;
            TryConnect();
            System.Data.SQLite.SQLiteDataReader rdr = null;

            if (conn != null) {
                String coreQuery = String.Empty;
                String whereClause = String.Empty;

                coreQuery = "select * from contacts ";
                if (!string.IsNullOrEmpty(datevID)) {
                    // SQLite compares text using the column's collation, which is case-sensitive
                    // unless the schema says otherwise, so "ab12" and "AB12" would not match each
                    // other.
                    whereClause = " where (datev_id=@datevID )";
                } else {
                    return contactObj;
                }

                using (System.Data.SQLite.SQLiteCommand cmdContact = new System.Data.SQLite.SQLiteCommand(coreQuery + whereClause, conn)) {
                    if (!String.IsNullOrEmpty(whereClause)) {
                        cmdContact.Parameters.AddWithValue("@datevID", datevID);
                    }
                    rdr = cmdContact.ExecuteReader();
                }
            }
            if (rdr != null) {
                if (rdr.Read()) {
                    contactObj = new SQLiteContact(rdr);
                }

                rdr.Close();
                rdr.Dispose();
                rdr = null;
            }
            return contactObj;
        }
        #endregion
    }//class

    /// <summary>
    /// Read-only contact snapshot. Every field defaults to empty and ROWID to -999999, so a missing
    /// or unreadable column keeps its default.
    /// </summary>
    public class SQLiteContact {
        private int fROWID = -999999;

        /// <summary>
        /// Every property has a getter only, so a contact cannot change after construction.
        /// </summary>
        public int ROWID { get { return fROWID; } }

        private string fPBX_ID = String.Empty;

        public string PBX_ID { get { return fPBX_ID; } }

        private string fDATEV_ID = String.Empty;

        public string DATEV_ID { get { return fDATEV_ID; } }

        private string fPBX_NAME = string.Empty;

        public string PBX_NAME { get { return fPBX_NAME; } }

        private string fDATEV_NAME = String.Empty;

        public string DATEV_NAME { get { return fDATEV_NAME; } }

        private string fPBX_PHONEBOOK_ID = String.Empty;

        public string PBX_PHONEBOOK_ID { get { return fPBX_PHONEBOOK_ID; } }

        private string fDATEV_PHONEBOOK_ID = String.Empty;

        public string DATEV_PHONEBOOK_ID { get { return fDATEV_PHONEBOOK_ID; } }

        private string fPBX_EXTENSION = String.Empty;

        public string PBX_EXTENSION { get { return fPBX_EXTENSION; } }

        private string fPBX_PHONE = String.Empty;

        public string PBX_PHONE { get { return fPBX_PHONE; } }

        private string fPBX_OFFICE = String.Empty;

        public string PBX_OFFICE { get { return fPBX_OFFICE; } }

        private string fPBX_HOME = String.Empty;

        public string PBX_HOME { get { return fPBX_HOME; } }

        private string fPBX_HOME_MOBILE = String.Empty;

        public string PBX_HOME_MOBILE { get { return fPBX_HOME_MOBILE; } }

        private string fPBX_FAX = String.Empty;

        public string PBX_FAX { get { return fPBX_FAX; } }

        private string fPBX_MOBILE = String.Empty;

        public string PBX_MOBILE { get { return fPBX_MOBILE; } }

        private string fPBX_COUNTRY = String.Empty;

        public string PBX_COUNTRY { get { return fPBX_COUNTRY; } }

        private string fPBX_POSTAL_CODE = String.Empty;

        public string PBX_POSTAL_CODE { get { return fPBX_POSTAL_CODE; } }

        private string fPBX_PROVINCE = String.Empty;

        public string PBX_PROVINCE { get { return fPBX_PROVINCE; } }

        private string fPBX_CITY = String.Empty;

        public string PBX_CITY { get { return fPBX_CITY; } }

        private string fPBX_ADDRESS = String.Empty;

        public string PBX_ADDRESS { get { return fPBX_ADDRESS; } }

        /// <summary>
        /// This repeats the field initialisers, and the reader constructor chains here through
        /// this() before it overwrites fields.
        /// </summary>
        public SQLiteContact() {
            this.fROWID = -999999;
            this.fPBX_ID = String.Empty;
            this.fDATEV_ID = String.Empty;
            this.fPBX_NAME = String.Empty;
            this.fDATEV_NAME = String.Empty;
            this.fPBX_PHONEBOOK_ID = String.Empty;
            this.fDATEV_PHONEBOOK_ID = String.Empty;
            this.fPBX_EXTENSION = String.Empty;
            this.fPBX_PHONE = String.Empty;
            this.fPBX_OFFICE = String.Empty;
            this.fPBX_HOME = String.Empty;
            this.fPBX_HOME_MOBILE = String.Empty;
            this.fPBX_FAX = String.Empty;
            this.fPBX_MOBILE = String.Empty;
            this.fPBX_COUNTRY = String.Empty;
            this.fPBX_POSTAL_CODE = String.Empty;
            this.fPBX_PROVINCE = String.Empty;
            this.fPBX_CITY = String.Empty;
            this.fPBX_ADDRESS = String.Empty;
        }

        /// <summary>
        /// The reader's current row is read; if Read() has not returned true, each indexer access
        /// throws, the catches swallow it, and every field keeps its default.
        /// </summary>
        public SQLiteContact(System.Data.SQLite.SQLiteDataReader rdr) : this() {
            if (rdr != null) {
                try {
                    // Each column is read in its own try so that one missing column does not stop
                    // the rest from loading; a DBNull value becomes an empty string.
                    fROWID = Int32.Parse(rdr["rowid"].ToString());
                } catch { }

                try {
                    fPBX_ID = rdr["pbx_id"].ToString();
                } catch { }

                try {
                    fDATEV_ID = rdr["datev_id"].ToString();
                } catch { }

                try {
                    fPBX_NAME = rdr["pbx_name"].ToString();
                } catch { }

                try {
                    fDATEV_NAME = rdr["datev_name"].ToString();
                } catch { }

                try {
                    fPBX_PHONEBOOK_ID = rdr["pbx_phonebook_id"].ToString();
                } catch { }

                try {
                    fDATEV_PHONEBOOK_ID = rdr["datev_phonebook_id"].ToString();
                } catch { }

                try {
                    // The seven phone fields come from the same columns that GetContact_byPhone
                    // searches, and they are copied without trimming or reformatting.
                    fPBX_EXTENSION = rdr["pbx_extension"].ToString();
                } catch { }

                try {
                    fPBX_PHONE = rdr["pbx_phone"].ToString();
                } catch { }

                try {
                    fPBX_OFFICE = rdr["pbx_office"].ToString();
                } catch { }

                try {
                    fPBX_HOME = rdr["pbx_home"].ToString();
                } catch { }

                try {
                    fPBX_HOME_MOBILE = rdr["pbx_home_mobile"].ToString();
                } catch { }

                try {
                    fPBX_FAX = rdr["pbx_fax"].ToString();
                } catch { }

                try {
                    fPBX_MOBILE = rdr["pbx_mobile"].ToString();
                } catch { }

                try {
                    // The address columns are read the same way, but no lookup in this file uses
                    // them.
                    fPBX_COUNTRY = rdr["pbx_country"].ToString();
                } catch { }

                try {
                    fPBX_POSTAL_CODE = rdr["pbx_postal_code"].ToString();
                } catch { }

                try {
                    fPBX_PROVINCE = rdr["pbx_province"].ToString();
                } catch { }

                try {
                    fPBX_CITY = rdr["pbx_city"].ToString();
                } catch { }

                try {
                    fPBX_ADDRESS = rdr["pbx_address"].ToString();
                } catch { }
            }
        }

        /// <summary>
        /// Lists only non-empty fields; ROWID is always included, so -999999 shows a row whose
        /// rowid could not be read.
        /// </summary>
        public override string ToString() {
            // 255 is only the starting capacity; the builder grows for longer text.
            StringBuilder tmpSE = new StringBuilder(255);

            // Each part ends with a space, so the result has a trailing space.
            tmpSE.Append("(ROWID: " + this.fROWID.ToString() + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_ID))
                tmpSE.Append("(PBX_ID: " + this.fPBX_ID + ") ");

            if (!string.IsNullOrEmpty(this.fDATEV_ID))
                tmpSE.Append("(DATEV_ID: " + this.fDATEV_ID + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_NAME))
                tmpSE.Append("(PBX_NAME: " + this.fPBX_NAME + ") ");

            if (!string.IsNullOrEmpty(this.fDATEV_NAME))
                tmpSE.Append("(DATEV_NAME: " + this.fDATEV_NAME + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_PHONEBOOK_ID))
                tmpSE.Append("(PBX_PHONEBOOK_ID: " + this.fPBX_PHONEBOOK_ID + ") ");

            if (!string.IsNullOrEmpty(this.fDATEV_PHONEBOOK_ID))
                tmpSE.Append("(DATEV_PHONEBOOK_ID: " + this.fDATEV_PHONEBOOK_ID + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_EXTENSION))
                tmpSE.Append("(PBX_EXTENSION: " + this.fPBX_EXTENSION + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_PHONE))
                tmpSE.Append("(PBX_PHONE " + this.fPBX_PHONE + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_OFFICE))
                tmpSE.Append("(PBX_OFFICE: " + this.fPBX_OFFICE + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_HOME))
                tmpSE.Append("(PBX_HOME: " + this.fPBX_HOME + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_HOME_MOBILE))
                tmpSE.Append("(PBX_HOME_MOBILE: " + this.fPBX_HOME_MOBILE + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_FAX))
                tmpSE.Append("(PBX_FAX: " + this.fPBX_FAX + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_MOBILE))
                tmpSE.Append("(PBX_MOBILE: " + this.fPBX_MOBILE + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_COUNTRY))
                tmpSE.Append("(PBX_COUNTRY: " + this.fPBX_COUNTRY + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_POSTAL_CODE))
                tmpSE.Append("(PBX_POSTAL_CODE: " + this.fPBX_POSTAL_CODE + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_PROVINCE))
                tmpSE.Append("(PBX_PROVINCE: " + this.fPBX_PROVINCE + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_CITY))
                tmpSE.Append("(PBX_CITY: " + this.fPBX_CITY + ") ");

            if (!string.IsNullOrEmpty(this.fPBX_ADDRESS))
                tmpSE.Append("(PBX_ADDRESS: " + this.fPBX_ADDRESS + ") ");

            return tmpSE.ToString();
        }
    }//class
}
