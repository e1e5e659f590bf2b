/*
 * Builds the DSystem page in OnInit by registering jQuery scripts, adding a ScriptManager to the
 * form and placing a DSystemControl in dSystemMainDiv. When a bundled file exists in
 * js/jquery/min, only that file is included. Its name is built from the JSVersion setting with an
 * "all-min" prefix, or "all" in debug mode. Otherwise jquery.js is registered first, then every
 * other .js file in js/jquery.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace StormCMS
{
    public class DSystem : ViewStatePage
    {
        protected HtmlGenericControl  dSystemMainDiv;
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            string jsDir = Server.MapPath("~/js/jquery/");
            string jsName = "all-min" + StormCMSSystem.Settings[CMSSettings.SettingsType.JSVersion] + ".js";

            if (StormCMSSystem.Debug)
            {
                jsName = "all" + StormCMSSystem.Settings[CMSSettings.SettingsType.JSVersion] + ".js";
            }


            if (System.IO.File.Exists(System.IO.Path.Combine(jsDir, "min/" + jsName)))
            {
                // Replace("//", "/") removes the doubled slash that appears when ApplicationPath
                // is the site root: "/" + "/js/jquery/..." gives "//js/jquery/...", which becomes
                // "/js/jquery/...".
                ClientScript.RegisterClientScriptInclude(jsName, (Request.ApplicationPath + "/js/jquery/min/" + jsName).Replace("//", "/"));

            }
            else
            {
                ClientScript.RegisterClientScriptInclude("jquery.js", (Request.ApplicationPath + "/js/jquery/jquery.js").Replace("//", "/"));

                if (System.IO.Directory.Exists(jsDir))
                {
                    foreach (System.IO.FileInfo fi in new System.IO.DirectoryInfo(jsDir).GetFiles("*.js"))
                    {
                        // jquery.js is skipped because it was registered first, and the lowercase
                        // comparison catches any casing of its name; each file name serves as its
                        // own registration key.
                        if (fi.Name.ToLower() != "jquery.js")
                            ClientScript.RegisterClientScriptInclude(fi.Name, (Request.ApplicationPath + "/js/jquery/" + fi.Name).Replace("//", "/"));
                    }
                }
            }
            this.Form.Controls.Add(new ScriptManager());


            dSystemMainDiv.Controls.Add(new StormCMS.Controls.DSystemControl());
        }
    }
}
