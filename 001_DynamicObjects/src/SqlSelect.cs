/*
 * Chained query builder over one object definition. Each fluent call (Where, Order, Top, Join,
 * Paging and the rest) gets a select from binder.newSelect(this), sets its own clause on it and
 * returns it. The protected constructor copies a parent's clauses, parameters, joins and
 * calculated fields. Objects runs the query once through binder.getList, or takes a result from an
 * OnBeforeSelect handler, and caches it on that select. Subclasses supply the SQL text through
 * buildSql.
 */
using System;

namespace DynamicObjects
{
    public abstract class SqlSelect : ISelect
    {
        /// <summary>
        /// Join entry holding the target object name, the join condition text and whether it is a
        /// left join. Entries are rebuilt per instance when a select is copied, so join lists are
        /// not shared.
        /// </summary>
        internal class joinObject
        {
            public string ObjectName;
            public string JoinFilter;
            public bool LeftJoin;

            public joinObject(string objectName, string joinFilter, bool leftJoin)
            {
                ObjectName = objectName;
                JoinFilter = joinFilter;
                LeftJoin = leftJoin;
            }
        }

        public event OnSelectDelegate OnBeforeSelect;
        public event OnSelectDelegate OnAfterSelect;

        protected SqlSelect parentSelect = null;
        protected internal DataBinderBase binder;
        protected DObjectDefinition definition;
        protected bool readOnly = false;
        /// <summary>
        /// SQL supplied by the string constructor or the Sql setter; that constructor also marks
        /// the select read-only and sets no definition.
        /// </summary>
        protected string forceSql = "";
        protected int lastParamIndex = 0;

        protected internal bool distinct = false;
        protected internal string whereString = "";
        protected internal string sortString = "";
        protected internal string groupByString = "";

        // requested fields
        protected internal string[] fields = new string[] { "*" };
        // limit of returned objects
        protected internal int top = 0;
        internal bool autoGroupBy = false;

        internal System.Collections.Generic.List<SelectParam> dbParameters = new System.Collections.Generic.List<SelectParam>();
        internal System.Collections.Generic.List<SelectCalcField> calcFields = new System.Collections.Generic.List<SelectCalcField>();

        //data pro stránkování
        internal int pageSize = -1;
        /// <summary>
        /// Both paging values default to -1 until Paging sets them on a derived select.
        /// </summary>
        internal int pageCurrent = -1;
        protected internal string indexField = "";

        private bool allowCache = true;
        internal System.Collections.Generic.List<joinObject> joins = new System.Collections.Generic.List<joinObject>();
        internal bool checkRights = false;

        /// <summary>
        /// Result cache filled on the first read of Objects. Copied selects start without it
        /// because the copy constructor does not copy it.
        /// </summary>
        protected DObjectList objects = null;

        public SqlSelect(DataBinderBase b, DObjectDefinition def)
        {
            binder = b;
            definition = def;
        }

        /// <summary>
        /// Raw-SQL select, read-only and without a definition, so Objects throws until
        /// CreateDefinition supplies one.
        /// </summary>
        public SqlSelect(DataBinderBase b, string sql)
        {
            binder = b;
            readOnly = true;
            forceSql = sql;
        }

        /// <summary>
        /// The fields array is shared by reference, and parameters are added as the same
        /// SelectParam objects, while joins are rebuilt as new entries. readOnly, allowCache and
        /// objects are not copied.
        /// </summary>
        protected SqlSelect(SqlSelect parent)
            : this(parent.binder, parent.definition)
        {
            parentSelect = parent;
            fields = parent.fields;

            whereString = parent.whereString;
            sortString = parent.sortString;
            top = parent.top;
            groupByString = parent.groupByString;
            checkRights = parent.checkRights;
            lastParamIndex = parent.lastParamIndex;
            forceSql = parent.forceSql;
            autoGroupBy = parent.autoGroupBy;
            IndexField = parent.IndexField;
            distinct = parent.distinct;
            pageCurrent = parent.pageCurrent;
            pageSize = parent.pageSize;

            // The parent's handler lists are wrapped so the copy raises the same handlers;
            // handlers added to either select later are not shared.
            if (parent.OnBeforeSelect != null)
                this.OnBeforeSelect += new OnSelectDelegate(parent.OnBeforeSelect);
            if (parent.OnAfterSelect != null)
                this.OnAfterSelect += new OnSelectDelegate(parent.OnAfterSelect);


            foreach (SelectParam p in parent.DBParameters)
                DBParameters.Add(p);

            foreach (joinObject join in parent.joins)
                joins.Add(new joinObject(join.ObjectName, join.JoinFilter, join.LeftJoin));

            foreach (SelectCalcField cf in parent.calcFields)
            {
                calcFields.Add(cf);
            }
        }

        public DObjectDefinition Definition
        {
            get { return definition; }
        }

        public IDataBinder Binder
        {
            get { return binder; }
        }

        public ISelect Paging(int pagesize, int page)
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.pageSize = pagesize;
            newselect.pageCurrent = page;
            return newselect;
        }

        public ISelect Distinct()
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.distinct = true;
            return newselect;
        }

        public virtual ISelect Select(string[] fields)
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.fields = fields;
            return newselect;
        }

        public ISelect Where(string filter, params object[] parameters)
        {
            SqlSelect newselect = binder.newSelect(this);
            if (parameters != null)
            {
                for (int ix = 0; ix < parameters.Length; ix++)
                {
                    // The counter is advanced on this select and then copied to the new one, so
                    // two Where calls on the same source never reuse a name.
                    lastParamIndex++;
                    filter = filter.Replace("{" + ix + "}", "@par" + lastParamIndex);

                    newselect.DBParameters.Add(new SelectParam("@par" + lastParamIndex, parameters[ix]));
                }
            }

            newselect.lastParamIndex = lastParamIndex;

            // A second filter is ANDed with the first, each in parentheses: " ( a ) AND ( b ) ".
            if (whereString == "")
                newselect.whereString = filter;
            else
                newselect.whereString = " ( " + whereString + " ) AND ( " + filter + " ) ";
            return newselect;
        }

        public ISelect Where(string filter, System.Collections.Generic.List<SelectParam> parameters)
        {
            SqlSelect newselect = binder.newSelect(this);
            if (parameters != null)
            {
                foreach (SelectParam param in parameters)
                    newselect.DBParameters.Add(param);
            }

            if (whereString == "")
                newselect.whereString = filter;
            else
                newselect.whereString = " ( " + whereString + " ) AND ( " + filter + " ) ";
            return newselect;
        }

        /// <summary>
        /// Order, Top and GroupBy replace any previous value rather than combining with it.
        /// </summary>
        public virtual ISelect Order(string order)
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.sortString = order;
            return newselect;
        }

        public virtual ISelect Top(int count)
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.top = count;
            return newselect;
        }

        /// <summary>
        /// Joins accumulate in call order, and Tables lists them after the main object.
        /// </summary>
        public virtual ISelect Join(string joinObject, string joinFilter, bool leftJoin)
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.joins.Add(new SqlSelect.joinObject(joinObject, joinFilter, leftJoin));
            return newselect;
        }

        public virtual ISelect GroupBy(string gfields)
        {
            SqlSelect newselect = binder.newSelect(this);
            newselect.groupByString = gfields;
            return newselect;
        }

        /// <summary>
        /// Replaces the current definition with a new one keyed on Prefix + "id". With id false, no
        /// key field is added and IndexField is set to that key name instead. With activity true,
        /// an int activity field defaulting to 1 is added.
        /// </summary>
        public void CreateDefinition(string objectname, bool id, bool activity)
        {
            definition = new DObjectDefinition(binder);
            definition.Name = objectname;
            definition.KeyName = definition.Prefix + "id";

            DFieldDefinition fd = null;

            if (id)
            {
                fd = definition.AddField(definition.Prefix + "id", typeof(int), false, false, false, "Identifikátor", "Jednoznačný identifikátor záznamu");
                fd.group = "Záznam";
            }
            else
                indexField = definition.KeyName;

            if (activity)
            {
                fd = definition.AddField(definition.Prefix + "activity", typeof(int), false, false, false, "Aktivita", "Aktivita záznamu");
                fd.group = "Záznam";
                fd.defaultValue = 1;
            }
        }

        public void AddFieldDefinition(string objectname, string fieldname)
        {
            if (definition == null)
                throw new Exception("Object definition is null.");

            // The source field is looked up in the binder's global definition and added to this
            // select's definition; a missing object or field throws.
            DObjectDefinition def = binder.Definition.DefinitionByName(objectname, true, false);
            if (def == null)
                throw new Exception(string.Format("Definition of object '{0}' not found", objectname));

            DFieldDefinition fd = def.FindField(fieldname);
            if (fd == null)
                throw new Exception(string.Format("Definition of field '{0}' not found in object '{1}'", fieldname, objectname));

            definition.AddField(fd);
        }

        /// <summary>
        /// Registers the expression in calcFields and adds a matching calculated field to the
        /// definition, prefixing the name unless it already starts with Prefix.
        /// </summary>
        public void AddCalcFieldDefinition(string fieldname, string fielddefinition, FieldType type, bool groupby, string title)
        {
            SelectCalcField f = new SelectCalcField(fieldname, fielddefinition, type, groupby, title);
            calcFields.Add(f);

            DFieldDefinition fd = null;

            if (fieldname.StartsWith(definition.Prefix))
                fd = definition.AddField(fieldname, getTypeFromInternal(type), true, false, true, title, "");
            else
                fd = definition.AddField(definition.Prefix + fieldname, getTypeFromInternal(type), true, false, true, title, "");

            // getTypeFromInternal maps several FieldTypes to one CLR type (String, LongString and
            // Text all become string), so the original FieldType is written back here.
            fd.dataType = type;
            fd.calculated = true;
        }

        /// <summary>
        /// Computed once per select instance. An OnBeforeSelect handler may supply args.Result,
        /// which then takes the place of the query. Otherwise binder.getList runs and OnAfterSelect
        /// sees the list in args.Result, but the cached list is what gets returned, whatever the
        /// handler does to args.Result.
        /// </summary>
        public virtual DObjectList Objects
        {
            get
            {
                if (definition == null)
                    throw new Exception("Object definition is null.");

                if (objects == null)
                {
                    if (OnBeforeSelect != null)
                    {
                        BeforeSelectEventArgs args = new BeforeSelectEventArgs(this, definition, fields);

                        OnBeforeSelect(this, args);
                        if (args.Result != null && objects == null)
                            objects = args.Result;
                    }

                    if (objects == null)
                    {
                        objects = binder.getList(definition, fields, this);

                        if (OnAfterSelect != null)
                        {
                            BeforeSelectEventArgs args = new BeforeSelectEventArgs(this, definition, fields);

                            args.Result = objects;
                            OnAfterSelect(this, args);
                        }
                    }
                }

                return objects;
            }
        }

        protected abstract string buildSql();

        public System.Collections.Generic.List<SelectParam> DBParameters
        {
            get { return dbParameters; }
        }

        public bool AllowCache
        {
            get { return allowCache; }
            set { allowCache = value; }
        }

        public bool CheckRights
        {
            get
            {
                return checkRights;
            }
            set
            {
                checkRights = value;
            }
        }

        public System.Collections.Generic.List<SelectCalcField> CalcFields
        {
            get { return calcFields; }
            set { calcFields = value; }
        }

        public bool AutoGroupBy
        {
            get { return autoGroupBy; }
            set { autoGroupBy = value; }
        }

        /// <summary>
        /// Reading always builds the text through buildSql; writing stores the value in forceSql.
        /// </summary>
        public virtual string Sql
        {
            get { return buildSql(); }
            set { forceSql = value; }
        }

        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }

        public string IndexField
        {
            get
            {
                return indexField;
            }
            set
            {
                indexField = value;
            }
        }

        public string CheckPrefix(string fieldname)
        {
            return binder.CheckPrefix(fieldname, definition);
        }

        /// <summary>
        /// Main object name first, then join targets in order; two joins, for example, give a
        /// three-element array.
        /// </summary>
        public string[] Tables
        {
            get
            {
                string[] tabs = new string[joins.Count + 1];
                tabs[0] = definition.Name;
                for (int a = 0; a < joins.Count; a++)
                    tabs[a + 1] = joins[a].ObjectName;

                return tabs;
            }
        }

        /// <summary>
        /// Maps FieldType to the CLR type used when adding calculated fields; an unlisted value
        /// throws.
        /// </summary>
        private Type getTypeFromInternal(FieldType fieldtype)
        {
            switch (fieldtype)
            {
                case FieldType.String:
                case FieldType.LongString:
                case FieldType.Text:
                    return typeof(string);
                case FieldType.Integer:
                    return typeof(int);
                case FieldType.Boolean:
                    return typeof(bool);
                case FieldType.Float:
                    return typeof(float);
                case FieldType.Double:
                    return typeof(double);
                case FieldType.DateTime:
                    return typeof(DateTime);
                case FieldType.BinaryData:
                    return typeof(byte[]);
                case FieldType.LongInt:
                    return typeof(long);
                default:
                    throw new Exception("Datový typ není definován.");
            }
        }
    }
}
