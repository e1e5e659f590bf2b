// Stand-in servers for StormCMS: one program that plays every outside server the CMS talks to, each
// on its own port of 127.0.0.1 (as each real one is its own host), in this order from the first port:
// SMTP, then the HTTP stand-ins, each on the path the real one uses.
//   mono StubServers.exe <data folder> <first port>
// The data file StubServers.xml lies next to the program; the GP webpay keys are read from
// <data folder>/keys (made by scripts/stub-keys.sh); what the servers receive is kept under the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace StubServers
{
    public static class Program
    {
        /// <summary>The servers in the order of their ports (tests/StormCMS.Tests/Servers.cs lists them the same way).</summary>
        public static readonly string[] Names = { "smtp", "elrotec", "sms-sluzba", "hosting90", "weather", "webpay", "payu", "heureka", "awstats", "campaign", "webprojects", "scheduler", "rss" };
        static int first;
        static readonly Dictionary<string, HttpServer> http = new Dictionary<string, HttpServer>();

        static void Serve(string name, string path, Func<HttpRequest, HttpResponse> handler)
        {
            if (!http.ContainsKey(name)) http[name] = new HttpServer(first + Array.IndexOf(Names, name));
            http[name].Route(path, handler);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: StubServers.exe <data folder> <first port>");
                return 2;
            }
            Store.Load(Path.GetFullPath(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StubServers.xml"));
            WebPay.Keys = Path.Combine(Store.Folder, "keys");
            first = int.Parse(args[1]);

            new SmtpServer(first).Start();
            Serve("elrotec", "/SMSService.asmx", Sms.Elrotec);
            Serve("sms-sluzba", "/apixml20/receiver", Sms.SmsSluzba);
            Serve("hosting90", "/", Sms.Hosting90);
            Serve("weather", "/webservice/default.asmx", Weather.Serve);
            Serve("webpay", "/rb/order.do", WebPay.Serve);
            Serve("payu", "/paygw/UTF/NewPayment", PayU.NewPayment);
            Serve("payu", "/paygw/UTF/Payment/get", PayU.Get);
            Serve("heureka", "/direct/dotaznik/objednavka.php", Pages.Heureka);
            Serve("awstats", "/cgi-bin/awstats.pl", Pages.AwStats);
            Serve("campaign", "/webprojects/campaign.aspx", Pages.Campaign);
            Serve("webprojects", "/service/webprojectsservice.asmx", WebProjects.Serve);
            Serve("scheduler", "/CMSServiceInterface", Scheduler.Serve);
            Serve("rss", "/rss.xml", Pages.Rss);
            foreach (HttpServer server in http.Values) server.Start();
            for (int i = 0; i < Names.Length; i++) Console.WriteLine("{0} on 127.0.0.1:{1}", Names[i], first + i);
            Console.WriteLine("data in {0}", Store.Folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
