/*
 * Checks the SMS form page by posting a gateway, phone numbers and a text, then reading back two
 * things: what the site wrote to its message table, through Log, and what the gateways received,
 * through the records kept under "sms". Each test sends a distinct text, so Log and the record
 * filters pick out only that test's messages. An incoming message is also checked: it is sent to
 * Agmo.aspx as a query string, and the test compares the encoded reply the site sends back.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Web;
using DynamicObjects;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>
    /// SMSes sent by a template ({#eval#} StormCMSSystem.SendSMS on content/cz/sms.aspx) through
    /// each gateway's stand-in, logged as WM33_Message and linked to the contact; incoming SMS (Agmo.aspx).
    /// </summary>
    public class SmsTests
    {
        /// <summary>
        /// Posts the page's three form fields and returns the response body. Several numbers go in
        /// one string separated by semicolons.
        /// </summary>
        static string Send(Browser site, string gateway, string phones, string text)
        {
            return site.Post("/content/cz/sms.aspx", new Dictionary<string, string> { { "sluzba", gateway }, { "telefon", phones }, { "text", text } });
        }

        /// <summary>What the site logged of the SMSes with this text: status and linked contact.</summary>
        static DataRow[] Log(string text)
        {
            // The log lives in a second database, so this reuses the shared test connection string
            // with only the database name swapped.
            IDataBinder db = new PGSqlDataBinder(Databases.PostgreSql.Replace("Database=stormtest", "Database=stormsitetest"));
            // Type 2 and an exact match on the text pick out this test's messages. Ordering by id
            // returns the rows in the order they were written, so row 0 is the first number sent.
            return db.GetRawSql("SELECT wm33_status, wm33_wm16_id FROM wm33_message WHERE wm33_type = 2 AND wm33_message = {0} ORDER BY wm33_id", text).Select();
        }

        [Fact]
        public void Sms_GoesThroughEachGatewayAndIsLogged()
        {
            using (Browser site = new Browser())
            {
                // three to the hosting90 gateway: each answer must be closed, or the third one waits for a connection
                foreach (string gateway in new[] { "SMSKA_CZ", "SMS_SLUZBA_CZ", "ELROTEC" })
                {
                    Send(site, gateway, "777111222;603000222;608000333", "Objednávka je připravena (" + gateway + ")");
                    Assert.Equal(HttpStatusCode.OK, site.Status);
                    DataRow[] log = Log("Objednávka je připravena (" + gateway + ")");
                    // Three numbers yield three log rows, one status each.
                    Assert.Equal(new[] { "SMS odeslána.", "SMS odeslána.", "SMS odeslána." }, log.Select(r => (string)r[0]));
                    // The first number, 777111222, matches a stored contact, so its row carries
                    // that contact's id.
                    Assert.Equal(8000, log[0][1]); // Jana Nováková's phone number
                }
                List<Kept> sms = Servers.Records("sms");
                // This gateway receives each number with the +420 prefix added, e.g. 777111222
                // becomes +420777111222.
                Assert.Equal(new[] { "+420777111222", "+420603000222", "+420608000333" }, sms.Where(m => m.Body == "Objednávka je připravena (SMSKA_CZ)").Select(m => m["Phone"]));
                Assert.Equal("hosting90", sms.First(m => m.Body == "Objednávka je připravena (SMSKA_CZ)")["Gateway"]);
                // This gateway receives the numbers exactly as typed, with no prefix.
                Assert.Equal(new[] { "777111222", "603000222", "608000333" }, sms.Where(m => m.Body == "Objednávka je připravena (SMS_SLUZBA_CZ)" && m["Gateway"] == "sms-sluzba").Select(m => m["Phone"]));
                Assert.Equal(3, sms.Count(m => m.Body == "Objednávka je připravena (ELROTEC)" && m["Gateway"] == "elrotec" && m["Account"] == "stormcms-test"));

                // the page's statistics: what Elrotec counts for the account this month
                string html = site.Get("/content/cz/sms.aspx");
                // The expected figure is counted from the same records at run time rather than
                // fixed, so it follows whatever those records hold.
                Assert.Contains("SMS odeslané přes Elrotec tento měsíc: " + Servers.Records("sms").Count(m => m["Gateway"] == "elrotec") + "</p>", html);
            }
        }

        [Fact]
        public void Sms_ToABadNumberOrFromAnUnknownAccount_IsRefusedAndLogged()
        {
            using (Browser site = new Browser())
            {
                Send(site, "SMSKA_CZ", "12345", "Špatné číslo");
                // The prefix is added before the number is checked, so 12345 is reported as
                // '+42012345'.
                Assert.Contains("Neplatné telefonní číslo: '+42012345'", (string)Log("Špatné číslo").Single()[0]);
                Send(site, "SMS_SLUZBA_CZ", "12345", "Špatné číslo u brány");
                Assert.Equal("Chyba SMS: Chybné telefonní číslo", Log("Špatné číslo u brány").Single()[0]);
                Send(site, "ELROTEC_INTERNAL", "777111222", "Cizí účet");
                // An unknown account is logged with the error prefix and an empty detail.
                Assert.Equal("Chyba SMS: ", Log("Cizí účet").Single()[0]);
                // None of the refused texts may appear among the messages the gateways received.
                Assert.DoesNotContain(Servers.Records("sms"), m => m.Body == "Špatné číslo" || m.Body == "Špatné číslo u brány" || m.Body == "Cizí účet");
            }
        }

        [Fact]
        public void Sms_WithAnAmpersandAndABracket_ReachesTheXmlGatewayAsTyped()
        {
            using (Browser site = new Browser())
            {
                // The ampersand and the angle brackets must survive the XML request unchanged.
                Send(site, "SMS_SLUZBA_CZ", "736000001", "Sleva 10 % & doprava zdarma <dnes>");
                Assert.Equal("SMS odeslána.", Log("Sleva 10 % & doprava zdarma <dnes>").Single()[0]);
                Assert.Contains(Servers.Records("sms"), m => m.Body == "Sleva 10 % & doprava zdarma <dnes>" && m["Gateway"] == "sms-sluzba");
            }
        }

        [Fact]
        public void IncomingSms_IsAnsweredWithAReplyToTheSender()
        {
            using (Browser site = new Browser())
            {
                // The + in the phone is sent as %2B, and the + inside data decodes to a space.
                string reply = site.Get("/Agmo.aspx?methName=NewSMS&id=0&phone=%2B420777111222&data=STAV+2024-0815");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                // The reply is "OK", a newline, then a query string. HttpUtility.UrlEncode writes
                // lowercase hex, hence %2b, and it encodes the reply text, which quotes the
                // received data. A newline ends the reply.
                Assert.Equal("OK\nphone=%2b420777111222&data=" + HttpUtility.UrlEncode("Děkujeme, přijali jsme Vaši zprávu: STAV 2024-0815") + "&type=0&value=0\n", reply);
                // An unknown methName gets a body starting with ERROR and status 400.
                Assert.StartsWith("ERROR\n", site.Get("/Agmo.aspx?methName=Foo&id=0"));
                Assert.Equal(HttpStatusCode.BadRequest, site.Status);
            }
        }
    }
}
