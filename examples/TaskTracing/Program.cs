/*
 * Starts the agent and stops with exit code 1 if no init event was sent. It then asks
 * TraceDecisions whether to trace one operation. If so, it starts the trace and runs two Tasks
 * built through ClrProfiler.Invoke, one of which throws. The traced operation also makes the
 * outgoing calls in CallOut. After EndTrace, one more HttpClient call runs outside the trace. The
 * agent is shut down on both branches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ClrProfilerStandIn;
using ValvaVio.Agent;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;

namespace TaskTracing
{
    /// <summary>
    /// Starts the agent with the settings of valtemex_apm.config and SW_APM_* variables, then
    /// traces one operation that creates two Tasks through the profiler stand-in, as the agent
    /// sees them in an application the profiler loaded it into; the second task fails. The
    /// operation then makes outgoing HTTP calls, and one more HttpClient call follows its trace.
    /// </summary>
    partial class Program
    {
        const string LAYER = "task-tracing";

        static int Main(string[] args)
        {
            OboeInit.Initialize();
            if (!OboeInit.InitSent())
            {
                Console.Error.WriteLine("The agent did not start; the agent log says why.");
                return 1;
            }
            string warning = string.Empty;
            // Waits up to 8000 ms for the collector; the answer is only printed, and the run goes
            // on whatever it is.
            CollectorServerResponse response = AbstractOboeManaged.Instance.IsReady(8000, ref warning);
            Console.WriteLine("Collector {0}: {1} {2}", AbstractOboeManaged.Instance.GetCollectorEndpoint(), response, warning);

            var scope = new TracingScope("TaskTracing", 0);
            var kvps = new List<string>();
            bool metrics;
            string xtraceId;
            Guid aoTraceId;
            var optionsResponse = new XTraceOptionsResponse();
            // StartTrace runs only when TraceThisRequest says to trace; if either returns false,
            // only xtraceId is printed.
            if (!TraceDecisions.TraceThisRequest(scope, kvps, true, "task-tracing", string.Empty, string.Empty, string.Empty, "/tasks", string.Empty, "TaskTracing.Run",
                string.Empty, string.Empty, out metrics, out xtraceId, out aoTraceId, ref optionsResponse)
                || !AbstractOboeManaged.Instance.StartTrace(LAYER, kvps))
            {
                Console.WriteLine("The operation is not traced ({0}).", xtraceId);
            }
            else
            {
                Console.WriteLine("Tracing {0}", XTraceContext.Current.XTraceId);
                ConstructorInfo taskConstructor = typeof(Task).GetConstructor(new[] { typeof(Action<object>), typeof(object) });
                // Invoke builds the Task but does not start it; Start is called separately. Sum
                // receives a boxed 10.
                var work = (Task)ClrProfiler.Invoke(taskConstructor, null, new Action<object>(Sum), 10);
                var failing = (Task)ClrProfiler.Invoke(taskConstructor, null, new Action<object>(Fail), "no such order");
                work.Start();
                failing.Start();
                try
                {
                    // WaitAll waits for both tasks. The InnerException here is the one thrown by
                    // Fail: "Unable to ship no such order".
                    Task.WaitAll(work, failing);
                }
                catch (AggregateException e)
                {
                    Console.WriteLine("A task failed: {0}", e.InnerException.Message);
                }
                string server = Serve();
                CallOut(server);
                // The trace ends before the next call, so that HttpClient request is made with no
                // trace.
                AbstractOboeManaged.Instance.EndTrace(LAYER, new List<string>(), true);
                Console.WriteLine("HttpClient GET with no trace: {0}", (int)Client.GetAsync(server + "untraced").Result.StatusCode);
            }
            AbstractOboeManaged.Instance.Shutdown();
            return 0;
        }

        static void Sum(object count)
        {
            int sum = 0;
            // With count 10 the loop adds 1 through 10 and prints 55.
            for (int i = 1; i <= (int)count; i++)
            {
                sum += i;
            }
            Console.WriteLine("Sum: {0}", sum);
        }

        static void Fail(object order)
        {
            throw new InvalidOperationException("Unable to ship " + order);
        }
    }
}
