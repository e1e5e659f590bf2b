using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Runtime.Serialization;
using GlobalLib;
using System.Reflection.Emit;

namespace DynamicObjects
{
   #region "Serialization"
    /// <summary>
    /// EventArgs class for serialization
    /// </summary>
    public class DObjectSerializationEventArgs : EventArgs
    {
        SerializationInfo info;
        /// <summary>
        /// SerializationInfo object
        /// </summary>
        public SerializationInfo Info
        {
            get
            {
                return info;
            }
        }

        StreamingContext context;
        /// <summary>
        /// StreamingContext object
        /// </summary>
        public StreamingContext Context
        {
            get
            {
                return context;
            }
        }

        DObject obj;
        /// <summary>
        /// DObject object
        /// </summary>
        public DObject Obj
        {
            get
            {
                return obj;
            }
        }
        /// <summary>
        /// Constructor for EventArgs object
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        /// <param name="obj"></param>
        public DObjectSerializationEventArgs(SerializationInfo info, StreamingContext context, DObject obj)
        {
            this.info = info;
            this.context = context;
            this.obj = obj;
        }
    }
    #endregion

    #region DObject class
    /// <summary>
    /// Must have DefaultTypeProvider !!!!!!
    /// </summary>
    /// 
    [Serializable]
    [TypeDescriptionProvider(typeof(DObjectTypeDescriptionProvider))]
    public class DObject : ICustomTypeDescriptor, ISerializable
    {
        private Dictionary<string, DProperty> properties; // list of properties
        /// <summary>
        /// Binder
        /// </summary>
        protected internal IDataBinder binder = null; // Data binder
        /// <summary>
        /// Definition
        /// </summary>
        protected DObjectDefinition definition = null; // Definition
        /// <summary>
        /// Object Name
        /// </summary>
        protected string objectName; // objectName

        private SlavesList slaves; // Slaves
        private bool throwOnPropertyNotExist = true; // throw exception if property does not exist
        private string prefix = ""; // prefix
        /// <summary>
        /// Primary key name
        /// </summary>
        protected internal string primaryKeyName = ""; // Primary key name
        internal bool newObject = false; // new one
        internal bool deleted = false; // deleted
        internal bool allowSave = true; // is saving allowed

        /// <summary>
        /// Tag for use in application
        /// </summary>
        public object Tag;

        internal bool parentChanged = false; // indicates that parentobject were changed
        internal DObject parentObject = null; // parentObject

        internal string toStringFormat = "";

        /// <summary>
        /// IDataBinder binder object
        /// </summary>
        public IDataBinder Binder
        {
            get
            {
                return binder;
            }
        }

        /// <summary>
        /// Throws Exception, when property not exist in actual definition, false is return dbnull if property not exist.
        /// Default is true
        /// </summary>
        public bool ThrowOnPropertyNotExist
        {
            get
            {
                return throwOnPropertyNotExist;
            }
            set
            {
                throwOnPropertyNotExist = value;
            }
        }

        /// <summary>
        /// StringFormat for ToString method (same as ToString(format)). Replacement for '{' '}' ':' ',' is '§'
        /// </summary>
        public string ToStringFormat
        {
            get
            {
                return toStringFormat;
            }
            set
            {
                toStringFormat = value;
            }
        }

        /// <summary>
        /// Can object be saved into database
        /// </summary>
        public bool AllowSave
        {
            get
            {
                return allowSave;
            }
            set
            {
                allowSave = value;
            }
        }

        /// <summary>
        /// Were Parent links changed?
        /// </summary>
        public bool ParentChanged
        {
            get
            {
                return parentChanged;
            }
            set
            {
                parentChanged = value;
            }
        }

        /// <summary>
        /// Field Prefix
        /// </summary>
        public string Prefix { get { return definition.Prefix; } }

        /// <summary>
        /// Definiton of object
        /// </summary>
        public DObjectDefinition Definition { get { return definition; } set { definition = value; primaryKeyName = definition.KeyName; } }

        /// <summary>
        /// Parent object
        /// </summary>
        public DObject ParentObject { get { return parentObject; } }

        static public event DObjectSerializationEvent OnSerialize;
        static public event DObjectSerializationEvent OnDeSerialize;

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public DObject(SerializationInfo info, StreamingContext context)
            : this()
        {
            if (OnDeSerialize != null)
            {
                OnDeSerialize(this, new DObjectSerializationEventArgs(info, context, this));
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Serialization method
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (OnSerialize != null)
            {
                OnSerialize(this, new DObjectSerializationEventArgs(info, context, this));
            }
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DObject()
        {
            properties = new Dictionary<string, DProperty>();
            slaves = new SlavesList(this);
        }
        internal DObject(string name)
            : this()
        {
            this.objectName = name;
        }

        internal DObject(string name, IDataBinder b)
            : this(name)
        {
            this.binder = b;
        }
        /// <summary>
        /// Constructor with selected properties
        /// </summary>
        /// <param name="def">definition</param>
        /// <param name="b"></param>
        public DObject(DObjectDefinition def, IDataBinder b)
            : this(def.Name, b)
        {
            definition = def;
            primaryKeyName = definition.KeyName;
        }

        /// <summary>
        /// Object name
        /// </summary>
        public string Name
        {
            get
            {
                return objectName;
            }
        }

        /// <summary>
        /// Slaves
        /// </summary>
        public SlavesList Slaves
        {
            get
            {
                return slaves;
            }
        }

        /// <summary>
        /// Returns the propery by name
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <returns>DProperty</returns>
        public DProperty this[string name]
        {
            // Looks up the exact name first, then the name with the definition prefix; returns
            // null only when ThrowOnPropertyNotExist is false.
            get
            {
                DProperty p = null;
                properties.TryGetValue(name, out p);
                if (p == null)
                    properties.TryGetValue(Prefix + name, out p);
                if (p == null && throwOnPropertyNotExist)
                    throw new Exception("Objekt: " + objectName + " neobsahuje property: " + name);
                return p;
            }
        }

        /// <summary>
        /// Primary key
        /// </summary>
        public object PrimaryKey
        {
            get
            {
                // Without a key property this returns an empty string rather than null.
                DProperty p = PropertyByName(primaryKeyName, false, false);
                if (p != null)
                    return p.Value;
                return "";
            }
        }

        /// <summary>
        /// Is new object
        /// </summary>
        public bool NewObject
        {
            get
            {
                return newObject;
            }
            set
            {
                newObject = value;
            }
        }

        /// <summary>
        /// Is this object deleted?
        /// </summary>
        public bool Deleted
        {
            get
            {
                return deleted;
            }
        }

        /// <summary>
        /// Does any property hase changed
        /// </summary>
        public bool Changed
        {
            get
            {
                foreach (DProperty p in properties.Values)
                {
                    if (p.Changed)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Properties of object
        /// </summary>
        public System.Collections.Generic.ICollection<DProperty> Properties
        {
            get
            {
                return properties.Values;
            }
        }

        /// <summary>
        /// Rebuilds properties from the definition with default values; a list holding "*" or a
        /// null list means every field.
        /// </summary>
        internal void initObject(string[] restrictedFields)
        {
            properties.Clear();
            if (definition != null)
            {
                List<string> fl = null;
                if (restrictedFields != null)
                {
                    fl = new List<string>();
                    foreach (string s in restrictedFields)
                        fl.Add(s);
                }
                foreach (DFieldDefinition f in definition.Fields.Values)
                {
                    // With an explicit list, fields not named in it are left out of the object.
                    if (fl != null && fl.IndexOf("*") <= -1)                      // explicit select
                        if (fl.IndexOf(f.name) <= -1)   // not in explicit fields ===> not select
                            continue;
                    
                    AddProperty(f, f.DefaultValue);
                }
            }
        }

        /// <summary>
        /// Get property by Name
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ignorecase">case insesitive search</param>
        /// <param name="partial">search only name without prefix?</param>
        /// <returns>DProperty</returns>
        public DProperty PropertyByName(string name, bool ignorecase, bool partial)
        {
            // With ignorecase both the wanted name and each property name are upper-cased before
            // comparing.
            if (ignorecase)
                name = name.ToUpper();
            foreach (DProperty p in properties.Values)
            {
                string testname = p.Name;
                if (ignorecase)
                    testname = testname.ToUpper();
                if (testname == name)
                    return p;
                // Partial matching returns the first property whose name contains the text, so
                // short inputs can match an unintended field.
                if (partial && testname.Contains(name))
                    return p;
                // This uses the prefix field, which is never assigned, not the definition Prefix.
                string prfx = prefix;
                if (ignorecase)
                    prfx = prefix.ToUpper();
                if (testname == prfx + name)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Initial values of property - "property=value;property=value"
        /// </summary>
        /// <param name="newValues"></param>
        public void InitValues(string newValues)
        {
            // Each "name=value" pair is applied as text; entries without '=' are skipped, and text
            // after a second '=' is dropped.
            if (newValues != "")
                foreach (string v in newValues.Split(';'))
                    if (v.Contains("="))
                        this[v.Split('=')[0]].Value = v.Split('=')[1];
        }

        /// <summary>
        /// Save object
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            return Save(true);
        }

        /// <summary>
        /// Save object
        /// </summary>
        /// <param name="doevents">call "Events" in modules</param>
        /// <returns></returns>
        public bool Save(bool doevents)
        {
            // Objects with AllowSave off return false without touching the binder or slaves.
            if (! allowSave)
                return false;
            if (binder != null)
            {
                // Opens a transaction only when none is running, so a nested save joins the outer
                // one and leaves commit and rollback to it.
                bool hasTransaction = binder.IsInTransaction;
                object o = null;
                if (! hasTransaction)
                    o = binder.BeginTransaction();
                try
                {
                    bool res = binder.Save(this, doevents);
                    // Properties are posted only when the binder reports success; slaves are saved
                    // either way.
                    if (res)
                    {
                        foreach(DProperty p in properties.Values)
                            p.post();
                    }
                    slaves.Save(doevents);
                    if (! hasTransaction)
                        binder.CommitTransaction(o);
                    return res;
                }
                catch
                {
                    // Rollback errors are swallowed so the original exception is the one rethrown.
                    if (! hasTransaction)
                        try
                        {
                            binder.RollBackTransaction(o);
                        }
                        catch
                        {
                        }
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Cancel changes
        /// </summary>
        public void Cancel()
        {
            foreach (DProperty p in properties.Values)
                p.reset();
        }

        /// <summary>
        /// Delete object
        /// </summary>
        /// <returns></returns>
        public bool Delete()
        {
            if (binder != null)
                return binder.Delete(this);
            return false;
        }

        /// <summary>
        /// Add property
        /// </summary>
        /// <param name="field">Definition of field</param>
        /// <param name="value">value of field</param>
        public void AddProperty(DFieldDefinition field, object value)
        {
            DProperty p = null;
            // An existing property keeps its definition and only takes the new value.
            properties.TryGetValue(field.name, out p);
            if (p == null)
            {
                p = new DProperty(field.Name, field.type, value, this);
                properties.Add(field.name, p);
                p.calculated = field.calculated;
                p.field = field;
            }
            else
                p.Value = value;
        }

        /// <summary>
        /// Add calc property
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public DProperty AddCalcProperty(string name, FieldType type, object value)
        {
            return AddCalcProperty(name, type, value, "");
        }

        /// <summary>
        /// Add calc property
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public DProperty AddCalcProperty(string name, FieldType type, object value, string title)
        {
            // The name gets the definition prefix unless it already starts with it.
            if (! name.StartsWith(Definition.Prefix))
                name = Definition.Prefix + name;
            DProperty p = null;
            properties.TryGetValue(name, out p);
            if (p == null)
            {
                DFieldDefinition field;
                // Text and unlisted types are stored as string; Boolean is kept as int.
                Type t = typeof(string);
                switch (type)
                {
                    case FieldType.Integer:
                    case FieldType.Boolean:
                        t = typeof(int);
                        break;
                    case FieldType.LongInt:
                        t = typeof(long);
                        break;
                    case FieldType.DateTime:
                        t = typeof(DateTime);
                        break;
                    case FieldType.Float:
                    case FieldType.Double:
                        t = typeof(Double);
                        break;
                    case FieldType.BinaryData:
                        t = typeof(byte[]);
                        break;
                }
                // Locks the shared definition so two objects adding the same calculated field do
                // not both add it.
                lock (definition)
                {
                    if (!definition.Fields.ContainsKey(name))
                    {
                        field = definition.AddField(name, t, true, false, true, title, "");
                        field.DataType = type;
                        field.calculated = true;
                    }
                    else
                        field = definition.Fields[name];
                }

                p = new DProperty(name, t, value, this);
                p.calculated = true;
                properties.Add(name, p);
                p.field = field;
            }
            else
                p.Value = value;
            // Posted at once so a calculated value does not count as an unsaved change.
            p.post();
            return p;
        }

        /// <summary>
        /// Copies all attributes from source
        /// </summary>
        /// <param name="src">source object</param>
        public void CopyFrom(DObject src)    
        {
            // Every property of this object must exist on the source, or the indexer throws while
            // ThrowOnPropertyNotExist is on.
            foreach (DProperty p in properties.Values)
                p.Value = src[p.Name].Value;
        }

        /// <summary>
        /// Copies all attributes from source
        /// </summary>
        /// <param name="src">source object</param>
        /// <param name="except">except these properties (case insesitive)</param>
        public void CopyFrom(DObject src, params string[] except)
        {
            Dictionary<string, int> exp = new Dictionary<string,int>();
            if (except != null)
            {    
                foreach (string s in except)
                {
                    if (! exp.ContainsKey(s))
                        exp.Add(s,0);
                }
            }    
            // Excluded names match either the full name or the name without prefix; the check is
            // case sensitive despite the parameter note.
            foreach (DProperty p in properties.Values)
                if (! exp.ContainsKey(p.Name) && ! exp.ContainsKey(p.Name.Substring(Prefix.Length)))
                    p.Value = src[p.Name].Value;
        }

        #region ICustomTypeDescriptor Members
        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <param name="editorBaseType"></param>
        /// <returns></returns>
        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <returns></returns>
        public virtual PropertyDescriptorCollection GetProperties()
        {
            // Descriptors come from the definition, not the loaded properties, so restricted
            // fields still appear.
            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(null);
            foreach (DFieldDefinition f in definition.Fields.Values)
            {
                pdc.Add(f);
            }
            return pdc;
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        /// <summary>
        /// ICustomTypeDescriptor method
        /// </summary>
        /// <param name="pd"></param>
        /// <returns></returns>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }
        #endregion

        /// <summary>
        /// Same as ToString(format)
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public string Format(string format)
        {
            return ToString(format);
        }

        /// <summary>
        /// Returns string representation of object.
        /// </summary>
        /// <param name="format">args {field} or {field:format} or {field.Text}. '§' is replacement for ':' ','</param>
        /// <returns></returns>
        public string ToString(string format)
        {
            if (format == "")
                return ToString();
            // '§' turns into ':', separating a field from its format.
            format = format.Replace("§", ":");
            int cnt = 0;
            object[] vals = null;
            string format1 = format.Replace("{PREFIX}", Prefix);
            if (definition.Fields.Count > 0)
            {
                // Two slots per field: a field may use one for its Text and one for its Value, so
                // fields*2 is the upper bound.
                vals = new object[definition.Fields.Count * 2]; // POZOR 2X
                foreach (DFieldDefinition f in definition.Fields.Values)
                {
                    // "{name.Text" is replaced before "{name" so the shorter pattern does not eat
                    // the longer one.
                    if (format1.Contains("{" + f.Name + ".Text") || (Prefix.Length > 0 && format1.Contains("{" + f.Name.Substring(Prefix.Length) + ".Text")))
                    {
                        // Only a placeholder followed by '}', ':' or ',' is replaced, so "{ab}" is
                        // not hit by a field named "a".
                        foreach (string ch in new string[] { "}", ":", "," })
                            format1 = format1.Replace("{" + f.Name + ".Text" + ch, "{" + cnt.ToString() + ch);
                        if (Prefix.Length > 0)
                            foreach (string ch in new string[] { "}", ":", "," })
                                format1 = format1.Replace("{" + f.Name.Substring(Prefix.Length) + ".Text" + ch, "{" + cnt.ToString() + ch);
                        vals[cnt] = this[f.Name].Text;
                        cnt++;

                    }
                    foreach (string ch in new string[] { "}", ":", "," })
                        format1 = format1.Replace("{" + f.Name + ch, "{" + cnt.ToString() + ch);
                    if (Prefix.Length > 0)
                        foreach (string ch in new string[] { "}", ":", "," })
                            format1 = format1.Replace("{" + f.Name.Substring(Prefix.Length) + ch, "{" + cnt.ToString() + ch);
                    vals[cnt] = this[f.Name].Value;
                    cnt++;
                }
            }
            else
            {
                // Without field definitions, null values become 0 so numeric formats still apply.
                vals = new object[properties.Count];
                foreach (DProperty p in properties.Values)
                {
                    foreach (string ch in new string[] { "}", ":", "," })
                        format1 = format1.Replace("{" + p.Name + ch, "{" + cnt.ToString() + ch);
                    if (Prefix.Length > 0)
                        foreach (string ch in new string[] { "}", ":", "," })
                            format1 = format1.Replace("{" + p.Name.Substring(Prefix.Length) + ch, "{" + cnt.ToString() + ch);
                    if (p.IsNullOrDBNull) // doplneni neplatne DB definice
                    {
                        vals[cnt] = 0;
                    }
                    else
                        vals[cnt] = p.Value;
                    cnt++;
                }
            }
            string s = "";
            try
            {
                s = string.Format(format1, vals);
            }
            catch (Exception ex)
            {
                // The rewritten format is included so a bad placeholder can be traced.
                throw new Exception(string.Format("Chyba formátování '{0}' - {1}", format1, ex.Message), ex);
            }
            return s;
        }

        /// <summary>
        /// Override ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // A set ToStringFormat replaces the default "Name field; field;" listing, which skips
            // the prefixed "activity" property.
            string s = Name;
            if (toStringFormat != "")
                return ToString(toStringFormat);
            foreach (DProperty p in properties.Values)
            {
                if (p.Name != Prefix + "activity")
                    s += " " + p.ToString() + ";";
            }
            return s;
        }


        /// <summary>
        /// deserialize from binder
        /// </summary>
        /// <param name="binder"></param>
        /// <param name="name"></param>
        /// <param name="primarykey"></param>
        public void Deserialize(IDataBinder binder, string name, object primarykey)
        {
            objectName = name;
            // The definition is taken from the binder, so the binder must know the name; primary
            // key loading needs an IDeserializeBinder.
            definition = binder.Definition.DefinitionByName(name, false, false);
            primaryKeyName = definition.KeyName;
            this.binder = binder;
            initObject(null);
            if (primarykey != null)
            {
                DObject o = this;
                if (binder is IDeserializeBinder)
                    ((IDeserializeBinder)binder).GetObject(ref o, name, primarykey);
                else
                    throw new NotImplementedException(string.Format("Pro binder typu '{0}' není možná deserializace.",binder.GetType().Name));    
            }
        }
    }
    #endregion
}
