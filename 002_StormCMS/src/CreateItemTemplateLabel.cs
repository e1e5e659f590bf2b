using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace StormCMS
{
    /// <summary>
    /// Adds one label per instantiation. Its text is always the fixed column text given here, set
    /// each time data binding runs, and never read from the data item.
    /// </summary>
    public class CreateItemTemplateLabel : ITemplate
    {
        string strColumnText;
        string strLabelName;

        public CreateItemTemplateLabel(string ColText, string LabelName)
        {
            strColumnText = ColText;
            strLabelName = LabelName;
        }
        public void InstantiateIn(System.Web.UI.Control objContainer)
        {
            Label lbl = new Label();
            lbl.ID = strLabelName;
            //Attach the event that fills the label when data binding happens
            lbl.DataBinding += new System.EventHandler(lbl_DataBinding);
            objContainer.Controls.Add(lbl);
        }
        //This is the event, which will be raised when the binding happens
        private void lbl_DataBinding(object sender, EventArgs e)
        {
            Label lbl;
            lbl = ((Label)sender);
            {
                lbl.ID = strLabelName;
            }

            //assign the column text to the label's text property
            lbl.Text = strColumnText;
        }

    }
}
