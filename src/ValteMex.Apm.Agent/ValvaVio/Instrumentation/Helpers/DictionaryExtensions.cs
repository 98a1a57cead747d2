using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Helpers
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Adds the key, or replaces its value.
        /// </summary>
        public static void Put<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }

        /// <summary>
        /// The key's value, or the default when the key is absent.
        /// </summary>
        public static TValue Get<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            dictionary.TryGetValue(key, out value);
            return value;
        }
    }
}
