// Stand-in for the SMTP server the CMS sends its mail through (MailHelper, System.Net.Mail.SmtpClient).
// It asks for a login (AUTH PLAIN or LOGIN) against the "smtp" accounts of the data file, refuses
// recipients in the reserved ".invalid" domains, and keeps every accepted message, as received
// with the envelope in front ("X-Envelope-From", "X-Envelope-To"), as mail/NNNNNN.eml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StubServers
{
    public class SmtpServer
    {
        static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly TcpListener listener;

        public SmtpServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Session(c)); } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// An undecodable base64 response gives an empty string here, so the AUTH then fails with
        /// 535, whereas RFC 4954 has a server reject such a response with 501.
        /// </summary>
        static string Decode(string b64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64.Trim())); }
            catch (FormatException) { return ""; }
        }

        void Session(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, latin1))
                using (StreamWriter writer = new StreamWriter(stream, latin1) { NewLine = "\r\n", AutoFlush = true })
                {
                    string user = null, from = null;
                    List<string> to = new List<string>();
                    writer.WriteLine("220 127.0.0.1 ESMTP StormCMS stand-in");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        string arg = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                        if (verb == "EHLO")
                            writer.WriteLine("250-127.0.0.1\r\n250-AUTH PLAIN LOGIN\r\n250 8BITMIME");
                        else if (verb == "HELO")
                            writer.WriteLine("250 127.0.0.1");
                        else if (verb == "AUTH")
                        {
                            // This stub takes AUTH again after a successful login, replacing the
                            // user, and also during a mail transaction, whereas RFC 4954 has a
                            // server reply 503 in both cases.
                            string[] a = arg.Split(' ');
                            string name = null, password = null;
                            if (a[0].ToUpperInvariant() == "PLAIN")
                            {
                                string token = a.Length > 1 ? a[1] : null;
                                if (token == null) { writer.WriteLine("334 "); token = reader.ReadLine(); }
                                string[] p = Decode(token).Split('\0');
                                if (p.Length == 3) { name = p[1]; password = p[2]; }
                            }
                            else if (a[0].ToUpperInvariant() == "LOGIN")
                            {
                                if (a.Length > 1) name = Decode(a[1]);
                                else { writer.WriteLine("334 VXNlcm5hbWU6"); name = Decode(reader.ReadLine()); }
                                writer.WriteLine("334 UGFzc3dvcmQ6");
                                password = Decode(reader.ReadLine());
                            }
                            if (name != null && Store.Account("smtp", name, password) != null)
                            {
                                user = name;
                                writer.WriteLine("235 2.7.0 Authentication successful");
                            }
                            else
                                writer.WriteLine("535 5.7.8 Authentication credentials invalid");
                        }
                        else if (verb == "MAIL")
                        {
                            if (user == null) { writer.WriteLine("530 5.7.0 Authentication required"); continue; }
                            from = Address(arg);
                            to.Clear();
                            writer.WriteLine("250 2.1.0 Ok");
                        }
                        else if (verb == "RCPT")
                        {
                            string rcpt = Address(arg);
                            if (from == null) writer.WriteLine("503 5.5.1 Need MAIL first");
                            else if (rcpt.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) || !rcpt.Contains("@"))
                                writer.WriteLine("550 5.1.1 <" + rcpt + ">: Recipient address rejected");
                            else { to.Add(rcpt); writer.WriteLine("250 2.1.5 Ok"); }
                        }
                        else if (verb == "DATA")
                        {
                            if (to.Count == 0) { writer.WriteLine("503 5.5.1 Need RCPT first"); continue; }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            StringBuilder msg = new StringBuilder();
                            // The envelope is kept as X-Envelope headers and no Received trace
                            // line is added, whereas RFC 5321 has a receiving server insert a
                            // Received line at the start of the content.
                            msg.Append("X-Envelope-From: ").Append(from).Append("\r\nX-Envelope-To: ").Append(string.Join(", ", to)).Append("\r\n");
                            while ((line = reader.ReadLine()) != null && line != ".")
                                msg.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                            int n = Store.AddRaw("mail", ".eml", latin1.GetBytes(msg.ToString()));
                            Console.WriteLine("smtp: message {0} from {1} to {2}", n, from, string.Join(", ", to));
                            writer.WriteLine("250 2.0.0 Ok: queued as " + n);
                            from = null;
                            to.Clear();
                        }
                        else if (verb == "RSET") { from = null; to.Clear(); writer.WriteLine("250 2.0.0 Ok"); }
                        else if (verb == "NOOP") writer.WriteLine("250 2.0.0 Ok");
                        else if (verb == "QUIT") { writer.WriteLine("221 2.0.0 Bye"); break; }
                        else writer.WriteLine("502 5.5.2 Command not recognized");
                    }
                }
            }
            catch (IOException) { }
        }

        /// <summary>The address of "FROM:&lt;a@b&gt; SIZE=..." or "TO:&lt;a@b&gt;".</summary>
        static string Address(string arg)
        {
            int lt = arg.IndexOf('<'), gt = arg.IndexOf('>');
            if (lt >= 0 && gt > lt) return arg.Substring(lt + 1, gt - lt - 1);
            int colon = arg.IndexOf(':');
            return arg.Substring(colon + 1).Trim().Split(' ')[0];
        }
    }
}
