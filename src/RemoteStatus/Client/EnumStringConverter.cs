/*
 * Converts values of T to strings and back using two dictionaries built from one table, and falls
 * back to a fixed default value or its string whenever a lookup misses.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvilin.RemoteStatus.Client
{
    internal class EnumStringConverter<T>
    {
        private readonly Dictionary<T, string> _enumToString;
        private readonly Dictionary<string, T> _stringToEnum;
        private readonly T _defaultEnum;
        private readonly string _defaultString;

        public EnumStringConverter(Dictionary<T, string> convertDictionary, T defaultValue)
        {
            _enumToString = convertDictionary;
            // The reverse map is built by swapping each pair, so two values sharing the same
            // string make ToDictionary throw.
            _stringToEnum = convertDictionary.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
            _defaultEnum = defaultValue;
            // The default value must be a key in the table, or this indexer throws and the
            // converter is never built.
            _defaultString = _enumToString[defaultValue];
        }

        public T LookupOrDefault(string str)
        {
            // Null is handled here because Dictionary.TryGetValue throws on a null key; string
            // matching after this is exact and case-sensitive.
            if (str == null)
            {
                return _defaultEnum;
            }

            T t;
            if (_stringToEnum.TryGetValue(str, out t))
            {
                return t;
            }
            else
            {
                return _defaultEnum;
            }
        }

        public string LookupOrDefault(T t)
        {
            string str;
            if (_enumToString.TryGetValue(t, out str))
            {
                return str;
            }
            else
            {
                return _defaultString;
            }
        }
    }
}
