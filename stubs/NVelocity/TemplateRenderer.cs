// Part of the NVelocity stand-in: writes parsed template nodes against a VelocityContext.
// A reference that is unknown or null prints as written ($!... prints nothing); #set with a null
// value leaves the variable as it was; #if takes null and false as false, any other value as
// true; #foreach walks a list (a dictionary's values) and counts $velocityCount from 1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace NVelocity
{
    /// <summary>An error raised while a template is written; its message names the reference.</summary>
    internal sealed class TemplateException : Exception
    {
        public TemplateException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    internal sealed class TemplateRenderer
    {
        private const string CountName = "velocityCount";
        private readonly VelocityContext context;

        public TemplateRenderer(VelocityContext context)
        {
            this.context = context;
        }

        public void Render(List<Node> nodes, TextWriter writer)
        {
            foreach (Node node in nodes)
            {
                if (node is TextNode)
                    writer.Write(((TextNode)node).Text);
                else if (node is ReferenceNode)
                {
                    Reference r = ((ReferenceNode)node).Reference;
                    object value = Resolve(r);
                    if (value != null)
                        writer.Write(value.ToString());
                    else if (!r.Silent)
                        writer.Write(r.Source);
                }
                else if (node is SetNode)
                {
                    SetNode set = (SetNode)node;
                    object value = Evaluate(set.Value);
                    if (value != null)
                        context.Put(set.Variable, value);
                }
                else if (node is IfNode)
                    RenderIf((IfNode)node, writer);
                else if (node is ForeachNode)
                    RenderForeach((ForeachNode)node, writer);
            }
        }

        private void RenderIf(IfNode node, TextWriter writer)
        {
            for (int i = 0; i < node.Conditions.Count; i++)
                if (IsTrue(Evaluate(node.Conditions[i])))
                {
                    Render(node.Bodies[i], writer);
                    return;
                }
            if (node.Else != null)
                Render(node.Else, writer);
        }

        private void RenderForeach(ForeachNode node, TextWriter writer)
        {
            object source = Evaluate(node.Source);
            IEnumerable items = source is string ? null
                : source is IDictionary ? ((IDictionary)source).Values
                : source as IEnumerable;
            if (items == null)
                return;
            object oldItem, oldCount;
            bool hadItem = context.TryGet(node.Variable, out oldItem);
            bool hadCount = context.TryGet(CountName, out oldCount);
            int count = 0;
            foreach (object item in items)
            {
                context.Put(node.Variable, item);
                context.Put(CountName, ++count);
                Render(node.Body, writer);
            }
            Restore(node.Variable, hadItem, oldItem);
            Restore(CountName, hadCount, oldCount);
        }

        private void Restore(string name, bool had, object value)
        {
            if (had)
                context.Put(name, value);
            else
                context.Remove(name);
        }

        /// <summary>The value of a reference, null when a name or member is missing or a step gives null.</summary>
        private object Resolve(Reference r)
        {
            object value;
            if (!context.TryGet(r.Name, out value))
                return null;
            try
            {
                foreach (Step step in r.Steps)
                {
                    if (value == null)
                        return null;
                    if (step.Index != null)
                        value = MemberAccess.Index(value, Evaluate(step.Index));
                    else if (step.Arguments == null)
                        value = MemberAccess.GetProperty(value, step.Name);
                    else
                    {
                        object[] args = new object[step.Arguments.Count];
                        for (int i = 0; i < args.Length; i++)
                            args[i] = Evaluate(step.Arguments[i]);
                        value = MemberAccess.Call(value, step.Name, args);
                    }
                }
            }
            catch (Exception ex) when (!(ex is TemplateException))
            {
                // Failures inside a step come out as TemplateException in this stub, where
                // NVelocity wraps an exception thrown by a called method or getter in
                // MethodInvocationException.
                throw new TemplateException(r.Source + ": " + ex.Message, ex);
            }
            return value;
        }

        private object Evaluate(Expr e)
        {
            if (e is Literal)
                return ((Literal)e).Value;
            if (e is Reference)
                return Resolve((Reference)e);
            if (e is InterpolatedString)
            {
                StringWriter w = new StringWriter();
                Render(((InterpolatedString)e).Parts, w);
                return w.ToString();
            }
            if (e is Unary)
            {
                Unary u = (Unary)e;
                object v = Evaluate(u.Operand);
                return u.Op == "!" ? (object)!IsTrue(v) : Arithmetic("-", 0, v);
            }
            Binary b = (Binary)e;
            switch (b.Op)
            {
                case "&&":
                    return IsTrue(Evaluate(b.Left)) && IsTrue(Evaluate(b.Right));
                case "||":
                    return IsTrue(Evaluate(b.Left)) || IsTrue(Evaluate(b.Right));
            }
            object left = Evaluate(b.Left), right = Evaluate(b.Right);
            switch (b.Op)
            {
                case "==":
                    return AreEqual(left, right);
                case "!=":
                    return !AreEqual(left, right);
                case "<":
                case "<=":
                case ">":
                case ">=":
                    int? c = Compare(left, right);
                    if (c == null)
                        return false;
                    return b.Op == "<" ? c < 0 : b.Op == "<=" ? c <= 0 : b.Op == ">" ? c > 0 : c >= 0;
                default:
                    return Arithmetic(b.Op, left, right);
            }
        }

        private static bool IsTrue(object v)
        {
            return v is bool ? (bool)v : v != null;
        }

        private static bool AreEqual(object a, object b)
        {
            if (a == null || b == null)
                return a == b;
            if (MemberAccess.IsNumber(a) && MemberAccess.IsNumber(b))
                return Compare(a, b) == 0;
            if (a.GetType() == b.GetType())
                return a.Equals(b);
            return a.ToString() == b.ToString();
        }

        /// <summary>Numbers by value, otherwise through IComparable of either side; null when not comparable.</summary>
        private static int? Compare(object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (MemberAccess.IsNumber(a) && MemberAccess.IsNumber(b))
            {
                if (a is double || a is float || b is double || b is float)
                    return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            }
            try
            {
                if (a is IComparable)
                    return ((IComparable)a).CompareTo(b);
                if (b is IComparable)
                    return -((IComparable)b).CompareTo(a);
            }
            catch (ArgumentException)
            {
            }
            return null;
        }

        /// <summary>+ - * / % on numbers (whole numbers stay whole); null for anything else or division by zero.</summary>
        private static object Arithmetic(string op, object a, object b)
        {
            if (!MemberAccess.IsNumber(a) || !MemberAccess.IsNumber(b))
                return null;
            if (a is double || a is float || b is double || b is float)
            {
                double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
                if ((op == "/" || op == "%") && y == 0)
                    return null;
                switch (op)
                {
                    case "+": return x + y;
                    case "-": return x - y;
                    case "*": return x * y;
                    case "/": return x / y;
                    default: return x % y;
                }
            }
            if (a is decimal || b is decimal || a is ulong || b is ulong)
            {
                decimal x = Convert.ToDecimal(a), y = Convert.ToDecimal(b);
                if ((op == "/" || op == "%") && y == 0)
                    return null;
                switch (op)
                {
                    case "+": return x + y;
                    case "-": return x - y;
                    case "*": return x * y;
                    case "/": return x / y;
                    default: return x % y;
                }
            }
            long m = Convert.ToInt64(a), n = Convert.ToInt64(b), r;
            if ((op == "/" || op == "%") && n == 0)
                return null;
            switch (op)
            {
                case "+": r = m + n; break;
                case "-": r = m - n; break;
                case "*": r = m * n; break;
                case "/": r = m / n; break;
                default: r = m % n; break;
            }
            return r >= int.MinValue && r <= int.MaxValue ? (object)(int)r : r;
        }
    }
}
