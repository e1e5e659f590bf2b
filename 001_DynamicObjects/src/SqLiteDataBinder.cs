/*
 * Maps SQLite tables onto the DObject model. It reads table, column, key and foreign-key schema
 * into cached DObjectDefinition entries, fills DataTables from SQL and writes changed rows back
 * through SQLite adapters. getSql and updateData use the current Transaction's connection when one
 * is set; otherwise each opens its own connection and closes only that one. setObjectID takes new
 * primary keys from sqlite_sequence, and updateData rewrites the generated INSERT so that the key
 * it handed out is stored.
 */
namespace DynamicObjects
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data.SQLite;

    public class SqLiteDataBinder : SqlBinderBase
    {
        public SqLiteDataBinder(string connectionstring)
            : base(connectionstring)
        {

        }

        /// <summary>
        /// Fixed at true for every SqLiteDataBinder.
        /// </summary>
        protected internal override bool limitRows
        {
            get { return true; }
        }
        /// <summary>
        /// Wraps each SelectParam as an SQLiteParameter with the same name and value. getSql and
        /// updateData skip the call when the list is null, because the foreach would fail on it.
        /// </summary>
        protected override void addParams(DbCommand cmd, List<SelectParam> pars)
        {
            foreach (SelectParam item in pars)
                cmd.Parameters.Add(new SQLiteParameter(item.Name, item.Value));
        }

        /// <summary>
        /// Returns an already opened connection. Callers either close it in finally or dispose it
        /// with using, as getDefinition does.
        /// </summary>
        protected override DbConnection createConnectionInternal()
        {
            SQLiteConnection conn = new SQLiteConnection(connectionstring);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// return recordset of opened transaction
        /// </summary>
        protected override sqlData getSql(string sql, List<SelectParam> pars)
        {

            sqlData sqldata = null;
            SQLiteConnection conn = null;
            SQLiteTransaction tran = (SQLiteTransaction)Transaction;
            try
            {
                // Inside a transaction the query must run on that transaction's connection.
                // Otherwise a connection is opened here and closed again in finally.
                if (tran != null)
                    conn = tran.Connection;
                else
                    conn = (SQLiteConnection)createConnection();

                sqldata = new sqlData();
                sqldata.sql = sql;

                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, conn))
                {
                    if (pars != null)
                        addParams(adapter.SelectCommand, pars);                    

                    sqldata.table = new DataTable();
                    // Binds the adapter's commands to the same transaction, or to none when tran
                    // is null.
                    setAdapterTransaction(adapter, tran);

                    adapter.Fill(sqldata.table);
                }
                // The view over the filled table is what callers iterate, as getDefinition in the
                // SQL Server binder does with its catalog queries.
                sqldata.dv = new DataView(sqldata.table);
            }
            catch (Exception ex)
            {
                // The message keeps the SQL text so the failing statement can be found. If
                // throwLastMessage returns instead of throwing, the caller gets null.
                lastMessage = "Error in sql: '" + sql + "' :" + ex.Message;
                throwLastMessage();
                return null;
            }
            finally
            {
                // A connection taken from the transaction stays open for the rest of that
                // transaction.
                if (tran == null && conn != null)
                    conn.Close();
            }
            return sqldata;
        }

        protected override bool updateData(DBDataBinder.IobjectData d)
        {
            // The data must be the sqlData built by getSql, because its sql and pars rebuild the
            // select that the adapter and command builder work from.
            sqlData sqlData = (sqlData)d;
            SQLiteConnection conn = null;
            SQLiteTransaction tran = (SQLiteTransaction)Transaction;
            try
            {
                if (tran != null)
                    conn = tran.Connection;
                else
                    conn = (SQLiteConnection)createConnection();

                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sqlData.sql, conn))
                {
                    if (sqlData.pars != null) addParams(adapter.SelectCommand, sqlData.pars);
                    setAdapterTransaction(adapter, tran);
                    setAdapterCommands(adapter, new SQLiteCommandBuilder(adapter));                    
                    // The builder leaves an AUTOINCREMENT key out of INSERT, so SQLite would number
                    // the row itself; the key setObjectID handed out is written too (in a copy, which
                    // the builder does not rebuild for each row).
                    SQLiteCommand insert = adapter.InsertCommand = (SQLiteCommand)adapter.InsertCommand.Clone();
                    // Any table column with no INSERT parameter is spliced in first. For example,
                    // INSERT INTO [t] ([name]) VALUES (@p1) with key column id becomes INSERT INTO
                    // [t] ([id], [name]) VALUES (@key, @p1).
                    foreach (DataColumn c in sqlData.table.Columns)
                        if (!insert.Parameters.Cast<DbParameter>().Any(p => p.SourceColumn == c.ColumnName))
                        {
                            insert.CommandText = insert.CommandText.Replace(" ([", " ([" + c.ColumnName + "], [").Replace(") VALUES (", ") VALUES (@key, ");
                            insert.Parameters.Add(new SQLiteParameter("@key") { SourceColumn = c.ColumnName });
                        }
                    // Update sends an INSERT, UPDATE or DELETE for each changed row according to
                    // its RowState. Any failure is reported as false, with the text in
                    // lastMessage.
                    adapter.Update(sqlData.table);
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
                if (tran == null && conn != null)
                    conn.Close();
            }
            return true;
        }

        protected override DObjectDefinition getDefinition(string name)
        {
            // Definitions are cached by name, so the schema is read only on the first request for
            // a table.
            DObjectDefinition objdef = definition[name];
            if (objdef == null)
            {
                // Doubling quotes keeps the name inside the RowFilter string literal. For example,
                // O'Brien becomes TABLE_NAME='O''Brien'.
                string escapedName = (name ?? "").Replace("'", "''");
                using (SQLiteConnection conn = (SQLiteConnection)createConnection())
                {
                    DataView dv = new DataView(conn.GetSchema("Tables"));
                    dv.RowFilter = "TABLE_NAME='" + escapedName + "'";
                    // An unknown table is reported through ThrowMessage, and nothing is cached for
                    // it.
                    if (dv.Count == 0)
                    {
                        this.ThrowMessage("Nenalezen objekt s názvem: " + name);
                        return null;
                    }

                    // The definition is cached before its fields and references are filled, so a
                    // failure below leaves a partly built entry in definition.
                    objdef = new DObjectDefinition(this);
                    objdef.Name = name;
                    definition.Add(objdef);

                    dv = new DataView(conn.GetSchema("Columns"));
                    dv.RowFilter = "TABLE_NAME='" + escapedName + "'";
                    foreach (DataRowView item in dv)
                    {
                        objdef.AddField(
                            item["COLUMN_NAME"].ToString(),
                            getTypeFromInternal(item["DATA_TYPE"].ToString()),
                            getBoolean(item["IS_NULLABLE"])
                            );
                        // Each column flagged as primary key overwrites KeyName, so KeyName ends
                        // up holding the last flagged column.
                        if (getBoolean(item["PRIMARY_KEY"]))
                            objdef.KeyName = item["COLUMN_NAME"].ToString();
                    }

                    // Each foreign-key schema row becomes one AddReference with its constraint
                    // name, its source column and its target table and column.
                    dv = new DataView(conn.GetSchema("ForeignKeys"));
                    dv.RowFilter = "TABLE_NAME='" + escapedName + "'";
                    foreach (DataRowView dr in dv)
                        objdef.AddReference(
                            dr["CONSTRAINT_NAME"].ToString(),
                            dr["FKEY_FROM_COLUMN"].ToString(),
                            dr["FKEY_TO_TABLE"].ToString(),
                            dr["FKEY_TO_COLUMN"].ToString());
                }
            }
            return objdef;
        }

        protected override Type getTypeFromInternal(string typeName)
        {
            // Matching ignores case. For example, INTEGER lowers to integer and gives int, bit
            // also gives int, and any name not listed goes to the base mapping.
            switch (typeName.ToLower())
            {
                case "int":
                case "integer":
                case "bit":
                    return typeof(int);

                case "nvarchar":
                case "varchar":
                case "char":
                case "text":
                    return typeof(string);
                case "datetime":
                    return typeof(DateTime);
                case "float":                
                case "real":
                    return typeof(double);
                case "uniqueidentifier":
                    return typeof(Guid);
                case "ntext":
                    return typeof(string);
                case "image":
                case "blob":
                    return typeof(byte[]);

                default:
                    return base.getTypeFromInternal(typeName);
            }
        }

        /// <summary>
        /// The next id is the value SQLite keeps in sqlite_sequence for the table, raised by one
        /// here so that each id is handed out once; a table with no row there, as before its first
        /// AUTOINCREMENT insert, gets one starting at 1. For example seq 41 gives 42.
        /// </summary>
        protected override void setObjectID(DObject obj)
        {
            // Raising seq before reading it means each call reads a value one past the previous
            // one. For a table with no sequence row, the UPDATE changes nothing.
            ExecSql("UPDATE SQLITE_SEQUENCE SET seq = seq + 1 WHERE name={0}", false, obj.Definition.Name ?? "");
            DataTable t = this.GetRawSql("SELECT * FROM SQLITE_SEQUENCE WHERE name={0}", obj.Definition.Name ?? "");
            // With no sequence row yet, a row with seq 1 is created and the object gets key 1.
            if (t.Rows.Count > 0)
            {
                object o = t.Rows[0]["seq"];
                // The stored seq is converted to int before it is written into the primary key
                // field.
                obj[obj.primaryKeyName].Value =Convert.ToInt32(o);
            }
            else
            {
                ExecSql("INSERT INTO SQLITE_SEQUENCE (name, seq) VALUES ({0}, 1)", false, obj.Definition.Name ?? "");
                obj[obj.primaryKeyName].Value = 1;            
            }
        }
    }


}
