// Stand-in servers: what they know and what they keep. The data file StubServers.xml (next to the
// program) holds the accounts each server accepts, the weather stations, the global lists, the
// campaigns and the AWStats figures; what the servers receive is kept as files in the data folder,
// one subfolder per kind ("mail", "sms", "webpay", ...), so tests can read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StubServers
{
    /// <summary>A kept item: "Name: value" lines, an empty line, then the body.</summary>
    public class Record
    {
        public string Key;
        public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";

        public string this[string name]
        {
            get { string v; return Fields.TryGetValue(name, out v) ? v : null; }
            set { Fields[name] = value; }
        }
    }

    public static class Store
    {
        public static string Folder;
        public static XElement Data;
        static readonly object sync = new object();

        public static void Load(string folder, string dataFile)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            Data = XElement.Load(dataFile);
        }

        /// <summary>The account of a service with this user and password (password null: not checked), or null.</summary>
        public static XElement Account(string service, string user, string password)
        {
            return Data.Element("accounts").Elements("account").FirstOrDefault(a => (string)a.Attribute("service") == service
                && (string)a.Attribute("user") == user && (password == null || (string)a.Attribute("password") == password));
        }

        public static string Path(string kind, string key, string ext = ".txt")
        {
            return System.IO.Path.Combine(Folder, kind, key + ext);
        }

        /// <summary>Keeps a new record under the next number of its kind and returns the number.</summary>
        public static int Add(string kind, Record r)
        {
            lock (sync)
            {
                Directory.CreateDirectory(System.IO.Path.Combine(Folder, kind));
                int n = Directory.GetFiles(System.IO.Path.Combine(Folder, kind)).Length + 1;
                r.Key = n.ToString("000000");
                Put(kind, r);
                return n;
            }
        }

        /// <summary>Keeps raw content (a mail) as the next numbered file of its kind; returns the number.</summary>
        public static int AddRaw(string kind, string ext, byte[] content)
        {
            lock (sync)
            {
                Directory.CreateDirectory(System.IO.Path.Combine(Folder, kind));
                int n = Directory.GetFiles(System.IO.Path.Combine(Folder, kind)).Length + 1;
                File.WriteAllBytes(Path(kind, n.ToString("000000"), ext), content);
                return n;
            }
        }

        public static void Put(string kind, Record r)
        {
            lock (sync)
            {
                Directory.CreateDirectory(System.IO.Path.Combine(Folder, kind));
                StringBuilder sb = new StringBuilder();
                foreach (var f in r.Fields)
                    sb.Append(f.Key).Append(": ").Append((f.Value ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\n");
                sb.Append("\n").Append(r.Body);
                File.WriteAllText(Path(kind, r.Key), sb.ToString(), new UTF8Encoding(false));
            }
        }

        public static Record Get(string kind, string key)
        {
            lock (sync)
            {
                string file = Path(kind, key);
                return File.Exists(file) ? Parse(key, File.ReadAllText(file, Encoding.UTF8)) : null;
            }
        }

        public static List<Record> All(string kind)
        {
            lock (sync)
            {
                string dir = System.IO.Path.Combine(Folder, kind);
                if (!Directory.Exists(dir)) return new List<Record>();
                return Directory.GetFiles(dir, "*.txt").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => Parse(System.IO.Path.GetFileNameWithoutExtension(f), File.ReadAllText(f, Encoding.UTF8))).ToList();
            }
        }

        static Record Parse(string key, string text)
        {
            Record r = new Record { Key = key };
            int end = text.IndexOf("\n\n", StringComparison.Ordinal);
            string head = end < 0 ? text : text.Substring(0, end);
            r.Body = end < 0 ? "" : text.Substring(end + 2);
            foreach (string line in head.Split('\n'))
            {
                int colon = line.IndexOf(": ", StringComparison.Ordinal);
                if (colon > 0) r.Fields[line.Substring(0, colon)] = line.Substring(colon + 2);
            }
            return r;
        }
    }
}
