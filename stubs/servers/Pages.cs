// Stand-ins for the plain web pages the CMS fetches:
//   Heureka "Ověřeno zákazníky" (/direct/dotaznik/objednavka.php?id=&email=&orderid=&itemId[]=, from
//     CMSHelper.HeurekaOvereno): the key must be a "heureka" account of the data file; answers "ok"
//     and keeps the questionnaire request as heureka/NNNNNN.txt, else an error text;
//   AWStats (/cgi-bin/awstats.pl, posted by Stats.aspx): a statistics page for the asked config
//     (site), month and year from the figures of the data file, with links for the other months;
//     an unknown config gets AWStats' error page;
//   the campaign page (/webprojects/campaign.aspx, AjaxHandler ajax_campaign): of the campaigns of the
//     data file running today, the one shown least so far; the showings are kept in campaign/<id>.txt;
//   the RSS feed (/rss.xml, for CMRssReaderControl): RSS 2.0 of the feed of the data file.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace StubServers
{
    public static class Pages
    {
        public static HttpResponse Heureka(HttpRequest r)
        {
            string key = r.Query["id"], email = r.Query["email"] ?? "", order = r.Query["orderid"] ?? "";
            string[] items = r.Query.GetValues("itemId[]") ?? new string[0];
            string error = Store.Account("heureka", key, null) == null ? "Neplatný klíč" : !email.Contains("@") ? "Chybný e-mail" : order == "" ? "Chybí číslo objednávky" : null;
            if (error != null) return HttpResponse.Text(200, "text/plain; charset=utf-8", "ERROR: " + error);
            Record rec = new Record();
            rec["Key"] = key;
            rec["Email"] = email;
            rec["OrderId"] = order;
            rec["Items"] = string.Join(",", items);
            Console.WriteLine("heureka: order {0}, questionnaire {1}", order, Store.Add("heureka", rec));
            return HttpResponse.Text(200, "text/plain; charset=utf-8", "ok");
        }

        public static HttpResponse AwStats(HttpRequest r)
        {
            string config = r["config"] ?? "";
            XElement site = Store.Data.Element("awstats").Elements("site").FirstOrDefault(s => (string)s.Attribute("config") == config);
            if (site == null)
                return HttpResponse.Html("<html><head><title>AWStats</title></head><body><p>Error: Couldn't open config file \"awstats." + HttpServer.Encode(config)
                    + ".conf\". Check that the config file exists.</p></body></html>");

            int year, month;
            if (!int.TryParse(r["year"], out year)) year = DateTime.Now.Year;
            bool all = r["month"] == "all";
            if (!int.TryParse(r["month"], out month) || month < 1 || month > 12) month = all ? 1 : DateTime.Now.Month;
            var months = site.Elements("month").Where(m => (int)m.Attribute("year") == year && (all || (int)m.Attribute("month") == month)).ToList();
            Func<string, long> sum = a => months.Sum(m => (long?)m.Attribute(a) ?? 0);
            string period = all ? year.ToString() : month.ToString("00") + "/" + year;
            DateTime first = new DateTime(year, month, 1);
            Func<DateTime, string, string> link = (d, text) => "<a href=\"awstats.pl?config=" + HttpUtility.UrlEncode(config) + "&amp;month="
                + d.Month.ToString("00") + "&amp;year=" + d.Year + "&amp;framename=mainright\" target=\"mainright\">" + text + "</a>";

            StringBuilder html = new StringBuilder();
            html.Append("<html><head><title>Statistics for ").Append(HttpServer.Encode(config)).Append(" (").Append(period).Append(")</title></head><body>");
            html.Append("<img src=\"/icon/other/awstats_logo6.png\" alt=\"AWStats\" />");
            html.Append("<h1>Statistiky ").Append(HttpServer.Encode((string)site.Attribute("name") ?? config)).Append("</h1>");
            html.Append("<p class=\"period\">Období: ").Append(period).Append("</p>");
            html.Append("<table class=\"summary\"><tr><th>Návštěvy</th><th>Stránky</th><th>Přístupy</th><th>Přenesená data</th></tr><tr>");
            // Only these four totals are shown for the months summed above, while AWStats itself
            // reports many more sections and scales bandwidth to a fitting unit; this always gives
            // megabytes, e.g. 5242880 bytes as 5.00 MB.
            html.Append("<td class=\"visits\">").Append(sum("visits")).Append("</td><td class=\"pages\">").Append(sum("pages"))
                .Append("</td><td class=\"hits\">").Append(sum("hits")).Append("</td><td class=\"bandwidth\">").Append((sum("bandwidth") / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture)).Append(" MB</td></tr></table>");
            html.Append("<p>").Append(link(first.AddMonths(-1), "&lt; předchozí měsíc")).Append(" | ").Append(link(first.AddMonths(1), "další měsíc &gt;")).Append("</p>");
            html.Append("</body></html>");
            return HttpResponse.Html(html.ToString());
        }

        static readonly object campaigns = new object();

        public static HttpResponse Campaign(HttpRequest r)
        {
            lock (campaigns) return NextCampaign();
        }

        static HttpResponse NextCampaign()
        {
            DateTime today = DateTime.Today;
            var running = Store.Data.Element("campaigns").Elements("campaign")
                .Where(c => (DateTime)c.Attribute("from") <= today && today <= (DateTime)c.Attribute("to"))
                .Select(c => new { C = c, Shown = Store.Get("campaign", (string)c.Attribute("id")) ?? new Record { Key = (string)c.Attribute("id") } })
                .OrderBy(x => int.Parse(x.Shown["Shown"] ?? "0")).ThenBy(x => (string)x.C.Attribute("id")).FirstOrDefault();
            if (running == null) return HttpResponse.Html("<div class=\"campaign\"></div>");
            running.Shown["Shown"] = (int.Parse(running.Shown["Shown"] ?? "0") + 1).ToString();
            running.Shown["Last"] = DateTime.Now.ToString("s");
            Store.Put("campaign", running.Shown);
            return HttpResponse.Html("<div class=\"campaign\" id=\"campaign_" + running.Shown.Key + "\"><h3>" + HttpServer.Encode((string)running.C.Attribute("title"))
                + "</h3>" + running.C.Value.Trim() + "</div>");
        }

        public static HttpResponse Rss(HttpRequest r)
        {
            XElement feed = Store.Data.Element("feed");
            XElement rss = new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel",
                new XElement("title", (string)feed.Attribute("title")), new XElement("link", (string)feed.Attribute("link")),
                feed.Elements("item").Select(i => new XElement("item", new XElement("title", (string)i.Attribute("title")), new XElement("link", (string)i.Attribute("link")),
                    new XElement("description", i.Value.Trim()), new XElement("pubDate", ((DateTime)i.Attribute("date")).ToString("r"))))));
            return HttpResponse.Text(200, "application/rss+xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + rss.ToString(SaveOptions.DisableFormatting));
        }
    }
}
