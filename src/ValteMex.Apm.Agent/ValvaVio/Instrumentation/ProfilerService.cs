/*
 * Samples the call stacks of threads that serve traced requests and reports how those stacks
 * change as profile events. Request-side calls only register, move or mark entries in a shared
 * ProfilerServiceContext. That context is keyed first by trace Guid and then by Win32 thread id. A
 * single background thread, started by StartProfilerService, runs SampleThreads: each tick it
 * clones that map, requests a snapshot per thread from AbstractOboeManaged, resolves new function
 * ids to names, and reports entry, change or exit events. Thread id 0 is a parking slot for a span
 * whose request is not on a thread. Span calls return false until the sampler thread itself has
 * set the status to Running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation
{
    // A basic profiler that samples based on a timer and aggregates the result.

    public class ProfilerService
    {
        /// <summary>
        /// StartProfilerService moves Uninitialized to Stopped, the sampler thread sets Running,
        /// and StopProfilerService goes through Stopping to Stopped. Nothing here sets
        /// Uninitialized again, so the service can be started only once.
        /// </summary>
        enum Status
        {
            Uninitialized = 0,
            Paused = 1,
            Running = 2,
            Stopping = 3,
            Stopped = 4
        }

        /// <summary>
        /// Written by the control calls and by the sampler thread, and read by request threads.
        /// StartProfileSpan, SuspendProfileSpan and ResumeProfileSpan do nothing unless it is
        /// Running.
        /// </summary>
        private static Status _status = Status.Uninitialized;

        /// <summary>
        /// Holds every profiled trace, its per-thread Profile entries and the marks set by
        /// EndProfileSpan. It is chosen once in the static constructor and shared by request
        /// threads and the sampler.
        /// </summary>
        private static ProfilerServiceContext _context;

        /// <summary>
        /// Cache from function id to resolved class and method names, filled from
        /// RequestFunctionNames and used only inside SampleThreads. It is replaced by an empty
        /// dictionary once it holds more than MAX_FUNCTION_IDS entries.
        /// </summary>
        private static Dictionary<double, function_name_info_t> _functionIds = new Dictionary<double, function_name_info_t>();
        /// <summary>
        /// RequestSnapshot result codes that get special handling; a result of zero or below means
        /// a stack was captured, and any other value leaves the span's stored frames as they were.
        /// </summary>
        private const int SNAP_SHOT_RESULT_SUSPENDED = 2; // THREAD_SUSPENDED
        private const int SNAP_SHOT_RESULT_UNMANAGED = 4; // FUNCTION_NOMANAGED_CODE
        private const int SNAP_SHOT_RESULT_UNSAFE = 5; // FUNCTION_SNAPSHOT_UNSAFE
        /// <summary>
        /// Pseudo function ids stored as the single frame of a snapshot without a managed stack; at
        /// report time they print as "UNMANAGED CODE" and "SNAPSHOT NOT TAKEN" instead of being
        /// looked up.
        /// </summary>
        private const double FUNCTION_UNMANAGED = -4;
        private const double FUNCTION_SNAPSHOT_UNSAFE = -5;

        /// <summary>
        /// The sampler thread running SampleThreads; StopProfilerService joins it.
        /// </summary>
        private static Thread _sampleProfiler;
        internal static TracingScope Scope = new TracingScope(InstallerConstants.OpenTelemetry ? "Instrumentation.ProfilerService" : "ValvaVio.Instrumentation.ProfilerService", TracingScope.EVENT_ID_TYPE_PROFILE_SERVICE);

        /// <summary>
        /// Milliseconds: SampleThreads subtracts elapsed Stopwatch milliseconds from the effective
        /// interval and sleeps for the rest. -1 for the remote value means none has been found yet;
        /// once found it is kept until another value arrives.
        /// </summary>
        private static int _localSampleInterval = 0; // interval between thread sampling
        private static int _remoteSampleInterval = -1; // remote set value
        /// <summary>
        /// -1 means no cap on concurrently profiled traces; StartProfilerService overwrites it only
        /// with a positive maximum.
        /// </summary>
        private static int _activeProfileCount = -1;

        /// <summary>
        /// Key under which a trace parks a span whose request has left its thread; the sampler
        /// never snapshots this key and the reporting pass skips it.
        /// </summary>
        private const int SUSPENDED_THREAD_ID = 0; // threadid used for suspended profile spans
        private const int MAX_REPORTED_FRAME_DEPTH = 400;
        private const int MAX_FUNCTION_IDS = 500;
        /// <summary>
        /// MinValue makes the first read of ProfilingInterval query the remote value.
        /// </summary>
        private static DateTime _lastSettingsCheck = DateTime.MinValue;
        private const int SETTING_CHECK_INTERVAL = 60; // seconds
        /// <summary>
        /// A span whose CreatedTimestamp plus this many minutes is before DateTime.UtcNow causes
        /// its whole trace to be dropped without an exit event.
        /// </summary>
        private const int PROFILE_EXPIRY_MINUTES = 4;

        /// <summary>
        /// If the .NET 4 helper assembly loads, the concurrent context is created from it by type
        /// name, and any exception while creating or casting falls back to the plain
        /// ProfilerServiceContext. Without that assembly the plain context is used directly.
        /// </summary>
        static ProfilerService()
        {

            Assembly asm = Invokers.LoadAssemblyNet40();
            if (asm != null)
            {
                try
                {

                    object tmp = asm.CreateInstance("ValvaVio.Instrumentation.ProfileServiceContextConcurrent");
                    Scope.Trace(TracingScope.LogLevel.Info, 0, "Profile Service Context Concurrent Loaded");

                    _context = (ProfilerServiceContext)tmp;
                }
                catch (Exception err)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "Profile Service Context Concurrent not laoded: error: {0}", err.Message);
                    _context = new ProfilerServiceContext();
                }
            }
            else
            {
                Scope.Trace(TracingScope.LogLevel.Info, 0, "Profile Service Context Loaded");
                _context = new ProfilerServiceContext();
            }
        }

        private static ProfilerServiceContext GetProfileContext()
        {
            return _context;
        }


        /// <summary>
        /// Registers a trace with its thread-to-span dictionary; the result is the context's add
        /// result.
        /// </summary>
        public static bool ProfiledThreadsAddItem(Guid aoTraceId, IConcurrentDictionary<int, Profile> profileSpans)
        {
            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiling service adding profile spans aotraceid: {0}", aoTraceId);
            return GetProfileContext().AddProfiledThread(aoTraceId, profileSpans);
        }

        public static bool ProfiledThreadsRemoveItem(Guid aoTraceId)
        {
            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiling service removing profile spans aotraceid: {0}", aoTraceId);
            return GetProfileContext().RemoveProfiledThread(aoTraceId);
        }

        /// <summary>
        /// Stores a span under one thread key of a registered trace, both to park it at
        /// SUSPENDED_THREAD_ID and to bind it to a resumed thread. profileSpan must be non-null,
        /// since its fields are read for the log line first.
        /// </summary>
        public static bool ProfiledThreadsAddProfileSpan(Guid aoTraceId, int threadId, Profile profileSpan)
        {
            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiling service adding profile spans aotraceid: {0} threadid{1} xtrace{2} edgeid{3}", aoTraceId, threadId, profileSpan.XtraceId, profileSpan.EdgeId);
            return GetProfileContext().AddProfiledThreadSpan(aoTraceId, threadId, profileSpan);
        }

        /// <summary>
        /// True only once the sampler thread has entered its loop, so it can still be false just
        /// after StartProfilerService returned true.
        /// </summary>
        public static bool ProfileServiceRunning
        {
            get
            {
                return _status == Status.Running;
            }
        }
        /// <summary>
        /// At most once every SETTING_CHECK_INTERVAL seconds this asks for a remote value, then
        /// returns the larger of local and remote, ignoring a negative remote. Example: local 20
        /// with remote 50 gives 50, local 100 with remote 50 gives 100, and with remote still -1
        /// the local value is returned.
        /// </summary>
        private static int ProfilingInterval
        {
            get
            {
                // The check time is updated even when no remote value is found, so a missing
                // setting is asked for again only after another 60 seconds.
                if (_lastSettingsCheck.Add(new TimeSpan(0, 0, 0, SETTING_CHECK_INTERVAL)) < DateTime.UtcNow)
                {
                    int remoteValue;
                    bool remoteFound = AbstractOboeManaged.Instance.ProfilingInterval(out remoteValue);
                    _lastSettingsCheck = DateTime.UtcNow;
                    if (remoteFound)
                    {
                        _remoteSampleInterval = remoteValue;
                    }
                }
                if (_remoteSampleInterval >= 0 && _localSampleInterval < _remoteSampleInterval)
                {
                    return _remoteSampleInterval;
                }
                return _localSampleInterval;
            }
        }

        /// <summary>
        /// frequency is the local interval in milliseconds and must be positive. maximumActiveCount
        /// caps concurrently profiled traces, and zero or below means no cap. Returns false when
        /// already initialized or when frequency is not positive.
        /// </summary>
        public static bool StartProfilerService(int frequency, int maximumActiveCount)
        {
            if (_status != Status.Uninitialized)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Profiling service is already initialized, ignore start operation. Current status: {0}", _status);
                return false;
            }

            // default to stopped state
            _status = Status.Stopped;

            // The status was already set to Stopped above, so a rejected frequency still uses up
            // the single allowed start.
            if (frequency <= 0)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Profiling service paused as frequency isn't greater than zero: {0}", frequency);
                return false;
            }
            // The new thread sets Running itself when SampleThreads begins, not here.
            _sampleProfiler = new Thread(new ThreadStart(SampleThreads));
            _localSampleInterval = frequency; // initialize interval
            if (maximumActiveCount > 0)
            {
                _activeProfileCount = maximumActiveCount;
            }
            _sampleProfiler.IsBackground = true; // make sure this thread doesn't stop process.
            _sampleProfiler.Start();
            Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Profiling service started with initial interval: {0}", frequency);

            return true;
        }

        /// <summary>
        /// Sets Stopping and waits for the sampler. The loop reads the status only at the top of
        /// each pass, so Join returns once the current pass finishes, including any sleep in it.
        /// Returns false when never started or already stopped; exceptions are logged and return
        /// false.
        /// </summary>
        public static bool StopProfilerService()
        {
            try
            {
                if (_status == Status.Stopped || _status == Status.Uninitialized)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Profiling service is wasn't initialized or is stopped, ignore stop operation. Current status: {0}", _status);
                    return false;
                }

                _status = Status.Stopping;
                if (_sampleProfiler != null)
                {
                    _sampleProfiler.Join();
                }
                _status = Status.Stopped;
                Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "StopProfilerService - profiling stopped");

                return true;
            }
            catch (Exception err)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Profiling service error during when the service was stopped: {0}", err.Message);
                Scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Profiling service error during when the service was stopped: {0}", err.StackTrace);


                return false;
            }
        }

        /// <summary>
        /// Refuses (false) unless the sampler is Running, the id is set, the cap is not reached and
        /// the trace is not yet registered. Otherwise it registers a new thread dictionary holding
        /// one span keyed by the calling Win32 thread id. Any exception is logged and returns
        /// false.
        /// </summary>
        public static bool StartProfileSpan(Guid? aoTraceId, String xTraceId, String service)
        {

            try
            {
                if (_status != Status.Running || aoTraceId == null)
                {
                    return false;
                }
                int previousProfileCount = GetProfileContext().GetProfilerThreadCount();
                // Example: with a cap of 3 and three traces registered, previousProfileCount is 3
                // and the new trace is refused.
                if (_activeProfileCount > 0 && previousProfileCount >= _activeProfileCount)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Too many profiles being processed: current count: {0}", previousProfileCount);
                    return false;
                }
                int threadId = TracingScope.GetCurrentWin32ThreadId();

                // An id already registered is continued through ResumeProfileSpan; starting it
                // again is refused.
                if (GetProfileContext().CheckProfileKey((Guid)aoTraceId))
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiling span already started:{0} xtraceid:{1}", (Guid)aoTraceId, xTraceId);
                    return false;
                }

                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiling span started:{0} xtraceid:{1} threadid:{2}", (Guid)aoTraceId, xTraceId, threadId);

                IConcurrentDictionary<int, Profile> profileSpans = GetProfileContext().GetNewProfileThreadDictionary();

                // The empty edge id marks a span with no entry event yet; the reporting pass sends
                // CreateProfileEntryEvent for it on its first non-empty snapshot.
                profileSpans.TryAdd(threadId, new Profile(xTraceId, string.Empty, service, threadId));

                bool added = ProfiledThreadsAddItem((Guid)aoTraceId, profileSpans);

                if (!added)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiling span was not added to list:{0} xtraceid:{1} threadid:{2}", (Guid)aoTraceId, xTraceId, threadId);
                }
                return added;
            }
            catch (Exception)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "Error in start profile span: {0}", xTraceId);
                return false;
            }
        }

        /// <summary>
        /// Each pass works on a clone of the context so request threads can register, suspend or
        /// end spans meanwhile, and changes go back through context calls. A pass takes snapshots
        /// while handling ended, expired and suspended spans, then resolves uncached function ids,
        /// then reports per-thread changes. After that it sleeps for the rest of the interval.
        /// Errors inside a pass are logged and the loop continues.
        /// </summary>
        private static void SampleThreads()
        {
            try
            {

                _status = Status.Running;
                // Milliseconds by which the previous pass overran the interval, attached as
                // IntervalWait to snapshots reported in the next pass.
                int waittime = 0;

                while (_status == Status.Running)
                {
                    Stopwatch sampleInterval = new Stopwatch();

                    sampleInterval.Start();

                    int profilerInterval;
                    try
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Trace, 0, "sample threads interval, count:{0}", GetProfileContext().GetProfilerThreadCount());

                        // Trace id to thread id to Profile; both loops below iterate this copy,
                        // not the live map.
                        IDictionary<Guid, IDictionary<int, Profile>> profiledThreadsCopy = GetProfileContext().GetClone();
                        int profiledThreadsCopyCount = profiledThreadsCopy.Count;
                        function_info_t[] callstack;
                        // Every frame of every stack captured in this pass, duplicates included;
                        // it is filtered against the name cache after the snapshot loop.
                        List<function_info_t> unknownFunctionNames = new List<function_info_t>();

                        foreach (KeyValuePair<Guid, IDictionary<int, Profile>> profiledThreads in profiledThreadsCopy)
                        {
                            Guid aoTraceId = profiledThreads.Key;

                            // True for traces marked by EndProfileSpan. Only spans with an edge
                            // id, meaning an entry event was sent, get an exit event. The trace is
                            // then removed from the live map, so the reporting loop skips it.
                            if (GetProfileContext().CheckRemoveEndTaskKey(aoTraceId))
                            {
                                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "profile for aoTraceId: {0} complete", aoTraceId);
                                foreach (KeyValuePair<int, Profile> profileSpan in profiledThreads.Value)
                                {
                                    if (!String.IsNullOrEmpty(profileSpan.Value.EdgeId))
                                    {
                                        CreateProfileExitEvent(profileSpan.Value, aoTraceId);
                                    }
                                    else
                                    {
                                        Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profile span not ended as no edge id, aotraceId: {0} ", aoTraceId);
                                    }
                                }
                                if (!ProfiledThreadsRemoveItem(aoTraceId))
                                {
                                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profile span was not removed, aotraceId: {0} ", aoTraceId);
                                }
                            }
                            else
                            {
                                foreach (KeyValuePair<int, Profile> profileSpan in profiledThreads.Value)
                                {
                                    DateTime timestamp = profileSpan.Value.CreatedTimestamp;
                                    // One expired span drops the whole trace, and both branches
                                    // leave the inner loop, so the trace's other spans are neither
                                    // sampled nor given an exit event. Example: a span created 5
                                    // minutes ago is past the 4-minute limit.
                                    if (timestamp.AddMinutes(PROFILE_EXPIRY_MINUTES) < DateTime.UtcNow)
                                    {
                                        // remove profile
                                        Scope.TraceFormat(TracingScope.LogLevel.Info, 0, "Profile expired, aotraceId: {0} xtraceid {1}", aoTraceId, profileSpan.Value.XtraceId);
                                        if (ProfiledThreadsRemoveItem(aoTraceId))
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profile expired, but was not removed aotraceId: {0} xtraceid {1}", aoTraceId, profileSpan.Value.XtraceId);
                                        }
                                        break;
                                    }
                                    int threadId = profileSpan.Key;
                                    // A parked span has no thread to sample.
                                    if (threadId != SUSPENDED_THREAD_ID)
                                    {
                                        int result;
                                        long snapshotTime;
                                        Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Requesting snapshot aotraceid {0} threadid:{1}", aoTraceId, threadId);

                                        // Returns a status code plus, for a captured stack, its
                                        // frames and capture time; only the cases handled below
                                        // change the span.
                                        result = AbstractOboeManaged.Instance.RequestSnapshot(aoTraceId, threadId, out callstack, out snapshotTime);

                                        // The span is moved from this thread's key to
                                        // SUSPENDED_THREAD_ID only if the trace has no parked span
                                        // yet; otherwise the span taken out of the thread key is
                                        // not re-added. The cloned entry is then marked with
                                        // thread 0 so the reporting loop skips it.
                                        if (result == SNAP_SHOT_RESULT_SUSPENDED)
                                        {
                                            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "suspend aotraceid {0} threadid:{1}", aoTraceId, threadId);

                                            // suspend
                                            Profile profileSpanCopy = GetProfileContext().TryGetAndRemoveProfileSpan(aoTraceId, threadId);
                                            if (profileSpanCopy == null)
                                            {                                                
                                                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "suspend aotraceid {0} threadid:{1} profilespan not found.", aoTraceId, threadId);
                                            }
                                            else
                                            {
                                                profileSpanCopy.ThreadId = SUSPENDED_THREAD_ID;
                                                if (!GetProfileContext().CheckProfileThreadKey(aoTraceId, SUSPENDED_THREAD_ID))
                                                {
                                                    if (!ProfiledThreadsAddProfileSpan(aoTraceId, SUSPENDED_THREAD_ID, profileSpanCopy))
                                                    {
                                                        Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "suspended aotraceid {0} threadid:{1} profilespan not added.", aoTraceId, threadId);
                                                    }
                                                }
                                            }
                                            profileSpan.Value.ThreadId = SUSPENDED_THREAD_ID;
                                        }

                                        // A single pseudo frame replaces the stack so the report
                                        // shows a marker; these pseudo frames are not queued for
                                        // name lookup.
                                        if (result == SNAP_SHOT_RESULT_UNMANAGED || result == SNAP_SHOT_RESULT_UNSAFE)
                                        {
                                            List<function_info_t> noStackTrace = new List<function_info_t>();
                                            function_info_t noStack = new function_info_t();
                                            if (result == SNAP_SHOT_RESULT_UNMANAGED)
                                            {
                                                noStack.FunctionId = FUNCTION_UNMANAGED;
                                            }
                                            else
                                            {
                                                noStack.FunctionId = FUNCTION_SNAPSHOT_UNSAFE;
                                            }
                                            noStackTrace.Add(noStack);
                                            profileSpan.Value.SnapshotTime = snapshotTime;
                                            profileSpan.Value.Functions = noStackTrace;
                                        }

                                        // A captured stack replaces the span's frames and all its
                                        // frames are queued for name lookup. A null callstack
                                        // leaves an empty list, which the reporting loop logs as
                                        // zero frames and does not report.
                                        if (result <= 0)
                                        {
                                            List<function_info_t> stack = new List<function_info_t>();
                                            if (callstack != null)
                                            {
                                                stack.AddRange(callstack);
                                                unknownFunctionNames.AddRange(stack);
                                            }

                                            profileSpan.Value.SnapshotTime = snapshotTime;
                                            profileSpan.Value.Functions = stack;
                                        }
                                    }
                                }
                            }
                        }

                        List<function_info_t> notFoundIds = new List<function_info_t>();
                        List<double> notFoundIdCheck = new List<double>();

                        // Collects each uncached id once. Example: stacks [A, B] and [A, C] with B
                        // cached yield a request for A and C only.
                        foreach (function_info_t unknownFunctionName in unknownFunctionNames)
                        {

                            if (!_functionIds.ContainsKey(unknownFunctionName.FunctionId) && !notFoundIdCheck.Contains(unknownFunctionName.FunctionId))
                            {
                                notFoundIds.Add(unknownFunctionName);
                                notFoundIdCheck.Add(unknownFunctionName.FunctionId);
                            }
                        }

                        if (notFoundIds.Count > 0)
                        {

                            function_name_info_t[] functionNames;

                            // One batched request per pass. If it fails or returns null, the ids
                            // stay uncached, are asked for again in a later pass, and print as
                            // their numeric id until then.
                            if (AbstractOboeManaged.Instance.RequestFunctionNames(notFoundIds.ToArray(), out functionNames))
                            {
                                if (functionNames != null)
                                {
                                    foreach (function_name_info_t functionName in functionNames)
                                    {
                                        _functionIds.Add(functionName.FunctionId, functionName);
                                    }

                                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "got function names: {0}", functionNames.Length);
                                }
                                else
                                {
                                    Scope.Trace(TracingScope.LogLevel.Debug, 0, "requesting function names returned null");
                                }
                            }
                        }

                        // Only traces still registered after the snapshot loop are reported, and
                        // only spans whose key and ThreadId are both non-zero.
                        foreach (KeyValuePair<Guid, IDictionary<int, Profile>> profiledThreads in profiledThreadsCopy)
                        {
                            Guid aoTraceId = profiledThreads.Key;
                            if (GetProfileContext().CheckProfileKey(aoTraceId))
                            {


                                foreach (KeyValuePair<int, Profile> profileSpan in profiledThreads.Value)
                                {
                                    int threadId = profileSpan.Key;
                                    if (threadId != SUSPENDED_THREAD_ID && profileSpan.Value.ThreadId != SUSPENDED_THREAD_ID)
                                    {
                                        bool isNewProfile = false;
                                        Profile fullProfileSpan = profileSpan.Value;
                                        // The key is the thread that was actually sampled; it is
                                        // copied onto the span for the report and the write-back.
                                        fullProfileSpan.ThreadId = threadId;
                                        int stackFrameCount = -1;
                                        int previousStackFrameCount = -1;
                                        // Null frames mean no snapshot result in this or an
                                        // earlier pass stored any for the span, so nothing is
                                        // reported.
                                        if (fullProfileSpan.Functions == null)
                                        {
                                            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "reporting snapshot - aotraceid: {0} threadid: {1} functions is null", aoTraceId, fullProfileSpan.ThreadId);
                                        }
                                        else
                                        {
                                            stackFrameCount = fullProfileSpan.Functions.Count;
                                            if (fullProfileSpan.PreviousSnapshotFunctionIds != null)
                                            {
                                                previousStackFrameCount = fullProfileSpan.PreviousSnapshotFunctionIds.Count;
                                            }

                                            if (stackFrameCount == 0)
                                            {
                                                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "reporting snapshot - aotraceid: {0} threadid: {1} function count is 0. previous function count:{2}", aoTraceId, fullProfileSpan.ThreadId, previousStackFrameCount);
                                            }
                                            else
                                            {
                                                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "reporting snapshot - aotraceid: {0} threadid: {1} function count:{2} previous function count:{3}", aoTraceId, fullProfileSpan.ThreadId, stackFrameCount, previousStackFrameCount);

                                                // On the first non-empty snapshot the entry event is
                                                // sent, and processing continues with the Profile it
                                                // returns, which carries the new x-trace and edge
                                                // ids. The full stack is then reported.
                                                if (String.IsNullOrEmpty(fullProfileSpan.EdgeId))
                                                {
                                                    fullProfileSpan = CreateProfileEntryEvent(fullProfileSpan, aoTraceId, profiledThreadsCopyCount);
                                                    isNewProfile = true;
                                                }

                                                List<function_info_t> stackTrace = fullProfileSpan.Functions;
                                                List<function_info_t> previousStackTrace = fullProfileSpan.PreviousSnapshotFunctionIds;
                                                List<string> stackframes = new List<string>();
                                                int numberExitCalls = 0;
                                                List<function_info_t> exitStackFrame = new List<function_info_t>();
                                                Profile updatedProfileSpan = null;

                                                if (isNewProfile)
                                                {
                                                    exitStackFrame = stackTrace;
                                                }
                                                else
                                                {
                                                    // Both stacks are compared from their last element
                                                    // toward index 0, stopping at the first mismatch,
                                                    // which leaves i and j at the last index outside the
                                                    // shared tail. Example: previous [C, B, A] and
                                                    // current [D, B, A] match A and B and stop at C
                                                    // versus D with i = 0 and j = 0.
                                                    int i = stackTrace.Count - 1;
                                                    int j = previousStackTrace.Count - 1;
                                                    for (; j >= 0 && i >= 0; --i, --j)
                                                    {
                                                        double value1 = previousStackTrace[j].FunctionId;
                                                        double value2 = stackTrace[i].FunctionId;

                                                        if (!value1.Equals(value2))                                                       
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    // Example: previous [C, B, A] and current [B, A] end
                                                    // with i = -1 and j = 0, giving one exited frame and
                                                    // no new frames, so exitStackFrame becomes null.
                                                    numberExitCalls = j + 1;

                                                    // exitStackFrame receives frames 0..i of the current
                                                    // stack, the ones outside the shared tail; in the
                                                    // [D, B, A] example that is [D].
                                                    if (i >= 0)
                                                    {
                                                        function_info_t[] newStackTrace = stackTrace.ToArray();
                                                        function_info_t[] framesEntered = new function_info_t[i + 1];
                                                        Array.Copy(newStackTrace, framesEntered, framesEntered.Length);
                                                        exitStackFrame = new List<function_info_t>(framesEntered);
                                                    }
                                                    else
                                                    {
                                                        exitStackFrame = null;
                                                    }
                                                }

                                                // Identical stacks end with i and j both at -1,
                                                // giving no exits and a null list, so nothing is
                                                // reported and the else branch only records the
                                                // skipped snapshot time.
                                                if (numberExitCalls > 0 || isNewProfile || exitStackFrame != null)
                                                {
                                                    // The event is chained to the span's last x-trace
                                                    // and edge ids, and the returned context becomes the
                                                    // span's new position.
                                                    XTraceContext parentContext = new XTraceContext(fullProfileSpan.XtraceId, fullProfileSpan.EdgeId);

                                                    XTraceContext returnContext;
                                                    List<String> callAttributes = new List<String>();
                                                    callAttributes.Add(new KeyValue("Timestamp_u", fullProfileSpan.SnapshotTime.ToString()).ToString());
                                                    callAttributes.Add(new KeyValue("TID", fullProfileSpan.ThreadId.ToString()).ToString());
                                                    callAttributes.Add(new KeyValue("AotraceId", aoTraceId.ToString()).ToString());
                                                    callAttributes.Add(new KeyValue("FramesCount", fullProfileSpan.Functions.Count.ToString()).ToString());
                                                    callAttributes.Add(new KeyValue("FramesExited", numberExitCalls.ToString()).ToString());
                                                    // Only present when the previous pass overran its
                                                    // interval.
                                                    if (waittime > 0)
                                                    {
                                                        callAttributes.Add(new KeyValue("IntervalWait", waittime.ToString()).ToString());
                                                    }

                                                    if (exitStackFrame != null)
                                                    {
                                                        // Each frame is a key/value pair: marker text for
                                                        // the pseudo ids, class and method name from the
                                                        // cache, or the numeric id when no name is cached.
                                                        foreach (function_info_t exitFrame in exitStackFrame)
                                                        {
                                                            if (exitFrame.FunctionId == FUNCTION_UNMANAGED)
                                                            {
                                                                stackframes.Add(new KeyValue("UNMANAGED CODE", String.Empty).ToString());
                                                            }
                                                            else if (exitFrame.FunctionId == FUNCTION_SNAPSHOT_UNSAFE)
                                                            {
                                                                stackframes.Add(new KeyValue("SNAPSHOT NOT TAKEN", String.Empty).ToString());
                                                            }
                                                            else if (_functionIds.ContainsKey(exitFrame.FunctionId))
                                                            {
                                                                stackframes.Add(new KeyValue(_functionIds[exitFrame.FunctionId].ClassName, _functionIds[exitFrame.FunctionId].MethodName).ToString());
                                                            }
                                                            else
                                                            {
                                                                stackframes.Add(new KeyValue(exitFrame.FunctionId.ToString(), String.Empty).ToString());
                                                            }
                                                        }
                                                    }


                                                    // SnapShotsOmitted carries the times of snapshots
                                                    // skipped as unchanged since the last report.
                                                    AbstractOboeManaged.Instance.ReportProfileSnapshotInfo(parentContext, fullProfileSpan.Service, callAttributes, fullProfileSpan.SnapShotsOmitted, stackframes, out returnContext);


                                                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "ReportProfileSnapshotInfo done - aotraceid: {0} threadid: {1} ", aoTraceId, fullProfileSpan.ThreadId);
                                                    try
                                                    {
                                                        // The replacement span is built from the returned
                                                        // context with fullProfileSpan's creation time, so
                                                        // expiry still counts from that time. It also gets a
                                                        // new empty list, this stack and this snapshot time.
                                                        updatedProfileSpan = new Profile(fullProfileSpan.CreatedTimestamp, returnContext.XTraceId, returnContext.EdgeId, fullProfileSpan.Service, fullProfileSpan.ThreadId, new List<String>(), stackTrace, fullProfileSpan.SnapshotTime);
                                                    }
                                                    catch (Exception err)
                                                    {
                                                        Scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "Error in creating new profile {0}", err.Message);
                                                        Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Error in creating new profile stack trace {0}", err.StackTrace);
                                                    }

                                                }
                                                else
                                                {
                                                    // With an unchanged stack the span keeps its ids,
                                                    // this stack becomes the comparison basis for the
                                                    // next pass, and its time is added to
                                                    // SnapShotsOmitted.
                                                    updatedProfileSpan = fullProfileSpan;
                                                    updatedProfileSpan.PreviousSnapshotFunctionIds = fullProfileSpan.Functions;
                                                    updatedProfileSpan.PreviousSnapShotTime = fullProfileSpan.SnapshotTime;
                                                    updatedProfileSpan.SnapShotsOmitted.Add(fullProfileSpan.SnapshotTime.ToString());
                                                }
                                                // Writes the result back to the live map; a false
                                                // return is logged as the trace or thread no longer
                                                // being in it, and the update is dropped.
                                                if (!GetProfileContext().CheckSetProfiledThreadSpan(aoTraceId, fullProfileSpan.ThreadId, updatedProfileSpan))
                                                {
                                                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "aotraceid and threadid no longer in _profileThreads - aotraceid: {0} threadid: {1} ", aoTraceId, fullProfileSpan.ThreadId);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        Scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "Error in profiler {0}", err.Message);
                        Scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "Error in profiler stack trace {0}", err.StackTrace);
                    }

                    // Read after the pass, so a remote change takes effect on this wait.
                    profilerInterval = ProfilingInterval;
                    try
                    {
                        // recover some memory
                        if (_functionIds.Count > MAX_FUNCTION_IDS)
                        {
                            // Replacing the cache makes later passes request names again; the size
                            // is checked once per pass, so it can exceed 500 by one batch.
                            _functionIds = new Dictionary<double, function_name_info_t>();
                        }
                        // When interval is zero we just wait
                        if (profilerInterval == 0)
                        {
                            // The loop re-reads ProfilingInterval, which queries the remote value
                            // at most every 60 seconds. profilerInterval keeps its zero, so after
                            // this wait waitms is negative and the whole elapsed time becomes
                            // waittime.
                            while (ProfilingInterval == 0)
                            {
                                Thread.Sleep(60000);
                            }
                        }

                        // elapsed covers the pass and any zero-interval wait. Example: with a 100
                        // ms interval, a 30 ms pass sleeps 70 ms, while a 130 ms pass does not
                        // sleep and sets waittime to 30.
                        sampleInterval.Stop();
                        TimeSpan elapsed = sampleInterval.Elapsed;
                        int elapsedms = (int)elapsed.TotalMilliseconds;
                        int waitms = profilerInterval - elapsedms;

                        waittime = 0;
                        if (waitms > 0)
                        {
                            Thread.Sleep(waitms);
                        }
                        else if (waitms < 0)
                        {
                            // can happen under load..if this is permanent the profiling time should be increased
                            waittime = waitms * -1;
                            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Profiler interval extra wait time: {0}.", waittime);
                        }
                    }
                    catch (Exception)
                    {
                        // If the wait logic throws, one full interval is slept so the loop does
                        // not spin.
                        Thread.Sleep(profilerInterval);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // An abort leaves _status unchanged.
                Scope.Trace(TracingScope.LogLevel.Info, 0, "Profiler was stopped.");
            }
            catch (Exception err)
            {
                // Reached only for errors outside the per-pass handlers. The sampler ends and the
                // status becomes Stopped, after which span calls return false and the service
                // cannot be started again.
                Scope.TraceFormat(TracingScope.LogLevel.Error, 0, "Unhandled Error in profiler {0}. Profiling is stopping.", err.Message);
                Scope.TraceFormat(TracingScope.LogLevel.Warning, 0, "Error in profiler stack trace {0}", err.StackTrace);
                _status = Status.Stopped;
                Scope.Trace(TracingScope.LogLevel.Error, 0, "Profiler is stopped.");
            }
        }

        /// <summary>
        /// Add Profiler entry point.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="aoTraceId"></param>
        /// <param name="profileCount"></param>
        private static Profile CreateProfileEntryEvent(Profile profile, Guid aoTraceId, int profileCount)
        {
            List<string> callAttributes = new List<string>();
            // The edge id part of the trace's x-trace id, upper-cased; the key text is sent as
            // written, trailing space included.
            callAttributes.Add(new KeyValue("SpanRef ", Constants.GetEdgeId(profile.XtraceId).ToUpper()).ToString());
            callAttributes.Add(new KeyValue("Language", ".NET").ToString());
            callAttributes.Add(new KeyValue("Interval", _localSampleInterval.ToString()).ToString());
            callAttributes.Add(new KeyValue("AoTraceId", aoTraceId.ToString()).ToString());
            callAttributes.Add(new KeyValue("Timestamp_u", profile.SnapshotTime.ToString()).ToString());
            callAttributes.Add(new KeyValue("Profiles", profileCount.ToString()).ToString());

            XTraceContext parentContext = new XTraceContext(profile.XtraceId, string.Empty);
            XTraceContext returnContext;
            AbstractOboeManaged.Instance.ReportProfileSnapshotEntry(parentContext, profile.Service, callAttributes, out returnContext);

            return new Profile(returnContext.XTraceId, returnContext.EdgeId, profile.Service, profile.ThreadId) { Functions = profile.Functions, SnapshotTime = profile.SnapshotTime };
        }

        /// <summary>
        /// Profiler exit point.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="aoTraceId"></param>
        private static bool CreateProfileExitEvent(Profile profile, Guid aoTraceId)
        {
            List<string> callAttributes = new List<string>();
            callAttributes.Add(new KeyValue("AoTraceId", aoTraceId.ToString()).ToString());

            XTraceContext parentContext = new XTraceContext(profile.XtraceId, profile.EdgeId);
            XTraceContext returnContext;
            AbstractOboeManaged.Instance.ReportProfileSnapshotExit(parentContext, profile.Service, callAttributes, profile.SnapShotsOmitted, out returnContext);
            return true;
        }

        /// <summary>
        /// The trace is only marked here; the sampler sends exit events and removes it on its next
        /// pass. Returns true when nothing is profiled or the id is null, and false when the trace
        /// is not registered. Otherwise it returns whether the mark was added.
        /// </summary>
        public static bool EndProfileSpan(Guid? aoTraceId, String xTraceId)
        {
            if (GetProfileContext().GetProfilerThreadCount() == 0)
            {
                return true;
            }
            if (aoTraceId == null)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "End profile span called and aotraceid isn't set. x-trace:{0}", xTraceId);
                return true;
            }

            if (!GetProfileContext().CheckProfileKey((Guid)aoTraceId))
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "End profile span called and aotraceid isn't in list: {0}", (Guid)aoTraceId);
                return false;
            }
            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Adding aoitraceid to endedtask: {0}", (Guid)aoTraceId);

            bool added = GetProfileContext().AddEndedTask((Guid)aoTraceId, xTraceId);
            if (!added)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "Aoitraceid was not added to endedtasks: {0}", (Guid)aoTraceId);
            }

            return added;
        }

        /// <summary>
        /// Returns 0 for a null id or when nothing is profiled; otherwise the count for this trace
        /// comes from the context.
        /// </summary>
        public static int GetProfileSpanCount(Guid? aoTraceId)
        {
            if (aoTraceId == null)
            {
                return 0;
            }
            if (GetProfileContext().GetProfilerThreadCount() == 0)
            {
                if (_status == Status.Running)
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "No threads being profiled: {0}", (Guid)aoTraceId);
                }
                return 0;
            }
            return GetProfileContext().GetProfilerThreadEdgeSetCount(Scope, (Guid)aoTraceId);
        }

        /// <summary>
        /// A string that is not a valid Guid makes the Guid constructor throw FormatException,
        /// which is not caught here.
        /// </summary>
        public static bool SuspendProfileSpan(String aoTraceId)
        {
            if (String.IsNullOrEmpty(aoTraceId))
            {
                return false;
            }
            return SuspendProfileSpan(new Guid(aoTraceId));

        }

        /// <summary>
        /// Moves the calling thread's span of the trace to SUSPENDED_THREAD_ID so the sampler stops
        /// sampling this thread for it. Returns false when not Running, when no span exists for
        /// this thread, or when the parked add fails. The count is only logged.
        /// </summary>
        public static bool SuspendProfileSpan(Guid? aoTraceId)
        {
            if (_status != Status.Running || aoTraceId == null)
            {
                return false;
            }

            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "SuspendProfileSpan - aotraceid: {0}", (Guid)aoTraceId);

            int threadId = TracingScope.GetCurrentWin32ThreadId();

            Profile profileSpan = GetProfileContext().TryGetAndRemoveProfileSpan((Guid)aoTraceId, threadId);
            if (profileSpan == null)
            {
                return false;
            }
            if (!ProfiledThreadsAddProfileSpan((Guid)aoTraceId, SUSPENDED_THREAD_ID, profileSpan))
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "aotraceid and threadid suspended not added - aotraceid: {0} threadid: {1}", aoTraceId, profileSpan.ThreadId);
                return false;
            }
            int profileCount = GetProfileContext().GetProfilerThreadsCountTrace((Guid)aoTraceId);

            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "aotraceid and threadid suspended - aotraceid: {0} threadid: {1} profilecount: {2}", aoTraceId, profileSpan.ThreadId, profileCount);

            return true;
        }

        /// <summary>
        /// Registration is checked here and again inside StartProfileSpan, as two separate context
        /// calls.
        /// </summary>
        public static bool StartOrResumeProfileSpan(Guid? aoTraceId, String xTraceId, String service)
        {
            // A request without a trace id has no span to start or resume.
            if (aoTraceId == null)
            {
                return false;
            }
            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "StartOrResumeProfileSpan - aotraceid: {0}", (Guid)aoTraceId);

            if (!GetProfileContext().CheckProfileKey((Guid)aoTraceId))
            {
                return StartProfileSpan(aoTraceId, xTraceId, service);
            }
            else
            {
                // With threadSuspended true the span is taken from the parking slot.
                return ResumeProfileSpan(aoTraceId, true);
            }
        }

        /// <summary>
        /// Returns false when not Running, when the calling thread already has a span for the
        /// trace, or when none is available. With threadSuspended true the span comes from
        /// SUSPENDED_THREAD_ID; with false the context's first span of the trace is taken. The span
        /// is re-added under the current Win32 thread id, the key the sampler snapshots.
        /// </summary>
        public static bool ResumeProfileSpan(Guid? aoTraceId, bool threadSuspended = true)
        {
            if (_status != Status.Running || aoTraceId == null)
            {
                return false;
            }

            Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "ResumeProfileSpan - aotraceid: {0}", (Guid)aoTraceId);

            int threadId = TracingScope.GetCurrentWin32ThreadId();

            if (GetProfileContext().CheckProfileThreadKey((Guid)aoTraceId, threadId))
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "ResumeProfileSpan thread in list - aotraceid: {0} threadid:{1}", (Guid)aoTraceId, threadId);
                return false;
            }

            Profile profileSpan = null;
            if (threadSuspended)
            {
                profileSpan = GetProfileContext().TryGetAndRemoveProfileSpan((Guid)aoTraceId, SUSPENDED_THREAD_ID);
            }
            else
            {
                profileSpan = GetProfileContext().TryGetAndRemoveFirstProfileSpan((Guid)aoTraceId);
            }

            if (profileSpan == null)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, 0, "ResumeProfileSpan suspended profileSpan not in list - aotraceid: {0}", (Guid)aoTraceId);
                return false;
            }
            return ProfiledThreadsAddProfileSpan((Guid)aoTraceId, threadId, profileSpan);
        }
    }
}
