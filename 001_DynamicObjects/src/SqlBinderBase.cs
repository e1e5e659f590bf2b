/*
 * Shared base for the SQL binders. It holds the connection string, runs SQL, manages one
 * transaction and turns object reads into parameterised SELECTs by key. Subclasses supply
 * createConnectionInternal, getSql and addParams, and connections here are opened through
 * createConnection so the OnCreateConnection event can swap them. The current transaction is kept
 * in a field, or, when OnGetClientConnection has a handler, by that handler, which is asked on
 * every get and set. Data methods run on the transaction's connection and leave it open while a
 * transaction is active; otherwise they open their own connection and close it. BeginTransaction
 * opens the connection that CommitTransaction or RollBackTransaction later closes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;

namespace DynamicObjects
{
    [Serializable]
    public abstract class SqlBinderBase : DBDataBinder
    {
        protected string connectionstring;
        /// <summary>
        /// Carries a loaded result together with the SQL and parameters that produced it, so the
        /// same select can be rebuilt when changes are written back.
        /// </summary>
        protected class sqlData:DBDataBinder.IobjectData
        {
            /// <summary>
            /// SQL příkaz vybraných dat
            /// </summary>
            public string sql;
            /// <summary>
            /// Parametry SQL příkazu (pro zápis změn)
            /// </summary>
            public List<SelectParam> pars;
            /// <summary>
            /// Tabulka (DataTable) vybraných dat
            /// </summary>
            public DataTable table;

            /// <summary>
            /// pohled (DataView) vybraných dat
            /// </summary>
            private DataView _dv;
            public DataView dv
            {
                get { return _dv; }
                set { _dv = value; }
            }
        }
        protected abstract DbConnection createConnectionInternal();
        protected abstract sqlData getSql(string sql, List<SelectParam> pars);
        protected abstract void addParams(DbCommand cmd, List<SelectParam> pars);
        private DbTransaction _transaction = null;
        /// <summary>
        /// Read on every data call. With a client handler attached, each read raises a
        /// GetTransaction request and each write a SetTransaction request.
        /// </summary>
        public DbTransaction Transaction
        {
            get
            {
                if (OnGetClientConnection != null)    // Klientská služba
                {
                    ClientConnectionEventArgs e = new ClientConnectionEventArgs(ClientConnectionEventType.GetTransaction);
                    OnGetClientConnection(this, e);
                    // A transaction whose Connection is null has already been committed or rolled
                    // back, so it is cleared through the setter and treated as no transaction.
                    if(e.Transaction!=null && ((DbTransaction)e.Transaction).Connection==null)
                    {
                        Transaction = null;
                        return null;
                    }
                    else
                        return (DbTransaction)e.Transaction;
                }
                else
                    return this._transaction;
            }
            set
            {
                if (OnGetClientConnection != null)    // Klientská služba
                {
                    ClientConnectionEventArgs e = new ClientConnectionEventArgs(ClientConnectionEventType.SetTransaction, null, value);
                    OnGetClientConnection(this, e);
                }
                else
                    this._transaction = value;
            }
        }
        /// <summary>
        /// Extra type mappings for getTypeFromInternal. Keys must be lower case, because lookups
        /// lower the name first.
        /// </summary>
        public Dictionary<string, Type> InternalTypes = new Dictionary<string, Type>();
        public override bool IsInTransaction
        {
            get { return Transaction != null; }
        }
        public SqlBinderBase(string connectionstring)
        {
            this.connectionstring = connectionstring;
        }
        /// <summary>
        /// Převede typ pole z Internal na typ .NET
        /// </summary>
        /// <returns></returns>
        protected virtual Type getTypeFromInternal(string typeName)
        {
            // Reached when a subclass found no match: InternalTypes is checked, and a name missing
            // there throws.
            if (this.InternalTypes != null && InternalTypes.ContainsKey(typeName.ToLower()))
                return InternalTypes[typeName.ToLower()];
            else throw new Exception("Innvalid internal type: '" + typeName + "'");
        }
        protected override object getNewId()
        {
            try
            {
                // newIdSql is expected to yield one value, which the result unwrapping in ExecSql
                // returns directly.
                object o = ExecSql(newIdSql, true);
                if (o == null)
                {
                    ThrowMessage("Chyba generování ID. Procedura nevrátila hodnotu.");
                    return null;
                }
                // A database null or a negative Int32 is taken as an error code from the
                // generator.
                if (Convert.IsDBNull(o) || ((o is Int32 && (Int32)o < 0)))
                {
                    ThrowMessage("Chyba generování ID. Kód chyby: " + o.ToString());
                    return null;
                }
                return o;
            }
            catch (Exception ex)
            {
                // Every failure path reports through ThrowMessage and returns null if control
                // comes back.
                ThrowMessage("Chyba generování ID. Chyba procedury: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// SQL that returns the next id (SQL Server: the GEN_ID procedure over S001_generator).
        /// </summary>
        protected virtual string newIdSql
        {
            get { return "exec GEN_ID"; }
        }
        /// <summary>
        /// Row limit of Top(): SQL Server's "TOP(n)" after SELECT, or "LIMIT n" at the end.
        /// </summary>
        protected internal virtual bool limitRows
        {
            get { return false; }
        }
        /// <summary>
        /// Use this rather than createConnectionInternal: a handler of OnCreateConnection receives
        /// the opened connection and may return another in e.Connection, which is then used
        /// instead.
        /// </summary>
        protected DbConnection createConnection()
        {
            DbConnection conn = createConnectionInternal();
            if (OnCreateConnection != null)
            {
                ClientConnectionEventArgs e = new ClientConnectionEventArgs(ClientConnectionEventType.ConnectionCreated, conn, null);
                OnCreateConnection(this, e);
                if (e.Connection != null)
                    return (DbConnection)e.Connection;
            }
            return conn;
        }

        protected override void setObjectID(DObject obj)
        {
            // The new id goes into the key field named by the object's definition.
            obj[obj.Definition.KeyName].Value = getNewId();
        }

        /// <summary>
        /// The select command, and any change commands that exist, are enlisted so they run inside
        /// the open transaction. Without a transaction nothing is changed.
        /// </summary>
        protected virtual void setAdapterTransaction(DbDataAdapter adapter, DbTransaction trans)
        {
            if (trans != null)
            {
                adapter.SelectCommand.Transaction = trans;
                if (adapter.UpdateCommand != null) adapter.UpdateCommand.Transaction = trans;
                if (adapter.DeleteCommand != null)
                    adapter.DeleteCommand.Transaction = trans;
                    if (adapter.InsertCommand != null) 
                        adapter.InsertCommand.Transaction = trans;
            }
        }
        /// <summary>
        /// The builder derives the three commands from the adapter's select command, so that
        /// command must already hold its final SQL and parameters.
        /// </summary>
        protected virtual void setAdapterCommands(DbDataAdapter adapter,DbCommandBuilder builder)
        {
           adapter.InsertCommand = builder.GetInsertCommand();
           adapter.UpdateCommand = builder.GetUpdateCommand();
           adapter.DeleteCommand = builder.GetDeleteCommand();
        }
        protected override DBDataBinder.IobjectData getObjectData(string name, object key)
        {
            // GetDefinition supplies the key column; an unknown object name yields null.
            DObjectDefinition def = GetDefinition(name);
            if (def == null) return null;
            List<SelectParam> pars = new List<SelectParam>();
            pars.Add(new SelectParam("@id", key));
            // The key value is passed as a parameter, while the object and key names go into the
            // text as they are.
            sqlData dat = getSql("SELECT * FROM " + name + " WHERE " + def.KeyName + "=@id", pars);
            // The parameters are kept with the data so the update path can rerun the same select.
            if (dat != null) dat.pars = pars;
            return dat;
        }
        public override DataTable GetRawSql(string sql, List<SelectParam> pars)
        {
            // Returns only the DataTable part of getSql's result.
            return this.getSql(sql, pars).table;
        }
        protected override DBDataBinder.IobjectData getObjectData(DObject obj)
        {
            // A null, empty or DBNull key cannot select a single row, so it is rejected before any
            // SQL runs.
            if (obj.PrimaryKey == null || obj.PrimaryKey.ToString() == ""||Convert.IsDBNull(obj.PrimaryKey))
            {
                ThrowMessage("Chyba: Klíč oběktu '" + obj.Name + "' nesmí být null");
                return null;
            }
            else
            {
                List<SelectParam> pars = new List<SelectParam>();
                pars.Add(new SelectParam("@id", obj.PrimaryKey));
                sqlData dat = getSql("SELECT * FROM " + obj.Name + " WHERE " + obj.primaryKeyName + "=@id", pars);
                if (dat != null) dat.pars = pars;
                return dat;
            }
        }
        protected string getKeyName(string objName)
        {
            DObjectDefinition def = GetDefinition(objName);
            if (def == null) return null;
            else return def.KeyName;

        }
        /// <summary>
        /// Uses a fresh connection outside any transaction, disposed by using. The names come from
        /// the provider's "Tables" schema collection.
        /// </summary>
        public override string[] GetObjectNames()
        {
            using (DbConnection conn = createConnection())
            {
                DataView dv = new DataView(conn.GetSchema("Tables"));
                string[] names = new string[dv.Count];
                for (int i = 0; i < dv.Count; i++)
                    names[i] = dv[i]["TABLE_NAME"].ToString();
                return names;
            }
        }
        /// <summary>
        /// Every select builder made here is a GenericSqlSelect, which reads limitRows from this
        /// binder to place the row limit.
        /// </summary>
        protected override SqlSelect getSelect(DObjectDefinition def)
        {
            return new GenericSqlSelect(this, def);
        }

        protected override SqlSelect getSelect(string sql)
        {
            return new GenericSqlSelect(this, sql);
        }
        protected internal override SqlSelect newSelect(SqlSelect parent)
        {
            return new GenericSqlSelect(parent);
        }
        /// <summary>
        /// Schema tables report nullability as "YES" or "NO". Other values go to Convert.ToBoolean,
        /// which accepts, for example, true or "True".
        /// </summary>
        protected bool getBoolean(object value)
        {
            if(value.ToString().ToUpper()=="YES")
                return true;
            else if(value.ToString().ToUpper()=="NO")
                return false;
            return Convert.ToBoolean(value);
        }
        /// <summary>
        /// Only one transaction at a time: a second call while one is open reports an error and, if
        /// control returns, hands back the open transaction.
        /// </summary>
        public override object BeginTransaction()
        {
            DbTransaction trans = this.Transaction;
            if (trans != null)
                ThrowMessage("Není dokončena předchozí transakce");
            else
            {
                // This connection stays open for the life of the transaction; commit or rollback
                // closes it.
                DbConnection conn = createConnection();
                trans = conn.BeginTransaction();
                this.Transaction = trans;
            }

            return trans;
        }
        public override void CommitTransaction(object t)
        {
            DbTransaction trans = this.Transaction;
            // The stored transaction takes precedence, and t is used only when none is stored.
            if (trans == null && t is DbTransaction)
                trans = (DbTransaction)t;
            if (trans == null)
                ThrowMessage("Není aktivní žádná transakce");
            else
            {
                DbConnection conn = trans.Connection;
                try
                {
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    ThrowMessage("Chyba transakce: ", ex);
                }
                finally
                {
                    // Cleared and closed even when Commit throws, so a failed commit does not
                    // leave the finished transaction stored.
                    this.Transaction = null;
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch { }
                }
            }
        }
        public override void RollBackTransaction(object t)
        {
            DbTransaction trans = this.Transaction;
            if (trans == null && t is DbTransaction)
                trans = (DbTransaction)t;

            if (trans == null)
                ThrowMessage("Není aktivní žádná transakce");
            else
            {
                DbConnection conn = trans.Connection;
                try
                {
                    trans.Rollback();
                }
                catch (Exception ex)
                {
                    ThrowMessage("Chyba transakce: ", ex);
                }
                finally
                {
                    // As in CommitTransaction, the transaction is cleared and its connection
                    // closed whether or not the rollback succeeded.
                    this.Transaction = null;
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Runs any SQL on the transaction's connection or on one of its own. Without hasResult it
        /// returns the affected row count from ExecuteNonQuery.
        /// </summary>
        public override object ExecSql(string sql, bool hasResult, List<SelectParam> pars)
        {
            DbConnection conn = null;
            DbTransaction trans = this.Transaction;
            try
            {
                if (trans != null)
                    conn = trans.Connection;
                else
                    conn = createConnection();
                DbCommand cmd = conn.CreateCommand();
                if (trans != null)
                    cmd.Transaction = trans;
                cmd.CommandText = sql;
                if(pars!=null)
                    addParams(cmd, pars);
                // commandTimeOut comes from the base binder and applies to this command only.
                cmd.CommandTimeout = this.commandTimeOut;
                if (hasResult)
                {
                    List<List<Dictionary<string, Object>>> retVal=new List<List<Dictionary<string,object>>>();
                    DbDataReader r=cmd.ExecuteReader();
                    try
                    {
                        // name keeps the last column name read, which is the only column when a
                        // single value is returned below.
                        string name="";
                        while(true)
                        {
                            List<Dictionary<string, Object>> subList = new List<Dictionary<string, Object>>();
                            retVal.Add(subList);
                            while(r.Read())
                            {
                                Dictionary<string, Object> dic = new Dictionary<string, Object>();
                                for(int i=0;i<r.FieldCount;i++)
                                {
                                    name=r.GetName(i);
                                    // Dictionary.Add throws on a repeated key, so a result set
                                    // with two columns of the same name fails here.
                                    dic.Add(name, r.GetValue(i));
                                }
                                subList.Add(dic);
                            }
                            if(!r.NextResult())
                                break;
                        }
                        // Results are unwrapped as far as they go: SELECT COUNT(*) gives one set,
                        // one row and one column, so the count itself is returned. One row of a, b
                        // returns that row's dictionary, one set returns its row list, and several
                        // sets return the whole list.
                        if(retVal.Count==1)
                            if(retVal[0].Count==1)
                                if(retVal[0][0].Count==1)
                                    return retVal[0][0][name];
                                else
                                    return retVal[0][0];
                            else
                                return retVal[0];
                        else
                            return retVal;
                    }
                    finally
                    {
                        r.Close();
                    }
                }
                else
                {
                    return cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                // Only a connection opened by this call is closed; a transaction's connection
                // stays open.
                if (trans == null && conn!= null)
                    conn.Close();
            }
        }
        /// <summary>
        /// Raised with GetTransaction and SetTransaction requests; a handler keeps the transaction
        /// and returns it in e.Transaction.
        /// </summary>
        public event ClientConnectionEventHandler OnGetClientConnection;
        /// <summary>
        /// Raised with each newly opened connection; a handler may replace it through e.Connection.
        /// </summary>
        public event ClientConnectionEventHandler OnCreateConnection;
    }
}
