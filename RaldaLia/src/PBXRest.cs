/*
 * Sends a Basic-authenticated GET to the phone server's contacts endpoint, filtered to one contact
 * id, and reads the JSON reply into three nested data-contract classes to pull out that contact's
 * avatar field. The constructor only stores the base URL and credentials. Each call builds its own
 * request, so an instance holds no per-request state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Serilog;

namespace RaldaLia
{
    /// <summary>
    /// Reads from the phone server's REST API (api/v1) with the stored server, user and password.
    /// </summary>
    public class PBXRest
    {
        private readonly string url;
        private readonly string login;
        private readonly string password;

        public PBXRest(string url, string login, string password)
        {
            this.url = url;
            this.login = login;
            this.password = password;
        }

        /// <summary>
        /// Asks the server for the contact's avatar field; empty when the contact is not there or
        /// has no avatar. A failed request throws a WebException.
        /// </summary>
        public string GetAvatarURL_byPBXContact(string pbxId)
        {
            // TrimEnd('/') keeps a base URL ending in a slash from producing a double slash, and
            // escaping the id stops characters such as & or spaces from breaking the filter query.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + "/api/v1/Contacts/?fields=id,avatar&filter[id]=" + Uri.EscapeDataString(pbxId));
            request.Method = "GET";
            // The timeout is in milliseconds, so a server that gives no answer within 5 seconds
            // makes GetResponse throw.
            request.Timeout = 5000;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
            Log.Information("Requesting avatar of pbx contact '{0}'", pbxId);
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                PBXAvatarResponse resp = new DataContractJsonSerializer(typeof(PBXAvatarResponse)).ReadObject(stream) as PBXAvatarResponse;
                if (resp != null && resp.Result != null && resp.Result.Records != null)
                {
                    foreach (PBXAvatarRecord rec in resp.Result.Records)
                    {
                        // Only a record whose id equals the requested one counts, whatever else
                        // the reply lists. A matching record without an avatar gives an empty
                        // string, the same as no match.
                        if (rec.ID == pbxId)
                            return rec.Avatar ?? string.Empty;
                    }
                }
            }
            return string.Empty;
        }

        [DataContract]
        internal class PBXAvatarResponse
        {
            [DataMember(Name = "result")]
            public PBXAvatarResult Result { get; set; }
        }

        [DataContract]
        internal class PBXAvatarResult
        {
            [DataMember(Name = "records")]
            public List<PBXAvatarRecord> Records { get; set; }
        }

        [DataContract]
        internal class PBXAvatarRecord
        {
            [DataMember(Name = "id")]
            public string ID { get; set; }

            [DataMember(Name = "avatar")]
            public string Avatar { get; set; }
        }
    }
}
