using System;
using System.Web;
using System.Web.Hosting;
using System.Reflection;
using System.Collections.Generic;
using ValvaVio.Instrumentation;
using ValvaVio.Agent;

namespace ValvaVio.Instrumentation {
    /// <summary>
    /// HttpApplicationInstrumenter is for instrumenting system.web's runtime code.
    /// </summary>
    [Instrumenter]
    public class HttpApplicationInstrumenter : InstrumentedMethodBase
    {
        /// <summary>
        /// The name of the functions this instrumenter supports.
        /// </summary>
        private static Dictionary<string, bool> _TargetMethods;

        private static TracingScope scope = new TracingScope(
                                   "ValvaVio.Instrumentation.HttpApplicationInstrumenter",
                                    250000);
        // Static constructor to load instrumented methods.
        static HttpApplicationInstrumenter()
        {
            _TargetMethods = new Dictionary<string, bool>();

            if (_TargetMethods != null)
                _TargetMethods.Add("ReportRuntimeErrorIfExists", true);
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

        /// <summary>
        /// Returns false so that every call to the target reaches Prologue and Epilogue, including
        /// nested ones.
        /// </summary>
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
            // A method matches only when its declaring type's full name is exactly
            // System.Web.HttpContext and its name is in _TargetMethods.
            return method.DeclaringType.ToString().Equals("System.Web.HttpContext") &&
                    _TargetMethods.ContainsKey(method.Name);
        }

        /// <summary>
        /// Method receives request whether a method can have no context before
        /// it does instrumentation.
        /// </summary>
        public override bool MustHaveContext
        {
            get
            {
                // False because OnError reads HttpContext.Current itself and returns early when it
                // is null.
                return false;
            }
        }

        /// <summary>
        /// Method is called at the entry of each instrumented method.
        /// </summary>
        public override void Prologue(
            Object __this__,
            Object[] args,
            InstrumentationDirectives directives)
        {
            scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE,
                  "HttpApplicationInstrumenter.Prologue(): Invoked.");
            // Error handling runs before the target method, which marks the error as reported, so
            // the reflected flag tells whether the runtime reported it earlier.
            OnError();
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
            scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE,
                  "HttpApplicationInstrumenter.Epilogue(): Invoked.");
        } // Epilogue()


        private void OnError()
        {
            scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE,
                    "HttpApplicationInstrumenter.OnError(): Invoked.");

            try
            {
                HttpContext theContext = HttpContext.Current;
                // There is nothing to report without a current context or without a pending error.
                if (theContext == null || theContext.Error == null)
                    return;

                // Runtime wants to report an error, EndRequest will be called
                // before error is reported. Report error, if it hasn't been
                // reported.
                object reported = ReflectionHelper.GetReflectedField(theContext,
                                    "_runtimeErrorReported", 0);
                // A null value means the field could not be read, and reporting is skipped rather
                // than risking a duplicate report.
                if (reported == null)
                    return;

                // The runtime has not reported this error yet, so the agent reports it now.
                if (!(bool)reported)
                {
                    HttpModuleHelper.ReportError(scope, theContext);
                    return;
                }

                // The runtime has already reported, so the agent reports only if the notification
                // context still holds an error.
                object NotificationContext = ReflectionHelper.GetReflectedProperty(theContext, 
                                       "NotificationContext");
                if (NotificationContext == null)
                    return;

                if (ReflectionHelper.GetReflectedField(NotificationContext, "Error", 0) == null)
                    return;

                HttpModuleHelper.ReportError(scope, theContext);
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed so that this hook never throws into the
                // request pipeline.
                scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_PROLOGUE_ERROR,
                        "HttpApplicationInstrumenter.OnError: Failed while attempting to initialize non-critical tasks. {0}",
                                                          ex.Message);
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        } // OnError()
    } // HttpApplicationInstrumenter
} // namespace
