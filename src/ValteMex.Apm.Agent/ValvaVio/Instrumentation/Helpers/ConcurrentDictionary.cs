/*
 * Implements IConcurrentDictionary with a plain Dictionary and a single lock object. Every member
 * except IsReadOnly holds that lock for its whole operation, so no two calls ever interleave.
 * Keys, Values, ToArray and the enumerator hand back copies taken under the lock, so callers can
 * use them while other threads change the dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValvaVio.Instrumentation.Helpers
{
    /// <summary>
    /// A dictionary behind one lock, for runtimes without System.Collections.Concurrent.
    /// </summary>
    public class ConcurrentDictionary<TKey, TValue> : IConcurrentDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();
        private readonly object _lock = new object();

        public bool TryAdd(TKey key, TValue val)
        {
            lock (_lock)
            {
                // On a duplicate key, TryAdd returns false and keeps the existing value.
                if (_items.ContainsKey(key))
                    return false;
                _items.Add(key, val);
                return true;
            }
        }

        public bool TryRemove(TKey key, out TValue value)
        {
            lock (_lock)
            {
                // The lookup and the removal happen under one lock, so no other thread can step in
                // between them. On a missing key, value is default and the result is false.
                return _items.TryGetValue(key, out value) && _items.Remove(key);
            }
        }

        public KeyValuePair<TKey, TValue>[] ToArray()
        {
            lock (_lock)
            {
                return _items.ToArray();
            }
        }

        public TValue this[TKey key]
        {
            // The getter throws KeyNotFoundException on an absent key; the setter adds the key or
            // replaces its value.
            get { lock (_lock) { return _items[key]; } }
            set { lock (_lock) { _items[key] = value; } }
        }

        public ICollection<TKey> Keys
        {
            // The list is copied, so keys added later are not seen in it.
            get { lock (_lock) { return _items.Keys.ToList(); } }
        }

        public ICollection<TValue> Values
        {
            get { lock (_lock) { return _items.Values.ToList(); } }
        }

        public int Count
        {
            get { lock (_lock) { return _items.Count; } }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            // Unlike TryAdd, this throws ArgumentException on a duplicate key.
            lock (_lock) { _items.Add(key, value); }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            lock (_lock) { _items.Clear(); }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // Matches only when both the key and the value are equal under the default comparers.
            lock (_lock) { return ((ICollection<KeyValuePair<TKey, TValue>>)_items).Contains(item); }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_lock) { return _items.ContainsKey(key); }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (_lock) { ((ICollection<KeyValuePair<TKey, TValue>>)_items).CopyTo(array, arrayIndex); }
        }

        public bool Remove(TKey key)
        {
            lock (_lock) { return _items.Remove(key); }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (_lock) { return ((ICollection<KeyValuePair<TKey, TValue>>)_items).Remove(item); }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_lock) { return _items.TryGetValue(key, out value); }
        }

        /// <summary>
        /// Enumerates a copy, so the dictionary may change meanwhile.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Walks a snapshot from ToArray, so changes made during enumeration neither show up in
            // it nor break it.
            return ((IEnumerable<KeyValuePair<TKey, TValue>>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
