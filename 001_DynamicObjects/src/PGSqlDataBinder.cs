/*
 * Connects the dynamic object layer to PostgreSQL through Npgsql on top of SqlBinderBase. Reads
 * and writes use the active transaction's connection when one exists; otherwise they open a new
 * one and close it at the end. New ids come from an UPDATE ... RETURNING on the generator row.
 * limitRows makes selects cap rows with LIMIT instead of TOP. Table structure is read from
 * INFORMATION_SCHEMA through this class's own getSql, and PostgreSQL type names are mapped to .NET
 * types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using System.Data.Common;

namespace DynamicObjects
{
    public class PGSqlDataBinder : SqlBinderBase
    {
        public PGSqlDataBinder(string cs)
            : base(cs) { }
        protected override void addParams(DbCommand cmd, List<SelectParam> pars)
        {
            // Strings go as "unknown", so PostgreSQL reads them as the type of what they are
            // compared with ("12" against an integer key), as SQL Server converts them.
            foreach (SelectParam p in pars)
                if (p.Value is string)
                    cmd.Parameters.Add(new NpgsqlParameter(p.Name, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = p.Value });
                else
                    cmd.Parameters.Add(new NpgsqlParameter(p.Name, p.Value));
        }
        /// <summary>
        /// The id generator is the single S001_generator row, counted up under its row lock.
        /// </summary>
        protected override string newIdSql
        {
            get { return "UPDATE S001_generator SET S001_id = S001_id + 1 RETURNING S001_id"; }
        }
        protected internal override bool limitRows
        {
            // Returning true makes GenericSqlSelect omit TOP(n) and append LIMIT n at the end.
            get { return true; }
        }
        protected override DbConnection createConnectionInternal()
        {
            // Opened here; getSql, updateData and ExecSql close it again unless it belongs to a
            // transaction.
            NpgsqlConnection conn = new NpgsqlConnection(this.connectionstring);
            conn.Open();
            return conn;
        }
        protected override sqlData getSql(string sql, List<SelectParam> pars)
        {
            sqlData dat = null;
            NpgsqlConnection conn = null;
            NpgsqlTransaction trans = (NpgsqlTransaction)Transaction;
            try
            {
                // A running transaction's connection must be reused, and the finally block leaves
                // it open.
                if (trans != null)
                    conn = trans.Connection;
                else
                    conn = (NpgsqlConnection)createConnection();
                dat = new sqlData();

                dat.sql = sql;
                using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(sql, conn))
                {
                    if (pars != null)
                        addParams(adapter.SelectCommand, pars);
                    setAdapterTransaction(adapter, trans);
                    dat.table = new DataTable();
                    // Fill loads every returned row into the new table. dat.sql keeps the text so
                    // updateData can rebuild the same select.
                    adapter.Fill(dat.table);
                }

                dat.dv = new DataView(dat.table);
            }
            catch (Exception ex)
            {
                // The failing SQL goes into the message. If throwLastMessage returns, the caller
                // gets null.
                lastMessage = "Error in sql: '" + sql + "' :" + ex.Message;
                throwLastMessage();
                return null;
            }
            finally
            {
                if (trans == null && conn != null)
                    conn.Close();
            }
            return dat;
        }
        protected override bool updateData(DBDataBinder.IobjectData d)
        {
            sqlData dat = (sqlData)d;
            NpgsqlConnection conn = null;
            NpgsqlTransaction trans = (NpgsqlTransaction)Transaction;
            try
            {
                if (trans != null)
                    conn = trans.Connection;
                else
                    conn = (NpgsqlConnection)createConnection();
                // The select is rebuilt from dat.sql and dat.pars so NpgsqlCommandBuilder can
                // derive the insert, update and delete commands from it.
                using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(dat.sql, conn))
                {
                    if (dat.pars != null) addParams(adapter.SelectCommand, dat.pars);
                    setAdapterTransaction(adapter, trans);
                    setAdapterCommands(adapter, new NpgsqlCommandBuilder(adapter));
                    adapter.Update(dat.table);
                }
            }
            catch (Exception ex)
            {
                lastMessage = ex.Message;
                throwLastMessage();
                return false;
            }
            finally
            {
                if (trans == null && conn != null)
                    conn.Close();
            }
            return true;
        }
        protected override DObjectDefinition getDefinition(string name)
        {
            // Cached definitions are returned at once; the schema queries run only for an unknown
            // name.
            DObjectDefinition def = definition[name];
            if (def == null)
            {
                List<SelectParam> pars = new List<SelectParam>();
                // One parameter list serves all three schema queries below, which all filter on
                // @name.
                pars.Add(new SelectParam("@name", name));
                // table_name is compared without a schema name, so a table with this name in any
                // schema counts as found.
                sqlData dat = getSql("select * FROM INFORMATION_SCHEMA.tables where table_name=@name", pars);
                if (dat.dv.Count == 0)
                {
                    ThrowMessage("Nenalezen objekt s názvem: " + name);
                    return null;
                }
                else
                {
                    def = new DObjectDefinition(this);
                    def.Name = name;
                    // The definition is cached before its columns and key are read.
                    definition.Add(def);
                }
                dat = getSql("select * FROM INFORMATION_SCHEMA.columns where table_name=@name", pars);
                foreach (DataRowView drv in dat.dv)
                {
                    // Here DATA_TYPE is a name such as "integer" or "character varying", which
                    // getTypeFromInternal maps to a .NET type.
                    def.AddField(drv["COLUMN_NAME"].ToString(), getTypeFromInternal(drv["DATA_TYPE"].ToString())
                        , getBoolean(drv["IS_NULLABLE"]));
                }
                // Joins each column to its key usage and constraint rows, and keeps only columns
                // of a PRIMARY KEY constraint.
                dat = getSql(@"SELECT INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME, constraint_type, INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME FROM INFORMATION_SCHEMA.COLUMNS LEFT OUTER JOIN information_schema.KEY_COLUMN_USAGE " +
                    "\tON INFORMATION_SCHEMA.COLUMNS.TABLE_NAME=information_schema.KEY_COLUMN_USAGE.TABLE_NAME " +
                    "\tAND INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME=information_schema.KEY_COLUMN_USAGE.COLUMN_NAME " +
                    "LEFT OUTER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS " +
                    "\tON information_schema.KEY_COLUMN_USAGE.TABLE_NAME=information_schema.TABLE_CONSTRAINTS.TABLE_NAME " +
                    "\tAND information_schema.KEY_COLUMN_USAGE.CONSTRAINT_NAME=information_schema.TABLE_CONSTRAINTS.CONSTRAINT_NAME" +
                    " WHERE information_schema.COLUMNS.TABLE_NAME=@name AND constraint_type='PRIMARY KEY'", pars);
                // KeyName holds a single column: if several rows come back, the last one read is
                // kept.
                foreach (DataRowView drv in dat.dv)
                {
                    if (drv["constraint_type"].ToString().ToUpper() == "PRIMARY KEY")
                        def.KeyName = drv["column_name"].ToString();
                }
            }
            return def;
        }
        protected override Type getTypeFromInternal(string typeName)
        {
            // Both INFORMATION_SCHEMA names such as "timestamp without time zone" and short
            // internal names such as "int4" or "bpchar" are listed. Unknown names go to
            // InternalTypes, and a name found in neither place throws.
            switch (typeName.ToLower())
            {
                case "int4":
                case "int2":
                case "smallint":
                // int2 and smallint are mapped to Int32 as well.
                case "integer": return typeof(Int32);
                case "int8":
                case "bigint": return typeof(Int64);
                case "bpchar":
                case "varchar":
                case "char":
                return typeof(String);
                case "datetime":
                case "timestamp":
                case "timestamp without time zone":
                case "timestamp with time zone":
                case "date":
                    return typeof(DateTime);
                case "float":
                // numeric is mapped to Double, like the floating point types.
                case "numeric":
                case "real":
                case "double precision":
                    return typeof(Double);
                case "uniqueidentifier":
                    return typeof(Guid);
                case "ntext":
                case "character varying":
                case "character":
                case "text":
                case "inet":
                    return typeof(String);
                case "boolean":
                    return typeof(Boolean);
                case "bytea":
                    return typeof(byte[]);
            }
            return base.getTypeFromInternal(typeName);
        }
    }
}
