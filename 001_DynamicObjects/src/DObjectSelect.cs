/*
 * Filters and sorts in-memory lists of DObject. Callers build a condition tree with the Add*
 * methods and the BeginFilterGroup/EndFilterGroup pair, which append to the innermost open group
 * or to the top-level list. CheckExpresion evaluates that tree for one object. ProcessList keeps
 * the objects that pass and then orders them with sortComparer when SortProperty is set. Nothing
 * in this class removes a condition once it is added, so conditions pile up across calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace DynamicObjects
{
  /// <summary>
  /// Filtrování a řazení seznamu objektů
  /// </summary>
  public class DObjectSelect
  {
    public string SortProperty {
      get { return sortProperty; }
      set { sortProperty = value; }
    }

    public ListSortDirection SortDirection {
      get { return sortDirection; }
      set { sortDirection = value; }
    }

    /// <summary>
    /// Top-level items in insertion order; group items hold their own children, so the items form a
    /// tree.
    /// </summary>
    protected List<filterCondition> conditions = new List<filterCondition>();
    /// <summary>
    /// Innermost open group, or null at the top level; new conditions are added to it.
    /// </summary>
    protected filterCondition currentGroup = null;
    /// <summary>
    /// An empty string means ProcessList does not sort.
    /// </summary>
    private string sortProperty = "";
    private ListSortDirection sortDirection = ListSortDirection.Ascending;

    public DObjectSelect() {
    }

    /// <summary>
    /// negatted inverts the comparison result. The joining operator starts as None, which
    /// checkExpression treats as AND.
    /// </summary>
    public void AddFilter(string propertyName, DObjectSelectCompare compare, object value, bool negatted = false) {
      if (currentGroup != null)
        currentGroup.conditions.Add(new filterCondition(propertyName, compare, value, currentGroup, negatted));
      else
        conditions.Add(new filterCondition(propertyName, compare, value, null, negatted));
    }

    public void AddCustomFilter(string propertyName, object value, CustomSelectCompareDelegate func) {
      if (currentGroup != null)
        currentGroup.conditions.Add(new filterCondition(propertyName, value, func));
      else
        conditions.Add(new filterCondition(propertyName, value, func));
    }

    public void AddLikeFilter(string propertyName, object value, bool negatted, bool caseSensitive) {
      if (currentGroup != null)
        currentGroup.conditions.Add(new filterCondition(propertyName, value, negatted, caseSensitive));
      else
        conditions.Add(new filterCondition(propertyName, value, negatted, caseSensitive));
    }

    /// <summary>
    /// Sets how the last item at the current level joins the next one, e.g. AddFilter(A),
    /// AddOperator(OR), AddFilter(B) gives A OR B. Throws when the current level is empty.
    /// </summary>
    public void AddOperator(DObjectSelectOperator oper) {
      if (currentGroup != null) {
        if (currentGroup.conditions.Count == 0) throw new Exception("Operátor je aplikován na prázdnou skupinu");
        currentGroup.conditions[currentGroup.conditions.Count - 1].oper = oper;
      } else {
        if (conditions.Count == 0) throw new Exception("Operátor je aplikován na prázdnou skupinu");
        conditions[conditions.Count - 1].oper = oper;
      }
    }

    /// <summary>
    /// The group is added as an item of the current level and becomes current, so later conditions
    /// nest inside it until EndFilterGroup.
    /// </summary>
    public void BeginFilterGroup(bool negate) {
      filterCondition group = new filterCondition(true, currentGroup, negate);
      if (currentGroup == null) conditions.Add(group);
      else currentGroup.conditions.Add(group);
      currentGroup = group;
    }

    /// <summary>
    /// Steps back to the parent group or to the top level; with no open group it does nothing.
    /// </summary>
    public void EndFilterGroup() {
      if (currentGroup != null) {
        currentGroup.groupEnded = true;
        if (currentGroup.parent != null) currentGroup = currentGroup.parent;
        else currentGroup = null;
      }
    }

    public bool CheckExpresion(DObject obj) {
      return checkExpression(conditions, obj);
    }

    /// <summary>
    /// Evaluates left to right with no precedence: A OR B AND C is computed as (A OR B) AND C.
    /// result starts true and the first item is joined with AND, so result takes the first item's
    /// value; an empty list yields true, so every object passes.
    /// </summary>
    private bool checkExpression(List<filterCondition> list, DObject obj) {
      bool result = true;
      DObjectSelectOperator oper = DObjectSelectOperator.AND;
      foreach (filterCondition cond in list) {
        bool partial;
        if (cond.groupOnly) {
          partial = checkExpression(cond.conditions, obj);
          if (cond.negated) partial = !partial;
        } else {
          partial = checkExpression(cond, obj);
        }
        switch (oper) {
          case DObjectSelectOperator.None:
          case DObjectSelectOperator.AND:
            result &= partial;
            break;
          case DObjectSelectOperator.OR:
            result |= partial;
            break;
        }
        // A condition's operator applies to the following item; the last one's operator is
        // ignored, and None joins like AND.
        oper = cond.oper;
      }
      return result;
    }

    private bool checkExpression(filterCondition cond, DObject obj) {
      bool result = true;
      int cmp = 0;
      string propName = cond.propertyName;
      bool useText = false;
      // A ".Text" suffix, in any case, is stripped, e.g. "Price.Text" becomes "Price". The
      // comparisons then use the property's formatted Text instead of its value.
      if (cond.propertyName.ToUpper().EndsWith(".TEXT")) {
        propName = propName.Substring(0, propName.Length - 5);
        useText = true;
      }

      // All ordering comparisons share one result: a string comparison of Text against cond.value,
      // or DProperty.CompareTo, which throws for stored types it does not handle.
      switch (cond.compare) {
        case DObjectSelectCompare.Equal:
        case DObjectSelectCompare.Less:
        case DObjectSelectCompare.Grater:
        case DObjectSelectCompare.LessOrEqual:
        case DObjectSelectCompare.GreaterOrEqual:
          if (useText) cmp = obj[propName].Text.CompareTo(cond.value);
          else cmp = obj[propName].CompareTo(cond.value);
          break;
      }

      switch (cond.compare) {
        case DObjectSelectCompare.Null:
          // Only DBNull counts here; a property holding .NET null gives false.
          result = obj[propName].IsDBNull;
          break;
        case DObjectSelectCompare.Equal:
          result = cmp == 0;
          break;
        case DObjectSelectCompare.Less:
          result = cmp < 0;
          break;
        case DObjectSelectCompare.Grater:
          result = cmp > 0;
          break;
        case DObjectSelectCompare.LessOrEqual:
          result = cmp <= 0;
          break;
        case DObjectSelectCompare.GreaterOrEqual:
          result = cmp >= 0;
          break;
        case DObjectSelectCompare.Regex:
          // A null or DBNull value is matched as an empty string.
          result = Regex.Match(obj[propName].AsStringN, cond.value.ToString()).Success;
          break;
        case DObjectSelectCompare.Start:
        case DObjectSelectCompare.Containts: {
            string text = obj[propName].AsStringN;
            string pattern = "";
            if (cond.value != null) pattern = cond.value.ToString();
            if (useText) text = obj[propName].Text;
            // Case-insensitive matching upper-cases both sides, e.g. "abc" starts with "AB".
            if (!cond.caseSensitive) {
              text = text.ToUpper();
              pattern = pattern.ToUpper();
            }
            if (cond.compare == DObjectSelectCompare.Start) result = text.StartsWith(pattern);
            else result = text.Contains(pattern);
            break;
          }
        case DObjectSelectCompare.Custom:
          // The delegate receives the unstripped name, including any ".Text" suffix.
          result = cond.customDelegate(obj, cond.propertyName, cond.value);
          break;
      }

      if (cond.negated) return !result;
      return result;
    }

    /// <summary>
    /// Upraví seznam podle kritérie Sort a Conditions
    /// </summary>
    public virtual List<DObject> ProcessList(List<DObject> source) {
      // Returns a new list in source order and leaves source untouched. List.Sort does not keep
      // the order of equal items.
      List<DObject> result = new List<DObject>();
      foreach (DObject o in source) {
        if (CheckExpresion(o)) result.Add(o);
      }
      if (sortProperty != "") {
        sortComparer comparer = new sortComparer(sortProperty, sortDirection);
        result.Sort(comparer);
      }
      return result;
    }

    /// <summary>
    /// The new instance has no conditions, so every object passes and only the sort has an effect.
    /// </summary>
    public static List<DObject> Sort(string sortProperty, ListSortDirection direction, List<DObject> source) {
      DObjectSelect select = new DObjectSelect();
      select.SortProperty = sortProperty;
      select.SortDirection = direction;
      return select.ProcessList(source);
    }

    /// <summary>
    /// One node of the filter tree: either a single comparison, or a group (groupOnly) whose
    /// children are in conditions.
    /// </summary>
    protected internal class filterCondition
    {
      internal DObjectSelectCompare compare;
      internal string propertyName;
      internal object value;
      internal CustomSelectCompareDelegate customDelegate;
      internal bool groupOnly = false;
      internal bool groupEnded = false;
      internal bool negated = false;
      internal DObjectSelectOperator oper = DObjectSelectOperator.None;
      internal bool caseSensitive = false;
      internal bool useText = false;
      internal filterCondition parent = null;
      internal List<filterCondition> conditions = new List<filterCondition>();

      internal filterCondition(string p, DObjectSelectCompare c, object v, filterCondition par, bool n) {
        propertyName = p;
        value = v;
        compare = c;
        parent = par;
        negated = n;
      }

      internal filterCondition(bool group, filterCondition par, bool n) {
        groupOnly = true;
        parent = par;
        negated = n;
      }

      internal filterCondition(string propertyName, object value, CustomSelectCompareDelegate customDelegate) {
        compare = DObjectSelectCompare.Custom;
        this.propertyName = propertyName;
        this.value = value;
        this.customDelegate = customDelegate;
      }

      /// <summary>
      /// Reads an operator prefix from the value's text, e.g. "&lt;=100" gives LessOrEqual with
      /// value "100", "*ab" gives Containts with "ab", "!=5" gives Equal negated, and "ab" with no
      /// prefix gives Start. The stored value is always the remaining string.
      /// </summary>
      public filterCondition(string propertyName, object value, bool negated, bool caseSensitive) {
        this.negated = negated;
        this.propertyName = propertyName;
        this.caseSensitive = caseSensitive;
        string text = "";
        if (value != null) text = value.ToString();
        string op = "";
        // The optional group is tried alternative by alternative, so "==" stands before "=".
        Regex regex = new Regex("(==|=|!=|<>|<=|<|>=|>|\\*|%)?(.*)");
        Match match = regex.Match(text);
        if (match.Success && match.Groups.Count > 2) {
          op = match.Groups[1].ToString();
          text = match.Groups[2].ToString();
        }
        switch (op) {
          case "*":
          case "%":
            compare = DObjectSelectCompare.Containts;
            break;
          case "=":
          case "==":
            compare = DObjectSelectCompare.Equal;
            break;
          case "<>":
          case "!=":
            compare = DObjectSelectCompare.Equal;
            // Inverting rather than setting means a negated "<>" filter becomes a plain equality
            // test.
            this.negated = !this.negated;
            break;
          case "<":
            compare = DObjectSelectCompare.Less;
            break;
          case "<=":
            compare = DObjectSelectCompare.LessOrEqual;
            break;
          case ">":
            compare = DObjectSelectCompare.Grater;
            break;
          case ">=":
            compare = DObjectSelectCompare.GreaterOrEqual;
            break;
          default:
            compare = DObjectSelectCompare.Start;
            break;
        }
        this.value = text;
      }
    }

    /// <summary>
    /// Compares by each property in turn; the first non-zero result decides and is reversed for
    /// Descending, and 0 is returned when all are equal.
    /// </summary>
    protected internal class sortComparer : IComparer<DObject>
    {
      internal string[] properties;
      internal ListSortDirection[] directions;

      internal sortComparer(string p, ListSortDirection s)
        : this(new string[] { p }, new ListSortDirection[] { s }) {
      }

      internal sortComparer(string[] properties, ListSortDirection[] directions) {
        this.properties = properties;
        this.directions = directions;
      }

      public int Compare(DObject x, DObject y) {
        for (int i = 0; i < properties.Length; i++) {
          string prop = properties[i];
          // A name that does not already start with x's Prefix (case-insensitive) gets that prefix
          // prepended; y's Prefix is not consulted.
          if (!prop.ToLower().StartsWith(x.Prefix.ToLower())) prop = x.Prefix + prop;
          ListSortDirection direction = directions[i];
          int res = 0;
          // A name that is not a property is formatted as a "{name}" template through ToString on
          // both objects, and the results are compared as strings.
          if (x.PropertyByName(prop, false, false) == null)
            res = x.ToString("{" + prop + "}").CompareTo(y.ToString("{" + prop + "}"));
          else
            res = x[prop].CompareTo(y[prop].Value);
          if (res != 0) {
            if (direction == ListSortDirection.Ascending) return res;
            return -res;
          }
        }
        return 0;
      }
    }
  }
}
