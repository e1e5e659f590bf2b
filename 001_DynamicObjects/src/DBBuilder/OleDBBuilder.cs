/*
 * Generates SQL Server style DDL: one CREATE TABLE per object, whose columns use the d_* alias
 * types from SqlDBBuilder.GetDataTypeSql, and separate ALTER TABLE statements for foreign keys.
 * SqlDBBuilder runs each returned script in its own transaction and skips empty ones. Only
 * non-differential generation is handled; differential mode throws.
 */
using System;
using System.Text;

namespace DynamicObjects.DBBuilder
{
    public class OleDBBuilder : SqlDBBuilder
    {
        public OleDBBuilder(DDefinition definition, IDataBinder destBinder)
            : base(definition, destBinder)
        {
        }

        protected override string getDefinitionSql(DObjectDefinition def, bool differential)
        {
            if (differential)
                throw new NotImplementedException();

            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("CREATE TABLE {0} (", def.Name);
            sb.AppendLine();

            // Every column line, including the last, ends with a comma because the primary-key
            // constraint always follows. For example, fields id (Integer, not null) and name
            // (String, nullable) give "id d_integer NOT NULL ," and "name d_string NULL ,".
            foreach (DFieldDefinition fd in def.Fields.Values)
            {
                sb.AppendFormat("     {0} {1} ", fd.Name, getType(fd));
                if (!fd.AllowNull)
                    sb.Append("NOT NULL ");
                else
                    sb.Append("NULL ");

                sb.AppendLine(",");
            }

            sb.AppendFormat("CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ( {1} ASC ) ", def.Name, def.KeyName);
            sb.AppendLine();

            sb.AppendLine(") ");
            sb.AppendLine();

            return sb.ToString();
        }

        protected override string getReferenceSql(DObjectDefinition def, bool differential)
        {
            if (differential)
                throw new NotImplementedException();

            // An empty string tells SqlDBBuilder.createReferences to skip execution for objects
            // that have no references.
            if (def.References.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();

            // Each reference becomes its own ALTER TABLE ... ADD CONSTRAINT name FOREIGN KEY (key)
            // REFERENCES table (field) statement, separated from the next by a blank line.
            foreach (DReferenceDefinition rd in def.References.Values)
            {
                sb.AppendFormat("ALTER TABLE {0} ", def.Name);
                sb.AppendLine();
                sb.AppendFormat("     ADD CONSTRAINT {0} FOREIGN KEY ( {1} ) ", rd.Name, rd.KeyFieldName);
                sb.AppendLine();
                sb.AppendFormat("     REFERENCES {0} ( {1} ) ", rd.ReferencedObjectName, rd.ReferencedFieldName);
                sb.AppendLine();
                sb.AppendLine();
            }

            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Maps to the alias types that GetDataTypeSql creates. Boolean and LongInt share
        /// d_integer, Float and Double share d_number, and an unlisted value throws.
        /// </summary>
        public static string GetType(FieldType t)
        {
            switch (t)
            {
                case FieldType.String:
                    return "d_string";
                case FieldType.LongString:
                    return "d_longstring";
                case FieldType.Text:
                    return "d_text";
                case FieldType.Integer:
                case FieldType.Boolean:
                case FieldType.LongInt:
                    return "d_integer";
                case FieldType.Float:
                case FieldType.Double:
                    return "d_number";
                case FieldType.DateTime:
                    return "d_date";
                case FieldType.BinaryData:
                    return "d_binary";
                default:
                    throw new Exception("Datový typ není definován.");
            }
        }

        /// <summary>
        /// Per-field hook that subclasses can override; by default it looks only at the field's
        /// DataType.
        /// </summary>
        protected virtual string getType(DFieldDefinition fd)
        {
            return GetType(fd.DataType);
        }

    }
}
