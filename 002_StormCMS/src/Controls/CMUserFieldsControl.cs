/*
 * Renders an editor for each user-defined field (WM30 row) of one product and writes the entered
 * values back as WM31 rows. createControl works out the tree id and asks GetTreeGroups for the
 * field-group ids linked to that tree, its inheriting ancestors and the product. It counts the
 * fields that qualify, builds the main template and fills its items container with one control per
 * field from createField. createField and Save both call getFieldData, so the definedOnly and
 * createFieldData flags govern display and saving alike. An "onSave" postback runs Save, which
 * walks the userFields set that createControl filled earlier in the same request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DynamicObjects;
using System.Web;
using GlobalLib;
using System.Runtime.InteropServices;
using System.Web.Configuration;

namespace StormCMS.Controls
{
    ///<summary> A container that holds modules</summary>
    public class CMUserFieldsControl : ModuleControl, IPostBackEventHandler
    {
        #region --- Atribuces

        /// <summary>
        /// -1 means no product: GetTreeGroups then skips product-linked groups, while getFieldData
        /// still filters WM31 rows by this value.
        /// </summary>
        private int productId = -1;
        public int ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        /// <summary>
        /// While this stays -1, createControl takes the tree id from the request parameter named by
        /// TreeRequestName, if that name and its value are both non-empty.
        /// </summary>
        private int treeId = -1;
        public int TreeId
        {
            get { return treeId; }
            set { treeId = value; }
        }

        private string treeRequestName = "";
        public string TreeRequestName
        {
            get { return treeRequestName; }
            set { treeRequestName = value; }
        }

        /// <summary>
        /// Controls what getFieldData returns when a field has no stored WM31 row: true gives a new
        /// unsaved object linked to field and product, false gives a null object appended to the
        /// selection.
        /// </summary>
        private bool createFieldData = true;
        public bool CreateFieldData
        {
            get { return createFieldData; }
            set { createFieldData = value; }
        }

        private bool autoLabel = true;
        public bool AutoLabel
        {
            get { return autoLabel; }
            set { autoLabel = value; }
        }

        protected string blankFieldText = "";
        public string BlankFieldText
        {
            get { return blankFieldText; }
            set { blankFieldText = value; }
        }

        /// <summary>
        /// When true, fields without a stored WM31 row get no editor, are left out of the count and
        /// are skipped by Save.
        /// </summary>
        private bool definedOnly;
        public bool DefinedOnly
        {
            get { return definedOnly; }
            set { definedOnly = value; }
        }

        /// <summary>
        /// When true, the group check is skipped and every field in userFields is shown, whatever
        /// groups the tree and product carry.
        /// </summary>
        private bool allTrees;
        public bool AllTrees
        {
            get { return allTrees; }
            set { allTrees = value; }
        }

        #endregion

        /// <summary>The user fields (WM30) shown, read in createControl and saved by Save.</summary>
        private ISelect userFields;

        public CMUserFieldsControl()
            : base()
        {
            // The {Edit_Value} placeholder is rewritten by createField into an Edit_ValueText
            // editor tag that carries the field's type settings.
            defaultItemTemplate = @"##!NVelocity
	<div class=""userfields-item"">
		{Edit_Value}	</div>";
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return @"<div class=""userfields-items"">
	<div class=""userfields-head""></div>
	<div class=""cleaner""></div>
	
	{Items}
	<div class=""cleaner""></div>
</div>";
        }

        /// <summary>
        /// Looks up the WM31 row for this field and ProductId and returns the first match if there
        /// is one. With no match: definedOnly gives null, createFieldData false gives a null
        /// object, otherwise a new WM31 object is built. Example: no row, definedOnly false,
        /// createFieldData true → a new object with WM30_id and WM05_id already set.
        /// </summary>
        protected DObject getFieldData(DObject field)
        {
            ISelect sel = Binder["WM31_FieldData"].Where("WM31_WM30_id={0} AND WM31_WM05_id={1}",
                field.PrimaryKey, ProductId);

            if (sel.Objects.Count == 0)
            {
                if (definedOnly) return null;

                if (!createFieldData)
                {
                    // The null object is added to the selection and returned by index, so the
                    // caller gets a row to bind without any new WM31 object being created.
                    sel.Objects.AddNullObject(sel.Definition, sel.Binder);
                    return sel.Objects[0];
                }
            }

            DObject fieldData;
            if (sel.Objects.Count == 0)
            {
                // Not saved here. Save decides whether a new row is worth storing.
                fieldData = Binder.NewObject("WM31_FieldData");
                fieldData["WM30_id"].Value = field.PrimaryKey;
                fieldData["WM05_id"].Value = ProductId;
            }
            else
            {
                fieldData = sel.Objects[0];
            }

            return fieldData;
        }
        
        protected virtual Control createField(DObject field, Dictionary<int, int> groups) { return createField(field, groups, field["Type"].AsInt32N); }
        /// <summary>
        /// Turns the field's Values text into "key=label#" entries. Line breaks become '#'. If the
        /// first entry has no '=', each non-empty line gets a power-of-two key. Example:
        /// "Red\nGreen\nBlue" → "1=Red#2=Green#4=Blue#". Text that already starts with "key=" pairs
        /// is returned with only the line breaks replaced.
        /// </summary>
        public static string GetMultiCheckValues(DObject field)
        {
            string values = field["Values"].AsStringN.Replace("\r\n", "#").Replace("\n", "#");
            if(values.Split('#').Length != 0 && !values.Split('#')[0].Contains("="))
            {
                long current = 1;
                StringBuilder sb = new StringBuilder();
                foreach(string value in values.Split(new string[]{"#"}, StringSplitOptions.RemoveEmptyEntries))
                {
                    sb.AppendFormat("{0}={1}#", current, value);
                    // Doubling gives every option its own bit: 1, 2, 4, 8 and so on.
                    current *= 2;
                }
                values = sb.ToString();
            }
            return values;
        }

        /// <summary>
        /// Returns null, and so no editor, when getFieldData gives null or when the field's group
        /// (WM29_id) is not in groups and allTrees is false. Otherwise it binds the item template
        /// to the field's WM31 row and passes the WM30 row to the template as "field".
        /// </summary>
        protected virtual Control createField(DObject field, Dictionary<int, int> groups, int typ)
        {
            DObject fieldData = getFieldData(field);
            if (fieldData == null) return null;

            if (!allTrees && !groups.ContainsKey(field["WM29_id"].AsInt32N)) return null;

            // editorPrefix must be set before createTemplateControl so each field's editors get
            // distinct IDs. Save passes the same "Edit_{id}_" prefix to UpdateObject to read them
            // back.
            editorPrefix = field.ToString("Edit_{id}_");
            string itemTemplate = getTemplateContent(ItemTemplate, defaultItemTemplate, itemTemplateFile);

            // Generate combobox tag according to field type
            string addTag = "";
            // Any type code not listed here leaves addTag empty, so only the label, if any,
            // reaches the editor tag.
            switch (typ)
            {
                case 1:          // Text
                    addTag = "EditorType=Text;";
                    break;
                case 2:          // CheckBox
                    addTag = "EditorType=CheckBox;";
                    break;
                case 3:          // Select - List of values
                case (int)FieldType.ListFromText:          // Select - Names
                    // Line breaks become '#' separators. A non-empty blankFieldText is put in
                    // front as the first option, so with "all" and "A\nB" the editor gets
                    // "all#A#B".
                    string values = field["Values"].AsStringN.Replace("\r\n", "#").Replace("\n", "#");                    
                    if(!String.IsNullOrEmpty(blankFieldText)) values = blankFieldText + "#" + values;
                    addTag = string.Format("EditorType=ComboBox;Values={0};", values);
                    break;
                case 4:
                    values = GetMultiCheckValues(field);
                    addTag = string.Format("EditorType=ComboBoxWithValues;MultiCheck=1;Values={0};", values);
                    break;
                case 6:
                case 7:
                    addTag = "EditorType=Text;CSSClass=req-num;";
                    break;
            }

            // The label comes last in the tag, after the type-specific settings.
            if (autoLabel) addTag += "EditorLabel=" + field["Title"].AsStringN;
            // Custom templates that lack {Edit_Value} are used unchanged, so they get no generated
            // editor settings.
            if (itemTemplate.Contains("{Edit_Value}")) itemTemplate = itemTemplate.Replace("{Edit_Value}", "{Edit_ValueText:" + addTag + "}");

            string itemsId = "";
            return createTemplateControl(itemTemplate, fieldData, ref itemsId,
                new string[] { "field" },
                new object[] { field });
        }

        protected override void createControl()
        {
            userFields = Binder["WM30_UserField"];
            userFields = getSelect(userFields, "WM30_Name");

            // Convert.ToInt32 throws on a non-numeric request value, so createControl stops before
            // anything is added.
            int locTreeId = treeId;
            if (locTreeId == -1 && !string.IsNullOrEmpty(treeRequestName) && !string.IsNullOrEmpty(Request[treeRequestName]))
            {
                locTreeId = Convert.ToInt32(Request[treeRequestName]);
            }
            // Only the keys matter: they are the WM29 group ids allowed here, and every value is
            // 0.
            Dictionary<int, int> groups = GetTreeGroups(locTreeId, productId);

            // It is important to check (before creating fields) whether there is at least one controls added
            int count = 0;
            // Repeats createField's two skip tests, so the template's "count" is known before the
            // main control, and with it the items container, exists.
            foreach (DObject field in userFields.Objects)
            {
                if (getFieldData(field) == null) continue;
                if (!allTrees && !groups.ContainsKey(field["WM29_id"].AsInt32N)) continue;

                count++;
            }

            // Passed by ref to createMainTemplateControl. The resulting id is then used to find
            // the container that receives the field controls.
            string itemsId = "userFieldsItems";

            // Create product template control
            Control mainControl = createMainTemplateControl(null, ref itemsId,
                new string[] { "count", "onSave" },
                new object[] { count, Page.ClientScript.GetPostBackEventReference(this, "onSave") });

            // The main control is added before the field controls are built. A template without an
            // items container shows no fields.
            Controls.Add(mainControl);

            // Get product items control
            Control itemsControl = StormCMSSystem.FindControlFullRecursive(mainControl, itemsId);

            // If there are no fields - hide this container.
            if (userFields.Objects.Count == 0)
            {
                // Hides the control when no WM30 rows were loaded at all.
                HideParent();
            }

            if (itemsControl != null)
            {
                foreach (DObject field in userFields.Objects)
                {
                    Control c = createField(field, groups);
                    if (c != null) itemsControl.Controls.Add(c);
                }

                // If there are no fields conform to tree - hide this container
                if (count == 0)
                {
                    // Hides the control when fields exist but none passed the group and
                    // definedOnly tests.
                    HideParent();
                }
            }
        }

        /// <summary>
        /// Tree-only variant: passing -1 as the product skips the WM39 product links.
        /// </summary>
        public static Dictionary<int, int> GetTreeGroups(int treeId)
        {
            return GetTreeGroups(treeId, -1);
        }

        /// <summary>
        /// Finds the tree's ancestors through the nested-set bounds (Left &lt;= node Left, Right
        /// &gt;= node Right), sorted by Left descending so the tree itself comes first. It collects
        /// each node's WM38 group links and stops after the first node whose InheritFields is not
        /// true. Example: C inside B inside A, C inherits, B does not → groups of C and B only.
        /// Product links from WM39 are added after that. Duplicate ids are kept once.
        /// </summary>
        public static Dictionary<int, int> GetTreeGroups(int treeId, int productId)
        {
            Dictionary<int, int> dTreeGroups = new Dictionary<int, int>();

            if (treeId > -1)
            {
                DObject tree = StormCMSSystem.Binder.GetObject("WM04_Tree", treeId);
                // A tree id of 0 or more that matches no WM04 row is an error rather than an empty
                // result.
                if(tree == null) throw new Exception(String.Format("Invalid tree id: {0} - tree not found", treeId));
                DObjectList uGroups = StormCMSSystem.Binder["WM04_Tree"].Where("WM04_Left<={0} AND WM04_Right>={1}",
                    tree["WM04_Left"].AsInt32N, tree["WM04_Right"].AsInt32N).Order("WM04_Left DESC").Objects;

                foreach (DObject uGroup in uGroups)
                {
                    foreach (DObject uGField in StormCMSSystem.Binder["WM38_FieldsGroupTree"]
                        .Where("WM38_WM04_id={0}", uGroup.PrimaryKey)
                        .Objects)
                    {
                        if (!dTreeGroups.ContainsKey(uGField["WM29_id"].AsInt32N)) dTreeGroups.Add(uGField["WM29_id"].AsInt32N, 0);
                    }
                    // The break comes after this node's groups are added, so a non-inheriting node
                    // still contributes its own groups.
                    if (!uGroup["InheritFields"].AsBoolNullFalse) break;
                }
            }

            if (productId > -1)
            {
                foreach (DObject uGField in StormCMSSystem.Binder["WM39_FieldsGroupProduct"]
                    .Where("WM39_WM05_id={0}", productId)
                    .Objects)
                {
                    if (!dTreeGroups.ContainsKey(uGField["WM29_id"].AsInt32N)) dTreeGroups.Add(uGField["WM29_id"].AsInt32N, 0);
                }
            }
            
            return dTreeGroups;
        }


        #region IPostBackEventHandler Members

        /// <summary>
        /// The argument is compared case-insensitively. Save's message and result are discarded
        /// here.
        /// </summary>
        public virtual void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument.ToLower() == "onsave")
            {
                string message = "";
                Save(ref message);
                return;
            }
        }

        /// <summary>
        /// For each field, UpdateObject copies the posted values whose editors carry the field's
        /// prefix into its WM31 row. The first failure returns false and leaves the remaining
        /// fields untouched. Rows already saved earlier in the loop stay saved.
        /// </summary>
        public override bool Save(ref string message)
        {                       
            foreach (DObject field in userFields.Objects)
            {
                DObject fieldData = getFieldData(field);
                
                if (fieldData == null) continue;                

                if (!DObjectDetail.UpdateObject(this, fieldData, ref message, new string[]{ field.ToString("Edit_{id}_")}))
                {                    
                    return false;
                }                

                /* V případě vytváření nové offer fieldu a nezadání textu bylo save vyhozeno NOT NULL exceptionou a ValuText smazáno ze strany JQEditoru.
                 * (Poté se  v případě nového offeru nenasavovala  jeho hodnota,stejně jako v případě editace), nově isem takovýmto testem vyřešil pouze to, že do offer fieldu se zapíše
                 * pouze v případě, že mám vyplněné pole ValuText */
                if (fieldData["id"].IsNullOrDBNull && !String.IsNullOrEmpty(fieldData["ValueText"].AsStringN) && fieldData["ValueText"].AsStringN != blankFieldText)
                {
                    fieldData = this.Binder.NewObject("WM31_FieldData");
                    fieldData["WM30_id"].Value = field.PrimaryKey;
                    fieldData["WM05_id"].Value = ProductId;
                    DObjectDetail.UpdateObject(this, fieldData, ref message, new string[] { field.ToString("Edit_{id}_") });

                }
                else if (createFieldData && fieldData.NewObject && (String.IsNullOrEmpty(fieldData["ValueText"].AsStringN) || fieldData["ValueText"].AsStringN == blankFieldText))
                {
                    // A new row whose value is empty or equals blankFieldText is skipped, so no
                    // WM31 row is stored for it.
                    continue;
                }

                try
                {
                    // An exception ends the loop and its message becomes the result message.
                    // Fields saved before it are kept.
                    fieldData.Save();
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return false;
                }
            }
            return true;
        }
                
        #endregion
    }
}
