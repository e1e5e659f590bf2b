using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;

namespace DynamicObjects
{
  /// <summary>
  /// Globalni hlavicka definic
  /// </summary>
  [Serializable]
  public class DDefinition
  {
    /// <summary>
    /// kolekce
    /// </summary>
    protected Dictionary<string, DObjectDefinition> objects;
    public DDefinition()
    {
      objects = new Dictionary<string, DObjectDefinition>();
    }
    public event ObjectDefinitionDelegate OnDefinitionAdd;
    /// <summary>
    /// OnDefinitionAdd fires before the definition is stored, and a definition with the same name
    /// replaces the old one.
    /// </summary>
    public virtual void Add(DObjectDefinition def)
    {
      if (OnDefinitionAdd != null)
        OnDefinitionAdd(this, def);
      if (objects.ContainsKey(def.Name))
        objects[def.Name] = def;
      else
        objects.Add(def.Name, def);
    }

		public virtual void Clear()
		{
			objects.Clear();
		}
    public virtual DObjectDefinition this[string name]
    {
      get
      {
        if (objects.ContainsKey(name))
          return objects[name];
        else
          return null;
      }
    }
    public virtual Dictionary<string, DObjectDefinition> Definitions
    {
      get { return objects; }
    }

    /// <summary>
    /// Pokusi se najit definici dle jmena. Nejprv testuje pokud jsou stejna jmena
    /// pak zda je zdrojove obsazeno v hledaném (nevraci nejlepsi hodnotu)
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public virtual DObjectDefinition DefinitionByName(string name, bool ignorecase = true, bool partial = false)
    {
      if (ignorecase)
        name = name.ToUpper();
      foreach (DObjectDefinition d in objects.Values)
      {
        string n = d.Name;
        if (ignorecase)
          n = n.ToUpper();

        if (n == name)
          return d;
        if (partial)
          if (n.Contains(name))
            return d;
      }
      return null;
    }
  }

  /// <summary>
  /// Definice objektu - odovida definici tabulky
  /// </summary>
  [Serializable]
  public class DObjectDefinition
  {
    private string name;
    private string keyName = "";
    private int prefixLength = 0;
    private string defaultFilter="";
    private Type newObjectType = null;
    /// <summary>
    /// Pripojeni k DB
    /// </summary>
    protected internal IDataBinder binder;
    /// <summary>
    /// Definice atributu
    /// </summary>
    public Dictionary<string, DFieldDefinition> Fields;
    /// <summary>
    /// Definice vztahu
    /// </summary>
    public Dictionary<string, DReferenceDefinition> References;
    /// <summary>
    /// Definice slave objektu
    /// </summary>
    protected List<DReferenceDefinition> slaves;

    public Type NewObjectType
    {
      get { return newObjectType; }
      set { newObjectType = value; }
    }
    /// <summary>
    /// Atribut Name kontruuje interni jmeno, ktere 
    /// se pouziva v DObjectDefintion.Definition
    /// </summary>
    public string Name
    {
      get { return name; }
      set { name = value; }
    }
    /// <summary>
    /// klic jako jmeno atributu
    /// </summary>
    public string KeyName
    {
      get { return keyName; }
      set { keyName = value; }
    }

    /// <summary>
    /// Definice predpony se pouziva jen v logickem nazvu
    /// </summary>
    public int PrefixLength
    {
      get { return prefixLength; }
      set { prefixLength = value; }
    }
    
    /// <summary>
    /// Automaticky filtr pro vyber
    /// </summary>
    public string DefaultFilter
    {
      get { return defaultFilter; }
      set { defaultFilter = value; }
    }
    /// <summary>
    /// Prefix poli
    /// </summary>
    public string Prefix
    {
      get
      {

        // A name shorter than prefixLength gives an empty prefix instead of throwing.
        if (prefixLength == 0 || name.Length < prefixLength)
          return "";
        else
          return name.Substring(0, prefixLength);
        
      }
    }

    /// <summary>
    /// Dodatecne popisne kolekce
    /// </summary>
    public ParamList Parameters = new ParamList();

    /// <summary>
    /// Vytvori instanci definice
    /// </summary>
    /// <param name="b">pripojeni na DB</param>
    public DObjectDefinition(IDataBinder b)
    {
      binder = b;
      prefixLength = b.PrefixLength;
      defaultFilter = b.DefaultFilter;
      Fields = new Dictionary<string, DFieldDefinition>();
      References = new Dictionary<string, DReferenceDefinition>();
    }
    /// <summary>
    /// Vytvori kopii definice
    /// </summary>
    /// <returns></returns>
    public DObjectDefinition Clone()
    {
      DObjectDefinition copy = new DObjectDefinition(binder);
      copy.Name = this.Name;
      copy.PrefixLength = this.prefixLength;
      copy.KeyName = this.KeyName;
      copy.displayName = this.displayName;
      copy.description = this.description;
      foreach (DFieldDefinition fdef in this.Fields.Values)
      {
        DFieldDefinition nfdef = copy.AddField(fdef.Name, fdef.type, fdef.allowNull, fdef.AutoIncrement, fdef.isBrowsable, fdef.displayName, fdef.description);
        nfdef.dataType = fdef.DataType;
        nfdef.editorType = fdef.editorType;
        nfdef.isReadOnly = fdef.isReadOnly;
        nfdef.defaultValue = fdef.defaultValue;
        nfdef.group = fdef.group;
        nfdef.calculated = fdef.calculated;
        foreach (string p in fdef.Params.Keys)
          nfdef.Params[p] = fdef.Params[p];
      }
      foreach (DReferenceDefinition r in this.References.Values)
      {
        copy.AddReference(r.Name,r.KeyFieldName,r.ReferencedObjectName,r.ReferencedFieldName,
          r.ReferenceIndex,
          r.ReferenceTitle,
          r.ReferenceTextFormat);
      }
      foreach (string k in Parameters.Keys)
        copy.Parameters[k]=Parameters[k];
      return copy;
    }
    /// <summary>
    /// pridani atributu do definice
    /// </summary>
    /// <param name="f"></param>
    public void AddField(DFieldDefinition f)
    {
      // A duplicate field name is ignored, and the first definition stays in place.
      if (!Fields.ContainsKey(f.Name))
      {
        f.ObjectDefinition = this;
        Fields.Add(f.Name, f);
      }
    }

    /// <summary>
    /// Prida atribut do definice
    /// </summary>
    /// <param name="name">jmeno (bez prefixu)</param>
    /// <param name="type">datovy typ</param>
    public DFieldDefinition AddField(string name, Type type)
    {
      return AddField(name, type, true, false, true,"","" );
    }
    /// <summary>
    /// Prida atribut do definice
    /// </summary>
    /// <param name="name">jmeno (bez prefixu)</param>
    /// <param name="type">datovy typ</param>
    /// <param name="allowNull">povolen NULL</param>
    public DFieldDefinition AddField(string name, Type type, bool allowNull)
    {
      return AddField(name, type, allowNull, false, true, "", "");
    }
    /// <summary>
    /// Prida atribut do definice
    /// </summary>
    /// <param name="name">jmeno (bez prefixu)</param>
    /// <param name="type">datovy typ</param>
    /// <param name="allowNull">povolen NULL</param>
    /// <param name="autoincrement">automaticky inkrement</param>
    public DFieldDefinition AddField(string name, Type type, bool allowNull, bool autoincrement)
    {
      return AddField(name, type, allowNull, autoincrement, true, "", "");
    }
    /// <summary>
    /// Prida atribut do definice
    /// </summary>
    /// <param name="name">jmeno (bez prefixu)</param>
    /// <param name="type">datovy typ</param>
    /// <param name="allowNull">povolen NULL</param>
    /// <param name="autoincrement">automaticky inkrement</param>
    public DFieldDefinition AddField(string name, Type type, bool allowNull, bool autoincrement,bool isbrowsable,string displayName,string description)
    {
      // If the name already exists, the existing field is returned unchanged and the arguments
      // given here are ignored.
      if (!Fields.ContainsKey(name))
      {
        DFieldDefinition f = new DFieldDefinition(name);
        f.type = type;
        f.allowNull = allowNull;
        f.AutoIncrement = autoincrement;
        f.ObjectDefinition = this;
        f.isBrowsable = isbrowsable;
        f.description = description;
        f.displayName = displayName;
        Fields.Add(name, f);
        return f;
      }
      else
        return Fields[name];
    }

    /// <summary>
    /// Prida vazbu
    /// </summary>
    /// <param name="name">jmeno vazby</param>
    /// <param name="keyField">jmeno klice</param>
    /// <param name="referencedObject">jmeno objektu na ktery se odkazuje</param>
    /// <param name="referencedField">jm.pole na ktery se odkazuje - obvykle je to primarni klic</param>
    public void AddReference(string name, string keyField, string referencedObject, string referencedField)
    {
      AddReference(name, keyField, referencedObject, referencedField, 0, "", "");
    }
    /// <summary>
    /// Prida vazbu
    /// </summary>
    /// <param name="name">jmeno vazby</param>
    /// <param name="keyField">jmeno klice</param>
    /// <param name="referencedObject">jmeno objektu na ktery se odkazuje</param>
    /// <param name="referencedField">jm.pole na ktery se odkazuje - obvykle je to primarni klic</param>
    public void AddReference(string name, string keyField, string referencedObject, string referencedField,int referenceIndex, string referenceTitle, string referenceFormat)
    {
      DReferenceDefinition r = new DReferenceDefinition();
      r.Name = name;
      r.KeyFieldName = keyField;
      r.ReferencedObjectName = referencedObject;
      r.ReferencedFieldName = referencedField;
      r.ObjectDefinition = this;
      r.ReferenceIndex = referenceIndex;
      r.ReferenceTitle = referenceTitle;
      r.ReferenceTextFormat = referenceFormat;
      // Throws on a duplicate reference name; Fields[keyField] throws if the key field has not
      // been added first.
      References.Add(name, r);
      Fields[keyField].reference = r;
    }
    
    /// <summary>
    /// Definice pro zobrazenu v emacich formularich
    /// </summary>
    protected internal string displayName = "";
    protected internal string description = "";
    public string DisplayName
    {
      get { return displayName==""?Name:displayName; }
      set { displayName = value; }
    }
    public string Description
    {
      get { return description; }
      set { description = value; }
    }
    /// <summary>
    /// Najde atribut v definici
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public DFieldDefinition FindField(string name)
    {
      // Looks up the exact name first, then the name with the definition's prefix put in front,
      // e.g. "Title" becomes "AB01_Title".
      if (Fields.ContainsKey(name))
        return Fields[name];
      else if(binder.PrefixLength>0 && Fields.ContainsKey( Name.Substring(0, binder.PrefixLength)+ name))
        return Fields[Name.Substring(0, binder.PrefixLength)+ name];
      else
        return null;
    }
    /// <summary>
    /// Seznam SLAVE objektu
    /// </summary>
    public List<DReferenceDefinition> Slaves
    {
      get 
      {
        // The list is built once and kept; definitions or references added later are not seen in
        // it.
        if (slaves == null)
        {
          slaves = new List<DReferenceDefinition>();
          // projit vsechny objekty a vybrat vazby, ktere odkazuji na tento objekt
          foreach (DObjectDefinition o in binder.Definition.Definitions.Values)
          {
            foreach (DReferenceDefinition r in o.References.Values)
            {
              if (r.ReferencedObjectName == this.Name)
                if (!slaves.Contains(r))
                  slaves.Add(r);
            }
          }
          slaves.Sort(new DReferenceIndexComparer());
        }
        return slaves; 
      }
    }

    #region protected internal methods
    /// <summary>
    /// Vytvori prazdny objekt na zaklade definice
    /// </summary>
    /// <returns></returns>
    protected internal DObject createObject(IDataBinder binder,Type type)
    {

      DObject obj=null;
      if (type == null && NewObjectType!=null)
        type = NewObjectType;

      // A type must have a (string, IDataBinder) or a (definition type, IDataBinder) constructor;
      // the first is tried first, and its string is the definition name.
      if (type != null)
      {
        if (!type.IsSubclassOf(typeof(DObject)))
          throw new Exception(string.Format("Type '{0}' is not subtype of DObject.", type.ToString()));
        ConstructorInfo c = type.GetConstructor(new Type[] { typeof(string), typeof(IDataBinder) });
        if (c == null)
        {
          c = type.GetConstructor(new Type[] { GetType(), typeof(IDataBinder) });
          if (c == null)
            throw new Exception(string.Format("Type '{0}' have not suitable constructor.", type.ToString()));
          obj = (DObject)c.Invoke(new object[] { this, binder });
        }
        else
          obj = (DObject)c.Invoke(new object[] { Name, binder });
      }
      if (obj == null)
        obj = new DObject(this, binder);
      return obj;
    }
    /// <summary>
    /// Builds an unsaveable object with a DBNull key, e.g. an empty placeholder row. fields and
    /// values must both be given with equal length, or fields must be null.
    /// </summary>
    public DObject CreateNullObject(IDataBinder binder,string[] fields, object[] values)
    {
      if (fields != null)
      {
        if (values == null || fields.Length!=values.Length)
          throw new Exception("Nesouhlasí počet parametrů 'fields' a 'values'");
      }

      DObject obj = createObject(binder, null);
      obj.initObject(null);
      obj.AllowSave = false;
      obj.PropertyByName(KeyName, true,false).Value = DBNull.Value;
      
      if (fields != null)
      {
        for (int i = 0; i < fields.Length; i++)
          obj[fields[i]].Value = values[i];
      }
      return obj;
    }
    #endregion
  }
}
