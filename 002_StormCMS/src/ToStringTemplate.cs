/*
 * Template that writes the current data item into a literal as text when data binding happens,
 * using a format string when one is set. InstantiateIn only adds the literal and hooks its
 * DataBinding event. The text is set later by the handler, which reads the item from the literal's
 * naming container.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DynamicObjects;
using System.Reflection;

namespace StormCMS
{
    public class ToStringTemplate : ITemplate
    {

        private string formatString;
        public string FormatString { get => formatString; set => formatString = value; }

        public ToStringTemplate(string formatString)
        {
            this.formatString = formatString;
        }

        public void InstantiateIn(Control container)
        {
            Literal l = new Literal();
            l.DataBinding += new System.EventHandler(l_DataBinding);
            container.Controls.Add(l);
        }

        private void l_DataBinding(object sender, EventArgs e)
        {
            Literal l = (Literal)(sender);
            // Only items reached through a data-item container are written; otherwise, or when the
            // item is null, the literal stays empty.
            if (l.NamingContainer != null && l.NamingContainer is IDataItemContainer)
            {
                IDataItemContainer container = (IDataItemContainer)l.NamingContainer;
                if (container.DataItem != null)
                {
                    if (container.DataItem is DObject)
                    {
                        // DObject items are passed the format string even when it is empty.
                        l.Text = ((DObject)container.DataItem).ToString(this.formatString);
                    }
                    else
                    {
                        // An empty format string means plain ToString, with no reflection.
                        if (formatString == "")
                            l.Text = container.DataItem.ToString();
                        else
                        {
                            Type type = container.DataItem.GetType();
                            // Otherwise a public ToString(string) overload is looked up, such as
                            // DateTime's with "d". A type without one gets an inline message
                            // naming the type.
                            var method = type.GetMethod("ToString", new[] { typeof(string) });
                            if (method != null)
                            {
                                l.Text = method.Invoke(container.DataItem, new object[] { formatString }).ToString();
                            }
                            else
                                l.Text = "Nemohu formátovat '" + formatString + "' - objektem: " + type.Name;
                        }
                    }
                }
            }
        }
    }
}
