/*
 * Ends the WCF-Client layer after the client runtime receives a reply. Prologue needs exactly one
 * non-null argument and passes it to ProcessExitEvent with async false. LeaveEvent builds an exit
 * event from the base CreateExitEvent with no transaction name, adds an edge ID and an Async flag
 * when asked, and submits it to AbstractOboeManaged.Instance.Leave. The one-way reply instrumenter
 * subclasses this class and reuses the flow with async true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public partial class ImmutableClientRuntimeAfterReceiveReplyInstrumenter : ImmutableWCFRuntimeBase {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ImmutableClientRuntimeAfterReceiveReplyInstrumenter", TracingScope.EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_AFTER_RECEIVE_REPLY_INSTRUMENTER);

        public override string LayerName {
            get { return "WCF-Client"; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            return
                string.Format("{0}.{1}", method.DeclaringType, method.Name)
                      .Equals("System.ServiceModel.Dispatcher.ImmutableClientRuntime.AfterReceiveReply");
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "ImmutableClientRuntimeAfterReceiveReplyInstrumenter.Prologue(): Invoked.");

            // Any other argument shape is logged as an error and skipped, so no exit event is
            // recorded for that call.
            if (args == null || args.Length != 1 || args[0] == null) {
                Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableClientRuntimeAfterReceiveReplyInstrumenter::Prologue(): ProxyRPC missing.");
                return;
            }

            ProcessExitEvent(args[0], false);
        }

        /// <summary>
        /// Returns false, and logs the current X-Trace ID, when Leave rejects the event.
        /// </summary>
        protected bool LeaveEvent(string edgeID, bool async) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "ImmutableClientRuntimeAfterReceiveReplyInstrumenter.LeaveEvent(): Invoked.");

            // An empty name means CreateExitEvent adds no TransactionName, so the list starts
            // empty.
            List<string> kvps = CreateExitEvent(string.Empty);

            // Only a non-empty edge ID is attached; otherwise the event carries none of its own.
            if (!String.IsNullOrEmpty(edgeID)) {
                AbstractOboeManaged.SetEdgeId(kvps, edgeID);
            }

            // The Async pair is added only for async exits, as the one-way subclass requests.
            if (async) {
                kvps.Add(new KeyValue("Async", true.ToString()).ToString());
            }

            if (!AbstractOboeManaged.Instance.Leave(LayerName, kvps)) {
                Scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "ImmutableClientRuntimeAfterReceiveReplyInstrumenter.LeaveEvent() failed for X-TraceID: {0}", XTraceContext.Current.XTraceId);
                return false;
            }

            return true;
        }
    }
}
