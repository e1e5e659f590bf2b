using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Globalization;
using DynamicObjects;
using System.Xml.Serialization;

namespace StormCMS
{
    #region base class for agmo pages
    /// <summary>
    /// This class ancestor of general agmo handler methods
    /// </summary>
    public class AGMOPage : System.Web.UI.Page
    {
        #region attributes
        /// <summary>
        /// message id for reply and view message, else -1
        /// </summary>
        private int messageId = 0;

        /// <summary>
        /// SCTS datetime for view message only, else NULL
        /// </summary>
        private DateTime sctsDate = new DateTime();

        /// <summary>
        /// price level of desired SMS message for sso messages
        /// </summary>
        private int priceLevel = 0;

        /// <summary>
        /// id of desired mobile operator for sso messages
        /// </summary>
        private int operatorId = 0;

        /// <summary>
        /// id of desired service (e.g. 262) for sso messages
        /// </summary>
        private int serviceId = 0;

        /// <summary>
        /// ref no. of sent SMS
        /// </summary>
        private int refNo = 0;

        /// <summary>
        /// max no. of sent SMS
        /// </summary>
        private int maxNo = 0;

        // phone number of client
        private string phone = "";

        // method name of agmo.framework request
        private string methodName = "";

        // appNumber of current agmo server
        private string appNumber = "";

        // data field of desired SMS
        private string data = "";
        #endregion attributes

        /// <summary>
        /// Phone number property
        /// </summary>
        public string Phone
        {
            get
            {
                return phone;
            }
        }

        /// <summary>
        /// MethodName property
        /// </summary>
        public string MethodName
        {
            get
            {
                return methodName;
            }
        }

        /// <summary>
        /// MessageId property
        /// </summary>
        public int MessageId
        {
            get
            {
                return messageId;
            }
        }

        /// <summary>
        /// AppNumber property
        /// </summary>
        public string AppNumber
        {
            get
            {
                return appNumber;
            }
        }

        /// <summary>
        /// Data property
        /// </summary>
        public string Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// SctsDate property
        /// </summary>
        public DateTime SctsDate
        {
            get
            {
                return sctsDate;
            }
        }

        /// <summary>
        /// PriceLevel property
        /// </summary>
        public int PriceLevel
        {
            get
            {
                return priceLevel;
            }
        }

        /// <summary>
        /// OperatorId property
        /// </summary>
        public int OperatorId
        {
            get
            {
                return operatorId;
            }
        }

        /// <summary>
        /// ServiceId property
        /// </summary>
        public int ServiceId
        {
            get
            {
                return serviceId;
            }
        }

        /// <summary>
        /// RefNo property
        /// </summary>
        public int RefNo
        {
            get
            {
                return refNo;
            }
        }

        /// <summary>
        /// MaxNo property
        /// </summary>
        public int MaxNo
        {
            get
            {
                return maxNo;
            }
        }

        /// <summary>
        /// For test reasons
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return String.Format("Phone={0}\n MethodName={1}\n MessageId={2}\n AppNumber={3}\n " +
                                 "Data={4}\n SctsDate={5}\n PriceLevel={6}\n OperatorId={7}\n " +
                                 "ServiceId={8}\n RefNo={9}\n MaxNo={10}\n",
                                 phone, methodName, messageId, appNumber, data, sctsDate, priceLevel, operatorId, serviceId, refNo, maxNo);
        }

        /// <summary>
        /// Response.End stops the page, so nothing after a responseOK, responseError or responseMsg
        /// call in a handler runs.
        /// </summary>
        protected void responseOK() // response code : 200 => OK, AGMO AP knows sms was sucessfully delivered (with this code)
        {
            Response.ContentType = "text/plain";
            Response.StatusCode = 200;
            Response.Write("OK\n");
            Response.End();
        }

        protected void responseError(int code, string msg) // any other response code => error, AGMO AP display delivery error and retry message send
        {
            Response.ContentType = "text/plain";
            Response.StatusCode = code;
            // The message is URL-encoded so that it stays on the single line after ERROR, even
            // when it holds line breaks.
            Response.Write(String.Format("ERROR\n{0}\n", Server.UrlEncode(msg)));
            Response.End();
        }

        protected void responseMsg(params string[] msg) // multiple msg response, each string in msg = seperate message
        {
            Response.ContentType = "text/plain";
            Response.StatusCode = 200;
            // The OK line comes first and each following line is one message to the requesting
            // phone, so an empty msg sends OK alone.
            Response.Write("OK\n");

            foreach (string i in msg)
                Response.Write(String.Format("phone={0}&data={1}&type=0&value=0\n",
                                              HttpUtility.UrlEncode(phone),
                                              HttpUtility.UrlEncode(i)));
            Response.End();
        }

        /// <summary>
        /// Reads a request parameter as string, int or DateTime. A missing or empty value gives an
        /// empty string for strings, -1 for int and DateTime.MinValue for DateTime.
        /// </summary>
        protected object getRequest(string name, Type type)
        {
            string paramValue = ""; // new value for parameter if no error occured
            if (!String.IsNullOrEmpty(Request[name]))
            {
                paramValue = Request[name]; // get {string} value of parameter
            }

            try
            {
                if (type == typeof(DateTime))       // return parsed date
                {
                    // if cannot convert then return mimimum date
                    if (String.IsNullOrEmpty(paramValue)) return DateTime.MinValue;
                    // With CurrentCulture the ':' in the pattern stands for the culture's time
                    // separator, and the T is matched literally.
                    return DateTime.ParseExact(paramValue, "yyyyMMddTHH:mm:ss", CultureInfo.CurrentCulture);
                }
                else if (type == typeof(int))       // return parsed int 
                {
                    // if cannot convert then return -1 ( return value is only used to check wheter something went wrong, if value is -1 then exception occured )
                    if (String.IsNullOrEmpty(paramValue)) return -1;
                    return Convert.ToInt32(paramValue);
                }
            }
            catch
            {
            }
            // A value that fails to parse (FormatException, OverflowException) falls through to
            // here and comes back as its raw string, so the caller's cast to int or DateTime
            // throws.
            return paramValue;              // parameter can be returned as string => no convert needed
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // The parameters are read in PreInit so that every later page event of a derived page
            // sees the filled properties.
            try
            {
                // get params from sso request and save them to member variables
                methodName = (string)getRequest("methName", typeof(string));
                // A missing id gives -1, the value the field's own comment uses for no message.
                messageId = (int)getRequest("id", typeof(int));
                appNumber = (string)getRequest("appnumber", typeof(string));
                data = (string)getRequest("data", typeof(string));
                phone = (string)getRequest("phone", typeof(string));
                sctsDate = (DateTime)getRequest("scts", typeof(DateTime));
                priceLevel = (int)getRequest("price", typeof(int));
                operatorId = (int)getRequest("operator", typeof(int));
                serviceId = (int)getRequest("service", typeof(int));
                refNo = (int)getRequest("refNo", typeof(int));
                maxNo = (int)getRequest("maxNo", typeof(int));
            }
            catch (Exception ex)
            {
                // An unparsable int or date parameter reaches this point through that failed cast
                // and ends the request with status 500.
                responseError(500, String.Format("Chyba post parametrů: {0}", ex.Message));
            }
        }
    }
    #endregion
}
