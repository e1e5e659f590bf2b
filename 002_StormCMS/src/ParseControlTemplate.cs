/*
 * Template that turns its source text into live server controls when instantiated. If that fails,
 * it shows an inline error message instead.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;
using StormCMS.Controls;

namespace StormCMS
{
    public class ParseControlTemplate : ITemplate
    {
        public string TemplateSource { get => templateSource; set => templateSource = value; }

        private string templateSource = "";

        public ParseControlTemplate(string templateSource)
        {
            this.templateSource = templateSource;
        }

        public void InstantiateIn(Control container)
        {
            try
            {
                // A new ModuleControl, with its virtual path set to the application root, is used
                // only to host ParseControl.
                ModuleControl mod = new ModuleControl();
                mod.AppRelativeVirtualPath = "~/";
                Control ctrl = mod.ParseControl(templateSource, true);
                container.Controls.Add(ctrl);
            }
            catch (Exception e)
            {
                // Any exception, including a parse error, is shown on the page next to the
                // template source instead of being passed up.
                container.Controls.Add(new LiteralControl("Chyba šablony '" + templateSource + "' : " + e.Message));
            }
        }
    }
}
