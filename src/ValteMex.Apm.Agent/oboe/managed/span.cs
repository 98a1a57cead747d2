/*
 * These static entry points are called from instrumented methods. GenericPrologue and
 * GenericEpilogue look up the instrumenter for a method id, then apply gates: library initialized,
 * tracing context present, and trace id or non-trace id present. They then dispatch by invocation
 * mode to the begin, end or synchronous hooks. Error sends an exception as a list of key-value
 * strings to the shared AbstractOboeManaged instance, and Log forwards a numeric level to the
 * shared TracingScope. Exceptions in the prologue and epilogue paths are caught and logged instead
 * of reaching the instrumented method.
 */
namespace oboe.managed {
    using System;
    using System.Reflection;
    using System.Security;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;
    using ValvaVio.Instrumentation;
    using ValvaVio.Instrumentation.Helpers;
    using ValteMex.Agent;
    using oboe.managed.Helpers;
    using ValvaVio.Agent;
    using System.Runtime.InteropServices;

    public static class span {

        private const int MAX_STATEMENT_LENGTH = 2048;
        private const int MAX_STACKTRACE_LENGTH = 2048;

        private static readonly string Version = RuntimeEnvironment.GetSystemVersion();

        // use machine name as host name
        private static readonly string Host = Environment.MachineName;

        private const string LayerCLR = "dotnet-clr";

        /// <summary>
        /// This is the single tracing scope that every method here uses for its diagnostic output.
        /// </summary>
        private static TracingScope Scope = new TracingScope("oboe.managed.span", TracingScope.EVENT_ID_TYPE_OBOE_MANAGED_SPAN);

        /// <summary>
        /// Builds Spec, ErrorClass (the short type name) and ErrorMsg entries, then hands the list
        /// and the stack trace to Backtrace.SetBackTraceError. It returns false only when
        /// ReportError fails. A null layer is sent as an empty string.
        /// </summary>
        [SecuritySafeCritical]
        public static bool Error(String layer, Exception e) {
            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE, "Oboe.Managed.span.Error(): Invoked. LayerName={0}", layer ?? string.Empty);

            List<string> list = new List<string>();
            KeyValue kv;

            kv = new KeyValue("Spec", "error");
            list.Add(kv.ToString());
            kv = new KeyValue("ErrorClass", e.GetType().Name);
            list.Add(kv.ToString());
            kv = new KeyValue("ErrorMsg", e.Message);
            list.Add(kv.ToString());

            Backtrace.SetBackTraceError(list, 2, e.StackTrace);

            // This logs whatever entry is last after SetBackTraceError has run on the list.
            Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "! error({0})", list[list.Count - 1]);

            if (!AbstractOboeManaged.Instance.ReportError(layer ?? string.Empty, list)) {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_ERROR_ERROR,
                        "OboeManaged.Instance.ReportError() returned error.");
                return false;
            }

            return true;
        }


        /// <summary>
        /// NoInlining keeps this method as its own frame in the call stack. The method returns
        /// silently whenever a gate fails, so the instrumented method runs uninstrumented.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecuritySafeCritical]
        [HideMethodInBacktrace]
        public static void GenericPrologue(uint methodID, object sender, object[] args, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, "GenericPrologue");

            try {
                InvocationModes mode;
                MethodBase methodInfo;
                // The "as" cast gives null both when no instrumenter exists for the id and when it
                // is not an InstrumentedMethodBase; both cases are logged and the method returns.
                InstrumentedMethodBase instrumenter = Instrumenters.CreateInstance(methodID, out mode, out methodInfo) as InstrumentedMethodBase;
                if (instrumenter == null) {
                    Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, "Prologue: Cannot find instrumenter for method id {0}", methodID);
                    return;
                }

                if (instrumenter.MustHaveOboeInitialized && !OboeInit.InitSent()) {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_PROLOGUE_ERROR, "Prologue: APM library isn't initialized, method is not bieng instrumented.");
                    return;
                }

                // XTraceContext is not null: when current context is an entry one or there is an incoming context to continue
                bool isContext = ((OboeManaged)AbstractOboeManaged.Instance).HasTracingContext;
                // TraceId or NonTraceId is set: when continuously tracing && current context has trace ids || sampling has run || NonTraceId is set by incoming context
                bool isTraceId = (isContext || !string.IsNullOrEmpty(((OboeManaged)AbstractOboeManaged.Instance).NonTraceId));
                // The log line includes the current X-Trace and edge ids only when they are set.
                if (instrumenter.MustHaveContext && !isContext) {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_PROLOGUE_ERROR, "Prologue: XTraceContext is null: {0}",
                        !XTraceContext.IsTraceIdsNotSet( XTraceContext.Current) ? "X-Trace: "+ XTraceContext.Current.XTraceId+  " Edge: " + XTraceContext.Current.EdgeId : string.Empty);
                    return;
                }
                // isTraceId is also true whenever a context exists, so this gate adds nothing when
                // MustHaveContext has already passed.
                if (instrumenter.MustHaveTraceId && !isTraceId) {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_PROLOGUE_ERROR, "Prologue: TraceId or NonTraceId is not set and it is required.");
                    return;
                }

                switch (mode) {
                    case InvocationModes.AsyncBegin:
                    case InvocationModes.AsyncLocalBegin:
                        // In the begin and synchronous modes, BeforePrologue runs before the skip
                        // check. GenericEpilogue calls AfterEpilogue in a finally for the same
                        // modes, so the two calls bracket the method.
                        instrumenter.BeforePrologue(methodInfo);
                        {
                            int? reEntryCounter;
                            if (!instrumenter.ShouldSkip(methodInfo, out reEntryCounter)) {
                                instrumenter.BeginPrologue(sender, args, directives);
                            } else {
                                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, "[Filtering Scope] Skipping {0}.{1}.BeginPrologue (ReEntryCounter={2})", methodInfo.DeclaringType, methodInfo.Name, reEntryCounter.Value);
                            }
                        }
                        break;

                    // No BeforePrologue or ShouldSkip call is made in the end modes, matching
                    // GenericEpilogue, which calls no AfterEpilogue for them.
                    case InvocationModes.AsyncEnd:
                    case InvocationModes.AsyncLocalEnd:
                        // Full instrumentation. Can't filter since we don't have the methodinfo on this side of the async call.
                        instrumenter.EndPrologue(sender, args, directives);
                        break;
                    // Any mode value not listed is handled as synchronous.
                    case InvocationModes.Synchronous:
                    default:
                        instrumenter.BeforePrologue(methodInfo);
                        {
                            int? reEntryCounter;
                            if (!instrumenter.ShouldSkip(methodInfo, out reEntryCounter)) {
                                instrumenter.Prologue(sender, args, directives);
                            } else {
                                Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, "[Filtering Scope] Skipping {0}.{1}.Prologue (ReEntryCounter={2})", methodInfo.DeclaringType, methodInfo.Name, reEntryCounter.Value);
                            }
                        }
                        break;
                }
            } catch (Exception e) {
                // A failure in lookup, in the gates or in an instrumenter hook is logged and
                // swallowed here, so the instrumented method continues normally.
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, "Prologue: Instrumentation Failure. {0}", e.Message);
                Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.Message);
            }
        }

        /// <summary>
        /// Applies the same lookup and gates as GenericPrologue, so a method that was gated out in
        /// the prologue is normally gated out here as well.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecuritySafeCritical]
        [HideMethodInBacktrace]
        public static void GenericEpilogue(uint methodID, object sender, object[] args, object returnValue, InstrumentationDirectives directives) {
            Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE, "GenericEpilogue");
            try {
                InvocationModes mode;
                MethodBase methodInfo;
                InstrumentedMethodBase instrumenter = Instrumenters.CreateInstance(methodID, out mode, out methodInfo) as InstrumentedMethodBase;
                if (instrumenter == null) {
                    Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EPILOGUE_ERROR, "Epilogue: Cannot find instrumenter for method id {0}", methodID);
                    return;
                }

                if (instrumenter.MustHaveOboeInitialized && !OboeInit.InitSent()) {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EPILOGUE_ERROR, "Epilogue: APM library isn't initialized, method is not bieng instrumented.");
                    return;
                }

                // XTraceContext is not null: when current context is an entry one or there is an incoming context to continue
                bool isContext = ((OboeManaged)AbstractOboeManaged.Instance).HasTracingContext;
                // TraceId or NonTraceId is set: when continuously tracing && current context has trace ids || sampling has run || NonTraceId is set by incoming context
                bool isTraceId = (isContext || !string.IsNullOrEmpty(((OboeManaged)AbstractOboeManaged.Instance).NonTraceId));
                if (instrumenter.MustHaveContext && !isContext) {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EPILOGUE_ERROR, "Epilogue: XTraceContext is null: {0}",
                        !XTraceContext.IsTraceIdsNotSet(XTraceContext.Current) ? "X-Trace: " + XTraceContext.Current.XTraceId + " Edge: " + XTraceContext.Current.EdgeId : string.Empty);
                    return;
                }
                if (instrumenter.MustHaveTraceId && !isTraceId) {
                    Scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EPILOGUE_ERROR, "Epilogue: TraceId or NonTraceId is not set and it is required.");
                    return;
                }

                switch (mode) {
                    case InvocationModes.AsyncBegin:
                    case InvocationModes.AsyncLocalBegin:
                        {
                            // The try/finally makes AfterEpilogue run even if ShouldSkip or
                            // BeginEpilogue throws; the exception then reaches the outer catch and
                            // is logged.
                            try {
                                int? reEntryCounter;
                                if (!instrumenter.ShouldSkip(methodInfo, out reEntryCounter)) {
                                    instrumenter.BeginEpilogue(sender, args, returnValue, directives);
                                } else {
                                    Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE, "[Filtering Scope] Skipping {0}.{1}.BeginEpilogue (ReEntryCounter={2})", methodInfo.DeclaringType, methodInfo.Name, reEntryCounter.Value);
                                }
                            } finally {
                                instrumenter.AfterEpilogue(methodInfo);
                            }
                        }
                        break;

                    // The end modes call only EndEpilogue, without ShouldSkip or AfterEpilogue.
                    case InvocationModes.AsyncEnd:
                    case InvocationModes.AsyncLocalEnd:
                        // Full instrumentation. Can't filter since we don't have the methodinfo on this side of the async call.
                        instrumenter.EndEpilogue(sender, args, returnValue, directives);
                        break;
                    case InvocationModes.Synchronous:
                    default:
                        {
                            try {
                                int? reEntryCounter;
                                if (!instrumenter.ShouldSkip(methodInfo, out reEntryCounter)) {
                                    instrumenter.Epilogue(sender, args, returnValue, directives);
                                } else {
                                    Scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE, "[Filtering Scope] Skipping {0}.{1}.Epilogue (ReEntryCounter={2})", methodInfo.DeclaringType, methodInfo.Name, reEntryCounter.Value);
                                }
                            } finally {
                                instrumenter.AfterEpilogue(methodInfo);
                            }
                        }
                        break;
                }
            } catch (Exception e) {
                // As in the prologue, the exception is logged and not rethrown.
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EPILOGUE_ERROR, "Epilogue: Instrumentation Failure. {0}", e.Message);
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        }

        /// <summary>
        /// The integer is cast to the enum without a range check, and every message is traced under
        /// EVENT_ID_EPILOGUE. If tracing throws, the message is reported once more at Error level
        /// along with the exception text.
        /// </summary>
        public static void Log(int logLevel, string message) {
            try {
                TracingScope.LogLevel level = (TracingScope.LogLevel)logLevel;
                Scope.Trace(level, TracingScope.EVENT_ID_EPILOGUE, message);
            } catch (Exception e) {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_EPILOGUE, "oboe.managed.Span: Failed to log a message {0}. exception {1} thrown", message, e.Message);
            }

        }

        private static void TraceArguments(object __this__, object[] args, object returnValue = null, bool ignoreReturnValue = true) {
        }
    }
}
