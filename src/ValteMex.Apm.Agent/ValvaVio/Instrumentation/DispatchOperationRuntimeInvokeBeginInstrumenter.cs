/*
 * Starts a request timer when a WCF service's synchronous method invoker runs, on the
 * "WCF-Service" layer. Prologue only passes the current UTC time to StartRequestTimer. Epilogue is
 * empty, so this class neither stops the timer nor emits events.
 */
using System;
using System.Reflection;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class DispatchOperationRuntimeInvokeBeginInstrumenter : InstrumentedMethodBase {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.DispatchOperationRuntimeInvokeBeginInstrumenter", TracingScope.EVENT_ID_TYPE_DISPATCH_OPERATION_RUNTIME_INVOKE_BEGIN_INSTRUMENTER);

        public override string LayerName {
            get { return "WCF-Service"; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            return string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Dispatcher.SyncMethodInvoker.Invoke");
        }

        public override bool MustHaveContext {
            get { return false; }
        }

        protected override bool ReEntryFilteringEnabled {
            get { return false; }
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_PROLOGUE, "DispatchOperationRuntimeInvokeBeginInstrumenter.Prologue(): Invoked.");

            // The time is taken on entry, before the invoked service method runs.
            StartRequestTimer(DateTime.UtcNow);
        }

        /// <summary>
        /// Overridden as empty so the inherited Epilogue does not run for this target.
        /// </summary>
        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) {}
    }
}
