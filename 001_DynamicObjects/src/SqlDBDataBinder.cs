/*
 * Maps SQL Server tables onto the DObject model with the same flow as the SQLite binder. Schema
 * collections and catalog queries build cached DObjectDefinition entries, getSql fills a DataTable
 * and DataView, and updateData writes changed rows back through a SqlCommandBuilder. Both data
 * methods run on the current Transaction's connection when one is set; otherwise they open and
 * close their own. Key columns come from the clustered index and may be several, joined with ';',
 * and the generated INSERT is used unchanged.
 */
namespace DynamicObjects
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Collections.Generic;
    using System.Data.SQLite;

    [Serializable]
    public class SqlDBDataBinder : SqlBinderBase
    {
        public SqlDBDataBinder(string connectionstring)
            : base(connectionstring)
        {

        }
        /// <summary>
        /// SqlClient binds parameters by name, so each item.Name must match a parameter named in
        /// the SQL text.
        /// </summary>
        protected override void addParams(DbCommand cmd, List<SelectParam> pars)
        {
            foreach (SelectParam item in pars)
                cmd.Parameters.Add(new SqlParameter(item.Name, item.Value));
        }

        protected override DbConnection createConnectionInternal()
        {
            var conn = new SqlConnection(connectionstring);
            conn.Open();
            return conn; ;
        }

        /// <summary>
        /// return recordset of opened transaction
        /// </summary>
        protected override sqlData getSql(string sql, List<SelectParam> pars)
        {
            sqlData sqldata = null;
            SqlConnection conn = null;
            SqlTransaction tran = (SqlTransaction)Transaction;
            try
            {
                // Inside a transaction the command must use that transaction's connection.
                // Otherwise a connection is opened here and closed in finally.
                if (tran != null)
                    conn = tran.Connection;
                else
                    conn = (SqlConnection)createConnection();
 
                sqldata = new sqlData();
                sqldata.sql = sql;

                using (SqlDataAdapter adapter = new SqlDataAdapter(sql, conn))
                {
                    if (pars != null)
                        addParams(adapter.SelectCommand, pars);
                    
                    sqldata.table = new DataTable();
                    // Binds the adapter's commands to the same transaction, or to none when tran
                    // is null.
                    setAdapterTransaction(adapter, tran);
                    
                    adapter.Fill(sqldata.table);
                }
                sqldata.dv = new DataView(sqldata.table);
            }
            catch (Exception ex)
            {
                // The message keeps the SQL text. If throwLastMessage returns instead of throwing,
                // null is the result.
                lastMessage = "Error in sql: '" + sql +"' :"+ ex.Message;
                throwLastMessage();
                return null;
              }
            finally
            {
                // Only a connection opened by this call is closed; the transaction's connection
                // stays open.
                if (tran == null && conn != null)
                    conn.Close();
            }
            return sqldata;
        }

        protected override bool updateData(DBDataBinder.IobjectData d)
        {
            // The data must be the sqlData from getSql, whose sql and pars rebuild the select used
            // below.
            sqlData sqlData = (sqlData)d;
            SqlConnection conn = null;
            SqlTransaction tran = (SqlTransaction)Transaction;
            try
            {
                if (tran != null)
                    conn = tran.Connection;
                else
                    conn = (SqlConnection)createConnection();

                using (SqlDataAdapter adapter = new SqlDataAdapter(sqlData.sql, conn))
                {
                    if (sqlData.pars != null) addParams(adapter.SelectCommand, sqlData.pars);
                    setAdapterTransaction(adapter, tran);
                    // SqlCommandBuilder derives INSERT, UPDATE and DELETE from the select in
                    // sqlData.sql. UPDATE and DELETE need that select to return a primary key or
                    // unique column.
                    setAdapterCommands(adapter, new SqlCommandBuilder(adapter));
                   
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
            // Definitions are cached by name, so the catalog is queried only once per table.
            DObjectDefinition objdef = definition[name];
            if (objdef == null)
            {
                // Doubling quotes keeps the name inside the quoted literals of the RowFilter and
                // of both catalog queries below.
                string escapedName = (name ?? "").Replace("'", "''");
                using (SqlConnection conn = (SqlConnection)createConnection())
                {
                    DataView dv = new DataView(conn.GetSchema(SqlClientMetaDataCollectionNames.Tables));
                    dv.RowFilter = "TABLE_NAME='" + escapedName + "'";
                    if (dv.Count == 0)
                    {
                        this.ThrowMessage("Nenalezen objekt s názvem: " + name);
                        return null;
                    }

                    // The definition is cached before fields, keys and references are read, so a
                    // failure below leaves a partly built entry.
                    objdef = new DObjectDefinition(this);
                    objdef.Name = name;
                    definition.Add(objdef);

                    dv = new DataView(conn.GetSchema(SqlClientMetaDataCollectionNames.Columns));
                    dv.RowFilter = "TABLE_NAME='" + escapedName + "'";
                    foreach (DataRowView item in dv)
                        objdef.AddField(
                            item["COLUMN_NAME"].ToString(),
                            getTypeFromInternal(item["DATA_TYPE"].ToString()),
                            getBoolean(item["IS_NULLABLE"])
                            );

                    // Selects the columns of the index with indid 1, which is the clustered index
                    // in the old SQL Server catalog views.
                    string sql = string.Format(@"SELECT [name] AS COLUMN_NAME FROM syscolumns 
WHERE 	[id] IN (SELECT [id] FROM sysobjects WHERE [name] = '{0}')  	AND colid IN (SELECT SIK.colid FROM sysindexkeys SIK 		JOIN sysobjects SO ON SIK.[id] = SO.[id] 		WHERE SIK.indid = 1	AND SO.[name] = '{0}')", escapedName);
                    dv = getSql(sql, null).dv;
                    // Key columns are joined with ';'. For example, OrderId and LineNo give
                    // OrderId;LineNo, and a table with no clustered index keeps an empty KeyName.
                    objdef.KeyName = "";
                    foreach (DataRowView dr in dv)
                    {
                        objdef.KeyName += objdef.KeyName != "" ? ";" : "";
                        objdef.KeyName += dr["COLUMN_NAME"];
                    }

                    // Returns one row per column pair of each foreign key, so a two-column
                    // constraint calls AddReference twice under the same key name.
                    sql = @"select pc.name as key_column 
, rc.name as referenced_column 
, parent.name as key_table
, referenced.name as referenced_table
, foreign_keys.name as key_name 
from sys.foreign_key_columns as cols 
left join sys.foreign_keys 
on foreign_keys.object_id = cols.constraint_object_id 
left join sys.tables as parent 
on parent.object_id = cols.parent_object_id 
left join sys.tables as referenced 
on referenced.object_id = cols.referenced_object_id 
left join sys.columns as pc 
on pc.column_id = cols.parent_column_id and pc.object_id = cols.parent_object_id 
left join sys.columns as rc 
on rc.column_id = cols.referenced_column_id and rc.object_id = cols.referenced_object_id where parent.name='" + escapedName + "'";
                    // getSql runs on the Transaction's connection when one is set, not on the
                    // schema connection opened above.
                    dv = getSql(sql, null).dv;
                    foreach (DataRowView dr in dv)
                        objdef.AddReference(
                            dr["key_name"].ToString(),
                            dr["key_column"].ToString(),
                            dr["referenced_table"].ToString(),
                            dr["referenced_column"].ToString());
                }
            }
            return objdef;
        }

        protected override Type getTypeFromInternal(string typeName)
        {
            // Matching ignores case. For example, DECIMAL gives decimal, bigint gives long, and
            // money and numeric give double. Names not listed, such as text, go to the base
            // mapping.
            switch (typeName.ToLower())
            {
                case "decimal" : 
                    return typeof(decimal);
                case "bigint":
                    return typeof(long);
                case "int":
                case "bit":
                    return typeof(int);
                
                case "nvarchar":
                case "varchar":
                case "char":
                    return typeof(string);
                case "datetime":
                    return typeof(DateTime);
                case "float":
                case "money":
                case "numeric" :
                    return typeof(double);
                case "uniqueidentifier":
                    return typeof(Guid);
                case "ntext":
                    return typeof(string);
                case "image":
                    return typeof(byte[]);
              
                default:
                    return base.getTypeFromInternal(typeName);
            }
        }
    }
}
