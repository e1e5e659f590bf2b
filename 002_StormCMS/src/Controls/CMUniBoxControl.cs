/*
 * Renders the UniBox panel records (WM40_UniBox) that belong to one parent record and module key,
 * and lets editors add, delete and reorder them through postbacks. Each box can point at a target
 * record of another type. createControl first builds the list of allowed box definitions, then
 * loads the boxes ordered by position. It renders the main template with an add menu, and renders
 * each box by nesting a per-template file inside the shared item template. At the end of the same
 * call, postbacks aimed at this control go to processPostBack. Its addbox_N arguments index the
 * definition list, so that list must be built the same way on every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;
using StormCMS.Modules;
using StormCMS.Modules.Elements.Content;
using DynamicObjects;
using System.Data;

namespace StormCMS.Controls
{
    /// <summary>
    /// Each box row stores its parent id in WM40_L_id, the module key, a template name, a position,
    /// and optionally an object type name plus Slave_id that together identify its target record.
    /// </summary>
    public class CMUniBoxControl : ModuleControl
    {
        private string editBoxTitle;

        /// <summary>
        /// InnerProperty lets page markup supply the XML as inner content of the control tag.
        /// createControl reads every UniBox element from it, and it takes precedence over
        /// AllowedTemplates.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string XmlDefinition
        {
            get { return xmlDefinition; }
            set { xmlDefinition = value; }
        }

        /// <summary>
        /// The constructor seeds this with a localized format string that has a {0} placeholder.
        /// </summary>
        public string EditBoxTitle
        {
            get { return editBoxTitle; }
            set { editBoxTitle = value; }
        }

        /// <summary>
        /// -1 means no limit. Once the number of loaded boxes reaches this value, editors no longer
        /// get the add menu, so a value of 3 with 3 boxes hides it.
        /// </summary>
        public int MaxBoxCount
        {
            get { return maxBoxCount; }
            set { maxBoxCount = value; }
        }

        /// <summary>
        /// It is read only when XmlDefinition is empty and no definitions were assigned. Each key
        /// becomes a template name, and its value becomes the caption, falling back to the key when
        /// the value is empty.
        /// </summary>
        public string AllowedTemplates
        {
            get { return allowedTemplates; }
            set { allowedTemplates = value; }
        }

        /// <summary>
        /// It is stored in WM40_L_id on new boxes and used to filter the loaded ones. While it
        /// keeps its default of -1, the control renders only a message.
        /// </summary>
        public int ReferenceId
        {
            get { return referenceId; }
            set { referenceId = value; }
        }

        /// <summary>
        /// The getter recreates the list if it was set to null, so callers can always add to it.
        /// </summary>
        public List<UniboxDefinition> UniDefinitions
        {
            get
            {
                if (uniDefinitions == null)
                {
                    uniDefinitions = new List<UniboxDefinition>();
                }
                return uniDefinitions;
            }
            set { uniDefinitions = value; }
        }

        private int referenceId = -1;
        private string allowedTemplates = "";

        private int maxBoxCount = -1;
        private List<UniboxDefinition> uniDefinitions = new List<UniboxDefinition>();
        private string xmlDefinition = "";

        /// <summary>
        /// The default item template comes from the embedded UniBoxItem.html resource. Menu
        /// captions are English only when editorLanguage is "en", and Czech for any other value.
        /// </summary>
        public CMUniBoxControl()
        {
                defaultItemTemplate = getDefaultResourceTemplate("UniBoxItem.html");
                string lang = editorLanguage.ToLower();
                if (lang == "en") {
                    editMenuTitle = "Panels";
                    editMenuAddTitle = "Add panel '{0}'";
                    editBoxTitle = "Panel '{0}'";
                } else {
                    editMenuTitle = "Panely";
                    editMenuAddTitle = "Přidat panel '{0}'";
                    editBoxTitle = "Panel '{0}'";
                }
        }

        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("UniBox.html");
        }

        protected override void createControl()
        {
            // Without a parent id there is nothing to query or attach new boxes to, so the control
            // stops after a message.
            if (referenceId == -1)
            {
                Controls.Add(new LiteralControl("UniBox nemá nadřazený prvek."));
                return;
            }

            // Definitions are built only when none were supplied. XML wins over AllowedTemplates,
            // and if both are empty the list stays empty and the add menu has no items.
            if (uniDefinitions.Count == 0)
            {
                if (!String.IsNullOrEmpty(xmlDefinition))
                {
                    XDocument doc = XDocument.Parse(xmlDefinition);
                    foreach (XElement el in doc.Descendants("UniBox"))
                    {
                        uniDefinitions.Add(new UniboxDefinition(el));
                    }
                }
                else if (!String.IsNullOrEmpty(allowedTemplates))
                {
                    foreach (KeyValuePair<string, string> p in StringHelper.SplitDictionary(allowedTemplates))
                    {
                        if (String.IsNullOrEmpty(p.Value))
                        {
                            uniDefinitions.Add(new UniboxDefinition(p.Key, p.Key));
                        }
                        else
                        {
                            uniDefinitions.Add(new UniboxDefinition(p.Key, p.Value));
                        }
                    }
                }
            }
            // Loads this parent's boxes for the current module key, ordered by WM40_Position. That
            // order is what the move up and move down handlers swap.
            ISelect boxes = getSelect(Binder["WM40_UniBox"].Where("WM40_L_id='" + referenceId + "' AND WM40_ModuleKey={0}", moduleKey), "WM40_Position");
            // Visitors without editor rights see only visible boxes, while editors also see hidden
            // ones.
            if (!HasEditorRights("WM40_UniBox"))
            {
                boxes = boxes.Where("WM40_Visible = 1");
            }
            string itemsControlName = "uniboxItems";
            // The main template gets the box count under the key "count". The item template
            // controls are added later to its container named by itemsControlName.
            Control control = createMainTemplateControl(null, ref itemsControlName, new string[] { "count" }, new object[] { boxes.Objects.Count });
            Controls.Add(control);
            Dictionary<string, object> menuItems = new Dictionary<string, object>();
            if (HasEditorRights("WM40_UniBox"))
            {
                // Each definition gets a menu entry whose postback argument is addbox_ plus its
                // list index. processPostBack converts that index back into a definition.
                if (maxBoxCount == -1 || maxBoxCount > boxes.Objects.Count)
                {
                    for(int i=0;i<uniDefinitions.Count;i++)
                    {
                        UniboxDefinition definition = uniDefinitions[i];
                        // Single quotes in the generated postback link are replaced with double
                        // quotes before the link is stored as the menu value.
                        string postBack = Page.GetPostBackClientHyperlink(this, String.Format("addbox_{0}", i)).Replace("'", "\"");
                        if (!String.IsNullOrEmpty(definition.Caption))
                        {
                            // Menu entries are keyed by their formatted text, so Dictionary.Add
                            // throws if two definitions produce the same caption.
                            menuItems.Add(String.Format(EditMenuAddTitle, definition.Caption), postBack);
                        }
                        else
                        {
                            menuItems.Add(String.Format(EditMenuAddTitle, definition.TemplateName), postBack);
                        }
                    }
                    createEditMenu(control, EditMenuTitle, menuItems);
                }
            }
            Control itemsControl = StormCMSSystem.FindControlRecursive(control, itemsControlName);
            // When there is nothing to show and the user cannot add boxes, the surrounding parent
            // is hidden.
            if (boxes.Objects.Count == 0 && !HasEditorRights("WM40_UniBox"))
            {
                HideParent();
            }
            if (itemsControl != null)
            {
                itemsControlName = "uniboxItem";
                int index = 0;
                // The index is 1-based: the first box gets 1 in its template data.
                foreach (DObject obj in boxes.Objects)
                {
                    index++;
                    UniboxDefinition definition = null;
                    // The first definition whose template name equals the box's Template field is
                    // used. If none matches, definition stays null and the default edit caption
                    // applies.
                    foreach (UniboxDefinition def in uniDefinitions)
                    {
                        if (def.TemplateName == obj["Template"].AsStringN)
                        {
                            definition = def;
                            break;
                        }
                    }
                    // Načtení target objektu UniBoxu
                    DObject target = null;
                    string targetModuleKey = "";
                    // A target is loaded only when the box names an object type and has a positive
                    // Slave_id. Its own ModuleKey is read only if that type has such a field.
                    if (!obj["ObjectName"].IsNullOrDBNull && obj["Slave_id"].AsInt32N > 0)
                    {
                        target = StormCMSSystem.Binder.GetObject(obj["ObjectName"].AsStringN, obj["Slave_id"].AsInt32N);
                        if (target != null && target.Definition.FindField("ModuleKey") != null)
                        {
                            targetModuleKey = target["ModuleKey"].AsStringN;
                        }
                    }

                    // Vytvoření UniBoxu
                    string[] keys = new string[] {"index", "uniObject", "doMoveUp", "doMoveDown", "editUrl", "doDelete" }; 
                    // The move and delete arguments carry the box's primary key. processPostBack
                    // compares prefixes in lower case, so the mixed-case spelling here still
                    // matches.
                    object[] data = new object[] {index, obj, Page.GetPostBackClientEvent(this, String.Format("moveUpbox_{0}", obj.PrimaryKey)), Page.GetPostBackClientEvent(this, String.Format("moveDownBox_{0}", obj.PrimaryKey)), getDetailHref("WM40_UniBox", obj.PrimaryKey.ToString(), ""), Page.GetPostBackClientEvent(this, String.Format("deleteBox_{0}", obj.PrimaryKey)) }; 
                    control = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), target, ref itemsControlName, keys, data);
                    itemsControl.Controls.Add(control);
                    if (target != null && HasEditorRights(target, target.Name))
                    {
                        // The edit caption is swapped in for this one item and restored right
                        // after, so the next box starts from the control's default title again.
                        string oldEditTitle = editMenuItemTitle;

                        if (definition != null && !String.IsNullOrEmpty(definition.EditCaption))
                        {
                            editMenuItemTitle = definition.EditCaption;
                        }

                        createItemEdit(control, "uniboxObjectEdit_" + target.PrimaryKey, StormCMSSystem.GetDetailHref(target.Name, target.PrimaryKey.ToString(), targetModuleKey, Page));
                        editMenuItemTitle = oldEditTitle;
                    }

                    // Načtení vnitřního designu individuální nebo výchozí
                    String uniboxTempalte = CMSHelper.GetFileTemplate(CMSHelper.GetTemplateFilename(obj["Template"].AsStringN + ".html", new string[] { String.Format("/content/{0}/uni-boxes", StormCMSSystem.Language), String.Format("/content/{0}/uni-boxes", StormCMSSystem.DefaultLanguage) }));
                    String subTemplateContainerName = "";
                    Control uniboxItem = createTemplateControl(uniboxTempalte, target, ref subTemplateContainerName, keys, data);
                    // Vnoření voláného šablony pro kontent do šablony UniBoxu
                    Control subTemplateContainer = StormCMSSystem.FindControlRecursive(control, itemsControlName);
                    if (subTemplateContainer != null)
                    {
                        subTemplateContainer.Controls.Add(uniboxItem);
                    }
                }
            }
            // Only postbacks whose event target ends, after its last "$", with this control's ID
            // are handled, and only for users with editor rights on WM40_UniBox.
            if (IsPostBack)
            {
                string eventArgument = Page.Request.Form["__EVENTARGUMENT"];
                string eventTarget = Page.Request.Form["__EVENTTARGET"];
                if (eventTarget != null && eventTarget.Substring(eventTarget.LastIndexOf("$") + 1) == ID && HasEditorRights("WM40_UniBox"))
                {
                    processPostBack( eventArgument);
                }
            }
        }

        private void processPostBack(string eventArgument)
        {
            if (eventArgument.ToLower().StartsWith("addbox_"))
            {
                // The text after the 7-character "addbox_" prefix is the index into uniDefinitions
                // built earlier in createControl.
                UniboxDefinition definition = uniDefinitions[Convert.ToInt32(eventArgument.Substring(7))];
                if (definition == null)
                {
                    throw new Exception(String.Format("Nenalezena definice UniBoxu pro '{0}'", eventArgument));
                }

                DObject obj = StormCMSSystem.Binder.NewObject("WM40_UniBox");
                obj["ModuleKey"].Value = moduleKey;
                obj["L_id"].Value = referenceId;
                obj["Template"].Value = definition.TemplateName;
                // A new box goes 10 past the current highest position for this parent and module
                // key. For example, a maximum of 30 gives 40, and no rows or a NULL maximum gives
                // 10.
                DataTable dt = StormCMSSystem.Binder.GetRawSql("select max(WM40_Position) from WM40_UniBox where WM40_L_id={1} and WM40_ModuleKey={0}", moduleKey, referenceId);
                if (dt.Rows.Count > 0 && !Convert.IsDBNull(dt.Rows[0][0]))
                {
                    obj["Position"].Value = 10 + Convert.ToInt32(dt.Rows[0][0]);
                }
                else
                {
                    obj["Position"].Value = 10;
                }

                obj["Name"].Value = String.Format("Unibox ({0}) index {1}", definition.TemplateName, obj["Position"].AsInt32N);
                // The box is saved before any target exists, so it has a primary key. It is then
                // marked as not new before it is changed and saved again below.
                obj.Save();
                obj.NewObject = false;

                // Založení jednotlivých výchozích objektů pro některé definice
                if (!String.IsNullOrEmpty(definition.ObjectName))
                {
                    obj["ObjectName"].Value = definition.ObjectName;
                    DObject changedObject = StormCMSSystem.Binder.NewObject(definition.ObjectName);
                    string changedModuleKey = "";
                    if (changedObject.Definition.FindField("ModuleKey") != null)
                    {
                        changedModuleKey = StormCMSSystem.FormatTemplate(this, definition.ObjectModuleKey, obj);
                        changedObject["ModuleKey"].Value = changedModuleKey;
                    }

                    switch (definition.ObjectName.ToLower())
                    {
                        case "wm01_menu":
                            changedObject["Title"].Value = "menu"; break;
                        case "wm03_gallery":
                            {
                                changedObject["Title"].Value = "gallery";
                                changedObject["Image"].Value = "";
                            } break;
                    }
                    changedObject.Save();

                    obj["Slave_id"].Value = changedObject.PrimaryKey;
                    obj.Save();
                    // The redirect passes false, so the current response is not ended at this
                    // point.
                    Response.Redirect(StormCMSSystem.GetDetailHref(definition.ObjectName, changedObject.PrimaryKey.ToString(), changedModuleKey, Page), false);
                }
                else
                {
                    UrlHelper.ReloadPage();
                }
            }

            if (eventArgument.ToLower().StartsWith("deletebox_"))
            {
                // The text after the 10-character "deletebox_" prefix is the box's primary key.
                DObject o = StormCMSSystem.Binder.GetObject("WM40_UniBox", eventArgument.Substring(10));
                o.Delete();
                UrlHelper.ReloadPage();
            }

            if (eventArgument.ToLower().StartsWith("moveupbox_"))
            {
                DObject o = StormCMSSystem.Binder.GetObject("WM40_UniBox", eventArgument.Substring(10));
                // A box without a position only gets position 0 and is not swapped. The same rule
                // applies to move down.
                if (o["Position"].IsNullOrDBNull)
                {
                    o["Position"].Value = 0;
                    o.Save();
                }
                else
                {
                    int originalPos = o["Position"].AsInt32N;
                    // Up is towards the box shown before it (the boxes are shown by WM40_Position), within its own set.
                    ISelect query = Binder["WM40_UniBox"].Where("WM40_L_id={0} AND WM40_ModuleKey={1} AND WM40_Position < {2}", o["L_id"].Value, o["ModuleKey"].Value, originalPos).Order("WM40_Position DESC");
                    if (query.Objects.Count > 0)
                    {
                        int newPos = query.Objects[0]["Position"].AsInt32N;
                        query.Objects[0]["Position"].Value = o["Position"].AsInt32N;
                        query.Objects[0].Save();
                        o["Position"].Value = newPos;
                        o.Save();
                    }
                }
                UrlHelper.ReloadPage();
            }

            if (eventArgument.ToLower().StartsWith("movedownbox_"))
            {
                // The text after the 12-character "movedownbox_" prefix is the box's primary key.
                DObject o = StormCMSSystem.Binder.GetObject("WM40_UniBox", eventArgument.Substring(12));
                if (o["Position"].IsNullOrDBNull)
                {
                    o["Position"].Value = 0;
                    o.Save();
                }
                else
                {
                    int originalPos = o["Position"].AsInt32N;
                    // Mirrors move up, swapping with the nearest higher position, so the last box
                    // stays put.
                    ISelect query = Binder["WM40_UniBox"].Where("WM40_L_id={0} AND WM40_ModuleKey={1} AND WM40_Position > {2}", o["L_id"].Value, o["ModuleKey"].Value, originalPos).Order("WM40_Position ASC");
                    if (query.Objects.Count > 0)
                    {
                        int newPos = query.Objects[0]["Position"].AsInt32N;
                        query.Objects[0]["Position"].Value = o["Position"].AsInt32N;
                        query.Objects[0].Save();
                        o["Position"].Value = newPos;
                        o.Save();
                    }
                }
                UrlHelper.ReloadPage();
            }
        }
    }
}
