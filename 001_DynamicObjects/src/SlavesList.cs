using System;
using System.Collections;
using System.Collections.Generic;

namespace DynamicObjects
{
    #region SlaveLists
    /// <summary>
    /// List of slaves
    /// </summary>
    [Serializable]
    public class SlavesList : SortedList<DReferenceDefinition, DObjectList>
    {
        /// <summary>
        /// Slave lists are keyed by reference definition and ordered by reference name.
        /// </summary>
        private DObject owner;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ownerObject"></param>
        public SlavesList(DObject ownerObject)
        {
            owner = ownerObject;
        }

        /// <summary>
        /// Have the any slave changed?
        /// </summary>
        public bool Changed
        {
            get
            {
                foreach (DObjectList ol in this.Values)
                    foreach (DObject o in ol)
                        if (o.Changed)
                            return true;
                return false;
            }
        }

        /// <summary>
        /// Return list of slave objects
        /// </summary>
        /// <param name="rf"></param>
        /// <returns></returns>
        public DObjectList this[DReferenceDefinition rf]
        {
            get
            {
                return GetSlaves(rf);
            }
        }

        /// <summary>
        /// Return list of slave objects
        /// </summary>
        /// <param name="objectname">name of slave object</param>
        /// <param name="keyname">key field of slave object</param>
        /// <returns></returns>
        public DObjectList this[string objectname, string keyname]
        {
            get
            {
                DReferenceDefinition rf = getReference(objectname, keyname);
                if (rf == null)
                    return null;
                return GetSlaves(rf);
            }
        }

        private DReferenceDefinition getReference(string objectName, string keyname)
        {
            // Finds the reference from objectName back to the owner; an empty keyname accepts the
            // single match and reports an error if there are several.
            DObjectDefinition def = owner.binder.GetDefinition(objectName);
            if (def == null)
            {
                owner.binder.ThrowMessage("Definice objektu '" + objectName + "' nebyla nalezena");
                return null;
            }
            DReferenceDefinition res = null;
            foreach (DReferenceDefinition r in def.References.Values)
                if (r.ReferencedObjectName == owner.Name)
                {
                    if (r.KeyFieldName == keyname)
                        return r;
                    // A second match with no keyname is an error, since the choice would depend on
                    // order.
                    if (keyname == "" && res != null)
                    {
                        owner.binder.ThrowMessage("Refernci objektu '" + objectName + "'->'" + owner.Name + "' nelze jednoznačně určit. Je potřeba definivat 'keyname'.");
                        return null;
                    }
                    if (keyname == "")
                        res = r;
                }
            if (res == null)
            {
                owner.binder.ThrowMessage("Refernce objektu '" + objectName + "'->'" + owner.Name + "' nenalezena.");
                return null;
            }
            return res;

        }

        /// <summary>
        /// Return list of slave objects
        /// </summary>
        /// <param name="rf"></param>
        /// <returns></returns>
        public DObjectList GetSlaves(DReferenceDefinition rf)
        {
            // Slaves are loaded once per reference and cached; later database changes are not seen
            // until the list is removed.
            if (this.ContainsKey(rf))
                return base[rf];
            ISelect s = owner.binder[rf.ObjectDefinition.Name];
            // A null owner key matches no slaves. String, Guid and DateTime keys go in as a {0}
            // argument; other types are written into the condition text.
            object keyValue = owner[rf.ReferencedFieldName].Value;
            Type keyType = owner[rf.ReferencedFieldName].Type;
            if (keyValue == null || keyValue is DBNull)
                s = s.Where("1=0");
            else if (keyType == typeof(Guid) || keyType == typeof(DateTime))
                s = s.Where(rf.KeyFieldName + "={0}", keyValue);
            else if (keyType == typeof(string))
                s = s.Where(rf.KeyFieldName + "={0}", owner[rf.ReferencedFieldName].AsStringN); 
            else
                s = s.Where(rf.KeyFieldName + "=" + owner[rf.ReferencedFieldName].AsStringN);
            Add(rf, s.Objects);
            return s.Objects;
        }

        /// <summary>
        /// New object 
        /// </summary>
        /// <param name="rf"></param>
        /// <param name="addToList"></param>
        /// <returns></returns>
        public DObject NewObject(DReferenceDefinition rf, bool addToList)
        {
            DObjectList ol = GetSlaves(rf);
            if (ol == null)
                return null;
            // The new slave's key is set from the owner's referenced field, so the owner key must
            // already be set.
            DObject o = owner.binder.NewObject(rf.ObjectDefinition);
            o[rf.KeyFieldName].Value = owner[rf.ReferencedFieldName].Value;
            if (addToList)
            {
                o.parentObject = owner;
                ol.Add(o);
            }
            return o;
        }

        /// <summary>
        /// New object 
        /// </summary>
        /// <param name="objectname"></param>
        /// <param name="keyname"></param>
        /// <param name="addToList"></param>
        /// <returns></returns>
        public DObject NewObject(string objectname, string keyname, bool addToList)
        {
            return NewObject(getReference(objectname, keyname), addToList);
        }

        /// <summary>
        /// Add existing object to Slaves
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="rf"></param>
        public void AddObject(DObject obj, DReferenceDefinition rf)
        {
            DObjectList ol = GetSlaves(rf);
            if (ol == null)
                return;
            obj[rf.KeyFieldName].Value = owner[rf.ReferencedFieldName].Value;
            obj.parentObject = owner;
            ol.Add(obj);
        }

        /// <summary>
        /// Remove object from slave list
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="rf"></param>
        public void Remove(DObject obj, DReferenceDefinition rf)
        {
            DObjectList ol = GetSlaves(rf);
            if (ol == null)
                return;
            // The object's key field is left as is; only the list link and parent are cleared.
            obj.parentObject = null;
            ol.Remove(obj);
        }

        /// <summary>
        /// Save slaves
        /// </summary>
        /// <param name="doevents"></param>
        public void Save(bool doevents)
        {
            // Only lists already loaded are saved; each slave save joins the owner's open
            // transaction.
            foreach (DObjectList ol in this.Values)
                foreach (DObject o in ol)
                    o.Save(doevents);
        }

        /// <summary>
        /// Cancel changes on slaves
        /// </summary>
        public void Cancel()
        {
            foreach (DObjectList ol in this.Values)
                foreach (DObject o in ol)
                    o.Cancel();
        }
    }
    #endregion
}
