/*
 * Lets unmanaged code write log messages into managed tracing. The constructor wraps Trace in a
 * cdecl delegate, which GetTraceDelegate hands out. Each call fills in missing arguments and
 * forwards to one static TracingScope that every instance shares.
 */
using System;
using System.Linq;
using System.Web;

using System.Runtime.InteropServices;

using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public class TracingScopeExternal
    {
        private static readonly TracingScope tracingScope = new TracingScope(string.Empty, 10000);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TraceDelegate(int logLevel, string message, string scope);
        /// <summary>
        /// Held in a field so the delegate stays reachable as long as this instance does, since
        /// native callers hold only the function pointer.
        /// </summary>
        private TraceDelegate _delegate;

        public TracingScopeExternal()
        {
            _delegate = new TraceDelegate(Trace);
            GC.KeepAlive(_delegate);
        }

        public TraceDelegate GetTraceDelegate()
        {
            return _delegate;
        }

        public void Trace(int logLevel, String message, String scope)
        {
            if (string.IsNullOrEmpty(message))
            {
                message = "Empty message from external source";
            }
            
            if (string.IsNullOrEmpty(scope))
            {
                scope = "TracingScopeExternal";
            }

            // An integer with no matching LogLevel member falls back to Debug instead of being
            // cast to an undefined value.
            TracingScope.LogLevel level = TracingScope.LogLevel.Debug;
            if (Enum.IsDefined(typeof(TracingScope.LogLevel), logLevel))
            {
                level = (TracingScope.LogLevel) logLevel;
            }

            tracingScope.Trace(level, 1, message, scope, TracingScope.EVENT_ID_TYPE_EXTERNAL_TRACE);
        }
    }
}
