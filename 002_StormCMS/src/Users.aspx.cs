/*
 * Admin page for users that demands full trust and adds nothing to AdminPage's load handling.
 */
using System;
using DynamicObjects;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvnoTia;
using System.Security.Permissions;

namespace StormCMS
{
    [PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public class Users : AdminPage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
    }
}
