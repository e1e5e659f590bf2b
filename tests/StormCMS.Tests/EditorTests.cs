/*
 * Builds a one-table DataSet of items whose AB01_AB01_id points at a parent item and binds it with
 * DatasetBinder. It then sets the parent field up for autocomplete on the title with a tree, and
 * plays the editor's typing callback to check the suggestions and the rendered path.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Web.UI;
using DynamicObjects;
using StormCMS.Controls;
using Xunit;

namespace StormCMS.Tests
{
    /// <summary>The reference editor with LookupType=ajaxautocomplete.</summary>
    public class EditorTests
    {
        [Fact]
        public void AutoCompleteEditor_SuggestsMatchingRecordsWhileTyping()
        {
            DataSet ds = new DataSet("Test");
            DataTable t = ds.Tables.Add("AB01_Item");
            t.Columns.Add("AB01_id", typeof(int));
            t.Columns.Add("AB01_activity", typeof(int));
            t.Columns.Add("AB01_Title", typeof(string));
            t.Columns.Add("AB01_AB01_id", typeof(int));
            t.Rows.Add(1, 1, "Fruit", null);
            t.Rows.Add(2, 1, "Banana", 1);
            t.Rows.Add(3, 1, "Ananas", 1);
            t.Rows.Add(4, 1, "Cherry", 1);
            // The relation makes AB01_AB01_id a reference from the table to itself: Fruit is the
            // root and the other three rows are its children.
            ds.Relations.Add("Parent", t.Columns["AB01_id"], t.Columns["AB01_AB01_id"]);
            DatasetBinder binder = new DatasetBinder(ds);
            binder.PrefixLength = 5;
            DObject item = binder.GetObject("AB01_Item", 2);
            DFieldDefinition field = item.Definition.FindField("AB01_AB01_id");
            field.Reference.ReferenceTextFormat = "{Title}";
            field.Params = new ParamList("LookupAutoCompleteField=AB01_Title;LookupTree=AB01_AB01_id", true);

            // The browser's callback while typing "an": the box raises TextChanged.
            AutoCompleteEditor editor = new AutoCompleteEditor(field, item);
            editor.Text = "an";
            ((IPostBackEventHandler)editor).RaisePostBackEvent("");

            // "an" occurs in Banana and Ananas but not in Cherry or Fruit, and the two are
            // expected in the rows' order.
            Assert.Equal(new[] { "Banana", "Ananas" }, ((DObjectList)editor.DataSource).Select(o => o["Title"].AsString).ToArray());
            StringWriter html = new StringWriter();
            editor.RenderControl(new HtmlTextWriter(html));
            Assert.Contains("Fruit / Ananas", html.ToString()); // the item's path up its tree
            Assert.DoesNotContain("Cherry", html.ToString());
        }
    }
}
