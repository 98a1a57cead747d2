// Stand-in for the native CLR profiler, a host that is not rebuilt here. The real profiler
// rewrites each method an [Instrumenter] claims so that it calls span.GenericPrologue on entry
// and span.GenericEpilogue on exit. This stand-in does the same around a call made through it:
// it registers the method with the agent's Instrumenters, runs the prologue, makes the real call
// with the arguments the directives name as modified, and runs the epilogue. While the call
// runs it is on its thread's stack in the reporting stand-in's snapshots. When the agent's
// assembly cannot be loaded, calls run as they are, as under a profiler with no agent.
namespace ClrProfilerStandIn
{
    using System;
    using System.Reflection;
    using oboe.managed;
    using ValvaVio.Instrumentation;

    public static class ClrProfiler
    {
        /// <summary>
        /// Calls the method (a constructor makes a new object) as its rewritten form would run.
        /// Exceptions of the real call reach the caller; the epilogue runs either way.
        /// </summary>
        public static object Invoke(MethodBase method, object target, params object[] args)
        {
            return AgentLoaded.Value ? InvokeInstrumented(method, target, args) : Call(method, target, args);
        }

        /// <summary>
        /// Runs the hooks of a method that the runtime is running now, from a stand-in hook point
        /// inside that call: the prologue, then the epilogue, with no call of its own.
        /// </summary>
        public static void Hook(MethodBase method, object target, params object[] args)
        {
            if (AgentLoaded.Value)
            {
                HookInstrumented(method, target, args);
            }
        }

        private static void HookInstrumented(MethodBase method, object target, object[] args)
        {
            uint methodID;
            if (Instrumenters.Register(method, out methodID))
            {
                var directives = new InstrumentationDirectives();
                span.GenericPrologue(methodID, target, args, directives);
                span.GenericEpilogue(methodID, target, args, null, directives);
            }
        }

        /// <summary>
        /// Without the agent (its assembly cannot be loaded), methods run as they are.
        /// </summary>
        private static readonly Lazy<bool> AgentLoaded = new Lazy<bool>(() =>
        {
            try
            {
                return LoadAgent() != null;
            }
            catch (System.IO.IOException e)
            {
                Console.Error.WriteLine("profiler: the agent is not loaded: {0}", e.Message);
                return false;
            }
        });

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Type LoadAgent()
        {
            return typeof(Instrumenters);
        }

        private static object InvokeInstrumented(MethodBase method, object target, object[] args)
        {
            uint methodID;
            if (!Instrumenters.Register(method, out methodID))
            {
                return Call(method, target, args);
            }

            var directives = new InstrumentationDirectives();
            var hookArgs = (object[])args.Clone();
            span.GenericPrologue(methodID, target, hookArgs, directives);
            foreach (int index in directives.ModifiedArguments)
            {
                args[index] = hookArgs[index];
            }

            object result = null;
            int? threadId = ThreadId();
            if (threadId.HasValue)
            {
                oboe.Snapshots.Enter(threadId.Value, method.DeclaringType.FullName, method.Name);
            }
            try
            {
                result = Call(method, target, args);
            }
            finally
            {
                if (threadId.HasValue)
                {
                    oboe.Snapshots.Exit(threadId.Value);
                }
                bool constructor = method is ConstructorInfo;
                span.GenericEpilogue(methodID, constructor ? result : target, hookArgs, constructor ? null : result, directives);
            }
            return result;
        }

        /// <summary>
        /// The agent's id of this thread, by which thread snapshots are asked for; none where the
        /// agent's Kernel32 import has no counterpart (.NET on Linux).
        /// </summary>
        private static int? ThreadId()
        {
            try
            {
                return TracingScope.GetCurrentWin32ThreadId();
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        private static object Call(MethodBase method, object target, object[] args)
        {
            try
            {
                var constructor = method as ConstructorInfo;
                return constructor != null ? constructor.Invoke(args) : method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
