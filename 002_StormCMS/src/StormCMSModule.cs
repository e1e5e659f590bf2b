/*
 * Hooks a CMS's business rules into a data binder's object lifecycle events and into static login
 * and serialization events, and offers page-level helpers for orders, exports, import, mail and
 * product copies. Init stores the binder and subscribes the handlers; the handlers and several
 * public methods then use that stored binder, so Init must run first. The save, delete and
 * initialization handlers keep companion records in step with the objects being changed: nice-URL
 * rows, per-language text rows, the category tree structure, child records and change logs.
 * Behaviour per object type is chosen by lowercased object name, and the semicolon-bounded name
 * lists in the fields decide which types get localization and nice URLs.
 */
using DynamicObjects;
using GlobalLib;
using JeffWilcox.Controls.Compression;
using JeffWilcox.Controls.Compression.Internal;
using Newtonsoft.Json;
using OfficeOpenXml;
using StormCMS.Controls;
using EvnoTia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Services.Protocols;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Linq;

namespace StormCMS
{
    /// <summary>
    /// The name lists are kept as strings bounded by semicolons, so membership can be tested by
    /// searching for ";name;", and the paired dictionaries hold the same names for key lookups.
    /// </summary>
    public class StormCMSModule : IStormModule
    {
        /// <summary>
        /// Assigned only by Init; until then it is null, and public methods that use it, such as
        /// GetLocalizedValue or AddOrderItem, throw NullReferenceException.
        /// </summary>
        private IDataBinder binder;
        /// <summary>
        /// Object types whose text fields are read from and written to per-language localization
        /// rows, and whose nice-URL row is removed after the object is deleted; matched by
        /// lowercased name through localizedObjectsDict.
        /// </summary>
        private String localizedObjects = ";wm01_menu;wm02_article;wm03_gallery;wm04_tree;wm05_catalog;wm12_files;wm15_inquiry;wm30_userfield;";
        /// <summary>
        /// Built from localizedObjects by StringHelper.SplitDictionary in the constructor and in
        /// the LocalizedObjects setter; only its keys are consulted, with lowercased object names.
        /// </summary>
        private Dictionary<String, String> localizedObjectsDict = new Dictionary<string, string>();
        /// <summary>
        /// Lowercased property names that are left out when stored localizations are applied in
        /// setObjectLocalization.
        /// </summary>
        private String localizedFieldsExclude = ";wm31_valuetext;";
        /// <summary>
        /// Rebuilt by the LocalizedFieldsExclude setter; setObjectLocalization tests lowercased
        /// property names against its keys.
        /// </summary>
        private Dictionary<String, String> localizedFieldsExcludeDict = new Dictionary<string, string>();
        /// <summary>
        /// Object types allowed a nice URL by CheckObjectAllowNiceurl. The string is searched
        /// directly, so each name needs a semicolon on both sides; a name like "menu" cannot match
        /// ";wm01_menu;" because the search includes the bounding semicolons.
        /// </summary>
        private String niceUrlObjects = ";wm01_menu;wm02_article;wm03_gallery;wm04_tree;wm05_catalog;wm12_files;";

        /// <summary>
        /// Unlike the other two lists, this setter builds no dictionary, because
        /// CheckObjectAllowNiceurl searches the string itself; an assigned value must keep its
        /// leading and trailing semicolons.
        /// </summary>
        public String NiceUrlObjects
        {
            get { return niceUrlObjects; }
            set { niceUrlObjects = value; }
        }

        public String LocalizedFieldsExclude
        {
            get { return localizedFieldsExclude; }
            // Setting the string also replaces the dictionary, so the two agree after every
            // assignment.
            set
            {
                localizedFieldsExclude = value;
                localizedFieldsExcludeDict = StringHelper.SplitDictionary(localizedFieldsExclude);
            }
        }

        public String LocalizedObjects
        {
            get { return localizedObjects; }
            set
            {
                localizedObjects = value;
                localizedObjectsDict = StringHelper.SplitDictionary(localizedObjects);
            }
        }

        /// <summary>
        /// Raised by CheckObjectAllowNiceurl with a null sender once an object's type is in the
        /// list; a handler sets Cancel on the shared args to deny that object a nice URL.
        /// </summary>
        public event DObjectEvent OnObjectBeforeNiceurl;

        /// <summary>
        /// Returns false for types outside niceUrlObjects without raising the event, true when no
        /// handler is attached, and otherwise the negation of Cancel after all handlers ran on one
        /// args instance, so the last value written to Cancel decides. Example: "WM02_Article" is
        /// lowercased to "wm02_article", ";wm02_article;" is found, and the event decides.
        /// </summary>
        public bool CheckObjectAllowNiceurl(DObject obj)
        {
            if (!niceUrlObjects.Contains(";" + obj.Name.ToLower() + ";")) { return false; }
            else if (OnObjectBeforeNiceurl != null)
            {
                DObjectEventArgs e = new DObjectEventArgs(obj);
                OnObjectBeforeNiceurl(null, e);
                return !e.Cancel;
            }
            return true;
        }

        /// <summary>
        /// Only the localized-object dictionary is built here; the nice-URL list needs none.
        /// </summary>
        public StormCMSModule()
        {
            localizedObjectsDict = StringHelper.SplitDictionary(localizedObjects);
        }

        /// <summary>
        /// Call once per module instance: each call adds another subscription, so the handlers
        /// would run once per call, and the static DObject and StormSystem events keep this
        /// instance reachable for the life of the process.
        /// </summary>
        public void Init(IDataBinder binder)
        {
            this.binder = binder;

            binder.OnObjectBeforeSave += new DObjectEvent(binder_OnObjectBeforeSave);
            binder.OnGetDefinition += new DObjectDefinitionEvent(binder_OnGetDefinition);
            binder.OnObjectNew += new DObjectEvent(binder_OnObjectNew);
            binder.OnObjectInitialization += new DObjectEvent(binder_OnObjectInitialization);
            binder.Definition.OnDefinitionAdd += new ObjectDefinitionDelegate(binder_Definition_OnDefinitionAdd);
            binder.OnObjectBeforeDelete += new DObjectEvent(binder_OnObjectBeforeDelete);
            binder.OnObjectAfterDelete += new DObjectEvent(binder_OnObjectAfterDelete);
            binder.OnObjectAfterSave += new DObjectEvent(binder_OnObjectAfterSave);

            binder.OnGetRights += new RightsEvent(binder_OnGetRights);
            StormSystem.OnAfterLogin += new EventHandler(StormSystem_OnAfterLogin);

            // These are static events, so the two handlers below run for every DObject serialized
            // or deserialized in the process, not only for objects of this binder, and they use
            // this module's binder to reload objects.
            DObject.OnSerialize += new DObjectSerializationEvent(DObject_OnSerialize);
            DObject.OnDeSerialize += new DObjectSerializationEvent(DObject_OnDeSerialize);
        }

        /// <summary>
        /// Inverse of DObject_OnSerialize. New objects are recreated from their stored property
        /// values, while saved objects are reloaded through the binder by their stored id, so their
        /// state comes from storage rather than from the serialized data. All entries are first
        /// copied into a dictionary so that absent names can be tested with ContainsKey and
        /// TryGetValue.
        /// </summary>
        private void DObject_OnDeSerialize(Object sender, DObjectSerializationEventArgs e)
        {
            String objName = e.Info.GetString("ObjectName");
            Object objId = null;
            Dictionary<String, Object> serializationValues = new Dictionary<string, object>();
            SerializationInfoEnumerator en = e.Info.GetEnumerator();
            while (en.MoveNext())
            {
                serializationValues.Add(en.Current.Name, en.Current.Value);
            }

            if (serializationValues.ContainsKey("NewObject") && (bool)serializationValues["NewObject"])
            {
                // objId is still null here, as a new object carries no stored id.
                e.Obj.Deserialize(binder, objName, objId);
                e.Obj.NewObject = true;
                foreach (DProperty p in e.Obj.Properties)
                {
                    Object val = null;
                    serializationValues.TryGetValue(p.Name, out val);
                    // Properties with no stored entry were null or DBNull when serialized, since
                    // the serializer skips those, so they are reset to DBNull rather than kept at
                    // whatever Deserialize set.
                    if (val != null)
                    {
                        p.Value = val;
                    }
                    else
                    {
                        p.Value = DBNull.Value;
                    }
                }
            }
            else
            {
                // The indexer throws KeyNotFoundException when neither a true NewObject flag nor
                // an ObjectId was stored.
                objId = serializationValues["ObjectId"];
                if (objId != null)
                {
                    // The id was stored as Int32 and is handed to Deserialize in its string form,
                    // e.g. 42 becomes "42".
                    objId = objId.ToString();
                    e.Obj.Deserialize(binder, objName, objId);
                }
            }
        }

        /// <summary>
        /// Writes either a full snapshot or just a reference: new objects store their name, a
        /// NewObject flag and each non-null property with its type, while saved objects store only
        /// their name and their primary key as Int32. Any failure, such as a primary key that
        /// Convert.ToInt32 cannot parse, is logged with the values written so far, and the current
        /// HTTP session, if any, is abandoned; the exception is not rethrown.
        /// </summary>
        private void DObject_OnSerialize(Object sender, DObjectSerializationEventArgs e)
        {
            try
            {
                // Info that already holds members is left as it is, so a second call for the same
                // SerializationInfo adds nothing and does not run into AddValue's duplicate-name
                // exception.
                if (e.Info.MemberCount > 0) { return; }
                else
                {
                    e.Info.AddValue("ObjectName", e.Obj.Name);
                    if (e.Obj.NewObject)
                    {
                        e.Info.AddValue("NewObject", true);
                        foreach (DProperty p in e.Obj.Properties)
                        {
                            if (!p.IsNullOrDBNull) { e.Info.AddValue(p.Name, p.Value, p.Type); }
                        }
                    }
                    else
                    {
                        e.Info.AddValue("ObjectId", Convert.ToInt32(e.Obj.PrimaryKey));
                    }
                }
            }
            catch (Exception ex)
            {
                // The partial contents are listed as "name=value; " pairs for the log message,
                // which also carries the object name, primary key, streaming context state and
                // type name.
                String values = "";
                SerializationInfoEnumerator en = e.Info.GetEnumerator();
                while (en.MoveNext())
                {
                    values += en.Current.Name + "=" + en.Current.Value + "; ";
                }

                StormCMSSystem.LogException(new Exception(String.Format("Chyba serializace objektu {0}:{4}, Context.State: {1}, Info.Type: {2}, Info.Values: {3}", e.Obj.Name, e.Context.State, e.Info.FullTypeName, values, e.Obj.PrimaryKey), ex));
                if (HttpContext.Current != null && HttpContext.Current.Session != null) { HttpContext.Current.Session.Abandon(); }
            }
        }

        /// <summary>
        /// Runs after an object is removed. It drops the object's nice-URL row when its type is
        /// localized, logs the change when the LogChanges setting is "true", and then cascades by
        /// type: a deleted category removes its child categories, products and gallery items and
        /// updates the tree structure, and a deleted unibox entry deletes the object it points to.
        /// </summary>
        private void binder_OnObjectAfterDelete(object sender, DObjectEventArgs e)
        {
            ISelect sel;
            if (localizedObjectsDict.ContainsKey(e.Obj.Name.ToLower()))
            {
                sel = binder["WM24_NiceUrl"].Where("WM24_Object={0} AND WM24_L_id={1}", e.Obj.Name, e.Obj.PrimaryKey);
                // Caching is turned off so the lookup sees the current rows; errors from reading
                // or deleting the row are swallowed so they cannot stop the rest of the cleanup.
                sel.AllowCache = false;
                try
                {
                    if (sel.Objects.Count > 0)
                    {
                        sel.Objects[0].Delete();
                    }
                }
                catch { }
            }

            if (WebConfigurationManager.AppSettings["LogChanges"] == "true")
            {
                StormSystem.LogChanges(e.Obj, binder);
            }

            switch (e.Obj.Name.ToLower())
            {
                case "wm04_tree":
                    // The three cascades sit in separate try blocks, so a failure while deleting
                    // one kind of child still lets the next kinds run; each failure sets Message
                    // and Cancel on the args and is logged with the inner exception.
                    try
                    {
                        foreach (DObject child in e.Obj.Slaves["WM04_Tree", "WM04_WM04_id"])
                        {
                            child.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        ex = new Exception("Chyba mazání podřízených stromů", ex);
                        e.Message = ex.Message;
                        e.Cancel = true;
                        StormCMSSystem.LogException(ex);
                    }

                    try
                    {
                        foreach (DObject child in e.Obj.Slaves["WM05_Catalog", "WM05_WM04_id"])
                        {
                            child.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        ex = new Exception("Chyba mazání podřízených produktů", ex);
                        e.Message = ex.Message;
                        e.Cancel = true;
                        StormCMSSystem.LogException(ex);
                    }

                    try
                    {
                        foreach (DObject child in e.Obj.Slaves["WM03_Gallery", "WM03_WM04_id"])
                        {
                            child.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        ex = new Exception("Chyba mazání podřízených obrázků", ex);
                        e.Message = ex.Message;
                        e.Cancel = true;
                        StormCMSSystem.LogException(ex);
                    }

                    // The tree structure is updated when the deleted category was a root with no
                    // parent link, or when its parent's activity flag reads true; a category under
                    // an inactive parent is not removed from it.
                    if (e.Obj["WM04_WM04_id"].LinkObject == null)
                    {
                        StormCMSSystem.RemoveTree(e.Obj);
                    }
                    else if (e.Obj["WM04_WM04_id"].LinkObject["activity"].AsBoolNullFalse)
                    {
                        StormCMSSystem.RemoveTree(e.Obj);
                    }
                    break;
                case "wm40_unibox":
                    // ObjectName and Slave_id name the target type and id; an empty name skips the
                    // lookup, and a target that no longer exists is ignored.
                    if (e.Obj["ObjectName"].AsStringN != "")
                    {
                        DObject obj = binder.GetObject(e.Obj["ObjectName"].AsStringN, e.Obj["Slave_id"].AsInt32N);
                        if (obj != null) { obj.Delete(); }
                    }
                    break;
            }
        }

        /// <summary>
        /// After a login, records who logged in and from where when the LogUsers setting is "true",
        /// then restores the logged contact's saved basket. The basket is JSON in the contact's
        /// Basket field, read with Newtonsoft.Json, re-initialised and refreshed, and put into the
        /// session only when the session basket for the same module key is empty, so items
        /// collected before login are kept. Basket errors are logged and do not fail the login.
        /// </summary>
        private void StormSystem_OnAfterLogin(object sender, EventArgs e)
        {
            if (WebConfigurationManager.AppSettings["LogUsers"] == "true")
            {
                String info = "";
                if (HttpContext.Current != null && HttpContext.Current.Request != null)
                {
                    // The info text holds the request URL, the referrer when there is one, and the
                    // client address, one per line.
                    info += "URL: " + HttpContext.Current.Request.Url + System.Environment.NewLine;
                    if (HttpContext.Current.Request.UrlReferrer != null) { info += "URL Referrer: " + HttpContext.Current.Request.UrlReferrer + System.Environment.NewLine; }
                    info += "Client IP: " + HttpContext.Current.Request.UserHostAddress;
                }

                if (StormSystem.LoggedUser != null)
                {
                    StormSystem.LogMessage(LogType.Info, String.Format("Přihlášení uživatele: {0} ({1})", StormSystem.LoggedUser.FullName, StormSystem.LoggedUser.UserName), info);
                }
            }

            if (StormCMSSystem.LoggedContact != null)
            {
                try
                {
                    if (!String.IsNullOrEmpty(StormCMSSystem.LoggedContact["Basket"].AsStringN))
                    {
                        JsonSerializer ser = new JsonSerializer();
                        using (StringReader sr = new StringReader(StormCMSSystem.LoggedContact["Basket"].AsStringN))
                        {
                            CatalogBasket basket = (CatalogBasket)ser.Deserialize(sr, typeof(CatalogBasket));
                            basket.InitDeserialize();
                            basket.UpdateBasket();
                            // Example: with module key "catalog" the basket goes to session key
                            // "CatalogBasket_catalog", but only if GetBasket("catalog") currently
                            // has no items.
                            if (StormCMSSystem.GetBasket(basket.ModuleKey).Count == 0)
                            {
                                HttpContext.Current.Session["CatalogBasket_" + basket.ModuleKey] = basket;
                            }
                        }
                    }
                }
                catch (Exception ex) { StormCMSSystem.LogException(ex); }
            }
        }

        /// <summary>
        /// Without a logged CMS user e.Rights is left unchanged; otherwise rights come from that
        /// user, for the specific object when one is given and for the named right target
        /// otherwise.
        /// </summary>
        private void binder_OnGetRights(Object sender, RightsEventArgs e)
        {
            if (StormCMSSystem.LoggedUser != null)
            {
                if (e.Object != null)
                {
                    e.Rights = StormCMSSystem.LoggedUser.GetRights(e.Object, true);
                }
                else
                {
                    e.Rights = StormCMSSystem.LoggedUser.GetRights(e.RightTarget, true);
                }
            }
        }

        /// <summary>
        /// After a save, logs the change when LogChanges is "true" and then reacts by type:
        /// category changes update the tree structure, and an order whose state changed is mailed
        /// the template for that state.
        /// </summary>
        private void binder_OnObjectAfterSave(object sender, DObjectEventArgs e)
        {
            if (WebConfigurationManager.AppSettings["LogChanges"] == "true")
            {
                // With logging on, a catalog save whose only changed property is WM05_Clicks
                // returns at once, as does any banner-click save, so neither is logged nor reaches
                // the type switch below. Example: a click-counter update changes just WM05_Clicks,
                // props becomes ["WM05_Clicks"], and nothing is logged.
                switch (e.Obj.Name.ToLower())
                {
                    case "wm05_catalog":
                        List<String> props = new List<string>();
                        foreach (DProperty p in e.Obj.Properties)
                        {
                            if (p.Changed) { props.Add(p.Name); }
                        }
                        if (props.Count == 1 && props[0].ToLower() == "wm05_clicks") { return; }
                        break;
                    case "wm23_bannerclicks": return;
                }

                // Deleted objects are logged by the delete handler instead.
                if (!e.Obj.Deleted) { StormSystem.LogChanges(e.Obj, binder); }
            }

            switch (e.Obj.Name.ToLower())
            {
                case "wm04_tree":
                    // Only a new category or a change of parent alters the structure; with the
                    // RebuildLPTree setting on, the whole tree is rebuilt, and otherwise the
                    // single node is added or moved.
                    if (e.Obj.NewObject || e.Obj["WM04_WM04_id"].Changed)
                    {
                        if (StormCMSSystem.Settings.AsBool(CMSSettings.SettingsType.RebuildLPTree))
                        {
                            StormCMSSystem.RebuildTree();
                        }
                        else
                        {
                            if (e.Obj.NewObject) { StormCMSSystem.AddToTree(e.Obj); }
                            else { StormCMSSystem.MoveTree(e.Obj); }
                        }
                    }
                    break;
                case "wm07_order":
                    if (e.Obj["OrderState"].Changed)
                    {
                        // Current language first, default language second. Example: language "en",
                        // default "cz" and state 3 give
                        // "/content/en/DefaultTemplates/OrderStateMail_3.xml" and then
                        // "/content/cz/DefaultTemplates/OrderStateMail_3.xml"; the first existing
                        // file is used and the loop breaks, so at most one mail is sent even when
                        // both languages are the same.
                        String[] templateStates = { String.Format("/content/{0}/DefaultTemplates/OrderStateMail_{1}.xml", StormCMSSystem.Language, e.Obj["OrderState"].AsInt32N), 
                                                    String.Format("/content/{0}/DefaultTemplates/OrderStateMail_{1}.xml", StormCMSSystem.DefaultLanguage, e.Obj["OrderState"].AsInt32N) };
                        foreach (String tplFilename in templateStates)
                        {
                            if (File.Exists(HttpContext.Current.Server.MapPath(tplFilename)))
                            {
                                try
                                {
                                    String tplContent = StormCMSSystem.GetFileContent(tplFilename, true);
                                    // The template is formatted with the order as its data object
                                    // and must then parse as XML: the root's html, files, from and
                                    // subject attributes configure the mail, and its inner text is
                                    // the body.
                                    tplContent = StormCMSSystem.FormatTemplate(this, tplContent, e.Obj, null);
                                    XmlDocument xmldoc = new XmlDocument();
                                    xmldoc.LoadXml(tplContent);
                                    XmlElement root = xmldoc.DocumentElement;
                                    bool html = false;
                                    if (root.Attributes["html"] != null && root.Attributes["html"].Value.ToLower() == "true") { html = true; }
                                    String[] files = null;
                                    if (root.Attributes["files"] != null)
                                    {
                                        files = root.Attributes["files"].Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                        for (int x = 0; x < files.Length; x++)
                                        {
                                            // Entries that are not existing paths are treated as
                                            // site paths and mapped, e.g. "/content/terms.pdf"
                                            // becomes a physical path under the site root.
                                            if (!File.Exists(files[x]))
                                            {
                                                files[x] = HttpContext.Current.Server.MapPath(files[x]);
                                            }
                                        }
                                    }
                                    // A missing from or subject attribute throws here; the
                                    // recipient is the order's Email, and the last argument passes
                                    // the order's id.
                                    MailHelper.SendMail(root.Attributes["from"].Value, e.Obj["Email"].AsStringN, "", root.Attributes["subject"].Value, root.InnerText, html, files, false, Convert.ToInt32(e.Obj.PrimaryKey));
                                }
                                catch (Exception ex)
                                {
                                    StormCMSSystem.LogException(new Exception("Chyba automatického mailu při změně objednávky", ex));
                                    // Rethrown after logging, so the exception reaches the code
                                    // that saved the order.
                                    throw;
                                }
                                break;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// An order's product lines are deleted before the order itself, one at a time through
        /// their own Delete.
        /// </summary>
        private void binder_OnObjectBeforeDelete(object sender, DObjectEventArgs e)
        {
            switch (e.Obj.Name.ToLower())
            {
                case "wm07_order":
                    foreach (DObject item in e.Obj.Slaves["WM08_OrderProduct", ""])
                    {
                        item.Delete();
                    }
                    break;
            }
        }

        /// <summary>
        /// Definitions named with a "yaf_" prefix get a zero prefix length and no default filter,
        /// unlike the WM tables, whose fields are addressed without their first five characters
        /// (WM09_Text is read as "Text").
        /// </summary>
        private void binder_Definition_OnDefinitionAdd(object sender, DObjectDefinition def)
        {
            if (def.Name.ToLower().StartsWith("yaf_"))
            {
                def.PrefixLength = 0;
                def.DefaultFilter = "";
            }
        }

        /// <summary>
        /// Finds the localization row for one property of one object in one language. The language,
        /// object and property names are lowercased both when searching and when creating, so
        /// callers may pass any case. With createNew and no match it returns an unsaved row with
        /// its key fields set, which the caller must fill with Text and save; otherwise a miss
        /// returns null. Where several rows match, the first is returned.
        /// </summary>
        private DObject getLocalization(int id, String localization, String objectName, String propertyName, bool createNew)
        {
            ISelect sel = binder["WM09_Localization"].Where("WM09_L_id={0} AND WM09_Localization={1} AND WM09_Object={2} AND WM09_Property={3}", id, localization.ToLower(), objectName.ToLower(), propertyName.ToLower());
            if (sel.Objects.Count > 0)
            {
                return sel.Objects[0];
            }
            else
            {
                if (createNew)
                {
                    DObject loc = binder.NewObject("WM09_Localization");
                    loc["L_id"].Value = id;
                    loc["Localization"].Value = localization.ToLower();
                    loc["Object"].Value = objectName.ToLower();
                    loc["Property"].Value = propertyName.ToLower();
                    return loc;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the property has no localization in that language; no row is created.
        /// </summary>
        public String GetLocalizedValue(int id, String localization, String objectName, String propertyName)
        {
            DObject loc = getLocalization(id, localization, objectName, propertyName, false);
            if (loc == null) { return null; }
            else { return loc["Text"].AsStringN; }
        }

        /// <summary>
        /// Applies one language to a whole object with a single query for all its stored texts,
        /// then localizes each string property except excluded ones and the ModuleKey field.
        /// Properties with no stored text are localized with their own value, so every eligible
        /// property ends up localized either way.
        /// </summary>
        private void setObjectLocalization(DObject obj, String localization)
        {
            String sql = "select WM09_Property, WM09_Text from WM09_Localization where WM09_L_id={0} AND WM09_Localization={1} AND WM09_Object={2}";
            DataTable dt = binder.GetRawSql(sql, obj.PrimaryKey, localization.ToLower(), obj.Name.ToLower());
            Dictionary<string, object> versions = new Dictionary<string, object>();
            foreach (DataRow dr in dt.Rows)
            {
                // WM09_Property is stored lowercased by getLocalization, which is why the lookup
                // below lowercases the property name; two rows for the same property would make
                // Add throw ArgumentException.
                versions.Add((String)dr["WM09_Property"], dr["WM09_Text"]);
            }

            foreach (DProperty p in obj.Properties)
            {
                if (!localizedFieldsExcludeDict.ContainsKey(p.Name.ToLower()) && p.Type == typeof(String) && p.Name.Substring(5).ToLower() != "modulekey")
                {
                    object value;
                    if (versions.TryGetValue(p.Name.ToLower(), out value))
                    {
                        obj[p.Name].Localize(value);
                    }
                    else
                    {
                        obj[p.Name].Localize(obj[p.Name].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Single-property form: uses the stored text when a row exists and the property's own
        /// value otherwise; the primary key must be a boxed int for the cast to succeed.
        /// </summary>
        private void setObjectLocalization(DObject obj, String localization, String propertyName)
        {
            DObject loc = getLocalization((int)obj.PrimaryKey, localization, obj.Name, propertyName, false);
            if (loc != null)
            {
                obj[propertyName].Localize(loc["Text"].Value);
            }
            else
            {
                obj[propertyName].Localize(obj[propertyName].Value);
            }
        }

        /// <summary>
        /// Runs when an object is loaded. Localizable types get their texts in the current language
        /// when it differs from the default, every object gets its nice URL resolved by GetCoolUrl,
        /// users gain calculated properties for their contact id and a roles list, and user-field
        /// values of the ListFromText type gain a display text.
        /// </summary>
        private void binder_OnObjectInitialization(object sender, DObjectEventArgs e)
        {
            if (StormCMSSystem.Language != StormCMSSystem.DefaultLanguage && localizedObjectsDict.ContainsKey(e.Obj.Name.ToLower()))
            {
                setObjectLocalization(e.Obj, StormCMSSystem.Language);
            }

            StormCMSSystem.GetCoolUrl(e.Obj);

            if (e.Obj.Name.ToLower() == "sd21_user")
            {
                ISelect sel = binder["WM16_Contact"].Where("WM16_SD21_id={0}", e.Obj.PrimaryKey);
                if (sel.Objects.Count > 0)
                {
                    // WM16_contact holds the id of the first contact linked to the user, or DBNull
                    // when none is linked.
                    e.Obj.AddCalcProperty("WM16_contact", FieldType.LongInt, sel.Objects[0].PrimaryKey);
                }
                else
                {
                    e.Obj.AddCalcProperty("WM16_contact", FieldType.LongInt, DBNull.Value);
                }
            }
            if (e.Obj.Name.ToLower() == "sd21_user")
            {
                String roletxt = "";
                foreach (DObject mship in e.Obj.Slaves["SD22_Membership", "SD22_SD21_id"])
                {
                    // Group names are joined with ", ", e.g. memberships in Editors and Admins
                    // give "Editors, Admins"; a user with no memberships gets "".
                    roletxt += roletxt == "" ? mship["SD21_Group"].Text : ", " + mship["SD21_Group"].Text;
                }
                e.Obj.AddCalcProperty("RolesText", FieldType.String, roletxt, "Uživatelské role");
            }

            if (e.Obj.Name.ToLower() == "wm31_fielddata")
            {
                DObject linkField = e.Obj["WM30_id"].LinkObject;
                // Only values whose linked field has the ListFromText type get DisplayText; a
                // value with no linked field gets none.
                if (linkField != null && linkField["Type"].AsInt32N == (int)FieldType.ListFromText)
                {
                    String text = e.Obj["ValueText"].AsStringN;
                    // Values containing "=" are read as a key-to-label list: a ValueText that is
                    // one of its keys is shown as its label, and otherwise, or when parsing
                    // throws, the stored text is shown unchanged.
                    if (linkField["Values"].AsStringN.Contains("="))
                    {
                        try
                        {
                            Dictionary<String, String> val = StringHelper.SplitDictionary(linkField["Values"].AsStringN);
                            if (val.ContainsKey(text))
                            {
                                text = val[text];
                            }
                        }
                        catch { }
                    }
                    e.Obj.AddCalcProperty("DisplayText", FieldType.String, text, "Hodnota pole pro zobrazení");
                }
            }
        }

        /// <summary>
        /// Fills defaults on a new object: articles get the current date and time, contacts get the
        /// AdminLanguage setting when it is set and a registration date when that field exists, and
        /// then any field whose definition default contains "{" gets that default run through
        /// FormatTemplate with no data object.
        /// </summary>
        private void binder_OnObjectNew(object sender, DObjectEventArgs e)
        {
            switch (e.Obj.Name.ToLower())
            {
                case "wm02_article":
                    if (e.Obj.NewObject)
                    {
                        e.Obj["Date"].Value = DateTime.Now;
                    }
                    break;
                case "wm16_contact":
                    if (!String.IsNullOrEmpty(WebConfigurationManager.AppSettings["AdminLanguage"]))
                    {
                        e.Obj["Language"].Value = WebConfigurationManager.AppSettings["AdminLanguage"];
                    }
                    DProperty regdate = e.Obj.PropertyByName("WM16_RegDate", false, false);
                    if (regdate != null) { regdate.Value = DateTime.Now; }
                    break;
            }

            foreach (DFieldDefinition field in e.Obj.Definition.Fields.Values)
            {
                // A null DefaultValue is tested first so ToString is not called on it; defaults
                // without "{" are not touched here.
                if (field.DefaultValue != null && field.DefaultValue.ToString().Contains("{"))
                {
                    e.Obj[field.Name].Value = StormCMSSystem.FormatTemplate(this, field.DefaultValue.ToString(), (DObject)null, new String[0], new Object[0]);
                }
            }
        }

        private void binder_OnGetDefinition(object sender, DObjectDefinitionEventArgs e)
        {
            switch (e.Definition.Name.ToLower())
            {
                case "wm07_order":
                    break;
            }
        }

        /// <summary>
        /// Runs before a save. First it keeps the nice-URL row of menu, article, gallery, category
        /// and catalog objects in step with their NiceUrl and SEO fields; then it applies type
        /// rules: unique nice URLs, gallery ordering, cycle-free category parents, file text
        /// extraction and a contact for orders. Last, in a non-default language, changed localized
        /// texts are written to localization rows and delocalized ones lose theirs.
        /// </summary>
        private void binder_OnObjectBeforeSave(object sender, DObjectEventArgs e)
        {
            // Skipped entirely when the WM24_NiceUrl definition is absent.
            if (binder.Definition.Definitions["WM24_NiceUrl"] != null && ";wm01_menu;wm02_article;wm03_gallery;wm04_tree;wm05_catalog;".Contains(";" + e.Obj.Name.ToLower() + ";"))
            {
                ISelect sel = binder["WM24_NiceUrl"].Where("WM24_Object={0} AND WM24_L_id={1}", e.Obj.Name, e.Obj.PrimaryKey);
                int n = 0;
                // A failing read leaves n at 0, so a new nice-URL row is created rather than the
                // save failing.
                try { n = sel.Objects.Count; }
                catch { }
                DObject nurl = null;
                if (n > 0) { nurl = sel.Objects[0]; }
                else { nurl = binder.NewObject("WM24_NiceUrl"); }
                if (e.Obj["NiceUrl"].Changed)
                {
                    // Clearing NiceUrl on the object regenerates the address with formatCoolUrl
                    // instead of storing an empty one.
                    if (String.IsNullOrEmpty(e.Obj["NiceUrl"].AsStringN)) { nurl["NiceUrl"].Value = StormCMSSystem.formatCoolUrl(e.Obj, "", false); }
                    else { nurl["NiceUrl"].Value = e.Obj["NiceUrl"].Value; }
                }
                if (e.Obj["SeoTitle"].Changed) { nurl["PageTitle"].Value = e.Obj["SeoTitle"].Value; }
                if (e.Obj["SeoDescription"].Changed) { nurl["PageDescription"].Value = e.Obj["SeoDescription"].Value; }
                if (e.Obj["SeoKeywords"].Changed) { nurl["PageKeywords"].Value = e.Obj["SeoKeywords"].Value; }

                // The row is saved only when something was copied into it; a new row also gets its
                // owner id and type and, if it still has no address, a generated one.
                if (nurl.Changed)
                {
                    if (nurl.NewObject)
                    {
                        nurl["L_id"].Value = e.Obj.PrimaryKey;
                        nurl["Object"].Value = e.Obj.Name;
                        if (String.IsNullOrEmpty(nurl["NiceUrl"].AsStringN))
                        {
                            nurl["NiceUrl"].Value = StormCMSSystem.formatCoolUrl(e.Obj, "", false);
                        }
                    }
                    nurl.Save();
                }
            }

            switch (e.Obj.Name.ToLower())
            {
                case "wm24_niceurl":
                    // Rejects a save whose address is already used by another row of the same
                    // object type, so one address may exist once per type. Past the check, the
                    // cached address of the owner is dropped, e.g. key "coolUrl_WM02_Article_15",
                    // so the next lookup reads the new value.
                    ISelect sel = binder["WM24_NiceUrl"].Where("WM24_NiceUrl = {0} AND WM24_Object = {1} AND WM24_id != {2}", e.Obj["NiceUrl"].AsStringN, e.Obj["Object"].AsStringN, e.Obj.PrimaryKey);
                    if (sel.Objects.Count > 0)
                    {
                        throw new Exception("Duplicitní adresa URL");
                    }
                    String cacheKey = String.Format("coolUrl_{0}_{1}", e.Obj["Object"].AsStringN, e.Obj["L_id"].AsStringN);
                    if (HttpContext.Current != null) { HttpContext.Current.Cache.Remove(cacheKey); }
                    break;
                case "wm03_gallery":
                    // A new gallery item without an Index is placed after the highest index among
                    // active items with the same module key and category. Placeholders are
                    // numbered by sqlArgs.Count so they match the argument order: with both
                    // filters the query ends "WM03_ModuleKey={0} AND WM03_WM04_id={1}", and a
                    // maximum of 7 gives Index 8; no matching rows, or a NULL maximum, gives 1.
                    if (e.Obj.NewObject && e.Obj["Index"].IsNullOrDBNull)
                    {
                        String sql = "SELECT MAX(WM03_Index) FROM WM03_Gallery WHERE WM03_Activity=1";
                        List<Object> sqlArgs = new List<Object>();
                        if (e.Obj["ModuleKey"].AsStringN != "")
                        {
                            sql += " AND WM03_ModuleKey={" + sqlArgs.Count + "} ";
                            sqlArgs.Add(e.Obj["ModuleKey"].AsStringN);
                        }
                        if (!e.Obj["WM04_id"].IsNullOrDBNull)
                        {
                            sql += " AND WM03_WM04_id={" + sqlArgs.Count + "} ";
                            sqlArgs.Add(e.Obj["WM04_id"].Value);
                        }

                        DataTable t = e.Obj.Binder.GetRawSql(sql, sqlArgs.ToArray());
                        if (t.Rows.Count > 0 && !Convert.IsDBNull(t.Rows[0][0]))
                        {
                            // The cast needs the MAX column to come back as Int32.
                            e.Obj["Index"].Value = (Int32)t.Rows[0][0] + 1;
                        }
                        else
                        {
                            e.Obj["Index"].Value = 1;
                        }
                    }
                    break;
                case "wm04_tree":
                    // Walks up from the new parent towards the root; meeting this category on the
                    // way means it would become its own ancestor, so the save is cancelled.
                    // Example: moving A under its grandchild C visits C, then B, then A, and
                    // cancels. The break only leaves the loop, and the walk otherwise ends at a
                    // root, whose parent link is null.
                    if (e.Obj["WM04_WM04_id"].Changed)
                    {
                        DObject tmpParent = e.Obj["WM04_WM04_id"].LinkObject;
                        while (tmpParent != null)
                        {
                            if ((int)tmpParent.PrimaryKey == (int)e.Obj.PrimaryKey)
                            {
                                e.Cancel = true;
                                e.Message = "Kategorie nemůže být nadřazena sama sobě.";
                                break;
                            }
                            tmpParent = tmpParent["WM04_WM04_id"].LinkObject;
                        }
                    }
                    break;
                case "wm12_files":
                    try
                    { //jen kdyz se podaří; snad nezdrzi moc
                        if (e.Obj["FileUrl"].AsStringN != "")
                        {
                            if (e.Obj.NewObject || e.Obj["FileUrl"].Changed)
                            {
                                String file = HttpContext.Current.Server.MapPath(e.Obj["FileUrl"].AsStringN);
                                String outFile = file + ".txt";
                                // WaitForExit returns after at most 60 000 ms even if the
                                // converter is still running; the read that follows then fails if
                                // the output is not yet written, which lands in the catch.
                                Process.Start("IFilterConvert.exe", "\"" + file + "\" \"" + outFile + "\"").WaitForExit(60000);
                                e.Obj["SearchText"].Value = File.ReadAllText(outFile);
                                try { System.IO.File.Delete(outFile); }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try { e.Obj["SearchText"].Value = "Chyba IFilter: " + ex.Message + ex.StackTrace; }
                        catch { }
                    }
                    break;
                case "wm07_order":
                    // An order saved without a linked contact gets one from AddContact.
                    if (e.Obj["WM16_id"].IsNullOrDBNull)
                    {
                        StormCMSSystem.AddContact(e.Obj);
                    }
                    break;
            }


            // Localization rows are kept only for non-default languages. A changed, localized,
            // non-calculated property writes its value to its row, creating the row when needed; a
            // delocalized property has its row deleted, so later loads fall back to the object's
            // own value. The primary key must be a boxed int for the casts.
            if (StormCMSSystem.Language != StormCMSSystem.DefaultLanguage)
            {
                foreach (DProperty p in e.Obj.Properties)
                {
                    if (p.Localized && p.Changed && !p.Calculated)
                    {
                        DObject loc = getLocalization((int)e.Obj.PrimaryKey, StormCMSSystem.Language, e.Obj.Name, p.Name, true);
                        loc["Text"].Value = p.Value;
                        loc.Save();
                    }
                    if (p.Delocalized)
                    {
                        DObject loc = getLocalization((int)e.Obj.PrimaryKey, StormCMSSystem.Language, e.Obj.Name, p.Name, false);
                        if (loc != null)
                        {
                            loc.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds or subtracts one order line's share of the order totals and saves the order. Price
        /// and PriceWithTax are built from unit prices times Amount, while PriceTotal takes the
        /// line's TotalPrice as it is. Example: Amount 3, unit Price 100, unit PriceWithTax 121 and
        /// TotalPrice 363 add 300, 363 and 363; removal subtracts the same amounts.
        /// </summary>
        private void updateOrderPrice(DObject order, DObject orderItem, bool addPrice)
        {
            double mul = 1;
            if (!addPrice) { mul = -1; }

            double amount = orderItem["Amount"].AsDoubleN;
            order["Price"].Value = order["Price"].AsDoubleN + mul * amount * orderItem["Price"].AsDoubleN;
            order["PriceWithTax"].Value = order["PriceWithTax"].AsDoubleN + mul * amount * orderItem["PriceWithTax"].AsDoubleN;
            order["PriceTotal"].Value = order["PriceTotal"].AsDoubleN + mul * orderItem["TotalPrice"].AsDoubleN;
            order.Save();
        }

        /// <summary>
        /// Adds a product to an existing order. The order, the product and, when variantId is above
        /// -1, the variant must exist; a temporary CatalogBasket with module key "catalog" then
        /// computes the prices, the line is saved, and its amounts are added to the order totals.
        /// </summary>
        public void AddOrderItem(int orderId, int productId, int variantId, int count)
        {
            DObject order = binder.GetObject("WM07_Order", orderId);
            if (order == null) { throw new Exception(String.Format("Nenalezena objednávka id: {0}", orderId)); }
            if (binder.GetObject("WM05_Catalog", productId) == null) { throw new Exception(String.Format("Nenalezena produkt id: {0}", productId)); }
            if (variantId > -1 && binder.GetObject("WM34_Variant", variantId) == null) { throw new Exception(String.Format("Nenalezena varianta id: {0}", variantId)); }

            CatalogBasket basket = new CatalogBasket("catalog");
            CatalogBasket.BasketItem i = basket.AddProduct(productId, count, -1, variantId, "");
            DObject orderItem = order.Slaves.NewObject("WM08_OrderProduct", "", false);
            orderItem["WM05_id"].Value = i.Catalog.PrimaryKey;
            orderItem["Amount"].Value = i.Count;
            // Basket prices are line totals, so unit prices are divided back out, e.g. count 2 and
            // Price 250 store 125.
            orderItem["Price"].Value = i.Price / i.Count;
            orderItem["PriceWithTax"].Value = i.PriceWithTax / i.Count;
            orderItem["Code"].Value = i.Catalog["Code"].AsStringN;
            orderItem["Name"].Value = i.Catalog["Name"].AsStringN;
            orderItem["TotalPrice"].Value = i.PriceWithTax;
            String varText = i.Variant;
            // The price category is stored as a link when the line definition has a WM08_WM18_id
            // field; otherwise its name is appended to the variant text, e.g. "Red" becomes "Red,
            // Wholesale", or just "Wholesale" when there is no variant text.
            if (i.PriceCategory != null)
            {
                if (orderItem.Definition.FindField("WM08_WM18_id") != null)
                {
                    orderItem["WM18_id"].Value = i.PriceCategory.PrimaryKey;
                }
                else
                {
                    varText += String.IsNullOrEmpty(varText) ? "" : ", ";
                    varText += i.PriceCategory["Name"].AsStringN;
                }
            }
            orderItem["Variant"].Value = varText;
            
            if (i.ProductVariant != null && i.ProductVariant.CatalogVariant != null)
            {
                orderItem["WM34_id"].Value = i.ProductVariant.CatalogVariant.PrimaryKey;
            }
            orderItem.Save();

            updateOrderPrice(order, orderItem, true);
        }

        /// <summary>
        /// The order totals are reduced before the line is deleted, while its amounts can still be
        /// read; the order is found through the line's WM07_id link.
        /// </summary>
        public void RemoveOrderItem(int itemId)
        {
            DObject orderItem = binder.GetObject("WM08_OrderProduct", itemId);
            if (orderItem == null) { throw new Exception(String.Format("Nenalezena položka objednávky id: {0}", itemId)); }

            DObject order = orderItem["WM07_id"].LinkObject;
            updateOrderPrice(order, orderItem, false);
            orderItem.Delete();
        }

        /// <summary>
        /// Maps each variant id of the product to its text in the given format; the primary key
        /// must be a boxed int. An unknown product gives an empty dictionary.
        /// </summary>
        public Dictionary<int, String> GetProductVariants(int productId, String format)
        {
            ISelect variants = binder["WM34_Variant"].Where("WM34_WM05_id={0}", productId);
            Dictionary<int, String> dict = new Dictionary<int, string>();
            foreach (DObject variant in variants.Objects)
            {
                dict.Add((int)variant.PrimaryKey, variant.ToString(format));
            }
            return dict;
        }

        /// <summary>
        /// The old password is checked by encrypting it and comparing the result with the stored
        /// value, so the stored form must come from the same SecurityCrypt.EncryptText. A new
        /// password of fewer than five characters is rejected, e.g. "abcd" fails and "abcde"
        /// passes.
        /// </summary>
        public void ChangePassword(String oldPassword, String newPassword)
        {
            if (StormCMSSystem.LoggedUser == null) { throw new Exception("Uživatel není přihlášen."); }
            if (SecurityCrypt.EncryptText(oldPassword) != StormCMSSystem.LoggedUser.UserObject["Password"].AsStringN)
            {
                throw new Exception("Neplatné heslo");
            }
            if (newPassword.Length < 5) { throw new Exception("Příliš krátké heslo."); }
            StormCMSSystem.LoggedUser.UserObject["Password"].Value = SecurityCrypt.EncryptText(newPassword);
            StormCMSSystem.LoggedUser.UserObject.Save();
        }

        /// <summary>
        /// Streams the result of an SQL query as an HTML table served with a spreadsheet content
        /// type. Each result column becomes a bound column whose header is the field's display name
        /// when the column's first five characters, e.g. "WM05_" of "WM05_Name", name a known
        /// definition containing that field, and the raw column name otherwise. A column name
        /// shorter than five characters makes Substring throw.
        /// </summary>
        public void Export2Excel(Control sender, String sql)
        {
            HttpResponse Response = sender.Page.Response;
            using (StringWriter sw = new StringWriter())
            {
                using (HtmlTextWriter htw = new HtmlTextWriter(sw))
                {
                    DataGrid dg = new DataGrid();
                    DataTable dt = StormCMSSystem.Binder.GetRawSql(sql);
                    dg.DataSource = dt;
                    dg.AutoGenerateColumns = false;

                    foreach (DataColumn dc in dt.Columns)
                    {
                        BoundColumn column = new BoundColumn();
                        column.DataField = dc.ColumnName;
                        column.HeaderText = dc.ColumnName;
                        dg.Columns.Add(column);

                        DObjectDefinition def = StormCMSSystem.Binder.Definition.DefinitionByName(dc.ColumnName.Substring(0, 5), true, true);
                        if (def != null)
                        {
                            DFieldDefinition fld = def.Fields.Values.FirstOrDefault(f => f.Name.Equals(dc.ColumnName, StringComparison.OrdinalIgnoreCase));
                            if (fld != null) { column.HeaderText = fld.DisplayName; }
                        }
                    }

                    dg.DataBind();
                    dg.GridLines = GridLines.None;
                    dg.HeaderStyle.Font.Bold = true;

                    // Clearing first drops any page output already buffered, and Response.End
                    // stops the request once the table is written, so nothing of the page follows
                    // it.
                    Response.Clear();
                    Response.ContentType = "application/vnd.ms-excel; charset=utf-8;";
                    Response.Write("<html><head><meta content=\"application/vnd.ms-excel; charset=utf-8\" http-equiv=\"content-type\"></head><body>");
                    Response.AddHeader("Content-Disposition", "attachment; filename=\"export\"");
                    dg.RenderControl(htw);
                    Response.Write(sw.ToString());
                    Response.Write("</body></html>");
                    Response.End();
                }
            }
        }

        /// <summary>
        /// Deletes the object when it exists; a missing one is ignored and the redirect still
        /// happens.
        /// </summary>
        public void DeleteObject(Control sender, String objectName, String objectId, String redirect)
        {
            DObject obj = binder.GetObject(objectName, objectId);
            if (obj != null) { obj.Delete(); }
            if (!String.IsNullOrEmpty(redirect))
            {
                //nebudu cekat na vraceni volani
                sender.Page.Response.Redirect(redirect, false);
            }
        }

        /// <summary>
        /// Writes a query result as semicolon-separated text: a header line of display names, found
        /// as in Export2Excel, or of column names, then one line per row. Each value, header
        /// included, is followed by ";", so a line of two values reads "A;B;".
        /// </summary>
        public void Export2CSV(Control sender, String sql)
        {
            HttpResponse Response = sender.Page.Response;
            Response.Clear();
            Response.ContentType = "application/vnd.ms-excel; charset=utf-8;";
            Response.AddHeader("Content-Disposition", "attachment; filename=\"export.csv\"");

            DataTable dt = StormCMSSystem.Binder.GetRawSql(sql);
            foreach (DataColumn dc in dt.Columns)
            {
                String name = dc.ColumnName;
                DObjectDefinition def = StormCMSSystem.Binder.Definition.DefinitionByName(dc.ColumnName.Substring(0, 5), true, true);
                if (def != null)
                {
                    DFieldDefinition fld = def.Fields.Values.FirstOrDefault(f => f.Name.Equals(dc.ColumnName, StringComparison.OrdinalIgnoreCase));
                    if (fld != null) { name = fld.DisplayName; }
                }

                Response.Write(name);
                Response.Write(";");
            }
            Response.Write(System.Environment.NewLine);

            foreach (DataRow dr in dt.Rows)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // A value with the separator, a quote or a line break is quoted, its quotes doubled.
                    String value = dr[i].ToString();
                    // Example: 5;6 is written as "5;6", and say "hi" as "say ""hi""".
                    if (value.IndexOfAny(new char[] { ';', '"', '\r', '\n' }) > -1)
                        value = "\"" + value.Replace("\"", "\"\"") + "\"";
                    Response.Write(value);
                    Response.Write(";");
                }
                Response.Write(System.Environment.NewLine);
            }
            Response.End();
        }

        /// <summary>
        /// Finds the list control by id anywhere in the page and lets it export itself; an unknown
        /// id or a control of another type throws.
        /// </summary>
        public void ExportList2Excel(Control sender, String listId)
        {
            Control childControl = StormCMSSystem.FindControlFullRecursive(sender.Page, listId);
            if (childControl == null) { throw new Exception(String.Format("Nenalezen list s id: '{0}'", listId)); }
            if (!(childControl is DObjectListControl))
            {
                throw new Exception(String.Format("Control s id: '{0}' není DObjectListControl", listId));
            }
            DObjectListControl list = (DObjectListControl)childControl;
            list.Export2CSV();
        }

        /// <summary>
        /// Imports rows of the first worksheet of the first uploaded file into objects of one type.
        /// mapping pairs property names with column letters; a name starting with "#" is the lookup
        /// key, and "#", "+" and "-" prefixes are stripped before assignment. Rows start one below
        /// the first used row, which is taken as the header. With a key, an existing object whose
        /// field equals the cell text is updated, or skipped when updateExisting is false; with no
        /// key or no match, a new object starts from newValues. Each mapped cell's text is then
        /// assigned and the object saved.
        /// </summary>
        public void ImportFromExcel(Control sender, String objectname, String mapping, String newValues, bool updateExisting)
        {
            if (sender.Page.Request.Files.Count == 0) { throw new Exception("Nebyl odeslán xls soubor."); }
            ExcelWorksheet worksheet = new ExcelPackage(sender.Page.Request.Files[0].InputStream).Workbook.Worksheets.First();
            Dictionary<String, String> map = StringHelper.SplitDictionary(mapping);
            String prim = "";
            foreach (KeyValuePair<string, string> d in map)
            {
                if (d.Key.StartsWith("#"))//zjistuju primarni klic (ktery je pak nutny v nastaveni mapovani mit na prvnim mistu)
                {
                    prim = d.Key;
                    break;
                }
            }

            int i = worksheet.Dimension.Start.Row + 1;
            while (i <= worksheet.Dimension.End.Row)
            {
                DObject obj = null;
                if (!String.IsNullOrEmpty(prim))
                {
                    // Example: key "#Code" mapped to column "B" on row 5 queries Code equal to the
                    // text of cell B5.
                    ISelect sel = StormCMSSystem.Binder[objectname].Where(prim.Substring(1) + "={0}", worksheet.Cells[map[prim] + i].Text);
                    if (sel.Objects.Count > 0)
                    {
                        if (!updateExisting)
                        {
                            i++;
                            continue;
                        }
                        obj = sel.Objects[0];
                    }
                }
                if (obj == null)
                {
                    obj = StormCMSSystem.Binder.NewObject(objectname);
                    obj.InitValues(newValues);
                }
                foreach (KeyValuePair<string, string> d in map)
                {
                    String prop = d.Key;
                    if ("#+-".Contains(prop[0].ToString()))
                        prop = prop.Substring(1);
                    obj[prop].Value = worksheet.Cells[d.Value + i].Text;
                }
                obj.Save();
                i++;
            }
        }

        /// <summary>
        /// The body is read from the template file and formatted with no data object before it is
        /// sent.
        /// </summary>
        public void SendMail(String email, String subject, String template, String sender)
        {
            String body = CMSHelper.GetFileTemplate(template);
            body = StormCMSSystem.FormatTemplate(this, body, (DObject)null, new String[0], new Object[0]);

            StormCMSSystem.SendMail(sender, email, subject, body, false, -1);
        }

        /// <summary>
        /// Copies a catalog product together with its variants and the relation named
        /// refer_WM06_WM05_parent, appends "-kopie" to the copy's name, saves it and redirects to
        /// the copy's detail page. The backUrl query value points at the copy's category: with the
        /// default format and a category nice URL "shoes" it is "/cz/katalog/shoes.html",
        /// URL-encoded. A missing product just reloads the page.
        /// </summary>
        public void ProductCopy(Control sender, int id, String backUrlFormat)
        {
            if (String.IsNullOrEmpty(backUrlFormat))
            {
                backUrlFormat = "/cz/katalog/{0}.html";
            }
            DObject p = StormCMSSystem.Binder.GetObject("WM05_Catalog", id);
            if (p != null)
            {
                p = StormCMSSystem.ObjectHelper.CloneObject(p, new string[] { "WM34_Variant", "refer_WM06_WM05_parent" });
                p["Name"].Value = p["Name"].AsStringN + "-kopie";
                p.Save();

                String url = StormCMSSystem.GetSecureReqest(StormCMSSystem.GetDetailHref(p, UrlHelper.CurrentPage).ChangeQuery("backUrl=" + HttpUtility.UrlEncode(String.Format(backUrlFormat, p["WM04_id"].LinkObject["NiceUrl"].AsStringN)), "mac"));
                // endResponse false lets the request continue after the redirect is set.
                sender.Page.Response.Redirect(url, false);
            }
            else
            {
                UrlHelper.ReloadPage();
            }
        }
    }
}
