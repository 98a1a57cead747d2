// Part of the stand-in for the native reporting library ("oboe"): the thread snapshots that the
// native library takes with the CLR profiler. Here the profiler stand-in records, per thread, the
// instrumented calls it is running (Enter before the call, Exit after it); a snapshot of a thread
// is that stack at that moment, innermost call first, as function ids that Names resolves.
namespace oboe
{
    using System.Collections.Generic;
    using System.Linq;

    public static class Snapshots
    {
        /// <summary>
        /// The result of Take for a thread the profiler has not run an instrumented call on.
        /// </summary>
        public const int ThreadUnknown = 1;

        private static readonly object _lock = new object();
        private static readonly Dictionary<int, List<double>> _stacks = new Dictionary<int, List<double>>();
        private static readonly Dictionary<double, string[]> _names = new Dictionary<double, string[]>();
        private static readonly Dictionary<string, double> _ids = new Dictionary<string, double>();

        public static void Enter(int threadId, string className, string methodName)
        {
            lock (_lock)
            {
                string key = className + "\n" + methodName;
                double id;
                if (!_ids.TryGetValue(key, out id))
                {
                    id = _ids.Count + 1;
                    _ids[key] = id;
                    _names[id] = new[] { className, methodName };
                }
                List<double> stack;
                if (!_stacks.TryGetValue(threadId, out stack))
                {
                    _stacks[threadId] = stack = new List<double>();
                }
                stack.Insert(0, id);
            }
        }

        public static void Exit(int threadId)
        {
            lock (_lock)
            {
                List<double> stack;
                if (_stacks.TryGetValue(threadId, out stack) && stack.Count > 0)
                {
                    stack.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// 0 and the thread's stack, or ThreadUnknown and no frames.
        /// </summary>
        public static int Take(int threadId, out double[] functionIds, out long timestamp)
        {
            lock (_lock)
            {
                timestamp = Ids.NowMicroseconds();
                List<double> stack;
                functionIds = _stacks.TryGetValue(threadId, out stack) ? stack.ToArray() : new double[0];
                return stack == null ? ThreadUnknown : 0;
            }
        }

        /// <summary>
        /// The class and method name of each known function id, in the order given.
        /// </summary>
        public static bool Names(double[] functionIds, out string[][] names)
        {
            lock (_lock)
            {
                names = functionIds.Where(_names.ContainsKey).Select(id => _names[id]).ToArray();
                return names.Length == functionIds.Length;
            }
        }
    }
}
