/*
 * Sends SMS messages through a gateway chosen by SMSServiceType, and reads sending statistics
 * where the gateway offers them. An instance collects parameters from appSettings keys starting
 * with "sms." plus an optional parameter string, and checks the required ones on the first send.
 * It then dispatches by type: an HTTP GET for SMSKA_CZ, an XML POST whose status reply is mapped
 * to error texts for SMS_SLUZBA_CZ, and the ElrotecService wrapper for both ELROTEC types. Results
 * and error texts travel back in a SendSMSEventArgs, which the bool-returning overload unwraps.
 */
using System;
using System.Web.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Xml.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using StormCMS.sms.elrotec.cz;
using DynamicObjects;

namespace StormCMS
{
    /// <summary>SMS gateway; the names are read from appSettings "SMS.ServiceType".</summary>
    public enum SMSServiceType { SMSKA_CZ, SMS_SLUZBA_CZ, ELROTEC, ELROTEC_INTERNAL }

    /// <summary>
    /// Trida pro odesilani sms.
    ///
    /// Podporovane sluzby:
    /// SMSKA_CZ,
    /// SMS_SLUZBA_CZ,
    /// ELROTEC
    /// </summary>
    public class SMSService
    {
        /// <summary>
        /// Keys under which ElrotecService reads the account id and password from Parameters. An
        /// appSettings key "SMS.ELROTEC_ID" is stored under "ELROTEC_ID" once the constructor
        /// strips the prefix.
        /// </summary>
        public const string ELROTEC_ID = "ELROTEC_ID";
        public const string ELROTEC_PASSWORD = "ELROTEC_PASSWORD";

        /// <summary>
        /// Typ sluzby pro odesilani sms.
        /// </summary>
        public SMSServiceType ServiceType
        {
            get { return serviceType; }
        }

        /// <summary>
        /// Parametry pro odesilani sms.
        /// </summary>
        public ParamList Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// Settings from appSettings are stored twice: under the full key and with the
        /// four-character "sms." prefix removed. For example, "SMS.uid" can be read as both
        /// "SMS.uid" and "uid".
        /// </summary>
        private ParamList parameters = new ParamList();
        private SMSServiceType serviceType;
        /// <summary>
        /// Set only after init's parameter check passes. A send that throws on a missing parameter
        /// therefore repeats the check on the next call.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// URL template for SMS_SLUZBA_CZ, where {0} takes the login and {1} the password. The
        /// appSettings key "SMS.SluzbaUrl" replaces the built-in default.
        /// </summary>
        public static string SMS_SLUZBA_URL = WebConfigurationManager.AppSettings["SMS.SluzbaUrl"] ?? "https://smsgateapi.sms-sluzba.cz/apixml20/receiver?login={0}&password={1}";

        public SMSService(SMSServiceType t)
        {
            serviceType = t;
            // The prefix test ignores case, so "SMS.", "sms." and "Sms." keys are all copied.
            foreach (string key in System.Web.Configuration.WebConfigurationManager.AppSettings.Keys)
            {
                if (key.ToLower().StartsWith("sms."))
                {
                    parameters[key.Substring(4)] = System.Web.Configuration.WebConfigurationManager.AppSettings[key];
                    parameters[key] = System.Web.Configuration.WebConfigurationManager.AppSettings[key];
                }
            }
        }
        public SMSService(SMSServiceType t, string pars):this(t)
        {
            // These pairs are applied after the configuration, so a key given here replaces the
            // appSettings value of the same name.
            foreach (var res in StringHelper.SplitDictionary(pars))
            {
                parameters[res.Key] = res.Value;
            }
        }
        private void init()
        {
            if (initialized)
                return;

            // SMSKA_CZ requires SMS.uid and SMS.password, and SMS_SLUZBA_CZ requires SMS.login and
            // SMS.password. The ELROTEC types are not checked here, because ElrotecService checks
            // its own id and password.
            switch (serviceType)
            {
                case SMSServiceType.SMSKA_CZ:
                    checkParams(true, "SMS.uid", "SMS.password");
                    break;
                case SMSServiceType.SMS_SLUZBA_CZ:
                    checkParams(true, "SMS.login", "SMS.password");
                    break;
                case SMSServiceType.ELROTEC:
                    break;
            }

            initialized = true;
        }

        /// <summary>
        /// Stops at the first name whose value is null or empty. It then throws with that name if
        /// throwException is true, and returns false otherwise.
        /// </summary>
        private bool checkParams(bool throwException, params string[] names)
        {
            foreach (string par in names)
            {
                if (string.IsNullOrEmpty(parameters[par]))
                {
                    if (throwException)
                        throw new Exception(string.Format("Není definován povinný parametr '{0}'", par));
                    else
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Removes spaces, adds the prefix if it is missing, then requires exactly nine characters
        /// after the prefix. With "+420", "123 456 789" becomes "+420123456789" (13 - 4 = 9) and is
        /// accepted, while "12345" becomes "+42012345" and is rejected.
        /// </summary>
        private static string preparePhone(string phone, string prefix, bool throwException)
        {
            phone = phone.Replace(" ", "");
            if (!phone.StartsWith(prefix))
                phone = prefix + phone;

            if (phone.Length - prefix.Length != 9)
            {
                if (throwException)
                    throw new Exception(string.Format("Neplatné telefonní číslo: '{0}'", phone));
                else
                    return null;
            }
            return phone;
        }

        /// <summary>
        /// Produces 32 lowercase hex characters, two per hash byte. The input bytes come from
        /// Encoding.Default, so the digest of non-ASCII text depends on that encoding.
        /// </summary>
        private string md5(string pass)
        {
            MD5 md5Hash = MD5.Create();
            byte[] hash = md5Hash.ComputeHash(Encoding.Default.GetBytes(pass));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Obecna metoda pro zaslani zpravy.
        /// </summary>
        /// <param name="phone">Cislo prijimatele.</param>
        /// <param name="msg">Text zpravy</param>
        /// <returns>Vraci true pri uspechu.</returns>
        public bool SendSMS(string phone, string msg)
        {
            // Wraps the arguments so the event-style overload can report its result through
            // Sended.
            SendSMSEventArgs evt = new SendSMSEventArgs(msg, phone);
            SendSMS(this, evt);
            return evt.Sended;
        }

        /// <summary>
        /// Odesle sms zpravu pokud je zadan platny service typ a jsou nastaveny vsechny potrebne parametry.
        /// Placene sluzby vyzaduji prihlasovaci jmeno a heslo zadane ve WebConfigu.
        /// </summary>
        /// <param name="sender">Odesilatel.</param>
        /// <param name="e">Cislo prijimatele a text zpravy. Vysledek odeslani je ulozen do e.Sended.</param>
        public void SendSMS(object sender, SendSMSEventArgs e)
        {
            init();
            string msg = e.Message;
            string phone = e.Phone;
            // Reset before any exit, so an empty message, an error status or a failed gateway call
            // all leave Sended false.
            e.Sended = false;
            if (string.IsNullOrEmpty(msg))
                return;

            switch (serviceType)
            {
                case SMSServiceType.SMSKA_CZ:
                    // The base address can be replaced through "SMS.SmskaUrl". The phone and text
                    // are URL-encoded, while uid and password are inserted unchanged.
                    string url = (WebConfigurationManager.AppSettings["SMS.SmskaUrl"] ?? "http://sms.hosting90.cz") + "?uid={0}&password={1}&number={2}&text={3}";
                    // Throws on an invalid number, so for this type SendSMS throws instead of
                    // returning false.
                    phone = preparePhone(phone, "+420", true);
                    WebRequest requestSmska = WebRequest.Create(string.Format(url, parameters["SMS.uid"], parameters["SMS.password"], HttpUtility.UrlEncode(phone), HttpUtility.UrlEncode(msg)));
                    requestSmska.ContentType = "text/html; charset=utf-8";
                    // Success means only that GetResponse returned without an exception; the
                    // response body is not read.
                    requestSmska.GetResponse().Close();
                    e.Sended = true;
                    break;

                case SMSServiceType.SMS_SLUZBA_CZ:
                    url = SMS_SLUZBA_URL;
                    url = string.Format(url, parameters["SMS.login"], parameters["SMS.password"]);
                    // The phone is sent as given, without preparePhone. SecurityElement.Escape
                    // replaces XML special characters in the phone and text before they are placed
                    // in the elements.
                    msg = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                                        "<outgoing_message>\n" +
                                        "<text>{1}</text>\n" +
                                        "<recipient>{0}</recipient>\n" +
                                        "</outgoing_message>\n", System.Security.SecurityElement.Escape(phone), System.Security.SecurityElement.Escape(msg));
                    e.Debug = url + "<br />XML: " + msg;
                    WebRequest request = WebRequest.Create(url);

                    request.Method = "POST";
                    request.ContentType = "text/xml; charset=utf-8";

                    // The writer is disposed before GetResponse, which flushes the UTF-8 body into
                    // the request stream.
                    Stream requestStream = request.GetRequestStream();
                    using (StreamWriter writer = new StreamWriter(requestStream, Encoding.UTF8))
                    {
                        writer.Write(msg);
                    }
                    requestStream.Close();

                    string response;
                    Stream responseStream = request.GetResponse().GetResponseStream();
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        response = reader.ReadToEnd();
                    }

                    XElement status = XElement.Parse(response);

                    // A reply whose root element is not named "status" (in any case) is treated as
                    // success.
                    if (status.Name.ToString().ToLower() != "status")
                    {
                        e.Sended = true;
                        return;
                    }

                    // Codes are compared as exact strings, so "400;1" and "400" are separate
                    // cases, and unknown codes report the whole status element. A status without
                    // an id element makes Element return null, and reading Value then throws.
                    switch (status.Element("id").Value)
                    {
                        case "200":
                            e.Sended = true;
                            return;
                        case "400":
                            e.Error = "Chybná akce";
                            return;
                        case "400;1":
                            e.Error = "Chybné telefonní číslo";
                            return;
                        case "400;2":
                            e.Error = "Chybí text zprávy";
                            return;
                        case "401":
                            e.Error = "Chybné Přihlášení.";
                            return;
                        case "402":
                            e.Error = "Nedostatečný kredit.";
                            return;
                        default:
                            e.Error = "Chyba SMS brány: " + status.ToString();
                            return;
                    }
                    break;
                case SMSServiceType.ELROTEC:
                case SMSServiceType.ELROTEC_INTERNAL:
                     // An invalid number throws here. The ElrotecService constructor also throws
                     // if the id or password is empty.
                     phone = preparePhone(phone, "+420", true);
                     ElrotecService service = new ElrotecService(this);
                     // On failure, the gateway's Response text is logged with the type and phone;
                     // Sended stays false and e.Error is left unchanged.
                     if (!service.SendSms(phone, e.Message))
                     {
                         StormCMSSystem.LogException(new Exception(string.Format("Cannot send {1} sms to '{2}': {0}", service.Response, serviceType, phone)));
                         return;
                     }
                     else
                        e.Sended = true;
                    break;
            }
        }

        /// <summary>
        /// Only the ELROTEC types fill the stats. For other types, or when the gateway call fails,
        /// TotalSms keeps its default of 0.
        /// </summary>
        public SmsStats GetStatistics()
        {
            SmsStats stats = new SmsStats();
            switch (serviceType)
            {
                case SMSServiceType.ELROTEC:
                case SMSServiceType.ELROTEC_INTERNAL:
                    ElrotecService service = new ElrotecService(this);
                    service.GetStats(stats);
                    break;
            }
            return stats;
        }

        /// <summary>
        /// Vraci jednu konkretni hodnotu ze sluzby.
        /// </summary>
        /// <param name="statType">Typ statistiky.</param>
        public double GetStatisticsValue(StatisticType statType)
        {
            // Returns -1 both for non-ELROTEC types and when ElrotecService's call fails, so the
            // caller cannot tell these cases apart.
            switch (serviceType)
            {
                case SMSServiceType.ELROTEC:
                case SMSServiceType.ELROTEC_INTERNAL:
                    ElrotecService service = new ElrotecService(this);
                    return service.GetStatsValue(statType);
            }
            return -1;
        }

        /// <summary>
        /// Odesle sms zpravu. Pouzije metodu SMSService.SendSms.
        /// </summary>
        /// <param name="phone">Cislo prijemce.</param>
        /// <param name="msg">Zprava.</param>
        /// <returns>True pri uspechu.</returns>
        public static bool SendServiceSMS(string phone, string msg)
        {
            string sType = WebConfigurationManager.AppSettings["SMS.ServiceType"];
            if (string.IsNullOrEmpty(sType))
                throw new Exception("Není definován parametr 'SMS.ServiceType'");
            // Enum.Parse here is case-sensitive and throws on a name that is not a member of
            // SMSServiceType.
            SMSService service = new SMSService((SMSServiceType)Enum.Parse(typeof(SMSServiceType), sType));

            //load params
            foreach(string key in WebConfigurationManager.AppSettings.AllKeys)
                if (key.ToUpper().StartsWith("SMS."))
                    service.parameters[key] = WebConfigurationManager.AppSettings[key];

            // The constructor already stored every "sms." key, so the loop above only rewrites
            // values under their full names before sending.
            return service.SendSMS(phone, msg);
        }

        /// <summary>
        /// Uses the same normalization and nine-character rule as sending, but without throwing.
        /// For example, CheckPhone("123456789", "+420") returns true.
        /// </summary>
        public static bool CheckPhone(string phone, string prefix)
        {
            return preparePhone(phone, prefix, false) != null;
        }
    }

    /// <summary>
    /// Trida pro pristup a vraceni statistik zaslanych sms
    /// </summary>
    internal class ElrotecService
    {
        private StormCMS.sms.elrotec.cz.SMSService inservice = new StormCMS.sms.elrotec.cz.SMSService();
        private string id = "";
        private string password = "";

        /// <summary>
        /// Reply text from the most recent client call, written through an out argument.
        /// </summary>
        public string Response = "";
        public int MessageId = -1;

        /// <summary>
        /// ELROTEC_INTERNAL uses the id and password set in this class, while the other types read
        /// them from Parameters. In either case an empty value throws.
        /// </summary>
        public ElrotecService(SMSService service)
        {
            if (service.ServiceType == SMSServiceType.ELROTEC_INTERNAL)
            {
                id = "<sms-account-id>";
                password = "<sms-account-password>";
            }
            else
            {
                id = service.Parameters[SMSService.ELROTEC_ID];
                password = service.Parameters[SMSService.ELROTEC_PASSWORD];
            }
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(password))
                throw new Exception("ID and password cannot be null for ELROTEC SMS service.");
        }

        /// <summary>
        /// Odesle sms zpravu.
        /// </summary>
        /// <param name="phone">Cislo prijemce.</param>
        /// <param name="msg">Zprava.</param>
        /// <returns>True pri uspechu. V opacnem pripade vraci false a ukada navratovou hodnotu do pole Response.</returns>
        public bool SendSms(string phone, string msg)
        {
            // Returns the client's result unchanged, and each call overwrites MessageId and
            // Response.
            return inservice.SedndSMS(id, password, phone, msg, out MessageId, out Response);
        }

        /// <summary>
        /// Vraci pocet zaslanych sms za mesic.
        /// </summary>
        public bool GetStats(SmsStats stats)
        {
            double res;
            // Asks for the TotalCount statistic. On failure it returns false and leaves stats
            // unchanged.
            if (!inservice.GetStatistics(id, password, StormCMS.sms.elrotec.cz.StatisticType.TotalCount, out res, out Response))
                return false;
            stats.TotalSms = res;
            return true;
        }

        public double GetStatsValue(StormCMS.sms.elrotec.cz.StatisticType statType)
        {
            double res;
            if(!inservice.GetStatistics(id, password, statType, out res, out Response))
                return -1;
            return res;
        }
    }

    public class SmsStats
    {
        public double TotalSms { get; set; }
    }

    /// <summary>
    /// Carries the input of one send (Message, Phone) and its results (Sended, Error, Debug).
    /// SendSMS resets Sended but not Error or Debug.
    /// </summary>
    public class SendSMSEventArgs : EventArgs
    {
        public string Message = "";
        public string Phone = "";
        public bool Sended = false;
        public string Error = "";

        public string Debug = "";

        public SendSMSEventArgs(string message, string phone)
        {
            Message = message;
            Phone = phone;
        }
    }
}
