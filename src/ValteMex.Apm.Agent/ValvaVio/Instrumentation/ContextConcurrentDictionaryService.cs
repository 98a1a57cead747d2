/*
 * Overrides the base service's factory so it returns a new concurrent string-to-bool dictionary.
 */
namespace ValvaVio.Instrumentation
{
    public class ContextConcurrentDictionaryService : ContextDictionaryService
    {
        public override IConcurrentDictionary<string, bool> GetConcurrentDictionary()
        {
            return new ConcurrentDictionaryInternal<string, bool>();
        }
    }
}
