/*
 * Builds a copy of a DObject in which each listed field that exists takes its text from the
 * WM09_Localization row matching the localization code, the object's primary key and the field
 * name. Fields with no matching row, or whose query fails, keep the copied value.
 */
using System.Linq;
using DynamicObjects;
using PM10_Utils;

namespace StormCMS
{
    public class LocalizedObject : DObject
    {
        public LocalizedObject(DObject baseObject, string[] localizedFields, string localization)
            : base(baseObject.Definition, baseObject.Binder)
        {
            CopyFrom(baseObject);
            this.ThrowOnPropertyNotExist = false;
            foreach (string fieldName in localizedFields)
            {
                DProperty p = base[fieldName];
                if (p != null)
                {
                    try
                    {
                        DynamicObjects.ISelect q = Binder["WM09_Localization"].Where("WM09_Localization={0} AND WM09_L_id={1} AND WM09_Property={2}", localization, this.PrimaryKey, p.Name);
                        if (q.Objects.Count > 0)
                        {
                            p.Value = q.Objects[0]["Text"].AsStringN;
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
