/*
 * Wraps one concrete data binder, chosen by StormBinderType, behind IDataBinder and forwards most
 * calls and events to it, adding an object and query cache exposed through OnGetCache and
 * OnSetCache. The constructor builds the inner binder and loads object definitions from metadata
 * tables via AddDefinitions, which records each source so ReloadDefinitions can replay them in
 * order. Objects the inner binder creates or initializes are pointed back at this wrapper, so
 * their later calls pass through it. Selects handed out get before and after hooks that consult
 * the cache using a key built from SQL text and parameter values.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace DynamicObjects
{
  public class StormDBDataBinder : IDataBinder,IDeserializeBinder
  {
    /// <summary>
    /// The concrete binder every forwarding member delegates to; it also owns the Definition
    /// collection that AddDefinitions fills.
    /// </summary>
    internal IDataBinder dataBinder;
    private StormBinderType type;
    
    public StormDBDataBinder(StormBinderType t,object parm,int version)
      : this(t,parm,null,version,5,true) 
    {}
    
    public StormDBDataBinder(StormBinderType t,object parm,int version,int prefixLength)
      : this(t,parm,null,version,prefixLength,true) 
    {}
    
    /// <summary>
    /// One recorded AddDefinitions call, kept so ReloadDefinitions can repeat it with the same
    /// source binder, version and replace flag.
    /// </summary>
    protected class definitionInfo
    {
      public IDataBinder Binder;
      public int Version;
      public bool Replace;
    }
    protected  List<definitionInfo> definitions = new List<definitionInfo>();
    
    /// <summary>
    /// Definition sources are loaded in a fixed order: the embedded version 3 structures, then
    /// systembinder, then the inner binder itself. Only the first passes replace, so for a repeated
    /// object name the earlier source wins over later ones.
    /// </summary>
    public StormDBDataBinder(StormBinderType t,object parm,IDataBinder systembinder,int version,int prefixLength,bool addInternalDefinition) 
    {
      type = t;
      // The parm argument is read as a connection string, file path or resource name, except for
      // DataSet, where it must be a System.Data.DataSet.
      switch (type)
      {
        case StormBinderType.Sql: dataBinder = new SqlDBDataBinder(parm.ToString()); break;
        case StormBinderType.Oledb: dataBinder = new OleDBDataBinder(parm.ToString()); break;
        case StormBinderType.XML: dataBinder = new XMLDataBinder(parm.ToString(),true); break;
        case StormBinderType.DataSet: dataBinder = new DatasetBinder((System.Data.DataSet)parm); break;
        case StormBinderType.Resource: dataBinder = new XMLDataBinder(parm.ToString()); break;
        case StormBinderType.SqLite: dataBinder = new SqLiteDataBinder(parm.ToString()); break;
        // Linq is the CMS's data database (PostgreSQL here); StormXml a manifest resource name.
        case StormBinderType.Linq: dataBinder = new PGSqlDataBinder(parm.ToString()); break;
        case StormBinderType.StormXml: dataBinder = new XMLDataBinder(parm.ToString()); break;
      }
      // defaults
      dataBinder.PrefixLength = prefixLength;
      // The prefix length set here is what this.PrefixLength returns, which AddFiledDefiniton uses
      // to cut field prefixes from object names.
      dataBinder.DefaultFilter=" (#PREFIX#activity=1) ";

      // internal structures
      if (version == 3)
      {
        // Internal structures come from an embedded resource read by a separate XMLDataBinder,
        // configured with its own prefix length of 5 and the same filter.
        var d = new XMLDataBinder("DynamicObjects.EvnoTia.xml");
        d.PrefixLength = 5;
        d.DefaultFilter = " (#PREFIX#activity=1) ";
        AddDefinitions(d,3,true);
      }
      // system definitions 
      if (systembinder != null)
        AddDefinitions(systembinder,version,false);
      // internal definitions
      if (addInternalDefinition)
        AddDefinitions(dataBinder,version,false);
      // actions
      dataBinder.OnObjectInitialization += new DObjectEvent(dataBinder_OnObjectInitialization);
    }
    private void dataBinder_OnObjectInitialization(object sender, DObjectEventArgs e)
    {
      // Replacing the object's binder routes its later loads and saves through the wrapper and its
      // cache rather than straight to the inner binder.
      e.Obj.binder = this;
    }
    public int CommandTimeOut
    {
      get { return dataBinder.CommandTimeOut; }
      set { dataBinder.CommandTimeOut = value; }
    }
    public StormBinderType Type
    {
      get { return type; }
    }
    public IDataBinder BaseDataBinder
    {
      get { return dataBinder; }
    }
    public DDefinition Definition
    {
      get { return dataBinder.Definition; }
    }
    /// <summary>
    /// Both hooks are attached only when the inner binder returns a select; a null result is passed
    /// back unchanged.
    /// </summary>
    public ISelect GetSelect(string name,bool setDefaultFilter)
    {
      var s = dataBinder.GetSelect(name,setDefaultFilter);
      if (s!=null)
      {
        s.OnBeforeSelect += new OnSelectDelegate(sel_OnBeforeSelect);
        s.OnAfterSelect += new OnSelectDelegate(sel_OnAfterSelect);
      }
      return s;
    }
    public ISelect GetSelect(string sql)
    {
      var s = dataBinder.GetSelect(sql);
      if (s != null)
      {
        s.OnBeforeSelect += new OnSelectDelegate(sel_OnBeforeSelect);
        s.OnAfterSelect += new OnSelectDelegate(sel_OnAfterSelect);
      }
      return s;
    }
    public object GetNewId()
    {
      return dataBinder.GetNewId();      
    }
    public bool IsInTransaction
    {
      get { return dataBinder.IsInTransaction; }
    }
    public string DateTimeFormatString
    {
      get { return dataBinder.DateTimeFormatString; }
    }

    #region interface IDataBinder
    public event DObjectEvent OnObjectBeforeSave
    {
      add { dataBinder.OnObjectBeforeSave+=value; }
      remove { dataBinder.OnObjectBeforeSave-=value;}
    }
    public event DObjectEvent OnObjectAfterSave
    {
      add { dataBinder.OnObjectAfterSave += value; }
      remove { dataBinder.OnObjectAfterSave -= value; }
    }
    public event DObjectEvent OnObjectNew
    {
      add { dataBinder.OnObjectNew += value; }
      remove { dataBinder.OnObjectNew -= value; }
    }
    public event DObjectEvent OnObjectBeforeDelete
    {
      add { dataBinder.OnObjectBeforeDelete += value; }
      remove { dataBinder.OnObjectBeforeDelete -= value; }
    }
    public event DObjectEvent OnObjectAfterDelete
    {
      add { dataBinder.OnObjectAfterDelete += value; }
      remove { dataBinder.OnObjectAfterDelete -= value; }
    }
    public event DObjectDefinitionEvent OnGetDefinition
    {
      add { dataBinder.OnGetDefinition += value; }
      remove { dataBinder.OnGetDefinition -= value; }
    }

    /// <summary>
    /// Only inner binders derived from SqlBinderBase expose connection events; for others, adding
    /// or removing a handler does nothing.
    /// </summary>
    public event ClientConnectionEventHandler OnGetClientConnection
    {
      add
      {
        if (dataBinder is SqlBinderBase)
          ((SqlBinderBase)dataBinder).OnGetClientConnection += value;
      }
      remove
      {
        if (dataBinder is SqlBinderBase)
          ((SqlBinderBase)dataBinder).OnGetClientConnection -= value;
      }
    }
    public event ClientConnectionEventHandler OnCreateConnection
    {
      add
      {
        if (dataBinder is SqlBinderBase)
          ((SqlBinderBase)dataBinder).OnCreateConnection += value;
      }
      remove
      {
        if (dataBinder is SqlBinderBase)
          ((SqlBinderBase)dataBinder).OnCreateConnection -= value;
      }
    }

    public event RightsEvent OnGetRights
    {
      add { dataBinder.OnGetRights += value; }
      remove { dataBinder.OnGetRights -= value; }
    }
    public event DObjectEvent OnObjectInitialization
    {
      add { dataBinder.OnObjectInitialization += value; }
      remove { dataBinder.OnObjectInitialization -= value; }
    }
    public event DObjectTypeEvent OnGetObjectType
    {
      add { dataBinder.OnGetObjectType += value; }
      remove { dataBinder.OnGetObjectType -= value; }
    }
    /// <summary>
    /// Unlike the other events these are held by the wrapper itself and not forwarded, since the
    /// cache logic lives here.
    /// </summary>
    public event CacheEventDelegate OnGetCache;
    public event CacheEventDelegate OnSetCache;

    public object ExecSql(string sql, bool hasResult, List<SelectParam> pars)
    {
      return dataBinder.ExecSql(sql, hasResult, pars);
    }
    public object ExecSql(string sql, bool hasResult, params object[] parameters)
    {
      return dataBinder.ExecSql(sql, hasResult, parameters);
    }
    public ISelect this[string name]
    {
      get 
      {
        ISelect s = GetSelect(name,true);
        s.OnBeforeSelect += new OnSelectDelegate(sel_OnBeforeSelect);
        s.OnAfterSelect += new OnSelectDelegate(sel_OnAfterSelect);
        return s;       
      }
    }
    #endregion
    #region Cache invoke methode
    string createCacheKey(ISelect sel)
    {
      string key = "";
      if (sel is SqlSelect)
      {
        key = ((SqlSelect)sel).Sql;
        // Longer names first, so "@par1" does not rewrite the start of "@par10".
        foreach (SelectParam p in sel.DBParameters.OrderByDescending(x => x.Name.Length))
        {
           key=key.Replace(p.Name, p.Value.ToString());
        }
      }
      else
        throw new NotImplementedException();
      return key;
    }
    void sel_OnAfterSelect(object sender, BeforeSelectEventArgs e)
    {
      // Runs only when someone listens and the select allows caching; the fetched result goes out
      // under the same key the before-hook used.
      if (OnSetCache != null && e.Select.AllowCache)
      {
        string key = createCacheKey(e.Select);
        CacheEventArgs arg=new CacheEventArgs(key,e.Select);
        arg.Result = e.Result;
        OnSetCache.Invoke(this, arg);
      }
    }
    void sel_OnBeforeSelect(object sender, BeforeSelectEventArgs e)
    {
      if (OnGetCache != null && e.Select.AllowCache)
      {
        // A handler signals a hit by setting Result, which must be a DObjectList to fit the
        // select's result; a null Result leaves the select's own result untouched.
        string key = createCacheKey(e.Select);
        CacheEventArgs arg=new CacheEventArgs(key,e.Select);
        OnGetCache.Invoke(this, arg);
        if (arg.Result != null)
          e.Result = (DObjectList)arg.Result;
      }
    }
    #endregion

    public bool ThrowException
    {
      get { return dataBinder.ThrowException; }
      set { dataBinder.ThrowException = value; }
    }
    public int PrefixLength
    {
      get { return dataBinder.PrefixLength; }
      set { dataBinder.PrefixLength = value; }
    }
    public string DefaultFilter
    {
      get { return dataBinder.DefaultFilter; }
      set { dataBinder.DefaultFilter = value; }
    }

    #region interface IDataBinder

    /// <summary>
    /// Both overloads re-point a new object at this wrapper, matching what the initialization
    /// handler does for loaded objects.
    /// </summary>
    public DObject NewObject(DObjectDefinition def)
    {
      DObject obj = dataBinder.NewObject(def);
      if (obj != null) obj.binder = this;
      return obj;
    }
    public DObject NewObject(string name)
    {
      DObject obj = dataBinder.NewObject(name);
      if (obj!=null) obj.binder = this;
      return obj;
    }
    /// <summary>
    /// Object caching is active only while OnGetCache has a handler; with only OnSetCache
    /// subscribed, objects are never stored. On a miss the same args, now holding the loaded
    /// object, go to OnSetCache, but only when the load returned non-null.
    /// </summary>
    public DObject GetObject(string name, object objectkey)
    {
      if (OnGetCache != null)
      {
        CacheEventArgs arg = new CacheEventArgs(name, objectkey.ToString());
        OnGetCache.Invoke(this, arg);
        if (arg.Result != null)
          return (DObject)arg.Result;
        else
        {
          arg.Result = dataBinder.GetObject(name, objectkey);
          if (arg.Result != null && OnSetCache != null)
          {
            OnSetCache.Invoke(this, arg);
          }
          return (DObject)arg.Result;
        }
      }
      else
        return dataBinder.GetObject(name,objectkey);
    }
    public bool Save(DObject obj, bool doevents)
    {
      return dataBinder.Save(obj,doevents);
    }
    public bool Delete(DObject obj)
    {
      return dataBinder.Delete(obj);
    }
    public bool Delete(DObject obj, bool doevents, bool forever)
    {
      return dataBinder.Delete(obj,doevents,forever);
    }
    public string[] GetObjectNames()
    {
      return dataBinder.GetObjectNames();
    }
    public string GetLastMessage()
    {
      return dataBinder.GetLastMessage();
    }
    public void ThrowMessage(string msg)
    {
      dataBinder.ThrowMessage(msg);
    }
    public DataTable GetRawSql(string sql)
    {
      return dataBinder.GetRawSql(sql);
    }
    public DataTable GetRawSql(string sql, params object[] pars)
    {
      return dataBinder.GetRawSql(sql,pars);
    }
    public DataTable GetRawSql(string sql, List<SelectParam> pars)
    {
      return dataBinder.GetRawSql(sql,pars);
    }
    public object BeginTransaction()
    {
      return dataBinder.BeginTransaction();
    }
    public void CommitTransaction(object trans)
    {
      dataBinder.CommitTransaction(trans);
    }
    public void RollBackTransaction(object trans)
    {
      dataBinder.RollBackTransaction(trans);
    }
    #endregion

    #region Definicni funkce
    // pridani definic
    public void AddDefinitions(string resourcename,int version,bool replace)
    {
      IDataBinder b = new XMLDataBinder(resourcename);
      b.PrefixLength = 5;
      b.DefaultFilter = " (#PREFIX#activity=1) ";
      AddDefinitions(b, version, replace);
    }

    /// <summary>
    /// Reads active object rows from the source binder's metadata tables and builds one
    /// DObjectDefinition per row, then its fields, then for version 2 its references. Version must
    /// be 2 or 3, since no other value selects a source table.
    /// </summary>
    public void AddDefinitions(IDataBinder systemBinder,int version,bool replace)
    {
      definitionInfo di = new definitionInfo();
      di.Binder = systemBinder;
      di.Version = version;
      di.Replace = replace;
      definitions.Add(di);

      ISelect selObjects = null;
      if (version == 2) selObjects = systemBinder["DG01_DataObject"].Where("DG01_activity=1");
      if (version == 3) selObjects = systemBinder["SD01_Object"].Where("SD01_activity=1");

      foreach (DObject o in selObjects.Objects)
      {
        string prefix = o["Prefix"].AsStringN;
        DObjectDefinition dodef = new DObjectDefinition(this);
        // The definition name joins the row's prefix and name, e.g. prefix "SD05" and name "Order"
        // give "SD05_Order".
        dodef.Name = prefix + "_" + o["Name"].AsStringN;
        // Without replace, a name already loaded from an earlier source is left as it is and its
        // fields are not read again.
        if (Definition.Definitions.ContainsKey(dodef.Name) && !replace)
        {
          //definice objektu se jiz nacetla
        }
        else
        {
          // The definition is registered before it is filled, so OnDefinitionAdd handlers see it
          // without fields yet.
          Definition.Add(dodef);
          if (version == 2)
          {
            dodef.DisplayName = o["Caption"].AsStringN;
            dodef.Description = o["Description"].AsStringN;
          }
          if (version == 3)
          {
            dodef.DisplayName = o["Title"].AsStringN;
            dodef.Description = "";
          }

          DFieldDefinition f = null;
          // z tabulky paramety dodat
          f = dodef.AddField(o["Prefix"].AsStringN + "_id", typeof(int), false, false, false, "Identifikátor", "Jednoznačný identifikátor záznamu");
          f.group = "Záznam";
          f = dodef.AddField(o["Prefix"].AsStringN + "_activity", typeof(int), false, false, false, "Aktivita", "Aktivita záznamu");
          f.group = "Záznam";
          f.defaultValue = 1;


          dodef.KeyName = o["Prefix"].AsStringN + "_id";
          if (version == 2)
            selObjects = systemBinder["DG03_Field"].Where("DG03_L_id=" + o.PrimaryKey).Order("DG03_Position");
          if (version == 3)
            selObjects = systemBinder["SD02_Property"].Where("SD02_SD01_id=" + o.PrimaryKey).Order("SD02_Index");

          foreach (DObject f1 in selObjects.Objects)
          {
            try
            {
              AddFiledDefiniton(dodef, f1, systemBinder, version);
            }
            catch(Exception ex)
            {
              // Any failure while importing a field row is rethrown with the object context and
              // the original exception as inner exception.
              throw new Exception(string.Format("Chyba importu definice objektu '{0}' - {1}",f.Name,ex.Message),ex);
            }
          }

          if (version == 3)
          {
            // Version 3 object-level parameters are copied into Parameters by name; a repeated
            // name keeps the last value.
            selObjects = systemBinder["SD10_Parameter"].Where("SD10_SD01_id=" + o.PrimaryKey);
            foreach (DObject p in selObjects.Objects)
              dodef.Parameters[p["Name"].AsStringN] = p["Value"].AsStringN;
          }
        }
      }

      // vazby v definici musi byt az po nacteni definic poli
      if (version == 2)
        selObjects = systemBinder["DG01_DataObject"].Where("DG01_activity=1");
      if (version == 3)
        selObjects = systemBinder["SD01_Object"].Where("SD01_activity=1");
      // This second pass only does work for version 2, because version 3 references are built
      // inside AddFiledDefiniton from the field's link columns.
      foreach (DObject o in selObjects.Objects)
      {
        if (version == 2)
        {
          ISelect selReferenceDefinition = systemBinder["DG02_Reference"];
         
          selReferenceDefinition = selReferenceDefinition.Where("DG02_DG01_id=" + o.PrimaryKey).Order("DG02_Position");
          foreach (DObject oref in selReferenceDefinition.Objects)
          {
            string fieldname = oref["FieldName"].AsStringN;
            string prefix = o["Prefix"].AsStringN;
            string refObject = "";
            string refField = "";
            // Lookup example: object prefix "DG05", referenced prefix "DG07" and empty FieldName
            // and LookupKeyField give field "DG05_DG07_id" pointing at "DG07_id".
            if (oref["Type"].AsInt32 == (int)ReferenceType.Lookup)
            {
              if (oref["DG02_DG01_Reference"].IsNullOrDBNull)
                throw new Exception("Není definováno 'DG02_DG01_Reference' pro vazbu '" + oref["Name"].AsStringN + "' - vazba objektu '" + prefix + o["Name"].AsStringN + "'");
              DObject refdef = systemBinder.GetObject("DG01_DataObject", oref["DG02_DG01_Reference"].AsInt32);
              refObject = refdef["Prefix"].AsStringN + "_" + refdef["Name"].AsStringN;
              refField = oref["LookupKeyField"].AsStringN;
              if (refField == "")
                refField = "id";
              if (!refField.StartsWith(refdef["Prefix"].AsStringN)) refField = refdef["Prefix"].AsStringN + "_" + refField;

              if (fieldname == "")
                fieldname = "id";
              fieldname = prefix + "_" + refdef["Prefix"].AsStringN + "_" + fieldname;              
            }
            else
            {
              // A non-lookup reference only adds a key field, by default "L_id", so prefix "DG05"
              // yields "DG05_L_id".
              if (fieldname == "")
                fieldname = "L_id";
              // master objektu je v tabulce objektu v poli masterid 1:1, ale zde je pro ujednoceni
              fieldname = prefix + "_" + fieldname;
            }
            DObjectDefinition def=Definition[prefix + "_" + o["Name"].AsStringN];
            // The key field is added as an integer before any reference is made, because
            // AddReference attaches the reference to Fields[keyField]; Required false means nulls
            // are allowed.
            def.AddField(fieldname, typeof(int), !oref["Required"].AsBoolNullFalse);
            // Visible references get index 0, others -1; the index is what the Slaves list of the
            // referenced definition sorts by.
            int idx=-1;
            if (oref["Visible"].AsBoolNullFalse)
              idx = 0;

            if (oref["Type"].AsInt32 == (int)ReferenceType.Lookup)
              def.AddReference(oref["Name"].AsStringN, fieldname, refObject, refField,
                idx,
                oref["Caption"].AsStringN, 
                "{"+oref["LookupDisplayField"].AsStringN+"}");
          }
        }
      }
    }

    /// <summary>
    /// Builds one field definition from a metadata row and adds it to def; for version 3 rows with
    /// a link object it also adds a reference from that field.
    /// </summary>
    public void AddFiledDefiniton(DObjectDefinition def, DObject f, IDataBinder systemBinder, int version)
    {
      // The field name is the first PrefixLength characters of the object name plus the row name,
      // e.g. "SD05_Order" with length 5 and "Total" gives "SD05_Total".
      DFieldDefinition fd = new DFieldDefinition(def.Name.Substring(0, PrefixLength) + f["Name"].AsStringN);
      fd.allowNull = !f["Required"].AsBoolNullFalse;
      fd.type = getTypeFromInternal(f["Type"].AsInt32, version);
      fd.dataType = (FieldType)f["Type"].AsInt32;
      if (version == 2)
      {
        fd.isBrowsable = f["Visible"].AsBoolNullFalse;
        fd.displayName = f["Caption"].AsStringN;
        fd.description = f["Description"].AsStringN;
        fd.isReadOnly = f["Readonly"].AsBoolNullFalse;
        fd.editorType = (FieldEditorType)f["EditType"].AsInt32;
        fd.fieldParams["Values"] = f["EditProperties"].AsStringN;
        def.AddField(fd);
      }
      if (version == 3)
      {
        // Version 3 sets defaults, editor and group only when the row has values, leaving the
        // field's own defaults otherwise.
        if (f["DefaultValue"].AsStringN != "")
          fd.defaultValue = f["DefaultValue"].AsStringN;
        if (!f["Editor"].IsNullOrDBNull)
          fd.editorType = (FieldEditorType)f["Editor"].AsInt32;
        fd.displayName = f["Title"].AsStringN;
        if (!f["GroupName"].IsNullOrDBNull)
          fd.group = f["GroupName"].AsStringN;
        // A field is browsable only when its Index column reads above -1.
        fd.isBrowsable = f["Index"].AsInt32Null_1 > -1;
        foreach (DObject p in systemBinder["SD10_Parameter"].Where("SD10_SD02_id=" + f.PrimaryKey).Objects)
        {
          if (p["Name"].AsStringN!="")
            fd.fieldParams[p["Name"].AsStringN] = p["Value"].AsStringN;
        }
        if (f["LinkObject"].AsStringN != "")
        {
          // Link example: LinkObject "SD07_Customer" with prefix length 5 gives prefix "SD07_",
          // link key "SD07_id", or "SD07_code" when LinkKey is "code"; an empty Name becomes
          // "SD07_id", then "SD05_SD07_id" after the object prefix.
          string prefix = f["LinkObject"].AsStringN.Substring(0, systemBinder.PrefixLength);
          string lnkField = prefix + "id";
          if (f["LinkKey"].AsStringN != "")
            lnkField = f["LinkKey"].AsStringN;
          if (!lnkField.StartsWith(prefix)) lnkField = prefix + lnkField;
          string name = f["Name"].AsStringN;
          if (name == "")
            name = prefix + "id";
          name = def.Name.Substring(0, PrefixLength) + name;
          // The field is renamed before it is added, so it is stored under the link-derived name
          // that the reference names as its key.
          fd.name = name;
          def.AddField(fd);
          // A duplicate reference name is reported through ThrowMessage before AddReference is
          // attempted.
          if (def.References.ContainsKey("refer_" + name))
            ThrowMessage("Reference 'refer_" + name + "' již je v seznamu");
          // AddReference must follow AddField, since it looks the key field up by name to attach
          // the reference.
          def.AddReference("refer_" + name, name, f["LinkObject"].AsStringN, lnkField,
            f["LinkIndex"].AsInt32N,
            f["LinkTitle"].AsStringN,
            f["LinkTextFormat"].AsStringN);
        }
        else
          def.AddField(fd);
      }
    }

    /// <summary>
    /// Already loaded definitions come from the shared collection; only unknown names are asked of
    /// the inner binder.
    /// </summary>
    public DObjectDefinition GetDefinition(string name)
    {
      DObjectDefinition dd = dataBinder.Definition[name];
      if (dd == null)
      {
        return dataBinder.GetDefinition(name);
      }
      else
        return dd;
    }
    /// <summary>
    /// Nacte definice z bindera
    /// </summary>
    public void ReloadDefinitions()
    {
      dataBinder.Definition.Clear();
      List<definitionInfo> lst = definitions;
      // The recorded list is swapped out first because each replayed AddDefinitions call appends a
      // new entry; enumerating and appending to one list would throw and double the records.
      definitions = new List<definitionInfo>();

      foreach(definitionInfo def in lst)
        AddDefinitions(def.Binder,def.Version,def.Replace);
    }
    #endregion

    #region helper methods
    /// <summary>
    /// Maps the stored FieldType code to a CLR type; String, LongString and Text all become string,
    /// and an unknown code throws.
    /// </summary>
    Type getTypeFromInternal(int type,int version)
    {
      switch ((DynamicObjects.FieldType)type)
      {
        case DynamicObjects.FieldType.String: return typeof(string);
        case DynamicObjects.FieldType.LongString: return typeof(string);
        case DynamicObjects.FieldType.Integer: return typeof(int);
        case DynamicObjects.FieldType.Boolean: return typeof(bool);
        case DynamicObjects.FieldType.Float: return typeof(float);
        case DynamicObjects.FieldType.Double: return typeof(double);
        case DynamicObjects.FieldType.DateTime: return typeof(DateTime);
        case DynamicObjects.FieldType.BinaryData: return typeof(byte[]);
        case DynamicObjects.FieldType.Text: return typeof(string);
        case FieldType.LongInt: return typeof(long);
        default:throw new Exception("Datový typ není definován.");
      }
    }

    public string CheckPrefix(string fieldname, string objectname)
    {
      // The object name is resolved through GetDefinition, so a definition not yet loaded is
      // fetched from the inner binder first.
      return dataBinder.CheckPrefix(fieldname,GetDefinition(objectname));
    }
    public string CheckPrefix(string fieldname, DObjectDefinition def)
    {
      return dataBinder.CheckPrefix(fieldname,def);
    }
    #endregion

    #region interface IDeserializeBinder
    public void GetObject(ref DObject obj, string name, object key)
    {
      ((IDeserializeBinder)dataBinder).GetObject(ref obj, name, key);
    }
    #endregion
  }
}
