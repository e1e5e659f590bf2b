/*
 * Edits a reference field as an Anthem auto-suggest box: as text is typed, it looks up objects of
 * the referenced type whose configured field contains that text and lists them as suggestions.
 * Each suggestion shows the object in the reference's text format, optionally prefixed by its
 * chain of tree parents. The field definition and edited object come only from the two-argument
 * constructor; the parameterless one leaves them null, and both handlers read them.
 */
using System;
using DynamicObjects;
using Anthem;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace StormCMS.Controls
{
    public class AutoCompleteEditor : AutoSuggestBox
    {
            DFieldDefinition def;
            DObject editedObject;
            public AutoCompleteEditor()
                : base()
            {
                this.AutoCallBack = true;
                this.PopupTemplate = "<div>{1}</div>";
                this.PopupBlankTemplate = "<div class=\"not-fount\">{1}</div>";
                this.ItemNotFoundMessage = "Nenalezeno!";

                this.ItemDataBound += new ItemDataBoundHandler(tb_ItemDataBound);
                this.TextChanged += new AutoSuggestBox.TextChangedEventHandler(tb_TextChanged);
            }

            public AutoCompleteEditor(DFieldDefinition def, DObject editedObject)
                : this()
            {
                this.def = def;
                this.editedObject = editedObject;
            }

            protected override void OnInit(EventArgs e)
            {
                base.OnInit(e);
                Anthem.Manager.Register(this);
            }

            void tb_ItemDataBound(object source, AutoSuggestItemEventArgs e)
            {
                DObject item = (DObject)e.Item.DataItem;
                string text = item.ToString(def.Reference.ReferenceTextFormat);
                e.Item.TextBoxText = text;

                //document link, get tree corresponding to doc
                if (def.Params["LookupTree"] != "")
                {
                    item = item[def.Params["LookupTree"]].LinkObject;
                    while (item != null)
                    {
                        text = item.ToString(def.Reference.ReferenceTextFormat) + " / " + text;
                        item = item[def.Params["LookupTree"]].LinkObject;
                    }
                }

                System.Web.UI.WebControls.Label label = new System.Web.UI.WebControls.Label();
                label.Text = text;
                e.Item.Controls.Add(label);
            }

            void tb_TextChanged(object source, AutoSuggestEventArgs e)
            {

                // Key and display fields come from the field definition and are set on every text
                // change, before binding.
                this.DataKeyField = def.Reference.ReferencedFieldName;
                this.TextBoxDisplayField = def.Params["LookupAutoCompleteField"];

                AutoSuggestBox _autoCompleteBox = (AutoSuggestBox)source;

                // Substring match: typing "abc" looks for the field LIKE "%abc%" in the referenced
                // object's table.
                ISelect sel = editedObject.Binder[def.Reference.ReferencedObjectName]
                    .Where(def.Params["LookupAutoCompleteField"] + " LIKE {0}", "%" + e.CurrentText + "%");

                _autoCompleteBox.DataSource = sel.Objects;
                _autoCompleteBox.DataBind();
            }
    }
}
