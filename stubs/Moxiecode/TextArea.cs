// Stand-in for the TinyMCE .NET control (Moxiecode.TinyMCE), written from what StormCMS's
// Controls/DObjectDetail.cs uses: a textarea whose Value round-trips through a postback. The TinyMCE
// settings put in Attributes are not HTML attributes but the editor's configuration: the page includes
// tiny_mce.js from InstallPath, and when that script is there, tinyMCE.init gets the settings for
// this textarea; without it the field stays a plain textarea.
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Moxiecode.TinyMCE.Web
{
    public class TextArea : WebControl, IPostBackDataHandler
    {
        public string InstallPath
        {
            get { return (string)ViewState["InstallPath"] ?? ""; }
            set { ViewState["InstallPath"] = value; }
        }

        public string Value
        {
            get { return (string)ViewState["Value"] ?? ""; }
            set { ViewState["Value"] = value; }
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.RegisterClientScriptInclude(typeof(TextArea), "tiny_mce", InstallPath.TrimEnd('/') + "/tiny_mce.js");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            if (!string.IsNullOrEmpty(CssClass))
                writer.AddAttribute(HtmlTextWriterAttribute.Class, CssClass);
            if (!IsEnabled)
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            writer.RenderBeginTag(HtmlTextWriterTag.Textarea);
            writer.WriteLine(); // the browser drops a line break right after <textarea>, so a leading one in Value survives
            HttpUtility.HtmlEncode(Value, writer);
            writer.RenderEndTag();

            StringBuilder settings = new StringBuilder("mode:\"exact\",elements:" + HttpUtility.JavaScriptStringEncode(ClientID, true));
            if (!IsEnabled)
                settings.Append(",readonly:true");
            foreach (string key in Attributes.Keys)
            {
                string value = Attributes[key];
                settings.Append(",").Append(HttpUtility.JavaScriptStringEncode(key, true)).Append(":")
                    .Append(value == "true" || value == "false" ? value : HttpUtility.JavaScriptStringEncode(value, true));
            }
            writer.Write("<script type=\"text/javascript\">if (window.tinyMCE) tinyMCE.init({" + settings + "});</script>");
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string posted = postCollection[postDataKey];
            if (posted == null || posted == Value)
                return false;
            Value = posted;
            return true;
        }

        // The project handles no change event of the editor.
        public void RaisePostDataChangedEvent() { }
    }
}
