using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StormCMS.Tests
{
    /// <summary>
    /// What the stand-ins of the outside servers (stubs/servers), started by scripts/test.sh for the
    /// test site, have received: the mails of the SMTP stand-in and the records the others keep.
    /// </summary>
    public static class Servers
    {
        /// <summary>Their data folder: mail/*.eml, sms/, webpay/, payu/, heureka/, scheduler/, campaign/, webprojects/.</summary>
        public static readonly string Folder = Environment.GetEnvironmentVariable("STORMCMS_TEST_SERVERS") ?? "/tmp/stormcms-run/servers-8090";
        /// <summary>Their ports, from the first one on, in the order of stubs/servers/Program.cs.</summary>
        public static readonly int FirstPort = int.Parse(Environment.GetEnvironmentVariable("STORMCMS_TEST_SERVERS_PORT") ?? "21800");
        static readonly string[] names = { "smtp", "elrotec", "sms-sluzba", "hosting90", "weather", "webpay", "payu", "heureka", "awstats", "campaign", "webprojects", "scheduler", "rss" };

        /// <summary>The address of a stand-in, e.g. Url("webpay") + "/rb/order.do", Url("payu") + "/paygw/UTF/NewPayment".</summary>
        public static string Url(string name)
        {
            return "http://127.0.0.1:" + (FirstPort + Array.IndexOf(names, name));
        }

        /// <summary>The mails the SMTP stand-in accepted, oldest first.</summary>
        public static List<Mail> Mails()
        {
            string dir = Path.Combine(Folder, "mail");
            if (!Directory.Exists(dir)) return new List<Mail>();
            return Directory.GetFiles(dir, "*.eml").OrderBy(f => f, StringComparer.Ordinal).Select(f => new Mail(File.ReadAllBytes(f))).ToList();
        }

        /// <summary>The first mail that matches, waiting for it up to the given time (the CMS sends from a background thread); null if none came.</summary>
        public static Mail WaitForMail(Func<Mail, bool> match, int seconds = 60)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(500))
            {
                Mail mail = Mails().FirstOrDefault(match);
                if (mail != null || DateTime.Now > end) return mail;
            }
        }

        /// <summary>The records a stand-in keeps ("sms", "webpay", "payu", "heureka", "scheduler", ...), oldest first.</summary>
        public static List<Kept> Records(string kind)
        {
            string dir = Path.Combine(Folder, kind);
            if (!Directory.Exists(dir)) return new List<Kept>();
            return Directory.GetFiles(dir, "*.txt").OrderBy(f => f, StringComparer.Ordinal).Select(f => new Kept(File.ReadAllText(f, Encoding.UTF8))).ToList();
        }
    }

    /// <summary>A kept record: "Name: value" fields (e.g. an SMS: Gateway, Account, Phone, Date) and the body (the SMS text).</summary>
    public class Kept
    {
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly string Body;

        public Kept(string text)
        {
            int end = text.IndexOf("\n\n", StringComparison.Ordinal);
            Body = end < 0 ? "" : text.Substring(end + 2);
            foreach (string line in (end < 0 ? text : text.Substring(0, end)).Split('\n'))
                if (line.Contains(": ")) Fields[line.Substring(0, line.IndexOf(": "))] = line.Substring(line.IndexOf(": ") + 2);
        }

        public string this[string name] { get { string v; return Fields.TryGetValue(name, out v) ? v : null; } }
    }

    /// <summary>A mail as the SMTP stand-in kept it, with its headers and text decoded.</summary>
    public class Mail
    {
        static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        public readonly string Raw;
        public readonly Dictionary<string, string> Headers;
        /// <summary>The text of the mail (all its text parts); attachments are left out.</summary>
        public readonly string Body;

        public Mail(byte[] content)
        {
            Raw = latin1.GetString(content);
            string body;
            Headers = Parse(Raw, out body);
            Body = Text(Headers, body);
        }

        public string Header(string name) { string v; return Headers.TryGetValue(name, out v) ? v : null; }
        /// <summary>The envelope: who the stand-in took the mail from and for (Bcc included).</summary>
        public string EnvelopeFrom { get { return Header("X-Envelope-From"); } }
        public string EnvelopeTo { get { return Header("X-Envelope-To"); } }
        public string Subject { get { return Header("Subject"); } }

        static Dictionary<string, string> Parse(string part, out string body)
        {
            int end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            body = end < 0 ? "" : part.Substring(end + 4);
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in Regex.Replace(end < 0 ? part : part.Substring(0, end), "\r\n[ \t]+", " ").Split(new[] { "\r\n" }, StringSplitOptions.None))
                if (line.Contains(":")) headers[line.Substring(0, line.IndexOf(':')).Trim()] = Words(line.Substring(line.IndexOf(':') + 1).Trim());
            return headers;
        }

        /// <summary>Decodes the =?charset?B|Q?...?= words of a header.</summary>
        static string Words(string value)
        {
            value = Regex.Replace(value, @"\?=\s+=\?", "?==?");
            return Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m => Encoding.GetEncoding(m.Groups[1].Value).GetString(
                m.Groups[2].Value.ToUpperInvariant() == "B" ? Convert.FromBase64String(m.Groups[3].Value) : latin1.GetBytes(QuotedPrintable(m.Groups[3].Value.Replace('_', ' ')))));
        }

        static string QuotedPrintable(string text)
        {
            text = text.Replace("=\r\n", "");
            return Regex.Replace(text, "=([0-9A-Fa-f]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        }

        static string Param(string header, string name)
        {
            Match m = Regex.Match(header ?? "", name + "=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        static string Text(Dictionary<string, string> headers, string body)
        {
            string type, encoding, disposition;
            headers.TryGetValue("Content-Type", out type);
            headers.TryGetValue("Content-Transfer-Encoding", out encoding);
            headers.TryGetValue("Content-Disposition", out disposition);
            if (type != null && type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                StringBuilder text = new StringBuilder();
                string[] parts = body.Split(new[] { "--" + Param(type, "boundary") }, StringSplitOptions.None);
                for (int i = 1; i < parts.Length; i++)
                {
                    if (parts[i].StartsWith("--")) break;
                    string partBody;
                    Dictionary<string, string> partHeaders = Parse(parts[i].TrimStart('\r', '\n'), out partBody);
                    text.Append(Text(partHeaders, partBody));
                }
                return text.ToString();
            }
            if ((type != null && !type.StartsWith("text/", StringComparison.OrdinalIgnoreCase)) || (disposition ?? "").StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                return "";
            string bytes = (encoding ?? "").ToLowerInvariant() == "base64" ? latin1.GetString(Convert.FromBase64String(body.Replace("\r\n", "")))
                : (encoding ?? "").ToLowerInvariant() == "quoted-printable" ? QuotedPrintable(body) : body;
            return Encoding.GetEncoding(Param(type, "charset") ?? "us-ascii").GetString(latin1.GetBytes(bytes));
        }
    }
}
