/*
 * Builds a backtrace as text, either from the current stack or from an exception's stack trace,
 * and adds it to an event's key-value list under "Backtrace". SetBackTrace and SetBackTraceError
 * each add one to skipFrames to drop their own frame, and GetTrimmedCurrentStackTrace adds one
 * more for itself. Add then drops empty text and cuts long text.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using ValteMex.Agent;

namespace ValvaVio.Instrumentation.Helpers
{
    /// <summary>
    /// Adds the "Backtrace" key-value to events; frames of methods marked
    /// [HideMethodInBacktrace] are left out.
    /// </summary>
    public static class Backtrace
    {
        private const string BACKTRACE_KEY = "Backtrace";
        private const int MAX_BACKTRACE_LENGTH = 2048;

        /// <summary>
        /// The current stack, less this call and skipFrames callers.
        /// </summary>
        public static void SetBackTrace(List<string> kvps, int skipFrames)
        {
            // With skipFrames 0, the StackTrace is built with 2 frames skipped (this method and
            // GetTrimmedCurrentStackTrace), so the first frame listed is the caller.
            Add(kvps, GetTrimmedCurrentStackTrace(skipFrames + 1));
        }

        /// <summary>
        /// The exception's stack trace, or the current stack when it has none.
        /// </summary>
        public static void SetBackTraceError(List<string> kvps, int skipFrames, string stackTrace)
        {
            Add(kvps, string.IsNullOrEmpty(stackTrace) ? GetTrimmedCurrentStackTrace(skipFrames + 1) : stackTrace);
        }

        public static string GetTrimmedCurrentStackTrace(int skipFrames)
        {
            var text = new StringBuilder();
            // GetFrames can return null, in which case the result is an empty string and Add drops
            // it; false skips file and line information.
            foreach (StackFrame frame in new StackTrace(skipFrames + 1, false).GetFrames() ?? new StackFrame[0])
            {
                MethodBase method = frame.GetMethod();
                if (method == null || method.IsDefined(typeof(HideMethodInBacktraceAttribute), false))
                {
                    continue;
                }
                // Each frame becomes a line like "   at Type.Method(Int32 count)".
                text.AppendFormat("   at {0}.{1}({2})\n", method.DeclaringType, method.Name,
                    string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name).ToArray()));
            }
            return text.ToString().TrimEnd('\n');
        }

        private static void Add(List<string> kvps, string backtrace)
        {
            if (kvps == null || string.IsNullOrEmpty(backtrace))
            {
                return;
            }
            // A 3000-character trace keeps only its first 2048 characters, so the cut can fall in
            // the middle of a frame.
            if (backtrace.Length > MAX_BACKTRACE_LENGTH)
            {
                backtrace = backtrace.Substring(0, MAX_BACKTRACE_LENGTH);
            }
            kvps.Add(new KeyValue(BACKTRACE_KEY, backtrace).ToString());
        }
    }
}
