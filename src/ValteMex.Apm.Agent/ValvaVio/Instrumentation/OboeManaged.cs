/*
 * Keeps a trace context for each async flow and turns the agent's calls into events and metrics
 * for an oboe.Reporter. Init or Diagnostic validates the service key and opens the reporter under
 * _lock. SampleLayer decides whether a request is traced and stores the chosen id as the current
 * context. StartTrace, Enter, Leave, ReportInfo, ReportError and EndTrace then each send one event
 * and move the context on to the op they just sent. Most reporting methods read _reporter once
 * into a local, so each call works with one reporter even if Shutdown or Diagnostic replaces the
 * field meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ValteMex.Agent;
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Utils;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// The agent's bridge to the reporting library: it keeps the trace context per async flow in
    /// an IOboeManagedContext and hands ids, sampling, events and metrics to the oboe reporter.
    /// </summary>
    public class OboeManaged : AbstractOboeManaged, IOboeManaged
    {
        #region Sample sources
        /// <summary>
        /// Values SampleLayer puts in sampleSource: CONTINUED when an incoming id decides, LOCAL
        /// for a custom or set rate, COLLECTOR for the reporter's rate, TRIGGER for an allowed
        /// trigger request.
        /// </summary>
        public const int SAMPLE_SOURCE_CONTINUED = 0;
        public const int SAMPLE_SOURCE_LOCAL = 1;
        public const int SAMPLE_SOURCE_COLLECTOR = 2;
        public const int SAMPLE_SOURCE_TRIGGER = 3;
        #endregion

        /// <summary>
        /// Largest gap in seconds, either way, between a signed trigger request's timestamp and now
        /// that IsTriggerTraceAllowed accepts; 300 is five minutes.
        /// </summary>
        private const int TRIGGER_TRACE_SIGNATURE_SECONDS = 300;

        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.OboeManaged", TracingScope.EVENT_ID_TYPE_OBOE_MANAGED);

        /// <summary>
        /// The current trace context that every event method reads and moves on; SampleLayer,
        /// StartTrace, SetContext and ReportOnContext write it.
        /// </summary>
        private readonly IOboeManagedContext _context = new OboeManagedContextAsyncLocalContext();
        /// <summary>
        /// Set by SetCustomTransactionName and preferred by GetTransactionName over any name passed
        /// in; as an AsyncLocal, a value set in one flow is not seen by unrelated flows.
        /// </summary>
        private readonly AsyncLocal<string> _customTransactionName = new AsyncLocal<string>();
        /// <summary>
        /// Set when SampleLayer began a new trace, whose entry event takes the op id it chose.
        /// </summary>
        private readonly AsyncLocal<bool> _entryPending = new AsyncLocal<bool>();
        /// <summary>
        /// Guards _reporter, _serviceKey and OboeInitialized while Init, Diagnostic and Shutdown
        /// change them; other readers copy _reporter without locking.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null until Init or Diagnostic connects, and null again after Shutdown; each sender
        /// checks for null and then reports failure.
        /// </summary>
        private oboe.Reporter _reporter;
        /// <summary>
        /// The normalized key, kept so a repeated Init can hand back the key in use and
        /// IsTriggerTraceAllowed can take the API token before the colon.
        /// </summary>
        private string _serviceKey = string.Empty;
        private string _baseLogFilePath;
        /// <summary>
        /// Instance default; SampleLayer uses it only when the caller passes TracingModes.NotSet.
        /// </summary>
        private TracingModes _tracingMode = TracingModes.Enabled;
        private TriggerTraceModes _triggerTraceMode = TriggerTraceModes.Enabled;
        /// <summary>
        /// -1 means no local rate, so SampleLayer falls back to the reporter's rate; SetSampleRate
        /// stores only values from 0 to MAX_SAMPLE_RATE.
        /// </summary>
        private int _sampleRate = -1;

        /// <summary>
        /// Internal, so instances are made only from within the agent assembly.
        /// </summary>
        internal OboeManaged() { }

        /// <summary>
        /// Where the reporting library's own messages go; the agent log when unset.
        /// </summary>
        public TracingScopeExternal.TraceDelegate ExternalLog { get; set; }

        #region Context properties

        /// <summary>
        /// The id of the sampled context, for log lines; empty when not tracing.
        /// </summary>
        public string TraceEdgeIdManaged
        {
            // Gives an empty string instead of asking the context when no sampled trace is active.
            get { return HasTracingContext ? _context.GetXtraceEdgeId() : string.Empty; }
        }

        /// <summary>
        /// The unsampled id to hand on when a request is not traced.
        /// </summary>
        public string NonTraceId
        {
            get { return _context.GetNonTraceContext(); }
            set { _context.SetNonTraceContext(value); }
        }

        public Guid? AoTraceId
        {
            get { return _context.GetAoTraceId(); }
            set { _context.SetAoTraceId(value); }
        }

        public string TraceState
        {
            get { return _context.GetTraceState(); }
            set { _context.SetTraceState(value); }
        }

        public bool HasTracingContext
        {
            get { return _context.IsTracing; }
        }

        #endregion

        #region Finalization

        /// <summary>
        /// transactionName is replaced by the resolved name, so the caller gets back exactly what
        /// was reported; URL, status and method go after the common metric pairs.
        /// </summary>
        public bool ReportHttpSpanMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain)
        {
            transactionName = GetTransactionName(transactionName, url, domain);
            return SendMetric("http", transactionName, duration, error,
                new KeyValue("Url", url).ToString(), new KeyValue("Status", statusCode.ToString()).ToString(), new KeyValue("Method", method).ToString());
        }

        /// <summary>
        /// Same naming rule as the HTTP metric but without a URL, so with no custom or given name
        /// the result is "/", or "api/" for domain "api".
        /// </summary>
        public bool ReportSpanMetric(ref string transactionName, long duration, string domain, bool error = false)
        {
            transactionName = GetTransactionName(transactionName, string.Empty, domain);
            return SendMetric("span", transactionName, duration, error);
        }

        /// <summary>
        /// Takes the reporter out under the lock and closes it outside, so calls already holding it
        /// finish on it while new calls see null; clearing OboeInitialized lets a later Init
        /// connect again. True even when nothing was open.
        /// </summary>
        public bool Shutdown()
        {
            oboe.Reporter reporter;
            lock (_lock)
            {
                reporter = _reporter;
                _reporter = null;
                OboeInitialized = false;
            }
            if (reporter != null)
            {
                reporter.Close();
                Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE, "OboeManaged.Shutdown(): closed the session with {0}.", reporter.Endpoint);
            }
            return true;
        }

        /// <summary>
        /// Zero when there is no reporter; true only for a positive interval.
        /// </summary>
        public bool ProfilingInterval(out int profileInterval)
        {
            oboe.Reporter reporter = _reporter;
            profileInterval = reporter == null ? 0 : reporter.ProfilingInterval;
            return profileInterval > 0;
        }

        /// <summary>
        /// An unset name comes back as an empty string, not null.
        /// </summary>
        public string GetCustomTransactionName()
        {
            return _customTransactionName.Value ?? string.Empty;
        }

        /// <summary>
        /// The value is formatted with the invariant culture so it never carries a decimal comma;
        /// 2.5 is sent as "2.5".
        /// </summary>
        public bool ReportCustomMetricSummary(string name, double value, int count, bool hostTag = false, IDictionary<string, string> tags = null)
        {
            return SendCustomMetric(name, "summary", value.ToString(System.Globalization.CultureInfo.InvariantCulture), count, hostTag, tags);
        }

        /// <summary>
        /// An increment has no value, and SendCustomMetric leaves out an empty Value pair.
        /// </summary>
        public bool ReportCustomMetricIncrement(string name, int count, bool hostTag = false, IDictionary<string, string> tags = null)
        {
            return SendCustomMetric(name, "increment", string.Empty, count, hostTag, tags);
        }

        /// <summary>
        /// Only the first successful call connects; later calls return true at once with the key
        /// already in use. The init event is sent after the lock is left, and its result becomes
        /// Init's result.
        /// </summary>
        public bool Init(string serviceKey, string apmCollector, string hostnameAlias, string baseLogFilePath, int ec2MetadataTimeout, string layer, List<string> eventData, string proxyUrl, LogConstants.LogType logType, out bool oboeAlreadyInitialized, out string serviceKeyOboeInit)
        {
            lock (_lock)
            {
                oboeAlreadyInitialized = OboeInitialized;
                if (OboeInitialized)
                {
                    serviceKeyOboeInit = _serviceKey;
                    return true;
                }
                // Until validation succeeds the caller gets back the key it passed; afterwards it
                // gets the normalized one.
                serviceKeyOboeInit = serviceKey;
                // Normalizes serviceKey in place; on failure nothing connects and OboeInitialized
                // stays false, so Init can be tried again.
                if (!ValidateTransformServiceKey(ref serviceKey))
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR, "OboeManaged.Init(): the service key {0} is not in the form <API Token>:<Service Name>.", (serviceKey ?? string.Empty).MaskServiceKey());
                    return false;
                }
                // proxyUrl is used for nothing but this warning.
                if (!string.IsNullOrEmpty(proxyUrl))
                {
                    Scope.Trace(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "OboeManaged.Init(): a proxy is set, the collector is reached directly.");
                }
                serviceKeyOboeInit = serviceKey;
                Connect(serviceKey, apmCollector, hostnameAlias, baseLogFilePath, layer);
                OboeInitialized = true;
            }
            Scope.TraceFormat(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "OboeManaged.Init(): service key {0}, collector {1}.", serviceKey.MaskServiceKey(), apmCollector);
            // Sent outside the lock; false here means the event was not sent, although the session
            // is open and OboeInitialized is set.
            return SendInitEvent(string.Empty, layer, eventData);
        }

        public bool SendInitEvent(string customServiceName, string layer, List<string> eventData)
        {
            // Builds a one-off event with no edge on a fresh sampled id: "__Init" first, then an
            // optional Service pair, then the caller's pairs as given; false when there is no
            // reporter.
            var kvps = new List<string>();
            kvps.Add(new KeyValue("__Init", "True").ToString());
            if (!string.IsNullOrEmpty(customServiceName))
            {
                kvps.Add(new KeyValue("Service", customServiceName).ToString());
            }
            if (eventData != null)
            {
                kvps.AddRange(eventData);
            }
            oboe.Reporter reporter = _reporter;
            return reporter != null && reporter.SendEvent("single", layer, oboe.Ids.Make(oboe.Ids.NewTraceId(), oboe.Ids.NewOpId(), true), string.Empty, kvps);
        }

        public bool UpdateLogFileName(string baseLogFilePath)
        {
            // Only stores the path; an open reporter is not rebuilt.
            _baseLogFilePath = baseLogFilePath;
            Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE, "OboeManaged.UpdateLogFileName(): {0}.", baseLogFilePath);
            return true;
        }

        #endregion

        #region settings accessors

        public bool SetTracingMode(TracingModes tracingMode)
        {
            _tracingMode = tracingMode;
            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE, "OboeManaged.SetTracingMode(): {0}.", tracingMode);
            return true;
        }

        public bool SetSampleRate(int newRate)
        {
            // An out-of-range rate is refused and the current one kept; 0 is accepted, and the
            // draw branch of SampleLayer then never samples.
            if (newRate < 0 || newRate > oboe.Reporter.MAX_SAMPLE_RATE)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE_ERROR, "OboeManaged.SetSampleRate(): {0} is not between 0 and {1}.", newRate, oboe.Reporter.MAX_SAMPLE_RATE);
                return false;
            }
            _sampleRate = newRate;
            return true;
        }

        public bool SetTriggerTraceMode(TriggerTraceModes triggerTraceMode)
        {
            _triggerTraceMode = triggerTraceMode;
            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE, "OboeManaged.SetTriggerTraceMode(): {0}.", triggerTraceMode);
            return true;
        }

        /// <summary>
        /// Decides whether the request is traced: tracing off says no; an incoming id keeps its
        /// decision; a trigger trace request is traced when its signature (if any) holds and
        /// trigger tracing is on; otherwise the custom, set or collector rate decides. A traced
        /// request's id becomes the current context.
        /// </summary>
        public bool SampleLayer(string serviceName, bool destroyContext, string xtrace, string swTraceState, bool sampleCustom, int customSampleRate, TracingModes customTracingMode, int customDoMetrics, XTraceOptions xtraceOptions, out int sampleRate, out int sampleSource, out string outXTraceId, out bool doMetrics, ref XTraceOptionsResponse xtraceOptionsResponse)
        {
            // Clearing first keeps a context left by an earlier request on this flow out of this
            // decision.
            if (destroyContext)
            {
                _context.ClearContext();
            }
            // Callers may pass null, and the branches below write status fields, so an object is
            // made here.
            if (xtraceOptionsResponse == null)
            {
                xtraceOptionsResponse = new XTraceOptionsResponse();
            }

            oboe.Reporter reporter = _reporter;
            // Per-call settings win: a mode other than NotSet, a customDoMetrics of 0 or more, and
            // sampleCustom. A negative customDoMetrics makes metrics follow the mode, on unless
            // tracing is disabled.
            TracingModes tracingMode = customTracingMode != TracingModes.NotSet ? customTracingMode : _tracingMode;
            doMetrics = customDoMetrics < 0 ? tracingMode != TracingModes.Disabled : customDoMetrics != 0;
            // Source and rate are set before the decision so they are reported on every path; with
            // no custom rate, _sampleRate -1 and a reporter rate of 100000 they are COLLECTOR and
            // 100000, and with no reporter the rate is -1.
            sampleSource = sampleCustom ? SAMPLE_SOURCE_LOCAL : (_sampleRate >= 0 ? SAMPLE_SOURCE_LOCAL : SAMPLE_SOURCE_COLLECTOR);
            sampleRate = sampleCustom ? customSampleRate : (_sampleRate >= 0 ? _sampleRate : (reporter == null ? -1 : reporter.SampleRate));

            string traceId, opId;
            bool incomingSampled;
            // An incoming id counts only if it parses and has a non-empty trace part; otherwise
            // new ids are made below.
            bool incoming = oboe.Ids.TryParse(xtrace, out traceId, out opId, out incomingSampled) && traceId.Length > 0;
            bool trigger = xtraceOptions != null && xtraceOptions.RequestType == RequestType.Trigger;
            bool sampled;
            xtraceOptionsResponse.StatusMessage = "ok";

            // Order matters: a missing reporter or a collector response other than Ok beats
            // everything, then a disabled mode, then an incoming decision, then a trigger request,
            // and only then a random draw.
            if (reporter == null || reporter.Response != oboe.ServerResponse.Ok)
            {
                sampled = false;
                xtraceOptionsResponse.StatusMessage = "not-ready";
            }
            else if (tracingMode == TracingModes.Disabled)
            {
                sampled = false;
                xtraceOptionsResponse.StatusMessage = "tracing-disabled";
            }
            else if (incoming)
            {
                // The upstream decision is kept as it is, sampled or not.
                sampled = incomingSampled;
                sampleSource = SAMPLE_SOURCE_CONTINUED;
            }
            else if (trigger)
            {
                // A refused trigger keeps the source computed above, and the response carries the
                // reason.
                sampled = IsTriggerTraceAllowed(xtraceOptions, xtraceOptionsResponse);
                if (sampled)
                {
                    sampleSource = SAMPLE_SOURCE_TRIGGER;
                    xtraceOptionsResponse.RequestProvisioned = 1;
                }
            }
            else
            {
                // A rate of 0 or below never samples; otherwise oboe.Ids.Draw decides at that
                // rate.
                sampled = sampleRate > 0 && oboe.Ids.Draw(sampleRate);
            }

            // An incoming request keeps its trace and op ids so the id handed on links to the
            // caller; all others get fresh ids, so an unsampled request still gets an id to pass
            // on.
            if (!incoming)
            {
                traceId = oboe.Ids.NewTraceId();
                opId = oboe.Ids.NewOpId();
            }
            outXTraceId = oboe.Ids.Make(traceId, opId, sampled);
            // An unsampled decision leaves the context alone, cleared only if destroyContext asked
            // for it.
            if (sampled)
            {
                // Both slots hold the same id. A new trace marks its entry pending, so StartTrace
                // uses this op as the entry's own op; a continued trace links its entry to the
                // incoming op.
                _context.XTraceContext = new XTraceContext(outXTraceId, outXTraceId);
                _entryPending.Value = !incoming;
            }
            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "OboeManaged.SampleLayer(): service {0} sampled {1} rate {2} source {3} id {4}.", serviceName, sampled, sampleRate, sampleSource, outXTraceId);
            return sampled;
        }

        #endregion

        #region logging calls

        public bool Enter(string layer, List<string> parameters, bool async = false, bool startTraceEnter = false, bool calledFromStartTrace = false, bool sdk = false)
        {
            // A copy of the parameters gets Async=True, leaving the caller's list unchanged;
            // startTraceEnter, calledFromStartTrace and sdk do not change what is sent.
            if (async)
            {
                parameters = new List<string>(parameters ?? new List<string>()) { new KeyValue("Async", "True").ToString() };
            }
            return ReportOnContext("entry", layer, parameters, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR);
        }

        public bool Leave(string layer, List<string> parameters, string exitEventOpId = "", bool sdk = false)
        {
            // A given exit op id goes to SetEdgeId on a copy of the parameters, so the caller's
            // list is not changed.
            if (!string.IsNullOrEmpty(exitEventOpId))
            {
                parameters = new List<string>(parameters ?? new List<string>());
                SetEdgeId(parameters, exitEventOpId);
            }
            return ReportOnContext("exit", layer, parameters, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR);
        }

        /// <summary>
        /// Reports the root entry. It continues continueTraceId when one is given, else the trace
        /// SampleLayer chose.
        /// </summary>
        public bool StartTrace(string layer, List<string> parameters, string continueTraceId = "", string continueEdgeId = "", bool sdk = false)
        {
            string traceId, opId, edgeTraceId, edgeOpId;
            bool sampled, edgeSampled;
            string newOpId = oboe.Ids.NewOpId();
            string edge;
            // An explicit continueTraceId wins: the entry links to the op in continueEdgeId when
            // that parses, otherwise to the op of continueTraceId itself.
            if (oboe.Ids.TryParse(continueTraceId, out traceId, out opId, out sampled) && traceId.Length > 0)
            {
                edge = oboe.Ids.TryParse(continueEdgeId, out edgeTraceId, out edgeOpId, out edgeSampled) ? edgeOpId : opId;
            }
            else if (_context.IsTracing && oboe.Ids.TryParse(_context.GetXtraceEdgeId(), out traceId, out opId, out sampled))
            {
                // From the current context: while SampleLayer's entry is pending, context op A
                // gives an entry with op A and no edge; otherwise the entry gets a fresh op and
                // links to A.
                edge = _entryPending.Value ? string.Empty : opId;
                newOpId = _entryPending.Value ? opId : newOpId;
            }
            else
            {
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "OboeManaged.StartTrace(): no sampled trace to start.");
                return false;
            }
            // An unsampled id, explicit or from the context, starts nothing.
            if (!sampled)
            {
                return false;
            }

            oboe.Reporter reporter = _reporter;
            string xtrace = oboe.Ids.Make(traceId, newOpId, true);
            // If the send fails, the context and the pending flag stay as they were, so a later
            // StartTrace can try again.
            if (reporter == null || !reporter.SendEvent("entry", layer, xtrace, edge, parameters))
            {
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "OboeManaged.StartTrace(): the reporter is not ready.");
                return false;
            }
            // After a sent entry the context names the entry's op, so the next event links to it,
            // and the layer is kept for DestroyContext with endTrace.
            _entryPending.Value = false;
            _context.XTraceContext = new XTraceContext(xtrace, xtrace);
            _context.SetTraceStarted(layer);
            return true;
        }

        public bool EndTrace(string layer, List<string> parameters, bool destroyContext, bool sdk = false)
        {
            // The exit is sent before clearing so it still links to the last op; with
            // destroyContext the context is cleared even when the exit was not sent.
            bool result = ReportOnContext("exit", layer, parameters, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR);
            if (destroyContext)
            {
                _context.ClearContext();
            }
            return result;
        }

        public bool ReportError(string layer, List<string> parameters)
        {
            return ReportOnContext("error", layer, parameters, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_ERROR_ERROR);
        }

        public bool ReportInfo(string layer, List<string> parameters)
        {
            return ReportOnContext("info", layer, parameters, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_INFO_ERROR);
        }

        #endregion

        #region profiling calls

        public bool ReportProfileSnapshotEntry(XTraceContext xtraceContext, string customServiceName, List<string> parameters, out XTraceContext outXtraceContext)
        {
            // Profiling events work on the context passed in, not the current one, and give the
            // next context back for the following snapshot event; layer is null and
            // customServiceName is not used.
            return Report("profile_entry", null, xtraceContext, parameters, out outXtraceContext);
        }

        public bool ReportProfileSnapshotInfo(XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, List<string> frames, out XTraceContext outXtraceContext)
        {
            var kvps = new List<string>(parameters ?? new List<string>());
            // Omitted snapshots and new frames are joined into single comma-separated pairs, so
            // frames "a" and "b" give NewFrames=a,b; a null list gives an empty value.
            kvps.Add(new KeyValue("SnapshotsOmitted", string.Join(",", snapshotsOmitted ?? new List<string>())).ToString());
            kvps.Add(new KeyValue("NewFrames", string.Join(",", frames ?? new List<string>())).ToString());
            return Report("profile_info", null, xtraceContext, kvps, out outXtraceContext);
        }

        public bool ReportProfileSnapshotExit(XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, out XTraceContext outXtraceContext)
        {
            var kvps = new List<string>(parameters ?? new List<string>());
            kvps.Add(new KeyValue("SnapshotsOmitted", string.Join(",", snapshotsOmitted ?? new List<string>())).ToString());
            return Report("profile_exit", null, xtraceContext, kvps, out outXtraceContext);
        }

        #endregion

        #region Context manipulation

        public bool SetContext(XTraceContext context)
        {
            // Also drops a pending entry, so a later StartTrace links to the set op instead of
            // taking it; null is stored and then reported as false.
            _context.XTraceContext = context;
            _entryPending.Value = false;
            return context != null;
        }

        public XTraceContext GetContext()
        {
            return _context.XTraceContext;
        }

        /// <summary>
        /// With endTrace, a traced flow gets the exit of the layer it was started with first.
        /// </summary>
        public bool DestroyContext(bool endTrace = false, bool asyncEnd = false, bool asyncInstrumenter = false)
        {
            // A flow of an async instrumenter is only cleared; another tracing flow is ended
            // through EndTrace, which clears it too.
            if (endTrace && !asyncInstrumenter && _context.IsTracing)
            {
                return EndTrace(_context.GetTraceStartedLayer(), new List<string>(), true);
            }
            _context.ClearContext();
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT, "OboeManaged.DestroyContext(): cleared.");
            return true;
        }

        public string GetRootSpanExitId()
        {
            return _context.RootSpanExitId;
        }

        #endregion

        #region Miscellaneous

        public bool IsBVT
        {
            // Always false in this class.
            get { return false; }
        }

        #endregion

        public CollectorServerResponse IsReady(int timeout, ref string warning)
        {
            // Without a reporter there is nothing to wait for, so UNKNOWN_ERROR comes back at
            // once.
            oboe.Reporter reporter = _reporter;
            if (reporter == null)
            {
                warning = "the reporter is not initialized";
                return CollectorServerResponse.UNKNOWN_ERROR;
            }
            string serverWarning;
            // The reporter's answer is converted by its integer value, so both enums must use the
            // same numbers; warning is overwritten only when the server sent one.
            var response = (CollectorServerResponse)(int)reporter.WaitReady(timeout, out serverWarning);
            if (!string.IsNullOrEmpty(serverWarning))
            {
                warning = serverWarning;
            }
            return response;
        }

        /// <summary>
        /// Opens a session with the collector (closing any earlier one) and sends it an init
        /// event; IsReady then tells how the collector answered.
        /// </summary>
        public bool Diagnostic(string serviceKey, string apmCollector, string hostnameAlias, string baseLogFilePath, string layer, List<string> eventData)
        {
            // The key is normalized, but a failed check does not stop the connection; unlike Init
            // this runs even when already initialized and leaves OboeInitialized as it is.
            serviceKey = serviceKey ?? string.Empty;
            ValidateTransformServiceKey(ref serviceKey);
            lock (_lock)
            {
                if (_reporter != null)
                {
                    // The old session is closed and the new one made under the lock, so readers
                    // that copy _reporter get either the old object or the new one.
                    _reporter.Close();
                }
                Connect(serviceKey, apmCollector, hostnameAlias, baseLogFilePath, layer);
            }
            return SendInitEvent(string.Empty, layer, eventData);
        }

        public bool SetCustomTransactionName(string transactionName)
        {
            // A null or empty name is refused and any earlier name stays.
            if (string.IsNullOrEmpty(transactionName))
            {
                return false;
            }
            _customTransactionName.Value = transactionName;
            return true;
        }

        /// <summary>
        /// The stack of the thread at this moment, innermost call first, from the reporting
        /// library; a thread it knows nothing of is answered with its own result code.
        /// </summary>
        public int RequestSnapshot(Guid aotraceId, int threadId, out function_info_t[] functionInfos, out long timestamp)
        {
            double[] functionIds;
            // Each id from oboe.Snapshots.Take is wrapped in a function_info_t with only
            // FunctionId set.
            int result = oboe.Snapshots.Take(threadId, out functionIds, out timestamp);
            functionInfos = functionIds.Select(id => new function_info_t { FunctionId = id }).ToArray();
            Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_PROFILE_ENTER_ERROR, "OboeManaged.RequestSnapshot(): thread {0} of {1}: result {2}, {3} frames.", threadId, aotraceId, result, functionInfos.Length);
            return result;
        }

        public bool RequestFunctionNames(function_info_t[] functionInfos, out function_name_info_t[] functionNames)
        {
            string[][] names;
            // Names are returned only when the library resolves all of them, index 0 holding the
            // class and index 1 the method; otherwise the output is an empty array.
            bool all = oboe.Snapshots.Names(functionInfos.Select(info => info.FunctionId).ToArray(), out names);
            functionNames = all ? functionInfos.Select((info, i) => new function_name_info_t { FunctionId = info.FunctionId, ClassName = names[i][0], MethodName = names[i][1] }).ToArray() : new function_name_info_t[0];
            return all;
        }

        /// <summary>
        /// A key is valid as "token:name" with a name of at most 255 characters; the name is
        /// then lower-cased, spaces become '-' and characters other than a-z, 0-9, '.', ':', '_'
        /// and '-' are dropped.
        /// </summary>
        public bool ValidateTransformServiceKey(ref string serviceKey)
        {
            // The first colon must be neither first nor last, and the part after it at most 255
            // characters before cleaning. "Tok:My App!" becomes "my app!", then "my-app!", then
            // "Tok:my-app"; the token is kept as is, and "tok:!!" fails because nothing is left.
            int colon = string.IsNullOrEmpty(serviceKey) ? -1 : serviceKey.IndexOf(':');
            if (colon <= 0 || colon == serviceKey.Length - 1 || serviceKey.Length - colon - 1 > 255)
            {
                return false;
            }
            var name = new StringBuilder();
            foreach (char c in serviceKey.Substring(colon + 1).ToLowerInvariant().Replace(' ', '-'))
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || ".:_-".IndexOf(c) >= 0)
                {
                    name.Append(c);
                }
            }
            if (name.Length == 0)
            {
                return false;
            }
            serviceKey = serviceKey.Substring(0, colon + 1) + name;
            return true;
        }

        public bool GetServerWarning(ref string warning)
        {
            oboe.Reporter reporter = _reporter;
            // The out value is empty rather than null when there is no warning, and the result is
            // true only for a non-empty warning.
            warning = reporter == null ? string.Empty : reporter.Warning ?? string.Empty;
            return !string.IsNullOrEmpty(warning);
        }

        public string GetCollectorEndpoint()
        {
            oboe.Reporter reporter = _reporter;
            return reporter == null ? string.Empty : reporter.Endpoint;
        }

        #region Helpers

        /// <summary>
        /// Called only while _lock is held. The log sink is fixed here: a set ExternalLog gets
        /// Debug messages tagged "oboe", otherwise the agent's trace scope; setting ExternalLog
        /// later does not affect this reporter.
        /// </summary>
        private void Connect(string serviceKey, string apmCollector, string hostnameAlias, string baseLogFilePath, string layer)
        {
            _serviceKey = serviceKey;
            _baseLogFilePath = baseLogFilePath;
            TracingScopeExternal.TraceDelegate log = ExternalLog;
            _reporter = new oboe.Reporter(serviceKey, apmCollector, hostnameAlias, layer, log != null
                ? (Action<string>)(message => log((int)TracingScope.LogLevel.Debug, message, "oboe"))
                : message => Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, message));
        }

        /// <summary>
        /// Reports on the current context and moves it on to the new event.
        /// </summary>
        private bool ReportOnContext(string label, string layer, List<string> parameters, int errorEventId)
        {
            XTraceContext next;
            // When sending fails the context stays as it was, so the chain of events is unbroken;
            // on success the next event links to this one.
            if (!Report(label, layer, _context.XTraceContext, parameters, out next))
            {
                Scope.TraceFormat(TracingScope.LogLevel.Debug, errorEventId, "OboeManaged: no {0} event for {1}, there is no sampled context or reporter.", label, layer);
                return false;
            }
            _context.XTraceContext = next;
            _entryPending.Value = false;
            return true;
        }

        /// <summary>
        /// Sends one event of the context's trace with a new op id and an edge to the context's
        /// op. The out context always names the new op.
        /// </summary>
        private bool Report(string label, string layer, XTraceContext context, List<string> parameters, out XTraceContext next)
        {
            string traceId, opId;
            bool sampled;
            // The edge id is preferred because it names the latest op. An id that does not parse
            // or has no trace part gives a new trace with no edge, and nothing is sent unless the
            // parsed id was sampled.
            string id = context == null ? string.Empty : (string.IsNullOrEmpty(context.EdgeId) ? context.XTraceId : context.EdgeId);
            if (!oboe.Ids.TryParse(id, out traceId, out opId, out sampled) || traceId.Length == 0)
            {
                traceId = oboe.Ids.NewTraceId();
                opId = string.Empty;
            }
            string xtrace = oboe.Ids.Make(traceId, oboe.Ids.NewOpId(), true);
            // next keeps the root id in its first slot and the new op as its edge; it is built
            // before the checks, so the caller gets it even when nothing was sent.
            next = new XTraceContext(context == null || string.IsNullOrEmpty(context.XTraceId) ? xtrace : context.XTraceId, xtrace);

            oboe.Reporter reporter = _reporter;
            if (reporter == null || !sampled)
            {
                return false;
            }
            return reporter.SendEvent(label, layer, xtrace, opId, parameters);
        }

        /// <summary>
        /// The custom name wins, then the given one, then the first two parts of the URL path;
        /// a domain goes in front.
        /// </summary>
        private string GetTransactionName(string transactionName, string url, string domain)
        {
            string name = GetCustomTransactionName();
            if (string.IsNullOrEmpty(name))
            {
                name = transactionName;
            }
            if (string.IsNullOrEmpty(name))
            {
                Uri uri;
                // A URL that is not absolute takes what comes before '?' as its path.
                string path = Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out uri) ? uri.AbsolutePath : (url ?? string.Empty).Split('?')[0];
                name = "/" + string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Take(2).ToArray());
            }
            if (!string.IsNullOrEmpty(domain))
            {
                // TrimEnd and the slash check leave exactly one slash between domain and name.
                name = domain.TrimEnd('/') + (name.StartsWith("/") ? name : "/" + name);
            }
            return name;
        }

        private bool SendMetric(string kind, string transactionName, long duration, bool error, params string[] more)
        {
            oboe.Reporter reporter = _reporter;
            // The common pairs come first in this order, then the extras; duration is sent as the
            // caller gave it.
            var kvps = new List<string>
            {
                new KeyValue("Kind", kind).ToString(),
                new KeyValue("TransactionName", transactionName).ToString(),
                new KeyValue("Duration_u", duration.ToString()).ToString(),
                new KeyValue("Error", error.ToString()).ToString()
            };
            kvps.AddRange(more);
            bool sent = reporter != null && reporter.SendMetric(kvps);
            Scope.TraceFormat(TracingScope.LogLevel.Trace, sent ? TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT : TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR, "OboeManaged: {0} metric {1} sent {2}.", kind, transactionName, sent);
            return sent;
        }

        private bool SendCustomMetric(string name, string kind, string value, int count, bool hostTag, IDictionary<string, string> tags)
        {
            // A metric without a name is dropped before anything is built.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            oboe.Reporter reporter = _reporter;
            var kvps = new List<string>
            {
                new KeyValue("Kind", kind).ToString(),
                new KeyValue("Name", name).ToString(),
                new KeyValue("Count", count.ToString()).ToString(),
                new KeyValue("HostTag", hostTag.ToString()).ToString()
            };
            if (!string.IsNullOrEmpty(value))
            {
                kvps.Add(new KeyValue("Value", value).ToString());
            }
            if (tags != null)
            {
                // Each tag becomes a pair named "Tag." plus its key, so region=eu becomes
                // Tag.region.
                kvps.AddRange(tags.Select(tag => new KeyValue("Tag." + tag.Key, tag.Value).ToString()));
            }
            return reporter != null && reporter.SendMetric(kvps);
        }

        /// <summary>
        /// A signed request needs the HMAC of its options under the API token and a timestamp
        /// within five minutes; then trigger tracing must be on.
        /// </summary>
        private bool IsTriggerTraceAllowed(XTraceOptions xtraceOptions, XTraceOptionsResponse response)
        {
            // An unsigned request skips the auth checks and leaves AuthStatus untouched; only the
            // trigger mode decides.
            if (!string.IsNullOrEmpty(xtraceOptions.Signature))
            {
                // The token is the part of the stored service key before the first colon.
                string token = _serviceKey.Split(':')[0];
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // The signature is checked before the timestamp, so a stale request with a bad
                // signature is reported as bad-signature; case is ignored in the comparison.
                if (!string.Equals(oboe.Ids.Sign(token, xtraceOptions.Options), xtraceOptions.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    response.AuthStatus = 1;
                    response.AuthMessage = "bad-signature";
                    return false;
                }
                // With now 1000 and timestamp 650 the gap is 350, over 300, so the request is
                // refused.
                if (Math.Abs(now - xtraceOptions.Timestamp) > TRIGGER_TRACE_SIGNATURE_SECONDS)
                {
                    response.AuthStatus = 1;
                    response.AuthMessage = "bad-timestamp";
                    return false;
                }
                response.AuthStatus = 0;
                response.AuthMessage = "ok";
            }
            // A valid signature does not override a disabled trigger mode; AuthStatus then stays 0
            // while the status says why.
            if (_triggerTraceMode == TriggerTraceModes.Disabled)
            {
                response.StatusMessage = "trigger-tracing-disabled";
                return false;
            }
            response.StatusMessage = "ok";
            return true;
        }

        #endregion
    }
}
