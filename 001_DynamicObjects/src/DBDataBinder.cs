using System;
using System.Data;

namespace DynamicObjects
{
    /// <summary>
    /// Class to provide funcionality that dis not change with different databases.
    /// </summary>
    [Serializable]
    public abstract class DBDataBinder : DataBinderBase
    {
        /// <summary>
        /// Delete object in database.
        /// </summary>
        protected override bool internalDelete(DObject obj)
        {
            // Shared load, save and delete logic over the DataView returned by getObjectData.
            IobjectData data = getObjectData(obj);
            if (data == null)
                return false;
            if (data.dv.Count == 0)
            {
                // Reached only when ThrowException is false; otherwise ThrowMessage throws first.
                ThrowMessage("Chyba: nenalezen záznam objektu '" + obj.Name + "' PK '" + obj.PrimaryKey.ToString() + "'");
                return false;
            }

            // The first matching row is deleted, and the change is persisted through updateData.
            data.dv[0].Delete();
            updateData(data);
            return true;
        }
        /// <summary>
        /// Initialize empty object.
        /// </summary>
        protected override void internalInitNewObject(DObject obj)
        {
            initObject(obj, null, null);
        }
        /// <summary>
        /// Save object to database.
        /// </summary>
        protected override bool internalSave(DObject obj)
        {
            // data must not be null here, unlike in internalDelete.
            IobjectData data = getObjectData(obj);
            DataRowView r = null;
            if (data.dv.Count > 0)
                r = data.dv[0];
            else
            {
                if (obj.NewObject)
                {
                    // A new row is added only for new objects. A missing row for an existing
                    // object is an error.
                    r = data.dv.AddNew();
                }
                else
                {
                    ThrowMessage("Chyba: nenalezen záznam objektu '" + obj.Name + "' PK '" + obj.PrimaryKey.ToString() + "'");
                    return false;
                }
            }
            //for each changed property set value in database
            foreach (DProperty p in obj.Properties)
            {
                if (!p.Calculated)
                {
                    try
                    {
                        if (p.Localized && !Convert.IsDBNull(p.nonLocalizedValue))
                            r[p.Name] = p.nonLocalizedValue;
                        else
                            r[p.Name] = p.Value;

                    }
                    catch
                    {
                        // Write errors are ignored for unchanged properties, such as a column
                        // missing from the row, and rethrown for changed ones.
                        if (p.Changed)
                            throw;
                    }
                }
            }
            // EndEdit commits the added or edited row before updateData persists it.
            r.EndEdit();

            return updateData(data);
        }
        /// <summary>
        /// Fill obj from database.
        /// </summary>
        protected internal override void getObject(ref DObject obj, string name, object key)
        {
            IobjectData data = getObjectData(name, key);
            // Leaves obj untouched when no row matches.
            if (data == null || data.dv.Count == 0)
                return;
            obj.Definition = GetDefinition(name);
            if (obj.Definition == null)
                return;
            initObject(obj, data.dv[0].Row, null);
        }
        /// <summary>
        /// Create new DataObject with key.
        /// </summary>
        public override DObject GetObject(string name, object key)
        {
            // A null key sets lastMessage and returns null without throwing.
            if (key == null || Convert.IsDBNull(key))
            {
                lastMessage = "Chyba: Klíč oběktu '" + name + "' nesmí být null";
                return null;
            }
            IobjectData data = getObjectData(name, key);
            if (data == null || data.dv.Count == 0)
                return null;
            DObjectDefinition def = GetDefinition(name);
            if (def == null)
                return null;
            DObject obj = def.createObject(this, getObjectType(def));
            obj.Definition = def;
            initObject(obj, data.dv[0].Row, null);
            return obj;
        }

        /// <summary>
        /// Get IobjectData for object.
        /// </summary>
        protected abstract IobjectData getObjectData(DObject obj);
        /// <summary>
        /// Get IobjectData for object defined by name and key.
        /// </summary>
        protected abstract IobjectData getObjectData(string name, object key);
        /// <summary>
        /// Save data to database.
        /// </summary>
        protected abstract bool updateData(DBDataBinder.IobjectData data);

        /// <summary>
        /// Dummy class used as return value of getObjectData().
        /// </summary>
        protected interface IobjectData
        {
            DataView dv
            {
                get;
                set;
            }
        }
    }
}
