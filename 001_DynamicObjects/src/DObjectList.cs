using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Data;

namespace DynamicObjects {
  /// <summary>
  /// Kolekce objektù pou¾ívaná funkcí Dynamic.Select
  /// </summary>
  public class DObjectList : DObjectSelect, IList<DObject>, ICollection  {

    List<DObject> objects = new List<DObject>();

		/// <summary>
		/// Vytvoøi prázdný seznam
		/// </summary>
		public DObjectList() {
    }

		/// <summary>
		/// Upraví seznam podle kritérie Sort a Conditions
    /// Toto je tady jen proto, aby se to zpìtnì neshodilo ,ale na nov se to volat nebude.
    /// Bylo to zmìnìno na volání statických funkcí
    /// . pokud chci stejný typ na zmìny volám tyto funkce buï pøed pøedáním metodì nebo na již hotovém objektu.
		/// </summary>
		protected List<DObject> ProcessList(List<DObject> source) {
      // Hides the base ProcessList and returns null; use the parameterless ProcessList instead.
      return null;
    }

		/// <summary>
		/// Upraví seznam podle kritérie Sort a Conditions
		/// </summary>
		public void ProcessList() {
			objects = base.ProcessList(objects);
			conditions.Clear();
			currentGroup = null;
		}

		/// <summary>
    /// Pøidá na zaèátek prázdný objekt dle zadaných polí
		/// </summary>
		public void AddNullObject(DObjectDefinition def, IDataBinder binder, string[] fields, object[] values) {
			DObject o =def.CreateNullObject(binder, fields, values);
			objects.Insert(0, o);
		}
		
		public void AddNullObject(DObjectDefinition def,IDataBinder binder) {
			AddNullObject(def,binder, new string[] { }, new object[] { });
		}
		
    /// <summary>
    /// Pøevode výsledný seznam na tabulku
    /// </summary>
    public DataTable ConvertToTable(DObjectDefinition def, string fields) {
      DataTable result = new DataTable(def.Name);
      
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
            // Unknown columns take the definition's display name as their caption.
            c.Caption = def.DisplayName;
            result.Columns.Add(c);
          }
        }
      }

      DataView view = new DataView(result);
      foreach (DObject o in this.objects) {
        DataRowView row = view.AddNew();
        foreach (DataColumn c in result.Columns) {
          if (o.PropertyByName(c.ColumnName, false, false) == null) {
            row[c.ColumnName] = o.ToString(c.ColumnName);
          } else {
            row[c.ColumnName] = o[c.ColumnName].Value;
          }
        }
        // EndEdit commits the new row to the table, so no separate Rows.Add is needed.
        row.EndEdit(); // to provede i Add(row);

      }
      return result;
    }

		public void Sort(string sortProperty, ListSortDirection direction) {
			SortProperty = sortProperty;
			SortDirection = direction;
			ProcessList();
		}

    public void Sort(Comparison<DObject> comparison) {
      objects.Sort(comparison);
    }


    /// <summary>
    /// Vyhledej objekt podle primárního klíèe
    /// </summary>
    /// <param name="primaryKey">Hodnota primárního klíèe</param>
    /// <returns>Null pokud není nalezeno</returns>
		public DObject Find(object primaryKey) {
			// Keys are compared through ToString, so the int 5 matches the string "5". A null key
			// or PrimaryKey throws. Returns the first match.
			foreach (DObject o in objects) {
				if (o.PrimaryKey.ToString() == primaryKey.ToString()) {
					return o;
				}
			}
			return null;
		}

		public int IndexOfKey(object primaryKey) {
			for (int i = 0; i < objects.Count; i++) {
				DObject o = objects[i];
				if (o.PrimaryKey.ToString() == primaryKey.ToString()) {
					return i;
				}
			}
			return -1;
		}

    /// <summary>
    /// Vrátí souèet na zadané property
    /// </summary>
    /// <param name="propertyName">Jméno property ze které se poèítá souèet</param>
    public double Sum(string propertyName){
      double res = 0;
      foreach (DObject o in objects) {
        // Null and DBNull values count as 0.
        res+= o[propertyName].AsDoubleN;
      }
      return res;
    }

		#region IList<DObject> Members

		public DObject this[int index] {
			get {
				return objects[index];
			}
			set {
				objects[index] = value;
			}
		}

		#endregion

		#region ICollection<DObject> Members

		public int Count {
			get { return objects.Count; }
		}

		public bool IsReadOnly {
			get { return false; }
		}

		public int IndexOf(DObject item) {
			return objects.IndexOf(item);
		}

		public void Insert(int index, DObject item) {
			objects.Insert(index, item);
		}

		public void RemoveAt(int index) {
			objects.RemoveAt(index);
		}

		public void Add(DObject item) {
			objects.Add(item);
		}

		public void Clear() {
			objects.Clear();
		}

		public bool Contains(DObject item) {
			return objects.Contains(item);
		}

		public void CopyTo(DObject[] array, int arrayIndex) {
			objects.CopyTo(array, arrayIndex);
		}

		public bool Remove(DObject item) {
			return objects.Remove(item);
		}

		#endregion

		#region IEnumerable<DObject> Members

		public IEnumerator<DObject> GetEnumerator() {
			return objects.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator() {
			return ((IEnumerable)objects).GetEnumerator();
		}

		#endregion

		#region ICollection Members

		public object SyncRoot {
			get { return ((ICollection)objects).SyncRoot; }
		}

		public bool IsSynchronized {
			get { return ((ICollection)objects).IsSynchronized; }
		}

		public void CopyTo(Array array, int index) {
			((ICollection)objects).CopyTo(array, index);
		}

		#endregion
	}
}
