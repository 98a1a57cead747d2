using System;
using System.Collections.Generic;
using System.Web;
using ValteMex.Agent;
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Traces ASP.NET (System.Web) requests for the agent's IIS module and the System.Web
    /// instrumenters: begins a request's trace, reports its unhandled error and ends it.
    /// </summary>
    public static class HttpModuleHelper
    {
        private const string LAYER_NAME = "IIS";
        private const string AO_TRACE_ID_KEY = "AO_TRACE_ID";
        private const string TRACE_START_TIME_KEY = "Trace-StartRequest";
        private const string TRACE_END_TIME_KEY = "Trace-EndRequest";
        private const string ERROR_REPORTED_KEY = "Trace-ErrorReported";

        /// <summary>
        /// The setup tool gives COR_ENABLE_PROFILING=1 only to the identities of the pools it
        /// instruments, so the variable tells whether this process is one of them.
        /// </summary>
        public static bool IsProfilingEnabled(TracingScope scope)
        {
            bool enabled = Environment.GetEnvironmentVariable(Constants.COR_ENABLE_PROFILING) == "1";
            scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "HttpModuleHelper.IsProfilingEnabled(): {0}={1}", Constants.COR_ENABLE_PROFILING, enabled);
            return enabled;
        }

        /// <summary>
        /// Decides on the current request and starts, or continues, its trace. A request is begun
        /// once; an unsampled incoming id is kept as the NonTraceId for its outgoing calls.
        /// </summary>
        public static void BeginRequest(TracingScope scope)
        {
            HttpContext httpContext = HttpContext.Current;
            if (httpContext == null || httpContext.Items.Contains(TRACE_START_TIME_KEY))
                return;
            httpContext.Items[TRACE_START_TIME_KEY] = DateTime.UtcNow;

            HttpRequest request = httpContext.Request;
            string xtraceId = request.Headers[Constants.GetInboundTraceHeader()] ?? string.Empty;
            string url = GetUrl(request);
            List<string> kvps = new List<string>();
            bool isMetricEnabled;
            string outXTraceId;
            Guid aoTraceId;
            XTraceOptionsResponse xtraceOptionsResponse = new XTraceOptionsResponse();
            bool traced = TraceDecisions.TraceThisRequest(scope, kvps, true, LAYER_NAME, xtraceId, request.Headers[Constants.GetInboundTraceStateHeader()] ?? string.Empty,
                string.Empty, url, request.FilePath, string.Empty, request.Headers[TraceDecisions.X_TRACE_OPTIONS], request.Headers[TraceDecisions.X_TRACE_OPTIONS_SIGNATURE],
                out isMetricEnabled, out outXTraceId, out aoTraceId, ref xtraceOptionsResponse);
            httpContext.Items[AO_TRACE_ID_KEY] = (Guid?)aoTraceId;
            if (!string.IsNullOrEmpty(xtraceOptionsResponse.ResponseHeader))
                httpContext.Response.AppendHeader(TraceDecisions.X_TRACE_OPTIONS_RESPONSE, xtraceOptionsResponse.ResponseHeader);
            if (!traced)
                return;

            TraceDecisions.UpdateEventWithTriggerTraceData(scope, xtraceOptionsResponse, kvps);
            kvps.Add(new KeyValue("Request-Orig-URI", OboeInit.IncludeQueryString ? request.RawUrl : request.Path).ToString());
            kvps.Add(new KeyValue("URL", url).ToString());
            kvps.Add(new KeyValue("HTTPMethod", request.HttpMethod).ToString());
            kvps.Add(new KeyValue("HTTP-Host", request.Url.Host).ToString());
            kvps.Add(new KeyValue("ClientIP", request.UserHostAddress).ToString());
            if (!AbstractOboeManaged.Instance.StartTrace(LAYER_NAME, kvps))
            {
                scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "HttpModuleHelper.BeginRequest(): StartTrace failed for X-TraceID: {0}", outXTraceId);
                return;
            }
            string traceId = XTraceContext.Current.XTraceId;
            ProfilerService.StartProfileSpan(aoTraceId, traceId, string.Empty);
            try
            {
                request.Headers[Constants.GetInboundTraceHeader()] = traceId;
            }
            catch (Exception e)
            {
                scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_APPEND_HEADERS_ERROR, "HttpModuleHelper.BeginRequest(): the request headers are read-only: {0}", e.Message);
            }
            httpContext.Response.AppendHeader(Constants.GetInboundTraceResponseHeader(), traceId);
        }

        /// <summary>
        /// Reports the request's unhandled error (ctx.Error) in its trace, once per exception.
        /// </summary>
        public static void ReportError(TracingScope scope, HttpContext ctx)
        {
            Exception error = ctx.Error;
            if (error == null || ctx.Items[ERROR_REPORTED_KEY] == error || !AbstractOboeManaged.Instance.HasTracingContext)
                return;
            ctx.Items[ERROR_REPORTED_KEY] = error;
            List<string> kvps = new List<string>();
            kvps.Add(new KeyValue("ErrorClass", error.GetType().Name).ToString());
            kvps.Add(new KeyValue("ErrorMsg", error.Message).ToString());
            Helpers.Backtrace.SetBackTraceError(kvps, 0, error.StackTrace);
            if (!AbstractOboeManaged.Instance.ReportError(LAYER_NAME, kvps))
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "HttpModuleHelper.ReportError(): Failed to report the error event.");
        }

        /// <summary>
        /// Reports the span metric of a begun request and ends its trace with the status the
        /// client gets and the transaction name, then clears the context. A request is ended once.
        /// </summary>
        public static void EndRequest(TracingScope scope, HttpContext httpContext)
        {
            if (!httpContext.Items.Contains(TRACE_START_TIME_KEY) || httpContext.Items.Contains(TRACE_END_TIME_KEY))
                return;
            DateTime requestStopTime = DateTime.UtcNow;
            httpContext.Items[TRACE_END_TIME_KEY] = requestStopTime;

            // An error still pending at the end of the request becomes the error page's status.
            HttpRequest request = httpContext.Request;
            Exception error = httpContext.Error;
            int statusCode = error == null ? httpContext.Response.StatusCode : (error as HttpException ?? new HttpException(null, error)).GetHttpCode();
            bool hasError = statusCode >= 500 && statusCode < 600;
            string transactionName = string.Empty;
            long duration = (requestStopTime - (DateTime)httpContext.Items[TRACE_START_TIME_KEY]).Ticks / 10;
            AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref transactionName, GetUrl(request), duration, statusCode, request.HttpMethod, hasError,
                OboeInit.PrependDomain ? request.Url.Host : string.Empty);

            if (!AbstractOboeManaged.Instance.HasTracingContext)
            {
                AbstractOboeManaged.Instance.DestroyContext();
                return;
            }
            ProfilerService.EndProfileSpan((Guid?)httpContext.Items[AO_TRACE_ID_KEY], XTraceContext.Current.XTraceId);
            List<string> kvps = new List<string>();
            kvps.Add(new KeyValue("Status", statusCode.ToString()).ToString());
            kvps.Add(new KeyValue("TransactionName", transactionName).ToString());
            if (!AbstractOboeManaged.Instance.EndTrace(LAYER_NAME, kvps, true))
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "HttpModuleHelper.EndRequest(): EndTrace failed.");
        }

        private static string GetUrl(HttpRequest request)
        {
            return OboeInit.IncludeQueryString ? request.Url.AbsoluteUri : request.Url.GetLeftPart(UriPartial.Path);
        }
    }
}
