/*
 * Checks a user name and password against records of a configured dynamic object and, on a match,
 * stores the user in the session and redirects. The inputs, button and error div come from the
 * template; OnLoad finds them and hooks the button's server click. ObjectName, UserNameProperty
 * and PasswordProperty must be set before the click, since loginClick builds its query from them.
 */
using System;
using System.Web.UI;
using DynamicObjects;

namespace StormCMS.Controls
{
    using System.Web.UI.HtmlControls;
    using EvnoTia;
    using GlobalLib;

    [ViewState]
    public class LoginControl : ResourceControl
    {
        [ViewStateField]
        private string redirectPage = null;

        private string objectName = null;
        private string userNameProperty = null;
        private string passwordProperty = null;
        /// <summary>
        /// Default session key under which the logged-in user info is stored.
        /// </summary>
        private string sessionObjectKey = "LoggedUserObject";
        private IDataBinder dataBinder = null;

        private HtmlInputButton loginButton;
        private HtmlInputText loginUserName;
        private HtmlInputPassword loginPassword;

        public string RedirectPage
        {
            get { return redirectPage; }
            set { redirectPage = value; }
        }        

        public string ObjectName
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public string UserNameProperty
        {
            get { return userNameProperty; }
            set { userNameProperty = value; }
        }

        public string PasswordProperty
        {
            get { return passwordProperty; }
            set { passwordProperty = value; }
        }

        public string SessionObjectKey
        {
            get { return sessionObjectKey; }
            set { sessionObjectKey = value; }
        }

        public IDataBinder DataBinder 
        {
            get { return dataBinder == null ? StormSystem.Binder : dataBinder; }
            set { dataBinder = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            loginButton = (HtmlInputButton)getControl("loginButton");
            // Hooked in OnLoad on every request so the handler is attached before postback events
            // are raised.
            loginButton.ServerClick += new EventHandler(loginClick);
            loginUserName = (HtmlInputText)getControl("loginUserName");
            loginPassword = (HtmlInputPassword)getControl("loginPassword");            
        }

        protected void loginClick(object sender, EventArgs e)
        {
            ISelect s = DataBinder[objectName];
            // The match ignores case: the column is wrapped in upper() and the input is
            // upper-cased; the input is passed as the {0} argument.
            s = s.Where("upper(" + s.CheckPrefix(userNameProperty) + ")={0}", loginUserName.Value.ToUpper());
            if (s.Objects.Count > 0)
            {
                // The typed password is encrypted and compared with the stored value of the first
                // matching record only.
                string pwd = SecurityCrypt.EncryptText(loginPassword.Value);
                if (s.Objects[0][passwordProperty].AsStringN == pwd)
                {
                    // The session entry is set before InvokeAfterLogin and the log call, which
                    // reads StormSystem.LoggedUser.
                    Page.Session[sessionObjectKey] = new CMSUserInfo(s.Objects[0]);
                    StormSystem.InvokeAfterLogin(this);

                    StormSystem.LogMessage(LogType.Security, "Přihlášen uživatel '" + StormSystem.LoggedUser.UserName + "'", "Page: '" + Request.Url.ToString() + "'");

                    // Redirect with true ends the response, so the error code below runs only when
                    // no record matched or the password differed.
                    this.Page.Response.Redirect(redirectPage, true);
                }
            }

            // login failed
            HtmlGenericControl errControl = (HtmlGenericControl)getControl("loginErrorDiv");
            // The same message appears for an unknown user and a wrong password.
            errControl.InnerHtml = "Neplatné uživatelské jméno nebo heslo";
            errControl.Style["visibility"] = "visible";
        }

    }
}
