/*
 * A name and value pair for select parameters, with a helper that builds a list from parallel
 * arrays.
 */
using System.Collections.Generic;

namespace DynamicObjects
{
	/// <summary>
	/// Popisuje parametry pro Select funkce
	/// </summary>
	public class SelectParam
	{
		public string Name;
		public object Value;

		public SelectParam(string name, object val) {
			this.Name = name;
			this.Value = val;
		}

		/// <summary>
		/// Pairs the two arrays by index over names; extra values are ignored, and having fewer
		/// values than names throws.
		/// </summary>
		public static List<SelectParam> CreateParams(string[] names, object[] values) {
			List<SelectParam> ret = new List<SelectParam>();
			for (int i = 0; i < names.Length; i++)
				ret.Add(new SelectParam(names[i], values[i]));

			return ret;
		}
	}
}
