/*
 * Base for objects whose public instance properties and fields are filled from a DObject and
 * rendered into text by member name. InitObject copies values by matching member names to DObject
 * entries and collects per-member errors in ConstructExceptions instead of throwing.
 * ToString(format) turns named placeholders into positional ones for string.Format.
 */
using System;

namespace DynamicObjects
{
    [Serializable]
    public abstract class ToStringObject
    {
        private string constructExceptions = "";
        public string ConstructExceptions
        {
            get
            {
                return constructExceptions;
            }
        }

        /// <summary>
        /// Each {Member} or {Member:fmt} becomes its position, properties first and then fields.
        /// With properties Name and Age, "{Name} ({Age:D3})" becomes "{0} ({1:D3})".
        /// </summary>
        public string ToString(string format)
        {
            System.Type t = this.GetType();
            System.Reflection.PropertyInfo[] p = t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            System.Reflection.FieldInfo[] f = t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            object[] parameters = new object[2 * (p.Length + f.Length)];
            int index = 0;

            foreach (System.Reflection.PropertyInfo pi in p)
            {
                format = format.Replace("{" + pi.Name + ":", "{" + index.ToString() + ":");
                format = format.Replace("{" + pi.Name + "}", "{" + index.ToString() + "}");
                parameters[index] = pi.GetValue(this, null);
                index++;
            }

            foreach (System.Reflection.FieldInfo fi in f)
            {
                format = format.Replace("{" + fi.Name + ":", "{" + index.ToString() + ":");
                format = format.Replace("{" + fi.Name + "}", "{" + index.ToString() + "}");
                parameters[index] = fi.GetValue(this);
                index++;
            }

            try
            {
                // If formatting fails, the text from the first '{' followed by a non-digit up to
                // the next '}' is reported. For "{Name} {Foo}", where Foo is not a member, the
                // result is "Chyba formátování: '{Foo}'".
                return string.Format(format, parameters);
            }
            catch
            {
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"\{\D");
                System.Text.RegularExpressions.Match m = r.Match(format);
                if (m.Success)
                {
                    format = format.Substring(m.Index);
                    if (format.Contains("}"))
                        format = format.Substring(0, format.IndexOf("}") + 1);
                }


                return "Chyba formátování: '" + format + "'";
            }
        }

        public ToStringObject()
        {
        }

        public ToStringObject(DObject data)
        {
            InitObject(data, null);
        }

        public ToStringObject(DObject data, string[] fields)
        {
            InitObject(data, fields);
        }

        /// <summary>
        /// Null or empty restrictFields means every public member is set; otherwise only the listed
        /// names are set, with duplicates ignored.
        /// </summary>
        public virtual void InitObject(DObject data, string[] restrictFields)
        {
            System.Collections.Generic.Dictionary<string, object> fields = null;

            if (restrictFields != null && restrictFields.Length > 0)
            {
                fields = new System.Collections.Generic.Dictionary<string, object>();
                foreach (string s in restrictFields)
                {
                    if (!fields.ContainsKey(s))
                        fields.Add(s, null);
                }
            }

            Type t = this.GetType();
            System.Reflection.PropertyInfo[] p = t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            System.Reflection.FieldInfo[] f = t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.PropertyInfo pi in p)
            {
                if (fields != null && !fields.ContainsKey(pi.Name))
                    continue;

                // Read-only properties are skipped; writable ones receive the DObject value
                // converted to the property type with Convert.ChangeType.
                if (pi.CanWrite)
                {
                    // Any exception from reading, converting or setting one member is appended to
                    // ConstructExceptions and the loop continues, leaving a partly filled object.
                    // Messages accumulate across calls because the text is never cleared.
                    try
                    {
                        pi.SetValue(this, Convert.ChangeType(data[pi.Name].Value, pi.PropertyType), null);
                    }
                    catch (Exception e)
                    {
                        constructExceptions += "Property '" + pi.Name + "': "  + e.Message + Environment.NewLine + Environment.NewLine;
                    }
                }

            }

            foreach (System.Reflection.FieldInfo fi in f)
            {
                if (fields != null && !fields.ContainsKey(fi.Name))
                    continue;

                // Fields get the raw value without conversion, so a type mismatch is recorded as
                // an error rather than converted.
                try
                {
                    fi.SetValue(this, data[fi.Name].Value);
                }
                catch (Exception e)
                {
                    constructExceptions += "Field '" + fi.Name + "': "  + e.Message + Environment.NewLine;
                }
            }
        }
    }
}
