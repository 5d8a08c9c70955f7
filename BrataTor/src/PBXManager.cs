/*
 * Keeps the phone system's connection settings in a registry key under the current user, and makes
 * the REST calls that list phonebooks and read, create, change and delete contacts. Each settings
 * setter normalizes its value and then rewrites all six settings through StoreSettings.
 * LoadSettings fills the backing fields directly, once, from the constructor. Each REST method
 * builds a new RestClient from UseHttp, Host, User and Pass, so changed settings apply to the next
 * call. Failures surface differently per method: GetPhonebooks throws, GetContacts and
 * ModifyContact return null, DeleteContact returns false, and CreateContact returns null or an
 * empty string when it gets no ID.
 */
using Microsoft.Win32;
using RestSharp.Authenticators;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrataTor
{
    public class PBXManager
    {
        /// <summary>
        /// Backing fields for the settings. LoadSettings assigns these directly, so loading does
        /// not call StoreSettings and write the values straight back.
        /// </summary>
        private bool MyUseHttp;
        private string MyHost;
        private string MyUser;
        private string MyPass;
        private int MySyncPeriod;
        private bool MySyncEnabled;

        /// <summary>
        /// Cached phone system phonebooks. The list starts empty and ApplySettings replaces it;
        /// GetPhonebooks never returns null, so this list is never null.
        /// </summary>
        private List<PBXContactBook> MyPhonebooks;

        /// <summary>
        /// Only LoadSettings sets this, from the registry; StoreSettings does not write it and
        /// there is no setter.
        /// </summary>
        private string MyCTIPath;

        /// <summary>
        /// Every setter below stores the new value and then writes all six settings, so assigning
        /// three properties in a row writes the registry key three times.
        /// </summary>
        public bool UseHttp { get { return this.MyUseHttp; } set { this.MyUseHttp = value; StoreSettings(); } }
        /// <summary>
        /// Host and User are trimmed and lowercased, and null becomes an empty string; for example
        /// " Abc " is stored as "abc".
        /// </summary>
        public string Host { get { return this.MyHost; } set { this.MyHost = value == null ? "" : value.Trim().ToLower(); StoreSettings(); } }
        public string User { get { return this.MyUser; } set { this.MyUser = value == null ? "" : value.Trim().ToLower(); StoreSettings(); } }
        /// <summary>
        /// The password is only trimmed, keeping its case; null becomes an empty string.
        /// </summary>
        public string Pass { get { return this.MyPass; } set { this.MyPass = value == null ? "" : value.Trim(); StoreSettings(); } }
        public int SyncPeriod { get { return this.MySyncPeriod; } set { this.MySyncPeriod = value; StoreSettings(); } }
        public bool SyncEnabled { get { return this.MySyncEnabled; } set { this.MySyncEnabled = value; StoreSettings(); } }

        public string CTIPath { get { return this.MyCTIPath; } }
        public List<PBXContactBook> Phonebooks { get { return MyPhonebooks; } }
        /// <summary>
        /// Sets the defaults first: HTTPS (MyUseHttp stays false), a sync period of 2 and sync
        /// enabled. LoadSettings then overwrites them. If the registry key can neither be opened
        /// nor created, LoadSettings returns early and these defaults remain.
        /// </summary>
        public PBXManager()
        {
            this.MyHost = "";
            this.MyUser = "";
            this.MyPass = "";
            this.MySyncPeriod = 2;
            this.MySyncEnabled = true;
            this.MyPhonebooks = new List<PBXContactBook>();
            LoadSettings();
        }

        /// <summary>
        /// Writes all six settings to the settings key, creating the key if it is missing. If the
        /// key can't be created, the method logs and returns, and the new value lives only in
        /// memory until the next successful store.
        /// </summary>
        private void StoreSettings()
        {
            RegistryKey key = null;
            try
            {
                key = Registry.CurrentUser.OpenSubKey("Software\\Talrira\\CTIConnect\\Settings", RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            catch (Exception exception)
            {
                Log.Error("couldn't open registry key, exception: {0}", exception.ToString());
            }
            // OpenSubKey returns null for a key that doesn't exist yet, as on a first run; an
            // exception above also leaves key null.
            if (key == null)
            {
                try
                {
                    key = Registry.CurrentUser.CreateSubKey("Software\\Talrira\\CTIConnect\\Settings");
                }
                catch (Exception exception)
                {
                    Log.Error("couldn't create sub key, exception: {0}", exception.ToString());
                    return;
                }
            }

            key.SetValue("server", Host);
            key.SetValue("user", User);
            key.SetValue("pass", Pass);
            // Booleans are stored as the integers 1 and 0, and LoadSettings reads them back as
            // "greater than zero".
            key.SetValue("usehttp", UseHttp ? 1 : 0);
            key.SetValue("syncperiod", SyncPeriod);
            key.SetValue("syncenabled", SyncEnabled ? 1 : 0);
            key.Close();
        }

        /// <summary>
        /// Reads the settings back under the same value names StoreSettings uses, with a default
        /// for each missing value. Like StoreSettings, it creates the key when it is missing. If
        /// that fails it gives up, keeping the constructor's defaults.
        /// </summary>
        private void LoadSettings()
        {
            RegistryKey key = null;
            int? value;

            try
            {
                key = Registry.CurrentUser.OpenSubKey("Software\\Talrira\\CTIConnect\\Settings", RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            catch (Exception exception)
            {
                Log.Error("couldn't open registry key: {0}", exception.ToString());
            }
            if (key == null)
            {
                try
                {
                    key = Registry.CurrentUser.CreateSubKey("Software\\Talrira\\CTIConnect\\Settings");
                }
                catch (Exception exception)
                {
                    Log.Error("couldn't create sub key: {0}", exception.ToString());
                    return;
                }
            }

            // The "as string" cast yields null when a value exists but isn't a string, so Host,
            // User and Pass can be null here even though their setters never store null.
            MyHost = key.GetValue("server", "") as string;
            MyUser = key.GetValue("user", "") as string;
            MyPass = key.GetValue("pass", "") as string;
            // An integer registry value comes back as an int; any other kind makes the cast null.
            // A null compares as not greater than zero, so usehttp becomes false, and so does
            // syncenabled, even though syncenabled defaults to 1 when absent.
            value = key.GetValue("usehttp", 0) as int?;
            MyUseHttp = value > 0;
            value = key.GetValue("syncperiod", 2) as int?;
            // A missing or non-integer syncperiod falls back to 2.
            MySyncPeriod = value ?? 2;
            value = key.GetValue("syncenabled", 1) as int?;
            MySyncEnabled = value > 0;

            MyCTIPath = key.GetValue("TalriraDatevCTI_Path", "") as string;
            key.Close();
        }
       
        /// <summary>
        /// Replaces the cached phonebook list with the server's list. An exception from
        /// GetPhonebooks propagates and leaves the previous list in place.
        /// </summary>
        public void ApplySettings()
        {
            MyPhonebooks = GetPhonebooks();
        }

        /// <summary>
        /// Lists the server's phonebooks, asking it to leave out type 3 and return only id, name,
        /// hash and type. A transport failure throws InvalidOperationException. Any HTTP status,
        /// errors included, goes on to JSON parsing, and a response without a result or records
        /// gives an empty list.
        /// </summary>
        public List<PBXContactBook> GetPhonebooks()
        {
            RestSharp.RestClient client = new RestSharp.RestClient($"{(this.UseHttp ? "http" : "https")}://{this.Host}/api/v1");
            client.Authenticator = new HttpBasicAuthenticator(User, Pass);
            RestSharp.RestRequest request = new RestSharp.RestRequest("/Phonebooks/", RestSharp.Method.GET);
            request.RootElement = "";
            request.AddParameter("filter[type][not]", "3");
            request.AddParameter("fields", "id,name,hash,type");
            // The timeout is in milliseconds, so each request waits at most 5 seconds.
            request.Timeout = 5000;
            Log.Information("executing pbx phonebooks request");
            var resp = client.Execute(request);
            Log.Information("pbx response code {0}, desc: {1}\n{2}", resp.StatusCode, resp.StatusDescription, resp.Content);
            // RestSharp reports status code 0 when no HTTP response arrived at all, for example
            // when the host is unreachable or the timeout passes.
            if (resp.StatusCode == 0)
            {
                Log.Error("pbx response error: {0}", resp.ErrorMessage);
                throw new InvalidOperationException(resp.ErrorMessage);
            }
            // The body is parsed as UTF-8 JSON into PBXPhonebooksResponse with default reader
            // quotas. A body that isn't valid JSON makes ReadObject throw, and that exception
            // reaches the caller.
            var dataInfoReader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(resp.Content), new System.Xml.XmlDictionaryReaderQuotas());
            var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(PBXPhonebooksResponse));
            var phonebooks = ser.ReadObject(dataInfoReader) as PBXPhonebooksResponse;
            if (phonebooks.Result != null && phonebooks.Result.Records != null)
            {
                return phonebooks.Result.Records;
            }
            return new List<PBXContactBook>();
        }
        /// <summary>
        /// Fetches contacts page by page, 100 at a time. A null or empty book ID means all contacts
        /// on the server. On any error it logs the error and returns null, so callers can tell a
        /// failure from an empty book.
        /// </summary>
        public List<PBXContact> GetContacts(string bookID)
        {
            // Page size, sent as "count". With a total of 250 the loop asks for start 0, 100 and
            // 200. The last page holds 50, start reaches 250 and the loop ends.
            int count = 100;
            if (bookID == null)
            {
                bookID = "";
            }
            else
            {
                // Trimming means a book ID made only of spaces also selects all contacts.
                bookID = bookID.Trim();
            }
            try
            {
                RestSharp.RestClient client = new RestSharp.RestClient($"{(this.UseHttp ? "http" : "https")}://{this.Host}/api/v1");
                client.Authenticator = new HttpBasicAuthenticator(User, Pass);
                string url = "";
                if (bookID == "")
                {
                    // all contacts
                    url = "/Contacts/";
                }
                else
                {
                    // contacts from book
                    url = "/Phonebooks/" + bookID + "/Contacts/";
                }
                List<PBXContact> allContacts = new List<PBXContact>();
                int start = 0;
                int total = 0;
                do
                {
                    RestSharp.RestRequest request = new RestSharp.RestRequest(url, RestSharp.Method.GET);
                    request.RootElement = "";
                    request.AddParameter("fields", "id,name,hash,last_update,email,extension,phone,office,home,home_mobile,fax,mobile,organization,phonebook_id,address,name_prefix,country,date_birth,postal_code,city,province,type,note");

                    request.AddParameter("count", count.ToString());
                    request.AddParameter("start", start.ToString());
                    request.Timeout = 5000;
                    Log.Debug("executing pbx get contacts request");
                    var resp = client.Execute(request);
                    Log.Debug("pbx response:\n{0}", resp.Content);
                    // The body is parsed whatever the HTTP status. A non-JSON body throws and ends
                    // in the catch below, which returns null.
                    var dataInfoReader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(resp.Content), new System.Xml.XmlDictionaryReaderQuotas());
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(PBXContactsResponse));
                    var contacts = ser.ReadObject(dataInfoReader) as PBXContactsResponse;
                    // A page without Result or Records abandons the whole fetch, dropping the
                    // pages already collected.
                    if (contacts.Result != null && contacts.Result.Records != null)
                    {
                        allContacts.AddRange(contacts.Result.Records);

                        // Moving forward by the count actually received, rather than by the page
                        // size, keeps short pages from skipping records. A page with no records
                        // while the total is still higher is a failed read, as it would otherwise
                        // repeat the same request forever.
                        start += contacts.Result.Records.Count;

                        // The total is taken from each page, so the loop follows the latest count
                        // the server reports.
                        total = contacts.Result.Total;
                        if (contacts.Result.Records.Count == 0 && total > start) return null;
                    }
                    else
                    {
                        return null;
                    }
                } while (total > start);

                // Normalize runs only once every page has arrived, so a failed fetch returns null
                // without normalizing anything.
                foreach (PBXContact pbxc in allContacts)
                {
                    pbxc.Normalize();
                }

                return allContacts;
            }
            catch (Exception ex)
            {
                Log.Error("couldn't get contacts, exception: {0}", ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Posts a new contact to the given phonebook as form fields named data[...], always with
        /// type "external". It returns the ID from the server's answer. It returns null when the
        /// answer carries no ID, and an empty string after an exception; UpdateContact treats both
        /// null and empty as not created.
        /// </summary>
        public string CreateContact(PBXContact contact)
        {
            Log.Debug("creating remote contact '{0}'", contact.Name);
            try
            {
                RestSharp.RestClient client = new RestSharp.RestClient($"{(this.UseHttp ? "http" : "https")}://{this.Host}/api/v1");
                client.Authenticator = new HttpBasicAuthenticator(User, Pass);
                RestSharp.RestRequest request = new RestSharp.RestRequest("/Contacts/", RestSharp.Method.POST);
                request.RootElement = "";
                // PhonebookID picks the target book; PBXContactFromSQL fills it from the phonebook
                // being synced rather than from the stored row.
                request.AddParameter("data[phonebook_id]", contact.PhonebookID);
                request.AddParameter("data[type]", "external");
                request.AddParameter("data[name]", contact.Name);
                request.AddParameter("data[email]", contact.Email);
                request.AddParameter("data[extension]", contact.Extension);
                request.AddParameter("data[phone]", contact.Phone);
                request.AddParameter("data[office]", contact.Office);
                request.AddParameter("data[home]", contact.Home);
                request.AddParameter("data[home_mobile]", contact.HomeMobile);
                request.AddParameter("data[fax]", contact.Fax);
                request.AddParameter("data[mobile]", contact.Mobile);
                request.AddParameter("data[organization]", contact.Organization);
                request.AddParameter("data[address]", contact.Address);
                request.AddParameter("data[name_prefix]", contact.NamePrefix);
                request.AddParameter("data[country]", contact.Country);
                request.AddParameter("data[date_birth]", contact.DateBirth);
                request.AddParameter("data[postal_code]", contact.PostalCode);
                request.AddParameter("data[city]", contact.City);
                request.AddParameter("data[province]", contact.Province);
                request.AddParameter("data[note]", contact.Note);
                request.Timeout = 5000;
                Log.Debug("executing pbx create contact request");
                var resp = client.Execute(request);
                Log.Debug("pbx response: \n{0}", resp.Content);
                // The HTTP status isn't checked here; an error response without a result ID
                // returns null through the check below.
                var dataInfoReader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(resp.Content), new System.Xml.XmlDictionaryReaderQuotas());
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(PBXContactCreateResponse));
                var newContact = ser.ReadObject(dataInfoReader) as PBXContactCreateResponse;
                if (newContact.Result != null && newContact.Result.ID != null)
                {
                    return newContact.Result.ID;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("couldn't create remote contact, exception: {0}", ex.ToString());
            }
            return "";
        }
        /// <summary>
        /// Sends a PUT of all fields under the contact's existing ID. It returns the ID when the
        /// server accepted the change, and null when it rejected it or the request failed.
        /// </summary>
        public string ModifyContact(PBXContact contact)
        {
            Log.Debug("modifying remote contact '{0}'", contact.Name);
            try
            {
                RestSharp.RestClient client = new RestSharp.RestClient($"{(this.UseHttp ? "http" : "https")}://{this.Host}/api/v1");
                client.Authenticator = new HttpBasicAuthenticator(User, Pass);
                // The contact's existing ID goes into the path, so the server changes that contact
                // rather than creating one.
                RestSharp.RestRequest request = new RestSharp.RestRequest("/Contacts/" + contact.ID + "/", RestSharp.Method.PUT);
                request.RootElement = "";
                request.AddParameter("data[phonebook_id]", contact.PhonebookID);
                request.AddParameter("data[type]", "external");
                request.AddParameter("data[name]", contact.Name);
                request.AddParameter("data[email]", contact.Email);
                request.AddParameter("data[extension]", contact.Extension);
                request.AddParameter("data[phone]", contact.Phone);
                request.AddParameter("data[office]", contact.Office);
                request.AddParameter("data[home]", contact.Home);
                request.AddParameter("data[home_mobile]", contact.HomeMobile);
                request.AddParameter("data[fax]", contact.Fax);
                request.AddParameter("data[mobile]", contact.Mobile);
                request.AddParameter("data[organization]", contact.Organization);
                request.AddParameter("data[address]", contact.Address);
                request.AddParameter("data[name_prefix]", contact.NamePrefix);
                request.AddParameter("data[country]", contact.Country);
                request.AddParameter("data[date_birth]", contact.DateBirth);
                request.AddParameter("data[postal_code]", contact.PostalCode);
                request.AddParameter("data[city]", contact.City);
                request.AddParameter("data[province]", contact.Province);
                request.AddParameter("data[note]", contact.Note);
                request.Timeout = 5000;
                Log.Debug("executing pbx modify contact request");
                var resp = client.Execute(request);
                Log.Debug("pbx response: \n{0}", resp.Content);
                // IsSuccessful is RestSharp's check for a completed request with a 2xx status;
                // anything else falls through to null. UpdateContact calls this method without
                // using its result.
                if (resp.IsSuccessful) return contact.ID;
            }
            catch (Exception ex)
            {
                Log.Error("couldn't modify remote contact, exception: {0}", ex.ToString());
            }

            return null;
        }
        /// <summary>
        /// Returns true when the server deleted the contact, and false when it answered with an
        /// error or the request failed.
        /// </summary>
        public bool DeleteContact(PBXContact contact)
        {
            Log.Debug("deleting remote contact '{0}'", contact.Name);
            try
            {
                RestSharp.RestClient client = new RestSharp.RestClient($"{(this.UseHttp ? "http" : "https")}://{this.Host}/api/v1");
                client.Authenticator = new HttpBasicAuthenticator(User, Pass);
                // Only the ID goes into the request; the name serves the log line above.
                RestSharp.RestRequest request = new RestSharp.RestRequest("/Contacts/" + contact.ID + "/", RestSharp.Method.DELETE);
                request.RootElement = "";
                request.Timeout = 5000;
                Log.Debug("executing pbx delete contact request");
                var resp = client.Execute(request);
                Log.Debug("pbx response: \n{0}", resp.Content);
                // True only for a completed request with a 2xx status.
                return resp.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error("couldn't delete remote contact, exception: {0}", ex.ToString());
            }

            return false;
        }
    }
}
