using System.Collections.Generic;
using System.Linq;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Contexts kept across the two halves of an async call: each is stored under several hints
    /// (keys) and found by any one of them.
    /// </summary>
    public static class XTraceContextMap
    {
        private static readonly Dictionary<string, XTraceContext> _contexts = new Dictionary<string, XTraceContext>();
        private static readonly Dictionary<XTraceContext, string[]> _hints = new Dictionary<XTraceContext, string[]>();
        private static readonly object _lock = new object();

        /// <summary>
        /// False when the context is null or any hint is taken already.
        /// </summary>
        public static bool TryAdd(XTraceContext context, string[] hints)
        {
            lock (_lock)
            {
                if (context == null || hints == null || hints.Length == 0 || hints.Any(_contexts.ContainsKey))
                {
                    return false;
                }
                foreach (string hint in hints)
                {
                    _contexts[hint] = context;
                }
                _hints[context] = hints;
                return true;
            }
        }

        public static bool TryFind(string[] hints, out XTraceContext context)
        {
            lock (_lock)
            {
                foreach (string hint in hints ?? new string[0])
                {
                    if (hint != null && _contexts.TryGetValue(hint, out context))
                    {
                        return true;
                    }
                }
                context = null;
                return false;
            }
        }

        /// <summary>
        /// Removes the contexts found by the hints, under all of their hints.
        /// </summary>
        public static bool TryRemove(string[] hints)
        {
            lock (_lock)
            {
                bool removed = false;
                foreach (string hint in hints ?? new string[0])
                {
                    XTraceContext context;
                    if (hint != null && _contexts.TryGetValue(hint, out context))
                    {
                        foreach (string other in _hints[context])
                        {
                            _contexts.Remove(other);
                        }
                        _hints.Remove(context);
                        removed = true;
                    }
                }
                return removed;
            }
        }
    }
}
