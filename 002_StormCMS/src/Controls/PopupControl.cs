/*
 * A div that opens as a modal overlay when the page is ready, by emitting a jQuery script that
 * calls overlay on its client ID and loads it at once.
 */
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI;

namespace StormCMS.Controls
{
    public class PopupControl : HtmlGenericControl
    {
        private bool visible = false;

        public PopupControl() : base("div")
        {
            
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // An ID is set before ClientID is read for the script.
            if ((ID == null) || (ID == ""))
                ID = "popupControl";

            Style["width"] = "100%";

            // closeOnClick false means a click outside does not close it; expose darkens the page
            // behind.
            string script = "$(document).ready(function(){ $('#" + ClientID + "').overlay({ closeOnClick: false, api: true, expose: { color: '#333', loadSpeed: 200, opacity: 0.9 }  }).load(); });";
            Controls.Add(new LiteralControl("<script>" + script + "</script>"));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        public void Show()
        {
        }

        public void Hide()
        {
        }
    }
}
