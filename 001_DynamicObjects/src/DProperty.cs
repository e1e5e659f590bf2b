/*
 * Holds one named value of a DObject with its target Type, the last posted value (resetValue) and
 * an optional field definition. Value and the As* accessors convert the stored object on every
 * read; plain As* throw on null or DBNull while the N variants return a default. Changed compares
 * the value with resetValue, and post and reset copy in either direction. Localize and Delocalize
 * swap in a replacement value while keeping the first original.
 */
using System;

namespace DynamicObjects
{
  public class DProperty : IComparable, IComparable<DProperty>{

    internal DObject ownerObject;
    internal DFieldDefinition field = null;
    /// <summary>
    /// The constructor overwrites this with the initial value, so a new property is not Changed.
    /// </summary>
    internal object resetValue = System.Convert.DBNull;

    private string name;
    public System.Type Type;
    private object value;

		#region Lokalizace
		public bool Calculated
		{
			get { return calculated; }
		}

		public bool Localized
		{
			get { return localized; }
		}

		public bool Delocalized
		{
			get { return delocalized; }
		}

		internal object nonLocalizedValue = null;

		public object NonLocalizedValue
		{
			get { return nonLocalizedValue; }
		}
		private bool localized = false;
		private bool delocalized = false;
		internal bool calculated = false;


		#endregion

		/// <summary>
		/// Obsahuje informace o definici pole
		/// </summary>
		public DFieldDefinition Field
		{
			get { return field; }
		}

    /// <summary>
    /// Typed value
    /// </summary>
    public object Value {
			get {
				// Conversion to Type happens on each read; null or DBNull is returned unconverted.
				if (value != null && !Convert.IsDBNull(value)) {
					return changeType(Type);
				} else {
					return value;
				}
			}

			set {
				this.value = value;
			}
		}

    public object ValueBeforeChange {
      get{ return resetValue; }
    }

    public string Name {
      get { return name; }
    }
    
    public bool IsDBNull {
      get { return System.Convert.IsDBNull(value); }
    }

    public bool IsValueNull {
      get {return value == null; }
    }
    
    public bool IsNullOrDBNull {
      get { return IsDBNull || IsValueNull; }
    }


    public string AsString {
      get {
        checkNotNull();
        return (string)changeType(typeof(string));
      }
    }

      
    public string AsStringN {
      get {
        if (IsNullOrDBNull) return "";
        return AsString;
      }
    }

    public double AsDouble {
      get {
        checkNotNull();
        return (double)changeType(typeof(double));
      }
    }
      
    public double AsDoubleN {
      get {
        if (IsNullOrDBNull) return 0;
        return AsDouble;
      }
    }

    public int AsInt32 {
      get {
        checkNotNull();
        return (int)changeType(typeof(int));
      }
    }

    /// <summary>
    /// Returns -1 rather than 0 for null or DBNull.
    /// </summary>
    public int AsInt32Null_1 {
      get {
        if (IsNullOrDBNull) return -1;
        return AsInt32;
      }
    }
    public int AsInt32N {
      get {
        if (IsNullOrDBNull) return 0;
        return this.AsInt32;
      }
    }

    public long AsInt64 {
      get {
        checkNotNull();
        return (long)changeType(typeof(long));
      }
    }

    public long AsInt64N {
      get {
        if (IsNullOrDBNull) return 0;
        return AsInt64;
      }
    }

    public bool AsBool {
      get {
        checkNotNull();
        // An int property is true only when it equals 1. Other types try Convert first, and if
        // that throws, only the text "1" gives true.
        if (Type == typeof(int)) return this.AsInt32Null_1 == 1;
        try {
          return (bool)changeType(typeof(bool));
        } catch {
          return this.AsStringN == "1";
        }
      }
    }

    public bool AsBoolNullFalse {
      get {
        if (IsNullOrDBNull) return false;
        return this.AsBool;
      }
    }

    public DateTime AsDateTime {
      get {
        checkNotNull();
        return (DateTime)changeType(typeof(DateTime));
      }
    }

    public byte[] AsByteArray {
      get {
        if (IsNullOrDBNull) return null;
        return (byte[])changeType(typeof(byte[]));
      }
    }

    /// <summary>
    /// Indikátor zda se hodnota proìmìnì zmìnila od doby zapsání
    /// </summary>
    public bool Changed {
      get {
        // Null and DBNull differ from each other. Otherwise both sides are converted to Type
        // before Equals, e.g. value 5 and resetValue "5" on an int property count as unchanged.
        if (value == null) return !(resetValue == null);
        else if (Convert.IsDBNull(value)) return !Convert.IsDBNull(resetValue);
        else if (resetValue == null || Convert.IsDBNull(resetValue)) return true;

        return !Object.Equals(System.Convert.ChangeType(value, Type), System.Convert.ChangeType(resetValue, Type));
      }
    }

    // Textová podoba hodnoty. Pokud je definice pole k dispozici je vše naformátováno
    public string Text {
      get {
        DFieldDefinition f = null;
        // The field is found by Name in the owner's definition, and the value comes from that
        // field's GetValue on the owner, not from this property's stored value. For example, an
        // int 1234567 gives "1 234 567" and a bool gives "Ano" or "Ne".
        if (ownerObject != null && ownerObject.Definition != null) f = ownerObject.Definition.FindField(this.Name);
        if (f != null) {
          object valo = f.GetValue(ownerObject);

          if (valo != null) {
            if (valo is bool) {
              return ((bool)valo) ? "Ano" : "Ne";
            } else if (valo is int) {
              if (f.EditorType == FieldEditorType.CheckBox)
                return ((int)valo == 1) ? "Ano" : "Ne";
              else
                return ((int)valo).ToString("### ### ##0");
            } else if (valo is double) {
              if (f.EditorType == FieldEditorType.Currency)
                return ((double)valo).ToString("### ### ##0.00 Kč");
              else
                return ((double)valo).ToString("### ### ##0.00");
						} else if (valo is DateTime) {
							if (f.EditorType == FieldEditorType.Date)
								return ((DateTime)valo).ToString("dd.MM.yyyy");
							else if (f.EditorType == FieldEditorType.Time)
								return ((DateTime)valo).ToString("HH:mm:ss");
							else
								return ((DateTime)valo).ToString("dd.MM.yyyy HH:mm:ss");
            } else {
              return valo.ToString();
            }
          }
        }

        // With no owner, definition or matching field, or when the field's value is null, the
        // plain string is used, which is empty for null or DBNull.
        return AsStringN;
      }
    }

    public string URLEncode {
      get {
        return System.Web.HttpUtility.UrlEncode(Text);
      }
    }
    public string HTMLEncode
    {
      get{
        return System.Web.HttpUtility.HtmlEncode(Text);
      }
    }
    public string HTMLRemove{
      get {
        // Removes every angle-bracketed run, e.g. "<b>x</b>" gives "x".
        return System.Text.RegularExpressions.Regex.Replace(Text, @"<[^>]*>", string.Empty);
      }
    }
      
    public string SecurityEncrypt {
      get { return GlobalLib.SecurityCrypt.EncryptText(this.AsStringN);} 
    }
    
    public string SecurityDecrypt{
      get { return GlobalLib.SecurityCrypt.DecryptText(this.AsStringN); }
    }

    public DObject LinkObject {
      get {
        if (field != null&&ownerObject!=null)
          return field.GetRefObject(ownerObject);
        return null;}
    }
    public DProperty(string name,System.Type type, object value,DObject owner) {
      this.name = name; Type = type;this.value = value;resetValue = value; this.ownerObject=owner;
    }

    /// <summary>
    /// Provede zmìnu do zadaného typu
    /// </summary>
    private object changeType(System.Type t) {
			try {
				// Values that are not IConvertible go through ToString first; conversion errors
				// are rethrown naming the property.
				// A value already of the type (byte[], Guid) is returned as it is.
				if (t.IsInstanceOfType(value)) return value;
				if (value is IConvertible) {
					return System.Convert.ChangeType(value, t);
				} else {
					return System.Convert.ChangeType(value.ToString(), t);
				}
			} catch (Exception x) {
				if (value == null) throw new Exception("Hodnota proměnné '" + Name + "' je 'NULL'. ", x);
				throw new Exception("Hodnota proměnné '" + Name + "': '" + value.ToString() + "' nelze změnit na typ '" + t.ToString() + "'. ", x);
			}
    }

    /// <summary>
    /// DBNull is checked before null, so each case gets its own message.
    /// </summary>
    private void checkNotNull() {
      if (IsDBNull) throw new System.Exception("Hodnota property '" + name + "' je DBNull.");
      if (this.IsValueNull) throw new System.Exception("Hodnota property '" + name + "' je NULL.");
    }    

    public override string ToString() {
      if (IsDBNull) return Name + "=(DBNull)";
      else if (IsNullOrDBNull) return Name + "=(Null)";
      else return AsString; 
    }
    
    /// <summary>
    /// Naformátuje property s danými parametry
    /// </summary>
    public string Format(string format) {
      // {0} is the raw stored value and {1} its string form, empty for null, e.g. Format("[{1}]").
      return String.Format(format, value, AsStringN);
    }

    /// <summary>
    /// Potvrdí aktuální hodnotu
    /// </summary>
    protected internal void post() {
      // After post, Changed is false until the value changes again; reset goes back to this posted
      // value.
      resetValue = value;
    }
		
    /// <summary>
    /// Vrátí hodnotu do výchozího stavu
    /// </summary>
    protected internal void reset() {
      value = resetValue;
    }

		public int CompareTo(object obj) {
			if (obj is DProperty) return CompareTo((DProperty)obj);

			int res = 0;

			// Null and DBNull sort before any value and equal each other.
			if (IsNullOrDBNull) {
				if (obj != null && !Convert.IsDBNull(obj))
					res = -1;
			} else {
				// The argument is converted to the stored value's type. Only string, int, DateTime
				// and double are handled; others, such as long or bool, throw.
				if ((obj == null) || Convert.IsDBNull(obj)) res = 1;
				else if (Value is string) res = AsString.CompareTo(obj);
				else if (Value is int) res = AsInt32.CompareTo(Convert.ToInt32(obj));
				else if (Value is DateTime) {
					try {
						// A string argument is parsed as a date; if parsing or comparing throws,
						// both sides are compared as strings.
						if (obj is string) {
							DateTime d = DateTime.Parse((string)obj);
							res = AsDateTime.CompareTo(d);
						} else {
							res = AsDateTime.CompareTo(obj);
						}
					} catch {
						res = AsStringN.CompareTo(obj.ToString());
					}
				}
				else if (Value is double) res = AsDouble.CompareTo(Convert.ToDouble(obj));
				else throw new Exception(string.Format("Neznámý typ pro porovnání '{0}'", Type.ToString()));
			}
			return res;
		}

		public int CompareTo(DProperty other) {
			// The two Types must be identical; the comparison then runs against the other
			// property's converted Value.
			if (other.Type != this.Type) throw new Exception("Nemohu porovnat 'DProperty'  - typy se seshodují");
			return CompareTo(other.Value);
		}


		public void Localize(object val) {
			// Pokud jeste nelokalizoval, neulozim to po zavolani Delocalize 
			delocalized = false;
			// Only the first Localize saves the original, e.g. value "A", then Localize("B"), then
			// Localize("C"), then Delocalize restores "A".
			if (!localized) {
				nonLocalizedValue = value;
				localized = true;
			}
			value = val;
			// resetValue follows the new value, so localizing does not mark the property Changed.
			resetValue = val;
		}

		/// <summary>
		/// Nastaví vlastnost na nelokalizovanou
		/// </summary>
		public void Delocalize() {
			delocalized = true;
			localized = false;
			// Restores the saved original and posts it.
			value = nonLocalizedValue;
			resetValue = value;
		}
		
	}
}
