/*
 * Request-side helpers for tracing an ASP.NET Core request. They copy trace ids into the incoming
 * request headers so later code can read them, time the request and report an HTTP span metric,
 * derive a transaction name from MVC route values, and build the key-value lists for the entry and
 * exit events. StartRequestTimer stores the start time in HttpContext.Items and StopRequestTimer
 * reads it back and writes an end marker, so the start must be recorded first and later stop calls
 * for the same HttpContext return early. EndTrace builds the exit event with CreateExitEvent and
 * passes it to AbstractOboeManaged.Instance.EndTrace under the aspnet-core layer.
 */
using System;
using System.Web;
using System.Collections.Generic;
using ValteMex.Agent;
using System.Text.RegularExpressions;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Agent;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;

namespace ValvaVio.Instrumentation
{
    public partial class HttpRequestHandler
    {
        private const string LAYER_NAME = "aspnet-core";
        private const string SETTINGS_RESET = "SETTINGS_RESET";
        /// <summary>
        /// Items key shared by StartRequestTimer, which writes the UTC start time, and
        /// StopRequestTimer, which needs it before reporting anything.
        /// </summary>
        private const string TRACE_START_TIME_KEY = "Trace-StartRequest";
        /// <summary>
        /// Key set to true in an XTraceContext's Data when its id came from an inbound header.
        /// </summary>
        private const string XTracePropagated = "X-Trace-Propagated";

        public static void BeginRequest(TracingScope scope, HttpContext httpContext, string rawUrl, string url, string filePath, out string xtraceOptionsResponseHeader,
           out string xtraceResponseId)
        {
            BeginRequestInternal(scope, httpContext, rawUrl, url, filePath, out xtraceOptionsResponseHeader, out xtraceResponseId);
        }

        /// <summary>
        /// A non-null header id is passed as both constructor arguments and flagged as propagated.
        /// Only null yields the context with empty ids, so an empty header string still takes the
        /// propagated branch.
        /// </summary>
        public static XTraceContext RestoreContextTraceId(TracingScope scope, string xTraceHeaderId, HttpContext context, bool reentrantPossible)
        {
            if (xTraceHeaderId != null)
            {
                XTraceContext xTraceContext = new XTraceContext(xTraceHeaderId, xTraceHeaderId);
                xTraceContext.Data.Add(XTracePropagated, true);
                scope.TraceFormat(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "RestoreContext(): progagated request path ({0} ID={1})", Constants.GetInboundTraceHeader(), xTraceHeaderId);
                return xTraceContext;
            }
            else
            {
                return new XTraceContext(String.Empty, String.Empty);
            }

        }

        /// <summary>
        /// Only the context's XTraceId is forwarded; nothing else from the context is written.
        /// </summary>
        public static void PersistContext(TracingScope scope, HttpContext httpContext, XTraceContext context, Guid aoTraceId, string traceState)
        {
            PersistTraceId(scope, httpContext, context.XTraceId, aoTraceId, traceState);
        }

        /// <summary>
        /// Save xtraceId in a scope for downstream operations
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="httpContext"></param>
        /// <param name="context"></param>
        /// <param name="aoTraceId"></param>
        public static void PersistTraceId(TracingScope scope, HttpContext httpContext, string xTraceId, Guid aoTraceId, string traceState)
        {
            
            // Writes go to the request headers, not the response, with logError false. A failed
            // write is therefore logged only at TRACE, and the remaining headers are still
            // attempted.
            AppendToHeaders(scope, httpContext.Request.Headers, Constants.GetInboundTraceHeader(), xTraceId, false);
            // The AO-Trace value is built from this HttpContext's hash code and the AO trace id.
            AppendToHeaders(scope, httpContext.Request.Headers, "AO-Trace", Constants.GetAoTraceIdHeader(httpContext.GetHashCode().ToString(), aoTraceId.ToString()), false);
            if (!String.IsNullOrEmpty(traceState))
            {
                AppendToHeaders(scope, httpContext.Request.Headers, Constants.GetInboundTraceStateHeader(), traceState, false);
            }
            

        }
        /// <summary>
        /// Replaces the value through the indexer when the key already holds a non-empty value, and
        /// otherwise calls Add. Returns true on success. Any exception returns false: it is logged
        /// at ERROR with the stack at DEBUG when logError is set, and otherwise as one TRACE line.
        /// </summary>
        private static bool AppendToHeaders(TracingScope scope, IHeaderDictionary headers, string key, string val, bool logError)
        {
            try
            {
                if (!string.IsNullOrEmpty(headers[key]))
                {
                    headers[key] = val;
                }
                else
                {
                    headers.Add(key, val);
                }
                return true;
            }
            catch (Exception e)
            {
                if (logError)
                {
                    scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_APPEND_HEADERS_ERROR, "HttpInstrumentaitonModule.AppendToHeaders(): Failed to append '{0}={1}' to headers. {2}", key ?? "NULL", val ?? "NULL", e.Message);
                    scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
                    return false;
                }
                scope.TraceFormat(TracingScope.LogLevel.TRACE, TracingScope.EVENT_ID_APPEND_HEADERS_ERROR, "HttpInstrumentaitonModule.AppendToHeaders(): Failed to append '{0}={1}' to headers. {2}", key ?? "NULL", val ?? "NULL", e.Message);
                return false;
            }
        }


        /// <summary>
        /// Try to get controller and action name
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static bool GetControllerAction(HttpContext context, out string controller, out string action)
        {
            // Outputs start empty, so every false return leaves empty strings behind.
            controller = string.Empty;
            action = string.Empty;

            var controllerRouteValue =
                RoutingHttpContextExtensions.GetRouteValue(context, "controller");
            var actionRouteValue = RoutingHttpContextExtensions.GetRouteValue(context, "action");
            // Without a controller route value the result is false, even if an action value
            // exists.
            if (controllerRouteValue == null)
                return false;

            // A route value that is not a string becomes null through the as cast.
            controller = controllerRouteValue as string;
            if (actionRouteValue != null)
                action = actionRouteValue as string;

            // True needs at least one non-empty name. For example, controller Home with no action
            // route value returns true with an empty action, which StopRequestTimer turns into the
            // transaction name "Home.".
            if (string.IsNullOrEmpty(controller) && string.IsNullOrEmpty(action))
                return false;
            return true;
        }

        private static string GetInboundTraceStateHeaderFromRequestHeaders(IHeaderDictionary headers)
        {
            string tracestate = string.Empty;
            // Reads tracestate only when OboeInit.OpenTelemetry is set and the header exists;
            // otherwise the result stays empty.
            if (OboeInit.OpenTelemetry && headers.ContainsKey("tracestate"))
                tracestate = headers["tracestate"];
            return tracestate;
        }

        /// <summary>
        /// HTTP request queue information from IIS. If https://stackoverflow.com/questions/41045785/net-request-queue-times comes through, this metric will be used to determine
        /// the queue duration. This initial version assumes a duration of 0.
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="requestStartTime"></param>
        /// <returns></returns>
        private static double GetRequestQueueLength(TracingScope scope, DateTime requestStartTime)
        {
            double queueDurationMs = 0;

            return queueDurationMs;
        }


        private static List<string> CreateEnterEvent(
            TracingScope scope,
            List<string> kvps,
            string rawUrl)
        {
            try
            {
                // Unless OboeInit.IncludeQueryString is set, everything from the first '?' is
                // dropped, so /orders/7?page=2 becomes /orders/7. Because the test is index > 0, a
                // URL that starts with '?' is kept whole.
                if (!OboeInit.IncludeQueryString && !string.IsNullOrEmpty(rawUrl))
                {
                    // Substring the url by the first '?' if present
                    int index = rawUrl.IndexOf('?');
                    if (index > 0)
                        rawUrl = rawUrl.Substring(0, index);
                }

                // The caller's list is appended to and returned, not copied.
                kvps.Add(new KeyValue("Request-Orig-URI", rawUrl).ToString());
                scope.TraceFormat(TracingScope.LogLevel.TRACE, 0, "creating start event url: {0}", rawUrl);

            }
            catch (Exception exception)
            {
                // On failure the list is still returned, holding whatever was added before the
                // exception.
                scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_CREATE_EVENT_ERROR, String.Format("HttpRuntimeInstrumenter.CreateEnterEvent(): Failed while aggregating event data. {0}", exception.Message));
                scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, exception.StackTrace);

            }
            return kvps;
        }

        /// <summary>
        /// Records the request start time for service call statistics
        /// </summary>
        /// <param name="startTimeUtc"></param>
        private static void StartRequestTimer(TracingScope scope, DateTime startTimeUtc, HttpContext context, double requestQueueLength)
        {
            // Without Items there is nowhere to keep the start time, so StopRequestTimer will
            // later report nothing for this request.
            if (context.Items == null)
            {
                return;
            }

            // The first recorded start time is kept; later calls for the same request leave it
            // unchanged.
            if (context.Items.ContainsKey(TRACE_START_TIME_KEY))
            {
                // Add check for multiple calls
                scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_APPEND_HEADERS_ERROR, "HttpInstrumentaitonModule.StartRequestTimer(): trace-startrequest header already set");
                return;
            }
            context.Items[TRACE_START_TIME_KEY] = startTimeUtc;
        }
        private static String GetXtraceOptionResponseHeader(XTraceOptionsResponse xtraceOptionsResponse)
        {

            // Null means there is no options response, which is returned as an empty header value.
            if (xtraceOptionsResponse != null)
            {
                return xtraceOptionsResponse.ResponseHeader;
            }
            return string.Empty;
        }

        private static bool TraceThisRequest(TracingScope scope,
            List<string> traceEventKeys,
            bool destroyContext, string serviceName, string xtraceId, string traceState, string aoTraceId, string url, string filePath, string xtrace_options,
            string xtrace_options_hmac,
            out bool isMetricEnabled,
            out string outXTraceId, out Guid outAoTraceId, ref XTraceOptionsResponse xTraceOptionsResponse)
        {
            // Forwards every argument to TraceDecisions.TraceThisRequest, inserting string.Empty
            // as the argument between filePath and xtrace_options.
            return TraceDecisions.TraceThisRequest(scope, traceEventKeys, destroyContext, serviceName, xtraceId, traceState, aoTraceId, url, filePath, string.Empty, xtrace_options, xtrace_options_hmac, out isMetricEnabled, out outXTraceId, out outAoTraceId, 
                ref
                xTraceOptionsResponse);
        }

        private static string StopRequestTimer(TracingScope scope, HttpContext context, bool hasError, string url)
        {
            try
            {
                // Each early return yields an empty transaction name and reports no metric.
                if (context?.Items == null)
                {
                    return String.Empty;
                }

                // Check that onendrequest has not already been called for this request
                if (context.Items.ContainsKey("Trace-EndRequest"))
                {
                    return String.Empty;
                }

                // Only report metric if trace-starttime was successfully set
                if (!context.Items.ContainsKey(TRACE_START_TIME_KEY))
                {
                    return String.Empty;
                }

                DateTime requestStopTime = DateTime.UtcNow;

                string controller;
                string action;
                string transactionName = String.Empty;
                // The transaction name is controller.action, so Home and Index give Home.Index.
                if (GetControllerAction(context, out controller, out action))
                {
                    transactionName = controller + "." + action;
                }

                string domain = String.Empty;

                // clear the url if the transactionName is not empty
                if (!String.IsNullOrEmpty(transactionName))
                {
                    url = String.Empty;
                }

                // Any status from 500 to 599 marks the request as an error, even when the caller
                // passed hasError false.
                if (context.Response.StatusCode >= 500 && context.Response.StatusCode < 600)
                {
                    hasError = true;
                }

                if (OboeInit.PrependDomain)
                {
                    // With OboeInit.PrependDomain, the Host value, including any port, is passed
                    // as the domain.
                    domain = context.Request.Host.Value;
                }

                // The end marker is written before the start time is cast and the metric reported.
                // If those steps throw, a later call still returns early instead of reporting
                // again.
                context.Items["Trace-EndRequest"] = requestStopTime;
                DateTime requestStartTime = (DateTime)context.Items[TRACE_START_TIME_KEY];

                // Ticks are 100 ns each, so a 2.5 ms request is 25,000 ticks, which the division
                // turns into 2,500 microseconds.
                TimeSpan duration = requestStopTime - requestStartTime;
                //convert from maximum 100 nanosecond precision to microsecond precision
                //https://msdn.microsoft.com/en-us/library/system.timespan.ticks.aspx
                long requestDurationMicroseconds = duration.Ticks / 10;

                string httpMethod = context.Request.Method;


                // transactionName is passed by ref, so the name returned to the caller is whatever
                // the metric call leaves in it.
                AbstractOboeManaged.Instance.ReportHttpSpanMetric(ref transactionName, url, requestDurationMicroseconds, context.Response.StatusCode, httpMethod, hasError, domain);
                scope.TraceFormat(TracingScope.LogLevel.TRACE, 0, "HttpRequestHandler.StopRequestTimer.ReportingMetric(): transaction name: {0} url: {1}", transactionName, url);
                return transactionName;
            }
            catch (Exception e)
            {
                // The exception is logged and the method falls through to return an empty name.
                scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_METRIC_TIMING_ERROR, "HttpRequestHandler.StopRequestTimer(): exception {0} thrown", e.Message);
                scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }

            return String.Empty;

        }

        /// <summary>
        /// Sends the closing exit event for the request, using the given trace context for the exit edge
        /// when no exit edge id was supplied.
        /// </summary>
        /// <param name="context">The context in whose scope this request operated</param>
        private static bool EndTrace(TracingScope scope, HttpContext httpContext, String url, ref XTraceContext context, String transactionName, string exitEdgeId)
        {
            scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "HttpRequestHandler.EndTrace(): Invoked.");


            string httpMethod = httpContext.Request.Method;
            int statusCode = httpContext.Response.StatusCode;

            // The client address is empty when the connection has no remote IP. Absent X-Forwarded
            // headers convert to null or empty strings and are skipped by CreateExitEvent.
            string clientIP = httpContext.Connection.RemoteIpAddress !=null ? httpContext.Connection.RemoteIpAddress.ToString():String.Empty;
            string xForwardedFor = httpContext.Request.Headers["X-Forwarded-For"];
            string xForwardedHost = httpContext.Request.Headers["X-Forwarded-Host"];
            string xForwardedProto = httpContext.Request.Headers["X-Forwarded-Proto"];
            string xForwardedPort = httpContext.Request.Headers["X-Forwarded-Port"];

            // A caller-supplied exit edge takes precedence. Otherwise the context's EdgeId is
            // used, but only when the context has its trace ids set.
            if (String.IsNullOrEmpty(exitEdgeId) && !XTraceContext.IsTraceIdsNotSet(context))
            {
                exitEdgeId = context.EdgeId;
            }

            List<string> kvp = CreateExitEvent(scope, transactionName, url, httpMethod, statusCode, clientIP, xForwardedFor, xForwardedHost, xForwardedProto, xForwardedPort, exitEdgeId);

            bool clearContext = true;

            // End trace.
            if (!AbstractOboeManaged.Instance.EndTrace(LAYER_NAME, kvp, clearContext, false))
            {
                // On failure the X-Trace id is logged and false is returned; the call is not
                // retried.
                scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, String.Format("OboeManaged.Instance.EndTrace() failed for X-TraceID: {0}", context.XTraceId));
                return false;
            }
            return true;
        }

        //Create exit edge
        private static List<string> CreateExitEvent(TracingScope scope,
            string transactionName, string absoluteUri, string httpMethod, int statusCode, string clientIP, string xForwardedFor, string xForwardedHost, string xForwardedProto, string xForwardedPort,
            string exitEdgeId = "")
        {
            // If anything below throws, the list built so far is returned, so the exit event may
            // carry only part of its keys.
            List<string> kvps = new List<string>();
            try
            {
                Match ma = Regex.Match(absoluteUri, @"(http|https?)://([^/]+?)(:\d+?)?/");
                string scheme = ma.Groups[1].Value;
                string hostName = ma.Groups[2].Value;
                string port = ma.Groups[3].Value.Replace(":", string.Empty);
                port = !String.IsNullOrEmpty(port) ? port : HttpEntryHelper.DefaultPort(scheme);

                kvps.Add(new KeyValue("HTTP-Host", hostName ?? absoluteUri).ToString());
                kvps.Add(new KeyValue("URL", absoluteUri).ToString());
                kvps.Add(new KeyValue("HTTPMethod", httpMethod).ToString());
                kvps.Add(new KeyValue("Status", statusCode.ToString()).ToString());

                if (!string.IsNullOrEmpty(transactionName))
                {
                    kvps.Add(new KeyValue("TransactionName", transactionName).ToString());
                }

                // The edge id is added, through AbstractOboeManaged.SetEdgeId, only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(exitEdgeId))
                {
                    AbstractOboeManaged.SetEdgeId(kvps, exitEdgeId);
                }

                // Port, Proto, ClientIP and each Forwarded-* key are added only when their value
                // is non-empty.
                if (!String.IsNullOrEmpty(port))
                {
                    kvps.Add(new KeyValue("Port", port).ToString());
                }

                if (!String.IsNullOrEmpty(scheme))
                {
                    kvps.Add(new KeyValue("Proto", scheme).ToString());
                }

                if (!String.IsNullOrEmpty(clientIP))
                {
                    kvps.Add(new KeyValue("ClientIP", clientIP).ToString());
                }
                if (!String.IsNullOrEmpty(xForwardedFor))
                {
                    kvps.Add(new KeyValue("Forwarded-For", xForwardedFor).ToString());
                }
                if (!String.IsNullOrEmpty(xForwardedHost))
                {
                    kvps.Add(new KeyValue("Forwarded-Host", xForwardedHost).ToString());
                }
                if (!String.IsNullOrEmpty(xForwardedProto))
                {
                    kvps.Add(new KeyValue("Forwarded-Proto", xForwardedProto).ToString());
                }
                if (!String.IsNullOrEmpty(xForwardedPort))
                {
                    kvps.Add(new KeyValue("Forwarded-Port", xForwardedPort).ToString());
                }
            }
            catch (Exception e)
            {
                scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "HttpRequestHandler.CreateExitEvent(): Failed while aggregating event data. {0}", e.Message);
                scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
            return kvps;
        }




    }
}
