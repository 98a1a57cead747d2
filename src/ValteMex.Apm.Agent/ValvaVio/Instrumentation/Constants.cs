using System;
using System.Net;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Names of the environment variables and folders the agent and its tools share. Environment
    /// variable names follow InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Folder under /var/tmp that holds the diagnostic tool's log on Linux.
        /// </summary>
        public const string LINUX_LOG_DIR = TracingScope.NH_LOG_FILE_DIRECTORY;

        public const string COR_ENABLE_PROFILING = "COR_ENABLE_PROFILING";
        public const string COR_PROFILER = "COR_PROFILER";
        public const string CORECLR_ENABLE_PROFILING = "CORECLR_ENABLE_PROFILING";
        public const string CORECLR_PROFILER = "CORECLR_PROFILER";

        public static string SERVICE_KEY_ENVIRONMENT_VARIABLE
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_SERVICE_KEY"; }
        }

        public static string VALVAVIO_COLLECTOR
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_COLLECTOR"; }
        }

        public static string LOG_TYPE
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_LOG_TYPE"; }
        }

        public static string LOG_FILE_LOCATION
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_LOG_FILE_LOCATION"; }
        }

        public static string LOG_LEVEL
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_LOG_LEVEL"; }
        }

        /// <summary>
        /// The request header in which a caller hands its trace on to this service.
        /// </summary>
        public static string GetInboundTraceHeader()
        {
            return GetOutboundTraceRequestHeader();
        }

        public static string GetInboundTraceStateHeader()
        {
            return "tracestate";
        }

        /// <summary>
        /// The response header in which this service returns its trace id to the caller.
        /// </summary>
        public static string GetInboundTraceResponseHeader()
        {
            return GetOutboundTraceReplyHeader();
        }

        /// <summary>
        /// The value of the request's AO-Trace header: the request object's key and its AoTraceId.
        /// </summary>
        public static string GetAoTraceIdHeader(string contextKey, string aoTraceId)
        {
            return contextKey + ":" + aoTraceId;
        }

        /// <summary>
        /// Writes the trace response header into a reply's HTTP headers.
        /// </summary>
        public static void SetResponseHeader(System.Collections.Specialized.NameValueCollection headers, string xtraceId)
        {
            headers[GetInboundTraceResponseHeader()] = xtraceId;
        }

        /// <summary>
        /// The op id of a trace id.
        /// </summary>
        public static string GetEdgeId(string xtraceId)
        {
            string traceId, opId;
            bool sampled;
            return oboe.Ids.TryParse(xtraceId, out traceId, out opId, out sampled) ? opId : string.Empty;
        }

        public static bool TraceIdNotSampled(string traceId)
        {
            return AbstractOboeManaged.TraceIdNotSampled(traceId);
        }

        /// <summary>
        /// The request header that hands the trace on to the called service.
        /// </summary>
        public static string GetOutboundTraceRequestHeader()
        {
            return InstallerConstants.OpenTelemetry ? "traceparent" : "X-Trace";
        }

        /// <summary>
        /// The response header in which the called service returns its exit id.
        /// </summary>
        public static string GetOutboundTraceReplyHeader()
        {
            return "X-Trace";
        }

        /// <summary>
        /// Puts this agent's vendor entry (the op id of xtraceOrEdge and its sampled flag) first in
        /// the outgoing tracestate header, keeping the other vendors' entries of traceState.
        /// </summary>
        public static void SetorUpdateOutboundTraceStateHeaderCollection(TracingScope scope, WebHeaderCollection headers, string xtraceOrEdge, string traceState)
        {
            string traceId, opId;
            bool sampled;
            if (!InstallerConstants.OpenTelemetry || !oboe.Ids.TryParse(xtraceOrEdge, out traceId, out opId, out sampled))
            {
                return;
            }
            string previous;
            W3C.TraceState.ParseAndActionResult result = W3C.TraceState.UpdateVendor(opId + "-" + (sampled ? "01" : "00"), ref traceState, out previous);
            if (result.actionResult != W3C.TraceState.EActionResult.KeyUpdated)
            {
                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_APPEND_HEADERS_ERROR, "Constants: tracestate not updated for {0}: {1}.", xtraceOrEdge, result.actionResult);
                return;
            }
            headers["tracestate"] = traceState;
        }

        /// <summary>
        /// Azure App Service names the site in WEBSITE_SITE_NAME; its default container keeps
        /// logs under %HOME%\LogFiles.
        /// </summary>
        public static bool IsRunningAzureDefaultContainer()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
        }
    }
}
