/*
 * Renders an object graph as a single line of text. DumpObject picks a format from the runtime
 * type: numbers, dates, strings, enums and addresses print directly, while dictionaries and other
 * sequences recurse into their entries. Any other object prints through its own ToString override
 * if it has one, or else as its public readable properties. Per-type reflection results are cached
 * in concurrent dictionaries shared by all threads. A thread-static list of objects being dumped
 * structurally turns a cycle through properties into "<cycle>".
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Obvilin.ProviderInterface;

#pragma warning disable 1591

namespace Obvilin.RemoteStatus.Client.Common
{
    internal static class ObjectDumper
    {
        internal static string DumpObjectToString(object obj)
        {
            var sb = new StringBuilder();
            DumpObject(obj, sb);
            return sb.ToString();
        }

        internal static void DumpObject(object obj, StringBuilder sb)
        {
            if (obj == null)
            {
                sb.Append("<null>");
                return;
            }
            if (obj is decimal)
            {
                sb.Append((decimal)obj);
                return;
            }
            if (obj is int)
            {
                sb.Append((int)obj);
                return;
            }
            if (obj is DateTime)
            {
                // Invariant culture and a fixed pattern give the same text on every machine, to
                // whole seconds; fractional seconds and DateTimeKind are not shown.
                sb.Append(((DateTime)obj).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                return;
            }
            // Strings must be caught before the IEnumerable check, or they would print as a list
            // of characters.
            var str = obj as string;
            if (str != null)
            {
                sb.Append('"');
                // Backslashes are doubled first so the backslashes added for quotes are not
                // doubled again; a"b\c prints as "a\"b\\c".
                sb.Append(str.Replace("\\", "\\\\").Replace("\"", "\\\""));
                sb.Append('"');
                return;
            }
            // IDictionary is also IEnumerable, so it is tested first to get key => value pairs
            // rather than raw DictionaryEntry items.
            var dict = obj as IDictionary;
            if (dict != null)
            {
                DumpDictionary(dict, sb);
                return;
            }
            var enumerable = obj as IEnumerable;
            if (enumerable != null)
            {
                DumpEnumerable(enumerable, sb);
                return;
            }
            var range = obj as IPRange;
            if (range != null)
            {
                sb.Append(range);
                return;
            }
            var ip = obj as IPAddress;
            if (ip != null)
            {
                sb.Append(ip);
                return;
            }
            var enumeration = obj as Enum;
            if (enumeration != null)
            {
                sb.Append(enumeration);
                return;
            }
            // Only objects that matched no case above reach here.
            DumpObjectToStringOrStructurally(obj, sb);
        }

        /// <summary>
        /// Maps each type to whether its public parameterless ToString is declared somewhere other
        /// than Object, Enum or ValueType.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, bool> _hasOverriddenToString = new ConcurrentDictionary<Type, bool>();

        private static bool HasOverriddenToString(Type type)
        {
            // The returned method is the most derived override, so its DeclaringType shows where
            // the behaviour really lives; a null result counts as no override.
            var toStringMethod = type.GetMethod("ToString", Type.EmptyTypes);
            if (toStringMethod == null)
                return false;
            var declaringType = toStringMethod.DeclaringType;
            // The ToString supplied by ValueType or Object only gives the type name, so such types
            // are dumped structurally instead.
            if (declaringType != _objectType && declaringType != _enumType && declaringType != _valueType)
                return true;
            return false;
        }

        private static readonly Type _objectType = typeof(Object);
        private static readonly Type _enumType = typeof(Enum);
        private static readonly Type _valueType = typeof(ValueType);

        private static void DumpObjectToStringOrStructurally(object o, StringBuilder sb)
        {
            // GetOrAdd may run the factory more than once for one type under concurrent calls;
            // that is harmless because the result depends only on the type.
            if (_hasOverriddenToString.GetOrAdd(o.GetType(), HasOverriddenToString))
            {
                sb.Append(o.ToString());
                return;
            }
            DumpObjectStructurally(o, sb);
        }

        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _publicProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        private static PropertyInfo[] PropertiesOfType(Type type)
        {
            // Sorted by name so the output order is stable, since GetProperties does not promise
            // any order. Indexers are left out, as they cannot be read without an index.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                       .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                       .OrderBy(p => p.Name)
                       .ToArray();
        }

        /// <summary>
        /// The objects being dumped structurally on this thread, outermost first.
        /// </summary>
        [ThreadStatic]
        private static List<object> _objectsBeingDumped;

        private static void DumpObjectStructurally(object o, StringBuilder sb)
        {
            // An object met again inside its own properties is a back-reference, shown as such
            // instead of being dumped again without end.
            var objectsBeingDumped = _objectsBeingDumped ?? (_objectsBeingDumped = new List<object>());
            // Reference equality is used, so distinct objects that compare equal are still dumped
            // in full; the scan is linear in the nesting depth.
            if (objectsBeingDumped.Any(d => ReferenceEquals(d, o)))
            {
                sb.Append("<cycle>");
                return;
            }
            objectsBeingDumped.Add(o);

            // For a type with A=1 and B="x" this writes <TypeName A=1, B="x">; with no properties
            // it writes <TypeName >.
            var properties = _publicProperties.GetOrAdd(o.GetType(), PropertiesOfType);
            sb.Append('<');
            sb.Append(o.GetType().Name);
            sb.Append(' ');
            bool first = true;
            try
            {
                foreach (var prop in properties)
                {
                    if (first)
                        first = false;
                    else sb.Append(", ");
                    sb.Append(prop.Name);
                    sb.Append('=');
                    // An exception from a getter propagates to the caller, but the finally block
                    // below still removes this object.
                    DumpObject(prop.GetValue(o, null), sb);
                }
            }
            finally
            {
                // Pushes and pops nest, so the last entry is always this object; removing it lets
                // the same object appear again elsewhere without being taken for a cycle.
                objectsBeingDumped.RemoveAt(objectsBeingDumped.Count - 1);
            }
            sb.Append('>');
        }

        private static void DumpDictionary(IDictionary dict, StringBuilder sb)
        {
            sb.Append('{');
            bool first = true;
            // Keys and values are dumped recursively, giving for example {"a" => 1, "b" =>
            // <null>}.
            var dictEnumerator = dict.GetEnumerator();
            while (dictEnumerator.MoveNext())
            {
                if (first)
                    first = false;
                else sb.Append(", ");
                DumpObject(dictEnumerator.Key, sb);
                sb.Append(" => ");
                DumpObject(dictEnumerator.Value, sb);
            }
            // IDictionaryEnumerator does not extend IDisposable, so disposal is checked at run
            // time, as foreach would do.
            var disposable = dictEnumerator as IDisposable;
            if (disposable != null)
                disposable.Dispose();
            sb.Append('}');
        }

        private static void DumpEnumerable(IEnumerable enumerable, StringBuilder sb)
        {
            sb.Append('[');
            bool first = true;
            // Each element is dumped recursively; a list holding 1 and null prints as [1, <null>],
            // and an empty one as [].
            foreach (var o in enumerable)
            {
                if (first)
                    first = false;
                else sb.Append(", ");
                DumpObject(o, sb);
            }
            sb.Append(']');
        }
    }
}
