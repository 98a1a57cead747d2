/*
 * Starts the agent inside the test process once, through AgentFixture, and exercises the handler
 * API against it. The fixture writes a config into its own home under the collector directory,
 * sets the home variable for the whole process and then runs the agent's initializer. The
 * collection definition makes every class marked [Collection("agent")], the WCF tests included,
 * share that one fixture. Tests then read the collector's events file by trace id, and the agent's
 * log files, to see what each call did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DiagnosticTool.Tests;
using ValvaVio.Agent;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Implementation.Handler;
using Xunit;

namespace AspNetCore.Tests
{
    /// <summary>
    /// The agent core (oboe.managed.core) started in this process against the collector stand-in,
    /// and its API for applications.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public AgentFixture()
        {
            Collector = new CollectorFixture();
            string home = Path.Combine(Collector.Directory, "agent-home");
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "valtemex_apm.config"), "<configuration><appSettings>"
                + "<add key=\"ServiceKey\" value=\"" + CollectorFixture.Token + ":sdk\" /><add key=\"ApmCollector\" value=\"" + Collector.Endpoint + "\" />"
                + "<add key=\"LogLevel\" value=\"Info\" /><add key=\"LogFileLocation\" value=\"" + Path.Combine(home, "log") + "\" /></appSettings></configuration>");
            // The variable stays set for the rest of the process, which is why the example app
            // fixture removes it before it starts its unloaded app.
            Environment.SetEnvironmentVariable("SW_APM_HOME_DOTNET", home);
            OboeInit.Initialize();
            LogDirectory = Path.Combine(home, "log");
        }

        public CollectorFixture Collector { get; }
        public string LogDirectory { get; }

        public void Dispose()
        {
            Collector.Dispose();
        }
    }

    /// <summary>
    /// The agent starts once per process, so every class that uses it shares one fixture.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    [Collection("agent")]
    public class RealHandlerTests
    {
        private readonly AgentFixture _agent;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own handler
        /// object; the agent behind it is the one the fixture started.
        /// </summary>
        private readonly RealHandler _handler = new RealHandler();

        public RealHandlerTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// Polls the events file up to 50 times, 100 ms apart, for lines containing traceId. If
        /// fewer than count ever appear, it returns an empty array so the asserts that follow fail
        /// instead of waiting forever.
        /// </summary>
        private string[] Lines(string traceId, int count)
        {
            for (int i = 0; i < 50; i++)
            {
                string[] lines = File.ReadAllLines(_agent.Collector.EventsFile).Where(e => e.Contains(traceId)).ToArray();
                if (lines.Length >= count)
                    return lines;
                Thread.Sleep(100);
            }
            return new string[0];
        }

        [Fact]
        public void EachCallDoesItsWork()
        {
            int status;
            Assert.True(_handler.IsAgentAvailable());
            Assert.True(_handler.WaitUntilAgentReady(5000, out status));
            Assert.Equal((int)CollectorServerResponse.OK, status);
            var data = new Dictionary<string, object> { { "JobId", 7 } };
            Assert.True(_handler.StartTrace(null, null, "sdk-job", "/jobs/7", data, false));
            string traceId = _handler.GetCurrentLogTraceId(true);
            // GetEdge splits the current context's traceparent, and its trace-id part must equal
            // the id that the log trace id call returned.
            Assert.Equal(traceId, _handler.GetEdge(_handler.GetCurrentTraceContext()["traceparent"])["trace-id"]);
            Assert.StartsWith("sw=", _handler.GetCurrentTraceContext()["tracestate"]);

            Assert.True(_handler.CreateEntryEvent("step", data, true));
            Assert.True(_handler.CreateInfoEvent("step", new Dictionary<string, object> { { "Rows", 3 } }, false));
            Assert.True(_handler.ReportException(new TimeoutException("step took too long")));
            Assert.True(_handler.CreateExitEvent("step", null, false));
            Assert.True(_handler.SetCustomTransactionName("jobs.run"));
            string name = string.Empty;
            // An empty name passed by ref comes back filled with the custom transaction name set
            // just above, here "jobs.run".
            Assert.True(_handler.ReportMetric(ref name, 1500, string.Empty));
            Assert.Equal("jobs.run", name);
            Assert.True(_handler.SummaryMetric("queue.depth", 4.5));
            Assert.True(_handler.IncrementMetric("jobs.done"));
            // Ending the trace returns the context of its exit event: the traceparent holds the
            // exit's X-Trace value, and afterwards the current context is empty.
            IDictionary<string, string> after = _handler.EndTraceAndReturnTraceContext("sdk-job", null, false, false, true, "http://127.0.0.1/jobs/7", 200, "POST");
            _handler.Log((int)TracingScope.LogLevel.Error, "job 7 ended");

            // Six events are expected: sdk-job entry, step entry, step info, the error, step exit
            // and sdk-job exit.
            string[] lines = Lines(traceId, 6);
            Assert.Contains(lines, e => e.Contains("Label:entry\tLayer:sdk-job") && e.Contains("JobId:7"));
            Assert.Contains(lines, e => e.Contains("Label:entry\tLayer:step") && e.Contains("Backtrace:"));
            Assert.Contains(lines, e => e.Contains("Label:info\tLayer:step") && e.Contains("Rows:3"));
            Assert.Contains(lines, e => e.Contains("Label:error") && e.Contains("ErrorClass:TimeoutException\tErrorMsg:step took too long"));
            Assert.Contains(lines, e => e.Contains("Label:exit\tLayer:step"));
            string exit = lines.Single(e => e.Contains("Label:exit\tLayer:sdk-job"));
            Assert.Contains(exit.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length), after["traceparent"]);
            // Metric lines are not tied to the trace id, so the whole file is searched.
            string[] all = File.ReadAllLines(_agent.Collector.EventsFile);
            Assert.Contains(all, e => e.Contains("\tMETRIC\t") && e.Contains("Kind:http\tTransactionName:jobs.run") && e.Contains("Status:200\tMethod:POST"));
            Assert.Contains(all, e => e.Contains("\tMETRIC\t") && e.Contains("queue.depth"));
            Assert.Contains(all, e => e.Contains("\tMETRIC\t") && e.Contains("jobs.done"));
            Assert.Empty(_handler.GetCurrentTraceContext());
            // Each log file is read through ReadShared because the agent may still hold it open
            // for writing.
            Assert.Contains("job 7 ended", string.Concat(Directory.GetFiles(_agent.LogDirectory).Select(ReadShared)));
        }

        /// <summary>
        /// FileShare.ReadWrite lets this open a file that another handle holds open for writing,
        /// which File.ReadAllText, sharing only for reading, would refuse.
        /// </summary>
        private static string ReadShared(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void CallsThatNeedATraceReturnFalseWithoutOne()
        {
            // Clears any context left by another test using the shared agent, so the calls below
            // run without a trace.
            Assert.True(_handler.DestroyContext());

            Assert.False(_handler.CreateEntryEvent("step", null, false));
            Assert.False(_handler.CreateInfoEvent("step", null, false));
            Assert.False(_handler.CreateExitEvent("step", null, false));
            Assert.False(_handler.ReportException(new TimeoutException()));
            Assert.False(_handler.EndTrace("step", null, false));
            Assert.Equal(string.Empty, _handler.GetCurrentLogTraceId());
            // With flags 00 the handed-over context is unsampled and refused. The same parent id
            // with flags 01 is accepted, and the next event continues that trace with the parent
            // id as its Edge.
            Assert.False(_handler.SetTraceContext("00-1af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-00", string.Empty, Guid.NewGuid()));
            Assert.True(_handler.SetTraceContext("00-2af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01", string.Empty, Guid.NewGuid()));
            Assert.True(_handler.CreateInfoEvent("handed-over", null, false));
            Assert.Contains(Lines("2af7651916cd43dd8448eb211c80319c", 1), e => e.Contains("Label:info\tLayer:handed-over") && e.Contains("Edge:b7ad6b7169203331"));
            // Removes the adopted context so that later tests sharing the agent start without it.
            _handler.DestroyContext();
        }
    }
}
