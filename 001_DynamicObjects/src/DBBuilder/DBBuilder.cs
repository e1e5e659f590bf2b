/*
 * Base for schema builders that turn a DDefinition into database objects through an IDataBinder.
 * CreateShema calls the subclass hooks in a fixed order: data types, then every table, then every
 * table's references. This order means foreign keys are added only after all the tables they may
 * point to exist.
 */
namespace DynamicObjects.DBBuilder
{
    public abstract class DBBuilder
    {
        protected DDefinition definition;
        protected IDataBinder binder;

        protected abstract void createDefinition(DObjectDefinition def, bool differential);
        protected abstract void createReferences(DObjectDefinition def, bool differential);
        protected abstract void createDataTypes(bool differential);

        public abstract string GetDataTypeSql();
        public abstract void GetSql(DObjectDefinition def, out string dataSql, out string referenceSql, bool differential);

        public DBBuilder(DDefinition definition, IDataBinder destBinder)
        {
            this.definition = definition;
            this.binder = destBinder;
        }

        public void CreateShema(bool differential)
        {
            // A failure while creating data types is swallowed, whatever its cause, so table
            // creation still runs.
            try
            {
                createDataTypes(differential);
            }
            catch { }

            foreach (DObjectDefinition def in definition.Definitions.Values)
                createDefinition(def, differential);

            foreach (DObjectDefinition def in definition.Definitions.Values)
                createReferences(def, differential);
        }
    }
}
