// Stand-ins for the three SMS gateways of StormCMS.SMSService. Each checks the account against the
// data file (service "elrotec", "sms-sluzba" or "hosting90"; unknown accounts are refused) and the
// phone number, and keeps every accepted message as sms/NNNNNN.txt (Gateway, Account, Phone, Date;
// the text is the body):
//   Elrotec SOAP (/SMSService.asmx, namespace Elrotec.SMS): SedndSMS answers true with the message
//     number, GetStatistics(TotalCount) the number of messages the account sent this month;
//   sms-sluzba XML (/apixml20/receiver?login=&password=, body <outgoing_message>): answers <status><id>;
//   hosting90 GET (/?uid=&password=&number=&text=): 200 with the message number, else an HTTP error.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StubServers
{
    public static class Sms
    {
        static readonly XNamespace elrotec = "Elrotec.SMS";
        static readonly Regex phone = new Regex(@"^\+?[0-9]{9,15}$");

        static int Keep(string gateway, string account, string number, string text)
        {
            Record r = new Record { Body = text };
            r["Gateway"] = gateway;
            r["Account"] = account;
            r["Phone"] = number;
            r["Date"] = DateTime.Now.ToString("s");
            int n = Store.Add("sms", r);
            Console.WriteLine("sms: {0} message {1} to {2}", gateway, n, number);
            return n;
        }

        public static HttpResponse Elrotec(HttpRequest r)
        {
            XElement op = Soap.Operation(r);
            string id = Soap.Arg(op, "ID"), key = Soap.Arg(op, "key");
            bool known = Store.Account("elrotec", id, key) != null;
            switch (op.Name.LocalName)
            {
                case "SedndSMS":
                    string number = Soap.Arg(op, "phone") ?? "", text = Soap.Arg(op, "text") ?? "";
                    string error = !known ? "Neplatné ID nebo klíč" : !phone.IsMatch(number) ? "Neplatné telefonní číslo" : text == "" ? "Prázdná zpráva" : "";
                    int messageId = error == "" ? Keep("elrotec", id, number, text) : 0;
                    return Soap.Reply(elrotec, "SedndSMS", new XElement(elrotec + "SedndSMSResult", error == ""),
                        new XElement(elrotec + "messageId", messageId), new XElement(elrotec + "error", error));
                case "GetStatistics":
                    if (!known || Soap.Arg(op, "type") != "TotalCount")
                        return Soap.Reply(elrotec, "GetStatistics", new XElement(elrotec + "GetStatisticsResult", false),
                            new XElement(elrotec + "result", 0), new XElement(elrotec + "error", known ? "Neznámý typ statistiky" : "Neplatné ID nebo klíč"));
                    string month = DateTime.Now.ToString("yyyy-MM");
                    int count = Store.All("sms").Count(m => m["Gateway"] == "elrotec" && m["Account"] == id && m["Date"].StartsWith(month));
                    return Soap.Reply(elrotec, "GetStatistics", new XElement(elrotec + "GetStatisticsResult", true),
                        new XElement(elrotec + "result", count), new XElement(elrotec + "error", ""));
            }
            return Soap.Fault("Unknown operation " + op.Name.LocalName);
        }

        static HttpResponse Status(string id, string message)
        {
            return HttpResponse.Text(200, "text/xml; charset=utf-8", new XElement("status", new XElement("id", id), new XElement("message", message)).ToString());
        }

        public static HttpResponse SmsSluzba(HttpRequest r)
        {
            string login = r.Query["login"];
            if (r.Method != "POST") return Status("400", "Očekáván POST");
            if (Store.Account("sms-sluzba", login, r.Query["password"]) == null) return Status("401", "Chybné přihlášení");
            XElement msg;
            try { msg = XElement.Parse(r.BodyText); }
            catch (System.Xml.XmlException x) { return Status("400", "Chybné XML: " + x.Message); }
            if (msg.Name != "outgoing_message") return Status("400", "Neznámá akce " + msg.Name);
            string number = ((string)msg.Element("recipient") ?? "").Trim(), text = (string)msg.Element("text") ?? "";
            if (!phone.IsMatch(number)) return Status("400;1", "Chybné telefonní číslo");
            if (text == "") return Status("400;2", "Chybí text zprávy");
            int n = Keep("sms-sluzba", login, number, text);
            return HttpResponse.Text(200, "text/xml; charset=utf-8", new XElement("status", new XElement("id", "200"), new XElement("message", "OK"), new XElement("message_id", n)).ToString());
        }

        public static HttpResponse Hosting90(HttpRequest r)
        {
            string uid = r.Query["uid"], number = r.Query["number"] ?? "", text = r.Query["text"] ?? "";
            if (Store.Account("hosting90", uid, r.Query["password"]) == null) return HttpResponse.Text(403, "text/plain; charset=utf-8", "ERROR login");
            if (!phone.IsMatch(number)) return HttpResponse.Text(400, "text/plain; charset=utf-8", "ERROR number");
            if (text == "") return HttpResponse.Text(400, "text/plain; charset=utf-8", "ERROR text");
            return HttpResponse.Text(200, "text/plain; charset=utf-8", "OK " + Keep("hosting90", uid, number, text));
        }
    }
}
