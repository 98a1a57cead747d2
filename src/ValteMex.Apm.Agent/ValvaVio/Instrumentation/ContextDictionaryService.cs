/*
 * Returns a new, empty string-to-bool concurrent dictionary on each call; subclasses can override
 * this to supply their own.
 */
using System.Collections.Concurrent;

namespace ValvaVio.Instrumentation
{
    public class ContextDictionaryService
    {
        public virtual IConcurrentDictionary<string, bool> GetConcurrentDictionary()
        {
            return new ValvaVio.Instrumentation.Helpers.ConcurrentDictionary<string, bool>();
        }
    }

}
