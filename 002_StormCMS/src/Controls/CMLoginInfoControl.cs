/*
 * Shows who is logged in and offers a logout postback. For a logged user, createControl takes
 * loggedMessage, replaces {logout} with the postback script and formats it through the user's
 * ToString(format); otherwise it uses unLoggedMessage. It then passes user, message and logout
 * script to the main template. The built-in template shows that message and a logout link for a
 * logged user. For a visitor it shows unLoggedMessage, or nothing when HideUnlogged is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using StormCMS;
using DynamicObjects;

namespace StormCMS.Controls
{
    public class CMLoginInfoControl : ModuleControl, IPostBackEventHandler
    {
        protected bool hideUnlogged;
        public bool HideUnlogged
        {
            get { return hideUnlogged; }
            set { hideUnlogged = value; }
        }



        protected string unLoggedMessage="&nbsp;";
        public string UnLoggedMessage
        {
            get { return unLoggedMessage; }
            set { unLoggedMessage = value; }
        }

        protected string loggedMessage= "{FullName}";
        public string LoggedMessage
        {
            get { return loggedMessage; }
            set { loggedMessage = value; }
        }
        

        public CMLoginInfoControl()
            : base()
        {
            // Logout redirects here. When this is empty, the redirect goes to the original URL
            // instead.
            this.redirectUrl = "/";
        }
        

        protected override string getDefaultTemplate(DynamicObjects.DObject obj)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            result.AppendLine("<div class=\"loginInfoControl\">");
            if (StormCMSSystem.LoggedUser != null)
            {
                result.AppendLine("<span class=\"logged\">Přihlášený uživatel:</span>");
                result.Append("<span class=\"loggedUser\">");
                result.Append("{message}");   
                result.AppendLine("</span>");
                result.AppendFormat("<a href=\"#\" onclick=\"{0};return false;\" class=\"unlog\">odhlásit</a> \n", this.Page.ClientScript.GetPostBackEventReference(this, "Logout"));
            }
            else
            {
                // With HideUnlogged the default template is empty for anonymous visitors.
                if (hideUnlogged)
                     return "";

                result.AppendFormat("<span class=\"unlogged\">{0}</span> \n", unLoggedMessage);
            }
            result.AppendLine("</div>");
            return result.ToString();
        }

        protected override void OnInit(EventArgs e)
        {
  
            base.OnInit(e);
           
        }

        protected override void OnLoad(EventArgs e)
        {
  
            base.OnLoad(e);
           
        }
        protected override void createControl()
        {
            string itemsId = "";
            string msg = unLoggedMessage;
            if (StormCMSSystem.LoggedUser != null)
            {
                msg = loggedMessage;
                msg = msg.Replace("{logout}", this.Page.ClientScript.GetPostBackEventReference(this, "Logout"));
                msg = StormCMSSystem.LoggedUser.ToString(msg);
            }
            Control mainControl = createMainTemplateControl(null, ref itemsId, new string[] { "user", "message", "logout" }, new object[] { StormCMSSystem.LoggedUser, msg, this.Page.ClientScript.GetPostBackEventReference(this, "Logout") });

            if (mainControl != null)
            {
                this.Controls.Add(mainControl);
            }
        }

        #region IPostBackEventHandler Members

        public void RaisePostBackEvent(string eventArgument)
        {
            // The comparison ignores case, so the Logout argument from the template and
            // createControl matches. Each redirect ends the response after StormCMSSystem.Logout.
            if (eventArgument.ToLower() == "logout")
            {
                StormCMSSystem.Logout();
                if (!string.IsNullOrEmpty(this.redirectUrl))
                {
                    Response.Redirect(this.redirectUrl, true);
                }
                else
                {
                    Response.Redirect(CoolUrlHandler.GetOriginalUrl(this.Context), true);
                }
            }
        }

        #endregion
    }
}
