// Stand-in servers: a small HTTP/1.1 server on a loopback port that hands each request to the
// stand-in registered for its path (one answer per connection), plus the SOAP 1.1 envelope helpers
// the SOAP stand-ins share.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace StubServers
{
    public class HttpRequest
    {
        public string Method, Path, RawQuery = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public NameValueCollection Query = new NameValueCollection(), Form = new NameValueCollection();

        public string BodyText { get { return Encoding.UTF8.GetString(Body).TrimStart('\uFEFF'); } }

        /// <summary>A query or form value, or null.</summary>
        public string this[string name] { get { return Query[name] ?? Form[name]; } }
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public string Location;
        public byte[] Body = new byte[0];

        public static HttpResponse Text(int status, string contentType, string text)
        {
            return new HttpResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }
        public static HttpResponse Html(string html, int status = 200)
        {
            return Text(status, "text/html; charset=utf-8", html);
        }
        public static HttpResponse Redirect(string url)
        {
            return new HttpResponse { Status = 302, Location = url };
        }
    }

    public class HttpServer
    {
        readonly TcpListener listener;
        readonly Dictionary<string, Func<HttpRequest, HttpResponse>> routes = new Dictionary<string, Func<HttpRequest, HttpResponse>>(StringComparer.OrdinalIgnoreCase);

        public HttpServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Text for HTML content or a quoted attribute (only &amp;, &lt;, &gt; and " are escaped).</summary>
        public static string Encode(string text)
        {
            return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        public void Route(string path, Func<HttpRequest, HttpResponse> handler)
        {
            routes[path] = handler;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                HttpResponse response;
                HttpRequest request = null;
                try
                {
                    request = Read(stream);
                    if (request == null) return;
                    Func<HttpRequest, HttpResponse> handler;
                    response = routes.TryGetValue(request.Path, out handler) ? handler(request) : HttpResponse.Html("<html><body>Not found: " + Encode(request.Path) + "</body></html>", 404);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    response = HttpResponse.Text(500, "text/plain; charset=utf-8", ex.Message);
                }
                Console.WriteLine("http {0} {1} -> {2}", request == null ? "?" : request.Method, request == null ? "?" : request.Path, response.Status);
                StringBuilder head = new StringBuilder();
                // The reason phrase is the HttpStatusCode name, so 404 gives "NotFound" and 500
                // "InternalServerError", where HTTP servers send "Not Found" and "Internal Server
                // Error"; a status the enum lacks is written as its digits.
                head.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, ((HttpStatusCode)response.Status).ToString());
                if (response.Body.Length > 0 || response.Location == null) head.AppendFormat("Content-Type: {0}\r\n", response.ContentType);
                if (response.Location != null) head.AppendFormat("Location: {0}\r\n", response.Location);
                head.AppendFormat("Content-Length: {0}\r\nConnection: close\r\n\r\n", response.Body.Length);
                byte[] h = Encoding.ASCII.GetBytes(head.ToString());
                stream.Write(h, 0, h.Length);
                stream.Write(response.Body, 0, response.Body.Length);
            }
        }

        static string ReadLine(Stream s)
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.Add((byte)b);
            return b < 0 && line.Count == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
        }

        static byte[] ReadBytes(Stream s, int count)
        {
            byte[] buf = new byte[count];
            int read = 0, n;
            while (read < count && (n = s.Read(buf, read, count - read)) > 0) read += n;
            return buf;
        }

        static HttpRequest Read(NetworkStream stream)
        {
            string first = ReadLine(stream);
            if (string.IsNullOrEmpty(first)) return null;
            string[] parts = first.Split(' ');
            HttpRequest r = new HttpRequest { Method = parts[0] };
            string target = parts[1];
            int q = target.IndexOf('?');
            r.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0) r.RawQuery = target.Substring(q + 1);
            r.Query = HttpUtility.ParseQueryString(r.RawQuery, Encoding.UTF8);
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                // A repeated header keeps only its last value, whereas HTTP treats repeats of a
                // header as one comma-joined list.
                if (colon > 0) r.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string value;
            if (r.Headers.TryGetValue("Expect", out value) && value.ToLowerInvariant() == "100-continue")
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(cont, 0, cont.Length);
            }
            // Content-Length wins here when a request sends both it and Transfer-Encoding:
            // chunked, the reverse of HTTP/1.1's rule; a request with neither gets an empty body.
            if (r.Headers.TryGetValue("Content-Length", out value))
                r.Body = ReadBytes(stream, int.Parse(value));
            else if (r.Headers.TryGetValue("Transfer-Encoding", out value) && value.ToLowerInvariant() == "chunked")
            {
                MemoryStream body = new MemoryStream();
                int size;
                while ((size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
                {
                    byte[] chunk = ReadBytes(stream, size);
                    body.Write(chunk, 0, chunk.Length);
                    ReadLine(stream);
                }
                while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                r.Body = body.ToArray();
            }
            // Form fields are read from any body that is not XML: Stats.aspx posts its form as text/html.
            string type;
            r.Headers.TryGetValue("Content-Type", out type);
            if (r.Body.Length > 0 && (type == null || !type.Contains("xml")))
                r.Form = HttpUtility.ParseQueryString(r.BodyText, Encoding.UTF8);
            return r;
        }
    }

    /// <summary>SOAP 1.1 envelopes: the operation element of a request, its arguments, replies and faults.</summary>
    public static class Soap
    {
        static readonly XNamespace env = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>The first element of the request's Body (the operation), or null.</summary>
        public static XElement Operation(HttpRequest r)
        {
            XElement body = XDocument.Parse(r.BodyText).Root.Element(env + "Body");
            return body == null ? null : body.Elements().FirstOrDefault();
        }

        public static string Arg(XElement op, string name)
        {
            XElement e = op.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            return e == null ? null : e.Value;
        }

        /// <summary>The reply OperationResponse with the given (name, value) elements, in namespace ns.</summary>
        public static HttpResponse Reply(XNamespace ns, string operation, params object[] content)
        {
            return Envelope(200, new XElement(ns + (operation + "Response"), content));
        }

        public static HttpResponse Fault(string message)
        {
            return Envelope(500, new XElement(env + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", message), new XElement("detail")));
        }

        static HttpResponse Envelope(int status, XElement content)
        {
            XElement e = new XElement(env + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", env.NamespaceName), new XElement(env + "Body", content));
            return HttpResponse.Text(status, "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + e.ToString(SaveOptions.DisableFormatting));
        }
    }
}
