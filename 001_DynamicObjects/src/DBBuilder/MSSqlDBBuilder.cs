/*
 * SQL Server builder that inherits SqlDBBuilder's data-type script and transactional execution;
 * its table and foreign-key generators throw NotImplementedException for every definition.
 */
using System;

namespace DynamicObjects.DBBuilder
{
    public class MSSqlDBBuilder : SqlDBBuilder
    {
        public MSSqlDBBuilder(DDefinition definition, IDataBinder destBinder)
            : base(definition, destBinder)
        {
        }

        protected override string getDefinitionSql(DObjectDefinition def, bool differential)
        {
            throw new NotImplementedException();
        }

        protected override string getReferenceSql(DObjectDefinition def, bool differential)
        {
            throw new NotImplementedException();
        }
    }
}
