using System;
using System.Web;
using DynamicObjects;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using EvnoTia;
using StormCMS.Controls;

namespace StormCMS
{
    public class Content : StormCMSPage
    {
     
        protected DObject contentObject;
        protected HtmlGenericControl contentDiv;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (this.Page.Request["id"] != null)
            {
                contentObject=StormSystem.Binder.GetObject("WM01_Menu", this.Page.Request["id"]);
                CMContentControl cc = new CMContentControl();
                cc.ContentID = Convert.ToInt32(this.Page.Request["id"]);
                contentDiv.Controls.Add(cc);
            }
        }
    }
}
