/*
 * Backs the inherited profiled-thread and ended-task maps with concurrent dictionaries, and makes
 * the per-thread profile maps concurrent too.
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
        /// Each call returns a fresh, empty int-to-Profile map.
        /// </summary>
        public override IConcurrentDictionary<int, Profile> GetNewProfileThreadDictionary()
        {
            return new ConcurrentDictionaryInternal<int, Profile>();
        }
    }
}
