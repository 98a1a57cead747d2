/*
 * Traces the construction of System.Threading.Tasks.Task and carries the caller's trace context
 * onto the thread that runs the task's body. When a Task constructor is hit, Prologue may send an
 * Enter event for the TPL layer and records in a thread-static flag whether it did, so that
 * Epilogue on the same thread sends the matching Leave. If the constructor's first argument is an
 * Action<object> and a trace is active, Prologue swaps in MethodInTheMiddle as the delegate and a
 * StateWrapper as its state. MethodInTheMiddle later installs the captured context, wraps the
 * original action in a TPL.Task Enter/Leave pair, runs it and destroys the context.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using System.Data.Common;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using ValvaVio.Agent;
using ValteMex.Agent;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation;

namespace ValvaVio.Instrumentation {
    [Instrumenter]
    public class TaskInstrumenter : InstrumentedMethodBase {
        private static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.TaskInstrumenter", TracingScope.EVENT_ID_TYPE_TASK_INSTRUMENTER);
        /// <summary>
        /// Names the outer layer that Prologue and Epilogue open and close; the task body runs
        /// under the inner layer "TPL.Task".
        /// </summary>
        private static string _LayerName = "TPL";
        /// <summary>
        /// Whether this thread's last Prologue sent its Enter event; Epilogue leaves only then.
        /// </summary>
        [ThreadStatic]
        private static bool _enterSent;

        public override string LayerName { get { return _LayerName; } }
        protected override bool ReEntryFilteringEnabled { get { return false; } }

        #region InstrumentedMethodBase Members

        public override bool IsTargetMethod(MethodBase method) {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "TaskInstrumenter.IsTargetMethod(): Invoked.");
            ParameterInfo[] paramInfos = method.GetParameters();
            // Constructors are named ".ctor", so every Task constructor overload reflected on Task
            // itself yields "System.Threading.Tasks.Task..ctor" and matches. Members reflected on
            // the generic Task`1 type produce a different string and do not match.
            bool isTarget = String.Format("{0}.{1}", method.ReflectedType.ToString(), method.Name).Equals("System.Threading.Tasks.Task..ctor");
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_IS_TARGET_METHOD, String.Format("IsTargetMethod/: {0}.{1}={2}", method.ReflectedType.ToString(), method.Name, isTarget));
            return isTarget;
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, string.Format("TaskInstrumenter.Prologue(): Invoked. TID={0}", Thread.CurrentThread.ManagedThreadId));

            // Starting from false on each call means a Prologue that sends nothing, including when
            // TPLTracing is off, clears any true left by an earlier call on this thread.
            bool eventSent = false;
            if (OboeInit.TPLTracing) {
                TryEnterEvent(_LayerName, true, true, ref eventSent);
            }
            _enterSent = eventSent;

            // Only the Action<object> constructor form is rewritten; other delegate types pass
            // through unchanged after the Enter event.
            if (args != null && args.Length > 0 && args[0] != null && args[0] is Action<object>) {
                XTraceContext caller = OboeManaged.Instance.GetContext();
                // With no trace ids on the constructing thread there is no context to carry, so
                // the arguments are left untouched and the case is logged.
                if (!XTraceContext.IsTraceIdsNotSet(caller)) {
                    // The original delegate is kept before slot 0 is overwritten, because the
                    // wrapper must still be able to call it later; the original state from slot 1
                    // goes into the wrapper along with the caller's context.
                    object moved_method = args[0];
                    args[0] = new Action<object>(MethodInTheMiddle);
                    args[1] = new StateWrapper { 
                        Method = moved_method, 
                        Argument = args.Length >= 2 ? args[1] : null,
                        Context = caller
                    };
                    // Both overwritten slots are listed in the directives as modified, so the
                    // replaced delegate and state are marked as changed.
                    directives.ModifiedArguments.AddRange(new int[] { 0, 1 });
                    Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, "TaskInstrumenter.Prologue(): MITM=True.");
                } else {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, String.Format("TaskInstrumenter.Prologue(): Failed to restore context. XTrace={0}.", caller != null ? caller.XTraceId : null));
                }
            }

        }


        /// <summary>
        /// Try to create and send the Enter event verbosely reporting any exceptions
        /// </summary>
        /// <param name="layerName">label to be used as value of the Layer KVP for this event</param>
        private static void TryEnterEvent(string layerName, bool async, bool backtrace, ref bool eventSent) {
            try {
                List<string> infoKVs = new List<string>();
                if (backtrace) {
                    // The backtrace is dropped from the event when it comes back null or empty.
                    String backtraceStr = Backtrace.GetTrimmedCurrentStackTrace(3);
                    if (!String.IsNullOrEmpty(backtraceStr)) {
                        infoKVs.Add(new KeyValue("Backtrace", backtraceStr).ToString());
                    }
                }

                if (async) {
                    // Adds the flag as the text "True", which is the result of bool.ToString.
                    infoKVs.Add(new KeyValue("Async", true.ToString()).ToString());
                }

                // eventSent is set only when Enter reports success; on failure or exception it
                // keeps the value the caller passed, and nothing is rethrown, so the caller
                // carries on.
                if (!OboeManaged.Instance.Enter(layerName, infoKVs)) {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, "TaskInstrumenter.TryEnterEvent(): Failed to report Enter event.");
                } else {
                    eventSent = true;
                }
            }
            catch (Exception ex) {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR, String.Format("TaskInstrumenter.TryEnterEvent(): Failed. {0}.", ex.Message));
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        /// <summary>
        /// Try to create and send the Leave event verbosely reporting any exceptions
        /// </summary>
        /// <param name="layerName">label to be used as value of the Layer KVP for this event</param>
        private static void TryLeaveEvent(string layerName) {
            try {
                // Leave carries no extra key-values, and a failure is only logged, so tracing
                // problems never stop the instrumented code.
                if (!OboeManaged.Instance.Leave(layerName, new List<string>())) {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, "TaskInstrumenter.TryLeaveEvent(): Failed to report Leave event.");
                }
            }
            catch (Exception ex) {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR, String.Format("TaskInstrumenter.TryLeaveEvent(): Failed. {0}.", ex.Message));
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        [HideMethodInBacktrace]
        public static void MethodInTheMiddle(Object state) {
            try {
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "TaskInstrumenter.MethodInTheMiddle(): Invoked.");
            }
            catch (Exception) { } //guard against no config
            bool eventSent = false;
            StateWrapper wrapper = state as StateWrapper;
            // If state is not a StateWrapper holding an Action<object>, the method returns without
            // invoking anything.
            if (wrapper != null && wrapper.Method != null && wrapper.Method is Action<object>) {
                try {
                    // A wrapper without a context skips both the context setup and the Enter
                    // event, but the finally block still runs the action and destroys the context.
                    if (wrapper.Context != null) {
                        XTraceContext caller = wrapper.Context;
                        // A fresh context is set on the worker thread; when EdgeId is null the
                        // XTraceId stands in as the edge.
                        OboeManaged.Instance.SetContext(new XTraceContext(caller.XTraceId, caller.EdgeId ?? caller.XTraceId));

                        if (OboeInit.TPLTracing) {
                            // The inner event is sent with async set to false and with a
                            // backtrace, unlike the outer TPL Enter, which sets both.
                            TryEnterEvent(String.Format("{0}.Task", _LayerName), false, true, ref eventSent);
                        }
                    }
                }
                catch (Exception ex) {
                    Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_RESTORE_CONTEXT_ERROR, String.Format("TaskInstrumenter.MethodInTheMiddle(): Failed to restore context. {0}", ex.Message));
                    Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
                    // This return does not skip the finally block: the original action still runs
                    // after a context failure, and the Leave and DestroyContext steps follow.
                    return;
                } finally {
                    try {
                        (wrapper.Method as Action<object>).Invoke(wrapper.Argument);
                    }
                    catch (Exception ex) {
                        Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ACTION_CONTEXT_ERROR, String.Format("TaskInstrumenter.MethodInTheMiddle(): Failed while invoking the original Action. {0}", ex.Message));
                        List<string> infoKVs = new List<string> { new KeyValue("ErrorClass", ex.GetType().Name).ToString(), new KeyValue("ErrorMsg", ex.Message).ToString(), new KeyValue("Backtrace", ex.StackTrace).ToString() };
                        // An exception from the task body is reported as an error event with its
                        // class, message and stack trace, then rethrown so the task itself still
                        // fails.
                        OboeManaged.Instance.ReportError(String.Empty, infoKVs);
                        throw;
                    }
                    finally {
                        // The Leave is sent only when the matching TPL.Task Enter succeeded, which
                        // keeps the Enter and Leave events paired.
                        if (eventSent) {
                            TryLeaveEvent(String.Format("{0}.Task", _LayerName));
                        }

                        // Runs on every path after the action, including when it throws, so the
                        // worker thread does not keep the caller's trace context afterwards.
                        OboeManaged.Instance.DestroyContext();
                    }
                }
            }
        } //MethodInTheMiddle


        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE, "TaskInstrumenter.Epilogue(): Invoked.");
            // _enterSent is thread-static and is set by the Prologue for the same constructor
            // call. If TPLTracing is switched off between the two calls, the Leave is skipped even
            // though an Enter was sent.
            if (OboeInit.TPLTracing && _enterSent) {
                // This closes the TPL layer that the prologue opened, only when its Enter was sent.
                TryLeaveEvent(_LayerName);
            }
        }


        #endregion
    } //TaskInstrumenter


    /// <summary>
    /// Carries the original delegate, its state and the caller's context from Prologue to
    /// MethodInTheMiddle. Method is typed as object and is checked to be an Action&lt;object&gt;
    /// before it is called.
    /// </summary>
    public class StateWrapper {
        public object Method { get; set; }
        public object Argument { get; set; }
        public XTraceContext Context { get; set; }
    }
}
