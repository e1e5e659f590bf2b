/*
 * Generates SQLite DDL in which each table carries its foreign keys inline, so getReferenceSql and
 * GetDataTypeSql both return empty strings and SqlDBBuilder executes nothing for those steps.
 * Field types map to SQLite storage names rather than alias types. The key column is declared as
 * an autoincrement primary key at the end of each table.
 */
using System;
using System.Text;

namespace DynamicObjects.DBBuilder
{
    public class SqLiteDBBuilder : SqlDBBuilder
    {
        public SqLiteDBBuilder(DDefinition definition, IDataBinder destBinder)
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

            foreach (DFieldDefinition fd in def.Fields.Values)
            {
                sb.AppendFormat("     {0} {1} ", fd.Name, getType(fd));
                if (!fd.AllowNull)
                    sb.Append("NOT NULL ");
                else
                    sb.Append("NULL ");

                sb.AppendLine(",");
            }

            // The format uses only argument {1}, so the clause names the key field and the
            // constraint itself stays unnamed.
            foreach (DReferenceDefinition rd in def.References.Values)
            {
                sb.AppendFormat("     FOREIGN KEY ( {1} ) ", rd.Name, rd.KeyFieldName);
                sb.AppendFormat(" REFERENCES {0} ( {1} ) ", rd.ReferencedObjectName, rd.ReferencedFieldName);
                sb.AppendLine(",");
            }

           

            // Uses {1}, the key name: KeyName id gives "PRIMARY KEY ( id ASC AUTOINCREMENT)".
            // Every field and reference line before it ends with a comma, so this clause closes
            // the column list.
            sb.AppendFormat("PRIMARY KEY ( {1} ASC AUTOINCREMENT) ", def.Name, def.KeyName);
            sb.AppendLine();

            sb.AppendLine("); ");
            sb.AppendLine();

            return sb.ToString();
        }

        protected override string getReferenceSql(DObjectDefinition def, bool differential)
        {
            return "";
        }

        /// <summary>
        /// String, LongString, Text and DateTime all map to text, so DateTime values are stored as
        /// text; Boolean and LongInt share integer.
        /// </summary>
        public static string GetType(FieldType t)
        {
            switch (t)
            {
                case FieldType.String:
                    return "text";
                case FieldType.LongString:
                    return "text";
                case FieldType.Text:
                    return "text";
                case FieldType.Integer:
                case FieldType.Boolean:
                case FieldType.LongInt:
                    return "integer";
                case FieldType.Float:
                case FieldType.Double:
                    return "real";
                case FieldType.DateTime:
                    return "text";
                case FieldType.BinaryData:
                    return "blob";
                default:
                    throw new Exception("Datový typ není definován.");
            }
        }

        protected virtual string getType(DFieldDefinition fd)
        {
            return GetType(fd.DataType);

        }
        public override string GetDataTypeSql()
        {
 	     return "";
        }
    }
}
