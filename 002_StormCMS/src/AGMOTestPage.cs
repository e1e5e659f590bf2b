/*
 * Admin test form that, once a user is logged in, adds page, phone and SMS inputs and a Test
 * button to "contentDiv" or the page form. Clicking the button redirects the browser to the
 * entered page with a query string that asks for a NewSMS call carrying the URL-encoded phone and
 * SMS text. The controls are rebuilt in OnInit on every request so that posted values and the
 * button's Click event are bound to them.
 */
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI;

namespace StormCMS
{
    public class AGMOTestPage : AdminPage
    {
        HtmlInputText inputPage, inputPhone;
        HtmlTextArea inputSMS;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // With no logged user nothing is added, so no button exists and BtnClick cannot be
            // raised.
            if (LoggedUser == null) return;

            Control cn = StormCMSSystem.FindControlRecursive(this, "contentDiv");
            if (cn == null) cn = Form;

            cn.Controls.Add(new LiteralControl("<span>Stránka</span>"));

            inputPage = new HtmlInputText();
            cn.Controls.Add(inputPage);

            cn.Controls.Add(new LiteralControl("<br /><br /><span>Telefon</span>"));

            inputPhone = new HtmlInputText();
            cn.Controls.Add(inputPhone);

            cn.Controls.Add(new LiteralControl("<br /><br /><span>SMS</span><br />"));
            inputSMS = new HtmlTextArea();
            cn.Controls.Add(inputSMS);

            // Defaults are only filled on the first request.
            if (!IsPostBack)
            {
                inputPage.Value = "/Agmo.aspx";
                inputPhone.Value = "";
            }

            cn.Controls.Add(new LiteralControl("<br /><br />"));
            System.Web.UI.WebControls.Button btn = new System.Web.UI.WebControls.Button();
            btn.Text = "Test";
            btn.Click += new EventHandler(BtnClick);
            cn.Controls.Add(btn);
        }


        void BtnClick(object sender, EventArgs e)
        {
            string page = inputPage.Value;
            string phone = inputPhone.Value;
            string sms = inputSMS.Value;
            // Only phone and SMS are encoded; the page value is used verbatim, e.g. page
            // "/Agmo.aspx", phone "+420 1" gives
            // "/Agmo.aspx?methName=NewSMS&id=0&phone=%2b420+1&data=…".
            Response.Redirect(string.Format("{0}?methName=NewSMS&id=0&phone={1}&data={2}", page, Server.UrlEncode(phone), Server.UrlEncode(sms)));
        }
    }
}
