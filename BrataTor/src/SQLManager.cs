/*
 * Keeps the local SQLite database that links Datev phonebooks and contacts with those of the phone
 * system, scoped by PBX host, and runs the contact sync. The constructor opens contact_sync.sqlite
 * in the app-data folder, creates missing tables and sets every phonebook's state to Disabled.
 * Setting Host reruns the table setup, so a new host gets its two default phonebook rows.
 * SyncContacts compares one phonebook's stored contacts with fresh Datev and PBX lists and sorts
 * them into new, changed, detached and erased. It applies each group through UpdateContact,
 * DetachContact and EraseContact, which also call Program.PBX for the remote side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;

namespace BrataTor
{
    public class SQLManager
    {
        /// <summary>
        /// The app-data folder path with a trailing separator, so file names are appended to it
        /// directly.
        /// </summary>
        private String homePath;
        /// <summary>
        /// One connection, opened in the constructor, serves every query of this class.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Starts null; ResetHost rebinds its select command to the new host only when an adapter
        /// exists.
        /// </summary>
        private SQLiteDataAdapter dataAdapter;

        public SQLiteDataAdapter DataAdapter { get => dataAdapter; }

        /// <summary>
        /// Guards host, hostBase64, the adapter's command and the connection state checks.
        /// </summary>
        private readonly Object fieldsLock = new Object();

        /// <summary>
        /// host is the normalized PBX host that scopes phonebooks and cached PBX phonebook rows.
        /// hostBase64 holds its UTF-8 bytes in Base64, so "abc" gives "YWJj".
        /// </summary>
        private String host,
                       hostBase64;
        public String Host
        {
            get => host;
            // Assigning Host goes through ResetHost, which normalizes the value and reinitializes
            // the tables when it differs.
            set { ResetHost(value); }
        }

        public SQLManager()
        {
            StringBuilder homePathBuffer = new StringBuilder(260);
            WinAPI.SHGetSpecialFolderPath(IntPtr.Zero, homePathBuffer, (int)WinAPI.CSIDL.APPDATA, false);
            homePathBuffer.Append("\\Talrira\\");
            // Path.GetDirectoryName of a path ending in a separator returns the path without it,
            // so this creates the Talrira folder itself.
            Directory.CreateDirectory(Path.GetDirectoryName(homePathBuffer.ToString()));
            homePathBuffer.Append("DatevIntegration\\");
            this.homePath = homePathBuffer.ToString();
            // The database's own folder, on a first run where it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(this.homePath));

            host = "";
            hostBase64 = "";

            dataAdapter = null;

            // CreateFile makes an empty database file only when none exists, so existing data is
            // kept.
            if (!File.Exists(this.homePath + "contact_sync.sqlite")) SQLiteConnection.CreateFile(this.homePath + "contact_sync.sqlite");

            connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;encoding=UTF8;", this.homePath + "contact_sync.sqlite"));
            connection.Open();

            // host is still empty here, so on a first run InitTables creates the two default
            // phonebook rows with an empty pbx_host.
            InitTables();

            // Resets the state of every phonebook of every host at startup, so an Updated state
            // left by an interrupted run doesn't carry over. Errors are only logged.
            try
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET state = :state";
                command.Parameters.Add("state", DbType.Int32).Value = (int)SQLPhonebookState.Disabled;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't update phonebooks state, exception: {0}", exception.ToString());
            }
        }

        /// <summary>
        /// Normalizes the host the same way as PBXManager.Host, trimming and lowercasing it. It
        /// does nothing when the result equals the stored host, so " ABC " after "abc" is a no-op.
        /// The first lock only swaps the fields; InitTables takes the lock itself.
        /// </summary>
        private void ResetHost(String host)
        {
            String oldHost;
            lock (fieldsLock)
            {
                // This host is the parameter, which hides the field; the stored value is
                // this.host.
                host = host != null ? host.Trim().ToLower() : "";

                if (host == this.host) return;

                oldHost = this.host;
                this.host = host;
                hostBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(host));
            }

            Serilog.Log.Information("changing host '{0}' -> '{1}'", oldHost, this.host);
            // Runs with the new host, so the default phonebook rows are created for it if it has
            // none.
            InitTables();
            lock (fieldsLock)
            {
                if (dataAdapter != null)
                {
                    dataAdapter.SelectCommand = new SQLiteCommand("SELECT enabled, datev_book_id, pbx_book_id FROM sync_info WHERE pbx_host = :pbx_host", connection);
                    dataAdapter.SelectCommand.Parameters.Add("pbx_host", DbType.String).Value = this.host;
                }
            }
        }

        /// <summary>
        /// Creates the four tables if they don't exist, then makes sure the current host has
        /// phonebook rows. A host with none gets two disabled rows with fixed datev_id values; a
        /// host that already has rows gets nothing new. For example, a first run with host ""
        /// creates two rows, setting Host to "abc" creates two more, and switching back to ""
        /// creates none.
        /// </summary>
        private void InitTables()
        {
            Serilog.Log.Information("initializing tables");

            lock (fieldsLock)
            {
                // Phonebooks
                {
                    DbCommand command = connection.CreateCommand();
                    // Column order matters: GetPhonebooks and SyncContacts read rows by position,
                    // from rowid at 0 to last_sync at 7. The last_sync default is the same
                    // 2000-01-01 that SyncContacts writes back after a failed sync.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS [phonebooks] (   [rowid] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,   [datev_id] VARCHAR2(50),   [pbx_id] VARCHAR2(10),   [pbx_host] VARCHAR2(100),   [enabled] BOOLEAN,   [state] INTEGER DEFAULT(0),   [status] VARCHAR2(100),  [last_sync] DATETIME NOT NULL DEFAULT (DATETIME('2000-01-01 00:00:00')))";
                    command.ExecuteNonQuery();
                }

                // Datev phonebooks
                {
                    DbCommand command = connection.CreateCommand();
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS [datev_phonebooks] (   [rowid] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,   [phonebook_id] VARCHAR2(50),   [phonebook_name] VARCHAR2(50) )";
                    command.ExecuteNonQuery();
                }

                // PBX phonebooks
                {
                    DbCommand command = connection.CreateCommand();
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS [pbx_phonebooks] (   [rowid] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,   [phonebook_id] VARCHAR2(50),   [phonebook_name] VARCHAR2(50),   [pbx_host] VARCHAR(100) )";
                    command.ExecuteNonQuery();
                }

                // Contacts
                {
                    DbCommand command = connection.CreateCommand();
                    // SyncContacts reads these columns by position, 0 to 24, in this order, so a
                    // column inserted in the middle would shift every index it reads.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS [contacts] (   [rowid] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,   [phonebook_rowid] INTEGER,   [pbx_id] VARCHAR2(10),   [datev_id] VARCHAR2(100),   [pbx_name] VARCHAR2(200),   [datev_name] VARCHAR2(200),   [pbx_type] VARCHAR2(20),   [pbx_email] VARCHAR2(50),   [pbx_extension] VARCHAR2(20),   [pbx_phone] VARCHAR2(20),   [pbx_office] VARCHAR2(20),   [pbx_home] VARCHAR2(20),   [pbx_home_mobile] VARCHAR2(20),   [pbx_fax] VARCHAR2(20),   [pbx_mobile] VARCHAR2(20),   [pbx_organization] VARCHAR2(200),   [pbx_address] VARCHAR2(200),   [pbx_name_prefix] VARCHAR2(20),   [pbx_hash] VARCHAR2(32),   [pbx_country] VARCHAR2(50),   [pbx_date_birth] VARCHAR2(10),   [pbx_postal_code] VARCHAR2(50),   [pbx_city] VARCHAR2(50),   [pbx_province] VARCHAR2(50),   [pbx_note] VARCHAR2(2000) )";
                    command.ExecuteNonQuery();
                }

                // check host phonebooks
                {
                    SQLiteCommand command = connection.CreateCommand();

                    command.CommandText = @"SELECT * FROM phonebooks WHERE pbx_host = :host";
                    command.Parameters.Add("host", DbType.String).Value = host;

                    SQLiteDataReader reader = command.ExecuteReader();
                    if (!reader.HasRows)
                    {
                        // create two phonebooks if not exists
                        command = connection.CreateCommand();
                        command.CommandText = "INSERT INTO phonebooks (datev_id, pbx_host, enabled) VALUES (:datev_id, :pbx_host, :enabled)";
                        command.Parameters.Add("datev_id", DbType.String).Value = "Datev.Inst.Contract.1.0";
                        command.Parameters.Add("pbx_host", DbType.String).Value = host;
                        command.Parameters.Add("enabled", DbType.Boolean).Value = false;
                        command.ExecuteNonQuery();

                        command = connection.CreateCommand();
                        command.CommandText = "INSERT INTO phonebooks (datev_id, pbx_host, enabled) VALUES (:datev_id, :pbx_host, :enabled)";
                        command.Parameters.Add("datev_id", DbType.String).Value = "Datev.Sdd.Contract.Browse.1.2";
                        command.Parameters.Add("pbx_host", DbType.String).Value = host;
                        command.Parameters.Add("enabled", DbType.Boolean).Value = false;
                        command.ExecuteNonQuery();
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Returns the phonebook rows of the current host, or an empty list when the connection
        /// isn't open. Columns are read by position. NULL pbx_id, pbx_host and status become null
        /// through the "as String" casts. Enabled, State and LastSync keep their defaults (false, 0
        /// and DateTime.MinValue) when unreadable, because the empty catches swallow the error.
        /// </summary>
        public List<SQLPhonebook> GetPhonebooks()
        {
            List<SQLPhonebook> phonebooks = new List<SQLPhonebook>();
            lock (fieldsLock)
            {
                if (connection == null || connection.State != ConnectionState.Open) return new List<SQLPhonebook>();
            }

            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = @"SELECT * FROM phonebooks WHERE pbx_host = :pbx_host";
            command.Parameters.Add("pbx_host", DbType.String).Value = host;

            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                SQLPhonebook phonebook = new SQLPhonebook();
                phonebook.RowID = reader.GetInt32(0);
                phonebook.DatevID = reader.GetString(1);
                phonebook.PbxID = reader.GetValue(2) as String;
                phonebook.PbxHost = reader.GetValue(3) as String;
                try { phonebook.Enabled = reader.GetBoolean(4); }
                catch (Exception) { }
                try { phonebook.State = reader.GetInt32(5); }
                catch(Exception) { }
                phonebook.Status = reader.GetValue(6) as String;
                try { phonebook.LastSync = reader.GetDateTime(7); }
                catch (Exception) { }
                phonebooks.Add(phonebook);
            }
            reader.Close();

            return phonebooks;
        }

        /// <summary>
        /// Stores which PBX book a phonebook row maps to and whether the row is enabled. An unknown
        /// rowid changes nothing, and errors are only logged.
        /// </summary>
        public void SetPhonebook(int rowID, Boolean enabled, String pbxID)
        {
            try
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET pbx_id = :pbx_id, enabled = :enabled WHERE rowid = :rowid";
                command.Parameters.Add("pbx_id", DbType.String).Value = pbxID;
                command.Parameters.Add("enabled", DbType.Boolean).Value = enabled;
                command.Parameters.Add("rowid", DbType.Int32).Value = rowID;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't update phonebook (rowid={0}, pbx_id={1}), exception: {2}", rowID, pbxID, exception.ToString());
            }
        }

        /// <summary>
        /// Replaces the whole Datev phonebook table: all rows are deleted, then each given book is
        /// inserted. This table is not scoped by host.
        /// </summary>
        public void SetDatevPhonebooks(List<DatevContactBook> datevPhonebooks)
        {
            DbCommand deleteCommand = connection.CreateCommand();
            deleteCommand.CommandText = @"DELETE FROM datev_phonebooks";
            deleteCommand.ExecuteNonQuery();

            foreach (DatevContactBook datevPhonebook in datevPhonebooks)
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"INSERT INTO datev_phonebooks (phonebook_id, phonebook_name) VALUES (:phonebook_id, :phonebook_name)";
                command.Parameters.Add("phonebook_id", DbType.String).Value = datevPhonebook.ID;
                command.Parameters.Add("phonebook_name", DbType.String).Value = datevPhonebook.Name;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Brings the cached PBX phonebooks of the current host in line with the given list. For
        /// example, with the server listing A and B and the cache holding B and C: B's name is
        /// updated and A is inserted. C is removed from the cache, and every phonebook row mapped
        /// to C loses its pbx_id.
        /// </summary>
        public void SetPbxPhonebooks(List<PBXContactBook> pbxPhonebooks)
        {
            Dictionary<String, PBXContactBook> pbxPhonebooksDict = new Dictionary<string, PBXContactBook>();

            foreach (PBXContactBook contactBook in pbxPhonebooks)
            {
                if (contactBook.ID == null || contactBook.ID == "") continue;
                pbxPhonebooksDict[contactBook.ID] = contactBook;
            }

            SQLiteCommand command;
            SQLiteDataReader reader;

            command = connection.CreateCommand();
            command.CommandText = @"SELECT * FROM pbx_phonebooks WHERE pbx_host = :pbx_host";
            command.Parameters.Add("pbx_host", DbType.String).Value = host;
            reader = command.ExecuteReader();

            List<String> invalidIDs = new List<String>();
            Dictionary<String, Boolean> markedIDs = new Dictionary<String, Boolean>();
            while (reader.Read())
            {
                Int32 rowID = reader.GetInt32(0);
                String phonebookID = reader.GetValue(1) as String;

                // Marks each cached ID as either still on the server, to be updated, or gone, to
                // be removed.
                if (!pbxPhonebooksDict.ContainsKey(phonebookID)) invalidIDs.Add(phonebookID);
                else markedIDs[phonebookID] = true;
            }
            reader.Close();

            // This loop walks the filtered dictionary, so entries with a null or empty ID are left
            // out and a duplicate ID is stored once, with the later entry's name.
            foreach (PBXContactBook localPhonebook in pbxPhonebooksDict.Values)
            {
                command = connection.CreateCommand();

                // markedIDs holds the IDs already cached for this host; all other books are
                // inserted.
                if (markedIDs.ContainsKey(localPhonebook.ID))
                {
                    command.CommandText = @"UPDATE pbx_phonebooks SET phonebook_name = :phonebook_name WHERE phonebook_id = :phonebook_id AND pbx_host = :pbx_host";
                    command.Parameters.Add("phonebook_id", DbType.String).Value = localPhonebook.ID;
                    command.Parameters.Add("phonebook_name", DbType.String).Value = localPhonebook.Name;
                    command.Parameters.Add("pbx_host", DbType.String).Value = host;
                }
                else
                {
                    command.CommandText = @"INSERT INTO pbx_phonebooks (phonebook_id, phonebook_name, pbx_host) VALUES (:phonebook_id, :phonebook_name, :pbx_host);";
                    command.Parameters.Add("phonebook_id", DbType.String).Value = localPhonebook.ID;
                    command.Parameters.Add("phonebook_name", DbType.String).Value = localPhonebook.Name;
                    command.Parameters.Add("pbx_host", DbType.String).Value = host;
                }
                
                command.ExecuteNonQuery();
            }

            // Any phonebook pointing at a vanished phone system book loses its pbx_id. This stops
            // a later sync from writing into a book that no longer exists. The vanished book's
            // cached row goes too.
            foreach (String invalidID in invalidIDs)
            {
                command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET pbx_id = NULL WHERE pbx_id = :pbx_id AND pbx_host = :pbx_host";
                command.Parameters.Add("pbx_id", DbType.String).Value = invalidID;
                command.Parameters.Add("pbx_host", DbType.String).Value = host;
                command.ExecuteNonQuery();

                command = connection.CreateCommand();
                command.CommandText = @"DELETE FROM pbx_phonebooks WHERE phonebook_id = :phonebook_id AND pbx_host = :pbx_host";
                command.Parameters.Add("phonebook_id", DbType.String).Value = invalidID;
                command.Parameters.Add("pbx_host", DbType.String).Value = host;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// All cached Datev phonebooks, with id and name read from columns 1 and 2.
        /// </summary>
        public List<DatevContactBook> GetDatevPhonebooks()
        {
            List<DatevContactBook> phonebooks = new List<DatevContactBook>();

            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = @"SELECT * FROM datev_phonebooks";
            SQLiteDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                String id = reader.GetValue(1) as String;
                String name = reader.GetValue(2) as String;
                phonebooks.Add(new DatevContactBook(id, name));
            }
            reader.Close();

            return phonebooks;
        }

        /// <summary>
        /// The cached PBX phonebooks of the current host only, with id and name from columns 1 and
        /// 2.
        /// </summary>
        public List<PBXContactBook> GetPbxPhonebooks()
        {
            List<PBXContactBook> phonebooks = new List<PBXContactBook>();

            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = @"SELECT * FROM pbx_phonebooks WHERE pbx_host = :pbx_host";
            command.Parameters.Add("pbx_host", DbType.String).Value = host;
            SQLiteDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                String id = reader.GetValue(1) as String;
                String name = reader.GetValue(2) as String;
                phonebooks.Add(new PBXContactBook(id, name));
            }
            reader.Close();

            return phonebooks;
        }

        /// <summary>
        /// Copies newContact's values into contact and returns true only when one of the compared
        /// fields differed, logging each change at Debug level. PbxName, PbxExtension,
        /// PbxNamePrefix, PbxHash and PbxNote are copied without comparison: a change in them alone
        /// returns false and isn't sent, but it is carried along when another field changes. The
        /// IDs, PbxType and PbxOrganization are left as they were. The comparison is ordinal, and
        /// null against "" counts as a change.
        /// </summary>
        public Boolean UpdateContact(SQLContact contact, SQLContact newContact)
        {
            Boolean contactUpdated = false;

            // A name change is still detected, through DatevName, because MergeContacts fills both
            // names from the Datev contact's name.
            contact.PbxName = newContact.PbxName;
            if (contact.DatevName != newContact.DatevName)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "DatevName", contact.DatevName, newContact.DatevName);
                contact.DatevName = newContact.DatevName;
                contactUpdated = true;
            }

            if (contact.PbxEmail != newContact.PbxEmail)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxEmail", contact.PbxEmail, newContact.PbxEmail);
                contact.PbxEmail = newContact.PbxEmail;
                contactUpdated = true;
            }

            contact.PbxExtension = newContact.PbxExtension;

            if (contact.PbxPhone != newContact.PbxPhone)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxPhone", contact.PbxPhone, newContact.PbxPhone);
                contact.PbxPhone = newContact.PbxPhone;
                contactUpdated = true;
            }

            if (contact.PbxOffice != newContact.PbxOffice)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxOffice", contact.PbxOffice, newContact.PbxOffice);
                contact.PbxOffice = newContact.PbxOffice;
                contactUpdated = true;
            }

            if (contact.PbxHome != newContact.PbxHome)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxHome", contact.PbxHome, newContact.PbxHome);
                contact.PbxHome = newContact.PbxHome;
                contactUpdated = true;
            }

            if (contact.PbxHomeMobile != newContact.PbxHomeMobile)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxHomeMobile", contact.PbxHomeMobile, newContact.PbxHomeMobile);
                contact.PbxHomeMobile = newContact.PbxHomeMobile;
                contactUpdated = true;
            }

            if (contact.PbxFax != newContact.PbxFax)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxFax", contact.PbxFax, newContact.PbxFax);
                contact.PbxFax = newContact.PbxFax;
                contactUpdated = true;
            }

            if (contact.PbxMobile != newContact.PbxMobile)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxMobile", contact.PbxMobile, newContact.PbxMobile);
                contact.PbxMobile = newContact.PbxMobile;
                contactUpdated = true;
            }

            if (contact.PbxAddress != newContact.PbxAddress)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxAddress", contact.PbxAddress, newContact.PbxAddress);
                contact.PbxAddress = newContact.PbxAddress;
                contactUpdated = true;
            }

            contact.PbxNamePrefix = newContact.PbxNamePrefix;
            contact.PbxHash = newContact.PbxHash;

            if(contact.PbxCountry != newContact.PbxCountry)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxCountry", contact.PbxCountry, newContact.PbxCountry);
                contact.PbxCountry = newContact.PbxCountry;
                contactUpdated = true;
            }

            if (contact.PbxDateBirth != newContact.PbxDateBirth)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxDateBirth", contact.PbxDateBirth, newContact.PbxDateBirth);
                contact.PbxDateBirth = newContact.PbxDateBirth;
                contactUpdated = true;
            }

            if (contact.PbxPostalCode != newContact.PbxPostalCode)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxPostalCode", contact.PbxPostalCode, newContact.PbxPostalCode);
                contact.PbxPostalCode = newContact.PbxPostalCode;
                contactUpdated = true;
            }

            if (contact.PbxCity != newContact.PbxCity)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxCity", contact.PbxCity, newContact.PbxCity);
                contact.PbxCity = newContact.PbxCity;
                contactUpdated = true;
            }

            if (contact.PbxProvince != newContact.PbxProvince)
            {
                Serilog.Log.Debug("field '{0}' changed from '{1}' to '{2}'", "PbxProvince", contact.PbxProvince, newContact.PbxProvince);
                contact.PbxProvince = newContact.PbxProvince;
                contactUpdated = true;
            }

            contact.PbxNote = newContact.PbxNote;

            return contactUpdated;
        }

        /// <summary>
        /// Builds the PBX-side contact from the stored pbx_* values. The phonebook ID comes from
        /// the caller, since a contacts row stores only phonebook_rowid.
        /// </summary>
        public PBXContact PBXContactFromSQL(String pbxPhonebookID, SQLContact sqlContact)
        {
            return new PBXContact
            {
                ID = sqlContact.PbxID,
                Name = sqlContact.PbxName,
                PhonebookID = pbxPhonebookID,
                Email = sqlContact.PbxEmail,
                Extension = sqlContact.PbxExtension,
                Phone = sqlContact.PbxPhone,
                Office = sqlContact.PbxOffice,
                Home = sqlContact.PbxHome,
                HomeMobile = sqlContact.PbxHomeMobile,
                Fax = sqlContact.PbxFax,
                Mobile = sqlContact.PbxMobile,
                Organization = sqlContact.PbxOrganization,
                Type = sqlContact.PbxType,
                Address = sqlContact.PbxAddress,
                NamePrefix = sqlContact.PbxNamePrefix,
                Hash = sqlContact.PbxHash,
                Country = sqlContact.PbxCountry,
                DateBirth = sqlContact.PbxDateBirth,
                PostalCode = sqlContact.PbxPostalCode,
                City = sqlContact.PbxCity,
                Province = sqlContact.PbxProvince,
                Note = sqlContact.PbxNote
            };
        }

        /// <summary>
        /// Builds the wanted state of a contact. Name, email, phone, office, home and fax numbers,
        /// address, country, birthday, postal code, city and province come from the Datev contact.
        /// The ID, type, extension, home mobile, mobile, name prefix, hash and note are kept from
        /// the PBX contact. For a new or unmatched contact the PBX contact is a blank PBXContact,
        /// so those fields take its defaults. RowID and PhonebookRowID stay -1 until the caller
        /// sets them, and PbxOrganization keeps its empty default.
        /// </summary>
        public SQLContact MergeContacts(DatevContact datevContact, PBXContact pbxContact)
        {
            return new SQLContact()
            {
                RowID = -1, 
                PhonebookRowID = -1,
                PbxID = pbxContact.ID,
                DatevID = datevContact.ID,
                PbxName = datevContact.Name,
                DatevName = datevContact.Name,
                PbxType = pbxContact.Type,
                PbxEmail = datevContact.Email,
                PbxExtension = pbxContact.Extension,
                PbxPhone = datevContact.OtherPhoneNumber,
                PbxOffice = datevContact.BusinessPhoneNumber,
                PbxHome = datevContact.HomePhoneNumber != null ? datevContact.HomePhoneNumber : "",
                PbxHomeMobile = pbxContact.HomeMobile,
                PbxFax = datevContact.FaxNumber,
                PbxMobile = pbxContact.Mobile,
                PbxAddress = datevContact.Address,
                PbxNamePrefix = pbxContact.NamePrefix,
                PbxHash = pbxContact.Hash,
                PbxCountry = datevContact.Country,
                PbxDateBirth = datevContact.Birthday,
                PbxPostalCode = datevContact.PostalCode,
                PbxCity = datevContact.City,
                PbxProvince = datevContact.Province,
                PbxNote = pbxContact.Note
            };
        }

        /// <summary>
        /// Writes one contact both remotely and locally. If its rowid exists, the PBX contact is
        /// modified (when it has a PBX ID) and the row is updated. Otherwise the contact is created
        /// on the PBX and a row is inserted. Any exception is logged and swallowed, so the sync
        /// goes on with the next contact.
        /// </summary>
        public void UpdateContact(String pbxPhonebookID, SQLContact contact)
        {
            try
            {
                String pbxID = contact.PbxID;
                SQLiteCommand command;

                command = connection.CreateCommand();
                command.CommandText = @"SELECT * FROM contacts WHERE rowid = :rowid";
                command.Parameters.Add("rowid", DbType.Int32).Value = contact.RowID;
                // Only whether the row exists matters; ExecuteScalar closes its reader.
                if (command.ExecuteScalar() != null)
                {
                    // Without a PBX ID, the change is stored locally only.
                    if (pbxID != null && pbxID != "")
                        Program.PBX.ModifyContact(PBXContactFromSQL(pbxPhonebookID, contact));

                    command = connection.CreateCommand();
                    command.CommandText = @"UPDATE contacts SET phonebook_rowid = :phonebook_rowid, pbx_id = :pbx_id, datev_id = :datev_id, pbx_name = :pbx_name, datev_name = :datev_name, pbx_type = :pbx_type, pbx_email = :pbx_email, pbx_extension = :pbx_extension, pbx_phone = :pbx_phone, pbx_office = :pbx_office, pbx_home = :pbx_home, pbx_home_mobile = :pbx_home_mobile, pbx_fax = :pbx_fax, pbx_mobile = :pbx_mobile, pbx_address = :pbx_address, pbx_name_prefix = :pbx_name_prefix, pbx_hash = :pbx_hash, pbx_country = :pbx_country, pbx_date_birth = :pbx_date_birth, pbx_postal_code = :pbx_postal_code, pbx_city = :pbx_city, pbx_province = :pbx_province, pbx_note = :pbx_note WHERE rowid = :rowid";
                    command.Parameters.Add("rowid", DbType.Int32).Value = contact.RowID;
                }
                else
                {
                    // Create contact
                    pbxID = Program.PBX.CreateContact(PBXContactFromSQL(pbxPhonebookID, contact));
                    // CreateContact makes an "external" contact, the type that erase and detach delete.
                    if (pbxID != null && pbxID != "") contact.PbxType = "external";

                    // When creation failed, pbxID is null or empty, and the row is still inserted
                    // with that ID and the type the contact already had.
                    command = connection.CreateCommand();
                    command.CommandText = @"INSERT INTO contacts (phonebook_rowid, pbx_id, datev_id, pbx_name, datev_name, pbx_type, pbx_email, pbx_extension, pbx_phone, pbx_office, pbx_home, pbx_home_mobile, pbx_fax, pbx_mobile, pbx_address, pbx_name_prefix, pbx_hash, pbx_country, pbx_date_birth, pbx_postal_code, pbx_city, pbx_province, pbx_note) VALUES (:phonebook_rowid, :pbx_id, :datev_id, :pbx_name, :datev_name, :pbx_type, :pbx_email, :pbx_extension, :pbx_phone, :pbx_office, :pbx_home, :pbx_home_mobile, :pbx_fax, :pbx_mobile, :pbx_address, :pbx_name_prefix, :pbx_hash, :pbx_country, :pbx_date_birth, :pbx_postal_code, :pbx_city, :pbx_province, :pbx_note)";
                }

                // Both statements share these parameters. pbx_id takes the local pbxID, which is
                // the unchanged ID on update and the new one on insert.
                command.Parameters.Add("phonebook_rowid", DbType.Int32).Value = contact.PhonebookRowID;
                command.Parameters.Add("pbx_id", DbType.String).Value = pbxID;
                command.Parameters.Add("datev_id", DbType.String).Value = contact.DatevID;
                command.Parameters.Add("pbx_name", DbType.String).Value = contact.PbxName;
                command.Parameters.Add("datev_name", DbType.String).Value = contact.DatevName;
                command.Parameters.Add("pbx_type", DbType.String).Value = contact.PbxType;
                command.Parameters.Add("pbx_email", DbType.String).Value = contact.PbxEmail;
                command.Parameters.Add("pbx_extension", DbType.String).Value = contact.PbxExtension;
                command.Parameters.Add("pbx_phone", DbType.String).Value = contact.PbxPhone;
                command.Parameters.Add("pbx_office", DbType.String).Value = contact.PbxOffice;
                command.Parameters.Add("pbx_home", DbType.String).Value = contact.PbxHome;
                command.Parameters.Add("pbx_home_mobile", DbType.String).Value = contact.PbxHomeMobile;
                command.Parameters.Add("pbx_fax", DbType.String).Value = contact.PbxFax;
                command.Parameters.Add("pbx_mobile", DbType.String).Value = contact.PbxMobile;
                command.Parameters.Add("pbx_address", DbType.String).Value = contact.PbxAddress;
                command.Parameters.Add("pbx_name_prefix", DbType.String).Value = contact.PbxNamePrefix;
                command.Parameters.Add("pbx_hash", DbType.String).Value = contact.PbxHash;
                command.Parameters.Add("pbx_country", DbType.String).Value = contact.PbxCountry;
                command.Parameters.Add("pbx_date_birth", DbType.String).Value = contact.PbxDateBirth;
                command.Parameters.Add("pbx_postal_code", DbType.String).Value = contact.PbxPostalCode;
                command.Parameters.Add("pbx_city", DbType.String).Value = contact.PbxCity;
                command.Parameters.Add("pbx_province", DbType.String).Value = contact.PbxProvince;
                command.Parameters.Add("pbx_note", DbType.String).Value = contact.PbxNote;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't update contact with id {0}, exception: {1}", contact.RowID, exception.ToString());
            }
        }

        /// <summary>
        /// Used for a contact whose PBX ID the PBX no longer lists. Only contacts of type
        /// "external" get a delete request for that ID. The local row stays as it is, and errors
        /// are logged.
        /// </summary>
        public void DetachContact(String pbxPhonebookID, SQLContact contact)
        {
            try
            {
                if (contact.PbxType == "external")
                {
                    Program.PBX.DeleteContact(PBXContactFromSQL(pbxPhonebookID, contact));
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't detach contact with id {0}, exception: {1}", contact.RowID, exception.ToString());
            }
        }

        /// <summary>
        /// Removes the local row first and then, for an "external" contact, deletes it on the PBX.
        /// A failed remote delete leaves the local row already removed.
        /// </summary>
        public void EraseContact(String pbxPhonebookID, SQLContact contact)
        {
            try
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"DELETE FROM contacts WHERE rowid = :rowid";
                command.Parameters.Add("rowid", DbType.Int32).Value = contact.RowID;
                command.ExecuteNonQuery();

                if (contact.PbxType == "external")
                {
                    Program.PBX.DeleteContact(PBXContactFromSQL(pbxPhonebookID, contact));
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't erase contact with id {0}, exception: {1}", contact.RowID, exception.ToString());
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, and an unknown rowid changes nothing.
        /// </summary>
        public void SetPhonebookLastSync(int phonebookRowID, DateTime dt)
        {
            try
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET last_sync = :last_sync WHERE rowid = :rowid";
                command.Parameters.Add("last_sync", DbType.DateTime).Value = dt;
                command.Parameters.Add("rowid", DbType.Int32).Value = phonebookRowID;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't update phonebook '{0}' last sync, exception: {1}", phonebookRowID, exception.ToString());
            }
        }

        /// <summary>
        /// Takes a SQLPhonebookState value cast to int, as the sync thread passes it.
        /// </summary>
        public void SetPhonebookState(int phonebookRowID, int state)
        {
            try
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET state = :state WHERE rowid = :rowid";
                command.Parameters.Add("state", DbType.Int32).Value = state;
                command.Parameters.Add("rowid", DbType.Int32).Value = phonebookRowID;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't update phonebook '{0}' state, exception: {1}", phonebookRowID, exception.ToString());
            }
        }

        /// <summary>
        /// Returns -1 when the connection isn't open, when no row has that rowid, or when its state
        /// can't be read as an integer.
        /// </summary>
        public int GetPhonebookState(int rowID)
        {
            int state = -1;

            lock (fieldsLock)
            {
                if (connection == null || connection.State != ConnectionState.Open) return -1;
            }

            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = @"SELECT state FROM phonebooks WHERE rowid = :rowid";
            command.Parameters.Add("rowid", DbType.Int32).Value = rowID;

            SQLiteDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                try { state = reader.GetInt32(0); }
                catch (Exception) { }
            }
            reader.Close();

            return state;
        }

        /// <summary>
        /// Stores the status text for a row; errors are only logged.
        /// </summary>
        public void SetPhonebookStatus(int phonebookRowID, string status)
        {
            try
            {
                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET status = :status WHERE rowid = :rowid";
                command.Parameters.Add("status", DbType.String).Value = status;
                command.Parameters.Add("rowid", DbType.Int32).Value = phonebookRowID;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("couldn't update phonebook '{0}' status, exception: {1}", phonebookRowID, exception.ToString());
            }
        }

        /// <summary>
        /// Syncs one phonebook row and returns false when an exception ends the sync. last_sync is
        /// set to now first; on failure, the catch reports "err" and puts last_sync back to
        /// 2000-01-01, the column default. Progress runs in two halves of up to 50 each: the first
        /// over the stored rows, the second over the contacts to write.
        /// </summary>
        public bool SyncContacts(int phonebookRowID, List<DatevContact> datevContacts, List<PBXContact> pbxContacts, Program.SyncStatusDelegate SyncStatus)
        {
            Boolean failure = false;
            SQLPhonebook phonebook = null;

            try
            {
                // Update last sync datetime
                {
                    SQLiteCommand lastSyncCommand = connection.CreateCommand();
                    lastSyncCommand.CommandText = @"UPDATE phonebooks SET last_sync = :last_sync WHERE rowid = :rowid";
                    lastSyncCommand.Parameters.Add("last_sync", DbType.DateTime).Value = DateTime.Now;
                    lastSyncCommand.Parameters.Add("rowid", DbType.Int32).Value = phonebookRowID;
                    lastSyncCommand.ExecuteNonQuery();
                }

                SyncStatus(phonebookRowID, "Verarbeitung 0%");
                // A failed read of the phone system's contacts (null) must not count as an empty book.
                if (pbxContacts == null) throw new InvalidOperationException("couldn't get pbx contacts");

                Dictionary<String, PBXContact> pbxContactDict = new Dictionary<string, PBXContact>();
                // Keyed by PBX ID. Null entries and null IDs are skipped, and a later duplicate ID
                // replaces the earlier one.
                foreach (PBXContact pbxContact in pbxContacts)
                {
                    if (pbxContact != null && pbxContact.ID != null)
                        pbxContactDict[pbxContact.ID] = pbxContact;
                }

                Dictionary<String, DatevContact> datevContactDict = new Dictionary<string, DatevContact>();
                // Same for the Datev contacts, which also skip empty IDs. A null datevContacts
                // list throws here and the sync ends as "err".
                foreach (DatevContact datevContact in datevContacts)
                {
                    if (datevContact == null || datevContact.ID == null || datevContact.ID == "") continue;
                    datevContactDict[datevContact.ID] = datevContact;
                }

                SQLiteCommand command;
                SQLiteDataReader reader;

                // Find phonebook
                command = connection.CreateCommand();
                command.CommandText = @"SELECT * FROM phonebooks WHERE rowid = :rowid";
                command.Parameters.Add("rowid", DbType.Int32).Value = phonebookRowID;
                reader = command.ExecuteReader();
                // A missing row is only logged. phonebook stays null, reading phonebook.RowID
                // below throws, and the sync ends in the catch as "err".
                if (!reader.HasRows) Serilog.Log.Error("no phonebook with id '{0}' exists", phonebookRowID);

                if (reader.Read())
                {
                    phonebook = new SQLPhonebook();
                    phonebook.RowID = reader.GetInt32(0);
                    phonebook.DatevID = reader.GetString(1);
                    phonebook.PbxID = reader.GetValue(2) as String;
                    phonebook.PbxHost = reader.GetValue(3) as String;
                    try { phonebook.Enabled = reader.GetBoolean(4); }
                    catch (Exception) { }
                    try { phonebook.LastSync = reader.GetDateTime(7); }
                    catch (Exception) { }
                }
                reader.Close();

                // Count
                command = connection.CreateCommand();
                command.CommandText = @"SELECT COUNT(*) FROM contacts WHERE phonebook_rowid = :phonebook_rowid";
                command.Parameters.Add("phonebook_rowid", DbType.Int32).Value = phonebook.RowID;
                command.CommandType = CommandType.Text;
                // The number of stored rows for this phonebook, used as the divisor for the first
                // half of the progress. With no rows the loop below never runs, so nothing is
                // divided.
                Int32 count = Convert.ToInt32(command.ExecuteScalar());

                command = connection.CreateCommand();
                command.CommandText = @"SELECT * FROM contacts WHERE phonebook_rowid = :phonebook_rowid";
                command.Parameters.Add("phonebook_rowid", DbType.Int32).Value = phonebook.RowID;
                reader = command.ExecuteReader();

                List<SQLContact> overwriteContacts = new List<SQLContact>();
                List<SQLContact> restoreContacts = new List<SQLContact>();
                List<SQLContact> eraseContacts = new List<SQLContact>();
                List<SQLContact> detachContacts = new List<SQLContact>();

                Dictionary<String, SQLContact> correspondingContacts = new Dictionary<string, SQLContact>();

                int progressPrevious = 0;
                int progressCurrent = 0;
                // Sorts each stored row. It is erased when its Datev ID is gone from the Datev
                // list, and detached when it has a PBX ID the PBX list lacks. Otherwise it is
                // merged with its current Datev and PBX data and queued for writing when
                // UpdateContact finds a change. Rows with a NULL datev_id are skipped entirely and
                // not counted.
                while (reader.Read())
                {
                    SQLContact c = new SQLContact();
                    c.RowID = reader.GetInt32(0);
                    c.PhonebookRowID = reader.GetInt32(1);
                    c.PbxID = reader.GetValue(2) as String;
                    c.DatevID = reader.GetValue(3) as String;
                    c.PbxName = reader.GetValue(4) as String;
                    c.DatevName = reader.GetValue(5) as String;
                    c.PbxType = reader.GetValue(6) as String;
                    c.PbxEmail = reader.GetValue(7) as String;
                    c.PbxExtension = reader.GetValue(8) as String;
                    c.PbxPhone = reader.GetValue(9) as String;
                    c.PbxOffice = reader.GetValue(10) as String;
                    c.PbxHome = reader.GetValue(11) as String;
                    c.PbxHomeMobile = reader.GetValue(12) as String;
                    c.PbxFax = reader.GetValue(13) as String;
                    c.PbxMobile = reader.GetValue(14) as String;
                    c.PbxOrganization = reader.GetValue(15) as String;
                    c.PbxAddress = reader.GetValue(16) as String;
                    c.PbxNamePrefix = reader.GetValue(17) as String;
                    c.PbxHash = reader.GetValue(18) as String;
                    c.PbxCountry = reader.GetValue(19) as String;
                    c.PbxDateBirth = reader.GetValue(20) as String;
                    c.PbxPostalCode = reader.GetValue(21) as String;
                    c.PbxCity = reader.GetValue(22) as String;
                    c.PbxProvince = reader.GetValue(23) as String;
                    c.PbxNote = reader.GetValue(24) as String;

                    if (c.DatevID != null)
                    {
                        // Records every Datev ID that already has a row, so the pass below only
                        // creates contacts without one.
                        correspondingContacts[c.DatevID] = c;

                        // Datev contacts with an empty ID never enter datevContactDict, so a
                        // stored row with an empty datev_id is always erased.
                        if(!datevContactDict.ContainsKey(c.DatevID))
                        {
                            Serilog.Log.Debug("contact '{0}' ({1}) has been erased", c.DatevName, c.DatevID);
                            eraseContacts.Add(c);
                        }
                        else if(c.PbxID != null && c.PbxID != "" && !pbxContactDict.ContainsKey(c.PbxID))
                        {
                            Serilog.Log.Debug("contact '{0}' ({1}) has been detached", c.DatevName, c.DatevID);
                            detachContacts.Add(c);
                        }
                        else
                        {
                            DatevContact datevContact = datevContactDict[c.DatevID];
                            PBXContact pbxContact = new PBXContact();
                            if (c.PbxID != null && c.PbxID != "" && pbxContactDict.ContainsKey(c.PbxID)) pbxContact = pbxContactDict[c.PbxID];
                            SQLContact newContact = MergeContacts(datevContact, pbxContact);

                            // UpdateContact copies the merged values into c, which keeps its own
                            // RowID, PhonebookRowID and PbxID, so the later write updates the
                            // existing row.
                            if (UpdateContact(c, newContact))
                            {
                                Serilog.Log.Debug("contact '{0}' ({1}) has been modified", c.DatevName, c.DatevID);
                                restoreContacts.Add(c);
                            }
                        }

                        progressCurrent++;
                        // The first half spans 0 to 50. With count 200, the third row gives
                        // 3/200*50 = 0.75, truncated to 0, and the fourth gives 1. A status goes
                        // out only when the whole percentage rises, at most 50 times.
                        int progressPercentage = (int)(((float)progressCurrent / (float)count) * 50.0f);

                        if (progressPercentage > progressPrevious)
                        {
                            SyncStatus(phonebookRowID, "Verarbeitung " + progressPercentage.ToString() + "%");
                            progressPrevious = progressPercentage;
                        }
                    }
                }
                reader.Close();

                // New contacts from DATEV
                {
                    // Datev contacts without a stored row become new contacts, merged with a blank
                    // PBX contact.
                    foreach (DatevContact datevContact in datevContacts)
                    {
                        if (datevContact == null || datevContact.ID == null || datevContact.ID == "") continue;
                        if (!correspondingContacts.ContainsKey(datevContact.ID))
                            overwriteContacts.Add(MergeContacts(datevContact, new PBXContact()));
                    }
                }

                int progressSecondPrevious = 0;
                // The second half adds up to 50 on top of where the first half stopped. If count
                // is 10 and two of those rows have no Datev ID, the first half ends at 40, so the
                // sync reaches at most 90 before "ok".
                int total = overwriteContacts.Count + restoreContacts.Count + detachContacts.Count + eraseContacts.Count;
                int progressCount = 0;

                // The groups are written in this order: new, changed, detached, erased.
                foreach (SQLContact contact in overwriteContacts)
                {
                    // MergeContacts left PhonebookRowID at -1, and the RowID of -1 makes
                    // UpdateContact insert a row.
                    contact.PhonebookRowID = phonebook.RowID;
                    UpdateContact(phonebook.PbxID, contact);

                    progressCount++;
                    int progressPercentage = (int)(((float)progressCount / (float)total) * 50.0f);

                    if (progressPercentage > progressSecondPrevious)
                    {
                        SyncStatus(phonebookRowID, "Verarbeitung " + (progressPercentage + progressPrevious).ToString() + "%");
                        progressSecondPrevious = progressPercentage;
                    }
                }

                // These rows exist, so UpdateContact modifies the PBX contact and updates the row.
                foreach (SQLContact contact in restoreContacts)
                {
                    UpdateContact(phonebook.PbxID, contact);

                    progressCount++;
                    int progressPercentage = (int)(((float)progressCount / (float)total) * 50.0f);

                    if (progressPercentage > progressSecondPrevious)
                    {
                        SyncStatus(phonebookRowID, "Verarbeitung " + (progressPercentage + progressPrevious).ToString() + "%");
                        progressSecondPrevious = progressPercentage;
                    }
                }

                foreach (SQLContact contact in detachContacts)
                {
                    DetachContact(phonebook.PbxID, contact);

                    progressCount++;
                    int progressPercentage = (int)(((float)progressCount / (float)total) * 50.0f);

                    if (progressPercentage > progressSecondPrevious)
                    {
                        SyncStatus(phonebookRowID, "Verarbeitung " + (progressPercentage + progressPrevious).ToString() + "%");
                        progressSecondPrevious = progressPercentage;
                    }
                }

                foreach (SQLContact contact in eraseContacts)
                {
                    EraseContact(phonebook.PbxID, contact);

                    progressCount++;
                    int progressPercentage = (int)(((float)progressCount / (float)total) * 50.0f);

                    if (progressPercentage > progressSecondPrevious)
                    {
                        SyncStatus(phonebookRowID, "Verarbeitung " + (progressPercentage + progressPrevious).ToString() + "%");
                        progressSecondPrevious = progressPercentage;
                    }
                }

                // UpdateContact, DetachContact and EraseContact catch their own errors, so a
                // failed contact is only logged and the sync still ends with "ok".
                SyncStatus(phonebookRowID, "ok");
            }
            catch (Exception exception)
            {
                Serilog.Log.Error("sync exception: {0}", exception.ToString());
                SyncStatus(phonebookRowID, "err");
                failure = true;

                SQLiteCommand command = connection.CreateCommand();
                command.CommandText = @"UPDATE phonebooks SET last_sync = :last_sync WHERE rowid = :rowid";
                command.Parameters.Add("last_sync", DbType.DateTime).Value = new DateTime(2000, 1, 1);
                command.Parameters.Add("rowid", DbType.Int32).Value = phonebookRowID;
                command.ExecuteNonQuery();
            }

            return !failure;
        }
    }
}
