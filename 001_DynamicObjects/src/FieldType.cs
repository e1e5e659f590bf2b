using System;

namespace DynamicObjects
{
	/// <summary>
	/// Define a field
	/// </summary>
	public enum FieldType
	{
		/// <summary>
		/// 0 - 255 bytes
		/// </summary>
		String = 1, 
		/// <summary>
		/// Plain integer
		/// </summary>
		Integer = 2, 
		/// <summary>
		/// Boolean
		/// </summary>
		Boolean = 3, 
		/// <summary>
		/// Plain float
		/// </summary>
		Float = 4, 
		/// <summary>
		/// Plain double
		/// </summary>
		Double = 5, 
		/// <summary>
		/// Datetime
		/// </summary>
		DateTime = 6, 
		/// <summary>
		/// 0 - 65000 bytes
		/// </summary>
		LongString = 7, 
		/// <summary>
		/// unlimited. Can be indexed in some databases
		/// </summary>
		Text = 8, 
		/// <summary>
		/// Binary data
		/// </summary>
		BinaryData = 9,
		/// <summary>
		/// Plain long integer
		/// </summary>
		LongInt=10,
		/// <summary>
		/// Kind 5 of a user field (WM30_UserField.Type): a list whose items come from the field's
		/// text; user-field kinds are numbered on their own, so it shares 5 with Double
		/// </summary>
		ListFromText = 5
	}
}
