namespace DynamicObjects
{
	public enum DObjectSelectCompare { Equal, Less, Grater, LessOrEqual, GreaterOrEqual, Null, Start, Containts, Regex, Custom }
	public enum DObjectSelectOperator { None, AND, OR }

}
