/*
 * Base for typed model classes over DObject. The parameterless constructor reads the definition
 * name from the class's ModelDefinitionAttribute, asks the static OnGetBinder event for a binder,
 * loads the definition from that binder and initialises the object. getValue turns a null or
 * DBNull property value into a default that suits the property's type.
 */
using System;
using System.Reflection;

namespace DynamicObjects
{
  public class DObjectModelBase: DObject
  {
    public static event DObjectTypeEvent OnGetBinder;
		
    private string test;
		public string Test {
			get { return test; }
			set { test = value; }
		}

		/// <summary>
		/// Checks run in order: missing attribute, then no event handler, then no binder returned.
		/// Each one throws before any field is set.
		/// </summary>
		public DObjectModelBase(){

      Type t = this.GetType();
      object[] att = t.GetCustomAttributes(typeof(ModelDefinitionAttribute), true);
      if (att.Length == 0) throw new Exception(string.Format("Class '{0}' dont have attribute 'ModelDefinitionAttribute' defined", t.Name));
      
      if (DObjectModelBase.OnGetBinder == null) throw new Exception("DObjectModelBase.OnGetBinder is not defined.");

      // The same args object goes to every handler, so the last handler that sets Binder decides
      // which binder is used.
      DObjectTypeEventArgs targs = new DObjectTypeEventArgs(null, null);
      DObjectModelBase.OnGetBinder(this, targs);
      if (targs.Binder == null) throw new Exception("DObjectModelBase.OnGetBinder not return binder.");
      
      IDataBinder binder = targs.Binder;
      string definitionName = ((ModelDefinitionAttribute)att[0]).DefinitionName;
			this.definition = binder.GetDefinition(definitionName);
			this.primaryKeyName = definition.KeyName;
      this.binder = binder;
			this.objectName = definition.Name;
      // initObject runs last, after the definition, key name, binder and object name are assigned.
      this.initObject(null);
		}
    
    public DObjectModelBase(DObjectDefinition def,IDataBinder b)
      : base(def,b)
    {
    }


    /// <summary>
    /// For a null or DBNull value, Nullable&lt;T&gt; properties get null and otherwise the field's
    /// data type picks the default, e.g. a Boolean field yields false and a DateTime field yields
    /// DateTime.MinValue. Data types not listed fall through and return the stored null or DBNull.
    /// </summary>
    protected object getValue(string property)
    {
      DProperty p = this[property];
      if (p.IsNullOrDBNull)
      {
        if (p.Type.IsGenericType && p.Type.GetGenericTypeDefinition() == typeof(Nullable<>)) return null;

        switch (p.Field.DataType)
        {
          case FieldType.BinaryData:
            return null;
          case FieldType.Boolean:
            return false;
          case FieldType.DateTime:
            return DateTime.MinValue;
          case FieldType.Integer:
          case FieldType.Float:
          case FieldType.Double:
          case FieldType.LongInt:
            // Numeric defaults are the zero value of the property's own type.
            return p.Type.IsValueType ? Activator.CreateInstance(p.Type) : 0;
          case FieldType.String:
          case FieldType.LongString:
          case FieldType.Text:
            return string.Empty;
          default:
            break;
        }
      }
      return p.Value;
    }

  }

  public class ModelDefinitionAttribute : Attribute
  {
    string definitionName = "";
    public string DefinitionName{ get{ return definitionName; } }
    public ModelDefinitionAttribute(string definitionName){
      this.definitionName = definitionName;
    }
  }
}
