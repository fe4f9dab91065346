/*
 * Reflection helpers that compare and print objects through their public fields and properties.
 * CurrentUsage.Feature and CurrentUsage.User use them for Equals and ToString. List members are
 * handled one element at a time, and elements that define their own Equals, such as those types,
 * recurse through Reflect again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Pribedex.License.Data.UsageTracker
{
    public static class Reflect
    {
        /// <summary>
        /// True only when get returns equal values from both objects for every member in all. An
        /// empty member set counts as equal.
        /// </summary>
        private static bool AllEqual<O,T>(O lhs, O rhs, IEnumerable<T> all, Func<T, object, object> get)
        {
            return all.All((T t) =>
            {
                object l = get(t, lhs);
                object r = get(t, rhs);
                
                return IsEqual(l, r);
            });
        }

        /// <summary>
        /// Members come from the static type T, not the runtime type. Every public property and
        /// field must match, and fields are still checked after a property mismatch.
        /// </summary>
        public static bool Compare<T>(T lhs, T rhs)
        {
            Type tc = typeof(T);

            var properties = tc.GetProperties();
            var fields = tc.GetFields();

            bool propertyResult = AllEqual(lhs, rhs, properties, (property, x) => property.GetValue(x, null));
            bool fieldResult = AllEqual(lhs, rhs, fields, (field, x) => field.GetValue(x));

            return propertyResult && fieldResult;
        }

        /// <summary>
        /// Two nulls are equal and a single null is not. Lists compare element by element; every
        /// other value uses its own Equals.
        /// </summary>
        private static bool IsEqual(object l, object r)
        {
            if (l == null && r == null) return true;
            if (l == null || r == null) return false;

            if (l is IList) return EqualList((IList)l, (IList)r);
            else return l.Equals(r);
        }

        private static bool EqualList(IList lhs, IList rhs)
        {
            if (lhs.Count != rhs.Count) return false;
            for (int i = 0; i < lhs.Count; i++)
                if (!IsEqual(lhs[i], rhs[i])) return false;
            return true;
        }

        /// <summary>
        /// Prints the type name, then "name=value" pairs for public fields and then non-indexed
        /// properties, for example "User: Name='a', StartDay=3".
        /// </summary>
        public static string ToString(Type t, object o)
        {
            string result = t.Name;
            bool first = true;
            foreach (var val in GetMembers(t, o))
            {
                string separator = first ? ": " : ", ";
                first = false;
                result += separator + $"{val.Key}={ValueToString(val.Value)}";
            }

            return result;
        }

        public static string ToString<T>(T o) where T : class
        {
            return ToString(typeof (T), o);
        }

        /// <summary>
        /// Null prints as "&lt;null&gt;" and blank strings as "&lt;empty&gt;"; other strings are
        /// quoted. A list prints its count and then each element through ToString(Type, object), as
        /// in "[2: User: ..., User: ...]".
        /// </summary>
        private static object ValueToString(object value)
        {

            if (value == null) return "<null>";
            if (value is string)
            {
                if (string.IsNullOrWhiteSpace((value as string))) return "<empty>";
                else return $"'{value}'";
            }
            if (value is IList)
            {
                IList list = (IList) value;

                string result = "[" + list.Count;
                bool first = true;
                foreach (var item in list)
                {
                    string separator = first ? ": " : ", ";
                    first = false;
                    string itemValue = item == null ? "<null>" : ToString(item.GetType(), item);
                    result += separator + itemValue;
                }

                return result + "]";
            }

            return value.ToString();
        }

        public static IEnumerable<KeyValuePair<string,object>> GetMembers(Type tc, object c)
        {
            foreach (FieldInfo field in tc.GetFields())
            {
                yield return new KeyValuePair<string, object>(field.Name, field.GetValue(c));
            }

            // Indexers, such as a string's characters, have no value without an index.
            foreach (PropertyInfo property in tc.GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                yield return new KeyValuePair<string, object>(property.Name, property.GetValue(c, null));
            }
        }

        /// <summary>
        /// Used by the Equals overrides: two nulls are equal, and an o that is null or not a T is
        /// unequal. Otherwise the members are compared as T.
        /// </summary>
        internal static bool IsEqual<T>(T lhs, object o) where T : class
        {
            if (lhs == null && o == null) return true;
            var other = o as T;
            if (other == null) return false;
            return Compare(lhs, other);
        }
    }
}
