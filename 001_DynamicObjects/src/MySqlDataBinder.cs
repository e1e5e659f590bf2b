/*
 * Connects the SQL binder base to MySQL. Connections are opened from the connection string, named
 * parameters in the command text are rewritten to positional ? markers, and table definitions are
 * read from the server's schema collections. getSql fills a DataTable through a MySqlDataAdapter
 * and keeps its SELECT text, which updateData reuses so MySqlCommandBuilder can derive the write
 * commands. Both use the open transaction's connection when Transaction is set; otherwise they
 * open their own connection and close it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySql.Data.MySqlClient;
using System.Data;

namespace DynamicObjects
{
    public class MySqlDataBinder : SqlBinderBase
    {
        public MySqlDataBinder(string connectionstring)
            : base(connectionstring)
        {
        }

        /// <summary>
        /// The connection is returned already open; code that did not take it from a transaction
        /// must close or dispose it.
        /// </summary>
        protected override DbConnection createConnectionInternal()
        {
            MySqlConnection connection = new MySqlConnection(connectionstring);
            connection.Open();
            return connection;
        }
        protected override void addParams(DbCommand cmd, List<SelectParam> pars)
        {
            string cmdtext = cmd.CommandText;
            // MySQL "?" placeholders are positional, so parameters are sorted by where they appear
            // in the text. Each occurrence is added again, unnamed, so a name used twice is bound twice.
            SortedList<int, SelectParam> order = new SortedList<int, SelectParam>();
            // Longer names first ("@par10" before "@par1"), each replaced by "?" padded to its
            // length, so positions stay and a shorter name never matches inside a longer one.
            foreach (SelectParam p in pars.OrderByDescending(x => x.Name.Length))
            {
                // For example, in "a=@par1 or b=@par10 or c=@par1" the name @par10 is handled
                // first and padded to "?     ". Then @par1 is found at both of its places, so
                // three parameters follow in text order: @par1, @par10, @par1.
                int i = cmdtext.IndexOf(p.Name);
                while (i > -1)
                { //can be setted multiple times
                    order.Add(i, p);
                    i = cmdtext.IndexOf(p.Name, i + 1);
                }
                cmdtext = cmdtext.Replace(p.Name, "?".PadRight(p.Name.Length));
            }
            // Parameters are added unnamed in ascending text position, matching the ? markers from
            // left to right.
            for (int i = 0; i < order.Count; i++)
                cmd.Parameters.Add(new MySqlParameter(null, order.Values[i].Value));
            cmd.CommandText = cmdtext;
        }
        /// <summary>
        /// The id generator is the single S001_generator row; LAST_INSERT_ID(expr) keeps the new
        /// value for this connection.
        /// </summary>
        protected override string newIdSql
        {
            get { return "UPDATE S001_generator SET S001_id = LAST_INSERT_ID(S001_id + 1); SELECT LAST_INSERT_ID()"; }
        }
        protected internal override bool limitRows
        {
            get { return true; }
        }
        protected override sqlData getSql(string sql, List<SelectParam> pars)
        {
            sqlData d = null;
            MySqlConnection c = null;
            // With an open transaction its connection is reused and left open for later commands;
            // otherwise a new one is opened and then closed in finally.
            MySqlTransaction t = (MySqlTransaction)Transaction;
            try
            {
                if (t != null)
                    c = t.Connection;
                else
                    c = (MySqlConnection)createConnection();
                d = new sqlData();
                // The SELECT text is kept with the data so updateData can rebuild the adapter and
                // command builder from it.
                d.sql = sql;
                using (MySqlDataAdapter da = new MySqlDataAdapter(sql, c))
                {
                    if (pars != null)
                        addParams(da.SelectCommand, pars);
                    setAdapterTransaction(da, t);
                    d.table = new DataTable();
                    da.Fill(d.table);
                }
                d.dv = new DataView(d.table);
            }
            catch (Exception e)
            {
                // The message includes the SQL. throwLastMessage throws when ThrowException is
                // set; otherwise null is returned and the message stays available through
                // GetLastMessage.
                lastMessage = "Error in sql: '" + sql + "' :" + e.Message;
                throwLastMessage();
                return null;
            }
            finally
            {
                if (t == null && c != null)
                    c.Close();
            }
            return d;
        }
        protected override bool updateData(DBDataBinder.IobjectData d)
        {
            sqlData data = (sqlData)d;
            MySqlConnection c = null;
            MySqlTransaction t = (MySqlTransaction)Transaction;
            try
            {
                if (t != null)
                    c = t.Connection;
                else
                    c = (MySqlConnection)createConnection();
                using (MySqlDataAdapter da = new MySqlDataAdapter(data.sql, c))
                {
                    if (data.pars != null) addParams(da.SelectCommand, data.pars);
                    setAdapterTransaction(da, t);
                    // MySqlCommandBuilder derives the insert, update and delete commands from the
                    // SELECT, which needs a key column in its result. da.Update then writes only
                    // rows whose state is not Unchanged.
                    setAdapterCommands(da, new MySqlCommandBuilder(da));
                    da.Update(data.table);
                }
            }
            catch (Exception e)
            {
                // As in getSql, a failure either throws or returns false with the message kept in
                // lastMessage.
                lastMessage = e.Message;
                throwLastMessage();
                return false;
            }
            finally
            {
                if (t == null && c != null)
                    c.Close();
            }
            return true;
        }

        protected override DObjectDefinition getDefinition(string name)
        {
            DObjectDefinition def = definition[name];
            if (def == null)
            {
                // This connection serves only the schema queries and is disposed at the end, also
                // when the name is not found.
                using (MySqlConnection connection = (MySqlConnection)createConnection())
                {
                    // The BASE TABLE restriction excludes views, so a view name is reported as not
                    // found; with exceptions off the method returns null.
                    DataView dv = new DataView(connection.GetSchema("Tables", new string[] { null, null, null, "BASE TABLE" }));
                    dv.RowFilter = "TABLE_NAME='" + name + "'";
                    if (dv.Count == 0)
                    {
                        ThrowMessage("Nenalezen objekt s názvem: " + name);
                        return null;
                    }
                    def = new DObjectDefinition(this);
                    def.Name = name;
                    definition.Add(def);

                    //retrieve columns
                    dv = new DataView(connection.GetSchema("Columns", new string[] { null, null, name, null }));
                    dv.RowFilter = "TABLE_NAME='" + name + "'";
                    // Each column becomes a field, with its type mapped by getTypeFromInternal. A
                    // column whose COLUMN_KEY is PRI becomes the key, so with a composite key only
                    // the last such column is kept.
                    foreach (DataRowView drv in dv)
                    {
                        def.AddField(drv["COLUMN_NAME"].ToString(),
                            getTypeFromInternal(drv["DATA_TYPE"].ToString()), getBoolean(drv["IS_NULLABLE"]));
                        if (drv["COLUMN_KEY"].ToString() == "PRI")
                            def.KeyName = drv["COLUMN_NAME"].ToString();
                    }
                }
            }
            return def;
        }
        /// <summary>
        /// Maps MySQL DATA_TYPE names regardless of case: tinyint widens to int, decimal is read as
        /// double, and enum as string. Names not listed here go to the base class mapping.
        /// </summary>
        protected override Type getTypeFromInternal(string typeName)
        {
            switch (typeName.ToLower())
            {
                case "tinyint":
                case "int":
                    return typeof(int);
                case "bigint":
                    return typeof(long);
                case "nvarchar":
                case "ntext":
                case "varchar":
                case "longtext":
                case "text":
                    return typeof(string);
                case "datetime":
                case "time":
                case "date":
                case "timestamp":
                    return typeof(DateTime);
                case "float":
                case "decimal":
                case "double":
                    return typeof(double);
                case "enum":
                    return typeof(string);
            }
            return base.getTypeFromInternal(typeName);
        }
    }
}
