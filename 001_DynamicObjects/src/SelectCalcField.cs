/*
 * Describes a named calculated column for a select: a definition, a result FieldType, an optional
 * title and a GroupBy flag. Name and type are fixed at construction, while the definition, title
 * and GroupBy can be changed.
 */
using System;

namespace DynamicObjects
{
	public class SelectCalcField
	{
    protected string name;
    protected string definition;
		protected FieldType type;
		protected bool groupBy = false;
		protected string title;

		public string Title {
			get { return title; }
			set { title = value; }
		}

    public string Name { get { return name; } }
    public FieldType Type { get { return type; } }
    public string Definition { get { return definition; } set{ definition=value;} }

		public bool GroupBy {
			get { return groupBy; }
			set { groupBy = value; }
		}

    /// <summary>
    /// This constructor leaves GroupBy false and Title null.
    /// </summary>
    public SelectCalcField(string name, string definition, FieldType type) {
      this.name = name;
      this.definition = definition;
      this.type = type;
		}

		public SelectCalcField(string name, string definition, FieldType type, bool groupBy, string title) {
			this.name = name;
			this.definition = definition;
			this.type = type;
			this.groupBy = groupBy;
			this.title = title;
		}
  }
}
