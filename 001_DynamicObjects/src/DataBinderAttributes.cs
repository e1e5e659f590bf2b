namespace DynamicObjects
{
	/// <summary>
	/// Member names are public; renaming one breaks every caller that refers to it.
	/// </summary>
	public enum DObjectSelectCompare { Equal, Less, Grater, LessOrEqual, GreaterOrEqual, Null, Start, Containts, Regex, Custom }
	public enum DObjectSelectOperator { None, AND, OR }
	/// <summary>Kind of a version-2 reference (DG02_Type): a 1:1 master link or a lookup.</summary>
	public enum ReferenceType { Master, Lookup }

}
