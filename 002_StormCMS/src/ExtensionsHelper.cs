using System.Collections.Generic;
using DynamicObjects;

namespace StormCMS
{
	public static class ExtensionsHelper
	{
		/// <summary>
		/// Assigns each value to the property of the same name; an unknown name is handled by the
		/// DObject indexer.
		/// </summary>
		public static void SetProperties(this DObject obj, Dictionary<string, object> vals)
		{
			foreach (KeyValuePair<string, object> p in vals)
			{
				obj[p.Key].Value = p.Value;
			}
		}
	}
}
