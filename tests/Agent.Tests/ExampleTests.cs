/*
 * Runs the TaskTracing example as a separate process with an agent config written for each test,
 * then reads what the shared collector fixture wrote to its events file. Each test passes a
 * service name that names the home folder under the fixture directory and also begins every event
 * line of that run, so Events keeps runs apart although they share one file. A run that starts the
 * agent writes an init event first and then the program's trace. A run that cannot start it exits
 * with 1, writes no events and gives the reason in its log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiagnosticTool.Tests;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The agent started by a program (the TaskTracing example) against the collector stand-in.
    /// </summary>
    public class ExampleTests : IClassFixture<CollectorFixture>
    {
        private readonly CollectorFixture _fixture;

        public ExampleTests(CollectorFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The settings string goes into appSettings ahead of the collector address and the log
        /// folder. The log-location environment variable is passed empty, and the theory below
        /// reads the run's log from home/log, as the config sets it.
        /// </summary>
        private ToolResult RunExample(string service, string settings)
        {
            string home = Path.Combine(_fixture.Directory, service);
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "valtemex_apm.config"), "<configuration><appSettings>" + settings
                + "<add key=\"ApmCollector\" value=\"" + _fixture.Endpoint + "\" /><add key=\"LogFileLocation\" value=\"" + Path.Combine(home, "log") + "\" /></appSettings></configuration>");
            return _fixture.RunProgram("TaskTracing.exe", new Dictionary<string, string> { { "SW_APM_HOME_DOTNET", home }, { "SW_APM_LOG_FILE_LOCATION", "" } });
        }

        private string[] Events(string service)
        {
            return File.ReadAllLines(_fixture.EventsFile).Where(line => line.StartsWith(service + "\t")).ToArray();
        }

        /// <summary>
        /// Takes the X-Trace field and returns its second dash-separated part, so
        /// "X-Trace:00-T-S-01" gives T, the trace id.
        /// </summary>
        private static string TraceOf(string line)
        {
            return line.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length).Split('-')[1];
        }

        [Fact]
        public void TasksRunInTheCreatorsTrace()
        {
            ToolResult result = RunExample("tasks", "<add key=\"ServiceKey\" value=\"" + CollectorFixture.Token + ":tasks\" /><add key=\"TPLTracingEnabled\" value=\"true\" />");

            Assert.Equal(0, result.ExitCode);
            string[] events = Events("tasks");
            Assert.Contains("__Init:True", events[0]);
            // Skipping the init event leaves only the program's events, and all of them must carry
            // one trace id.
            string[] trace = events.Skip(1).ToArray();
            Assert.Single(trace.Select(TraceOf).Distinct());
            Assert.Equal(2, trace.Count(e => e.Contains("Label:entry\tLayer:TPL\t")));
            Assert.Equal(2, trace.Count(e => e.Contains("Label:exit\tLayer:TPL\t")));
            Assert.Equal(2, trace.Count(e => e.Contains("Label:entry\tLayer:TPL.Task\t")));
            Assert.Equal(2, trace.Count(e => e.Contains("Label:exit\tLayer:TPL.Task\t")));
            Assert.Contains(trace, e => e.Contains("Label:error") && e.Contains("ErrorClass:InvalidOperationException") && e.Contains("ErrorMsg:Unable to ship no such order"));
            Assert.Equal(3, trace.Count(e => e.Contains("Label:exit\tLayer:HttpWebRequest\t")));
            Assert.Equal(3, trace.Count(e => e.Contains("Label:exit\tLayer:HttpClient\t")));
        }

        [Theory]
        [InlineData("noop", "<add key=\"ServiceKey\" value=\"KEY:noop\" /><add key=\"NoOperationMode\" value=\"true\" />", "NoOperationMode is set, nothing is traced")]
        [InlineData("nokey", "", "no service key is set")]
        public void NothingIsTracedWithoutAStart(string service, string settings, string reason)
        {
            ToolResult result = RunExample(service, settings.Replace("KEY", CollectorFixture.Token));

            Assert.Equal(1, result.ExitCode);
            Assert.Empty(Events(service));
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(_fixture.Directory, service, "log")).Single());
            Assert.Contains(reason, log);
        }
    }
}
