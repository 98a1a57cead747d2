/*
 * Keeps two tables keyed by trace Guid: one maps each trace to its own table of thread id to
 * Profile, and the other maps each ended trace to an xtrace id. A trace's inner table must first
 * be registered through AddProfiledThread, usually with one made by GetNewProfileThreadDictionary.
 * Until then, the span methods return false, null or 0 for that trace. Removals use TryRemove, so
 * each profile or ended mark goes to only one caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// The profiled requests: per trace (AoTraceId), the profile span of each of its threads,
    /// and the traces whose request has ended. These tables are lock-based; a subclass may put
    /// concurrent ones in their place.
    /// </summary>
    public class ProfilerServiceContext
    {
        protected IConcurrentDictionary<Guid, IConcurrentDictionary<int, Profile>> _profiledThreads = new Helpers.ConcurrentDictionary<Guid, IConcurrentDictionary<int, Profile>>();
        protected IConcurrentDictionary<Guid, string> _endedTaskIds = new Helpers.ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Virtual, so a subclass chooses the inner table type; the result is meant for
        /// AddProfiledThread.
        /// </summary>
        public virtual IConcurrentDictionary<int, Profile> GetNewProfileThreadDictionary()
        {
            return new Helpers.ConcurrentDictionary<int, Profile>();
        }

        private IConcurrentDictionary<int, Profile> GetSpans(Guid aoTraceId)
        {
            IConcurrentDictionary<int, Profile> spans;
            return _profiledThreads.TryGetValue(aoTraceId, out spans) ? spans : null;
        }

        /// <summary>
        /// False when the trace already has a table, and the existing table is kept.
        /// </summary>
        public bool AddProfiledThread(Guid aoTraceId, IConcurrentDictionary<int, Profile> profileSpans)
        {
            return _profiledThreads.TryAdd(aoTraceId, profileSpans);
        }

        public bool RemoveProfiledThread(Guid aoTraceId)
        {
            IConcurrentDictionary<int, Profile> spans;
            return _profiledThreads.TryRemove(aoTraceId, out spans);
        }

        public bool AddProfiledThreadSpan(Guid aoTraceId, int threadId, Profile profileSpan)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            // Gives false for an unregistered trace, and for a thread that already has a span,
            // which then stays in place.
            return spans != null && spans.TryAdd(threadId, profileSpan);
        }

        /// <summary>
        /// Counts traces in the outer table, not threads; GetProfilerThreadsCountTrace counts the
        /// threads of one trace.
        /// </summary>
        public int GetProfilerThreadCount()
        {
            return _profiledThreads.Count;
        }

        public bool CheckProfileKey(Guid aoTraceId)
        {
            return _profiledThreads.ContainsKey(aoTraceId);
        }

        /// <summary>
        /// A copy of both levels, for the sampler to go through while requests change the tables.
        /// </summary>
        public IDictionary<Guid, IDictionary<int, Profile>> GetClone()
        {
            // Each level is turned into an array and then into a new Dictionary, but the Profile
            // values are the same instances the tables hold.
            return _profiledThreads.ToArray().ToDictionary(trace => trace.Key, trace => (IDictionary<int, Profile>)trace.Value.ToArray().ToDictionary(span => span.Key, span => span.Value));
        }

        public bool CheckRemoveEndTaskKey(Guid aoTraceId)
        {
            string xTraceId;
            // True only for the caller that removes the mark, so an ended trace is acted on once.
            return _endedTaskIds.TryRemove(aoTraceId, out xTraceId);
        }

        public Profile TryGetAndRemoveProfileSpan(Guid aoTraceId, int threadId)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            Profile profile;
            // Null when the trace or thread is missing, or when another caller removed the span
            // first.
            return spans != null && spans.TryRemove(threadId, out profile) ? profile : null;
        }

        public Profile TryGetAndRemoveFirstProfileSpan(Guid aoTraceId)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            if (spans == null)
            {
                return null;
            }
            // Loops over an array copy, so removing from spans inside the loop is allowed; if one
            // key is already gone, the next is tried.
            foreach (KeyValuePair<int, Profile> span in spans.ToArray())
            {
                Profile profile;
                if (spans.TryRemove(span.Key, out profile))
                {
                    return profile;
                }
            }
            return null;
        }

        public bool CheckProfileThreadKey(Guid aoTraceId, int threadId)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            return spans != null && spans.ContainsKey(threadId);
        }

        /// <summary>
        /// Replaces the thread's span only while the trace and the thread are still profiled.
        /// </summary>
        public bool CheckSetProfiledThreadSpan(Guid aoTraceId, int threadId, Profile profileSpan)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            // A null profile is refused, and an absent thread is not added here;
            // AddProfiledThreadSpan does that.
            if (spans == null || profileSpan == null || !spans.ContainsKey(threadId))
            {
                return false;
            }
            spans[threadId] = profileSpan;
            return true;
        }

        public bool AddEndedTask(Guid aoTraceId, string xTraceId)
        {
            // False when the trace is already marked ended, and the first xTraceId is kept.
            return _endedTaskIds.TryAdd(aoTraceId, xTraceId);
        }

        /// <summary>
        /// The trace's spans that have sent their entry event.
        /// </summary>
        public int GetProfilerThreadEdgeSetCount(TracingScope scope, Guid aoTraceId)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            // Counts spans whose EdgeId is neither null nor empty; for example, spans with EdgeIds
            // "", "abc" and null give 1, and a missing trace gives 0.
            int count = spans == null ? 0 : spans.ToArray().Count(span => !string.IsNullOrEmpty(span.Value.EdgeId));
            scope.TraceFormat(TracingScope.LogLevel.Trace, 0, "ProfilerServiceContext: {0} of the spans of {1} have an edge.", count, aoTraceId);
            return count;
        }

        public int GetProfilerThreadsCountTrace(Guid aoTraceId)
        {
            IConcurrentDictionary<int, Profile> spans = GetSpans(aoTraceId);
            // Zero both for a missing trace and for one whose table is empty.
            return spans == null ? 0 : spans.Count;
        }
    }
}
