/*
 * Starts or continues a WCF-Service trace when the service-side ChannelHandler.HandleRequest runs.
 * BeginTrace resumes a trace from an incoming X-Trace ID and edge ID, and on success replaces the
 * caller's context with the current one. HandleNewRequestTrace asks ShouldTrace whether to start a
 * fresh trace. If so, it starts one and persists the context into the request. If not, it writes
 * the returned ID into an X-Trace-Edge SOAP header. Both paths add SoapAction and Request-Orig-URI
 * pairs through CreateEnterEvent. The reflection helpers get the listen URI, listener URI and
 * reader name from WCF objects, giving null or empty when a link is missing.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public partial class ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter : ImmutableWCFRuntimeBase {
        private static TracingScope _scope = new TracingScope("ValvaVio.Instrumentation.ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter", TracingScope.EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_AFTER_RECEIVE_REQUEST_CORE_INSTRUMENTER);
        private static int _channelContextNotSupported = 0;

        public override string LayerName {
            get { return "WCF-Service"; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            return string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Dispatcher.ChannelHandler.HandleRequest");
        }

        /// <summary>
        /// traceEventKeys may already hold pairs from the caller; CreateEnterEvent appends to it.
        /// context is passed by ref: on success it becomes XTraceContext.Current, and on failure it
        /// is left unchanged.
        /// </summary>
        protected bool BeginTrace(List<string> traceEventKeys, ref XTraceContext context, string url, string action) {
            _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter.BeginTrace(): Invoked.");

            CreateEnterEvent(traceEventKeys, url, action);
            
            // The incoming trace ID and edge ID are passed so the new events join the existing
            // trace.
            if(AbstractOboeManaged.Instance.StartTrace(LayerName, traceEventKeys, context.XTraceId, context.EdgeId)) {
                context = XTraceContext.Current;
                return true;
            }

            return false;
        }

        private void HandleNewRequestTrace(string url, Message request) {

            bool isTraceSampled;
            string xtraceID;

            List<string> traceEventKeys = new List<string>();
            // Out parameters are always assigned, so xtraceID is usable in the branch below even
            // when ShouldTrace declines; the first three inputs are empty strings.
            if (!ShouldTrace(traceEventKeys, string.Empty, string.Empty, string.Empty, url, out isTraceSampled, out xtraceID)) {
                _scope.Trace(TracingScope.LogLevel.INFO, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, "ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter.HandleNewRequestTrace(): Not tracing this request.");
                // Even an unsampled request gets the ID written into its message headers.
                PersistHeader(request, xtraceID);
                return;
            }

            // The SOAP action comes from the request's own headers, not from a parameter.
            CreateEnterEvent(traceEventKeys, url, request.Headers.Action);

            // Unlike BeginTrace, this overload is given no incoming IDs.
            if (!AbstractOboeManaged.Instance.StartTrace(LayerName, traceEventKeys)) {
                _scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR, "ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter.HandleNewRequestTrace():Starting a trace for WCF request failed: {0}", url);
                return;
            }

            // The context is persisted only after StartTrace succeeds.
            PersistContext(request);
        }

        /// <summary>
        /// Appends the two pairs to the caller's list; if adding one throws, the pairs already
        /// added stay.
        /// </summary>
        private void CreateEnterEvent(List<string> kvps, string rawUrl, string action) {
            try {
                kvps.Add(new KeyValue("SoapAction", action).ToString());
                kvps.Add(new KeyValue("Request-Orig-URI", rawUrl).ToString());

            } catch (Exception e) {
                _scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_CREATE_EVENT_ERROR, "ImmutableDispatchRuntimeAfterReceiveRequestCoreInstrumenter.CreateEnterEvent(): Failed while aggregating event data. {0}", e.Message);
                _scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        }

        private static void PersistHeader(Message request, string xtraceId) {

            var messageHeader = new MessageHeader<string>(xtraceId);
            // With MustUnderstand false, a receiver that does not recognise the header may ignore
            // it under SOAP rules.
            messageHeader.MustUnderstand = false;

            // The header is named X-Trace-Edge and placed in the agent's SOAP namespace.
            request.Headers.Add(messageHeader.GetUntypedHeader(Edge, SoapNameSpace));
        }

        /// <summary>
        /// Replaces the base lookup: here ListenUri sits on the object's own binder field rather
        /// than on Channel.Binder. If the field is missing, the chained call gets null and the
        /// result is null.
        /// </summary>
        protected override Uri GetBinderListenUri(object proxyRpc) {

            object binder = null;
            object listenUri = null;
            GetField(proxyRpc, "binder", out binder)
                   .GetProperty(binder, "ListenUri", out listenUri);

            return (Uri)listenUri;
        }

        /// <summary>
        /// Tries a Listener property first, then falls back to the Listener of the requestContext
        /// field, and returns null when neither exists.
        /// </summary>
        protected Uri GetListenerUri(object proxyRpc) {

            object requestListener = null;
            object requestContext = null;
            object uriInstance = null;
            GetProperty(proxyRpc, "Listener", out requestListener);
            if (requestListener == null) {
                GetField(proxyRpc, "requestContext", out requestContext);
                if (requestContext == null) {
                    return null;
                }
                GetProperty(requestContext, "Listener", out requestListener);
            }
            // A null listener makes GetProperty return null here, so the result is null.
            GetProperty(requestListener, "Uri", out uriInstance); 

            return (Uri)uriInstance;
        }

        /// <summary>
        /// Reads the reader field's Name. A null request, reader or name gives an empty string.
        /// </summary>
        protected string GetReaderName(object request) {
            if(request == null)
                return string.Empty;

            object reader = null;
            GetField(request, "reader", out reader);
            if(reader == null)
                return string.Empty;
            object readerName = null;
            GetProperty(reader, "Name", out readerName);
            if(readerName == null)
                return string.Empty;

            // A name that is not a string gives null here rather than empty.
            return readerName as string;
        }
    }
}
