// Stand-in for the CMS scheduler service that CMSServiceProxy reaches over WCF basicHttp
// (/CMSServiceInterface, SOAP 1.1, contract ICMSServiceInterface, namespace http://tempuri.org/).
// RunHttpRequest(url, logInfo) fetches the URL with a GET and keeps the run as scheduler/NNNNNN.txt
// (Url, Status, Date; with logInfo the beginning of the answer as the body); GetScheduleCount answers
// how many requests it has run since the last Restart, which it keeps as a record too.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace StubServers
{
    public static class Scheduler
    {
        static readonly XNamespace ns = "http://tempuri.org/";

        public static HttpResponse Serve(HttpRequest r)
        {
            XElement op = Soap.Operation(r);
            Record rec = new Record();
            rec["Date"] = DateTime.Now.ToString("s");
            switch (op.Name.LocalName)
            {
                case "GetScheduleCount":
                    int count = Store.All("scheduler").AsEnumerable().Reverse().TakeWhile(x => x["Restart"] == null).Count();
                    return Soap.Reply(ns, "GetScheduleCount", new XElement(ns + "GetScheduleCountResult", count));
                case "Restart":
                    rec["Restart"] = "true";
                    Store.Add("scheduler", rec);
                    return Soap.Reply(ns, "Restart");
                case "RunHttpRequest":
                    string url = Soap.Arg(op, "url");
                    Uri uri;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return Soap.Fault("Chybná adresa: " + url);
                    rec["Url"] = url;
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                        request.Timeout = 60000;
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            rec["Status"] = ((int)response.StatusCode).ToString();
                            string body = reader.ReadToEnd();
                            if (Soap.Arg(op, "logInfo") == "true") rec.Body = body.Length > 2000 ? body.Substring(0, 2000) : body;
                        }
                    }
                    catch (WebException x)
                    {
                        rec["Status"] = x.Response is HttpWebResponse ? ((int)((HttpWebResponse)x.Response).StatusCode).ToString() : x.Status.ToString();
                    }
                    Console.WriteLine("scheduler: {0} -> {1}", url, rec["Status"]);
                    Store.Add("scheduler", rec);
                    return Soap.Reply(ns, "RunHttpRequest");
            }
            return Soap.Fault("Unknown operation " + op.Name.LocalName);
        }
    }
}
