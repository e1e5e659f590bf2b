/*
 * Renders a login form and signs users in with StormCMSSystem.Login against the configured
 * UserStore. OnInit restores an earlier failure flag from session, chooses where to return after
 * login and wires an optional server-side submit button. That button and the form's own postback
 * both run CMLoginControl_Click. The handler reads the credentials, logs in, and either reloads
 * this page with the error kept in session or redirects to the chosen target. ClientCallBack
 * offers the same login to client-side JSON calls.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using StormCMS;
using DynamicObjects;
using System.Web.UI.HtmlControls;
using System.IO;
using Ionic.Zip;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;

namespace StormCMS.Controls
{
    [ViewState]
    public class CMLoginControl : ModuleControl, IPostBackEventHandler
    {
        /// <summary>
        /// Id of a button hooked in OnInit. It also suffixes the session key of the error flag, so
        /// separate login controls keep separate errors.
        /// </summary>
        private string submitId = "";

        public string PasswordId
        {
            get { return passwordId; }
            set { passwordId = value; }
        }

        public string UsernameId
        {
            get { return usernameId; }
            set { usernameId = value; }
        }

        public string SubmitId
        {
            get { return submitId; }
            set { submitId = value; }
        }

        UserStore userStore;
        public UserStore UserStore
        {
            get { return userStore; }
            set { userStore = value; }
        }

        protected bool error;
        public bool Error
        {
            get { return error; }
        }

        [ViewStateField()]
        protected string refererUrl = "";

        private string usernameId = "Login_UserName";
        private string passwordId = "Login_Password";
       
        public CMLoginControl()
            : base()
        {
        }

        /// <summary>
        /// A Login.html file under /AdminTemplates/ takes precedence over the embedded resource
        /// template.
        /// </summary>
        protected override string getDefaultTemplate(DObject obj)
        {
            string filename = "Login.html";
            string templateFile = "/AdminTemplates/" + filename;
            templateFile = this.MapPath(templateFile);
            if (File.Exists(templateFile))
            {
                return File.ReadAllText(templateFile);
            }
            else
            {
                return getDefaultResourceTemplate(filename);
            }
        }

        protected override void createControl()
        {
            string itemsId = "";
            Control mainControl = createMainTemplateControl(null, ref itemsId, new string[] { "Error", "OnLogin" }, new object[] { error, this.Page.ClientScript.GetPostBackEventReference(this, "login") });
            this.Controls.Add(mainControl);
        }

        protected override void OnInit(EventArgs e)
        {
            // The flag stored by a failed click survives the redirect that follows, so the
            // template's Error field shows on the reloaded page.
            if (this.Session["loginError" + this.submitId] != null)
            {
                this.error = (bool)Session["loginError" + this.submitId];
            }
            base.OnInit(e);
            // Return target priority: a local backurl request value, then a local referrer, then
            // the current page's original URL.
            if (!string.IsNullOrEmpty(this.Request["backurl"]) && isLocalUrl(this.Request["backurl"]))
            {
                this.refererUrl = this.Request["backurl"];
            }
            if (this.Request.UrlReferrer != null && this.refererUrl == "" && isLocalUrl(this.Request.UrlReferrer.ToString()))
            {
                this.refererUrl = this.Request.UrlReferrer.ToString();
            }
            if (this.refererUrl == "")
            {
                this.refererUrl = UrlHelper.OriginalUrl;
            }
            if (!string.IsNullOrEmpty(submitId))
            {
                // The button is searched among this control's descendants, so it must exist by
                // OnInit. Button.Click and HtmlInputButton.ServerClick both route to the click
                // handler.
                Control c = StormCMSSystem.FindControlRecursive(this, submitId);
                if (c != null)
                {
                    if (c is System.Web.UI.WebControls.Button) { ((System.Web.UI.WebControls.Button)c).Click += new EventHandler(CMLoginControl_Click); }
                    if (c is HtmlInputButton) { ((HtmlInputButton)c).ServerClick += new EventHandler(CMLoginControl_Click); }
                }
            }
        }

        /// <summary>
        /// Accepts app-relative ~/ paths and root-relative paths, except those starting with // or
        /// /\, which browsers read as a host. Also accepts absolute http or https URLs whose host
        /// equals this request's host, ignoring case. Anything else, such as page.html, is
        /// rejected.
        /// </summary>
        private bool isLocalUrl(string url)
        {
            if (url.StartsWith("~/"))
                return true;
            if (url.StartsWith("/"))
                return !url.StartsWith("//") && !url.StartsWith("/\\");
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Host, this.Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        void CMLoginControl_Click(object sender, EventArgs e)
        {
            // Raw form values keyed by the configured ids come first. A matching server control's
            // Value or Text overrides them.
            string username = this.Request.Form[this.usernameId];
            string password = this.Request.Form[this.passwordId];
            Control usernameControl = StormCMSSystem.FindControlRecursive(this, this.usernameId);
            if (usernameControl != null)
            {
                if (usernameControl is HtmlInputControl)
                    username = ((HtmlInputControl)usernameControl).Value;
                if (usernameControl is TextBox)
                    username = ((TextBox)usernameControl).Text;
            }
            Control passwordControl = StormCMSSystem.FindControlRecursive(this, this.passwordId);
            if (passwordControl != null)
            {
                if (passwordControl is HtmlInputControl)
                    password = ((HtmlInputControl)passwordControl).Value;
                if (passwordControl is TextBox)
                    password = ((TextBox)passwordControl).Text;
            }

            // If still empty, the first form key ending in the id is used. This covers names
            // prefixed by naming containers, such as ctl00$main$Login_UserName.
            if (string.IsNullOrEmpty(username))
            {
                foreach (string item in this.Request.Form.AllKeys)
                {
                    if (item.EndsWith(this.usernameId))
                    {
                        username = this.Request.Form[item];
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(password))
            {
                foreach (string item in this.Request.Form.AllKeys)
                {
                    if (item.EndsWith(passwordId))
                    {
                        password =  this.Request.Form[item];
                        break;
                    }
                }
            }
            bool success = StormCMSSystem.Login(username, password, userStore);
          
            this.error = !success;
            // redirect
            string redirectUrl = "";
            // On success the target is RedirectUrl, else refererUrl, else the site root, and the
            // stored error is cleared.
            if (!this.error)
            {
                // goto RedirectUrl
                if (this.RedirectUrl != "")
                {
                    redirectUrl = this.RedirectUrl;
                }
                else
                // or goto refererUrl
                if (this.refererUrl != "")
                {
                    redirectUrl = this.refererUrl;
                }
                else
                {
                    redirectUrl = StormCMSSystem.GetFullUrl("~", this.Page);
                }
                this.Session["loginError" + submitId] = null;
            }
            else
            {
                // On failure the flag is stored and the same URL is requested again, ending the
                // current response.
                this.Session["loginError" + submitId] = this.error;
                Response.Redirect(Request.Url.ToString(), true);
                return;
            }
            if (!string.IsNullOrEmpty(redirectUrl))
            {
                // A target containing LOGIN in any case is replaced with the site root so a
                // successful login does not land on a login page again.
                if (redirectUrl.ToUpper().Contains("LOGIN"))
                {
                    // login nemùzu, pøevede zpìt na defaultní jazyk
                    redirectUrl = StormCMSSystem.GetFullUrl("~/", this.Page);
                }
                // Passing false lets the current request finish instead of ending the response at
                // this point.
                Response.Redirect(redirectUrl, false);
            }
        }        

        protected override void OnLoad(EventArgs e)
        {
  
            base.OnLoad(e);
           
        }
        #region IPostBackEventHandler Members

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            // Matches the login argument passed to the template as OnLogin.
            if (eventArgument.EndsWith("login"))
            {
                CMLoginControl_Click(this, null);
            }
           
        }
        #endregion

        protected override JObject ClientCallBack(JObject argument)
        {
            // function defaults to login and is matched ignoring case. The result is written into
            // the same JObject as success and returned. Any other function throws
            // NotImplementedException.
            string function = argument.Value<string>("function") ?? "login";

            switch (function.ToLower())
            {
                case "login":
                    argument["success"] = StormCMSSystem.Login((string)argument["username"], (string)argument["password"], this.userStore);
                    break;

                default:
                    throw new NotImplementedException("Unknown function: " + function);
            }

            return argument;
        }
    }
}
