using ValvaVio.Instrumentation;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Dictionary with concurrent add, remove and snapshot operations.
    /// </summary>
    public interface IConcurrentDictionary<TKey,TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Adds the key and value if the key is not present yet.
        /// </summary>
        ///<param name="key">Key to add to dictionary</param>
        ///<param name="val">Value to add to dictionary</param>
        bool TryAdd(TKey key, TValue val);

        /// <summary>
        /// Removes the key if present.
        /// </summary>
        ///<param name="key">Key to remove from dictionary</param>
        ///<param name="value">Value removed from dictionary</param>
        bool TryRemove(TKey key, out TValue value);

        /// <summary>
        /// Copies the key-value pairs into an array.
        /// </summary>
        KeyValuePair<TKey, TValue>[] ToArray();
    }
}
