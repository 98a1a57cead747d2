using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using ValvaVio.Agent;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumenters35.Helpers;

namespace ValvaVio.Instrumentation {

    public partial class ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter {

        /// <summary>
        /// Service entry when a request arrives: a trace id in the request's SOAP header, else in
        /// its HTTP header, is continued when it is sampled; a request without one starts a trace
        /// when it is sampled. The context is kept with the message for the reply.
        /// </summary>
        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter.Prologue(): Invoked.");

            RequestContext requestContext = args == null || args.Length == 0 ? null : args[0] as RequestContext;
            Message request = requestContext == null ? null : requestContext.RequestMessage;
            if (request == null) {
                _scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter::Prologue(): RequestContext missing.");
                return;
            }
            Uri listenUri = GetListenerUri(requestContext) ?? request.Headers.To;
            string url = listenUri == null ? string.Empty : listenUri.ToString();

            string incomingTraceId;
            HeaderHelper.GetMessageRequestHeader(request, out incomingTraceId);
            if (string.IsNullOrEmpty(incomingTraceId)) {
                HttpRequestMessageProperty httpRequest = GetHTTPRequest(request);
                incomingTraceId = httpRequest == null ? null : httpRequest.Headers[Constants.GetInboundTraceHeader()];
            }
            if (string.IsNullOrEmpty(incomingTraceId)) {
                HandleNewRequestTrace(url, request);
                return;
            }

            bool isTraceSampled;
            string xtraceId;
            List<string> traceEventKeys = new List<string>();
            if (!ShouldTrace(traceEventKeys, incomingTraceId, string.Empty, string.Empty, url, out isTraceSampled, out xtraceId)) {
                PersistHeader(request, xtraceId);
                return;
            }
            XTraceContext context = new XTraceContext(incomingTraceId, incomingTraceId);
            if (BeginTrace(traceEventKeys, ref context, url, request.Headers.Action)) {
                PersistContext(request);
            }
        }

        /// <summary>
        /// The sampling decision for the request, as TraceDecisions makes it for HTTP requests.
        /// </summary>
        private bool ShouldTrace(List<string> traceEventKeys, string xtraceId, string traceState, string aoTraceId, string url, out bool isTraceSampled, out string outXTraceId) {
            bool isMetricEnabled;
            Guid outAoTraceId;
            XTraceOptionsResponse xtraceOptionsResponse = new XTraceOptionsResponse();
            isTraceSampled = TraceDecisions.TraceThisRequest(_scope, traceEventKeys, true, LayerName, xtraceId, traceState, aoTraceId, url, string.Empty, string.Empty,
                null, null, out isMetricEnabled, out outXTraceId, out outAoTraceId, ref xtraceOptionsResponse);
            return isTraceSampled;
        }

        /// <summary>
        /// Keeps the started trace's context in XTraceContextMap under the message's X-Trace-Edge
        /// header, where the reply finds it.
        /// </summary>
        private void PersistContext(Message request) {
            XTraceContext context = XTraceContext.Current;
            PersistHeader(request, context.XTraceId);
            XTraceContextMap.TryAdd(context, new string[] { context.XTraceId });
        }
    }
}
