/*
 * Builds the administration area by finding an element in the loaded template and placing a system
 * menu inside it, configured with an XML data binder, a prefix length and a default filter.
 */
using System;
using DynamicObjects;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
    public class Administration : ResourceControl
    {
        private HtmlGenericControl administrationDiv;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The cast assumes getControl returns an HtmlGenericControl for this ID; any other
            // control type makes the cast throw.
            administrationDiv = (HtmlGenericControl)getControl("administrationDiv");
            SystemMenu menu = new SystemMenu();
            menu.TreeID = 1;
            menu.Binder = new XMLDataBinder("DynamicObjects.EvnoTia.xml");
            menu.Binder.PrefixLength = 5;
            menu.Binder.DefaultFilter = " (#PREFIX#activity=1) ";
            administrationDiv.Controls.Add(menu);
        }
    }
}
