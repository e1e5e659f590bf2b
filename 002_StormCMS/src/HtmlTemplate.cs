/*
 * Template that writes a fixed markup string unchanged into whatever container it is instantiated
 * in.
 */
using System.ServiceModel.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;

namespace StormCMS
{
    public class HtmlTemplate : ITemplate
    {
        private string html;
        public string Html { get => html; set => html = value; }

        public HtmlTemplate(string html)
        {
            this.html = html;
        }

        public void InstantiateIn(Control container)
        {
            // The string becomes literal output, so any markup in it is not turned into server
            // controls.
            container.Controls.Add(new LiteralControl(html));
        }
    }
}
