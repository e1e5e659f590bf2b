using System;

using StormCMS.Controls;
using DynamicObjects;
using EvnoTia;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using GlobalLib;

namespace StormCMS.Controls
{
    /// <summary>
    /// Represents a UserFieldsControl
    /// </summary>
    public class UserFieldsControl : CMMultiObjectControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserFieldsControl"/> class.
        /// </summary>
        public UserFieldsControl()
        {
            defaultItemTemplate = @"<div class=""userFieldsControlItem"" >
 
</div>";
        }

        /// <summary>
        /// Creates the editor.
        /// </summary>
        /// <param name="editorPrefix">The editor prefix.</param>
        /// <param name="def">The def.</param>
        /// <param name="o">The o.</param>
        /// <param name="pars">The pars.</param>
        /// <returns></returns>
        protected override Control createEditor(string editorPrefix, DFieldDefinition def, DObject o, ParamList pars)
        {
            // Only the value field gets a type-dependent editor; every other field uses the base
            // editor.
            if (def.Name == "WM31_ValueText")
            {
                // Without a chosen field there is no type to pick an editor from, so the user is
                // asked to choose a field and save first.
                if (o["WM30_id"].IsNullOrDBNull)
                {
                    return new LiteralControl("Zvolte pole a uložte");

                }
                else switch (o["WM30_id"].LinkObject["Type"].AsInt32N)
                    {
                        case 1:
                            return new TextBox() { Text = o[def.Name].AsStringN };
                        case (int)FieldType.ListFromText:
                            return new HtmlTextArea() { Value = o[def.Name].AsStringN };
                        case 2:
                            // Only the stored string "1" counts as checked.
                            return new HtmlInputCheckBox() { Checked = o[def.Name].AsStringN == "1" };
                        case 3:
                        case 4:
                            return base.createEditor(editorPrefix, def, o, pars);
                        default:
                            return new LiteralControl("");
                    }
            }
            return base.createEditor(editorPrefix, def, o, pars);
        }

        /// <summary>
        /// Gets the default template.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        protected override string getDefaultTemplate(DynamicObjects.DObject obj)
        {
            // {Items} is where the rendered item templates are inserted.
            return
            @"<div class=""userFieldsControl"" runat=""server"">
  {Items}
 
  <div class=""cleaner""></div>
</div>";
        }


        #region Events
        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Init"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
        #endregion
    }
}
