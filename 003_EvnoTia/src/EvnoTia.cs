/*
 * Holds the shared runtime of the application: a static StormSystem with the current data binder,
 * logged user, modules, parameters and menu trees, plus the types these use. Menu trees are read
 * from SD11_Tree records into StormTreeItem nodes, whose rights are built by combining StormRights
 * from the root down. The binder, the logged user and session parameters can be supplied through
 * events, so a host can give each session its own values; otherwise static fields are used.
 * Logging writes S002_EventLog and S000_ChangeLog records through the binder, and parameter
 * strings expand {SystemParam.x} and {SessionParam.x} tokens.
 */
using System;
using System.Collections.Generic;
using DynamicObjects;
using System.Reflection;
using System.IO;

namespace EvnoTia
{
    #region Delegáty a Event-Argumenty
    /// <summary>
    /// A named action offered to the user; handlers attached through OnAction run when DoAction is
    /// called, and Confirm with ConfirmQuestion tells the caller to ask before running it.
    /// </summary>
    public class StormUserAction
    {
        public string Caption;
        public bool Confirm;
        public string ConfirmQuestion = "";
        public event StormEventHandler OnAction;

        public StormUserAction(string caption, StormEventHandler handler)
        {
            Caption = caption;
            OnAction += handler;
        }
        /// <summary>
        /// Same as the two-argument form, but also sets Confirm so that a confirmation question is
        /// asked first.
        /// </summary>
        public StormUserAction(string caption, string confirmQuestion, StormEventHandler handler)
        {
            Caption = caption;
            Confirm = true;
            ConfirmQuestion = confirmQuestion;
            OnAction += handler;
        }
        public void DoAction(object sender, StormEventArgs e)
        {
            // With no handler attached, calling DoAction does nothing.
            if (OnAction != null) OnAction(sender, e);
        }
    }

    /// <summary>
    /// Passed to OnBeforeDetail handlers, which can change Definition and the Actions list that the
    /// caller supplied.
    /// </summary>
    public class StormEventArgs : EventArgs
    {
        public DObjectDefinition Definition;
        public DObject EditedObject;
        public List<StormUserAction> Actions;

        public StormEventArgs(DObjectDefinition definition, DObject editedObject, List<StormUserAction> actions)
        {
            this.Definition = definition;
            this.EditedObject = editedObject;
            this.Actions = actions;
        }
    }

    /// <summary>
    /// One node of a menu tree built from an SD11_Tree record; ParentItem and SubItems link the
    /// nodes, and Params holds the node's named parameters, looked up without regard to case.
    /// </summary>
    public class StormTreeItem
    {
        public StormTreeItem ParentItem = null;
        public StormTreeItemType Type;
        public string Title;
        public int Index;
        public DObjectDefinition ObjectDef;
        public int TreeID = -1;
        public List<StormTreeItem> SubItems = new List<StormTreeItem>();
        public Dictionary<string, string> Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the node fields from the record. The object name comes from the linked SD01_id
        /// record formatted as Prefix_Name when the link is set, else from the Object field;
        /// ObjectDef stays null when that name is empty.
        /// </summary>
        public StormTreeItem(DObject obj)
        {
            TreeID = obj["id"].AsInt32Null_1;
            Type = (StormTreeItemType)obj["Typ"].AsInt32;
            Title = obj["Title"].AsStringN;
            Index = obj["Index"].AsInt32Null_1;
            string objectName = "";
            if (obj["SD01_id"].LinkObject != null)
                objectName = obj["SD01_id"].LinkObject.ToString("{Prefix}_{Name}");
            else
                objectName = obj["Object"].AsStringN;

            if (objectName != "")
                ObjectDef = StormSystem.Binder.Definition.DefinitionByName(objectName, true, false);
        }

        /// <summary>
        /// Orders the children by Index ascending; importTree calls this after all children of a
        /// node have been added.
        /// </summary>
        public void SortSubItems()
        {
            SubItems.Sort(compareItems);
        }

        private int compareItems(StormTreeItem x, StormTreeItem y)
        {
            return x.Index.CompareTo(y.Index);
        }

        /// <summary>
        /// Builds rights by walking from the root: the parent's combined rights come first, then
        /// the rights set for this node as 'SD11_Tree:&lt;TreeID&gt;', then those for the object
        /// definition name. Each is combined at higher priority, so the more specific setting wins
        /// wherever it is not None.
        /// </summary>
        public IRights GetUserRights(IUserInfo user)
        {
            IRights result = new StormRights();
            IRights rr = null;

            if (ParentItem != null)
            {
                rr = ParentItem.GetUserRights(user);
                if (rr != null) result.CombineWith(rr, true);
            }

            rr = user.GetRights("SD11_Tree:" + TreeID, true);
            if (rr != null) result.CombineWith(rr, true);

            if (ObjectDef != null)
                rr = user.GetRights(ObjectDef.Name, true);

            if (rr != null) result.CombineWith(rr, true);

            return result;
        }
    }
    #endregion

    /// <summary>
    /// Rights with five values (Read, Write, New, Delete, Special). Without a backing record the
    /// values live in private fields; with one, getters read the record and setters write both the
    /// record and the fields.
    /// </summary>
    public class StormRights : IRights
    {
        internal DObject obj;
        public object Tag { get; set; }
        RightsType rRead = RightsType.None;
        RightsType rWrite = RightsType.None;
        RightsType rNew = RightsType.None;
        RightsType rDelete = RightsType.None;
        RightsType rSpecial = RightsType.None;
        

        public StormRights()
        {
        }
        /// <summary>
        /// Copies the five values of another IRights; the result has no backing record.
        /// </summary>
        public StormRights(IRights parent) : this()
        {
            Read = parent.Read;
            Write = parent.Write;
            New = parent.New;
            Delete = parent.Delete;
            Special = parent.Special;
        }
        /// <summary>
        /// Backs the rights with a record whose Read, Write, New, Delete and Special fields hold
        /// integer RightsType values.
        /// </summary>
        public StormRights(DObject obj)
        {
            this.obj = obj;
        }

        public DObject RightsObject
        {
            get { return obj; }
        }

        /// <summary>
        /// Reads from the record when one is set, so values written to the record elsewhere are
        /// seen here; the setter updates the record as well as the field. Write, New, Delete and
        /// Special follow the same pattern.
        /// </summary>
        public RightsType Read
        {
            get
            {
                if (obj != null)
                    return (RightsType)obj["Read"].AsInt32N;
                else
                    return rRead;
            }
            set
            {
                if (obj != null)
                    obj["Read"].Value = (int)value;
                rRead = value;
            }
        }
        public RightsType Write
        {
            get
            {
                if (obj != null)
                    return (RightsType)obj["Write"].AsInt32N;
                else
                    return rWrite;
            }
            set
            {
                if (obj != null)
                    obj["Write"].Value = (int)value;
                rWrite = value;
            }
        }
        public RightsType New
        {
            get
            {
                if (obj != null)
                    return (RightsType)obj["New"].AsInt32N;
                else
                    return rNew;
            }
            set
            {
                if (obj != null)
                    obj["New"].Value = (int)value;
                rNew = value;
            }
        }
        public RightsType Delete
        {
            get
            {
                if (obj != null)
                    return (RightsType)obj["Delete"].AsInt32N;
                else
                    return rDelete;
            }
            set
            {
                if (obj != null)
                    obj["Delete"].Value = (int)value;
                rDelete = value;
            }
        }
        public RightsType Special
        {
            get
            {
                if (obj != null)
                    return (RightsType)obj["Special"].AsInt32N;
                else
                    return rSpecial;
            }
            set
            {
                if (obj != null)
                    obj["Special"].Value = (int)value;
                rSpecial = value;
            }
        }

        /// <summary>
        /// With higerPriority, each right that addRights sets (not None) overwrites this one.
        /// Otherwise a right is taken only where this one is still None or where addRights grants
        /// Allow. Example: Read=Deny combined with Read=Allow at lower priority becomes Allow;
        /// combined with Read=None it becomes None only if it was None already.
        /// </summary>
        public void CombineWith(IRights addRights, bool higerPriority)
        {
            if (higerPriority)
            {
                if (addRights.Read != RightsType.None) Read = addRights.Read;
                if (addRights.Write != RightsType.None) Write = addRights.Write;
                if (addRights.New != RightsType.None) New = addRights.New;
                if (addRights.Delete != RightsType.None) Delete = addRights.Delete;
                if (addRights.Special != RightsType.None) Special = addRights.Special;
            }
            else
            {
                if (Read == RightsType.None || addRights.Read == RightsType.Allow) Read = addRights.Read;
                if (Write == RightsType.None || addRights.Write == RightsType.Allow) Write = addRights.Write;
                if (New == RightsType.None || addRights.New == RightsType.Allow) New = addRights.New;
                if (Delete == RightsType.None || addRights.Delete == RightsType.Allow) Delete = addRights.Delete;
                if (Special == RightsType.None || addRights.Special == RightsType.Allow) Special = addRights.Special;
            }
        }
    }



    /// <summary>
    /// Global state of the application; every member is static, so all sessions and threads in the
    /// process share it.
    /// </summary>
    public static class StormSystem
    {
        /// <summary>
        /// When set, LogChanges also records the old values of binary-data fields.
        /// </summary>
        public static bool FullChangeLog = false;
        /// <summary>
        /// Enables LogMessage entries of type Debug; without it they are dropped.
        /// </summary>
        public static bool Debug = false;
        public static string Eol = "\r\n";

        public static string NullDisplayText = "(nezadáno)";
        public static List<IStormModule> Modules = new List<IStormModule>();

        /// <summary>
        /// Trees loaded by AddTree, keyed by SD11_Tree id; rootTrees holds the same root nodes in
        /// the order they were added.
        /// </summary>
        private static Dictionary<int, StormTreeItem> trees = new Dictionary<int, StormTreeItem>();
        private static List<StormTreeItem> rootTrees = new List<StormTreeItem>();

        /// <summary>
        /// Object names, each followed by ';', whose changes LogChanges does not record.
        /// </summary>
        public static string LogExcludeObjects = "S000_ChangeLog;S002_EventLog;";

        public static ParamList SystemParams = new ParamList();
        
        /// <summary>
        /// Indexer that forwards reads and writes to the OnGetSessionParam and OnSetSessionParam
        /// events, so the host decides where session values live; it throws when the needed handler
        /// is not attached.
        /// </summary>
        public class SessionParamsList
        {
            public object this[string name]
            {
                get
                {
                    if (StormSystem.OnGetSessionParam != null)
                        return OnGetSessionParam(name);
                    else
                        throw new Exception("Není nastaveno 'StormSystem.OnGetSessionParam'");
                }
                set
                {
                    if (StormSystem.OnSetSessionParam != null)
                        OnSetSessionParam(name, value);
                    else
                        throw new Exception("Není nastaveno 'StormSystem.OnSetSessionParam'");
                }
            }
        }

        public static SessionParamsList SessionParams = new SessionParamsList();

        /// <summary>
        /// Loads every .dll file in the directory and creates each type that implements
        /// IStormModule through its parameterless constructor. Init(binder) runs before the module
        /// is added to Modules, and an exception from loading, construction or Init stops the scan,
        /// leaving the remaining files unprocessed.
        /// </summary>
        public static void AddModules(string path, IDataBinder binder)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            foreach (FileInfo f in di.GetFiles("*.dll"))
            {
                Assembly a = Assembly.LoadFile(f.FullName);
                foreach (Type t in a.GetTypes())
                {
                    if (t.GetInterface(typeof(IStormModule).FullName) != null)
                    {
                        IStormModule module = (IStormModule)t.GetConstructor(new Type[] { }).Invoke(new object[] { });
                        module.Init(binder);
                        Modules.Add(module);
                    }
                }
            }
        }

        #region Události v Main logice (ne v UI)
        public static event StormGetEventHandler OnGetDataBinder;
        public static event StormGetEventHandler OnGetLoggedUser;

        public static event EventHandler OnAfterLogin;
        /// <summary>
        /// Raises OnAfterLogin with empty EventArgs; does nothing when there are no subscribers.
        /// </summary>
        public static void InvokeAfterLogin(object sender)
        {
            if (OnAfterLogin != null) OnAfterLogin(sender, new EventArgs());
        }

        /// <summary>
        /// Raised by GetDetailDefinition with a clone of the definition for handlers to adjust.
        /// </summary>
        public static event StormEventHandler OnBeforeDetail;

        public static event StormGetParamEventHandler OnGetSessionParam;
        public static event StormSetParamEventHandler OnSetSessionParam;

        #endregion

        #region Stromové menu
        public static List<StormTreeItem> RootTrees
        {
            get { return rootTrees; }
        }
        #endregion

        private static StormDBDataBinder binder = null;
        public static Dictionary<string, StormDBDataBinder> Binders = new Dictionary<string, StormDBDataBinder>();

        /// <summary>
        /// When OnGetDataBinder has a handler, its result is returned and the static field is
        /// ignored; the setter changes only that fallback field.
        /// </summary>
        public static StormDBDataBinder Binder
        {
            get
            {
                if (StormSystem.OnGetDataBinder != null)
                    return (StormDBDataBinder)StormSystem.OnGetDataBinder();
                else
                    return binder;
            }
            set
            {
                binder = value;
            }
        }

        private static IUserInfo loggedUser = null;
        /// <summary>
        /// Same pattern as Binder: a handler on OnGetLoggedUser takes precedence over the value set
        /// here.
        /// </summary>
        public static IUserInfo LoggedUser
        {
            get
            {
                if (StormSystem.OnGetLoggedUser != null)
                    return (IUserInfo)StormSystem.OnGetLoggedUser();
                else
                    return loggedUser;
            }
            set
            {
                loggedUser = value;
            }
        }

        #region Pomocné metody
        /// <summary>
        /// Looks up the definition through Binder, clones it and lets OnBeforeDetail handlers
        /// change the clone and the actions list; the changed clone is returned.
        /// </summary>
        public static DObjectDefinition GetDetailDefinition(object sender, string objectName, DObject editedObject, List<StormUserAction> actions)
        {
            DObjectDefinition result = Binder.GetDefinition(objectName).Clone();
            if (OnBeforeDetail != null) OnBeforeDetail(sender, new StormEventArgs(result, editedObject, actions));
            return result;
        }

        /// <summary>
        /// Replaces each {SystemParam.name} token with SystemParams[name], then each
        /// {SessionParam.name} token with the session value as text; the tag is matched in any
        /// case. 13 and 14 are the lengths of '{SYSTEMPARAM.' and '{SESSIONPARAM.'. Example: 'Year
        /// {systemparam.Y}!' with Y = 2 becomes 'Year 2!'. Each pass searches from the start again,
        /// so a replacement value that itself holds a token is expanded too.
        /// </summary>
        public static string ProcessParamString(string src)
        {
            while (src.ToUpper().Contains("{SYSTEMPARAM."))
            {
                int pos1 = src.ToUpper().IndexOf("{SYSTEMPARAM.");
                int pos2 = src.IndexOf("}", pos1);
                string param = src.Substring(pos1 + 13, pos2 - pos1 - 13);
                src = src.Remove(pos1, pos2 - pos1 + 1).Insert(pos1, SystemParams[param]);
            }
            while (src.ToUpper().Contains("{SESSIONPARAM."))
            {
                int pos1 = src.ToUpper().IndexOf("{SESSIONPARAM.");
                int pos2 = src.IndexOf("}", pos1);
                string param = src.Substring(pos1 + 14, pos2 - pos1 - 14);
                src = src.Remove(pos1, pos2 - pos1 + 1).Insert(pos1, SessionParams[param].ToString());
            }
            return src;
        }

        /// <summary>
        /// Expands parameters, formats the string against the object with obj.ToString, then
        /// expands again for any tokens that the formatted values brought in.
        /// </summary>
        public static string ProcessParamString(string src, DObject obj)
        {
            src = ProcessParamString(src);
            if (obj != null) return ProcessParamString(obj.ToString(src));
            return src;
        }

        /// <summary>
        /// Recursively adds a node for each SD11_Tree slave record of parentObj and links it to
        /// parentItem. It then copies SD10_Parameter slaves into Params under upper-cased names, so
        /// a later duplicate name overwrites an earlier one, and finally sorts the children by
        /// Index.
        /// </summary>
        private static void importTree(DObject parentObj, StormTreeItem parentItem)
        {
            foreach (DObject obj in parentObj.Slaves["SD11_Tree", ""])
            {
                StormTreeItem item = new StormTreeItem(obj);
                item.ParentItem = parentItem;
                parentItem.SubItems.Add(item);
                importTree(obj, item);
            }

            foreach (DObject obj in parentObj.Slaves["SD10_Parameter", ""])
                parentItem.Params[obj["Name"].AsStringN.ToUpper()] = obj["Value"].AsStringN;

            parentItem.SortSubItems();
        }

        /// <summary>
        /// Loads a tree once per id and registers it in both trees and rootTrees; a second call
        /// with the same id, or an id with no record, changes nothing. The lock keeps concurrent
        /// callers from registering the same id twice.
        /// </summary>
        public static void AddTree(IDataBinder b, int treeId)
        {
            lock (trees)
            {
                if (!trees.ContainsKey(treeId))
                {
                    DObject obj = b.GetObject("SD11_Tree", treeId);
                    if (obj != null)
                    {
                        StormTreeItem rootItem = new StormTreeItem(obj);
                        importTree(obj, rootItem);
                        if (!trees.ContainsKey(treeId)) trees.Add(treeId, rootItem);
                        rootTrees.Add(rootItem);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a tree registered by AddTree; otherwise it builds the tree from Binder on each
        /// call without storing it. Returns null when no SD11_Tree record has that id.
        /// </summary>
        public static StormTreeItem GetTree(int treeId)
        {
            if (trees.ContainsKey(treeId)) return trees[treeId];
            StormTreeItem res = null;

            DObject obj = Binder.GetObject("SD11_Tree", treeId);

            if (obj != null)
            {
                res = new StormTreeItem(obj);
                importTree(obj, res);
            }

            return res;
        }
        #endregion

        /// <summary>
        /// Writes an S002_EventLog record when there is a binder and the definition exists;
        /// otherwise the message is dropped. Any exception is swallowed, so logging never fails the
        /// caller.
        /// </summary>
        public static void LogMessage(LogType type, string msg, string detail = "")
        {
            // Messages of type Debug are written only in Debug mode and are stored as Info.
            if (type == LogType.Debug && !Debug) return;
            try
            {
                if (Binder != null && Binder.Definition.DefinitionByName("S002_EventLog", true, false) != null)
                {
                    DObject log = Binder.NewObject("S002_EventLog");
                    log["Date"].Value = DateTime.Now;
                    if (type == LogType.Debug) log["Type"].Value = (int)LogType.Info;
                    else log["Type"].Value = (int)type;
                    log["Message"].Value = msg;
                    log["Detail"].Value = detail;
                    log.Save();
                }
            }
            catch (Exception e) { }
        }

        public enum ChangeLogType { NewRec = 1, ChangeData = 2, Deactivate = 3 }
        /// <summary>
        /// Writes an S000_ChangeLog record for a save of obj unless its name is listed in
        /// LogExcludeObjects. The change type is NewRec for a new object, even one also marked
        /// deleted, Deactivate for a deleted one, and ChangeData otherwise.
        /// </summary>
        public static void LogChanges(DObject obj, IDataBinder binder)
        {
            try
            {
                if (LogExcludeObjects.Contains(obj.Name + ";")) return;
                DObject log = binder.NewObject("S000_ChangeLog");

                ChangeLogType tp = ChangeLogType.ChangeData;

                if (obj.Deleted) tp = ChangeLogType.Deactivate;
                if (obj.NewObject) tp = ChangeLogType.NewRec;

                log["ChangeType"].Value = (int)tp;
                log["ObjectName"].Value = obj.Name;
                log["Date"].Value = DateTime.Now;
                log["RecId"].Value = (int)obj.PrimaryKey;

                if (StormSystem.LoggedUser != null)
                    log["S000_UserId"].Value = (int)LoggedUser.PrimaryKey;


                // For ChangeData, the Data field lists the previous values of changed,
                // non-calculated, non-localized properties as 'Name=old;', with ';' inside values
                // written as \x3B; for example, Price changed from '1;2' gives 'Price=1\x3B2;'.
                // Binary fields count as a change, but their value is left out unless
                // FullChangeLog is set.
                if (tp == ChangeLogType.ChangeData)
                {
                    string value = "";
                    bool zm = false;
                    foreach (DProperty prop in obj.Properties)
                    {
                        if (prop.Changed && !prop.Calculated && !prop.Localized)
                        {
                            zm = true;
                            if (prop.Field.DataType != FieldType.BinaryData || FullChangeLog)
                                value += prop.Name + "=" + Convert.ToString(prop.ValueBeforeChange).Replace(";", "\\x3B") + ";";
                        }
                    }
                    if (!zm) return; //Nebyly zaznamenány žádné změny, takže končíme...
                    log["Data"].Value = value;
                }
                log.Save();
            }
            catch (Exception e) {
                // Errors go to the event log; the inner catch keeps a failure there from escaping.
                try
                {
                    LogMessage(LogType.Error, "Chyba LogChanges() : " + e.Message, e.StackTrace);
                }
                catch { }
            }
        }




    }
}
