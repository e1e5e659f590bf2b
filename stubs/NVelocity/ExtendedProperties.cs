// Stand-in for Commons.Collections.ExtendedProperties, the settings bag that is handed to
// NVelocity's VelocityEngine.Init: named values added by the caller and read back by the engine.
using System.Collections.Generic;

namespace Commons.Collections
{
    public class ExtendedProperties
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void AddProperty(string key, object value)
        {
            values[key] = value;
        }

        internal IEnumerable<KeyValuePair<string, object>> Entries
        {
            get { return values; }
        }
    }
}
