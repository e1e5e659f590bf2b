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

		/// <summary>The url with the keys removed and the parameters of change set (URL.ChangeQuery).</summary>
		public static string ChangeQuery(this string url, string change, params string[] removeKeys)
		{
			return URL.ChangeQuery(url, change, removeKeys);
		}
	}
}
