using System;
using System.Collections.Generic;

namespace Obvilin.ClientCommon
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value stored under the key, or the type's default when the key is absent; a null
        /// key reads as absent.
        /// </summary>
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            if (key == null || !dictionary.TryGetValue(key, out value))
            {
                return default(TValue);
            }
            return value;
        }

        /// <summary>
        /// The value stored under the key; when absent, the factory makes it and it is stored first.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            TValue value;
            if (!dictionary.TryGetValue(key, out value))
            {
                value = valueFactory(key);
                dictionary[key] = value;
            }
            return value;
        }
    }
}
