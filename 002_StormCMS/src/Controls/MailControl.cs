using System.Web.UI;
using DynamicObjects;
using System.Web;

namespace StormCMS.Controls
{
    /// <summary>
    /// Mail sending Control
    /// Supports two mails - Admin mail and Client mail
    /// Admin mail has template, which will be filled with data of current submitted object and send to AdminMail.
    /// Client mail sends filled template with data of current saved object to the given address.
    /// </summary>
    public class MailControl : ModuleControl
    {

        private string adminMailAddress = "";
        private string senderMailAddress = "";
        private string adminMailTemplateFile = "";
        private string adminMailTemplate = "";
        private string clientMailTemplateFile = "";
        private string clientMailTemplate = "";


        private string adminMailSubject = null;
        private bool adminMailIsHtml = false;

        private string clientMailSubject = null;
        private bool clientMailIsHtml = false;

   
   

        /// <summary>
        /// Se to true if admin mail content is formated in Html.  (Wrote into body), default is false (text mail)
        /// </summary>
        public bool AdminMailIsHtml {
            get { return adminMailIsHtml; }
            set { adminMailIsHtml = value; }
        }

        /// <summary>
        /// Se to true if client mail content is formated in Html.  (Wrote into body), default is false (text mail)
        /// </summary>
        public bool ClientMailIsHtml
        {
            get { return clientMailIsHtml; }
            set { clientMailIsHtml = value; }
        }


        /// <summary>
        /// Mail address to send notification mail
        /// </summary>
        public string AdminMailAddress
        {
            get { return adminMailAddress; }
            set { adminMailAddress = value; }
        }

        /// <summary>
        /// E-mail shown as senders mail.
        /// </summary>
        public string SenderMailAddress
        {
            get { return senderMailAddress; }
            set { senderMailAddress = value; }
        }

        /// <summary>
        /// File with mail template.
        /// </summary>
        public string AdminMailTemplateFile
        {
            get { return adminMailTemplateFile; }
            set { adminMailTemplateFile = value; }
        }

        /// <summary>
        /// Template of notification mail
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string AdminMailTemplate
        {
            get { return adminMailTemplate; }
            set { adminMailTemplate = value; }
        }

        /// <summary>
        /// File with mail template.
        /// </summary>
        public string ClientMailTemplateFile
        {
            get { return clientMailTemplateFile; }
            set { clientMailTemplateFile = value; }
        }

        /// <summary>
        /// Template of client mail
        /// </summary>
        public string ClientMailTemplate
        {
            get { return clientMailTemplate; }
            set { clientMailTemplate = value; }
        }


        /// <summary>
        /// Subject of notification mail
        /// </summary>
        public string AdminMailSubject {
            get { return adminMailSubject; }
            set { adminMailSubject = value; }
        }


        /// <summary>
        /// Subject of client mail
        /// </summary>
        public string ClientMailSubject {
            get { return clientMailSubject; }
            set { clientMailSubject = value; }
        }


       /// <summary>
       /// Both subjects start from the SMTPDefaultSubject setting, so a page only needs to set them
       /// to override it.
       /// </summary>
       public MailControl() {
            adminMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
            clientMailSubject = StormCMSSystem.Settings[CMSSettings.SettingsType.SMTPDefaultSubject];
        }


        /// <summary>
        /// Sends only when an admin address is set and a template resolves; the subject is also run
        /// through the template so it can hold object fields.
        /// </summary>
        public bool SendAdminMail(DObject _obj) {
            string templateContent = getTemplateContent(null, adminMailTemplate, adminMailTemplateFile);
            // An empty admin address means the notification is off and false is returned without
            // touching the template's fields.
            if(adminMailAddress != "" && templateContent != null){
                templateContent = StormCMSSystem.FormatTemplate(this, templateContent, _obj); // fill fields of current object in this form into template.
                // The sender is built by formatting senderMailAddress against the object, so it
                // may hold field placeholders; with no attachments the primary key goes along with
                // the mail.
                StormCMSSystem.SendMail(_obj.ToString(senderMailAddress), AdminMailAddress, StormCMSSystem.FormatTemplate(this, adminMailSubject, _obj), templateContent, adminMailIsHtml, new string[0], true, (int)_obj.PrimaryKey);
                
                return true;
            }else return false;
        }


        /// <summary>
        /// Returns false without sending when the recipient, the template or the subject is empty;
        /// the subject defaults to the SMTP setting from the constructor.
        /// </summary>
        public bool SendClientMail(DObject _obj, string mail) {
            string templateContent = getTemplateContent(null, clientMailTemplate, clientMailTemplateFile);
            if (string.IsNullOrEmpty(mail)) return false;

            if (string.IsNullOrEmpty(templateContent)) return false;

            string subject = clientMailSubject;
            if (string.IsNullOrEmpty(subject)) return false;

            // The recipient address is handed to the template as the extra field "mail" so the
            // body can show it.
            templateContent = StormCMSSystem.FormatTemplate(this, templateContent, _obj, new string[] { "mail" }, new object[] { mail }); // fill fields of current object in this form into template.
            StormCMSSystem.SendMail(_obj.ToString(senderMailAddress), mail, StormCMSSystem.FormatTemplate(this, subject, _obj), templateContent, clientMailIsHtml, new string[0], true, (int)_obj.PrimaryKey);
                
            return true;
            
        }
                

       
    }
}
