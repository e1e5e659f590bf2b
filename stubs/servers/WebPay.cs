// Stand-in for the GP webpay ("MUZO") card gateway that WebPay.PayOrder redirects the browser to
// (/rb/order.do). It checks that the merchant is a "webpay" account of the data file and that
// DIGEST is the merchant's signature (RSA/SHA-1 over the windows-1250 bytes of the fields joined
// by "|", verified with the merchant's certificate from the keys folder); it refuses an order
// number the merchant has used before. A good request is kept as webpay/<merchant>-<order>.txt and
// shown as a payment page whose buttons accept or refuse it (a "decision=accept|refuse" field in
// the request itself decides at once). The browser then goes back to the merchant's URL with
// OPERATION, ORDERNUMBER, MERORDERNUM, MD, PRCODE, SRCODE, RESULTTEXT (query in windows-1250) and
// DIGEST, signed with the gateway's key (keys/muzo.pfx) as WebPay.CheckResponse verifies.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace StubServers
{
    public static class WebPay
    {
        static readonly Encoding cp1250 = Encoding.GetEncoding("windows-1250");
        static readonly string[] signed = { "MERCHANTNUMBER", "OPERATION", "ORDERNUMBER", "AMOUNT", "CURRENCY", "DEPOSITFLAG", "MERORDERNUM", "URL", "DESCRIPTION", "MD" };
        static readonly string[] required = { "MERCHANTNUMBER", "OPERATION", "ORDERNUMBER", "AMOUNT", "CURRENCY", "DEPOSITFLAG", "URL", "DIGEST" };
        public static string Keys;

        public static HttpResponse Serve(HttpRequest r)
        {
            string merchant = r["MERCHANTNUMBER"], orderNumber = r["ORDERNUMBER"];
            Record order;
            if (r["DIGEST"] == null && (order = Store.Get("webpay", merchant + "-" + orderNumber)) != null)
            {
                // the buttons of the payment page
                if (order["State"] != "CREATED") return HttpResponse.Html("<html><body>Platba již byla zpracována.</body></html>", 409);
                return Decide(order, r["decision"]);
            }

            if (string.IsNullOrEmpty(r["URL"])) return HttpResponse.Html("<html><body>Chybí pole URL.</body></html>", 400);
            order = new Record { Key = merchant + "-" + orderNumber };
            foreach (string f in signed.Concat(new[] { "DIGEST" }))
                if (r[f] != null) order[f] = r[f];
            string missing = required.FirstOrDefault(f => string.IsNullOrEmpty(r[f]));
            XElement account = Store.Account("webpay", merchant, null);
            if (missing != null) return Answer(order, "1", "0", "Chybí pole " + missing);
            if (account == null) return Answer(order, "3", "0", "Neznámý obchodník");
            if (r["OPERATION"] != "CREATE_ORDER") return Answer(order, "2", "0", "Neznámá operace");
            string text = string.Join("|", signed.Where(f => r[f] != null).Select(f => r[f]));
            if (!Verify(text, r["DIGEST"], Path.Combine(Keys, (string)account.Attribute("cert"))))
                return Answer(order, "31", "0", "Chybný podpis");
            if (Store.Get("webpay", order.Key) != null) return Answer(order, "14", "0", "Duplicitní číslo objednávky");
            long amount;
            if (!long.TryParse(r["AMOUNT"], out amount) || amount <= 0) return Answer(order, "4", "0", "Chybná částka");

            order["State"] = "CREATED";
            order["Date"] = DateTime.Now.ToString("s");
            Store.Put("webpay", order);
            Console.WriteLine("webpay: order {0} of merchant {1}, {2}", orderNumber, merchant, amount);
            if (r["decision"] != null) return Decide(order, r["decision"]);

            string hidden = "<input type=\"hidden\" name=\"MERCHANTNUMBER\" value=\"" + HttpServer.Encode(merchant) + "\" />"
                + "<input type=\"hidden\" name=\"ORDERNUMBER\" value=\"" + HttpServer.Encode(orderNumber) + "\" />";
            return HttpResponse.Html("<html><head><meta charset=\"utf-8\" /><title>Platba kartou</title></head><body><h1>Platba kartou</h1>"
                + "<p>Obchodník: " + HttpServer.Encode((string)account.Attribute("name") ?? merchant) + "</p>"
                + "<p>Objednávka: " + HttpServer.Encode(r["DESCRIPTION"]) + "</p>"
                + "<p>Částka: <span class=\"amount\">" + (amount / 100.0).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("cs-CZ")) + "</span> " + (r["CURRENCY"] == "203" ? "Kč" : r["CURRENCY"]) + "</p>"
                + "<form method=\"post\" action=\"/rb/order.do\">" + hidden
                + "<button type=\"submit\" name=\"decision\" value=\"accept\">Zaplatit</button> "
                + "<button type=\"submit\" name=\"decision\" value=\"refuse\">Zamítnout</button></form></body></html>");
        }

        static HttpResponse Decide(Record order, string decision)
        {
            if (decision != "accept" && decision != "refuse") return HttpResponse.Html("<html><body>Zvolte zaplatit nebo zamítnout.</body></html>", 400);
            order["State"] = decision == "accept" ? "APPROVED" : "DECLINED";
            Store.Put("webpay", order);
            return decision == "accept" ? Answer(order, "0", "0", "Platba přijata") : Answer(order, "30", "1001", "Platba zamítnuta");
        }

        /// <summary>The browser goes back to the merchant's URL with the answer, signed by the gateway.</summary>
        static HttpResponse Answer(Record order, string prCode, string srCode, string resultText)
        {
            string[] names = { "OPERATION", "ORDERNUMBER", "MERORDERNUM", "MD", "PRCODE", "SRCODE", "RESULTTEXT" };
            string[] values = { "CREATE_ORDER", order["ORDERNUMBER"], order["MERORDERNUM"], order["MD"], prCode, srCode, resultText };
            StringBuilder query = new StringBuilder();
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < names.Length; i++)
            {
                if (values[i] == null) continue;
                query.Append(query.Length == 0 ? "" : "&").Append(names[i]).Append('=').Append(HttpUtility.UrlEncode(values[i], cp1250));
                text.Append(text.Length == 0 ? "" : "|").Append(values[i]);
            }
            query.Append("&DIGEST=").Append(HttpUtility.UrlEncode(Sign(text.ToString()), cp1250));
            string url = order["URL"];
            Console.WriteLine("webpay: order {0} answered {1}/{2}", order["ORDERNUMBER"], prCode, srCode);
            return HttpResponse.Redirect(url + (url.Contains("?") ? "&" : "?") + query);
        }

        static string Sign(string text)
        {
            XElement gateway = Store.Data.Element("webpay");
            X509Certificate2 key = new X509Certificate2(File.ReadAllBytes(Path.Combine(Keys, (string)gateway.Attribute("key"))),
                (string)gateway.Attribute("password"), X509KeyStorageFlags.Exportable);
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key.PrivateKey);
            formatter.SetHashAlgorithm("SHA1");
            return Convert.ToBase64String(formatter.CreateSignature(SHA1.Create().ComputeHash(cp1250.GetBytes(text))));
        }

        static bool Verify(string text, string digest, string certFile)
        {
            try
            {
                RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(new X509Certificate2(certFile).PublicKey.Key);
                deformatter.SetHashAlgorithm("SHA1");
                return deformatter.VerifySignature(SHA1.Create().ComputeHash(cp1250.GetBytes(text)), Convert.FromBase64String(digest));
            }
            catch (FormatException) { return false; }
        }
    }
}
