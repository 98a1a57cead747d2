/*
 * Implements IInstrumentationAPI by passing each call on to AbstractOboeManaged.Instance, after
 * turning the caller's data dictionary into key-value strings with KeyValues. StartTrace asks
 * TraceDecisions first and starts a trace only when the request is sampled. On success it stores
 * the start time in an async-local value, which EndTraceAndReturnTraceContext later uses to time
 * the HTTP metric. The context helpers parse ids with oboe.Ids.TryParse to build trace and
 * tracestate headers or to split a traceparent. EndTraceAndReturnTraceContext reads the headers
 * after the trace ends but before DestroyContext clears the context, so that order must be kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using oboe.managed;
using ValteMex.Agent;
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation.Implementation.Handler
{
    /// <summary>
    /// The agent's API for applications and for the ASP.NET Core middleware, over IOboeManaged,
    /// TraceDecisions and TracingScope. Calls that report in a trace return false when none is
    /// running.
    /// </summary>
    public class RealHandler : IInstrumentationAPI
    {
        /// <summary>
        /// Log also writes through this scope, so application messages share the class's logger.
        /// </summary>
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.Implementation.Handler.RealHandler", TracingScope.EVENT_ID_TYPE_INSTRUMENTATION_IMPLEMENTATION_HANDLER);
        /// <summary>
        /// AsyncLocal lets the start time flow with the async calls of the flow that started the
        /// trace. Only a successful StartTrace sets it, and EndTraceAndReturnTraceContext reads it.
        /// </summary>
        private static readonly AsyncLocal<DateTime?> _traceStart = new AsyncLocal<DateTime?>();

        /// <summary>
        /// Null data gives an empty list, or one holding only the backtrace when asked. Values are
        /// converted with the invariant culture, so 1.5 becomes "1.5" even on a thread whose
        /// culture writes "1,5".
        /// </summary>
        private static List<string> KeyValues(IDictionary<string, object> data, bool backtrace)
        {
            List<string> kvps = new List<string>();
            if (data != null)
            {
                foreach (KeyValuePair<string, object> pair in data)
                {
                    kvps.Add(new KeyValue(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture)).ToString());
                }
            }
            if (backtrace)
            {
                Backtrace.SetBackTrace(kvps, 2);
            }
            return kvps;
        }

        /// <summary>
        /// Decides on the trace as TraceDecisions does for a request, continuing a sampled
        /// traceparent, and starts it.
        /// </summary>
        public bool StartTrace(string traceparent, string tracestate, string layerName, string requestUrl, IDictionary<string, object> data, bool backtrace)
        {
            // The same list feeds the sampling decision and the start event, so both see the
            // caller's data.
            List<string> kvps = KeyValues(data, backtrace);
            bool isMetricEnabled;
            string xtraceId;
            Guid aoTraceId;
            XTraceOptionsResponse xtraceOptionsResponse = new XTraceOptionsResponse();
            // Null traceparent, tracestate and URL become empty strings. Because of the
            // short-circuit, the trace is started only when TraceThisRequest returned true. Either
            // failure returns false and leaves the start time untouched.
            if (!TraceDecisions.TraceThisRequest(Scope, kvps, true, layerName, traceparent ?? string.Empty, tracestate ?? string.Empty, string.Empty, requestUrl ?? string.Empty, string.Empty, string.Empty,
                    null, null, out isMetricEnabled, out xtraceId, out aoTraceId, ref xtraceOptionsResponse)
                || !AbstractOboeManaged.Instance.StartTrace(layerName, kvps, string.Empty, string.Empty, true))
            {
                return false;
            }
            // Recorded only after the trace really started, so an unsampled request reports no
            // HTTP metric later.
            _traceStart.Value = DateTime.UtcNow;
            return true;
        }

        public bool EndTrace(string layerName, IDictionary<string, object> data, bool backtrace)
        {
            return AbstractOboeManaged.Instance.EndTrace(layerName, KeyValues(data, backtrace), true, true);
        }

        public bool CreateEntryEvent(string layerName, IDictionary<string, object> data, bool backtrace)
        {
            return AbstractOboeManaged.Instance.Enter(layerName, KeyValues(data, backtrace), false, false, false, true);
        }

        public bool CreateExitEvent(string layerName, IDictionary<string, object> data, bool backtrace)
        {
            return AbstractOboeManaged.Instance.Leave(layerName, KeyValues(data, backtrace), string.Empty, true);
        }

        public bool CreateInfoEvent(string layerName, IDictionary<string, object> data, bool backtrace)
        {
            return AbstractOboeManaged.Instance.ReportInfo(layerName, KeyValues(data, backtrace));
        }

        /// <summary>
        /// An error event (ErrorClass, ErrorMsg, Backtrace) in the current trace.
        /// </summary>
        public bool ReportException(Exception e)
        {
            return e != null && span.Error(null, e);
        }

        /// <summary>
        /// The trace header of the current op (or of the unsampled request) and the tracestate
        /// with this agent's entry first; empty without a context.
        /// </summary>
        public IDictionary<string, string> GetCurrentTraceContext()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            OboeManaged oboe = AbstractOboeManaged.Instance;
            // Without a tracing context the non-trace id is used, so unsampled requests still pass
            // their id downstream.
            string id = oboe.HasTracingContext ? oboe.TraceEdgeIdManaged : oboe.NonTraceId;
            string traceId, opId;
            bool sampled;
            // An id that does not parse yields an empty dictionary, not partial headers.
            if (!global::oboe.Ids.TryParse(id, out traceId, out opId, out sampled))
            {
                return headers;
            }
            // The outgoing trace header carries the whole id; only the tracestate is rebuilt from
            // its parts.
            headers[Constants.GetOutboundTraceRequestHeader()] = id;
            string traceState = oboe.TraceState ?? string.Empty;
            string previous;
            // This agent's vendor entry is the op id plus a flag, so op id "abc" with sampled set
            // gives "abc-01", otherwise "abc-00". The replaced entry comes back in previous and is
            // not used.
            W3C.TraceState.UpdateVendor(opId + "-" + (sampled ? "01" : "00"), ref traceState, out previous);
            headers[Constants.GetInboundTraceStateHeader()] = traceState;
            return headers;
        }

        public bool DestroyContext()
        {
            return AbstractOboeManaged.Instance.DestroyContext();
        }

        public void Log(int severity, string message)
        {
            // The severity integer is cast straight to LogLevel, and every message gets event id
            // 0.
            Scope.Trace((TracingScope.LogLevel)severity, 0, message);
        }

        public bool SummaryMetric(string name, double value, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null)
        {
            return AbstractOboeManaged.Instance.ReportCustomMetricSummary(name, value, count, hostTag, tags);
        }

        public bool IncrementMetric(string name, int count = 1, bool hostTag = false, IDictionary<string, string> tags = null)
        {
            return AbstractOboeManaged.Instance.ReportCustomMetricIncrement(name, count, hostTag, tags);
        }

        public bool ReportMetric(ref string transactionName, string url, long duration, int statusCode, string method, bool error, string domain)
        {
            return AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref transactionName, url, duration, statusCode, method, error, domain);
        }

        public bool ReportMetric(ref string transactionName, long duration, string domain)
        {
            return AbstractOboeManaged.Instance.ReportSpanMetric(ref transactionName, duration, domain);
        }

        public bool SetCustomTransactionName(string transactionName)
        {
            return AbstractOboeManaged.Instance.SetCustomTransactionName(transactionName);
        }

        public bool IsAgentAvailable()
        {
            return OboeInit.InitSent();
        }

        public bool WaitUntilAgentReady(int timeout)
        {
            int statusCode;
            // The status code is dropped; callers who need it use the overload below.
            return WaitUntilAgentReady(timeout, out statusCode);
        }

        public bool WaitUntilAgentReady(int timeout, out int statusCode)
        {
            string warning = string.Empty;
            // Any warning filled in by IsReady is not passed back to the caller.
            CollectorServerResponse response = AbstractOboeManaged.Instance.IsReady(timeout, ref warning);
            // statusCode is the enum's numeric value. The result is true only for OK.
            statusCode = (int)response;
            return response == CollectorServerResponse.OK;
        }

        /// <summary>
        /// The trace id to write into the application's log lines: the traced request's, or with
        /// sampledOnly unset also the unsampled one's.
        /// </summary>
        public string GetCurrentLogTraceId(bool sampledOnly = false)
        {
            OboeManaged oboe = AbstractOboeManaged.Instance;
            // sampledOnly matters only without a tracing context, where it stops the non-trace id
            // from being used. The result is the trace-id part of a parsed id, else an empty
            // string.
            string id = oboe.HasTracingContext ? oboe.TraceEdgeIdManaged : (sampledOnly ? string.Empty : oboe.NonTraceId);
            string traceId, opId;
            bool sampled;
            return global::oboe.Ids.TryParse(id, out traceId, out opId, out sampled) ? traceId : string.Empty;
        }

        /// <summary>
        /// Makes a sampled traceparent the current context, as a trace handed over from another
        /// flow.
        /// </summary>
        public bool SetTraceContext(string traceparent, string tracestate, Guid aoTraceId)
        {
            // An unsampled traceparent is refused and the current context stays as it was.
            if (AbstractOboeManaged.TraceIdNotSampled(traceparent))
            {
                return false;
            }
            OboeManaged oboe = AbstractOboeManaged.Instance;
            // The traceparent serves as both the trace id and the edge id of the new context.
            oboe.SetContext(new XTraceContext(traceparent, traceparent));
            oboe.TraceState = tracestate;
            oboe.AoTraceId = aoTraceId;
            return true;
        }

        /// <summary>
        /// The W3C parts of a traceparent: trace-id, parent-id (the edge) and trace-flags.
        /// </summary>
        public Dictionary<string, string> GetEdge(string traceparent)
        {
            Dictionary<string, string> parts = new Dictionary<string, string>();
            string traceId, opId;
            bool sampled;
            // A traceparent that does not parse gives an empty dictionary.
            if (global::oboe.Ids.TryParse(traceparent, out traceId, out opId, out sampled))
            {
                parts["trace-id"] = traceId;
                parts["parent-id"] = opId;
                parts["trace-flags"] = sampled ? "01" : "00";
            }
            return parts;
        }

        /// <summary>
        /// Ends the trace, reports the HTTP metric for an HTTP service from the trace's start, and
        /// returns the context of the exit event; the context is cleared.
        /// </summary>
        public IDictionary<string, string> EndTraceAndReturnTraceContext(string layerName, IDictionary<string, object> data, bool backtrace, bool hasError = false, bool httpService = false, string url = "", int statusCode = 0, string httpMethod = "")
        {
            // The metric needs both httpService and a start time set by StartTrace in this async
            // flow.
            if (httpService && _traceStart.Value.HasValue)
            {
                string transactionName = string.Empty;
                // One tick is 100 ns, so dividing by 10 gives microseconds: 2.5 ms is 25,000
                // ticks, which becomes 2,500.
                ReportMetric(ref transactionName, url, (DateTime.UtcNow - _traceStart.Value.Value).Ticks / 10, statusCode, httpMethod, hasError, string.Empty);
            }
            // Headers are read only when EndTrace succeeds, and while the context still exists.
            // Otherwise an empty dictionary is returned.
            IDictionary<string, string> headers = AbstractOboeManaged.Instance.EndTrace(layerName, KeyValues(data, backtrace), false, true)
                ? GetCurrentTraceContext() : new Dictionary<string, string>();
            // The context is cleared whether or not EndTrace succeeded.
            DestroyContext();
            return headers;
        }
    }
}
