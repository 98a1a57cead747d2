/*
 * Marks the WCF client channel's BeginCall as an instrumentation target on the "WCF-Client" layer,
 * with no context required and re-entry filtering off. It overrides neither Prologue nor Epilogue,
 * so the inherited ones run.
 */
using System.Reflection;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class AsyncBeginCallInstrumenter : InstrumentedMethodBase {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.AsyncBeginCallInstrumenter", TracingScope.EVENT_ID_TYPE_ASYNC_BEGIN_CALL_INSTRUMENTER_INSTRUMENTER);

        public override string LayerName {
            get { return "WCF-Client"; }
        }

        public override bool MustHaveContext {
            get { return false; }
        }

        protected override bool ReEntryFilteringEnabled {
            get { return false; }
        }

        public override bool IsTargetMethod(MethodBase method) {
            // Only the method name is compared, so every BeginCall overload matches.
            return (string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Channels.ServiceChannel.BeginCall"));
        }
    }
}
