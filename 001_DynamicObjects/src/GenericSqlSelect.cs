/*
 * Builds the SELECT text for a GenericSqlSelect from the state its SqlSelect base holds: fields,
 * calculated fields, joins, filter, grouping, sort, top and paging. The three constructors only
 * pass their arguments to the base, and buildSql does all the work. When paging is set, the joined
 * and filtered rows are first numbered in a WITH block and the outer query reads that block.
 * Otherwise the joins and WHERE follow the table directly. The binder's limitRows decides whether
 * the row cap is written as TOP(n) after SELECT or as a trailing LIMIT n.
 */
using System;
using System.Text;

namespace DynamicObjects
{
    public class GenericSqlSelect:SqlSelect
    {
        public GenericSqlSelect(DataBinderBase b, DObjectDefinition def)
            : base(b, def)
        {
         }
        public GenericSqlSelect(DataBinderBase b,string sql)
            : base(b, sql)
        {
        }
        protected internal GenericSqlSelect(SqlSelect parent)
            : base(parent)
        {
 
        }
        protected override string buildSql()
        {
            // grouping is a local copy, so the columns added to it below reach this statement's
            // GROUP BY without changing groupByString, and a second call starts again from the
            // same value.
            string grouping = this.groupByString;
            StringBuilder sb = new StringBuilder();
            // A forced SQL text replaces the whole SELECT ... FROM part. The paging filter or
            // WHERE, and the GROUP BY, ORDER BY and LIMIT below, are still appended to it.
            if(!string.IsNullOrEmpty(forceSql))
            {
                sb.Append(forceSql);
            }
            else
            {
                if (this.pageSize > 0)  // strankovane vysledky
                {
                    sb.AppendFormat("WITH {0}_paging AS ( ", this.definition.Name);
                    // ROW_NUMBER needs an order, so without a sort the prefix plus "id" is used.
                    // That value stays in sortString, so the final ORDER BY uses it too.
                    if (string.IsNullOrEmpty(this.sortString))
                        this.sortString = definition.Prefix + "id";
                    sb.AppendFormat("SELECT ROW_NUMBER() OVER(ORDER BY "+
                        "{0}) AS RowNum,{1}.* FROM {1} ",
                       this.sortString,
                        this.definition.Name);
                    foreach (joinObject j in this.joins)
                    {
                        if (j.LeftJoin)
                            sb.Append(" LEFT ");
                        sb.Append(" JOIN ");
                        sb.Append(j.ObjectName);
                        sb.Append(" ON ");
                        sb.Append(j.JoinFilter);
                        sb.Append("  ");
                    }
                    if (!string.IsNullOrEmpty(this.whereString))
                        sb.AppendFormat(" WHERE {0} ", this.whereString);
                    sb.Append(" ) ");
                }

                sb.Append("SELECT ");
                if (this.top > 0 && !((SqlBinderBase)binder).limitRows)
                {
                    sb.Append(" TOP(");
                    sb.Append(this.top);
                    sb.Append(") ");
                }
                bool firstField = true;
                // With calculated fields, "*" is expanded to each stored column so the calculated
                // columns can follow them. Under auto grouping, every plain column can then also
                // be listed in GROUP BY.
                if (this.calcFields.Count > 0 && fields.Length == 1 && fields[0] == "*") //* nebudeme pouzivat pokud jsou init calculated fiule ,ale musime doplnit vsechny normalni pole
                {
                    foreach (DFieldDefinition d in this.definition.Fields.Values)
                    {
                        if (d.calculated)
                            continue;
                        // Under auto grouping, text and binary columns are left out of the result
                        // rather than grouped, and the select is marked read-only.
                        if (autoGroupBy && (d.DataType == FieldType.Text || d.DataType == FieldType.BinaryData))
                        {
                            this.readOnly = true;
                            continue;
                        }
                        if (firstField)
                            firstField = false;
                        else
                            sb.Append(" , ");
                        sb.Append(d.Name);
                        if (this.AutoGroupBy)
                            grouping += string.IsNullOrEmpty(grouping) ? d.Name : " , " + d.Name;
                    }
                }
                else
                {
                    foreach (string s in this.fields)
                    {
                        if (firstField)
                            firstField = false;
                        else
                            sb.Append(" , ");
                        sb.Append(s);
                    }
                }
                foreach (SelectCalcField cf in this.calcFields)
                {
                    if (firstField)
                        firstField = false;
                    else
                        sb.Append(" , ");
                    sb.Append(cf.Definition);
                    sb.Append(" as ");
                    string name = "";
                    // Calculated column aliases carry the object prefix: with prefix "U1_", a
                    // field "total" becomes "U1_total", while "U1_total" stays as it is.
                    if (!cf.Name.StartsWith(this.definition.Prefix))
                        name = this.definition.Prefix;
                    name += cf.Name;
                    sb.Append(name);
                    if (cf.GroupBy)
                        grouping += string.IsNullOrEmpty(grouping) ? name : " , " + name;
                }
                sb.Append(" FROM ");
                // With paging, the outer query reads the numbered rows from the WITH block, where
                // the joins and WHERE were already applied, so both are skipped below.
                if (pageSize > 0)
                {
                    sb.Append(definition.Name + "_paging");
                }
                else
                    sb.Append(definition.Name);

                // distinct turns the rest of the statement into a key IN (subquery) filter. The
                // joins and WHERE land inside that subquery, and its bracket is closed before
                // GROUP BY.
                if (distinct)
                {
                    sb.Append(string.Format(" WHERE {0} IN ( SELECT {0} FROM {1} "
                        , this.definition.KeyName
                        , this.definition.Name)
                        );
                }
                if (!(pageSize > 0))
                {
                    foreach (joinObject j in this.joins)
                    {
                        if (j.LeftJoin)
                            sb.Append(" LEFT ");
                        sb.Append(" JOIN ");
                        sb.Append(j.ObjectName);
                        sb.Append(" ON ");
                        sb.Append(j.JoinFilter);
                        sb.Append("  ");
                    }
                }
            }
            if (pageSize > 0)
            {
                // Pages count from zero: pageCurrent 2 with pageSize 10 gives RowNum BETWEEN 21
                // and 30.
                sb.AppendFormat(" WHERE ( RowNum BETWEEN {0} and {1} ) "
                    , this.pageCurrent * this.pageSize + 1
                    , ((this.pageCurrent + 1) * this.pageSize));
            }
            else 
            {
                
                if (whereString != "")
                {
                    sb.Append(" WHERE ");
                    sb.Append(whereString);
                }
            }
            if(distinct)
            {
                sb.Append(" ) ");
            }
            if (grouping != "")
            {
                sb.Append(" GROUP BY ");
                sb.Append(grouping);
            }
            if (sortString != "")
            {
                sb.Append(" ORDER BY ");
                sb.Append(sortString);
            }
            // Binders with limitRows cap the rows here at the end instead of with TOP after
            // SELECT.
            if (this.top > 0 && ((SqlBinderBase)binder).limitRows)
                sb.Append(" LIMIT " + this.top);
            return sb.ToString();
        }
    }
}
