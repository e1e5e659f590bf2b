/*
 * Event payloads passed to binder handlers, carrying the object or definition concerned plus
 * fields a handler can write back, such as a cancel flag, a message, the type to instantiate or
 * the rights to apply.
 */
using System;

namespace DynamicObjects
{
  public class DObjectEventArgs : EventArgs
  {
    public DObject Obj;
		public bool Cancel = false;
		public string Message = "";
    public DObjectEventArgs(DObject obj)
    {
      Obj = obj;
    }
  }
  public class DObjectDefinitionEventArgs : EventArgs
  {
    public DObjectDefinition Definition;
    public DObjectDefinitionEventArgs(DObjectDefinition definition)
    {
      Definition = definition;
    }
  }
  public class DObjectTypeEventArgs : EventArgs
  {
    public DObjectDefinition Definition;
    /// <summary>
    /// Starts as the base DObject type, so a handler that leaves it alone gets plain DObject
    /// instances.
    /// </summary>
    public Type NewObjectType = typeof(DObject);
    public IDataBinder Binder=null;
    public DObjectTypeEventArgs(DObjectDefinition definition,IDataBinder binder)
    {
      Definition = definition;
      Binder = binder;
    }
  }
  public class RightsEventArgs : EventArgs
  {
    public DObject Object;
    public IRights Rights;
    public string RightTarget="";
    public RightsEventArgs():base()
    {
    }
  }
}
