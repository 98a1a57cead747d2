using System;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// The profile span of one thread of a traced request: its place in the trace, the last
    /// snapshot and the one before it, and the snapshots left out since the last report.
    /// </summary>
    public class Profile
    {
        public Profile(string xtraceId, string edgeId, string service, int threadId)
            : this(DateTime.UtcNow, xtraceId, edgeId, service, threadId, new List<string>(), null, 0)
        {
        }

        /// <summary>
        /// previousSnapshotFunctionIds is the stack the next snapshot is compared with.
        /// </summary>
        public Profile(DateTime createdTimestamp, string xtraceId, string edgeId, string service, int threadId, List<string> snapShotsOmitted, List<function_info_t> previousSnapshotFunctionIds, long previousSnapShotTime)
        {
            CreatedTimestamp = createdTimestamp;
            XtraceId = xtraceId;
            EdgeId = edgeId;
            Service = service;
            ThreadId = threadId;
            SnapShotsOmitted = snapShotsOmitted;
            PreviousSnapshotFunctionIds = previousSnapshotFunctionIds;
            PreviousSnapShotTime = previousSnapShotTime;
        }

        public DateTime CreatedTimestamp { get; private set; }
        public string XtraceId { get; private set; }
        public string EdgeId { get; private set; }
        public string Service { get; private set; }
        public int ThreadId { get; set; }
        public List<function_info_t> Functions { get; set; }
        public List<function_info_t> PreviousSnapshotFunctionIds { get; set; }
        public long SnapshotTime { get; set; }
        public long PreviousSnapShotTime { get; set; }
        public List<string> SnapShotsOmitted { get; private set; }
    }
}
