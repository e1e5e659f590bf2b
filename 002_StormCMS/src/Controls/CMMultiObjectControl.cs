/*
 * Shows the records of one object set as a list of items, each with a checkbox, and on save writes
 * the checked state back to the database. When a target object name is set, each source record is
 * paired with at most one target row through a key field: checked items create or update that row
 * and unchecked ones delete it. Without a target, the records themselves are edited and unchecked
 * ones are deleted, and a number of blank rows let the user insert new records. createControl
 * fills the shared selection that Save walks, so it must run before Save. When a parent-key field
 * is set, items are nested under their parent item.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using DynamicObjects;

namespace StormCMS.Controls
{
public class CMMultiObjectControl : ModuleControl
{
    /// <summary>
    /// Source records, built in createControl and read by createItems and Save; createItems assigns
    /// its tree-level filter to a local instead of to this field.
    /// </summary>
    private ISelect sel;
    private string objectName = "";
    private string keyFieldName = "";
    private string targetObjectName = "";
    /// <summary>
    /// Extra Where condition added to every target-row lookup, both when rendering and when saving.
    /// </summary>
    private string targetDataFilter = "";
    /// <summary>
    /// Passed to InitValues on objects that Save creates.
    /// </summary>
    private string defaultValues = "";
    /// <summary>
    /// Name of the parent-reference field; when set, items are built level by level, starting with
    /// rows where this field IS NULL.
    /// </summary>
    private string treeParentKey = "";
    /// <summary>
    /// Number of blank insert rows rendered and read back in the mode without a target; 0 or less
    /// gives none.
    /// </summary>
    private int insertRowsCount = 10;

    public string TreeParentKey { get { return treeParentKey; } set { treeParentKey = value; } }
    public string ObjectName { get { return objectName; } set { objectName = value; } }
    public string KeyFieldName { get { return keyFieldName; } set { keyFieldName = value; } }
    public string TargetObjectName { get { return targetObjectName; } set { targetObjectName = value; } }
    public string TargetDataFilter { get { return targetDataFilter; } set { targetDataFilter = value; } }
    public string DefaultValues { get { return defaultValues; } set { defaultValues = value; } }
    public int InsertRowsCount { get { return insertRowsCount; } set { insertRowsCount = value; } }

    

    public CMMultiObjectControl() : base()
    {
       // Used by getTemplateContent together with ItemTemplate and itemTemplateFile for every item
       // control.
       defaultItemTemplate = "<div class=\"multiObjectControlItem\" >\n \n</div>";
    }

    protected override string getDefaultTemplate(DObject obj)
    {
        // The {Items} placeholder marks where the item controls go; createControl looks the
        // container up through listName.
        return "<div class=\"multiObjectControl\" runat=\"server\">\n"+
               "  {Items}\n"+
               " \n"+
               "  <div class=\"cleaner\"></div>\n"+
               "</div>";
    }


    /// <summary>
    /// Appends one item control per record at one tree level to items; treeId -1 means the root
    /// level. level is raised on entry, so createControl's call with 0 gives root items treeLevel 1
    /// and their children 2.
    /// </summary>
    private void createItems(int treeId, Control items, int level)
    {

        ISelect mysel = sel;

        String listName = "multiObjectItems";

        level++;

        // In tree mode only the children of treeId are listed, or the rows with no parent at the
        // root.
        if (!String.IsNullOrEmpty(treeParentKey))
        {
           if (treeId>-1)
              mysel = sel.Where(treeParentKey+"={0}", treeId);
           else
              mysel = sel.Where(treeParentKey + " IS NULL");
        }

        

        // Target mode: the template is bound to the target row, or to an unsaved new one, and the
        // checkbox shows whether that row exists.
        if (targetObjectName != "")
        {
           DObject obj = null; 

           for (int i = 0; i < mysel.Objects.Count; i++)
           {
               DObject dSel = mysel.Objects[i];
               bool checkedValue = false;

               ISelect select = Binder[targetObjectName];
               // With no explicit key field, the name is built from both prefixes, e.g. target
               // prefix "X_" and source prefix "Y_" give "X_Y_id".
               String keyField = String.IsNullOrEmpty(keyFieldName) ? (select.Definition.Prefix + dSel.Prefix + "id") : keyFieldName;
               select = select.Where(keyField + "={0}", new Object[] { dSel.PrimaryKey });
               if (targetDataFilter != "")
                   select = select.Where(targetDataFilter);
               // An existing target row is shown checked; only the first match is used.
               if (select.Objects.Count > 0)
               {
                   obj = select.Objects[0];
                   checkedValue = true;
               }
               else 
               {
                   // Outside a caller's transaction, NewObject runs in a transaction that is
                   // rolled back at once; the object only feeds the template and is not saved
                   // here.
                   if (!Binder.IsInTransaction)
                   {
                       Object transaction = Binder.BeginTransaction();

                       obj = Binder.NewObject(targetObjectName);

                       Binder.RollBackTransaction(transaction);
                   }
                   else
                       obj = Binder.NewObject(targetObjectName);

                   
                       // Links the placeholder to its source record so the template can show the
                       // relation.
                       obj[keyField].Value = dSel.PrimaryKey;

                   if (obj.Definition.FindField("ModuleKey") != null)
                       obj["ModuleKey"].Value = moduleKey;
               }

               // The editor prefix Edit_{id}_ names this item's editor controls; Save reads them
               // back through UpdateObject with the same prefix.
               editorPrefix = dSel.ToString("Edit_{id}_");

               // The checkbox id itemCheck_{id} is the name Save searches for to decide what to
               // keep.
               Control c = createTemplateControl(getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref listName, new string[] { "itemCheck", "itemDefined", "treeLevel" }, 
                           new object[] { dSel.ToString("<asp:CheckBox id='itemCheck_{id}' Checked='"+checkedValue+"' runat='server' />") , checkedValue, level });
               if (c != null)
                   items.Controls.Add(c);

               // Children are added inside their parent's item control, so the control tree
               // follows the data tree.
               if (!String.IsNullOrEmpty(treeParentKey))
                    createItems((int)dSel.PrimaryKey, c, level);
           }
        }
        else
        {
            // Mode without a target: every existing record is shown checked and bound to itself.
            DObject obj = null;
            
            for (int i = 0; i < mysel.Objects.Count; i++)
            {
                obj = mysel.Objects[i];


                editorPrefix = obj.ToString("Edit_{id}_");

                Control c = createTemplateControl(getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref listName, new string[] { "itemCheck", "itemDefined", "treeLevel" }, 
                            new object[] { obj.ToString("<asp:CheckBox id='itemCheck_{id}' Checked='true' runat='server' />") , true, level });
                if (c != null)
                    items.Controls.Add(c);
            }

            // The template object for the blank rows comes from a rolled-back transaction; if
            // NewObject throws, obj keeps the last listed record, or null when there were none.
            if (insertRowsCount>0)
            {
                Object transaction = Binder.BeginTransaction();

                try 
                {
                   obj = Binder.NewObject(objectName);
                }
                catch {}

                Binder.RollBackTransaction(transaction);

            }

           // Blank rows use the prefix Edit_new{row}_ and the checkbox itemCheck_new{row}, the
           // names Save reads for inserts; they get no treeLevel.
           for (int row = 0; row < insertRowsCount; row++ )
           {
               editorPrefix = "Edit_new" + row + "_";
               
               Control c = createTemplateControl(getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref listName, new string[] { "itemCheck", "itemDefined" }, 
                           new object[] { "<asp:CheckBox id='itemCheck_new" + row + "' Checked='false' runat='server' />", false });
               if (c != null)
                   items.Controls.Add(c);
           }
        }
    }


    /// <summary>
    /// Loads the source selection, renders the main template with the record count, then builds the
    /// items into the list container.
    /// </summary>
    protected override void createControl()
    {   
        sel = Binder[ objectName ];
        sel = getSelect(sel, "");

        String listName = "multiObjectItems";

        // Count is the size of the whole selection, before any tree-level filter.
        Control c = createMainTemplateControl(null, ref listName,
                                             new string[] { "Count"},
                                             new object[] { sel.Objects.Count});

        this.Controls.Add(c);

        // If the template has no list container, no items are built.
        Control listControl = StormCMSSystem.FindControlFullRecursive(c, listName);

        if (listControl != null)
            createItems(-1, listControl, 0);
    }
    
    /// <summary>
    /// Reads the checked state from a server CheckBox, an HtmlInputCheckBox, or any other
    /// HtmlInputControl whose Value is "1" or "true" in any case; anything else counts as
    /// unchecked. HtmlInputCheckBox derives from HtmlInputControl, so it must be tested first to
    /// use Checked instead of Value.
    /// </summary>
    private bool getCheckValue(Control c)
    {
        if (c is CheckBox)
           return ((CheckBox)c).Checked;
        if (c is System.Web.UI.HtmlControls.HtmlInputCheckBox)
           return ((System.Web.UI.HtmlControls.HtmlInputCheckBox)c).Checked;
        if (c is System.Web.UI.HtmlControls.HtmlInputControl)
           return ((System.Web.UI.HtmlControls.HtmlInputControl)c).Value == "1" || ((System.Web.UI.HtmlControls.HtmlInputControl)c).Value.ToLower() == "true" ;
        return false;
    }

    /// <summary>
    /// Stops at the first failure, putting the reason in message and returning false; saves and
    /// deletes done before that stay in effect.
    /// </summary>
    public override bool Save(ref String message)
    {
        if (targetObjectName != "")
        {
            // Walks the whole selection; records that had no checkbox rendered are skipped below.
            foreach (DObject obj in sel.Objects)
            {
                DObject tObj = null;

                ISelect select = Binder[targetObjectName] ;
                String keyField = String.IsNullOrEmpty(keyFieldName) ? (select.Definition.Prefix + obj.Prefix + "id") : keyFieldName;
                select = select.Where(keyField+"={0}", new Object[] { obj.PrimaryKey });
                if (targetDataFilter != "")
                   select = select.Where(targetDataFilter);
                if (select.Objects.Count > 0)
                   tObj = select.Objects[0];
                
                Control cCheck = StormCMSSystem.FindControlRecursive(this, obj.ToString("itemCheck_{id}"));
                if (cCheck != null)
                {
                   bool save = getCheckValue(cCheck);

                   // An unchecked item with an existing target row deletes that row.
                   if (tObj != null && !save)
                       tObj.Delete();

                   if (save)
                   {
                       // A new target row is linked to its source record; defaults run before
                       // UpdateObject, so the posted editor values are applied after them.
                       if (tObj == null)
                       {
                           tObj = Binder.NewObject(targetObjectName);

                           tObj[keyField].Value = obj.PrimaryKey;

                           if (!String.IsNullOrEmpty(defaultValues))
                               tObj.InitValues(defaultValues);
                       }

                       // Reads this item's editors under the prefix that createItems set while
                       // rendering.
                       if (!DObjectDetail.UpdateObject(this, tObj, ref message, obj.ToString("Edit_{id}_")))
                           return false;


                       try
                       {
                           tObj.Save();
                       }
                       catch (Exception e)
                       {
                           message = e.Message;
                           return false;
                       }
                   }
                }
            }
        }
        else
        {
            foreach (DObject obj in sel.Objects)
            {
                Control cCheck = StormCMSSystem.FindControlRecursive(this, obj.ToString("itemCheck_{id}"));
                if (cCheck != null)
                {
                    bool save = getCheckValue(cCheck);

                    // A checked record is updated and saved, and continue skips the delete; an
                    // unchecked one falls through to Delete.
                    if (save)
                    {
                        if (!DObjectDetail.UpdateObject(this, obj, ref message, obj.ToString("Edit_{id}_")))
                            return false;

    			        try
  		                {     
                           obj.Save();
                           continue;
               	        }
                        catch (Exception e)
                        {
            	            message = e.Message;
                            return false;
                        }
                    }

                    obj.Delete();
                }
            }

            // Only checked blank rows become new records; unchecked ones are ignored.
            for (int i=0; i<insertRowsCount; i++)
            {
                Control cCheck = StormCMSSystem.FindControlRecursive(this, "itemCheck_new" + i);
                if (cCheck != null)
                {
                    bool save = getCheckValue(cCheck);

                    if (save)
                    {
                        DObject obj = Binder.NewObject(objectName);

                        if (!String.IsNullOrEmpty(defaultValues))
                            obj.InitValues(defaultValues);

                        if (!DObjectDetail.UpdateObject(this, obj, ref message, "Edit_new" + i + "_"))
                            return false;

                        try
                        {
                            obj.Save();
                        }
                        catch (Exception e)
                        {
                            message = e.Message;
                            return false;
                        }
                    }
                }
            }
        }
                    
        return true;
    }
}

}
