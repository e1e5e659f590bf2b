/*
 * Lets a visitor have mail sent to the address of a registered contact. On postback, createControl
 * validates the Edit_Email field so the template's Error field can show a message, renders the
 * form and adds an anti-spam hidden input. RaisePostBackEvent checks that input, finds the contact
 * by e-mail and sends the mail template formatted with the linked profile. It then shows an alert
 * or redirects.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using StormCMS;
using DynamicObjects;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
    public class CMLostPasswordControl : ModuleControl, IPostBackEventHandler
    {
        string error = "";

        private string senderMailAddress = "";
        public string SenderMailAddress
        {
            get { return senderMailAddress; }
            set { senderMailAddress = value; }
        }

        private string clientMailSubject = "Zaslání hesla";
        public string ClientMailSubject
        {
            get { return clientMailSubject; }
            set { clientMailSubject = value; }
        }

        private bool clientMailIsHtml;
        public bool ClientMailIsHtml
        {
            get { return clientMailIsHtml; }
            set { clientMailIsHtml = value; }
        }

        private string clientMailTemplateFile = "";
        public string ClientMailTemplateFile
        {
            get { return clientMailTemplateFile; }
            set { clientMailTemplateFile = value; }
        }

        string alertMessage = "";
        public string AlertMessage
        {
            get { return alertMessage; }
            set { alertMessage = value; }
        }
        

        public CMLostPasswordControl()
            : base()
        {
            // CheckAntiSpam receives this timeout together with the hidden input added in
            // createControl.
            this.AntispamTimeout = 3;
        }

        protected override void OnInit(EventArgs e)
        {
  
            base.OnInit(e);
           
        }
        
        protected override void OnLoad(EventArgs e)
        {
  
            base.OnLoad(e);
           
        }

        protected override string getDefaultTemplate(DynamicObjects.DObject obj)
        {
            return getDefaultResourceTemplate("LostPassword.html");
        }

        protected override void createControl()
        {
            if (this.IsPostBack)
            {
                string emailValue = this.getFormValue("Edit_Email");

                if (string.IsNullOrEmpty(emailValue) || !StormCMSSystem.CheckEmailValid(emailValue))
                {
                    error = "E-mail není platný.";
                }
            }

            string itemsId = "";
            Control mainControl = createMainTemplateControl(null, ref itemsId, new string[] { "Error", "OnSendClick" }, new object[] { this.error, this.Page.ClientScript.GetPostBackEventReference(this, "OnSaveClick") });

            this.Controls.Add(mainControl);

            antiSpamInput = StormCMSSystem.AddAntiSpam(mainControl);
            
        }

        HtmlInputHidden antiSpamInput;

        #region IPostBackEventHandler Members
        
        public void RaisePostBackEvent(string eventArgument)
        {
            if (!StormCMSSystem.CheckAntiSpam(antiSpamInput, AntispamTimeout))
            {
                
                StormCMSSystem.AddClientMessage(Page, "Nebylo možno zpracovat data. Zopakujte prosím akci.", "", MessageTimeout, "");
                return;
            }

            string value = this.getFormValue("Edit_Email");

            string body = "";
            // Only contacts linked to an SD21 record qualify. The first match's linked object
            // supplies the fields for the mail template.
            ISelect select = Binder["WM16_Contact"].Where("WM16_SD21_id IS NOT NULL AND WM16_Email = {0}", value);
            DObject profile = null;
            if (select.Objects.Count > 0)
                profile = select.Objects[0]["SD21_id"].LinkObject;
            if (profile != null)
            {
                // The body comes from ClientMailTemplateFile, falling back to the text no mail
                // template. The typed address is available to it as Email.
                body = getTemplateContent(null, "no mail template", this.clientMailTemplateFile);

                body = formatTemplate(body, profile, new string[] { "Email" }, new object[] { value });

                StormCMSSystem.SendMail(senderMailAddress, value, this.clientMailSubject, body, this.clientMailIsHtml);
            }
            else
            {
                alertMessage = "Pro zadaný e-mail nebyl nalezen uživatel";
            }

            string url = "";
            // RedirectUrl is used only when the e-mail passed validation. Otherwise, or when
            // RedirectUrl is empty, the current URL is loaded again.
            if (error == "" && this.RedirectUrl != "")
            {
                url = this.RedirectUrl;
            }
            if (url == "")
            {
                url = Request.Url.ToString();
            }
            // When an alert is set, AddClientMessage shows it and receives the target URL in place
            // of a direct redirect.
            if (alertMessage != "")
            {
                StormCMSSystem.AddClientMessage(this.Page, alertMessage, "", this.MessageTimeout, url);
            }
            else
            {
                Response.Redirect(url, false);
            }
        }
        #endregion        

    }
}
