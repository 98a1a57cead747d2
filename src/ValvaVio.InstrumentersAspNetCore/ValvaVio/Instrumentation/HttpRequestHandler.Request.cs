using System;
using System.Collections.Generic;
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Helpers;
using Microsoft.AspNetCore.Http;

namespace ValvaVio.Instrumentation
{
    public partial class HttpRequestHandler
    {
        /// <summary>
        /// Decides on the request from its trace, tracestate and X-Trace-Options headers, starts or
        /// continues its trace and keeps it in the request, and starts the request timer. Returns
        /// the X-Trace-Options-Response value and the request's trace id (unsampled when it is not
        /// traced).
        /// </summary>
        private static void BeginRequestInternal(TracingScope scope, HttpContext httpContext, string rawUrl, string url, string filePath, out string xtraceOptionsResponseHeader,
           out string xtraceResponseId)
        {
            DateTime requestStartTime = DateTime.UtcNow;
            IHeaderDictionary headers = httpContext.Request.Headers;
            string inboundTraceId = headers[Constants.GetInboundTraceHeader()];
            string traceState = GetInboundTraceStateHeaderFromRequestHeaders(headers);
            XTraceContext context = RestoreContextTraceId(scope, string.IsNullOrEmpty(inboundTraceId) ? null : inboundTraceId, httpContext, false);
            List<string> kvps = CreateEnterEvent(scope, new List<string>(), rawUrl);

            bool isMetricEnabled;
            string outXTraceId;
            Guid aoTraceId;
            XTraceOptionsResponse xtraceOptionsResponse = new XTraceOptionsResponse();
            bool traced = TraceThisRequest(scope, kvps, true, LAYER_NAME, context.XTraceId, traceState, string.Empty, url, filePath,
                headers[TraceDecisions.X_TRACE_OPTIONS], headers[TraceDecisions.X_TRACE_OPTIONS_SIGNATURE], out isMetricEnabled, out outXTraceId, out aoTraceId, ref xtraceOptionsResponse);
            xtraceOptionsResponseHeader = GetXtraceOptionResponseHeader(xtraceOptionsResponse);
            xtraceResponseId = outXTraceId;
            if (traced)
            {
                TraceDecisions.UpdateEventWithTriggerTraceData(scope, xtraceOptionsResponse, kvps);
                if (AbstractOboeManaged.Instance.StartTrace(LAYER_NAME, kvps))
                {
                    PersistContext(scope, httpContext, XTraceContext.Current, aoTraceId, traceState);
                    ProfilerService.StartProfileSpan(aoTraceId, XTraceContext.Current.XTraceId, string.Empty);
                    xtraceResponseId = XTraceContext.Current.XTraceId;
                }
            }
            StartRequestTimer(scope, requestStartTime, httpContext, GetRequestQueueLength(scope, requestStartTime));
        }

        /// <summary>
        /// Reports the request's metric and, when it is traced, ends its trace with the exit event;
        /// the context is cleared either way.
        /// </summary>
        public static void EndRequest(TracingScope scope, HttpContext httpContext, bool hasError, string url, string exitEdgeId)
        {
            string transactionName = StopRequestTimer(scope, httpContext, hasError, url);
            XTraceContext context = XTraceContext.Current;
            if (!AbstractOboeManaged.Instance.HasTracingContext)
            {
                AbstractOboeManaged.Instance.DestroyContext();
                return;
            }
            ProfilerService.EndProfileSpan(AbstractOboeManaged.Instance.AoTraceId, context.XTraceId);
            EndTrace(scope, httpContext, url, ref context, transactionName, exitEdgeId);
        }
    }
}
