/*
 * Closes the WCF-Client layer when a client call ends through ServiceChannel.EndCall or the nested
 * SendAsyncResult.CallComplete. Epilogue scans the intercepted arguments for an exception. Without
 * one it defers to the inherited Epilogue. With one it builds its own exit event marked as async
 * and error, carrying the exception's class, message and backtrace, and hands it to
 * AbstractOboeManaged.Instance.Leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation {

    [Instrumenter]
    public class AsyncEndCallInstrumenter : InstrumentedMethodBase {
        private static readonly TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.AsyncEndCallInstrumenter", TracingScope.EVENT_ID_TYPE_ASYNC_END_CALL_INSTRUMENTER_INSTRUMENTER);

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
            if (string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Channels.ServiceChannel.EndCall"))
                return true;
            // Type.ToString writes a nested type with a plus sign, which is why the
            // SendAsyncResult target is spelled ServiceChannel+SendAsyncResult.
            return (string.Format("{0}.{1}", method.DeclaringType, method.Name).Equals("System.ServiceModel.Channels.ServiceChannel+SendAsyncResult.CallComplete"));
        }

        /// <summary>
        /// Returns whether Leave accepted the event. On failure it logs the current X-Trace ID.
        /// </summary>
        private bool LeaveEvent(Exception e) {
            Scope.Trace(TracingScope.LogLevel.DEBUG, TracingScope.EVENT_ID_METHOD_TRACE, "AsyncEndCallInstrumenter.Faulted.LeaveEvent(): Invoked.");

            List<string> kvps = new List<string>();
            kvps.Add(new KeyValue("Async", true.ToString()).ToString());
            kvps.Add(new KeyValue("Spec", "error").ToString());

            // With a null exception the event still goes out, carrying only the Async and Spec
            // pairs.
            if (e != null) {
                kvps.Add(new KeyValue("ErrorClass", e.GetType().Name).ToString());
                kvps.Add(new KeyValue("ErrorMsg", e.Message).ToString());                
                Helpers.Backtrace.SetBackTraceError(kvps, 4, e.StackTrace);
            }
            
            if (!AbstractOboeManaged.Instance.Leave(LayerName, kvps)) {
                Scope.TraceFormat(TracingScope.LogLevel.ERROR, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "AsyncEndCallInstrumenter.Faulted.LeaveEvent() failed for X-TraceID: {0}",XTraceContext.Current.XTraceId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A call that completed with an exception (CallComplete's second argument) ends with an
        /// error exit; any other ends as the base does.
        /// </summary>
        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) {
            // A null args array counts as no exception. OfType skips nulls and non-exceptions, so
            // the first argument that is an Exception or a subclass picks the error path.
            Exception exception = args == null ? null : args.OfType<Exception>().FirstOrDefault();
            if (exception == null) {
                base.Epilogue(__this__, args, returnValue, directives);
                return;
            }
            LeaveEvent(exception);
        }
    }
}
