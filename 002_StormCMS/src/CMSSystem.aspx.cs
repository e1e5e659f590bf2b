/*
 * Hands the whole request to CMSHandler.ProcessRequestStatic during OnInit, after base
 * ViewStatePage initialization; the page builds no controls of its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace StormCMS
{
    public class CMSSystem : ViewStatePage
    {
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            CMSHandler.ProcessRequestStatic(Context);
        }
    }
}
