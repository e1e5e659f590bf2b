/*
 * Event data for a change of selected object: the previous and new DObject are fixed at
 * construction, and Cancel, false by default, can be set by a handler.
 */
using System;

namespace DynamicObjects
{
  public class DSelectedObjectChangedEventArgs : EventArgs
  {
    private DObject prevObject;
    public DObject PrevObject {
      get { return this.prevObject; }
    }
    private DObject newObject;
    public DObject NewObject {
      get { return this.newObject; }
    }
    public bool Cancel {
      get { return this.cancel; }
      set { this.cancel = value; }
    }
    private bool cancel = false;

    public DSelectedObjectChangedEventArgs(DObject prevobj, DObject newobj) {
      this.prevObject = prevobj;
      this.newObject = newobj;
    }
  }
}
