/*
 * Keeps DObjects in an in-memory DataSet instead of a database, one DataTable per object name,
 * loaded from and written to XML by Read and Write. Definitions are built lazily from table
 * columns by getDefinition and cached in the shared definition collection, while getTable creates
 * a missing table only from a definition already cached there. Loads, saves and deletes go through
 * a DataView filtered on the key (getObjectData), and updateData ends each of them with
 * AcceptChanges on the whole DataSet. Queries turn a SqlSelect's where and sort strings into
 * DataView expressions, and raw SQL calls throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DynamicObjects
{
    public class DatasetBinder : DBDataBinder
    {
        private bool autoCreate = true;
        public bool AutoCreate
        {
            get { return autoCreate; }
            set { autoCreate = value; }
        }

        /// <summary>
        /// The binder works directly on the given DataSet instance, so tables and rows the caller
        /// already holds stay shared with it.
        /// </summary>
        public DatasetBinder(DataSet ds)
        {
            dataSet = ds;
        }
        public DatasetBinder()
        {
            dataSet = new DataSet();
        }

        private DataSet dataSet;
        public DataSet DataSet
        {
            get { return dataSet; }
        }
        /// <summary>
        /// This is always false; BeginTransaction and its partners only accept or reject pending
        /// DataSet changes.
        /// </summary>
        public override bool IsInTransaction
        {
            get { return false; }
        }
        /// <summary>
        /// Read data from stream and creates table schema.
        /// </summary>
        /// <param name="st"></param>
        /// <param name="readschema"></param>
        public void Read(Stream st, bool readschema)
        {
            // Both the data and the cached definitions are dropped, so definitions are rebuilt
            // from the newly read tables the next time getDefinition asks for them.
            dataSet.Clear();
            definition.Clear();

            if (readschema)
            {
                TextReader txr = new StreamReader(st);
                string row = txr.ReadLine();
                string schema = "";
                // Collects the inline schema block. The line containing "<xs:schema" starts it and
                // makes schema non-empty, so that line and the ones after it are appended. The
                // line with "/xs:schema" ends it and is included. Write produces such a block when
                // writeschema is set.
                while (row != null)
                {
                    if (row.ToLower().Contains("<xs:schema"))
                        schema = " ";
                    if (schema != "")
                        schema += row + Environment.NewLine;
                    if (row.ToLower().Contains("/xs:schema"))
                        break;
                    row = txr.ReadLine();
                }
                using (StringReader sr = new StringReader(schema))
                    dataSet.ReadXmlSchema(sr);
                // BeginLoadData suspends notifications, index upkeep and constraints while rows
                // load; EndLoadData restores them and checks the constraints.
                foreach (DataTable dt in dataSet.Tables)
                    dt.BeginLoadData();
                // The StreamReader has already advanced the stream, so it must be seekable; the
                // whole document is then read again for its data, using the schema loaded above.
                st.Position = 0;
                dataSet.ReadXml(st, XmlReadMode.IgnoreSchema);
                foreach (DataTable dt in dataSet.Tables)
                    dt.EndLoadData();
                // Closing the reader also closes st, so the caller cannot use the stream after
                // Read.
                txr.Close();
            }
            else
                dataSet.ReadXml(st, XmlReadMode.InferSchema);
        }
        /// <summary>
        /// Writes internal DataSet to stream.
        /// </summary>
        /// <param name="st"></param>
        /// <param name="writeschema"></param>
        public void Write(Stream st, bool writeschema)
        {
            // WriteSchema puts the inline xs:schema block in the output, which is the block Read
            // looks for when readschema is true.
            if (writeschema)
                dataSet.WriteXml(st, XmlWriteMode.WriteSchema);
            else
                dataSet.WriteXml(st, XmlWriteMode.IgnoreSchema);
        }

        /// <summary>
        /// Get DataTable with name. If there is no schema. Definition will
        /// be used to create it.
        /// </summary>
        protected virtual DataTable getTable(string name)
        {
            // A missing table is built from the definition's fields: one column per field with its
            // type, nullability and default, and the key field as primary key. getDefinition
            // returns null for a table absent from the DataSet, so this works only for a
            // definition already held in the definition collection.
            if (!dataSet.Tables.Contains(name))
            {
                DObjectDefinition def = GetDefinition(name);
                if (def == null)
                    ThrowMessage(string.Format("Dataset neobsahuje objekt '{0}'", name));
                DataTable dt = dataSet.Tables.Add(name);
                string prefix = "";
                if (prefixLength > 0)
                    prefix = name.Substring(0, prefixLength);
                foreach (DFieldDefinition field in def.Fields.Values)
                {
                    DataColumn col = new DataColumn(field.Name, field.type);
                    col.AllowDBNull = field.AllowNull;
                    col.DefaultValue = field.DefaultValue;
                    dt.Columns.Add(col);
                    if (def.KeyName == field.Name)
                        dt.PrimaryKey = new DataColumn[] { col };
                }
            }
            return dataSet.Tables[name];
        }
        /// <summary>
        /// Get IobjectData with values for DataObject.
        /// </summary>
        protected override IobjectData getObjectData(DObject obj)
        {
            // A null or DBNull key becomes "-1", so the filter still builds. It finds a row only
            // if one has key -1, or '-1' for a quoted key.
            string key = "-1";
            if (obj.PrimaryKey != null && !Convert.IsDBNull(obj.PrimaryKey))
                key = obj.PrimaryKey.ToString();
            return getObjectData(obj.Name, key);
        }
        /// <summary>
        /// Get IobjectData with values for DataObject;
        /// </summary>
        protected override IobjectData getObjectData(string name, object key)
        {
            DObjectDefinition def = GetDefinition(name);
            if (def == null)
                return null;
            dsData res = new dsData();
            // Each call gets a fresh DataView on the live table, so a row added through it with
            // AddNew lands in that table.
            res.dv = new DataView(getTable(name));
            // String and GUID keys are quoted.
            Type keyType = def.Fields[def.KeyName].type;
            // Apostrophes are doubled for the expression syntax, so key a'b on key field code
            // gives the filter code='a''b'.
            if (keyType == typeof(string) || keyType == typeof(Guid))
                key = "'" + key.ToString().Replace("'", "''") + "'";
            // Other key types go in unquoted via ToString, e.g. code=42.
            res.dv.RowFilter = def.KeyName + "=" + key.ToString();
            return res;
        }

        public override object ExecSql(string sql, bool hasResult, List<SelectParam> pars)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts changes in dataset.
        /// </summary>
        protected override bool updateData(IobjectData data)
        {
            // Accepts every pending change in the whole DataSet, not only the rows of data, so
            // RejectChanges in RollBackTransaction can no longer undo them afterwards.
            dataSet.AcceptChanges();
            return true;
        }

        /// <summary>
        /// Stores data in dataview.
        /// </summary>
        protected class dsData : IobjectData
        {
            private DataView _dv;
            public DataView dv
            {
                get { return _dv; }
                set { _dv = value; }
            }
        }

        /// <summary>
        /// The id is shared across all tables: it is the largest int key among the int-keyed
        /// definitions plus one. For example, max keys 5 and 12 give 13, and no int-keyed tables or
        /// only empty ones give 1. getTable may create a table for a definition that has none yet.
        /// </summary>
        protected override object getNewId()
        {
            int newid = 0;
            //new id is MAX(theKeyID)+1
            foreach (DObjectDefinition def in Definition.Definitions.Values)
            {
                if (def.Fields[def.KeyName].type != typeof(int))
                    continue;
                // The filter key=MAX(key) makes DataTable.Select return the row holding the
                // largest key; an empty table returns no rows.
                DataRow[] res = this.getTable(def.Name).Select(def.KeyName + "=MAX(" + def.KeyName + ")");
                if (res.Length != 0)
                {
                    if (newid < (int)res[0][def.KeyName])
                        newid = (int)res[0][def.KeyName];
                }
            }
            newid = newid + 1;
            return newid;
        }
        /// <summary>
        /// initObject calls this for new objects. Only an int key that is not auto-increment gets a
        /// value: one more than the largest key in this object's own table, so max 7 gives 8 and an
        /// empty table gives 1. Other keys are left as they are.
        /// </summary>
        protected override void setObjectID(DObject obj)
        {
            DObjectDefinition def = obj.Definition;
            DFieldDefinition f = def.Fields[def.KeyName];
            object res = null;
            if (f.type == typeof(int) && !f.AutoIncrement)
            {
                DataRow[] r = getTable(obj.Name).Select(def.KeyName + "=MAX(" + def.KeyName + ")");
                if (r.Length == 0)
                    res = 1;
                else
                    res = (int)r[0][def.KeyName] + 1;
            }
            if (res != null)
                obj[def.KeyName].Value = res;
        }


        protected override DObjectDefinition getDefinition(string name)
        {
            // The new definition is added to the shared cache before its fields and references are
            // filled in.
            DObjectDefinition def = definition[name];
            if (def == null)
            {
                // getTable builds a missing table from GetDefinition, so only a table that is
                // already in the DataSet can be read here.
                if (!dataSet.Tables.Contains(name))
                    return null;
                DataTable dt = getTable(name);
                def = new DObjectDefinition(this);
                def.Name = name;
                definition.Add(def);
                // Every column becomes a field, and an auto-increment column becomes the key; if
                // there are several, the last one wins.
                foreach (DataColumn col in dt.Columns)
                {
                    def.AddField(col.ColumnName, col.DataType, col.AllowDBNull, col.AutoIncrement);
                    if (col.AutoIncrement)
                        def.KeyName = col.ColumnName;
                }
                // Each parent relation becomes a reference built from only the first column on
                // each side.
                foreach (DataRelation rel in dt.ParentRelations)
                {
                    def.AddReference(rel.RelationName, rel.ChildColumns[0].ColumnName, rel.ParentTable.TableName, rel.ParentColumns[0].ColumnName);
                }
                // Without an auto-increment column the key is the prefix plus "id" (prefixLength 3
                // and table abcOrder give abcid); with no prefix it is the first column.
                if (def.KeyName == "")
                {
                    if (prefixLength > 0)
                        def.KeyName = name.Substring(0, prefixLength) + "id";
                    else
                        def.KeyName = dt.Columns[0].ColumnName;
                }
            }
            return def;
        }
        protected override SqlSelect getSelect(DObjectDefinition def)
        {
            return new DataSetSelect(this, def);
        }

        protected override SqlSelect getSelect(string sql)
        {
            throw new NotSupportedException();
        }

        public override DataTable GetRawSql(string sql, List<SelectParam> pars)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Names come in DataSet table order; a definition without a table is not listed.
        /// </summary>
        public override string[] GetObjectNames()
        {
            string[] res = new string[dataSet.Tables.Count];
            for (int i = 0; i < dataSet.Tables.Count; i++)
                res[i] = dataSet.Tables[i].TableName;
            return res;
        }

        protected internal override SqlSelect newSelect(SqlSelect parent)
        {
            return new DataSetSelect(parent);
        }

        /// <summary>
        /// Replaces the base getList. Only a SqlSelect is handled, and any other ISelect yields an
        /// empty list. Rights checks, calculated fields, the index field and AllowSave are not
        /// applied here.
        /// </summary>
        protected internal override DObjectList getList(DObjectDefinition def, string[] restrictedFields, ISelect select)
        {
            //clone dataview
            DataView dv = new DataView(getTable(def.Name));
            DObjectList list = new DObjectList();

            if (select is SqlSelect) //normal select query
            {

                // Parameter names are replaced textually, longest first, so "@par1" leaves "@par10" whole.
                string where = ((SqlSelect)select).whereString;
                foreach (SelectParam param in ((SqlSelect)select).DBParameters.OrderByDescending(x => x.Name.Length))
                {
                    // Values are written into the filter as DataView literals: NULL, quoted
                    // strings and GUIDs with doubled apostrophes, dates between # signs, and other
                    // values in invariant culture so 2.5 stays 2.5 and not 2,5.
                    if (param.Value == null || Convert.IsDBNull(param.Value))
                        where = where.Replace(param.Name, "NULL");
                    else if (param.Value is string || param.Value is Guid)
                        where = where.Replace(param.Name, "'" + param.Value.ToString().Replace("'", "''") + "'");
                    else if (param.Value is DateTime)
                        where = where.Replace(param.Name, "#" + Convert.ToString(param.Value, CultureInfo.InvariantCulture) + "#");
                    else
                        where = where.Replace(param.Name, Convert.ToString(param.Value, CultureInfo.InvariantCulture));
                }
                // An empty where string leaves the view unfiltered, and sortString uses DataView
                // Sort syntax.
                dv.RowFilter = where;
                dv.Sort = ((SqlSelect)select).sortString;
                foreach (DataRowView r in dv)
                {
                    // A top of zero or less means no limit; otherwise reading stops once the list
                    // holds top objects, taken in the order set by Sort.
                    if (((SqlSelect)select).top > 0 && list.Count >= ((SqlSelect)select).top)
                        break;
                    // Unlike the base getList, objects here get the type chosen through
                    // OnGetObjectType.
                    DObject obj = def.createObject(this, getObjectType(def));
                    initObject(obj, r.Row, restrictedFields);
                    list.Add(obj);
                }
            }
            return list;
        }
        //Transactions---------------
        public override object BeginTransaction()
        {
            // Pending changes are accepted first, so a later RollBackTransaction undoes only
            // changes made after this point. The binder itself serves as the token, and the trans
            // argument of Commit and RollBack is not used.
            dataSet.AcceptChanges();
            return this;
        }

        public override void CommitTransaction(object trans)
        {
            dataSet.AcceptChanges();
        }

        public override void RollBackTransaction(object trans)
        {
            dataSet.RejectChanges();
        }
    }

    /// <summary>
    /// DatasetBinder.getList never runs this select's SQL text; it reads only its where and sort
    /// strings, top and parameters.
    /// </summary>
    public class DataSetSelect : SqlSelect
    {
        public DataSetSelect(DataBinderBase b, DObjectDefinition def) : base(b, def) { }
        internal protected DataSetSelect(SqlSelect parent) : base(parent) { }
        
        protected override string buildSql()
        {
            // Returns fixed text instead of SQL, since a DataSet has no SQL engine.
            return "DataSet nepodporuje sql.";
        }
    }
}
