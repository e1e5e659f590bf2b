/*
 * Shared base for SQL builders: subclasses produce only statement text through getDefinitionSql
 * and getReferenceSql, and this class runs each non-empty script through the binder inside its own
 * transaction. Each create step is committed separately, so a failing table leaves earlier tables
 * in place and rethrows to the caller. GetSql returns the same scripts without executing them.
 */
using System;
using System.Text;

namespace DynamicObjects.DBBuilder
{
    public abstract class SqlDBBuilder : DBBuilder
    {
        public SqlDBBuilder(DDefinition definition, IDataBinder destBinder)
            : base(definition, destBinder)
        {
        }

        protected abstract string getDefinitionSql(DObjectDefinition def, bool differential);
        protected abstract string getReferenceSql(DObjectDefinition def, bool differential);

        /// <summary>
        /// Runs the shared alias-type script. Differential mode throws here, and
        /// DBBuilder.CreateShema's catch absorbs that exception.
        /// </summary>
        protected override void createDataTypes(bool differential)
        {
            if (differential)
                throw new NotImplementedException();

            string sql = GetDataTypeSql();

            // A subclass whose GetDataTypeSql returns an empty string, as SqLiteDBBuilder does,
            // skips the transaction entirely.
            if (sql != "")
            {
                // BeginTransaction returns an opaque handle that must be passed back to
                // CommitTransaction or RollBackTransaction. On failure the rollback runs and the
                // original exception is rethrown with its stack intact.
                object transaction = binder.BeginTransaction();
                try
                {
                    binder.ExecSql(sql, false);
                    binder.CommitTransaction(transaction);
                }
                catch
                {
                    binder.RollBackTransaction(transaction);
                    throw;
                }
            }
        }

        protected override void createDefinition(DObjectDefinition def, bool differential)
        {
            string sql = getDefinitionSql(def, differential);

            if (sql != "")
            {
                object transaction = binder.BeginTransaction();
                try
                {
                    binder.ExecSql(sql, false);
                    binder.CommitTransaction(transaction);
                }
                catch
                {
                    binder.RollBackTransaction(transaction);
                    throw;
                }
            }
        }

        protected override void createReferences(DObjectDefinition def, bool differential)
        {
            string sql = getReferenceSql(def, differential);

            if (sql != "")
            {
                object transaction = binder.BeginTransaction();
                try
                {
                    binder.ExecSql(sql, false);
                    binder.CommitTransaction(transaction);
                }
                catch
                {
                    binder.RollBackTransaction(transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates seven nullable alias types over SQL Server base types. The names match
        /// OleDBBuilder.GetType; for example, FieldType.String becomes d_string, an nvarchar(255).
        /// </summary>
        public override string GetDataTypeSql()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("-- definice datovych typu");
            sb.AppendLine();
            sb.AppendLine("CREATE TYPE d_binary FROM image NULL");
            sb.AppendLine("CREATE TYPE d_date FROM datetime NULL");
            sb.AppendLine("CREATE TYPE d_integer FROM int NULL");
            sb.AppendLine("CREATE TYPE d_longstring FROM nvarchar(2000) NULL");
            sb.AppendLine("CREATE TYPE d_number FROM float NULL");
            sb.AppendLine("CREATE TYPE d_string FROM nvarchar(255) NULL");
            sb.AppendLine("CREATE TYPE d_text FROM ntext NULL");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Both outputs are built from the subclass generators without touching the binder, and
        /// referenceSql may be an empty string.
        /// </summary>
        public override void GetSql(DObjectDefinition def, out string dataSql, out string referenceSql, bool differential)
        {
            dataSql = getDefinitionSql(def, differential);
            referenceSql = getReferenceSql(def, differential);
        }
    }
}
