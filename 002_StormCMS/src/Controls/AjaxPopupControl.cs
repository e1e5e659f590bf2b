/*
 * Renders a module template inside an Anthem panel and switches it into popup mode when the page
 * posts back with this control as event target and "popup" as argument. The template receives a
 * "doPopup" value holding the client postback script that triggers that switch. The popup flag
 * lives in view state, so once set it persists across later postbacks, and the template is rebuilt
 * on each load.
 */
using System;
using System.Web.UI;
using Anthem;

namespace StormCMS.Controls
{
    public class AjaxPopupControl : ModuleControl, IPostBackEventHandler
    {
        public bool IsPopup
        {
            get { return ViewState["IsPopup"] != null && (bool)ViewState["IsPopup"]; }
            set { ViewState["IsPopup"] = value; }
        }

        private Anthem.Panel panel;

        public AjaxPopupControl()
            : base()
        {
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsPostBack)
            {
                // Reads the raw postback fields directly, so the flag is set during OnLoad, before
                // the rebuild below.
                if (this.Page.Request.Form["__EVENTTARGET"] == this.UniqueID)
                {
                    string eventArgument = this.Page.Request.Form["__EVENTARGUMENT"];
                    if (eventArgument == "popup")
                    {
                        IsPopup = true;
                        panel.UpdateAfterCallBack = true;
                    }
                }
            }
            if (IsPopup)
            {
                panel.Controls.Clear();
                create();
            }
            Anthem.Manager.Register(this);
        }

        private void create()
        {
            string editOnClickValue = "";
            Control ctrl = createMainTemplateControl(null, ref editOnClickValue, new string[] { "doPopup" }, new object[] { this.Page.ClientScript.GetPostBackEventReference(this, "popup") });
            panel.Controls.Add(ctrl);
        }

        protected override void createControl()
        {
            panel = new Anthem.Panel();
            this.Controls.Add(panel);
            create();
        }

        public void RaisePostBackEvent(string eventArgument)
        {
        }
    }
}
