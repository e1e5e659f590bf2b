// Stand-in for the PayU gateway of PayUService. NewPayment (/paygw/UTF/NewPayment) takes the form
// the browser posts (pos_id, pos_auth_key, session_id, amount, desc, order_id, first_name, last_name,
// email, client_ip): the POS must be a "payu" account of the data file with that auth key. The
// payment is kept as payu/<pos_id>-<session_id>.txt with status 1 (new) and shown as a page whose
// buttons accept (status 99) or refuse (status 3) it; a "decision=accept|refuse" field in the form
// decides at once. Payment/get (/paygw/UTF/Payment/get?pos_id&session_id&ts&sig) checks
// sig = MD5(pos_id + session_id + ts + the POS's key) and answers the kept payment as
// <response><status>OK</status><trans>...</trans></response>, or <status>ERROR</status> with <nr> and <message>.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace StubServers
{
    public static class PayU
    {
        static readonly string[] fields = { "pos_id", "session_id", "amount", "desc", "order_id", "first_name", "last_name", "email", "client_ip" };

        public static HttpResponse NewPayment(HttpRequest r)
        {
            string pos = r["pos_id"], session = r["session_id"];
            Record payment = Store.Get("payu", pos + "-" + session);
            if (r["pos_auth_key"] == null && payment != null)
                return Decide(payment, r["decision"]); // the buttons of the payment page

            if (Store.Account("payu", pos, r["pos_auth_key"]) == null) return HttpResponse.Html("<html><body>Chybný pos_id nebo pos_auth_key.</body></html>", 403);
            if (string.IsNullOrEmpty(session) || string.IsNullOrEmpty(r["order_id"])) return HttpResponse.Html("<html><body>Chybí session_id nebo order_id.</body></html>", 400);
            long amount;
            if (!long.TryParse(r["amount"], out amount) || amount <= 0) return HttpResponse.Html("<html><body>Chybná částka.</body></html>", 400);
            if (payment != null) return HttpResponse.Html("<html><body>Platba s tímto session_id již existuje.</body></html>", 409);

            payment = new Record { Key = pos + "-" + session };
            foreach (string f in fields) payment[f] = r[f] ?? "";
            payment["status"] = "1";
            payment["create"] = DateTime.Now.ToString("s");
            Store.Put("payu", payment);
            Console.WriteLine("payu: payment {0} of pos {1}, {2}", session, pos, amount);
            if (r["decision"] != null) return Decide(payment, r["decision"]);

            return HttpResponse.Html("<html><head><meta charset=\"utf-8\" /><title>PayU</title></head><body><h1>Platba PayU</h1>"
                + "<p>" + HttpServer.Encode(r["desc"]) + "</p><p>Částka: <span class=\"amount\">" + (amount / 100.0).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("cs-CZ")) + "</span> Kč</p>"
                + "<p>Plátce: " + HttpServer.Encode(r["first_name"] + " " + r["last_name"]) + ", " + HttpServer.Encode(r["email"]) + "</p>"
                + "<form method=\"post\" action=\"/paygw/UTF/NewPayment\">"
                + "<input type=\"hidden\" name=\"pos_id\" value=\"" + HttpServer.Encode(pos) + "\" />"
                + "<input type=\"hidden\" name=\"session_id\" value=\"" + HttpServer.Encode(session) + "\" />"
                + "<button type=\"submit\" name=\"decision\" value=\"accept\">Zaplatit</button> "
                + "<button type=\"submit\" name=\"decision\" value=\"refuse\">Zamítnout</button></form></body></html>");
        }

        static HttpResponse Decide(Record payment, string decision)
        {
            if (payment["status"] != "1") return HttpResponse.Html("<html><body>Platba již byla zpracována.</body></html>", 409);
            if (decision != "accept" && decision != "refuse") return HttpResponse.Html("<html><body>Zvolte zaplatit nebo zamítnout.</body></html>", 400);
            payment["status"] = decision == "accept" ? "99" : "3";
            Store.Put("payu", payment);
            return HttpResponse.Html("<html><head><meta charset=\"utf-8\" /></head><body><p class=\"status\">"
                + (decision == "accept" ? "Platba přijata" : "Platba zamítnuta") + "</p></body></html>");
        }

        static HttpResponse Error(string nr, string message)
        {
            return HttpResponse.Text(200, "text/xml; charset=utf-8", new XElement("response", new XElement("status", "ERROR"), new XElement("nr", nr), new XElement("message", message)).ToString());
        }

        public static HttpResponse Get(HttpRequest r)
        {
            string pos = r["pos_id"], session = r["session_id"], ts = r["ts"];
            XElement account = Store.Account("payu", pos, null);
            if (account == null) return Error("100", "Neznámý pos_id");
            if (string.IsNullOrEmpty(session) || string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(r["sig"])) return Error("102", "Chybí parametr");
            if (Md5(pos + session + ts + (string)account.Attribute("key")) != r["sig"].ToLowerInvariant()) return Error("103", "Chybný podpis");
            Record payment = Store.Get("payu", pos + "-" + session);
            if (payment == null) return Error("104", "Platba nenalezena");
            XElement trans = new XElement("trans");
            // The answer holds only these seven fields of the kept payment, while PayU's own trans
            // also carries a ts and a sig made with the POS's second key, which this stub never
            // sends.
            foreach (string f in new[] { "pos_id", "session_id", "order_id", "amount", "status", "desc", "create" })
                trans.Add(new XElement(f, payment[f]));
            return HttpResponse.Text(200, "text/xml; charset=utf-8", new XElement("response", new XElement("status", "OK"), trans).ToString());
        }

        static string Md5(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
