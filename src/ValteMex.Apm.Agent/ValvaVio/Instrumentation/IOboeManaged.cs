using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Managed interface to the Oboe library.
    /// </summary>
    public interface IOboeManaged
    {
        #region Finalization

        /// <summary>
        /// transactionName is passed by ref, so the call may replace the name the caller passed in.
        /// </summary>
        bool ReportHttpSpanMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain);

        /// <summary>
        /// Same as the HTTP form but without URL, status or method; error defaults to false.
        /// </summary>
        bool ReportSpanMetric(ref string transactionName, long duration, string domain, bool error = false);

        /// <summary>
        /// Destroys objects established by Init and sends Goodbye message, the message to terminate session.
        /// </summary>
        bool Shutdown();

        /// <summary>
        /// Gets the profiling interval.
        /// </summary>
        /// <param name="profileInterval">The profiling interval.</param>
        bool ProfilingInterval(out int profileInterval);

        /// <summary>
        /// Returns the name set through SetCustomTransactionName.
        /// </summary>
        string GetCustomTransactionName();

        /// <summary>
        /// Records one summary of value over count samples; hostTag and tags are optional and tags
        /// may be null.
        /// </summary>
        bool ReportCustomMetricSummary(string name, double value, int count, bool hostTag = false, IDictionary<string, string> tags = null);

        /// <summary>
        /// Adds count to a counter metric; the tags follow the same rules as for the summary.
        /// </summary>
        bool ReportCustomMetricIncrement(string name, int count, bool hostTag = false, IDictionary<string, string> tags = null);

        /// <summary>
        /// Initializes Oboe to be ready to log events.
        /// Creates the context and sampling.
        /// Reads eventual configuration from server.
        /// </summary>
        /// <param name="serviceKey">
        /// Service key expected format: "_AccountToken_:_ServiceName_".
        /// _AccountToken_ is 64 hexa-digitals typically.
        /// _ServiceName_ accepts 255 character UTF-8
        /// </param>
        /// <param name="apmCollector">Address of used APM collector (endpoint)</param>
        /// <param name="hostnameAlias">
        /// Alternative host name displayed on host list on service page instead of machine name.
        /// </param>
        /// <param name="baseLogFilePath">Logging of agent is for diagnostic purpose only, customer is discouraged to use it</param>
        /// <param name="ec2MetadataTimeout">
        /// Timeout in milliseconds used to obtain EC2 metadata, i.e. elastic cloud attributes.
        /// Zero means do not attempt to discover EC2 metadata attributes.
        /// </param>
        /// <param name="layer">Entry event for the agent initialization</param>
        /// <param name="eventData">Key-value pairs appended to entry event.</param>
        /// <param name="proxyUrl">Proxy address</param>
        bool Init(string serviceKey, string apmCollector, string hostnameAlias, string baseLogFilePath, int ec2MetadataTimeout, string layer, List<string> eventData, string proxyUrl, LogConstants.LogType logType, out bool oboeAlreadyInitialized, out string serviceKeyOboeInit);

        /// <summary>
        /// Sends unscheduled entry event to the server.
        /// </summary>
        /// <param name="customServiceName">Service tentatively name of the service, it is possible to create a service name dynamically</param>
        /// <param name="layer">Entry event for the agent initialization</param>
        /// <param name="eventData">Key-value pairs appended to entry event.</param>
        bool SendInitEvent(string customServiceName, string layer, List<string> eventData);

        /// <summary>
        /// Sets logging in oboe to new log file.
        /// </summary>
        /// <param name="baseLogFilePath">Path of the new lof file</param>
        bool UpdateLogFileName(string baseLogFilePath);

        #endregion

        #region settings accessors

        /// <summary>
        /// Sets tracing mode to enabled or disabled. Disabled mode forces sample decision to not sample.
        /// </summary>
        /// <param name="tracingMode">New tracing mode</param>
        /// <returns>True if operation completed.</returns>
        bool SetTracingMode(TracingModes tracingMode);

        /// <summary>
        /// Sets the sampling rate to ValteMex service.
        /// </summary>
        /// <param name="newRate">New value of sampling rate</param>
        /// <returns>True if method completed successfully</returns>
        bool SetSampleRate(int newRate);

        /// <summary>
        /// Decides whether profiler should trace the current call.
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <param name="destroyContext">Instructs Profiler to drop this particular service request context</param>
        /// <param name="xtrace">Trace id</param>
        /// <param name="sampleCustom">Tells whether sampling is not default in Profiler.</param>
        /// <param name="customSampleRate">Sample rate for custom sampling</param>
        /// <param name="customTracingMode">Tells whether tracing is off or on and should be set or not</param>
        /// <param name="sampleRate">Returns decided sampling rate value</param>
        /// <param name="sampleSource">The internal value informs about the source of sample rate value</param>
        /// <param name="outXTraceId">Returns the current Profiler context value</param>
        /// <param name="doMetrics">True if a trace is is applicable for measured metrics</param>

        bool SampleLayer(string serviceName, bool destroyContext, string xtrace, string swTraceState, bool sampleCustom, int customSampleRate, TracingModes customTracingMode, int customDoMetrics, XTraceOptions xtraceOptions, out int sampleRate, out int sampleSource, out string outXTraceId, out bool doMetrics, ref XTraceOptionsResponse xtraceOptionsResponse);

        #endregion

        #region logging calls

        /// <summary>
        /// Logs ValteMex entry event. This is in MATCHED pair with Leave.
        /// </summary>
        /// <param name="layer">Origin (or layer) of the log message, max 255 char string</param>
        /// <param name="parameters">Key-value pairs appended to the event.</param>
        bool Enter(string layer, List<string> parameters, bool async = false, bool startTraceEnter = false, bool calledFromStartTrace = false, bool sdk = false);

        /// <summary>
        /// Logs ValteMex exit event. This is in MATCHED pair with Enter, especially with <paramref name="exitEventOpId"/>.
        /// </summary>
        /// <param name="layer">Origin (or layer) of the log message, max 255 char string</param>
        /// <param name="parameters">Key-value pairs appended to the event.</param>
        /// <param name="exitEventOpId">OpId value of the corresponging oped-entry event of the same layer.
        /// (see Enter (Entry) log message)</param>
        bool Leave(string layer, List<string> parameters, string exitEventOpId = "", bool sdk = false);

        /// <summary>
        /// Entry event for entirely new trace. Suitable to call to log initial message in a service request.
        /// </summary>
        /// <param name="layer">Layer name, class or some grouping name</param>
        /// <param name="parameters">Categories of calls, for example URL of service request</param>
        /// <param name="continueTraceId">Trace id of the sender to continue, otherwise empty string "".</param>
        /// <param name="continueEdgeId">Edge id of the sender to continue, otherwise empty string "".</param>
        /// <param name="sdk">Is it a custom trace by sdk API call</param>
        bool StartTrace(string layer, List<string> parameters, string continueTraceId = "", string continueEdgeId = "", bool sdk = false);

        /// <summary>
        /// Ends the current trace.
        /// </summary>
        /// <param name="layer">Layer name</param>
        /// <param name="parameters">Key-value pairs appended to the event.</param>
        /// <param name="sdk">True if started by user custom trace SDK</param>
        bool EndTrace(string layer, List<string> parameters, bool destroyContext, bool sdk = false);

        /// <summary>
        /// Logs error message
        /// </summary>
        /// <param name="layer">Origin (or layer) of the log message, max 255 char string</param>
        /// <param name="parameters">Key-value pairs appended to the event.</param>
        bool ReportError(string layer, List<string> parameters);

        /// <summary>
        /// Logs info message
        /// </summary>
        /// <param name="layer">Origin (or layer) of the log message, max 255 char string</param>
        /// <param name="parameters">Key-value pairs appended to the event.</param>
        bool ReportInfo(string layer, List<string> parameters);

        #endregion

        #region profiling calls

        /// <summary>
        /// Reports the entry event of a profile snapshot.
        /// </summary>
        bool ReportProfileSnapshotEntry(XTraceContext xtraceContext, string customServiceName, List<string> parameters, out XTraceContext outXtraceContext);

        /// <summary>
        /// Reports the info event of a profile snapshot.
        /// </summary>
        bool ReportProfileSnapshotInfo(XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, List<string> frames, out XTraceContext outXtraceContext);

        /// <summary>
        /// Reports the exit event of a profile snapshot.
        /// </summary>
        bool ReportProfileSnapshotExit(XTraceContext xtraceContext, string customServiceName, List<string> parameters, List<string> snapshotsOmitted, out XTraceContext outXtraceContext);

        #endregion

        #region Context manipulation

        /// <summary>
        /// Sets managed context, i.e. service request context.
        /// </summary>
        /// <param name="context">Serialized form of the context</param>
        bool SetContext(XTraceContext context);

        /// <summary>
        /// Returns service requet context.
        /// </summary>
        XTraceContext GetContext();

        /// <summary>
        /// Destroys context, i.e. clears the context.
        /// </summary>
        /// <param name="endTrace">Call implicitly end trace for user</param>
        /// <param name="asyncEnd">Calling async end event</param>
        /// <param name="asyncInstrumenter">Exit event already logged by profiler instrumenter</param>
        bool DestroyContext(bool endTrace = false, bool asyncEnd = false, bool asyncInstrumenter = false);

        /// <summary>
        /// Return operation id of the trace (span from .NET automatic instrumentation).
        /// </summary>
        string GetRootSpanExitId();

        #endregion

        #region Miscellaneous

        /// <summary>
        /// A flag exposed by the engine; it is not described further here.
        /// </summary>
        bool IsBVT { get; }
        #endregion

        /// <summary>
        /// Waits up to timeout for the collector and reports the outcome as a
        /// CollectorServerResponse; any warning comes back in warning.
        /// </summary>
        CollectorServerResponse IsReady(int timeout, ref string warning);

        /// <summary>
        /// Quick check of data flow from agent to collector.
        /// </summary>
        /// <param name="serviceKey">
        /// Service key expected format: "_AccountToken_:_ServiceName_".
        /// _AccountToken_ is 64 hexa-digitals typically.
        /// _ServiceName_ accepts 255 character UTF-8
        /// </param>
        /// <param name="apmCollector">Address of used APM collector (endpoint)</param>
        /// <param name="hostnameAlias">
        /// Alternative host name displayed on host list on service page instead of machine name.
        /// </param>
        /// <param name="baseLogFilePath">Logging of agent is for diagnostic purpose only, customer is discouraged to use it</param>
        /// <param name="layer">Entry event for the agent initialization</param>
        /// <param name="eventData">Key-value pairs appended to entry event.</param>
        bool Diagnostic(string serviceKey, string apmCollector, string hostnameAlias, string baseLogFilePath, string layer, List<string> eventData);

        /// <summary>
        /// Sets the name used for the current transaction in place of the default one.
        /// </summary>
        bool SetCustomTransactionName(string transactionName);

        /// <summary>
        /// Requests aquiring a snapshot associated with aotraceId.
        /// </summary>
        int RequestSnapshot(Guid aotraceId, int threadId, out function_info_t[] functionInfos, out long timestamp);

        /// <summary>
        /// Resolves the function ids returned by RequestSnapshot into class and method names.
        /// </summary>
        bool RequestFunctionNames(function_info_t[] functionInfos, out function_name_info_t[] functionNames);

        /// <summary>
        /// Validate service key
        /// </summary>
        bool ValidateTransformServiceKey(ref string serviceKey);

        /// <summary>
        /// Sets TriggerTraceMode to enabled or disabled. Disabled mode forces a trigger trace to be not sampled.
        /// </summary>
        /// <param name="triggerTraceMode">New trigger trace mode</param>
        /// <returns>True if operation completed.</returns>
        bool SetTriggerTraceMode(TriggerTraceModes triggerTraceMode);
        /// <summary>
        /// Returns true and fills warning when the server has reported a warning.
        /// </summary>
        bool GetServerWarning(ref string warning);

        /// <summary>
        /// return the collectors endpoint
        /// </summary>
        /// <returns> the collectors endpoint </returns>
        string GetCollectorEndpoint();
    }
}
