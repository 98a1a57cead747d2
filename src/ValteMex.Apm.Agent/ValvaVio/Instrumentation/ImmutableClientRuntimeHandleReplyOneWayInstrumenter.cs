/*
 * Extends the after-receive-reply instrumenter to ServiceChannel.HandleReply, closing the
 * WCF-Client layer only for one-way operations. Prologue needs two non-null arguments and reads
 * IsOneWay from the first by reflection. Only when that value is true does it pass the second
 * argument to ProcessExitEvent with async true.
 */
using System;
using System.Reflection;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class ImmutableClientRuntimeHandleReplyOneWayInstrumenter : ImmutableClientRuntimeAfterReceiveReplyInstrumenter {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ImmutableClientRuntimeHandleReplyOneWayInstrumenter", TracingScope.EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_AFTER_RECEIVE_REPLY_INSTRUMENTER);

        public override bool IsTargetMethod(MethodBase method) {
            return string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Channels.ServiceChannel.HandleReply");
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "ImmutableClientRuntimeAfterReceiveReplyInstrumenter.Prologue(): Invoked.");

            // Both arguments are needed: the first carries IsOneWay, the second is handed on.
            if (args == null || args.Length != 2 || args[0] == null || args[1] == null) {
                Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableClientRuntimeAfterReceiveReplyInstrumenter::Prologue(): ProxyRPC missing.");
                return;
            }

            object isOneWayObj;
            // A missing or unreadable property leaves the value null and ends the prologue.
            GetProperty(args[0], "IsOneWay", out isOneWayObj);
            if (isOneWayObj == null) {
                return;
            }

            // Two-way calls return here and produce no exit event from this class.
            if (!(bool)isOneWayObj) {
                return;
            }

            ProcessExitEvent(args[1], true);
        }
    }
}
