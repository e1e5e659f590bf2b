/*
 * Shows a message inside a popup. createControl fills the template, or a default div, by inserting
 * the Message text unchanged for {Message}. It then parses the result and places it in a new
 * PopupControl.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using StormCMS;
using DynamicObjects;
using System.Web.UI.HtmlControls;
using Ionic.Zip;
using System.Drawing.Imaging;

namespace StormCMS.Controls
{
    public class CMMessageControl : ModuleControl
    {
        private string message = "";
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        private int timeout = 0;
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        PopupControl popup;

        public CMMessageControl()
            : base()
        {
        }

        protected override void createControl()
        {
            string templateContent = this.getTemplateContent(this.template, "<div class=\"message\">{Message}</div>", this.templateFile);
            templateContent = templateContent.Replace("{Message}", this.message);
            Control content = this.ParseControl(templateContent);
            popup = new PopupControl();
            this.Controls.Add(popup);
            popup.Controls.Add(content);
        }

        /// <summary>
        /// Show and Hide use the popup built in createControl, so they work only after it has run.
        /// </summary>
        public void Show()
        {
            popup.Show();
        }
        public void Hide()
        {
            popup.Hide();
        }
    }
}
