/*
 * Hooks ImmutableDispatchRuntime.PrepareReply on the service side. Only for one-way operations
 * does it hand the argument to ProcessWCFServiceReply with async true, reusing the parent's reply
 * handling. Prologue checks for exactly one non-null argument and reads the Operation field and
 * its IsOneWay property by reflection. It warns and stops if either is missing, and returns
 * silently for two-way operations.
 */
using System;
using System.Reflection;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class ImmutableDispatchRuntimePrepareReplyOneWay : ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.ImmutableDispatchRuntimePrepareReply", TracingScope.EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_BEFORE_SEND_REPLY_CORE_INSTRUMENTER);

        public override bool IsTargetMethod(MethodBase method) {
            return string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Dispatcher.ImmutableDispatchRuntime.PrepareReply");
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "ImmutableDispatchRuntimeBeforeSendReplyCoreInstrumenter.Prologue(): Invoked.");

            // Any argument shape but one non-null argument is logged as an error and skipped.
            if (args == null || args.Length != 1 || args[0] == null) {
                Scope.Trace(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableDispatchRuntimePrepareReplyOneWay::Prologue(): ProxyRPC missing.");
                return;
            }

            object operation;
            // Operation is read as a field, public or not, which is why GetField is used instead
            // of GetProperty.
            GetField(args[0], "Operation", out operation);
            if (operation == null) {
                Scope.Trace(TracingScope.LogLevel.WARNING, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableDispatchRuntimePrepareReplyOneWay::Prologue(): Operation missing from ProxyRPC.");
                return;
            }
            object isOneWayMethod;
            GetProperty(operation, "IsOneWay", out isOneWayMethod);
            if (isOneWayMethod == null) {
                Scope.Trace(TracingScope.LogLevel.WARNING, TracingScope.EVENT_ID_PROLOGUE_ERROR, "ImmutableDispatchRuntimePrepareReplyOneWay::Prologue(): OneWay missing from Operation.");
                return;
            }

            // Two-way operations are left to the parent's own target.
            if (!(bool)isOneWayMethod) {
                return;
            }

            // The true flag marks this reply as async, as one-way operations send no reply
            // message.
            ProcessWCFServiceReply(args[0], true);
        }
    }

}
