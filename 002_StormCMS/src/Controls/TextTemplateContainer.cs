/*
 * A div that serves as a naming container for template content and exposes its inner HTML as a
 * read-only Content property.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace StormCMS.Controls
{
    public class TextTemplateContainer : HtmlGenericControl, INamingContainer
    {
        public TextTemplateContainer()
            : base("div")
        {
        }

        public string Content
        {
            get { return this.InnerHtml; }
        }
    }
}
