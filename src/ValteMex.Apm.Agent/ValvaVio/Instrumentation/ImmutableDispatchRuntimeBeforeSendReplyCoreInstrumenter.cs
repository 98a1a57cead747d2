/*
 * Closes the server-side trace of a WCF call when the dispatcher prepares its reply.
 * IsTargetMethod selects ImmutableDispatchRuntime.PrepareAndAddressReply, and Prologue passes that
 * method's single MessageRpc argument to ProcessWCFServiceReply. That method reports a span metric
 * from the shared RequestStartTime. EndTrace then restores the request's trace context from
 * XTraceContextMap if the current one is empty, removes the map entry and sends the exit event.
 * Only after a successful exit is the trace id written back to the caller and the context
 * destroyed, so these steps must stay in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using ValvaVio.Instrumenters35.Helpers;

namespace ValvaVio.Instrumentation
{
    [Instrumenter]
    public class ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter : ImmutableWCFRuntimeBase
    {
        /// <summary>
        /// Shared logger for every instance; the event id tags the entries that come from this
        /// instrumenter.
        /// </summary>
        private static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter", TracingScope.EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_BEFORE_SEND_REPLY_CORE_INSTRUMENTER);
        /// <summary>
        /// Reported as the layer of the exit event in EndTrace.
        /// </summary>
        public override string LayerName { get { return "WCF-Service"; } }

        public override bool IsTargetMethod(MethodBase method)
        {
            // Type formats as its namespace-qualified name, so only this exact type and method
            // name match; overloads with the same name would all match.
            return string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Dispatcher.ImmutableDispatchRuntime.PrepareAndAddressReply");
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_PROLOGUE, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.Prologue(): Invoked.");
            // PrepareAndAddressReply is expected to receive exactly one argument, the MessageRpc;
            // anything else is logged and the call is left untraced.
            if (args == null || args.Length != 1 || args[0] == null)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter::Prologue(): ProxyRPC missing.");
                return;
            }

            // Performing tracing
            ProcessWCFServiceReply(args[0], false);
        }

        /// <summary>
        /// Ends the service trace when the reply is prepared. The transaction name is the
        /// request's action; the span metric runs from the request timer and counts a fault reply
        /// as an error; the caller gets the exit id in the reply headers (none for one-way).
        /// </summary>
        protected void ProcessWCFServiceReply(object messageRpc, bool isOneWay)
        {
            // MessageRpc is read by property name; without a request there is no action and no
            // trace header, so nothing is reported.
            Message request = GetPropertyValue<Message>(messageRpc, "Request");
            if (request == null)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter::ProcessWCFServiceReply(): Request missing from MessageRpc.");
                return;
            }
            // The SOAP action becomes the transaction name; it is passed by ref, so whatever value
            // ReportSpanMetric leaves in it is what EndTrace reports.
            string transactionName = request.Headers.Action;
            if (RequestStartTime.Value.HasValue)
            {
                // A null reply or an unreadable body writer yields an empty type name, which
                // counts as no fault.
                bool fault = GetBodyWriterType(GetPropertyValue<Message>(messageRpc, "Reply")).Contains("Fault");
                // DateTime ticks are 100 ns each, so dividing by 10 gives microseconds: 2.5 ms is
                // 25,000 ticks and is reported as 2,500.
                AbstractOboeManaged.Instance.ReportSpanMetric(ref transactionName, (DateTime.UtcNow - RequestStartTime.Value.Value).Ticks / 10, string.Empty, fault);
                // Clearing the start time keeps a later call from reporting a second metric until
                // a new start time is set.
                RequestStartTime.Value = null;
            }
            // When EndTrace fails, the reply header is skipped and the context stays in place,
            // because DestroyContext is reached only after a successful exit.
            if (!EndTrace(request, transactionName))
            {
                return;
            }
            // The edge id is read after the exit event was sent, from the context as EndTrace left
            // it.
            PersistReplyHeader(messageRpc, XTraceContext.Current.EdgeId, GetHTTPRequest(request), isOneWay);
            AbstractOboeManaged.Instance.DestroyContext();
        }

        private void PersistReplyHeader(object argOne, string xTraceId, HttpRequestMessageProperty httpRequest, bool isOneWay)
        {
            // One-way operations send no reply, so there is nowhere to return the id.
            if (isOneWay)
            {
                return;
            }
            if (httpRequest != null)
            {
                // This sets the EdgeEnd entry on the request's HTTP property, not on the reply
                // message.
                httpRequest.Headers[EdgeEnd] = xTraceId;
            }
            // Any exception while fetching the reply or adding the header is only logged and does
            // not propagate into the dispatcher.
            try
            {
                Message reply = GetPropertyValue<Message>(argOne, "Reply");

                var xTraceHeader = new MessageHeader<string>(xTraceId);
                // MustUnderstand false lets clients that do not know this header ignore it instead
                // of faulting.
                xTraceHeader.MustUnderstand = false;
                reply.Headers.Add(xTraceHeader.GetUntypedHeader(Constants.GetOutboundTraceReplyHeader(), SoapNameSpace));
            }
            catch (Exception e)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_APPEND_HEADERS_ERROR,
                    "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter::PersistReplyHeader(): Failed to add X-TraceID {0} to message headers. Error: {1}.",
                    xTraceId, e.Message);
            }
        }

        protected string GetBodyWriterType(object reply)
        {
            if (reply == null)
            {
                return string.Empty;
            }
            object bodyWriter = null;
            // The field is read by name from the reply object; the fault check in
            // ProcessWCFServiceReply depends on the runtime type of that field.
            GetField(reply, "bodyWriter", out bodyWriter);
            if (bodyWriter == null)
            {
                return string.Empty;
            }
            return bodyWriter.GetType().FullName;
        }

        /// <summary>
        /// The EndTrace() function ends the trace by send an exit event to the oboe collector.
        /// </summary>
        /// <param name="request">incoming message</param>
        /// <param name="transactionName">transaction name reported with the exit event</param>
        protected bool EndTrace(Message request, string transactionName)
        {
            Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.EndTrace(): Invoked.");
            // The value of the request's edge header is the key under which the incoming context
            // was stored in XTraceContextMap; without the header the key stays empty.
            var idx = request.Headers.FindHeader(Edge, SoapNameSpace);
            string traceHeader = string.Empty;
            if (idx >= 0)
            {
                traceHeader = request.Headers.GetHeader<string>(idx);
            }

            XTraceContext incomingCtxt = null;
            // The lookup happens only for a non-empty header; a miss is logged but does not by
            // itself stop the exit.
            if (!string.IsNullOrEmpty(traceHeader) && !XTraceContextMap.TryFind(new string[] { traceHeader }, out incomingCtxt))
            {
                Scope.Trace(TracingScope.LogLevel.Warn, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.EndTrace(): Hmmm, We shouldn't have hit this point.");
            }

            // when no trace id is set in TLS, 
            // set the trace context of the incoming request in TLS 
            if (XTraceContext.IsTraceIdsNotSet(XTraceContext.Current))
            {
                // With an empty current context, the trace can only be closed by restoring the
                // stored one; with no header, no stored ids or a failed SetContext, the map entry
                // is still removed and the method gives up.
                if (string.IsNullOrEmpty(traceHeader) || XTraceContext.IsTraceIdsNotSet(incomingCtxt) ||
                !AbstractOboeManaged.Instance.SetContext(new XTraceContext(incomingCtxt.XTraceId, incomingCtxt.EdgeId)))
                {
                    Scope.Trace(TracingScope.LogLevel.Warn, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.EndTrace(): Hmmm, We shouldn't have hit this point.");
                    RemoveContextFromDictionary(traceHeader);
                    return false; // something went wrong, better return
                }
            }

            // Removal also runs on this path, so each call clears the request's map entry once; an
            // empty key does nothing.
            RemoveContextFromDictionary(traceHeader);
            List<string> exitKVs = CreateExitEvent(transactionName);
            if (!XTraceContext.IsTraceIdsNotSet(incomingCtxt))
            {
                // Setting the stored edge id links the exit event to the edge recorded for the
                // incoming request.
                AbstractOboeManaged.SetEdgeId(exitKVs, incomingCtxt.EdgeId);
            }

            // A failure is logged with the current trace id and returned as false, which makes the
            // caller skip the reply header and DestroyContext.
            if (!AbstractOboeManaged.Instance.EndTrace(LayerName, exitKVs, false, false))
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR, 
                    "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.EndTrace(): OboeManaged.Instance.EndTrace() failed for X-TraceID: {0}",
                    XTraceContext.Current.XTraceId);
                return false;
            }
            
            return true;
        }

        private void RemoveContextFromDictionary(string key)
        {
            try
            {
                // An empty key means no header was seen and there is nothing to remove; a failed
                // removal is only logged.
                if (!string.IsNullOrEmpty(key) && !XTraceContextMap.TryRemove(new string[] { key }))
                {
                    Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.RemoveContextFromDictionary(): Unable to remove trace X-TraceID:{0} from dictionary", key);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so that cleanup cannot abort ending the trace; the
                // stack trace is logged at Debug level.
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.RemoveContextFromDictionary(): An error has occured while removing context from dictionary. {0}", ex.Message);
                Scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }
    }
}
