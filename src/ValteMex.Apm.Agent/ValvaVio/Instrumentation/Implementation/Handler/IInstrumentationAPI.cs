/*
 * Declares the tracing operations exposed to callers: starting and ending traces from traceparent
 * and tracestate strings, entry, exit and info events per layer carrying data dictionaries and a
 * backtrace flag, exception reporting, summary, increment and transaction metrics, readiness
 * checks and access to the current trace context. Results are reported as bool or as string
 * dictionaries.
 */
using System;
using System.Collections.Generic;

namespace ValvaVio.Instrumentation.Implementation.Handler
{
    public interface IInstrumentationAPI
    {
        bool StartTrace(string traceparent, string tracestate, string layerName, string requestUrl, IDictionary<string, object> data, bool backtrace);

        bool EndTrace(string layerName, IDictionary<string, object> data, bool backtrace);

        bool CreateEntryEvent(string layerName, IDictionary<string, object> data, bool backtrace);

        bool CreateExitEvent(string layerName, IDictionary<string, object> data, bool backtrace);

        bool CreateInfoEvent(string layerName, IDictionary<string, object> data, bool backtrace);

        bool ReportException(Exception e);

        IDictionary<string, string> GetCurrentTraceContext();

        bool DestroyContext();

        void Log(int severity, string message);

        bool SummaryMetric(string name, double value, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null);

        bool IncrementMetric(string name, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null);

        /// <summary>
        /// transactionName is passed by ref, so the implementation can hand back a different name;
        /// this overload also carries the HTTP url, status, method and error.
        /// </summary>
        bool ReportMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain);

        bool ReportMetric(ref string transactionName, long duration, string domain);

        bool SetCustomTransactionName(string transactionName);

        bool IsAgentAvailable();

        bool WaitUntilAgentReady(int timeout);

        /// <summary>
        /// Besides the bool result, this overload returns a status code through an out parameter.
        /// </summary>
        bool WaitUntilAgentReady(int timeout, out int statusCode);

        string GetCurrentLogTraceId(bool sampledOnly = false);

        bool SetTraceContext(string traceparent, string tracestate, Guid aoTraceId);

        Dictionary<string, string> GetEdge(string traceparent);

        /// <summary>
        /// Ends the trace and returns its context in one call; the HTTP details default to no
        /// error, an empty url, status 0 and an empty method.
        /// </summary>
        IDictionary<string, string> EndTraceAndReturnTraceContext(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError = false, bool httpService = false, string url = "", int statusCode = 0, string httpMethod = "");
    }
}
