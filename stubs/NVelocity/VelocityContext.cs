// Stand-in for NVelocity.VelocityContext: the named objects a template sees as $name.
using System.Collections.Generic;

namespace NVelocity
{
    public class VelocityContext
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Put(string key, object value)
        {
            // A null key throws, unlike NVelocity, which ignores it.
            values[key] = value;
        }

        internal bool TryGet(string key, out object value)
        {
            return values.TryGetValue(key, out value);
        }

        internal void Remove(string key)
        {
            values.Remove(key);
        }
    }
}
