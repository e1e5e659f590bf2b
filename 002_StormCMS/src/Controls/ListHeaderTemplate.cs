/*
 * Builds the header of a DObjectListControl table by opening the table and thead and adding, per
 * field, a sort link, a filter box with its search link, and a button that shows or hides the
 * filter. Sort and filter links post Sort$ or Filter$ plus the field name back to the list, and
 * the current sort in userSort marks the active column. The table is left open for the item and
 * footer templates.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;using DynamicObjects;

namespace StormCMS.Controls
{
    public class ListHeaderTemplate : ListTemplateBase, ITemplate
    {
        public ListHeaderTemplate(DObjectListControl list) : base(list) { }
        
        public void InstantiateIn(Control container)
        {
            container.Controls.Add(new LiteralControl("<table cellspacing=0 cellpadding=0><thead>"));

            HtmlTableRow row = new HtmlTableRow();
            container.Controls.Add(row);

            HtmlTableCell cell;
            // An empty header cell is added first when AllowDetail is set, so it sits over the
            // detail column.
            if (list.AllowDetail)
            {
                cell = new HtmlTableCell("TH");
                row.Cells.Add(cell);
                cell.Attributes["class"] = "headerEdit";
            }

            foreach (DFieldDefinition fld in list.GetFilds())
            {
                cell = new HtmlTableCell("TH");
                row.Cells.Add(cell);

                //tlačítko na sorteni
                HtmlAnchor button = new HtmlAnchor();
                button.Title = "Řazení";
                button.HRef = list.Page.ClientScript.GetPostBackClientHyperlink(list, "Sort$" + fld.Name);

                HtmlGenericControl div = new HtmlGenericControl("div");
                div.Attributes["class"] = "headerField";
                div.InnerHtml = fld.DisplayName;
                // userSort holds + or - before the field name for ascending or descending; +Name
                // gives sortAsc on the Name column.
                if (list.userSort == "+" + fld.Name) div.Attributes["class"] = "headerField sortAsc";
                if (list.userSort == "-" + fld.Name) div.Attributes["class"] = "headerField sortDesc";
                button.Controls.Add(div);
                cell.Controls.Add(button);

                //filter
                div = new HtmlGenericControl("div");
                div.Attributes["class"] = "filterField";
                // The ID is set and the div attached before ClientID is read, so the toggle script
                // gets the ID the browser will see.
                div.ID = "filterField$" + fld.Name;
                cell.Controls.Add(div);

                string filterDivClientId = div.ClientID; //kvůli tomu prvku budu potřebovat volat tu metodu
            
                HtmlInputText filterTextBox = new HtmlInputText();
                filterTextBox.ID = "filter$" + fld.Name;
                div.Controls.Add(filterTextBox);

                // The posted text is read back by the box's ID, so the filter value survives the
                // postback.
                if (list.Page.Request.Form[filterTextBox.ID] != null) filterTextBox.Value = list.Page.Request.Form[filterTextBox.ID];


                // Pressing Enter in the box posts the same Filter$ event as the search link.
                filterTextBox.Attributes["onkeydown"] = "if (event.keyCode == 13) " + list.Page.ClientScript.GetPostBackEventReference(list, "Filter$" + fld.Name) + ";";

                button = new HtmlAnchor();
                button.Title = "Hledání";
                button.HRef = list.Page.ClientScript.GetPostBackClientHyperlink(list, "Filter$" + fld.Name);
                div.Controls.Add(button);

                div = new HtmlGenericControl("div");
                div.Attributes["class"] = "filterButton";
                button.Controls.Add(div);
                
                //filter aktivuj deaktivuj
                div = new HtmlGenericControl("div");
                div.Attributes["class"] = "filterButton";
                cell.Controls.Add(div);

                // Clicking toggles the filter div's visibility using the client ID captured above.
                div.Attributes["OnClick"] = "obj=document.getElementById('" + filterDivClientId + "'); if (obj.style.visibility=='visible') { obj.style.visibility='hidden'; } else { obj.style.visibility='visible'; }";
                
                
                cell.Controls.Add(new LiteralControl("<div class=\"cleaner\">&nbsp;</div>"));

            }

            container.Controls.Add(new LiteralControl("</thead>"));


        }
    }
}
