/*
 * Drives a card payment through an external gateway using the order's primary key as both session
 * and order id. RedirectToPayment gathers order fields and passes them to RedirectAndPOST, which
 * appends a hidden form plus script to the page so the browser itself posts them to NewPaymentUrl.
 * CheckPaymentState later queries GetPaymentUrl with an MD5-signed query, parses the XML reply and
 * checks that the returned order id matches. It then maps the transaction status onto the order's
 * PayState, saves the order and returns the status.
 */
using System;
using System.Text;
using DynamicObjects;
using GlobalLib;
using System.Net;
using System.IO;
using System.Web;
using System.Web.UI;
using EvnoTia;
using System.Xml.Linq;
using System.Collections.Specialized;

namespace StormCMS
{
    public class PayUService
    {
        /// <summary>
        /// The reply's numeric status is cast straight to this enum, so a number not listed here
        /// still yields a State value but matches no case in CheckPaymentState.
        /// </summary>
        public enum State
        {
            Error = 0,
            New = 1,
            Canceled = 2,
            Rejected = 3,
            Started = 4,
            Awaiting = 5,
            ReturningFunds = 7,
            Finished = 99,
            Unknown = 888
        }

        //https://www.payu.cz/platebni-testovaci-api
        public static readonly String NewPaymentUrl = System.Web.Configuration.WebConfigurationManager.AppSettings["PayU.NewPaymentUrl"] ?? "https://www.payu.cz/paygw/UTF/NewPayment";
        public static readonly String GetPaymentUrl = System.Web.Configuration.WebConfigurationManager.AppSettings["PayU.GetPaymentUrl"] ?? "https://www.payu.cz/paygw/UTF/Payment/get";

        private static string PreparePOSTForm(string url, NameValueCollection data)
        {
            //Set a name for the form
            string formID = "PostForm";
            //Build the form using the specified data to be posted.
            StringBuilder strForm = new StringBuilder();
            // The URL and every key and value are attribute-encoded, so quotes or angle brackets
            // in order data cannot break the markup.
            strForm.Append("<form id=\"" + formID + "\" name=\"" + formID + "\" action=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" method=\"POST\">");

            foreach (string key in data)
            {
                // The NameValueCollection indexer joins repeated keys' values with commas, so a
                // duplicated key becomes one field.
                strForm.Append("<input type=\"hidden\" name=\"" + HttpUtility.HtmlAttributeEncode(key) + "\" value=\"" + HttpUtility.HtmlAttributeEncode(data[key]) + "\">");
            }

            strForm.Append("</form>");

            //Build the JavaScript which will do the Posting operation.
            StringBuilder strScript = new StringBuilder();
            strScript.Append("<script language=\"javascript\">");
            // document.PostForm only resolves after the form element has been parsed, which is why
            // the script must come after it.
            strScript.Append("var v" + formID + " = document." + formID + ";");
            strScript.Append("v" + formID + ".submit();");
            strScript.Append("</script>");

            //Return the form and the script concatenated.
            //(The order is important, Form then JavaScript)
            return strForm.ToString() + strScript.ToString();
        }

        public static void RedirectAndPOST(Page page, string destinationUrl, NameValueCollection data)
        {
            // The markup is appended at the end of the page's controls, so it renders after the
            // page's own content.
            page.Controls.Add(new LiteralControl(PreparePOSTForm(destinationUrl, data)));
        }

        public static State CheckPaymentState(Page page, int posid, string MDkey, DObject order, ref string msg)
        {
            string sessionId = order.PrimaryKey.ToString();
            string timestamp = System.DateTime.Now.TimeOfDay.TotalSeconds.ToString();
            // The signature is MD5 of pos id, session id, timestamp and key concatenated in that
            // order without separators, e.g. "123" + "45" + "3600.5" + key; the timestamp is
            // seconds since midnight and can be fractional.
            string sig = SecurityCrypt.MD5(posid.ToString() + sessionId + timestamp + MDkey);

            WebRequest req = WebRequest.Create(PayUService.GetPaymentUrl
                 + string.Format("?pos_id={0}&session_id={1}&ts={2}&sig={3}",
                 posid.ToString(), sessionId, timestamp, sig));

            // All parameters travel in the query string; no body is written.
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            WebResponse response = req.GetResponse();
            string result = "";
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                result = sr.ReadToEnd();
            }

            XElement resp = XElement.Parse(result);
            // A missing status, trans, order_id, nr or message element makes .Value throw
            // NullReferenceException, so a malformed reply surfaces as an exception rather than
            // State.Error.
            if (resp.Element("status").Value.ToLower() == "ok")
            {
                resp = resp.Element("trans");
                string returnedSessionId = resp.Element("order_id").Value;
                // On mismatch the order is neither changed nor saved.
                if (returnedSessionId != sessionId)
                {
                    msg = "Chyba: nesouhlasí číslo objednávky";
                    return State.Error;
                }

                // int.Parse throws on a non-numeric status.
                State state = (State)int.Parse(resp.Element("status").Value);
                switch (state)
                { 
                    // PayState becomes 0 for New, Started and Awaiting, 2 for Canceled, Rejected
                    // and ReturningFunds, and 1 for Finished; Unknown and unlisted values leave it
                    // as it was.
                    case State.New:
                        msg = "Nová transakce";
                        order["PayState"].Value = 0;
                        break;
                    case State.Canceled:
                        msg = "Transakce zrušena";
                        order["PayState"].Value = 2;
                        break;
                    case State.Rejected:
                        msg = "Transakce odmítnuta";
                        order["PayState"].Value = 2;
                        break;
                    case State.Started:
                        msg = "Transakce zahájena";
                        order["PayState"].Value = 0;
                        break;
                    case State.Awaiting:
                        msg = "Očekává se potvrzení (pro přijetí)";
                        order["PayState"].Value = 0;
                        break;
                    case State.ReturningFunds:
                        msg = "Platba zamítnuta; prostředky byly však od zákazníka přijaty po zrušení transakce nebo nebylo možné převést prostředky zpátky automaticky; takové situace monitoruje a objasňuje tým PayU";
                        order["PayState"].Value = 2;
                        break;
                    case State.Finished:
                        msg = "Platba přijata – skončena";
                        order["PayState"].Value = 1;
                        break;
                    case State.Unknown:
                        msg = "Nesprávný status – prosím, kontaktujte PayU";
                        break;
                        
                }

                // Saved after every "ok" reply, even when PayState did not change.
                order.Save();

                return state;
            }

            // E.g. status "error", nr "103", message "x" yields "Chyba PayU: error(103) - x".
            msg = string.Format("Chyba PayU: {0}({1}) - {2}", resp.Element("status").Value, resp.Element("nr").Value, resp.Element("message").Value);
            return State.Error;
        }

        public static void RedirectToPayment(System.Web.UI.Page page, int posid, string authkey, DObject order, string desc)
        {
            NameValueCollection data = new NameValueCollection();
            data.Add("pos_id", posid.ToString());
            data.Add("pos_auth_key", authkey);
            data.Add("session_id", order.PrimaryKey.ToString());
            // The price is scaled to hundredths and truncated, e.g. 123.459 → 12345.9 → "12345";
            // the "##########" format drops leading zeros, so a zero total becomes an empty
            // string.
            data.Add("amount", Math.Truncate((decimal)order["PriceTotal"].AsDoubleN * 100).ToString("##########"));
            data.Add("desc", desc);
            data.Add("order_id", order.PrimaryKey.ToString());
            data.Add("first_name",order["Name"].AsStringN);
            // last_name is always sent empty; the whole Name value goes in first_name.
            data.Add("last_name","");
            data.Add("email", order["Email"].AsStringN);
            data.Add("client_ip", page.Request.UserHostAddress);

            RedirectAndPOST(page, NewPaymentUrl, data);
        }
    }
}
