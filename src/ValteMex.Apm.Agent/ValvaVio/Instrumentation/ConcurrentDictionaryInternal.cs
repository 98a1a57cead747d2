using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// IConcurrentDictionary over System.Collections.Concurrent (CLR 4 and later).
    /// </summary>
    public class ConcurrentDictionaryInternal<TKey, TValue> : ConcurrentDictionary<TKey, TValue>, IConcurrentDictionary<TKey, TValue>
    {
    }
}
