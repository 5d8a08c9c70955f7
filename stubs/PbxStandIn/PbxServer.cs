// Stand-in for the phone system (PBX) REST API under /api/v1 that BrataTor's PBXManager calls,
// which can't be had on this machine. It serves, behind HTTP basic authentication (wrong: 401),
// exactly those calls in the form RestSharp sends them (query string for GET, form fields for
// POST and PUT): GET Phonebooks/ (filter[type][not], fields), GET Phonebooks/{id}/Contacts/ and
// GET Contacts/ (count, start, fields; "total"), POST Contacts/ (data[...]), PUT Contacts/{id}/
// and DELETE Contacts/{id}/. Phonebooks come from the command line, contacts live in memory.
// Each handled request is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PbxStandIn
{
    public class PbxBook
    {
        public string ID { get; }
        public string Name { get; }
        public string Type { get; }

        public PbxBook(string id, string name, string type)
        {
            ID = id;
            Name = name;
            Type = type;
        }
    }

    public class PbxServer
    {
        static readonly string[] ContactFields = "id,name,hash,last_update,email,extension,phone,office,home,home_mobile,fax,mobile,organization,phonebook_id,address,name_prefix,country,date_birth,postal_code,city,province,type,note".Split(',');

        private readonly string user;
        private readonly string pass;
        private readonly List<PbxBook> books;
        private readonly SortedDictionary<int, Dictionary<string, string>> contacts = new SortedDictionary<int, Dictionary<string, string>>();
        private readonly object fieldsLock = new object();
        private int nextID = 1;
        private HttpListener listener;
        private Thread thread;

        public PbxServer(string user, string pass, IEnumerable<PbxBook> books)
        {
            this.user = user;
            this.pass = pass;
            this.books = books.ToList();
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread.Join(2000);
        }

        /// <summary>
        /// The contacts of one book (or all, for a null book), each a copy of its fields.
        /// </summary>
        public List<Dictionary<string, string>> GetContacts(string bookID)
        {
            lock (fieldsLock)
            {
                return contacts.Values.Where(c => bookID == null || c["phonebook_id"] == bookID).Select(c => new Dictionary<string, string>(c)).ToList();
            }
        }

        /// <summary>
        /// Creates a contact from its fields in the book data["phonebook_id"]; null when there is no
        /// such book.
        /// </summary>
        public string CreateContact(Dictionary<string, string> data)
        {
            lock (fieldsLock)
            {
                string bookID;
                if (!data.TryGetValue("phonebook_id", out bookID) || !books.Any(b => b.ID == bookID)) return null;
                Dictionary<string, string> contact = new Dictionary<string, string>();
                contact["id"] = (nextID++).ToString();
                contacts[int.Parse(contact["id"])] = contact;
                Write(contact, data);
                return contact["id"];
            }
        }

        /// <summary>
        /// Updates the given fields of a contact; false when there is no such contact or book.
        /// </summary>
        public bool ModifyContact(string id, Dictionary<string, string> data)
        {
            lock (fieldsLock)
            {
                int key;
                string bookID;
                if (!int.TryParse(id, out key) || !contacts.ContainsKey(key)) return false;
                if (data.TryGetValue("phonebook_id", out bookID) && !books.Any(b => b.ID == bookID)) return false;
                Write(contacts[key], data);
                return true;
            }
        }

        public bool DeleteContact(string id)
        {
            lock (fieldsLock)
            {
                int key;
                return int.TryParse(id, out key) && contacts.Remove(key);
            }
        }

        private static void Write(Dictionary<string, string> contact, Dictionary<string, string> data)
        {
            foreach (var field in data)
            {
                if (field.Key != "id" && ContactFields.Contains(field.Key)) contact[field.Key] = field.Value;
            }
            contact["last_update"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            contact["hash"] = Hash(string.Join("\n", ContactFields.Where(f => f != "hash" && f != "last_update").Select(f => contact.ContainsKey(f) ? contact[f] : "")));
        }

        private static string Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception ex) { Console.WriteLine("error: {0}", ex.Message); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            Dictionary<string, string> query = ParseForm(request.Url.Query.TrimStart('?'));
            Dictionary<string, string> form = new Dictionary<string, string>();
            if (request.HasEntityBody)
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) form = ParseForm(reader.ReadToEnd());
            }
            Dictionary<string, string> data = form.Where(f => f.Key.StartsWith("data[") && f.Key.EndsWith("]")).ToDictionary(f => f.Key.Substring(5, f.Key.Length - 6), f => f.Value);

            int status = 200;
            string body;
            string note = "";
            if (!Authorized(request.Headers["Authorization"]))
            {
                status = 401;
                body = "";
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"PBX\"");
            }
            else if (path.Length < 3 || path[0] != "api" || path[1] != "v1")
            {
                status = 404;
                body = Reply("error", "{\"message\":\"unknown resource\"}");
            }
            else if (method == "GET" && path.Length == 3 && path[2] == "Phonebooks")
            {
                string notType;
                query.TryGetValue("filter[type][not]", out notType);
                List<string> records = new List<string>();
                foreach (PbxBook book in books.Where(b => b.Type != notType))
                {
                    string hash = Hash(string.Join("\n", GetContacts(book.ID).Select(c => c["hash"])));
                    records.Add(Record(new Dictionary<string, string> { { "id", book.ID }, { "name", book.Name }, { "hash", hash }, { "type", book.Type } }, query));
                }
                body = Reply("success", "{\"records\":[" + string.Join(",", records) + "]}");
                note = records.Count + " phonebooks";
            }
            else if (method == "GET" && ((path.Length == 3 && path[2] == "Contacts") || (path.Length == 5 && path[2] == "Phonebooks" && path[4] == "Contacts")))
            {
                string bookID = path.Length == 5 ? path[3] : null;
                if (bookID != null && !books.Any(b => b.ID == bookID))
                {
                    status = 404;
                    body = Reply("error", "{\"message\":\"no such phonebook\"}");
                }
                else
                {
                    List<Dictionary<string, string>> all = GetContacts(bookID);
                    int start = query.ContainsKey("start") ? int.Parse(query["start"]) : 0;
                    int count = query.ContainsKey("count") ? int.Parse(query["count"]) : all.Count;
                    List<string> records = all.Skip(start).Take(count).Select(c => Record(c, query)).ToList();
                    body = Reply("success", "{\"records\":[" + string.Join(",", records) + "],\"total\":" + all.Count + "}");
                    note = records.Count + " of " + all.Count + " contacts";
                }
            }
            else if (method == "POST" && path.Length == 3 && path[2] == "Contacts")
            {
                string id = CreateContact(data);
                if (id == null)
                {
                    status = 400;
                    body = Reply("error", "{\"message\":\"no such phonebook\"}");
                }
                else
                {
                    body = Reply("success", "{\"id\":" + Json(id) + "}");
                    note = "created " + id + " '" + (data.ContainsKey("name") ? data["name"] : "") + "' in phonebook " + data["phonebook_id"];
                }
            }
            else if (method == "PUT" && path.Length == 4 && path[2] == "Contacts")
            {
                bool done = ModifyContact(path[3], data);
                status = done ? 200 : 404;
                body = done ? Reply("success", "{\"id\":" + Json(path[3]) + "}") : Reply("error", "{\"message\":\"no such contact\"}");
                note = done ? "modified " + path[3] + " '" + (data.ContainsKey("name") ? data["name"] : "") + "'" : "";
            }
            else if (method == "DELETE" && path.Length == 4 && path[2] == "Contacts")
            {
                bool done = DeleteContact(path[3]);
                status = done ? 200 : 404;
                body = done ? Reply("success", "{\"id\":" + Json(path[3]) + "}") : Reply("error", "{\"message\":\"no such contact\"}");
                note = done ? "deleted " + path[3] : "";
            }
            else
            {
                status = 404;
                body = Reply("error", "{\"message\":\"unknown resource\"}");
            }

            Console.WriteLine("{0:HH:mm:ss} {1} {2} -> {3} {4}", DateTime.Now, method, Uri.UnescapeDataString(request.Url.PathAndQuery), status, note);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private bool Authorized(string header)
        {
            if (header == null || !header.StartsWith("Basic ")) return false;
            try
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return credentials == user + ":" + pass;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// One record with the fields the "fields" parameter names (all it has when none are named).
        /// </summary>
        private static string Record(Dictionary<string, string> fields, Dictionary<string, string> query)
        {
            IEnumerable<string> names = query.ContainsKey("fields") ? query["fields"].Split(',').Select(f => f.Trim()) : fields.Keys;
            return "{" + string.Join(",", names.Select(n => Json(n) + ":" + Json(fields.ContainsKey(n) ? fields[n] : null))) + "}";
        }

        private static string Reply(string type, string result)
        {
            return "{\"type\":" + Json(type) + ",\"result\":" + result + "}";
        }

        private static string Json(string value)
        {
            if (value == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                fields[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return fields;
        }
    }
}
