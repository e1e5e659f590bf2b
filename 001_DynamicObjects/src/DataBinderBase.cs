using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;

namespace DynamicObjects
{
    /// <summary>
    /// Base class for binding DataObjects to a data source.
    /// </summary>
    [Serializable]
    public abstract class DataBinderBase : IDataBinder, IDeserializeBinder
    {
        /// <summary>
        /// Create new DataBinderBase
        /// </summary>
        protected DataBinderBase() { }

        /// <summary>
        /// Definitions of DataObjects.
        /// </summary>
        protected internal DDefinition definition = new DDefinition();
        /// <summary>
        /// Value of lastMessage.
        /// </summary>
        protected string lastMessage = "";
        /// <summary>
        /// If set expect exceptions do throw in methods that expect them.
        /// </summary>
        protected bool throwException = true;
        /// <summary>
        /// Length of prefix.
        /// </summary>
        protected int prefixLength = 0;
        /// <summary>
        /// Filter which will be always applied to query.
        /// </summary>
        protected string defaultFilter = "";

        /// <summary>
        /// Get true inside of transaction.
        /// </summary>
        public abstract bool IsInTransaction { get; }

        /// <summary>
        /// Get format used for dates in actual database.
        /// </summary>
        public string DateTimeFormatString
        {
            // The pattern uses "HH", the 24-hour clock, so hours 13 to 23 keep their values.
            get { return "yyyy-MM-dd HH:mm:ss.fff"; }
        }

        /// <summary>
        /// Command timeout for database commands; defaults to 120 through commandTimeOut.
        /// </summary>
        public int CommandTimeOut
        {
            get { return commandTimeOut; }
            set { commandTimeOut = value; }
        }

        /// <summary>
        /// Default timeout for timed operations in transactions
        /// </summary>
        public static int Timeout = 10000;
        /// <summary>
        /// Value of CommandTimeout.
        /// </summary>
        protected int commandTimeOut = 120;

        /// <summary>
        /// Create new id.
        /// </summary>
        /// <returns></returns>
        protected abstract object getNewId();

        /// <summary>
        /// Fills an existing object in place through getObject instead of creating a new one; obj
        /// is left untouched when no record matches.
        /// </summary>
        public void GetObject(ref DObject obj, string name, object key)
        {
            getObject(ref obj, name, key);
        }

        /// <summary>
        /// Set new id to DataObject
        /// </summary>
        protected abstract void setObjectID(DObject obj);
        /// <summary>
        /// Internally initialize new object (set default values).
        /// </summary>
        /// <param name="obj"></param>
        protected abstract void internalInitNewObject(DObject obj);
        /// <summary>
        /// Internally saves selcted DataObject to database.
        /// </summary>
        protected abstract bool internalSave(DObject obj);
        /// <summary>
        /// Internaly deletes selcted DataObject to database.
        /// </summary>
        protected abstract bool internalDelete(DObject obj);
        /// <summary>
        /// Creates DataObject with selected key.
        /// </summary>
        public abstract DObject GetObject(string name, object key);
        /// <summary>
        /// Fills DataObject with selcted key
        /// </summary>
        protected internal abstract void getObject(ref DObject obj, string name, object key);
        /// <summary>
        /// Gets raw sql.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public abstract System.Data.DataTable GetRawSql(string sql, List<SelectParam> pars);

        /// <summary>
        /// Calls arbitrary sql.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="hasResult">If true return scalar.</param>
        /// <returns></returns>
        public abstract object ExecSql(string sql, bool hasResult, List<SelectParam> pars);

        /// <summary>
        /// Create new id.
        /// </summary>
        /// <returns></returns>
        public virtual object GetNewId()
        {
            return getNewId();
        }
        /// <summary>
        /// Saves DataObject to database
        /// </summary>
        public bool Save(DObject obj, bool doevents)
        {
            // The non-short-circuit "&" evaluates both sides, but the handler runs only when it is
            // attached and doevents is true.
            if (OnObjectBeforeSave != null & doevents)
            {
                DObjectEventArgs e = new DObjectEventArgs(obj);
                OnObjectBeforeSave(this, e);
                // A cancelling handler stops the save before internalSave, and its message becomes
                // the value of GetLastMessage.
                if (e.Cancel)
                {
                    lastMessage = e.Message;
                    return false;
                }
            }
            if (internalSave(obj))
            {
                // The after-save event fires only when internalSave reports success.
                if (OnObjectAfterSave != null & doevents)
                {
                    DObjectEventArgs e = new DObjectEventArgs(obj);
                    OnObjectAfterSave(this, e);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Method which marks DataObject as invalid and deleted
        /// </summary>
        public bool Delete(DObject obj)
        {
            // The default delete raises events and prefers a soft delete.
            return Delete(obj, true, false);
        }

        /// <summary>
        /// Calls arbitrary sql.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="hasResult">If true return scalar.</param>
        /// <param name="parameters">Parameters for command, in format {0}</param>
        /// <returns></returns>
        public object ExecSql(string sql, bool hasResult, params object[] parameters)
        {
            List<SelectParam> pars = new List<SelectParam>();
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Placeholders are swapped for named parameters, e.g. "id={0}" with one
                    // argument becomes "id=@par0". From ten arguments on, replacing "{1}" first
                    // also rewrites the start of "{10}", so "{10}" turns into "@par10}".
                    sql = sql.Replace("{" + i.ToString() + "}", "@par" + i.ToString());
                    pars.Add(new SelectParam("@par" + i.ToString(), parameters[i]));
                }
            }
            return ExecSql(sql, hasResult, pars);
        }

        /// <summary>
        /// Method which deletes DataObject 
        /// </summary>
        public bool Delete(DObject obj, bool doevents, bool forever)
        {
            if (OnObjectBeforeDelete != null & doevents)
            {
                DObjectEventArgs e = new DObjectEventArgs(obj);
                OnObjectBeforeDelete(this, e);
                if (e.Cancel)
                {
                    lastMessage = e.Message;
                    return false;
                }
            }
            // A new object has no stored row, so only the deleted flag is set and the after-delete
            // event raised.
            if (!obj.newObject)
            {
                // When the object has an activity field and forever is false, the row is kept and
                // activity is set to 0. Otherwise the row is removed.
                if (!forever && obj.PropertyByName(obj.Prefix + "activity", false, false) != null)
                {
                    obj["activity"].Value = 0;
                    // Saves with doevents false, so a soft delete raises no save events, only the
                    // delete events.
                    if (!obj.Save(false))
                        return false;
                }
                else
                {
                    if (!internalDelete(obj))
                        return false;
                }
            }
            // The deleted flag is set only once the soft or hard delete has not failed.
            obj.deleted = true;
            if (OnObjectAfterDelete != null & doevents)
            {
                DObjectEventArgs e = new DObjectEventArgs(obj);
                OnObjectAfterDelete(this, e);
            }
            return true;
        }

        /// <summary>
        /// Occurs when new object has been created.
        /// </summary>
        public event DObjectEvent OnObjectNew;
        /// <summary>
        /// The before-save and before-delete events can cancel through DObjectEventArgs.Cancel. The
        /// after events cannot.
        /// </summary>
        public event DObjectEvent OnObjectBeforeSave;
        public event DObjectEvent OnObjectAfterSave;
        public event DObjectEvent OnObjectBeforeDelete;
        public event DObjectEvent OnObjectAfterDelete;
        /// <summary>
        /// Occurs when definition is being retrieved from database.
        /// </summary>
        public event DObjectDefinitionEvent OnGetDefinition;
        /// <summary>
        /// Occurs when object is being initialized with values from database.
        /// </summary>
        public event DObjectEvent OnObjectInitialization;
        /// <summary>
        /// Occurs when object is requesting rights.
        /// </summary>
        public event RightsEvent OnGetRights;
        /// <summary>
        /// Occurs when ne objects are created.
        /// </summary>
        public event DObjectTypeEvent OnGetObjectType;
        /// <summary>
        /// Create new empty DataObject by its definition.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public virtual DObject NewObject(string name)
        {
            // Returns null when no definition is found under the name.
            DObjectDefinition def = GetDefinition(name);
            if (def != null)
                return NewObject(def);
            else
                return null;
        }
        /// <summary>
        /// Create new empty DataObject by its definition.
        /// </summary>
        public DObject NewObject(DObjectDefinition def)
        {
            if (def == null)
                return null;
            // getObjectType returns null unless a handler supplies a type other than DObject.
            DObject obj = def.createObject(this, getObjectType(def));
            // The object is marked new before internalInitNewObject, so initObject goes on to call
            // setObjectID for it.
            obj.newObject = true;
            obj.Definition = def;
            internalInitNewObject(obj);
            if (OnObjectNew != null)
                OnObjectNew(this, new DObjectEventArgs(obj));
            return obj;
        }
        /// <summary>
        /// Get the definitions of DataObjects
        /// </summary>
        public virtual DDefinition Definition
        {
            get { return definition; }
        }
        /// <summary>
        /// Value of PrefixLength.
        /// </summary>
        public int PrefixLength
        {
            get
            {
                return prefixLength;
            }
            set
            {
                prefixLength = value;
            }
        }
        /// <summary>
        /// Filter wich will be allways applid to query. it has same sintax as SqlSelect filter (see DObject methods)
        /// </summary>
        public string DefaultFilter
        {
            get { return defaultFilter; }
            set { defaultFilter = value; }
        }

        //DObject---------------
        /// <summary>
        /// Gets SqlSelect by definition.
        /// </summary>
        public ISelect GetSelect(string name, bool setDefaultFilter)
        {
            DObjectDefinition def = GetDefinition(name);
            if (def == null)
                return null;
            // The definition's own DefaultFilter is applied only when setDefaultFilter is true and
            // the filter is non-empty. Its #PREFIX# tokens are resolved by parseString.
            if (String.IsNullOrEmpty(def.DefaultFilter) || !setDefaultFilter)
                return getSelect(def);
            else
                return getSelect(def).Where(parseString(def.DefaultFilter, def, null));
        }
        /// <summary>
        /// Gets SqlSelect by Sql command.
        /// </summary>
        public ISelect GetSelect(string sql)
        {
            return getSelect(sql);
        }

        /// <summary>
        /// The indexer always applies the definition's default filter.
        /// </summary>
        public ISelect this[string name]
        {
            get
            {
                return GetSelect(name, true);
            }
        }

        /// <summary>
        /// Get the names of DataObjects
        /// </summary>
        public abstract string[] GetObjectNames();

        /// <summary>
        /// Get , set value which determine whether exception will be thown.
        /// </summary>
        public bool ThrowException
        {
            get
            {
                return throwException;
            }
            set
            {
                throwException = value;
            }
        }

        /// <summary>
        /// Gets raw sql without parameters.
        /// </summary>
        public System.Data.DataTable GetRawSql(string sql)
        {
            // The cast selects the list overload; without it a null would bind to the params
            // overload.
            return GetRawSql(sql, (List<SelectParam>)null);
        }

        /// <summary>
        /// Gets raw sql.
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters">Parameters for command, in format {0}</param>
        /// <returns></returns>
        public System.Data.DataTable GetRawSql(string sql, params object[] parameters)
        {
            List<SelectParam> pars = new List<SelectParam>();
            if (parameters != null)
            {
                for (int n = 0; n < parameters.Length; n++)
                {
                    string parName = "@par" + n.ToString();
                    // Same rewriting as in ExecSql: "{n}" becomes "@parn", with the same overlap
                    // problem from ten arguments on.
                    sql = sql.Replace("{" + n.ToString() + "}", parName);
                    pars.Add(new SelectParam(parName, parameters[n]));
                }
            }
            return GetRawSql(sql, pars);
        }

        //Definitions
        /// <summary>
        /// Gets the definitions of DataObject defined by name
        ///</summary>
        public DObjectDefinition GetDefinition(string name)
        {
            DObjectDefinition def = getDefinition(name);
            if (def != null && OnGetDefinition != null)
            {
                OnGetDefinition(this, new DObjectDefinitionEventArgs(def));
            }
            return def;
        }

        /// <summary>
        /// Retrieves definition from database.
        /// </summary>
        /// <returns></returns>
        protected abstract DObjectDefinition getDefinition(string name);
        /// <summary>
        /// Get the select for DataObject definition.
        /// </summary>
        protected abstract SqlSelect getSelect(DObjectDefinition def);
        /// <summary>
        /// Get the select defined by Sql command.
        /// </summary>
        protected abstract SqlSelect getSelect(string sql);

        /// <summary>
        /// Creates SqlSelect
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        protected abstract internal SqlSelect newSelect(SqlSelect parent);

        /// <summary>
        /// Prefix handling is skipped entirely when PrefixLength is 0.
        /// </summary>
        public string CheckPrefix(string fieldname, string objectname)
        {
            if (PrefixLength > 0)
            {
                return CheckPrefix(fieldname, GetDefinition(objectname));
            }
            else
                return fieldname;
        }
        public string CheckPrefix(string fieldname, DObjectDefinition def)
        {
            if (PrefixLength > 0)
            {
                // The prefix is the first PrefixLength characters of the definition name. It is
                // added only when the field name lacks it, compared ignoring case. Names shorter
                // than PrefixLength throw.
                string prefix = def.Name.Substring(0, prefixLength);
                if (!fieldname.ToUpper().StartsWith(prefix.ToUpper()))
                    return prefix + fieldname;
            }
            return fieldname;
        }

        //Transaction methods----------------------------------------------------
        /// <summary>
        /// Begin transaction.
        /// </summary>
        /// <returns>Returns transaction object.</returns>
        public abstract object BeginTransaction();
        /// <summary>
        /// Commit transaction.
        /// </summary>
        public abstract void CommitTransaction(object trans);
        /// <summary>
        /// RollBack transaction.
        /// </summary>
        public abstract void RollBackTransaction(object trans);

        //Misc methods

        /// <summary>
        /// Get last error string.
        /// </summary>
        /// <returns></returns>
        public virtual string GetLastMessage()
        {
            return lastMessage;
        }

        /// <summary>
        /// Throws exception with message.
        /// </summary>
        public virtual void ThrowMessage(string msg, System.Exception ex)
        {
            // ex must not be null. Its message is appended directly after msg, with no separator.
            ThrowMessage(msg + ex.Message);
        }
        /// <summary>
        /// Throws exception with message.
        /// </summary>
        public virtual void ThrowMessage(string msg)
        {
            lastMessage = msg;
            // The message is always stored, even when throwing is turned off, so GetLastMessage
            // still reports it.
            if (throwException)
                throw new Exception(msg);
        }
        /// <summary>
        /// Throws exception with lastMessage.
        /// </summary>
        protected virtual void throwLastMessage()
        {
            if (throwException)
                throw new Exception(lastMessage);
        }
        /// <summary>
        /// Get the settend name of new object.
        /// </summary>
        /// <param name="def"></param>
        /// <returns></returns>
        protected internal Type getObjectType(DObjectDefinition def)
        {
            if (OnGetObjectType != null)
            {
                DObjectTypeEventArgs e = new DObjectTypeEventArgs(def, this);
                OnGetObjectType(this, e);
                // Returning DObject itself counts the same as no override, and null is returned.
                if (e.NewObjectType != null && e.NewObjectType != typeof(DObject))
                    return e.NewObjectType;
            }
            return null;
        }

        //Sql methods-------------------
        /// <summary>
        /// Parse filter expresion based on definition and object 
        /// </summary>
        protected virtual string parseString(string input, DObjectDefinition def, DObject obj)
        {
            if (def != null)
            {
                if (prefixLength > 0)
                    input = input.Replace("#PREFIX#", def.Name.Substring(0, prefixLength));
            }
            return input;
        }

        /// <summary>
        /// Get DataObject collection by select.
        /// </summary>
        /// <param name="def"></param>
        /// <param name="restrictedFields"></param>
        /// <param name="select"></param>
        /// <returns></returns>
        protected internal virtual DObjectList getList(DObjectDefinition def, string[] restrictedFields, ISelect select)
        {
            DataTable dt = GetRawSql(select.Sql, select.DBParameters);
            DObjectList res = new DObjectList();
            int i = 0;
            foreach (DataRow r in dt.Rows)
            {
                DObject obj = def.createObject(this, null);
                // Objects from a read-only select cannot be saved.
                obj.AllowSave = !select.ReadOnly;
                initObject(obj, r, restrictedFields);
                // The index is the position among kept rows, counting only objects that pass the
                // rights check, not raw row positions.
                if (select.IndexField != "")
                    obj.AddCalcProperty(select.IndexField, FieldType.Integer, i);
                if (select.CheckRights)
                {
                    if (OnGetRights != null)
                    {
                        RightsEventArgs rea = new RightsEventArgs();
                        rea.Object = obj;
                        OnGetRights(this, rea);
                        // With CheckRights set, rows are skipped when the handler leaves Rights
                        // null or not Allow. When no handler is attached, every row is kept.
                        if (rea.Rights == null || rea.Rights.Read != RightsType.Allow)
                            continue;
                    }
                }

                foreach (SelectCalcField f in select.CalcFields)
                {
                    // Calculated columns are read from the row under the field name, prefixed with
                    // the definition prefix unless it already starts with it (as the select names them).
                    obj.AddCalcProperty(f.Name, f.Type, r[f.Name.StartsWith(def.Prefix) ? f.Name : def.Prefix + f.Name], f.Title);
                }
                res.Add(obj);
                i++;
            }
            return res;
        }
        /// <summary>
        /// Initialize obj with data from dr.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="dr"></param>
        protected virtual void initObject(DObject obj, DataRow dr, string[] restrictedFields)
        {
            obj.initObject(restrictedFields);
            List<string> restFields = null;
            bool restricted;
            if (restrictedFields != null)
            {
                restFields = new List<string>();
                foreach (string s in restrictedFields)
                    restFields.Add(s);
            }
            // restricted is true only when a restriction list exists and does not contain "*".
            restricted = restFields != null && restFields.IndexOf("*") == -1;
            // A copy taken under the definition's lock: another request may be adding a calculated
            // field to the shared definition (DObject.AddCalcProperty) while this one reads it.
            List<DFieldDefinition> fields;
            lock (obj.Definition) fields = new List<DFieldDefinition>(obj.Definition.Fields.Values);
            foreach (DFieldDefinition field in fields)
            {
                // Unselected fields keep the state set by obj.initObject and are not reset.
                if (!restricted || restFields.IndexOf(field.name) > -1) //if restricted then do this only when field was selected
                {
                    try
                    {
                        // A missing column, DBNull or a calculated field leaves resetValue as it
                        // was. Any exception while reading stores DBNull.
                        if (!field.calculated && dr != null && dr.Table.Columns.Contains(field.Name) && !Convert.IsDBNull(dr[field.name]))
                            obj[field.Name].resetValue = dr[field.Name];
                    }
                    catch
                    {
                        obj[field.Name].resetValue = Convert.DBNull;
                    }
                    obj[field.Name].reset();
                }
            }
            // setObjectID runs after the values are loaded, so a new identity replaces any key
            // copied from the row.
            if (obj.NewObject) //set new identity
                setObjectID(obj);

            if (OnObjectInitialization != null)
                OnObjectInitialization(this, new DObjectEventArgs(obj));
        }
    }
}
