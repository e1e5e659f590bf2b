// Part of the NVelocity stand-in: finds and calls the .NET members a template reference names.
// A value's public instance and static members are both reachable; for a System.Type put into
// the context the static members of that type come first. Names match exactly, else in any case.
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace NVelocity
{
    internal static class MemberAccess
    {
        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        private const BindingFlags StaticMember = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// $x.Name: a property or field, else a dictionary entry, else the indexer x["Name"];
        /// null when there is none.
        /// </summary>
        public static object GetProperty(object target, string name)
        {
            object value;
            Type type = target as Type;
            if (type != null && TryGetValue(type, null, name, StaticMember, out value))
                return value;
            if (TryGetValue(target.GetType(), target, name, AnyMember, out value))
                return value;
            return Index(target, name);
        }

        /// <summary>$x.Name(args): the method whose parameters take the arguments best; null when there is none.</summary>
        public static object Call(object target, string name, object[] args)
        {
            object result;
            Type type = target as Type;
            if (type != null && TryCall(type, null, name, args, StaticMember, out result))
                return result;
            TryCall(target.GetType(), target, name, args, AnyMember, out result);
            return result;
        }

        /// <summary>$x[key]: an array or dictionary element or an indexer; null when there is none.</summary>
        public static object Index(object target, object key)
        {
            Array array = target as Array;
            if (array != null)
                return IsNumber(key) && !(key is double || key is float || key is decimal) ? array.GetValue(Convert.ToInt64(key)) : null;
            IDictionary dictionary = target as IDictionary;
            if (dictionary != null)
                return key != null && dictionary.Contains(key) ? dictionary[key] : null;
            PropertyInfo best = null;
            object bestKey = null;
            int bestCost = int.MaxValue;
            foreach (PropertyInfo p in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                ParameterInfo[] parameters = p.GetIndexParameters();
                if (parameters.Length != 1 || p.GetGetMethod() == null)
                    continue;
                object converted;
                int cost = ConvertArgument(key, parameters[0].ParameterType, out converted);
                if (cost >= 0 && cost < bestCost)
                {
                    best = p;
                    bestKey = converted;
                    bestCost = cost;
                }
            }
            return best == null ? null : Invoke(best.GetGetMethod(), target, new object[] { bestKey });
        }

        public static bool IsNumber(object o)
        {
            return o != null && IsNumberType(o.GetType());
        }

        private static bool IsNumberType(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return !t.IsEnum;
                default:
                    return false;
            }
        }

        private static bool TryGetValue(Type type, object target, string name, BindingFlags flags, out object value)
        {
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                foreach (PropertyInfo p in type.GetProperties(flags))
                    if (string.Equals(p.Name, name, comparison) && p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null)
                    {
                        value = Invoke(p.GetGetMethod(), target, null);
                        return true;
                    }
                foreach (FieldInfo f in type.GetFields(flags))
                    if (string.Equals(f.Name, name, comparison))
                    {
                        value = f.GetValue(f.IsStatic ? null : target);
                        return true;
                    }
            }
            value = null;
            return false;
        }

        private static bool TryCall(Type type, object target, string name, object[] args, BindingFlags flags, out object result)
        {
            foreach (StringComparison comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                MethodInfo best = null;
                object[] bestArgs = null;
                int bestCost = int.MaxValue;
                foreach (MethodInfo m in type.GetMethods(flags))
                {
                    if (!string.Equals(m.Name, name, comparison) || m.IsGenericMethodDefinition)
                        continue;
                    object[] converted;
                    int cost = Bind(m.GetParameters(), args, out converted);
                    if (cost >= 0 && cost < bestCost)
                    {
                        best = m;
                        bestArgs = converted;
                        bestCost = cost;
                    }
                }
                if (best != null)
                {
                    result = Invoke(best, best.IsStatic ? null : target, bestArgs);
                    return true;
                }
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Converts the arguments for the parameters (a params array takes the rest); returns how
        /// far they had to be converted, or -1 when they do not fit.
        /// </summary>
        private static int Bind(ParameterInfo[] parameters, object[] args, out object[] converted)
        {
            int n = parameters.Length;
            converted = new object[n];
            int cost = 0;
            if (args.Length == n)
            {
                for (int i = 0; i < n && cost >= 0; i++)
                    cost = Add(cost, ConvertArgument(args[i], parameters[i].ParameterType, out converted[i]));
                if (cost >= 0)
                    return cost;
            }
            if (n == 0 || args.Length < n - 1 || !parameters[n - 1].IsDefined(typeof(ParamArrayAttribute), false))
                return -1;
            cost = 1;
            for (int i = 0; i < n - 1 && cost >= 0; i++)
                cost = Add(cost, ConvertArgument(args[i], parameters[i].ParameterType, out converted[i]));
            Type element = parameters[n - 1].ParameterType.GetElementType();
            Array rest = Array.CreateInstance(element, args.Length - n + 1);
            for (int i = 0; i < rest.Length && cost >= 0; i++)
            {
                object item;
                cost = Add(cost, ConvertArgument(args[n - 1 + i], element, out item));
                if (cost >= 0)
                    rest.SetValue(item, i);
            }
            converted[n - 1] = rest;
            return cost;
        }

        private static int Add(int cost, int more)
        {
            return more < 0 ? -1 : cost + more;
        }

        /// <summary>
        /// 0 when the value is of the type, 1 when it is a subtype, 2 when a number converts
        /// without loss of its fraction, -1 when it does not fit.
        /// </summary>
        private static int ConvertArgument(object value, Type type, out object converted)
        {
            converted = value;
            if (type.IsByRef)
                return -1;
            if (value == null)
                return !type.IsValueType || Nullable.GetUnderlyingType(type) != null ? 0 : -1;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value.GetType() == type ? 0 : 1;
            if (!IsNumber(value) || !IsNumberType(type))
                return -1;
            bool fraction = value is double || value is float || value is decimal;
            bool whole = !(type == typeof(double) || type == typeof(float) || type == typeof(decimal));
            if (fraction && whole)
                return -1;
            try
            {
                converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return 2;
            }
            catch (OverflowException)
            {
                return -1;
            }
        }

        private static object Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // The member's own exception is rethrown with its stack trace kept. NVelocity
                // instead wraps exceptions from invoked methods in a MethodInvocationException.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
