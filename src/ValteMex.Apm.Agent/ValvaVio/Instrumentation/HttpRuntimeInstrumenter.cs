/*
 * Hooks System.Web.HttpRuntime's ProcessRequestNotificationPrivate and FinishPipelineRequest to
 * begin and end request traces through HttpModuleHelper. Prologue and Epilogue first read a lazily
 * computed enabled flag, set once by Initialize, then pick a handler by argument count: two
 * arguments start a request and one argument finishes it. A shared dictionary keyed by the
 * HttpContext hash code pairs each begin with one end, because entry adds the key and exit removes
 * it, so a repeated begin or end for the same context is skipped. When the two-argument method
 * exits with no current HttpContext, the end path can also be run from Epilogue.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Reflection;
using System.Collections.Generic;
using ValvaVio.Agent;

namespace ValvaVio.Instrumentation {
    /// <summary>
    /// HttpRuntimeInstrumenter is for instrumenting system.web's runtime code.
    /// </summary>
    [Instrumenter]
    public class HttpRuntimeInstrumenter : InstrumentedMethodBase
    {
        /// <summary>
        /// These counts are the only way Prologue and Epilogue tell the two targets apart, since
        /// IsTargetMethod matches by name alone; a call with any other count reaches neither
        /// handler.
        /// </summary>
        private const int PROCESS_REQUEST_NOTIFICATION_PRIVATE_ARG_LENGTH = 2;
        private const int FINISH_PIPELINE_REQUEST_ARG_LENGTH = 1;

        // Keep track if first call so we do not have to requery the initialize state.
        private static bool bInitialized = false;
        // Keep track if instrumentation enabled.
        private static bool _IsInstrumentationEnabled = false;
        // Flag to indicate if the profiling will be enabled
        private static bool IsInstrumentationEnabled {
            get {
                // The flag is set before Initialize is called, so Initialize is attempted only
                // once even when it returns false, and later reads return the cached result.
                if (!bInitialized) {
                    // Only do this logic once as it takes significant time.
                    bInitialized = true;
                    // Initialize returns false when profiling is disabled or when it catches an
                    // exception, so after one failure instrumentation stays off for as long as
                    // these static fields live.
                    _IsInstrumentationEnabled = Initialize();
                }
                return _IsInstrumentationEnabled;
            }
        }
        private static TracingScope scope = new TracingScope(
                                   "ValvaVio.Instrumentation.HttpRuntimeInstrumenter",
                                    TracingScope.EVENT_ID_TYPE_HTTP_RUNTIME_INSTRUMENTER);
        private static Dictionary<string, bool> _TargetMethods;
        /// <summary>
        /// Holds one key for each HttpContext that has begun but not yet ended; only the presence
        /// of the key matters, and the stored value is always true.
        /// </summary>
        private static IConcurrentDictionary<string, bool> _EntryCounters;
        /// <summary>
        /// Guards the one-time creation of _EntryCounters inside the EntryCounters property.
        /// </summary>
        private static readonly object _EntryCountersLock = new object();

        // Static constructor to load instrumented methods.
        static HttpRuntimeInstrumenter()
        {
            // Only the keys are read, through ContainsKey in IsTargetMethod; the bool values carry
            // no meaning.
            _TargetMethods = new Dictionary<string, bool>();

            if (_TargetMethods != null)
            {
                _TargetMethods.Add("ProcessRequestNotificationPrivate", true);
                _TargetMethods.Add("FinishPipelineRequest", true);
            }
        }

        /// <summary>
        /// layer name may be used to set labels in the trace events produced
        /// by the instrumenter.
        /// </summary>
        public override string LayerName {
            get
            {
                return "IIS";
            }
        }

        protected override bool ReEntryFilteringEnabled
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Method receives the method info and must indicate whether it 
        /// is one that this Instrumenter will instrument.
        /// </summary>
        public override bool IsTargetMethod(MethodBase method)
        {
            // The declaring type is compared by its full name string, so a method must belong to
            // exactly this type and also have its name listed in _TargetMethods.
            return method.DeclaringType.ToString().Equals(
                    "System.Web.HttpRuntime") && _TargetMethods.ContainsKey(
                                                                method.Name);
        }

        /// <summary>
        /// Method receives request whether a method can have no context before
        /// it does instrumentation.
        /// </summary>
        public override bool MustHaveContext
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Initialize the tracing and profiling systems as needed and starts
        /// the first trace.
        /// </summary>
        /// <returns>
        /// enabled/disabled.
        /// </returns>
        public static bool Initialize()
        {
            try
            {
                // The profiling check comes before OboeInit.Init, so a disabled profiler returns
                // false without initializing anything; any exception from either step is logged
                // and also yields false.
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE,
                    "HttpRuntimeInstrumenter.Initialize(): Invoked.");

                // Test if profile is enabled.
                if (!HttpModuleHelper.IsProfilingEnabled( scope ) )
                {
                    scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_PROFILING_DISABLED,
                        @"Profiler and HTTP instrumentation are disabled.");
                    return false;
                }
                return OboeInit.Init(scope, "IIS");
            }
            catch (Exception e)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR,
                         String.Format("HttpRuntimeInstrumenter.Initialize(): Unexpected exception occurred {0}",
                                                     e.Message));
                scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
            return false;
        } // Initialize()

        /// <summary>
        /// Method is called at the entry of each instrumented method.
        /// </summary>
        public override void Prologue(
            Object __this__,
            Object[] args,
            InstrumentationDirectives directives)
        {
            scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE,
                  "HttpRuntimeInstrumenter.Prologue(): Invoked.");
            // Every call goes through the lazy flag, so the first instrumented call pays the cost
            // of Initialize and the rest return at once when it was disabled.
            if (!IsInstrumentationEnabled)
            {
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE,
                      "HttpRuntimeInstrumenter.Prologue(): instrumentation is not enabled.");
                return;
            }

            // Two arguments route to the begin handler and one argument to the end handler.
            if (args.Length == PROCESS_REQUEST_NOTIFICATION_PRIVATE_ARG_LENGTH)
                Prologue_ProcessRequestNotificationPrivate(__this__, args, directives);
            else if (args.Length == FINISH_PIPELINE_REQUEST_ARG_LENGTH)
                Prologue_FinishPipelineRequest(__this__, args, directives);
        } // Prologue()


        /// <summary>
        /// Method is called at the exit of each instrumented method.
        /// </summary>
        public override void Epilogue(
            Object __this__,
            Object[] args,
            object returnValue,
            InstrumentationDirectives directives)
        {
            scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_EPILOGUE,
                  "HttpRuntimeInstrumenter.Epilogue(): Invoked.");
            if (!IsInstrumentationEnabled)
            {
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE,
                      "HttpRuntimeInstrumenter.Epilogue(): instrumentation is not enabled.");
                return;
            }

            // Only the two-argument target with no current HttpContext is handled here; when a
            // current context exists, ending the request is left to the one-argument
            // FinishPipelineRequest Prologue.
            if ((args.Length == PROCESS_REQUEST_NOTIFICATION_PRIVATE_ARG_LENGTH) &&
                (System.Web.HttpContext.Current == null))
            {
                if (args[0] != null)
                {
                    object HttpContext;
                    // When the first argument has a RequestContext property that reads as null,
                    // the end path runs from here; with HttpContext.Current null and two
                    // arguments, Prologue_FinishPipelineRequest looks for the context in args[1],
                    // and its exit check drops the call if that context already ended.
                    if (ReflectionHelper.TryGetReflectedProperty(args[0], "RequestContext", out HttpContext) &&
                        HttpContext == null)
                        Prologue_FinishPipelineRequest(__this__, args, directives);

                    Epilogue_ProcessRequestNotificationPrivate(__this__, args, directives);
                }
            }
            else if (args.Length == FINISH_PIPELINE_REQUEST_ARG_LENGTH)
                 Epilogue_FinishPipelineRequest(__this__, args, directives);

        } // Epilogue()

        public void Prologue_ProcessRequestNotificationPrivate(object __this__,
                object[] args,
                InstrumentationDirectives directives)
        {
            try
            {
                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG,
                                  "HttpRuntimeInstrumenter.Prologue_ProcessRequestNotificationPrivate(): BEGIN REQUEST "
                    + "HttpContext={0}", System.Web.HttpContext.Current == null? "NULL" : System.Web.HttpContext.Current.GetHashCode().ToString());

                // Do not instrument if HttpContext.Current is null.
                if (System.Web.HttpContext.Current == null)
                    return;

                // This string is the key shared with Prologue_FinishPipelineRequest; both derive
                // it the same way from the same HttpContext instance, so the later removal matches
                // this addition.
                string ctxHashCode = System.Web.HttpContext.Current.GetHashCode().ToString();

                // ASP.NET reinstantiates the HttpRuntime leading to ping-pong 
                // instrumentation and "bouncing" trace ids. Prevent instrumenting 
                // HttpRuntime reinstances for the same HttpContext.
                if (!CanEnterMethodForContext(ctxHashCode)) {
                    scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG,
                        "HttpRuntimeInstrumenter.Prologue_ProcessRequestNotificationPrivate(): HttpContext={0} Prevent re-entry for same context.", ctxHashCode);

                    return;
                }

                // BeginRequest runs only after the key was added, so each context key gets a
                // single begin until its end removes the key.
                HttpModuleHelper.BeginRequest(scope);
                
                string xtr_hdr = System.Web.HttpContext.Current.Request.Headers[Constants.GetInboundTraceHeader()];
                // The inbound trace header is read here only for the debug message and is not
                // passed on.
                if (!string.IsNullOrEmpty(xtr_hdr) && !Constants.TraceIdNotSampled(xtr_hdr))
                {
                    scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE,
                                      "HttpRuntimeInstrumenter.Prologue_ProcessRequestNotificationPrivate(): After Begin REQUEST "
                        + "HttpContext={0}. X-Trace:{1}", ctxHashCode, xtr_hdr);
                }

            } catch (Exception e) {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, 
                         String.Format("HttpRuntimeInstrumenter.Prologue_ProcessRequestNotificationPrivate(): exception {0} thrown",
                                                     e.Message));
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        } // Prologue_ProcessRequestNotificationPrivate()

        public void Prologue_FinishPipelineRequest(
            object __this__,
            object[] args,
            InstrumentationDirectives directives)
        {
            try
            {
                HttpContext httpContext = System.Web.HttpContext.Current;
                // When there is no current context, the second argument is tried as an
                // HttpContext; a one-argument call fails the length check and returns without
                // ending anything.
                if (httpContext == null) {
                    if ( args != null && args.Length > 1 )
                        httpContext = args[1] as HttpContext;
                    if ( httpContext == null ) {
                        scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE,
                                    "HttpRuntimeInstrumenter.Prologue_FinishPipelineRequest(): END REQUEST HttpContext is null.");
                        
                        return;
                    }
                }
                
               
                // The exit check removes the key added at begin and skips EndRequest when no key
                // exists. For example, a begin adds "5678", the first end removes it and calls
                // EndRequest, and a second end for the same context finds nothing and returns
                // early.
                string ctxHashCode = httpContext.GetHashCode().ToString();
                string xtr_hdr = httpContext.Request.Headers[Constants.GetInboundTraceHeader()];

                // ASP.NET reinstantiates the HttpRuntime leading to ping-pong 
                // instrumentation and "bouncing" trace ids. Prevent instrumenting 
                // HttpRuntime reinstances for the same HttpContext.
                if (!CanExitMethodForContext(ctxHashCode)) {
                    scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG,
                        "HttpRuntimeInstrumenter.Prologue_FinishPipelineRequest(): HttpContext={0} Prevent re-entry for same context. X-Trace:{1}",
                        ctxHashCode, xtr_hdr);

                    return;
                }

                // A missing trace header is logged at Info and a present one at Debug; both cases
                // still go on to EndRequest.
                if (string.IsNullOrEmpty(xtr_hdr))
                    scope.TraceFormat(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_METHOD_TRACE,
                        "HttpRuntimeInstrumenter.Prologue_FinishPipelineRequest(): END REQUEST "
                        + "HttpContext={0}. X-Trace not set in request header",
                        ctxHashCode);
                else
                {
                    scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_TRACE,
                        "HttpRuntimeInstrumenter.Prologue_FinishPipelineRequest(): END REQUEST "
                        + "HttpContext={0}. X-Trace:{1}",
                        ctxHashCode, xtr_hdr);
                }

                // The context is passed explicitly because it may have come from args[1] rather
                // than from HttpContext.Current.
                HttpModuleHelper.EndRequest(scope, httpContext);
            } catch (Exception e) {
                // Any exception while ending the request is logged and not rethrown, so the
                // instrumented HttpRuntime method carries on.
                scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_NOT_TRACING_REQUEST, 
                         "HttpRuntimeInstrumenter.OnEndRequest(): exception {0} thrown",
                                                     e.Message);
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, e.StackTrace);
            }
        } // Prologue_FinishPipelineRequest()

        public void Epilogue_ProcessRequestNotificationPrivate(
            object __this__,
            object[] args,
            InstrumentationDirectives directives)
        {
        } // Epilogue_ProcessRequestNotificationPrivate()

        public void Epilogue_FinishPipelineRequest(
            object __this__,
            object[] args,
            InstrumentationDirectives directives)
        {
        } // Epilogue_FinishPipelineRequest()

        /// <summary>
        /// Registers ctxHashCode in the Entry Counters.
        /// Returns true if this is the first caller for that context, otherwise false.
        /// </summary>
        private bool CanEnterMethodForContext(string ctxHashCode)
        {
            bool result = false;
            // A null or empty key never registers, and the result stays false, so the begin is
            // skipped. Otherwise the result is true only when TryAdd reports the key as added; a
            // second Prologue for the same context hash gets false until
            // Prologue_FinishPipelineRequest removes the key.
            if (!String.IsNullOrEmpty(ctxHashCode)) {
                if (EntryCounters.TryAdd(ctxHashCode, true)) {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Counterpart to CanEnterMethodForContext and attempts to cleanup ctxHashCode from Entry Counters.
        /// Returns true if success and is the first caller to cleanup otherwise false. 
        /// </summary>
        private bool CanExitMethodForContext(string ctxHashCode)
        {
            bool result = false;
            if (!String.IsNullOrEmpty(ctxHashCode)) {
                bool existingValue;
                // The removed value is ignored; only whether a key was removed decides the result,
                // so out of several ends for one context, only the first succeeds.
                if (EntryCounters.TryRemove(ctxHashCode, out existingValue))
                {
                    result = true;
                }
            }
            return result;
        }

        private static IConcurrentDictionary<string, bool> EntryCounters {
            get {
                // The dictionary is created once, on first use, under the lock and reused
                // afterwards. A missing helper assembly, or a failure while creating or casting
                // the service, falls back to Helpers.ConcurrentDictionary.
                lock (_EntryCountersLock) {
                if (_EntryCounters == null) {
                    Assembly concurrentDictionaryHandlerAssembly =
                                 Invokers.LoadAssemblyNet40();
                    if (concurrentDictionaryHandlerAssembly != null) {
                        try {
                            object obj =
                                concurrentDictionaryHandlerAssembly.CreateInstance(
                                    "ValvaVio.Instrumentation.ContextConcurrentDictionaryService");
                            scope.Trace(TracingScope.LogLevel.Debug, 0,
                                        "Context Concurrent Internal Dictionary Loaded");
                            // If CreateInstance returns null, the cast yields null and the call on
                            // it throws, which the catch below turns into the same fallback
                            // dictionary.
                            _EntryCounters =
                                 ((ContextDictionaryService) obj).GetConcurrentDictionary();
                        } catch (Exception e) {
                            scope.TraceFormat(TracingScope.LogLevel.Warning, 0,
                                              "Concurrent Internal not loaded: error: {0}",
                                              e.Message);
                            // Both fallbacks build a Helpers.ConcurrentDictionary, so callers
                            // always receive a non-null dictionary once this property has
                            // returned.
                            _EntryCounters = new Helpers.ConcurrentDictionary<string, bool>();
                        }
                    } else {
                        scope.Trace(TracingScope.LogLevel.Debug, 0,
                            "ValteMex.Instrumentation ConcurrentDictionary class Loaded");
                        _EntryCounters = new Helpers.ConcurrentDictionary<string, bool>();
                    }
                }
                // The return sits inside the lock, so every read of EntryCounters, not only the
                // first, takes the lock.
                return _EntryCounters;
                }
            }
        }
    } // HttpRuntimeInstrumenter
} // namespace
