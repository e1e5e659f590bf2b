/*
 * Shows one content page. The id from the request loads the WM01_Menu object into contentObject
 * and adds a CMContentControl for that id to contentDiv.
 */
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
            // The page's id comes as "id" (nice URLs), "content_id" (menus, search results) or "contentId" (site map).
            string id = this.Page.Request["id"] ?? this.Page.Request["content_id"] ?? this.Page.Request["contentId"];
            if (id != null)
            {
                contentObject=StormSystem.Binder.GetObject("WM01_Menu", id);
                CMContentControl cc = new CMContentControl();
                // With none of the three parameters present, nothing is loaded and contentDiv
                // stays empty; the id must be numeric for Convert.ToInt32.
                cc.ContentID = Convert.ToInt32(id);
                contentDiv.Controls.Add(cc);
            }
        }
    }
}
