/*
 * Connects the dynamic object layer to OLE DB sources on top of SqlBinderBase. Queries and updates
 * run through an OleDbDataAdapter on the open transaction's connection when there is one;
 * otherwise they use a fresh connection that is closed afterwards. Named parameters in the SQL are
 * rewritten to positional "?" markers, and their values are added in the order they appear in the
 * text. Object definitions are read once from the provider's schema tables for tables, columns,
 * primary keys and foreign keys, then cached in definition. Type names and numeric type codes from
 * those tables are mapped to .NET types.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Data;

namespace DynamicObjects
{
    public class OleDBDataBinder : SqlBinderBase
    {
        public OleDBDataBinder(string connectionstring)
            : base(connectionstring) { }
        protected override System.Data.Common.DbConnection createConnectionInternal()
        {
            // The connection is returned already open; callers close it, or leave it open for a
            // transaction.
            OleDbConnection conn = new OleDbConnection(this.connectionstring);
            conn.Open();
            return conn;
        }
        protected override void addParams(System.Data.Common.DbCommand cmd, List<SelectParam> pars)
        {
            string cmdtext = cmd.CommandText;
            // Positions are keyed by character offset, so the list ends up in text order whatever
            // order the names were processed in.
            SortedList<int, SelectParam> positions = new SortedList<int, SelectParam>();
            // Longer names first, padded "?" keeps positions: "@par1" never matches inside "@par10".
            foreach (SelectParam p in pars.OrderByDescending(x => x.Name.Length))
            {
                int pos = cmdtext.IndexOf(p.Name);
                while (pos > -1)
                {
                    // Each occurrence gets its own entry, so "@id" used twice adds two parameters
                    // with the same value.
                    positions.Add(pos, p);
                    pos = cmdtext.IndexOf(p.Name, pos + 1);
                }
                cmdtext = cmdtext.Replace(p.Name, "?".PadRight(p.Name.Length));
            }
            // Values are added in text order because the "?" markers are bound by position: for
            // "a=@p2 AND b=@p1", the value of @p2 is added first.
            for (int i = 0; i < positions.Count; i++)
                cmd.Parameters.Add(new OleDbParameter(positions.Values[i].Name, positions.Values[i].Value));
            cmd.CommandText = cmdtext;
        }
        protected override sqlData getSql(string sql, List<SelectParam> pars)
        {
            sqlData dat = null;
            OleDbConnection conn = null;
            OleDbTransaction trans = (OleDbTransaction)Transaction;
            try
            {
                // Inside a transaction, the adapter must use that transaction's connection, which
                // the finally block leaves open.
                if (trans != null)
                    conn = trans.Connection;
                else
                    conn = (OleDbConnection)createConnection();
                dat = new sqlData();

                dat.sql = sql;
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(sql, conn))
                {
                    if (pars != null)
                        addParams(adapter.SelectCommand, pars);
                    // The select command is enlisted in the transaction before Fill runs it.
                    setAdapterTransaction(adapter, trans);
                    dat.table = new DataTable();
                    adapter.Fill(dat.table);
                }

                dat.dv = new DataView(dat.table);
            }
            catch (Exception ex)
            {
                // The failing SQL text goes into the message. If throwLastMessage returns, the
                // caller gets null.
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
            OleDbConnection conn = null;
            OleDbTransaction trans = (OleDbTransaction)Transaction;
            try
            {
                if (trans != null)
                    conn = trans.Connection;
                else
                    conn = (OleDbConnection)createConnection();
                // The adapter is rebuilt from the stored select text and parameters because
                // OleDbCommandBuilder derives INSERT, UPDATE and DELETE from that select command.
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(dat.sql, conn))
                {
                    if (dat.pars != null) addParams(adapter.SelectCommand, dat.pars);
                    setAdapterTransaction(adapter, trans);
                    // The commands are built before Update, which then sends each added, changed
                    // or deleted row of dat.table.
                    setAdapterCommands(adapter, new OleDbCommandBuilder(adapter));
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
            // Definitions are cached, so the schema tables are read only for a name not yet known.
            DObjectDefinition def = definition[name];
            if (def == null)
            {
                using (OleDbConnection conn = (OleDbConnection)createConnection())
                {
                    // The fourth restriction limits the rows to base tables, so a view name is
                    // reported as not found.
                    DataView dv = new DataView(conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }));
                    dv.RowFilter = "TABLE_NAME='" + name + "'";
                    if (dv.Count == 0)
                    {
                        ThrowMessage("Nenalezen objekt s názvem: " + name);
                        return null;
                    }
                    else
                    {
                        def = new DObjectDefinition(this);
                        def.Name = name;
                        // The definition is cached before its fields, keys and references are
                        // filled in.
                        definition.Add(def);
                    }
                    dv = new DataView(conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, name, null }));
                    foreach (DataRowView drv in dv)
                        def.AddField(drv["COLUMN_NAME"].ToString(), getTypeFromInternal(drv["DATA_TYPE"].ToString()), getBoolean(drv["IS_NULLABLE"]));
                    dv = new DataView(conn.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, name }));
                    def.KeyName = "";
                    // Composite keys are joined with ";": key columns a and b give KeyName "a;b".
                    foreach (DataRowView drv in dv)
                    {
                        def.KeyName += def.KeyName != "" ? ";" : "";
                        def.KeyName += drv["COLUMN_NAME"];
                    }
                    // The sixth restriction is the referencing table, so only references going out
                    // of this table are added.
                    dv = new DataView(conn.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, new object[] { null, null, null, null, null, name }));
                    foreach (DataRowView drv in dv)
                    {
                        def.AddReference(drv["FK_NAME"].ToString(), drv["FK_COLUMN_NAME"].ToString(), drv["PK_TABLE_NAME"].ToString(), drv["PK_COLUMN_NAME"].ToString());
                    }
                }
            }
            return def;
        }
        protected override Type getTypeFromInternal(string typeName)
        {
            // The schema rows give DATA_TYPE as a number, which is why numeric codes sit beside
            // type names. Anything unmatched goes to the InternalTypes lookup in the base class.
            switch (typeName.ToLower())
            {
                case "int":
                case "3": return typeof(Int32);
                case "nvarchar":
                case "ntext":
                case "130":
                case "129":
                    return typeof(String);
                case "datetime":
                case "7":
                case "135":
                    return typeof(DateTime);
                case "float":
                case "5":
                case "6":
                    return typeof(Double);
                case "uniqueidentifier":
                case "72":
                    return typeof(Guid);
                case "128":
                    return typeof(byte[]);
            }
            return base.getTypeFromInternal(typeName);
        }
    }
}
