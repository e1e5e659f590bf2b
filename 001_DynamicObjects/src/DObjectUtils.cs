/*
 * Static helpers over a plain List<DObject>. ConvertToTable builds a DataTable with one column per
 * requested field and one row per object. AddNullObject inserts a placeholder object at the head
 * of a list and marks it so it is not saved.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DynamicObjects
{
  public class DObjectUtils
  {
    
    /// <summary>
    /// Pøevode seznam objektù typu List<DObject> na tabulku datasetu.
    /// Jako seznam pou¾ívá String.Format struktru - proto se používají curl braces
    /// </summary>
    public static DataTable ConvertToTable(List<DObject> src,DObjectDefinition def,string fields)
    {
      DataTable result = new DataTable(def.Name);
      
      // An empty string means every field of the definition, e.g. "Id;Name;". The trailing
      // separator yields an empty entry, which is skipped.
      if (fields == "") {
        foreach (DFieldDefinition f in def.Fields.Values) {
          fields += f.Name + ";";
        }
      }

      foreach (string field in fields.Split(',', ';')) {
        if (field != "") {
          DFieldDefinition df = def.FindField(field);
          if (df != null) {
            DataColumn c = new DataColumn(df.Name, df.type);
            c.Caption = df.DisplayName;
            result.Columns.Add(c);
          } else {
            DataColumn c = new DataColumn(field, typeof(string));
            c.Caption = def.DisplayName;
            result.Columns.Add(c);
          }
        }
      }

      DataView view = new DataView(result);
      foreach (DObject o in src) {
        // AddNew creates a pending row, and EndEdit commits it into the table.
        DataRowView row = view.AddNew();
        foreach (DataColumn c in result.Columns) {
          if (o.PropertyByName(c.ColumnName, false, false) == null) {
            row[c.ColumnName] = o.ToString(c.ColumnName);
          } else {
            row[c.ColumnName] = o[c.ColumnName].Value;
          }
        }
        row.EndEdit(); // to provede i Add(row);
      }
      return result;
    }

    /// <summary>
    /// Pøidá na zaèátek seznamu prázdný objekt (zadané parametry)
    /// </summary>
		public static List<DObject> AddNullObject(List<DObject> list, DObjectDefinition def, IDataBinder binder, string[] fields, object[] values) {

			// fields and values must have equal length when fields is given. With fields null,
			// values is ignored.
			if (fields != null) {
				if (values == null || !(fields.Length == values.Length)) {
					throw new Exception("Nesouhlasí počet parametrů 'fields' a 'values'");
				}
			}

			Type objectType = null;
			if (binder is DataBinderBase) objectType = ((DataBinderBase)binder).getObjectType(def);
			DObject obj = def.createObject(binder, objectType);
			obj.initObject(null);
			obj.AllowSave = false;

			// The key is set to DBNull, and then the given values are copied over by index.
			obj.PropertyByName(def.KeyName, true, false).Value = System.Convert.DBNull;
			if (fields != null) {
				for (int i = 0; i < fields.Length; i++) {
					obj[fields[i]].Value = values[i];
				}
			}
			// The list is changed in place and the same instance is returned, with the new object
			// at index 0.
			list.Insert(0, obj);
			return list;
		}
  }
}
