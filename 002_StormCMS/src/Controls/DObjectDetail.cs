/*
 * Shows one dynamic-object record as an editable ASP.NET form and writes the posted values back.
 * OnInit loads the record (or creates a new one when ObjectId is -1). If a template is found, its
 * {Edit_...} tokens and named placeholders are filled with editors, buttons, actions and slave
 * lists; otherwise a generated label/editor layout is built. Each editor gets the ID
 * "dobjectPropertyEdit_" plus its field name, and UpdateObject looks editors up by that same
 * prefix on save. The Back, Delete and Save buttons end with a redirect to urlBack, which OnLoad
 * takes from the referrer or a checked backurl parameter.
 */
using System;
using System.Web.UI;
using System.Web;
using DynamicObjects;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EvnoTia;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;


namespace StormCMS.Controls
{
    /// <summary>Makes the editor of a field for ApplyEditors, or returns null for the default editor.</summary>
    public delegate Control CreateEditorDelegate(string editorPrefix, DFieldDefinition field, DObject obj, ParamList paramList);

    /// <summary>
    /// State lives in private fields set through the properties before OnInit runs. urlBack is the
    /// only field marked ViewStateField.
    /// </summary>
    [ViewState]
    public  class DObjectDetail : ResourceControl, IPostBackEventHandler
    {
        /// <summary>
        /// An explicitly assigned binder. When it is null, the Binder property falls back to a
        /// named or system binder.
        /// </summary>
        StormDBDataBinder binder;
        string binderName = "";
        bool checkRights;
        /// <summary>
        /// -2 means the value was never set, and OnInit throws in that case. -1 means a new object
        /// is created instead of one being loaded.
        /// </summary>
        int objectId = -2;
        string objectName;
        /// <summary>
        /// Variant suffix used when choosing the detail template file and the slave templates.
        /// </summary>
        string detailVariant = "";
        bool readOnly;
        /// <summary>
        /// Filled by StormSystem.GetDetailDefinition during OnInit. The list index is encoded in
        /// each action link ID, so the order must be the same on every request.
        /// </summary>
        List<StormUserAction> actions = new List<StormUserAction>();
        DObject obj;
        DObjectDefinition objectDefinition;
        bool disableSlaves = false;
        DObjectSlaves slavesControl;
        /// <summary>
        /// Receives the message from Save in save_Click and is shown in infoControl when saving
        /// fails.
        /// </summary>
        string msg = "";
        /// <summary>
        /// Passed to InitValues only when a new object is created (ObjectId -1).
        /// </summary>
        string newValues = "";
        /// <summary>
        /// Names of the visible fields, separated by ';' or ','. An empty string shows every
        /// browsable field. captions is matched to this list by position.
        /// </summary>
        string fields = "";
        string captions = "";
        string detailCaption = "";
        [ViewStateField]
        string urlBack = "";
        /// <summary>
        /// The div that save_Click writes its result into. It is set either by createTemplated or
        /// by createGenerated, so it exists after OnInit in both layouts.
        /// </summary>
        HtmlGenericControl infoControl;
        public bool CheckRights
        {
            get { return checkRights; }
            set { checkRights = value; }
        }
        public string BinderName
        {
            get
            {
                return this.binderName;
            }
            set
            {
                binderName = value;
            }
        }

        /// <summary>
        /// Precedence: an assigned binder first, then the binder registered under BinderName, then
        /// StormSystem.Binder. For example, BinderName "archive" with no such key in
        /// StormSystem.Binders yields StormSystem.Binder.
        /// </summary>
        public StormDBDataBinder Binder
        {
            get
            {
                if (binder != null)
                    return binder;

                if (binderName != "" && StormSystem.Binders.ContainsKey(binderName))
                    return StormSystem.Binders[binderName];

                return StormSystem.Binder;
            }
            set
            {
                binder = value;
            }
        }

        public bool DisableSlaves
        {
            get { return disableSlaves; }
            set { disableSlaves = value; }
        }

        /// <summary>
        /// Must be set before OnInit, which reads it to load or create the object.
        /// </summary>
        public int ObjectId
        {
            get
            {
                return objectId;
            }
            set
            {
                objectId = value;
            }
        }

        public string ObjectName
        {
            get
            {
                return objectName;
            }
            set
            {
                objectName = value;
            }
        }

        public string DetailVariant
        {
            get
            {
                return detailVariant;
            }
            set
            {
                detailVariant = value;
            }
        }

        /// <summary>
        /// Stays null until OnInit has loaded or created the object.
        /// </summary>
        public DObject Object
        {
            get
            {
                return obj;
            }
        }

        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }

        public string NewValues
        {
            get
            {
                return newValues;
            }
            set
            {
                newValues = value;
            }
        }

        public string Fields
        {
            get { return fields; }
            set { fields = value; }
        }

        public string Captions
        {
            get { return captions; }
            set { captions = value; }
        }

        public string DetailCaption
        {
            get { return detailCaption; }
            set { detailCaption = value; }
        }



        /// <summary>
        /// Fills the list depth-first. Each call selects the children of parent, or the top-level
        /// rows when parent is null, and recurses into every real child. The result is that each
        /// node is immediately followed by its subtree.
        /// </summary>
        static void createTreeDropDown(DObject obj, DropDownList dl, DFieldDefinition field, DObject parent, int level, bool checkRights, string prefix, ParamList forceParams)
        {

            // Rights checking is set on the select before any filter is added, so it also covers
            // the later Where clauses.
            ISelect sel = obj.Binder[field.Reference.ReferencedObjectName];
            sel.CheckRights = checkRights;

            if (forceParams["ReferenceFilter"] != "")
                sel = sel.Where(StormSystem.ProcessParamString(forceParams["ReferenceFilter"],obj));
            if (forceParams["LookupFilter"] != "")
                sel = sel.Where(StormSystem.ProcessParamString(forceParams["LookupFilter"], obj));

            // The LookupTree parameter names the column holding the parent key. That column is
            // compared to the parent's primary key, or tested for NULL at the top level.
            if (parent == null)
                sel = sel.Where(forceParams["LookupTree"] + " IS NULL");
            else
                sel = sel.Where(forceParams["LookupTree"] + "=" + parent.PrimaryKey);

            if (forceParams["ReferenceSort"] != "")
                sel = sel.Order(forceParams["ReferenceSort"]);
            if (forceParams["LookupSort"] != "")
                sel = sel.Order(forceParams["LookupSort"]);

            // The cache key is the generated SQL text, so every parent and every filter
            // combination gets its own cached list.
            string key = sel.Sql;
            DObjectList list = null;
            if (forceParams["Cached"] == "1")
                list = HttpContext.Current.Cache[key] as DObjectList;
            if (list == null)
            {
                list = sel.Objects;

                // The empty choice is added only once, at the top level, and only for nullable
                // fields that are not marked Required=1. Because it is added before the Insert,
                // the cached list includes it too.
                if (field.AllowNull && level == 0 && forceParams["Required"] != "1")
                    list.AddNullObject(sel.Definition, obj.Binder, (string[])null, (object[])null);

                if (forceParams["Cached"] == "1")
                    HttpContext.Current.Cache.Insert(key, list);
            }

            // Level indentation example: without LevelPrefix, level 0 has prefix "", level 1 "- "
            // and level 2 "- - ". With LevelPrefix, each level appends the parent's text formatted
            // with that pattern instead.
            if (forceParams.Keys.Contains("LevelPrefix"))
            {
                if (parent != null)
                    prefix += parent.ToString(forceParams["LevelPrefix"]);
            }
            else if (level > 0)
                prefix += "- ";


            foreach (DObject o in list)
            {
                ListItem li = new ListItem();

                if (Convert.IsDBNull(o.PrimaryKey))
                    li.Text = prefix + StormSystem.NullDisplayText;
                else

                    li.Text = prefix + o.ToString(field.Reference.ReferenceTextFormat);

                // The option value is the referenced key column as text, so posting it back sets
                // the foreign key directly.
                li.Value = o[field.Reference.ReferencedFieldName].AsStringN;
                dl.Items.Add(li);

                if (!Convert.IsDBNull(o.PrimaryKey)) // není-li prázdná položka
                    createTreeDropDown(obj, dl, field, o, level + 1, checkRights, prefix, forceParams);
            }
        }

        /// <summary>
        /// Returns false for non-browsable fields. Otherwise it returns true when the Fields list
        /// is empty or names the field, either with or without the binder's column prefix. For
        /// example, Fields "Title;Cost" with Captions "Name;Price" makes field Cost visible with
        /// caption "Price". With PrefixLength 3, the field "abcCost" also matches "Cost".
        /// </summary>
        private bool checkFieldVisibility(DFieldDefinition df,ref string caption)
        {
            if (!df.IsBrowsable)
                return false;

            if (fields == "")
                return true;

            string[] arrFields = fields.Split(';', ',');
            int fieldIndex = Array.IndexOf(arrFields, df.Name);
            if (fieldIndex == -1 && Binder.PrefixLength > 0)
                fieldIndex = Array.IndexOf(arrFields, df.Name.Substring(Binder.PrefixLength));

            if (fieldIndex > -1)
            {
                if (captions != "")
                {
                    string[] arrCaptions = captions.Split(';', ',');
                    // A shorter caption list leaves later fields with their DisplayName.
                    if (arrCaptions.Length > fieldIndex)
                        caption = arrCaptions[fieldIndex];
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// For a new object, a request value with the field's name pre-fills the editor. Hidden
        /// fields yield null, and createFields skips them.
        /// </summary>
        private Control createEditor(DFieldDefinition field)
        {
            string value = null;
            if (obj.NewObject && this.Page.Request[field.Name] != null)
                value = this.Page.Request[field.Name];

            string caption = field.DisplayName;

            if (checkFieldVisibility(field, ref caption))
                return DObjectDetail.CreateEditor(field, obj, value, checkRights);
            else
                return null;
        }

        /// <summary>
        /// Enumerates referenced objects whose formatted text starts with a search string. Update
        /// rebuilds the select on each call.
        /// </summary>
        public class AutoCompleteSource : IEnumerable<DObject>
        {
            DFieldDefinition field;
            IDataBinder binder;

            ISelect sel;

            public AutoCompleteSource(DFieldDefinition def,IDataBinder binder)
            {
                this.field = def;
                this.binder = binder;
            }

            public IEnumerator<DObject> GetEnumerator()
            {
                // Enumerating before Update runs Update with an empty search.
                if (sel == null)
                    Update("");
                return sel.Objects.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                if (sel == null)
                    Update("");
                return sel.Objects.GetEnumerator();
            }

            public void Update(string search)
            {
                sel = binder[field.Reference.ReferencedObjectName];
                // An empty or null search uses the constant condition 1==0 instead of a text
                // match.
                if (string.IsNullOrEmpty(search))
                {
                    sel = sel.Where("1==0");
                }
                else
                    sel = sel.Where(field.Reference.ReferenceTextFormat + " LIKE {0}", search + "%");
            }



        }

        /// <summary>
        /// Multi-value sets get a MultiCheckControl. Otherwise a DropDownList is built, where a
        /// value of -1 means the key is used as both text and value. For example, {Red:1, Blue:-1}
        /// gives the options (Red,"1") and (Blue,"Blue").
        /// </summary>
        private static Control createCombo(Dictionary<string, long> items, bool multiValue, object val)
        {
            if (multiValue)
            {
                return new MultiCheckControl(items, val);
            }
            else
            {
                DropDownList ddl = new DropDownList();
                ddl.Items.Clear();
                foreach (KeyValuePair<string, long> kvp in items)
                {
                    if (kvp.Value > -1)
                        ddl.Items.Add(new ListItem(kvp.Key, kvp.Value.ToString()));
                    else
                        ddl.Items.Add(kvp.Key);
                }
                if (val != null)
                    ddl.SelectedValue = val.ToString();
                return ddl;
            }
        }

        /// <summary>
        /// Finds every {Edit_Name[:params]} token, matches it to a field, and replaces it in
        /// templateContent with a PlaceHolder tag. The result is the list that ApplyEditors later
        /// fills. Templates with no objects or no "{Edit_" are returned unchanged with an empty
        /// list.
        /// </summary>
        public static List<EditorDefinition> FindEditors(ref string templateContent, string editorPrefix, params DObject[] objs)
        {
            List<EditorDefinition> list = new List<EditorDefinition>();

            if (objs.Length > 0 && templateContent.Contains("{Edit_"))
            {
                int pos = templateContent.IndexOf("{Edit_");
                while (pos > -1)
                {
                    int endpos = templateContent.IndexOf("}", pos);
                    // Braces inside the parameters are doubled, so the end of the token is the
                    // first '}' not followed by another '}'. For "{Edit_X:F={{0}}}", the scan
                    // skips the doubled pair and ends on the last brace, giving the parameters
                    // "F={0}".
                    while (templateContent.Length > endpos + 1 && templateContent[endpos + 1] == '}')
                        endpos = templateContent.IndexOf("}", endpos + 2);
                    string editorText = templateContent.Substring(pos + 1, endpos - pos - 1);
                    string editorName = editorText;
                    string editorParams = "";
                    if (editorText.Contains(":"))
                    {
                        editorName = editorText.Substring(0, editorText.IndexOf(":"));
                        editorParams = editorText.Substring(editorText.IndexOf(":") + 1).Replace("{{", "{").Replace("}}", "}");
                    }
                    // Drops the five characters of "Edit_", leaving the field name.
                    editorName = editorName.Substring(5);
                    EditorDefinition ed = null;

                    // Objects are searched in order, and the first match wins. An exact name
                    // matches on any object; a name with the column prefix stripped matches only
                    // on the first object.
                    foreach (DObject o in objs)
                    {
                        if (o != null)
                        {
                            foreach (DFieldDefinition df in o.Definition.Fields.Values)
                            {
                                if (df.Name == editorName) // pokud se neprefixovaný sloupec schoduje
                                {
                                    ed = new EditorDefinition(df, editorParams, o);
                                    break;
                                }
                                else if (o == objs[0] && o.Prefix.Length > 0 && df.Name.Substring(o.Prefix.Length) == editorName) // pokud se prefixovaný(hlavní) sloupec schoduje
                                {
                                    ed = new EditorDefinition(df, editorParams, o);
                                    break;
                                }
                            }
                        }
                        if (ed != null)
                            break;
                    }
                    // A token with no matching field throws, which stops building the whole
                    // template.
                    if (ed == null)
                        throw new Exception(String.Format("Nenalezen sloupec pro definici editoru '{0}'", editorText));

                    ed.HolderId = "holder" + editorPrefix + ed.FieldDefinition.Name;

                    // Replace swaps every identical token at once. The scan then restarts from the
                    // beginning, and the next search finds the next remaining token.
                    templateContent = templateContent.Replace("{" + editorText + "}", "<asp:PlaceHolder id=\"" + ed.HolderId + "\"  runat=\"server\" />");

                    list.Add(ed);

                    pos = templateContent.IndexOf("{Edit_");
                }
            }

            return list;
        }

        public static void ApplyEditors(Control owner, List<EditorDefinition> fieldEdits, string editorPrefix)
        {
            ApplyEditors(owner, fieldEdits, editorPrefix, null);
        }

        /// <summary>
        /// For each definition whose placeholder exists, builds an editor, renames it to
        /// editorPrefix plus the field name, applies the CSSClass, regex and label parameters, and
        /// adds it to the placeholder. The renaming lets UpdateObject find the editor with the same
        /// prefix.
        /// </summary>
        public static void ApplyEditors(Control owner, List<EditorDefinition> fieldEdits, string editorPrefix,CreateEditorDelegate createFunc)
        {
            foreach (EditorDefinition ed in fieldEdits)
            {
                // A definition whose placeholder is not found keeps a null Holder and Editor, and
                // later code checks for that.
                PlaceHolder p = (PlaceHolder)StormCMSSystem.FindControlFullRecursive(owner, ed.HolderId);
                if (p != null)
                {
                    ed.Holder = p;

                    DFieldDefinition field = ed.FieldDefinition;


                    // pl stays null when the token had no parameters, so CreateEditor then builds
                    // its own list from the field's parameters alone.
                    ParamList pl = null;
                    if (!String.IsNullOrEmpty(ed.Parameters))
                    {
                        pl = new ParamList();
                        foreach (var paramName in ed.ParamList.Keys)
                        {
                            pl[paramName] = ed.ParamList[paramName];
                        }
                    }
                    Control e = null;
                    // The custom factory gets the token parameters. When it returns null, the
                    // default CreateEditor is used.
                    if (createFunc != null)
                        e = createFunc(editorPrefix, field, ed.Object, ed.ParamList);


                    if (e == null)
                        e = DObjectDetail.CreateEditor(field, ed.Object, null, false,pl);

                    ed.Editor = e;
                    // The ID always ends up as editorPrefix plus the field name, replacing the
                    // "dobjectPropertyEdit_" ID that CreateEditor assigns.
                    if (e.ID != editorPrefix + ed.FieldDefinition.Name)
                        e.ID = editorPrefix + ed.FieldDefinition.Name;
                    if (ed.ParamList["CSSClass"] != "")
                    {
                        if (e is HtmlControl)
                            ((HtmlControl)e).Attributes["class"] = ed.ParamList["CSSClass"];
                        if (e is WebControl)
                            ((WebControl)e).CssClass = ed.ParamList["CSSClass"];

                    }
                    if (ed.ParamList["regex"] != "")
                    {
                        if (e is HtmlControl)
                            ((HtmlControl)e).Attributes["regex"] = ed.ParamList["regex"];
                        if (e is WebControl)
                            ((WebControl)e).Attributes["regex"] = ed.ParamList["regex"];
                    }

                    // A dictionary key takes precedence over literal label text. The label is
                    // added before the editor, so it renders first and points at the editor's ID.
                    if (ed.ParamList["EditorLabel"] != "" || ed.ParamList["EditorLabelKey"] != "")
                    {
                        Label l = new Label();
                        if(ed.ParamList["EditorLabelKey"]!="")
                            l.Text = CMSHelper.GetDictionary(ed.ParamList["EditorLabelKey"]);
                        else
                            l.Text = ed.ParamList["EditorLabel"];
                        l.AssociatedControlID=e.ID;
                        p.Controls.Add(l);
                    }

                    p.Controls.Add(e);
                }
            }
        }

        /// <summary>
        /// Zkontroluje jestli(podle pravidel, jako atributy) je potřeba vytvořit nějaký custom editor
        /// </summary>
        /// <param name="value">hodnota pro nastavení do editoru</param>
        /// <param name="checkRights">zda kontrolovat práva na záznamy</param>
        /// <returns>null, pokud není nastaven žádný editor</returns>
        public static Control CreateEditor(DFieldDefinition field, DObject obj, string value, bool checkRights)
        {
            return CreateEditor(field, obj, value, checkRights, null);
        }

        /// <summary>
        /// Picks and builds the editor control for a field. It first merges parameters, with
        /// passed-in ones overriding the field's own. It then lets StormCMSSystem.OnCreateEditor
        /// adjust the value and rights flag, chooses the editor type (an EditorType parameter
        /// overrides the field's type), builds the control, and finally sets the standard ID and
        /// CSS class.
        /// </summary>
        public static Control CreateEditor(DFieldDefinition field, DObject obj, string value, bool checkRights, ParamList forceParams)
        {
            Control c = null;

            // A supplied value is written into the object first, so every branch below reads it
            // through obj.
            if (value != null)
                obj[field.Name].Value = value;

            if (forceParams == null)
            {
                forceParams = new ParamList();
                // Case-insensitive lookup is switched on only for a list created here. A list that
                // is passed in keeps its own setting.
                forceParams.IgnoreCase = true;
            }

            foreach(var k in field.Params.Keys)
            {
                if(!forceParams.Keys.Contains(k))
                    forceParams[k] = field.Params[k];
            }

            // The value has already been written into obj above. After the hook, value is read
            // again only by the AjaxUpload branch.
            if (StormCMSSystem.OnCreateEditor != null)
            {
                CreateEditorEventArgs args = new CreateEditorEventArgs(field, obj, value, checkRights);
                StormCMSSystem.OnCreateEditor(null, args);
                value = args.Value;
                checkRights = args.CheckRights;
            }


            Control derivedControl = null;

            FieldEditorType editor = field.EditorType;
            if (forceParams["EditorType"] != "")
                editor = (FieldEditorType)Enum.Parse(typeof(FieldEditorType), forceParams["EditorType"]);

            // For example, CheckBox gives " editor-checkbox", which is later appended to the
            // control's CSS class.
            string cssEditorClass = " editor-" + editor.ToString().ToLower().Trim();

            switch (editor)
            {

                case FieldEditorType.ImageURL:
                case FieldEditorType.FileName:
                    if (forceParams["AjaxUpload"]=="1")
                    {
                        AjaxUpload au = new AjaxUpload();
                        // The file prefix is the object name with its first five characters
                        // dropped, plus "_". UpdateObject uses the same prefix for FileName and
                        // ImageURL uploads.
                        au.FilePrefix = obj.Name.Substring(5)+"_";
                        if(!string.IsNullOrEmpty(value))
                            au.Filename = value;
                        else
                            au.Filename = obj[field.Name].AsStringN;
                        au.OnUploadComplete = forceParams["AjaxComplete"];
                        c = au;
                    }
                    else
                    {
                        FileUpload fu = new FileUpload();
                        c = fu;
                        if (!String.IsNullOrEmpty(forceParams["BlueImpUpload"]))
                        {
                            // UpdateObject recognises this "blueimp_" rel marker and strips its
                            // eight characters to get the upload key.
                            fu.Attributes["rel"] = "blueimp_"+forceParams["BlueImpUpload"];
                        }
                    }


                    break;

                case FieldEditorType.CheckBox:
                    CheckBox chb = new CheckBox();
                    chb.Checked = obj[field.Name].AsBoolNullFalse;
                    c = chb;
                    break;

                case FieldEditorType.ComboBoxWithValues:
                case FieldEditorType.Lookup:
                case FieldEditorType.ComboBox:
                    DropDownList ddl = new DropDownList();
                    ddl.Items.Clear();

                    // Enum fields: [Flags] enums get a multi-check list of every name with its
                    // numeric value. Other enums get a drop-down built either from the Values
                    // parameter or from the enum names.
                    if (field.PropertyType.IsEnum)
                    {
                        object OriginalValue = field.GetValue(obj);
                        Dictionary<string, long> dict = new Dictionary<string, long>();

                        if (field.PropertyType.GetCustomAttributes(typeof(FlagsAttribute), true).Length > 0)
                        {

                            cssEditorClass = " editor-multicheck";

                            string[] ls = Enum.GetNames(field.PropertyType);
                            foreach (string s in ls)
                            {
                                object i = Enum.Parse(field.PropertyType, s);
                                dict.Add(s, Convert.ToInt64(i));
                            }

                            c = createCombo(dict, true, OriginalValue);
                        }
                        else
                        {
                            if(forceParams["Values"]!="")
                            {
                                // With explicit values the options carry numbers, so the raw
                                // stored value is selected rather than the enum value.
                                OriginalValue = obj[field.Name].Value;
                                // Example for Values "1=One;2=Two;Three": the options are One→"1",
                                // Two→"2" and Three→"Three". Text after '=' is the label and the
                                // number before it is the value. A repeated label keeps its first
                                // entry.
                                foreach (string item in forceParams["Values"].Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (item.Contains("="))
                                    {
                                        if(!dict.ContainsKey(item.Substring(item.IndexOf("=") + 1)))
                                            dict.Add(item.Substring(item.IndexOf("=") + 1), Convert.ToInt64(item.Substring(0, item.IndexOf("="))));
                                    }
                                    else
                                    {
                                        if(!dict.ContainsKey(item))
                                            dict.Add(item, -1);
                                    }
                                }

                            }
                            else
                            {
                                string[] ls = Enum.GetNames(field.PropertyType);
                                foreach (string s in ls)
                                {
                                    // With Required=1, names whose numeric value is 0 are left
                                    // out. The remaining options use the name itself as the value.
                                    if (!(forceParams["Required"] == "1" && (int)Enum.Parse(field.PropertyType, s) == 0))
                                        dict.Add(s, -1);
                                }
                            }

                            
                            c = createCombo(dict, false, OriginalValue);
                        }

                    }
                    else
                    {
                        // A non-reference field with Values gets the same Values parsing.
                        // MultiCheck=1 switches it to a multi-check list, and the break leaves the
                        // switch without using ddl.
                        if (field.Reference == null && (forceParams["Values"] != ""))
                        {
                            object OriginalValue = field.GetValue(obj);

                            Dictionary<string, long> dict = new Dictionary<string, long>();
                            foreach (string item in forceParams["Values"].Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (item.Contains("="))
                                {
                                    if (!dict.ContainsKey(item.Substring(item.IndexOf("=") + 1)))
                                        dict.Add(item.Substring(item.IndexOf("=") + 1), Convert.ToInt64(item.Substring(0, item.IndexOf("="))));
                                }
                                else
                                {
                                    if (!dict.ContainsKey(item))
                                        dict.Add(item, -1);
                                }
                            }
                            if (forceParams["MultiCheck"] == "1")
                                cssEditorClass = " editor-multicheck";
                            c = createCombo(dict, forceParams["MultiCheck"] == "1", OriginalValue);
                            break;
                        }
                        else if (field.Reference != null)
                        {
                            // Any LookupType leaves this branch. Only "ajaxautocomplete" (compared
                            // case-insensitively) creates an editor; other types exit with c
                            // unset.
                            if (forceParams["LookupType"] != "")
                            {
                                if (forceParams["LookupType"].ToLower() == "ajaxautocomplete")
                                {
                                    AutoCompleteEditor editor1 = new AutoCompleteEditor(field, obj);

                                    editor1.SelectedValue = obj[field.Name].AsStringN;
                                    editor1.Text = obj[field.Name].Text;

                                    c = editor1;
                                }
                                break;
                            }
                            else if (forceParams["LookupTree"] != "")
                            {
                                DObject root = null;
                                // The TreeRoot parameter is formatted against this object to give
                                // the key of the root row, and the tree then starts with that
                                // root's children.
                                if (forceParams["TreeRoot"] != "")
                                    root = obj.Binder.GetObject(field.Reference.ReferencedObjectName, Convert.ToInt32(obj.ToString(forceParams["TreeRoot"])));
                                createTreeDropDown(obj, ddl, field, root, 0, checkRights, "", forceParams);
                            }
                            else
                            {
                                // Flat lookup: both filter parameters and both sort parameters are
                                // passed to the select in turn, and every resulting row becomes an
                                // option.
                                ISelect sel = obj.Binder[field.Reference.ReferencedObjectName];
                                sel.CheckRights = checkRights;

                                if (forceParams["ReferenceFilter"] != "")
                                    sel = sel.Where(StormSystem.ProcessParamString(forceParams["ReferenceFilter"],obj));
                                if (forceParams["LookupFilter"] != "")
                                    sel = sel.Where(StormSystem.ProcessParamString(forceParams["LookupFilter"], obj));

                                if (forceParams["ReferenceSort"] != "")
                                    sel = sel.Order(forceParams["ReferenceSort"]);
                                if (forceParams["LookupSort"] != "")
                                    sel = sel.Order(forceParams["LookupSort"]);

                                DObjectList list = sel.Objects;

                                // Unlike the tree variant, there is no level test here. A nullable
                                // field that is not Required gets one empty option.
                                if (field.AllowNull && forceParams["Required"] != "1")
                                    list.AddNullObject(field.Reference.ReferencedObjectDefinition, obj.Binder, (string[])null, (object[])null);

                                foreach(DObject o in list)
                                {
                                    ListItem li = new ListItem();
                                    if (Convert.IsDBNull(o.PrimaryKey))
                                        li.Text = StormSystem.NullDisplayText;
                                    else
                                        li.Text = o.ToString(field.Reference.ReferenceTextFormat);
                                   li.Value = o[field.Reference.ReferencedFieldName].AsStringN;
                                   ddl.Items.Add(li);
                                }
                            }
                            // Selection is set for both the tree and the flat list from the stored
                            // foreign-key text.
                            ddl.SelectedValue = obj[field.Name].AsStringN;
                        }
                        c = ddl;
                    }
                    break;

                case FieldEditorType.HTML:
                    Moxiecode.TinyMCE.Web.TextArea tbMCE = new Moxiecode.TinyMCE.Web.TextArea();
                    // With the application at the site root, ApplicationPath "/" gives
                    // "//js/tiny_mce", and the Replace below turns it into "/js/tiny_mce".
                    string path = HttpContext.Current.Request.ApplicationPath + "/js/tiny_mce";
                    path = path.Replace("//", "/");
                    tbMCE.InstallPath = path;
                    tbMCE.Value = obj[field.Name].AsStringN;
                    // A logged-in user whose language is not "cz" gets that code in lower case.
                    // Everyone else gets "cs".
                    if (StormCMSSystem.LoggedUser != null && StormCMSSystem.LoggedUser.Language != "cz")
                        tbMCE.Attributes["language"] = StormCMSSystem.LoggedUser.Language.ToLower();
                    else
                        tbMCE.Attributes["language"] = "cs";
                    tbMCE.Attributes["plugins"] = "imagemanager,filemanager,spellchecker,safari,pagebreak,style,layer,table,save,advhr,advimage,advlink,emotions,iespell,inlinepopups,insertdatetime,preview,media,searchreplace,print,contextmenu,paste,directionality,fullscreen,noneditable,visualchars,nonbreaking,xhtmlxtras,template,loremipsum,inserthtml";
                    tbMCE.Attributes["theme"] = "advanced";
                    tbMCE.Attributes["theme_advanced_buttons1"] = "spellchecker,save,newdocument,|,bold,italic,underline,strikethrough,|,justifyleft,justifycenter,justifyright,justifyfull,|,styleselect,formatselect,fontselect,fontsizeselect";
                    tbMCE.Attributes["theme_advanced_buttons2"] = "cut,copy,paste,pastetext,pasteword,|,search,replace,|,bullist,numlist,|,outdent,indent,blockquote,|,undo,redo,|,link,unlink,anchor,image,cleanup,help,code,loremipsum,inserthtml,|,insertdate,inserttime,preview,|,forecolor,backcolor";
                    tbMCE.Attributes["theme_advanced_buttons3"] = "tablecontrols,|,hr,removeformat,visualaid,|,sub,sup,|,charmap,emotions,iespell,media,advhr,|,print,|,ltr,rtl,|,fullscreen";
                    tbMCE.Attributes["theme_advanced_buttons4"] = "insertlayer,moveforward,movebackward,absolute,|,styleprops,|,cite,abbr,acronym,del,ins,attribs,|,visualchars,nonbreaking,template,pagebreak";
                    tbMCE.Attributes["theme_advanced_toolbar_location"] = "top";
                    tbMCE.Attributes["theme_advanced_toolbar_align"] = "left";
                    tbMCE.Attributes["theme_advanced_path_location"] = "bottom";
                    tbMCE.Attributes["theme_advanced_resizing"] = "true";
                    tbMCE.Attributes["open_manager_upload_path"] = "";

                    if (HttpContext.Current != null)
                    {
                        // The stylesheet is searched in this order: language folder under
                        // /content, then /content, then the site root. If none exists, content_css
                        // is not set.
                        if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("/content/" + StormCMSSystem.Language + "/tinymce.css")))
                            tbMCE.Attributes["content_css"] = "/content/" + StormCMSSystem.Language + "/tinymce.css";
                        else if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("/content/tinymce.css")))
                            tbMCE.Attributes["content_css"] = "/content/tinymce.css";
                        else if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("/tinymce.css")))
                            tbMCE.Attributes["content_css"] = "/tinymce.css";
                    }
                    else
                    {
                        tbMCE.Attributes["content_css"] = "/tinymce.css";
                    }
                    tbMCE.Attributes["relative_urls"] = "false";
                    tbMCE.Attributes["convert_urls"] = "false";
                    tbMCE.Attributes["extended_valid_elements"] = "*[*]";
                    tbMCE.Attributes["entity_encoding"] = "raw";
                    c = tbMCE;
                    break;

                case FieldEditorType.OpenHours:
                    CMOpenHoursControl ohc = new CMOpenHoursControl();
                    ohc.Rows.AddRange(new string[] { "1", "2", "3", "4", "5", "6", "7" });
                    // Each listed property that has a non-empty parameter is set by reflection,
                    // converting the parameter text to the property's type. For example,
                    // IntervalsCount "2" is converted before assignment.
                    foreach (string prop in new string[] { "TemplateFile", "ItemTemplateFile", "IntervalsCount", "DayFormat", "DropDownInterval", "RowsDefinition" })
                    {
                        PropertyInfo info = ohc.GetType().GetProperty(prop);
                        if (!string.IsNullOrEmpty(forceParams[prop]))
                            info.SetValue(ohc, Convert.ChangeType(forceParams[prop], info.PropertyType), null);
                    }
                    if (forceParams["TemplateFile"] != "")
                        ohc.TemplateFile = forceParams["TemplateFile"];
                    ohc.XmlValue = obj[field.Name].Text;
                    c = ohc;
                    break;

                case FieldEditorType.Password:
                case FieldEditorType.Memo:
                default:
                    TextBox tb = new TextBox();
                    if (editor == FieldEditorType.Password)
                        tb.TextMode = TextBoxMode.Password;
                    tb.Text = obj[field.Name].Text;
                    if (!string.IsNullOrEmpty(forceParams["DisplayFormat"]))
                        tb.Text = string.Format(forceParams["DisplayFormat"].Replace("[","{").Replace("]","}"), obj[field.Name].Value);
                    c = tb;
                    if (editor == FieldEditorType.Memo)
                    {
                        tb.TextMode = TextBoxMode.MultiLine;
                        tb.Rows = 8;
                        // Memo boxes get 8 rows. Without a Cols parameter they get 1000 columns,
                        // and word wrap is on only with Wrap=1.
                        if (forceParams["Cols"] != "")
                            tb.Columns = int.Parse(forceParams["Cols"]);
                        else
                            tb.Columns = 1000;

                        if (forceParams["Wrap"] == "1")
                            tb.Wrap = true;
                        else
                            tb.Wrap = false;
                    }
                    break;
            }

            if (c != null)
            {
                // This ID matches the default prefix that UpdateObject searches for. Read-only
                // fields get a disabled WebControl.
                c.ID = "dobjectPropertyEdit_" + field.Name;

                if (c is WebControl)
                {
                    ((WebControl)c).Enabled = !field.IsReadOnly;
                    ((WebControl)c).CssClass += cssEditorClass;
                }
                if (c is HtmlControl)
                    ((HtmlControl)c).Attributes["class"] += cssEditorClass;

                derivedControl = c;
            }

            return derivedControl;
        }

       
        /// <summary>
        /// Renders one template per slave object of the reference into holder. The template is
        /// taken from the variant file if it exists, then the plain file, then the embedded
        /// resource. Any exception while loading leaves the template empty, and nothing is
        /// rendered.
        /// </summary>
        void createSlaves(DReferenceDefinition rf, DObject obj, Control holder)
        {
            string templateContent="";
            try
            {
                string templatePath = this.Page.MapPath("~/AdminTemplates/" + objectName + "." + rf.KeyFieldName + ".html");
                if (detailVariant != "" && File.Exists(this.Page.MapPath("~/AdminTemplates/" + objectName + "." + rf.KeyFieldName + "_" + detailVariant + ".html")))
                    templatePath = this.Page.MapPath("~/AdminTemplates/" + objectName + "." + rf.KeyFieldName + "_" + detailVariant + ".html");

                if (File.Exists(templatePath))
                    templateContent=File.ReadAllText(templatePath);
                else
                    templateContent = StormCMSSystem.GetResource(typeof(CMSResources), "StormCMS.AdminTemplates." + objectName + "." + rf.KeyFieldName + ".html");
            }
            catch { }

            if (templateContent != "")
            {
                foreach (DObject o in obj.Slaves[rf])
                {
                    Dictionary<string, object> arguments = new Dictionary<string, object>();
                    // ItemEdit gives each slave template the link to that slave's own detail page.
                    arguments.Add("ItemEdit", StormCMSSystem.GetDetailHref(o, holder.Page));

                    string slaveMarkup = StormCMSSystem.FormatTemplate(this, templateContent, o, arguments).TrimEnd();

                    Control c = this.ParseControl(slaveMarkup, true);
                    if (c != null)
                        holder.Controls.Add(c);
                }
            }
        }

        /// <summary>
        /// Builds the form from template text in this order: placeholder arguments, optional
        /// NVelocity pass, editor tokens, then the FormatTemplate pass. The result is parsed into
        /// controls, and each named placeholder is then filled in.
        /// </summary>
        void createTemplated(string templateContent)
        {

            Dictionary<string, object> arguments = new Dictionary<string, object>();

            // An "#!NVELOCITY" marker anywhere in the template, in any case, turns on the
            // NVelocity pass.
            bool velocity = templateContent.ToUpper().Contains("#!NVELOCITY");

            foreach (DReferenceDefinition rf in objectDefinition.Slaves)
            {
                string slaveKey = "Slaves_" + rf.KeyFieldName;

                if (!arguments.ContainsKey(slaveKey))
                    arguments.Add(slaveKey, "<asp:PlaceHolder id=\"" + slaveKey + "_"+ obj.PrimaryKey + "\" runat=\"server\" />");
            }
            arguments.Add("EditGenerated", "<asp:PlaceHolder id=\"editGenerated_" + obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditActions", "<asp:PlaceHolder id=\"editActions_"+ obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditButtons", "<asp:PlaceHolder id=\"editButtons_"+ obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditInfo", "<asp:PlaceHolder id=\"editorError_" + obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditSlaves", "<asp:PlaceHolder id=\"editorSlaves_" + obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditButtonBack", "<asp:PlaceHolder id=\"editButtonBack_" + obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditButtonDelete", "<asp:PlaceHolder id=\"editButtonDelete_" + obj.PrimaryKey + "\" runat=\"server\" />");
            arguments.Add("EditButtonSave", "<asp:PlaceHolder id=\"editButtonSave_" + obj.PrimaryKey + "\" runat=\"server\" />");

            if (velocity)
            {
                arguments.Add("sender", this);
                arguments.Add("obj", obj);
                templateContent = StormCMSSystem.FormatNVTemplate(templateContent, arguments);
                
                // When the NVelocity result starts with the template-error text, every brace in it
                // is doubled before the later passes.
                if (templateContent.StartsWith("Chyba šablony"))
                    templateContent = templateContent.Replace("{", "{{");
            }

            // Editor tokens are turned into PlaceHolder tags before FormatTemplate runs, so that
            // pass never sees {Edit_...} tokens.
            List<EditorDefinition> fieldEdits = FindEditors(ref templateContent, "dobjectPropertyEdit_", obj);

            templateContent = StormCMSSystem.FormatTemplate(this, templateContent, obj, arguments).TrimEnd();

            // Gives ParseControl a base virtual path for resolving the parsed markup.
            this.AppRelativeVirtualPath="~/";
            Control ctrl = this.ParseControl(templateContent,true);
            if (ctrl != null)
            {
                Control p = null;
                this.Controls.Clear();
                this.Controls.Add(ctrl);

                p = StormCMSSystem.FindControlRecursive(ctrl, "editorError_" + obj.PrimaryKey);
                // The info div is created even when the template has no EditInfo placeholder, so
                // save_Click always has a control to write to.
                infoControl = new HtmlGenericControl("div");
                if (p != null)
                {
                    p.Controls.Add(infoControl);
                }

                ApplyEditors(ctrl, fieldEdits, "dobjectPropertyEdit_");

                foreach (EditorDefinition ed in fieldEdits)
                {
                    if (ed.Editor != null && ed.Holder != null)
                    {
                        // control for ofer unlocolization
                        if (obj[ed.FieldDefinition.Name].Localized && obj[ed.FieldDefinition.Name].NonLocalizedValue != obj[ed.FieldDefinition.Name].Value)
                        {
                            Button b =new Button();
                            b.CssClass="field-localized";
                            b.ID = "dobjectDetail_Button_localized_" + ed.FieldDefinition.Name;
                            b.Text = "";
                            b.Click += new EventHandler(localized_Click);
                            b.OnClientClick = "if (!confirm('Opravdu chcete zrušit lokalizaci?')) return false;";
                            ed.Holder.Controls.AddAt(0,b);
                            StormCMSSystem.AddButtonConfirm(b, "Opravdu si přejete zrušit lokalizaci pro " + ed.FieldDefinition.DisplayName + "?");
                        }
                    }
                }

                foreach (DReferenceDefinition rf in objectDefinition.Slaves)
                {
                    string slaveName = "Slaves_" + rf.KeyFieldName+"_"+obj.PrimaryKey;

                    p = StormCMSSystem.FindControlRecursive(ctrl, slaveName);
                    if (p != null)
                        createSlaves(rf, obj, p);
                }

                p = StormCMSSystem.FindControlRecursive(ctrl, "editActions_" + obj.PrimaryKey);
                if (p != null)
                    createActions(p);
                p = StormCMSSystem.FindControlRecursive(ctrl, "editButtons_" + obj.PrimaryKey);
                if (p != null)
                    createButtons(p);
                p = StormCMSSystem.FindControlRecursive(ctrl, "editButtonBack_" + obj.PrimaryKey);
                // The single-button placeholders each call createButtons with just one of back,
                // delete or save switched on.
                if (p != null)
                    createButtons(p,true,false,false);
                p = StormCMSSystem.FindControlRecursive(ctrl, "editButtonDelete_" + obj.PrimaryKey);
                if (p != null)
                    createButtons(p, false, true, false);
                p = StormCMSSystem.FindControlRecursive(ctrl, "editButtonSave_" + obj.PrimaryKey);
                if (p != null)
                    createButtons(p, false,false,true);

                p = StormCMSSystem.FindControlRecursive(ctrl, "editorSlaves_" + obj.PrimaryKey);
                // Slaves are skipped when DisableSlaves is set. This slaves control is not given
                // the explicit binder, unlike the one in createGenerated.
                if (p != null && !DisableSlaves)
                {
                    slavesControl = new DObjectSlaves();
                    slavesControl.PageSize = 10;
                    slavesControl.ObjectName = objectName;
                    slavesControl.ParentObjectKey = objectId;
                    slavesControl.ActionType = "detail";
                    p.Controls.Add(slavesControl);
                }

                p = StormCMSSystem.FindControlRecursive(ctrl, "editGenerated_" + obj.PrimaryKey);
                if (p != null)
                    createFields(p);
            }
        }

        private void createButtons(Control parent)
        {
            createButtons(parent, true, true, true);
        }

        /// <summary>
        /// Delete and Save are added only when the form is not read-only. Back is always available
        /// when requested. Each Back or Save button becomes the form's default button, so the last
        /// one added wins: with all three, Enter triggers Save; in read-only mode it triggers Back.
        /// </summary>
        private void createButtons(Control parent, bool back, bool delete, bool ok)
        {
            if (!readOnly & delete)
            {
                Button b = new Button();
                b.CssClass = "dobjectDetailButton_delete";
                b.ID = "dobjectDetail_" + objectDefinition.Name + "_Button_delete";
                b.Text = CMSHelper.GetAdminDictionary("admin_detail_delete");
                b.Click += new EventHandler(delete_Click);
                parent.Controls.Add(b);
                StormCMSSystem.AddButtonConfirm(b, string.Format(CMSHelper.GetAdminDictionary("admin_detail_realy_delete"), objectDefinition.DisplayName));
            }
            if (back)
            {
                Button b = new Button();
                b.Text = CMSHelper.GetAdminDictionary("admin_detail_back");
                b.ID = "dobjectDetail_" + objectDefinition.Name + "_Button_back";
                b.CssClass = "dobjectDetailButton_back";
                b.Click += new EventHandler(back_Click);
                parent.Controls.Add(b);

                this.Page.Form.DefaultButton = b.UniqueID;
            }
            if (!readOnly & ok)
            {
                Button b = new Button();
                b.Text = CMSHelper.GetAdminDictionary("admin_detail_save");
                b.ID = "dobjectDetail_" + objectDefinition.Name + "_Button_save";
                b.CssClass = "dobjectDetailButton_save";
                b.Click += new EventHandler(save_Click);
                parent.Controls.Add(b);

                this.Page.Form.DefaultButton = b.UniqueID;
            }
        }

        /// <summary>
        /// Adds an "Akce" hover menu with one LinkButton per action. Nothing is added when the list
        /// is empty.
        /// </summary>
        private void createActions(Control parent)
        {
            if (actions.Count > 0)
            {

                // vytvoření tlačítka
                parent.Controls.Add(new LiteralControl("<ul><li>"));
                HtmlGenericControl divPopup = new HtmlGenericControl("div");
                divPopup.ID = "dobjectDetailActionsPopup";
                divPopup.Attributes.Add("class", "dobjectDetailActionsPopup");
                parent.Controls.Add(divPopup);
                HtmlAnchor anchor = new HtmlAnchor();
                anchor.ID = "dobjectDetailActions";
                anchor.InnerText = "Akce";
                parent.Controls.Add(anchor);
                parent.Controls.Add(new LiteralControl("</li></ul>"));

                StormCMSSystem.AddHoverMenu(parent,divPopup, anchor);

                // vytvoření obsahu po kliknutí
                divPopup.Controls.Add(new LiteralControl("<ul>"));
                int part = 0;
                foreach (StormUserAction action in actions)
                {
                    divPopup.Controls.Add(new LiteralControl("<li>"));
                    LinkButton lit = new LinkButton();

                    // The ID carries the action's list index. actionAnchor_ServerClick strips the
                    // 20-character "dobjectDetailAction_" prefix to get it back, so
                    // "dobjectDetailAction_3" runs actions[3].
                    lit.ID = "dobjectDetailAction_" + part;
                    lit.Text = obj.ToString(action.Caption);
                    lit.Click += new EventHandler(actionAnchor_ServerClick);
                    divPopup.Controls.Add(lit);
                    part++;
                    if (action.Confirm)
                        StormCMSSystem.AddButtonConfirm(lit, obj.ToString(action.ConfirmQuestion));
                    divPopup.Controls.Add(new LiteralControl("</li>"));
                }
                divPopup.Controls.Add(new LiteralControl("</ul>"));
                
            }

        }

        /// <summary>
        /// Returns the most specific existing template path, or "" if none exists. For each
        /// shortened variant, the language folder is tried before the shared folder, and at the end
        /// the plain object file is tried. For example, with v "a_b-c" and language "en", it tries
        /// en/Obj_a_b-c, Obj_a_b-c, en/Obj_a, Obj_a, and then en/Obj or Obj.
        /// </summary>
        private string getTemplateFile(string objectName, string v,string language)
        {
            string path="";
            while (v != "")
            {
                if(language!="" && language!="cz")
                {
                    path=this.Page.MapPath("~/AdminTemplates/" + language+"/"+objectName+"_"+v+".html");
                    if(File.Exists(path))
                        return path;
                }
                path = this.Page.MapPath("~/AdminTemplates/" + objectName + "_" + v + ".html");
                if (File.Exists(path))
                    return path;
                // The variant is cut at its last '_' first. A '-' is cut only once no '_' remains,
                // so "a-b_c" becomes "a-b" and then "a".
                if (v.Contains("_"))
                    v = v.Substring(0, v.LastIndexOf("_"));
                else if (v.Contains("-"))
                    v = v.Substring(0, v.LastIndexOf("-"));
                else
                    break;
            }
            path = this.Page.MapPath("~/AdminTemplates/" + objectName + ".html");
            if (language != "" && language != "cz" && File.Exists(this.Page.MapPath("~/AdminTemplates/" + language + "/" + objectName + ".html")))
            {
                path = this.Page.MapPath("~/AdminTemplates/" + language + "/" + objectName + ".html");
            }
            if (File.Exists(path))
                return path;
            return "";
        }


        /// <summary>
        /// Loads or creates the object, fetches its definition and actions, then picks a template
        /// from file, request or embedded resource. With a template it calls createTemplated;
        /// otherwise it calls createGenerated. Building the controls here means they exist again on
        /// every postback, which the click handlers depend on.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            StormCMSSystem.AddJavaScriptResource(this.Page, "StormCMS.JavaScript.StormCMS.js");

            if (objectId == -2)
                throw new Exception("Není definována property 'ObjectId'");

            if (objectId == -1)
            {
                this.obj = Binder.NewObject(objectName);

                obj.InitValues(newValues);
            }
            else
                this.obj = Binder.GetObject(objectName, objectId);

            // Fills the actions list as a side effect, and createActions uses that list.
            objectDefinition = StormSystem.GetDetailDefinition(this,objectName,obj,actions);

            string templateContent = "";
            string language = "";
            if (StormCMSSystem.LoggedUser != null)
                language = StormCMSSystem.LoggedUser.Language;

            try {
                string templateFile = getTemplateFile(objectName,detailVariant,language);

                if (this.Page.Request["template"] != null) {
                    // The base path ends with a separator, so a sibling folder whose name merely
                    // starts with "AdminTemplates" does not pass the StartsWith test below.
                    string templateBase = Path.GetFullPath(this.Page.MapPath("~/AdminTemplates/")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string requestedTemplate = Path.GetFullPath(this.Page.MapPath("~/AdminTemplates/" + this.Page.Request["template"]));
                    // A requested template is used only if its full path resolves inside the
                    // AdminTemplates folder. Otherwise the template chosen by getTemplateFile
                    // stays.
                    if (requestedTemplate.StartsWith(templateBase, StringComparison.OrdinalIgnoreCase))
                        templateFile = requestedTemplate;
                }
                if (templateFile != "" && File.Exists(templateFile))
                    templateContent = File.ReadAllText(templateFile);
                else
                {
                    // Without a readable file, the embedded resource is used, in the user's
                    // language folder when that language is not "cz".
                    if (language != "" && language != "cz")
                        templateContent = StormCMSSystem.GetResource(typeof(CMSResources), "StormCMS.AdminTemplates."+language+"." + objectName + ".html");
                    else
                        templateContent = StormCMSSystem.GetResource(typeof(CMSResources), "StormCMS.AdminTemplates." + objectName + ".html");
                }

            }catch {}

            if (templateContent != "")
            {
                createTemplated(templateContent);
            }
            else
            {
                HtmlGenericControl holder = (HtmlGenericControl)getControl("dObjectDetailHolder");

                createGenerated(holder);
            }
        }

        /// <summary>
        /// Generated layout, in order: header (DetailCaption or the definition's display name),
        /// actions, info div, fields, buttons, and optionally the slaves list below the main div.
        /// </summary>
        private void createGenerated(Control dObjectDetailHolder)
        {
            HtmlGenericControl ctrlTable = new HtmlGenericControl("div");
            ctrlTable.ID = "dObjectDetailDiv";
            dObjectDetailHolder.Controls.Add(ctrlTable);


            HtmlGenericControl div = new HtmlGenericControl("div");
            // caption
            HtmlGenericControl ctrl = new HtmlGenericControl("div");
            ctrl.Attributes.Add("class", "dobjectDetailHeader");
            if (detailCaption != "")
                ctrl.InnerHtml = detailCaption;
            else
                ctrl.InnerHtml = obj.Definition.DisplayName;
            ctrlTable.Controls.Add(ctrl);

            // actions
            div = new HtmlGenericControl("div");
            div.Attributes.Add("class", "dobjectDetailActions mainMenu");
            ctrlTable.Controls.Add(div);

            createActions(div);

            // info
            div = new HtmlGenericControl("div");
            div.ID = "dobjectDetailInfo";
            div.Attributes.Add("class", "dobjectDetailInfo");
            ctrlTable.Controls.Add(div);
            infoControl = div;
            // fields
            createFields(ctrlTable);

            div = new HtmlGenericControl("div");
            div.Attributes.Add("class", "dobjectDetailButtons");
            ctrlTable.Controls.Add(div);
            ctrlTable.Attributes.Add("class", "dObjectDetailDiv");
            // buttons
            createButtons(div);
            div.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
            // slaves
            if (!DisableSlaves)
            {
                slavesControl = new DObjectSlaves();
                // The slaves list gets a binder only if one was assigned explicitly. Otherwise it
                // keeps its own default.
                if (binder != null)
                    slavesControl.Binder = binder;
                slavesControl.PageSize = 10;
                slavesControl.ObjectName = objectName;
                slavesControl.ParentObjectKey = objectId;
                slavesControl.ActionType = "detail";
                dObjectDetailHolder.Controls.Add(slavesControl);
            }
        }

        /// <summary>
        /// Adds a label and editor row for each field that has an editor. Lookup fields with a
        /// linked object also get a Detail link to that object.
        /// </summary>
        private void createFields(Control holder)
        {
            HtmlGenericControl ctrl = new HtmlGenericControl("div");
            ctrl.Attributes.Add("class", "dobjectDetailFields");
            holder.Controls.Add(ctrl);



            foreach (DFieldDefinition field in objectDefinition.Fields.Values)
            {

                // createEditor already returns null for hidden fields. The visibility check below
                // is repeated to get the caption that the Captions list may replace.
                Control derivedControl = createEditor(field);

                string caption = field.DisplayName;

                if (checkFieldVisibility(field, ref caption) && derivedControl != null)
                {
                    HtmlGenericControl div = new HtmlGenericControl("div");

                    div.Attributes.Add("class", "dobjectDetailProperty");

                    ctrl.Controls.Add(div);
                    HtmlGenericControl divLabel = new HtmlGenericControl("div");
                    divLabel.InnerHtml = caption;
                    divLabel.Attributes.Add("class", "dobjectDetailPropertyLabel");
                    divLabel.ID = "dobjectDetailPropertyLabel_" + field.Name;
                    div.Controls.Add(divLabel);

                    // zalomeni radku pokud je vetsi zadávávací policko
                    if (field.EditorType == FieldEditorType.HTML || field.EditorType == FieldEditorType.Memo)
                        div.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));

                    div.Controls.Add(derivedControl);

                    if (field.EditorType == FieldEditorType.Lookup &&  obj[field.Name].LinkObject!=null)
                    {
                        // The link replaces objectname and id in the current URL and removes the
                        // "mac" parameter before passing it to GetSecureReqest.
                        string url = URL.ChangeQuery(Request.Url.ToString(), string.Format("objectname={0}&id={1}", obj[field.Name].LinkObject.Name, obj[field.Name].AsInt32Null_1), new string[] { "mac" });
                        div.Controls.Add(new LiteralControl("<a href=\"" + StormCMSSystem.GetSecureReqest(url) + "\">Detail</a>"));
                    }

                    div.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                }
            }
        }

        void actionAnchor_ServerClick(object sender, EventArgs e)
        {
            // Works only while action link IDs keep the 20-character prefix and the actions list
            // keeps its order between requests.
            int action = Convert.ToInt32(((LinkButton)sender).ID.Substring(20));
            actions[action].DoAction(this, new StormEventArgs(obj.Definition, obj, null));
        }

        void delete_Click(object sender, EventArgs e)
        {
            if (obj != null)
                obj.Delete();
            // Redirect with endResponse true stops the rest of the request once the delete has
            // run.
            this.Page.Response.Redirect(urlBack, true);
        }

        void localized_Click(object sender, EventArgs e)
        {
            string fieldName = ((Button)sender).ID;
            // Recovers the field name from the button ID that createTemplated built.
            fieldName = fieldName.Substring("dobjectDetail_Button_localized_".Length);
            obj[fieldName].Delocalize();
            obj.Save();
            this.Page.Response.Redirect(urlBack, true);
        }

        void back_Click(object sender, EventArgs e)
        {
            this.Page.Response.Redirect(urlBack, true);
        }

        /// <summary>
        /// On the first request, the referrer becomes the back target. Postbacks keep the stored
        /// value. A backurl parameter replaces it when it passes the check below.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (!Page.IsPostBack && Page.Request.UrlReferrer!=null)
            {
                
                urlBack = Page.Request.UrlReferrer.ToString();
            }
            if(!string.IsNullOrEmpty(Request["backurl"]))
            {
                // Examples: "/admin/list" and "list.aspx?id=3" are accepted. "//elsewhere/x" and
                // an absolute URL naming another host are rejected, which keeps the earlier
                // urlBack.
                string requestedBack = Server.UrlDecode(Request["backurl"]);
                Uri backUri;
                // A path of this site or an address on its host; "//host" and "/\host" lead elsewhere.
                if (requestedBack.StartsWith("/") ? !requestedBack.StartsWith("//") && !requestedBack.StartsWith("/\\")
                    : !Uri.TryCreate(requestedBack, UriKind.Absolute, out backUri) || string.Equals(backUri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                    urlBack = requestedBack;
            }
        }
        /// <summary>
        /// Walks the control tree depth-first. A ModuleControl or nested DObjectDetail saves itself
        /// and its subtree is not searched further. The walk stops at the first failure.
        /// </summary>
        bool saveChildren(Control control, ref string message)
        {
            if (control is ModuleControl)
                return ((ModuleControl)control).Save(ref message);
            else if (control is DObjectDetail)
                return ((DObjectDetail)control).Save(ref message);

            foreach (Control c in control.Controls)
            {
                if (!saveChildren(c, ref message))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// In read-only mode it returns true without touching anything. Otherwise it copies the
        /// posted values into the object, persists the object only when it changed, then saves
        /// nested modules and details. Any failure returns false with the reason in message.
        /// </summary>
        public bool Save(ref string message)
        {
            if (!readOnly)
            {
                message = "";
                if (!DObjectDetail.UpdateObject(this, obj, ref message))
                {
                    return false;
                }

                if (obj.Changed)
                {
                    try
                    {

                        // A save error does not throw to the caller. The exception is logged only
                        // in debug mode, and its message is returned instead.
                        obj.Save();
                    }
                    catch (Exception ex)
                    {
                        if (StormCMSSystem.Debug)
                            StormCMSSystem.LogException(ex);

                        message = ex.Message;
                        return false;
                    }
                }

                foreach (Control c in this.Controls)
                {
                    if (!saveChildren(c, ref message))
                        return false;
                }
            }
            return true;
        }

        void save_Click(object sender, EventArgs e)
        {
            // On success, the output cache is cleared and the redirect ends the request, so the
            // saved-changes text is not rendered.
            if (!Save(ref msg))
            {
                infoControl.Style["visibility"] = "visible";
                infoControl.Attributes["class"] = "detail-error";
                infoControl.InnerHtml = "<div class=\"detail-error-obsah\">" + msg + "</div>";
            }
            else
            {
                infoControl.Style["visibility"] = "visible";
                infoControl.Attributes["class"] = "dobjectDetailInfo";
                infoControl.InnerHtml = "Změny uloženy";
                StormCMSSystem.ClearOutputCache();
                this.Page.Response.Redirect(urlBack, true);
            }
        }

        public static bool UpdateObject(Control owner, DObject obj,ref string msg)
        {
            return UpdateObject(owner, obj, ref msg,"dobjectPropertyEdit_");
        }

        /// <summary>
        /// For each field, finds the editor by trying each prefix with the full field name and then
        /// with the object's column prefix removed. It reads the posted value, converts it for the
        /// editor type, and assigns it. Every failure is recorded in msg and the loop continues, so
        /// one call reports all bad fields.
        /// </summary>
        public static bool UpdateObject(Control owner, DObject obj, ref string msg,params string[]prefixes)
        {
            bool valid = true;
            msg = "";
            HttpPostedFile pf = null;
            foreach (DFieldDefinition field in obj.Definition.Fields.Values)
            {
                Control propControl=null;
                
                foreach (string pr in prefixes)
                {
                    propControl = owner.FindControl(pr + field.Name);
                    if (propControl == null)
                        propControl = owner.FindControl(pr + field.Name.Substring(obj.Prefix.Length));
                    if (propControl != null)
                        break;
                }
                
                if (propControl != null)
                {
                    // The value starts as DBNull. The checks below run in sequence, and a later
                    // matching type overwrites an earlier result, so an empty editor leaves the
                    // field null.
                    object val = Convert.DBNull;

                    if (propControl is TextBox && ((TextBox)propControl).Text != "")
                        val = ((TextBox)propControl).Text;

                    if (propControl is HtmlTextArea && ((HtmlTextArea)propControl).Value != "")
                        val = ((HtmlTextArea)propControl).Value;

                    if (propControl is HtmlInputControl)
                    {
                        if (propControl is HtmlInputCheckBox)
                        {
                            // Checkboxes always post 1 or 0, never DBNull.
                            if (((HtmlInputCheckBox)propControl).Checked)
                                val = 1;
                            else
                                val = 0;
                        }
                        else
                            if (((HtmlInputControl)propControl).Value != "")
                                val = ((HtmlInputControl)propControl).Value;
                    }
                    if (propControl is CheckBox)
                    {
                        if (((CheckBox)propControl).Checked)
                            val = 1;
                        else
                            val = 0;
                    }

                    if (propControl is HtmlSelect && ((HtmlSelect)propControl).Value != "")
                        val = ((HtmlSelect)propControl).Value;

                    if (propControl is DropDownList && ((DropDownList)propControl).SelectedValue != "")
                        val = ((DropDownList)propControl).SelectedValue;

                    if (propControl is AutoCompleteEditor && ((AutoCompleteEditor)propControl).SelectedValue != "")
                        val = ((AutoCompleteEditor)propControl).SelectedValue;

                    if (propControl is RadioButtonList && ((RadioButtonList)propControl).SelectedIndex > -1)
                        val = ((RadioButtonList)propControl).SelectedValue;

                    if (propControl is FileUpload && ((FileUpload)propControl).PostedFile != null)
                        val = ((FileUpload)propControl).PostedFile;
                    if (propControl is HtmlInputFile && ((HtmlInputFile)propControl).PostedFile != null)
                        val = ((HtmlInputFile)propControl).PostedFile;
                    if(propControl is FileUpload && !String.IsNullOrEmpty(((FileUpload)propControl).Attributes["rel"]) && ((FileUpload)propControl).Attributes["rel"].StartsWith("blueimp_"))
                    {
                        var files = BlueImpUploader.GetFiles(((FileUpload)propControl).Attributes["rel"].Substring(8), HttpContext.Current);
                        foreach (FilesStatus f in files.Values)
                        {
                            // Only the first uploaded file is moved and used. All uploaded files
                            // under the key are then deleted.
                            val=f.MoveFile("");
                            break;
                        }
                        BlueImpUploader.DeleteFiles(((FileUpload)propControl).Attributes["rel"].Substring(8), HttpContext.Current);
                    }

                    if (propControl is CheckBoxList)
                    {
                        CheckBoxList chkCombo = (CheckBoxList)propControl;
                        long value = 0;
                        foreach (ListItem li in chkCombo.Items)
                        {
                            if (li.Selected)
                            {
                                // Selected values are added together into a flag mask, so
                                // selecting items 1 and 4 stores 5.
                                value += Convert.ToInt64(li.Value);
                            }
                        }
                        val = value;
                    }

                    if (propControl is MultiCheckControl)
                    {
                        val = ((MultiCheckControl)propControl).Value;
                    }

                    if(propControl is CMOpenHoursControl)
                    {
                        val = ((CMOpenHoursControl)propControl).XmlValue;
                    }

                    if (propControl is Moxiecode.TinyMCE.Web.TextArea)
                    {
                        val = ((Moxiecode.TinyMCE.Web.TextArea)propControl).Value;
                    }

                    if (propControl is AjaxUpload)
                    {
                        val = ((AjaxUpload)propControl).Filename;
                    }

                    switch (field.EditorType)
                    {
                        case FieldEditorType.FileName:
                            // A posted file with content is uploaded after its extension is
                            // checked. A missing or empty upload keeps the stored file name. A
                            // non-file value that is empty also keeps the stored name.
                            if (val is HttpPostedFile)
                            {
                                pf = (HttpPostedFile)val;
                                val = obj[field.Name].Value;
                                if (pf != null && pf.ContentLength > 0)
                                {
                                    if (!StormCMSSystem.CheckValidExtension(pf.FileName))
                                    {
                                        msg = "Nedovolená přípona souboru.";
                                        valid = false;
                                    }
                                    else
                                        val = StormCMSSystem.UploadFile(pf, obj.Name.Substring(5) + "_");
                                }
                                else
                                    val = obj[field.Name].Value;
                            }
                            else
                            {
                                // DBNull's ToString is empty, so a blank editor keeps the current
                                // value here instead of clearing it.
                                if (string.IsNullOrEmpty(val.ToString()))
                                    val = obj[field.Name].Value;
                            }
                            break;

                        case FieldEditorType.ImageURL:
                            if (val is HttpPostedFile)
                            {
                                pf = (HttpPostedFile)val;
                                if (pf != null && pf.ContentLength > 0)
                                {
                                    // Images are uploaded with the file prefix and the maximum
                                    // width and height from the settings.
                                    val = StormCMSSystem.UploadImage(pf, obj.Name.Substring(5) + "_",
                                        StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageWidth),
                                        StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageHeight));
                                }
                                else
                                    val = obj[field.Name].Value;
                            }
                            else 
                            {
                                if (string.IsNullOrEmpty(val.ToString()))
                                    val = obj[field.Name].Value;
                            }

                            break;

                        case FieldEditorType.ComboBoxWithValues:
                            // An enum value is converted only when the posted text names a defined
                            // member. For example, "Red" becomes the enum member Red.
                            if (field.PropertyType.IsEnum && !string.IsNullOrEmpty(val.ToString()) && Enum.IsDefined(field.PropertyType, val))
                                val = Enum.Parse(field.PropertyType, val.ToString()); // bez tohoto neprojde dámě
                            break;

                        case FieldEditorType.Password:
                            // A non-empty password is encrypted before storing. An empty box keeps
                            // the stored value, so the password is not cleared.
                            if (!string.IsNullOrEmpty(val.ToString()))
                                val = GlobalLib.SecurityCrypt.EncryptText(val.ToString());
                            else
                                val = obj[field.Name].Value;
                            break;

                        default:
                            if (val.ToString() != "")
                            {
                                if (field.EditorType == FieldEditorType.Integer)
                                    val = val.ToString().Replace(" ", "");
                                // Removes the " Kč" suffix and spaces, and turns both '.' and ','
                                // into the current decimal separator. In a culture using ',', "1
                                // 234.50 Kč" becomes "1234,50".
                                if (field.EditorType == FieldEditorType.Double || field.EditorType == FieldEditorType.Currency)
                                    val = val.ToString().Replace(" Kč", "").Replace(" ", "").Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator).Replace(",", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
                            }
                            break;
                    }

                    string oldClass = "";

                    if (propControl is WebControl)
                        oldClass = ((WebControl)propControl).CssClass;

                    if (propControl is HtmlControl && !string.IsNullOrEmpty(((HtmlControl)propControl).Attributes["class"]))
                        oldClass = ((HtmlControl)propControl).Attributes["class"];

                    // The error class is prepared here but applied only when conversion or the
                    // required-value check fails.
                    if (!oldClass.Contains(" error"))
                        oldClass += " error";

                    try
                    {
                        if (!Convert.IsDBNull(val))
                            Convert.ChangeType(val, obj[field.Name].Type);
                        obj[field.Name].Value = val;

                    }
                    catch (Exception)
                    {
                        msg += string.Format("Chybně zadaná hodnota pro '{0}' <br>",field.DisplayName);
                        if (propControl is WebControl)
                            ((WebControl)propControl).CssClass = oldClass;
                        if (propControl is HtmlControl)
                            ((HtmlControl)propControl).Attributes.Add("class", oldClass);
                        valid = false;
                    }

                    // This runs after the assignment, so an empty editor on a non-nullable field
                    // is reported even if no conversion error occurred.
                    if (!field.AllowNull && obj[field.Name].IsNullOrDBNull)
                    {
                        msg += string.Format("Není zadaná hodnota pro '{0}' <br>", field.DisplayName);
                        if (propControl is WebControl)
                            ((WebControl)propControl).CssClass = oldClass;
                        if (propControl is HtmlControl)
                            ((HtmlControl)propControl).Attributes.Add("class", oldClass);
                        valid = false;
                    }

                }
            }
            return valid;
        }

        #region IPostBackEventHandler Members
        /// <summary>
        /// Produces client script that posts back to this control with the argument "modulecall_"
        /// plus the method name. RaisePostBackEvent decodes that argument.
        /// </summary>
        public string GetModuleCallReference(string functionname)
        {
            return this.Page.ClientScript.GetPostBackEventReference(this, string.Format("modulecall_{0}", functionname));
        }

        /// <summary>
        /// The prefix test ignores case, and the 11 characters of "modulecall_" are then cut off.
        /// The method must exist on StormCMSSystem.LastModule with parameters (object,
        /// DObjectEventArgs). The name keeps its case, and a missing method throws.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument.ToLower().StartsWith("modulecall_"))
            {
                Type t = StormCMSSystem.LastModule.GetType();
                string mehodName = eventArgument.Substring(11);
                MethodInfo met = t.GetMethod(mehodName, new Type[] { typeof(object), typeof(DObjectEventArgs) });
                if (met != null)
                {
                    DObjectEventArgs args = new DObjectEventArgs(obj);
                    met.Invoke(StormCMSSystem.LastModule, new object[] { this, args });
                }
                else
                    throw new Exception(string.Format("Cannot find method '{0}' in StormCMSSystem.LastModule",mehodName));
                
            }
        }
        #endregion
    }
}
