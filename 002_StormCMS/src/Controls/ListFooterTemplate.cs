/*
 * Builds the footer of a DObjectListControl table: a summary row with one cell per header column,
 * then the closing table tag and a pager. Cells hold Literals whose Text is empty for the detail
 * column or carries a field name until data binding. At binding, l_DataBinding replaces that text
 * with the object count or a numeric sum. The pager posts Page$n back to the list, and an optional
 * drop-down changes the page size through the list's own handler.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DynamicObjects;

namespace StormCMS.Controls
{

    public class ListFooterTemplate : ListTemplateBase, ITemplate
    {
        public ListFooterTemplate(DObjectListControl list) : base(list) { }
        
        public void InstantiateIn(Control container)
        {
            HtmlTableRow row = new HtmlTableRow();
            container.Controls.Add(row);

            //zde je sumarizace pod jednotlivýma sloupcema
            HtmlTableCell cell;
            Literal literal;

            // The detail column is added first, and only when AllowDetail is set, matching the
            // header's headerEdit column so the cells line up.
            if (list.AllowDetail)
            {
                cell = new HtmlTableCell();
                row.Cells.Add(cell);
                cell.Attributes["class"] = "listFooter";
                
                literal = new Literal();
                literal.DataBinding += new EventHandler(l_DataBinding);
                cell.Controls.Add(literal);
            }

            foreach (DFieldDefinition fld in list.GetFilds())
            {
                cell = new HtmlTableCell();
                row.Cells.Add(cell);
                cell.Attributes["class"] = "listFooter";

                literal = new Literal();
                literal.Text = fld.Name;
                literal.DataBinding += new EventHandler(l_DataBinding); 
                cell.Controls.Add(literal);
            }
            
            // Closes the table opened by the header template.
            container.Controls.Add(new LiteralControl("</table>"));

            container.Controls.Add(new LiteralControl("<div class=\"listPages\">"));
            // currentPage is zero-based; on the first page the back arrow is plain text, otherwise
            // it posts Page$ with the previous index.
            if (list.currentPage == 0)
            {
                container.Controls.Add(new LiteralControl("<span>&lt;&lt;</span>"));
            }
            else
            {
                container.Controls.Add(new LiteralControl("<a href=\"" + list.Page.ClientScript.GetPostBackClientHyperlink(list, "Page$" + (this.list.currentPage - 1).ToString()) + "\">&lt;&lt;</a>"));
            }
            
            container.Controls.Add(new LiteralControl("<span>Strana " + (list.currentPage + 1) + " z " + list.pageCount + "</span>"));
            
            // On the last page, where currentPage equals pageCount - 1, the forward arrow is plain
            // text.
            if (list.currentPage == list.pageCount - 1)
            {
                container.Controls.Add(new LiteralControl("<span>&gt;&gt;</span>"));
            }
            else
            {
                container.Controls.Add(new LiteralControl("<a href=\"" + list.Page.ClientScript.GetPostBackClientHyperlink(list, "Page$" + (this.list.currentPage + 1).ToString()) + "\">&gt;&gt;</a>"));
            }
            
            
            //comlobox s počtem zobrazených položek
            if (list.AllowPageSize)
            {
                DropDownList pageSize = new DropDownList();
                pageSize.AutoPostBack = true;
                pageSize.Items.Add("10");
                pageSize.Items.Add("20");
                pageSize.Items.Add("50");
                pageSize.Items.Add("100");
                // The list's PageSize is selected only if it is one of the four choices; 12
                // matches none, so the first item, 10, stays selected.
                if (pageSize.Items.FindByText(list.PageSize.ToString()) != null)
                {
                    pageSize.SelectedValue = list.PageSize.ToString();
                }

                container.Controls.Add(pageSize);
                pageSize.SelectedIndexChanged += new EventHandler (list.pageSize_SelectedIndexChanged);
            }
            container.Controls.Add(new LiteralControl("</div>"));

        }
        private void l_DataBinding(object sender, EventArgs e)
        {
            Literal l = (Literal)sender;
            RepeaterItem ri = (RepeaterItem)l.NamingContainer;

            // An empty Text marks the detail column, which shows how many objects the list holds.
            if (l.Text == "")
            {
                 l.Text = list.Objects.Count.ToString();
                return;
            }
            DFieldDefinition field = list.definition.Fields[l.Text];
            FieldEditorType type = field.EditorType;
            // Integer and double fields show the sum of that field over the list's objects; if
            // summing throws, the cell keeps the field name. Other fields get a non-breaking
            // space.
            if (type == FieldEditorType.Integer || type == FieldEditorType.Double)
            {
                try
                {
                    l.Text = "Součet: &nbsp;" + list.Objects.Sum(field.Name).ToString("### ### ##0.##");
                }
                catch { }
               
            }
            else
            {
                l.Text = "&nbsp;";
            }
        }
    }
}
