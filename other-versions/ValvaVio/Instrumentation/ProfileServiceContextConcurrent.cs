/*
 * Configures a profiler service context to store profiles and ended task ids in concurrent
 * dictionaries, including each per-thread dictionary it creates.
 */
using System;

namespace ValvaVio.Instrumentation
{
    public class ProfileServiceContextConcurrent : ProfilerServiceContext
    {
        public ProfileServiceContextConcurrent()
        {
            _profiledThreads = new ConcurrentDictionaryInternal<Guid, IConcurrentDictionary<int, Profile>>();
            _endedTaskIds = new ConcurrentDictionaryInternal<Guid, string>();
        }

        /// <summary>
        /// Each call builds a new, empty dictionary rather than reusing one.
        /// </summary>
        public override IConcurrentDictionary<int, Profile> GetNewProfileThreadDictionary()
        {
            return new ConcurrentDictionaryInternal<int, Profile>();
        }
    }
}
