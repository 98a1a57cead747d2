/*
 * Runs the diagnostic tool against the fixture's collectors and checks its exit code and output
 * for each outcome: help, invalid switches, malformed service keys, bad collector addresses,
 * accepted and refused connections, and which source a setting was taken from. Each run goes
 * through CollectorFixture.Run, so none of them inherits SW_APM_ variables from the host. xUnit's
 * class fixture shares one set of collectors and one events file across every test in the class.
 * The asserted codes are 0 for success and 101 to 108 for the failure kinds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DiagnosticTool.Tests
{
    public class DiagnosticToolTests : IClassFixture<CollectorFixture>
    {
        private readonly CollectorFixture _fixture;

        public DiagnosticToolTests(CollectorFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Service keys have the form "&lt;token&gt;:&lt;service&gt;"; the default service name
        /// "tests" is valid, so only the token part changes between tests.
        /// </summary>
        private string Key(string token, string service = "tests")
        {
            return token + ":" + service;
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            ToolResult result = _fixture.Run(null, "/HELP");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Usage: dotnet_diagnostic_tool", result.Output);
        }

        /// <summary>
        /// Each row is an invalid command line: an unknown switch, /ServiceKey without its value, a
        /// zero timeout, and help combined with another switch.
        /// </summary>
        [Theory]
        [InlineData("/Bogus")]
        [InlineData("/ServiceKey")]
        [InlineData("/Timeout", "0")]
        [InlineData("/?", "/Verbose")]
        public void InvalidCommandLineExits103(params string[] arguments)
        {
            ToolResult result = _fixture.Run(null, arguments);

            Assert.Equal(103, result.ExitCode);
            Assert.Contains("Invalid arguments", result.Output);
        }

        [Theory]
        [InlineData("no-colon", "Unable to find ':'")]
        [InlineData(":svc", "API Token is empty")]
        [InlineData("abc:svc", "should be 64 or 71 characters")]
        [InlineData("TOKEN64:", "Service Name is empty")]
        [InlineData("TOKEN64:LONGNAME", "less than 255")]
        [InlineData("TOKEN64:my svc,x", "but found characters ' ',','")]
        public void MalformedServiceKeyExits102WithReason(string key, string reason)
        {
            // TOKEN64 becomes the valid 64-character token, so only the service part is at fault,
            // and LONGNAME becomes 256 'n' characters, over the length the message names.
            key = key.Replace("TOKEN64", CollectorFixture.Token).Replace("LONGNAME", new string('n', 256));

            ToolResult result = _fixture.Run(null, "/ServiceKey", key);

            Assert.Equal(102, result.ExitCode);
            Assert.Contains(reason, result.Output);
        }

        [Theory]
        [InlineData("bad host:443")]
        [InlineData("127.0.0.1:port")]
        [InlineData("127.0.0.1:0")]
        public void InvalidCollectorExits108(string collector)
        {
            // A valid key is passed, so the only thing wrong is the collector address: a host
            // containing a space, a non-numeric port, or port 0.
            ToolResult result = _fixture.Run(null, "/ServiceKey", Key(CollectorFixture.Token), "/ApmCollector", collector);

            Assert.Equal(108, result.ExitCode);
            Assert.Contains("ApmCollector argument is not valid", result.Output);
        }

        [Fact]
        public void AcceptedKeyConnectsAndSendsTheInitEvent()
        {
            ToolResult result = _fixture.Run(null, "/ServiceKey", Key(CollectorFixture.Token, "accepted-svc"), "/ApmCollector", _fixture.Endpoint, "/InitLayer", "test-layer");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Has connection succeeded? YES", result.Output);
            // Each event a collector receives becomes one tab-separated line in the shared events
            // file; this test's unique service name keeps lines written by other tests from
            // matching.
            Assert.Contains(File.ReadAllLines(_fixture.EventsFile), line => line.StartsWith("accepted-svc\tEVENT\tLabel:single\tLayer:test-layer\t") && line.EndsWith("__Init:True"));
        }

        [Theory]
        [InlineData("unknown", 104, "invalid api token")]
        [InlineData("closed", 105, "connection error")]
        [InlineData("busy", 106, "collector is busy, try again later")]
        [InlineData("overlimit", 107, "limit exceeded for this api token")]
        [InlineData("silent", 101, "unknown error")]
        public void CollectorAnswerGivesExitCode(string collector, int exitCode, string reason)
        {
            // Port 0 lets the operating system pick a free port; the listener never accepts or
            // answers, which makes it the "silent" collector.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string silent = listener.LocalEndpoint.ToString();
                // The rows pair a token with a collector: an unlisted token, port 1 on loopback
                // where no collector was started, the busy collector, the token listed with 0, and
                // the silent listener.
                var cases = new Dictionary<string, string[]>
                {
                    { "unknown", new[] { CollectorFixture.UnknownToken, _fixture.Endpoint } },
                    { "closed", new[] { CollectorFixture.Token, "127.0.0.1:1" } },
                    { "busy", new[] { CollectorFixture.Token, _fixture.BusyEndpoint } },
                    { "overlimit", new[] { CollectorFixture.OverLimitToken, _fixture.Endpoint } },
                    { "silent", new[] { CollectorFixture.Token, silent } },
                };

                // /Timeout 1000 bounds the wait in the silent case, where no answer ever arrives
                // to end the connection attempt.
                ToolResult result = _fixture.Run(null, "/ServiceKey", Key(cases[collector][0]), "/ApmCollector", cases[collector][1], "/Timeout", "1000");

                Assert.Equal(exitCode, result.ExitCode);
                Assert.Contains("Has connection succeeded? NO", result.Output);
                Assert.Contains("Connection has failed because of " + reason, result.Output);
            }
            finally
            {
                // Stopped in finally, so the port is released even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void ConfigurationFileIsUsedWithoutArguments()
        {
            // No command-line key or collector is given, and Run strips SW_APM_SERVICE_KEY and
            // SW_APM_COLLECTOR, so both values can only come from the config file in the folder
            // named by SW_APM_HOME_DOTNET.
            string home = WriteConfiguration("config-home", Key(CollectorFixture.Token, "from-file"), _fixture.Endpoint);

            ToolResult result = _fixture.Run(new Dictionary<string, string> { { "SW_APM_HOME_DOTNET", home } });

            Assert.Equal(0, result.ExitCode);
            // The tool masks the token and keeps only its first and last four characters; for the
            // 64-character test token that leaves 0123 and cdef around 56 asterisks.
            Assert.Contains("Use ServiceKey 0123********************************************************cdef:from-file specified in the configuration file.", result.Output);
            Assert.Contains("Use ApmCollector " + _fixture.Endpoint + " specified in the configuration file.", result.Output);
        }

        [Fact]
        public void EnvironmentWinsOverConfigurationFile()
        {
            string home = WriteConfiguration("env-home", Key(CollectorFixture.Token, "from-file"), "127.0.0.1:1");

            ToolResult result = _fixture.Run(new Dictionary<string, string>
            {
                { "SW_APM_HOME_DOTNET", home },
                { "SW_APM_SERVICE_KEY", Key(CollectorFixture.UnknownToken, "from-env") },
                { "SW_APM_COLLECTOR", _fixture.Endpoint }
            });

            Assert.Equal(104, result.ExitCode);
            Assert.Contains("Use ServiceKey eeee********************************************************eeee:from-env specified by SW_APM_SERVICE_KEY environment variable.", result.Output);
        }

        [Fact]
        public void CommandLineWinsOverEnvironment()
        {
            // The environment carries the unknown token and the command line the accepted one;
            // exit 0 shows that the command-line key won.
            ToolResult result = _fixture.Run(new Dictionary<string, string> { { "SW_APM_SERVICE_KEY", Key(CollectorFixture.UnknownToken) } },
                "/ServiceKey", Key(CollectorFixture.Token), "/ApmCollector", _fixture.Endpoint);

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("specified in command line.", result.Output);
        }

        [Fact]
        public void VerboseWritesAgentDebugLinesAndToolLog()
        {
            string agentLog = Path.Combine(_fixture.Directory, "verbose-log");

            ToolResult result = _fixture.Run(new Dictionary<string, string> { { "SW_APM_LOG_FILE_LOCATION", agentLog } },
                "/ServiceKey", Key(CollectorFixture.Token), "/ApmCollector", _fixture.Endpoint, "/Verbose");

            Assert.Equal(0, result.ExitCode);
            // Single requires exactly one agent log file in the folder this run named.
            string log = File.ReadAllText(Directory.GetFiles(agentLog, "ValteMexAPM_DotNetAgentLog_*").Single());
            Assert.Matches(@"Level=DEBUG TID=\d+ Scope=OboeManaged Message=collector .* answered Ok", log);
            // The tool writes its own log to a fixed path, not to SW_APM_LOG_FILE_LOCATION.
            Assert.Contains("Diagnostic tool has exited with success code: 0", File.ReadAllText("/var/tmp/ValteMex/dotnet_diagnostic_tool.core.log"));
        }

        /// <summary>
        /// Writes a minimal appSettings file holding ServiceKey and ApmCollector into a new folder
        /// under the fixture folder, and returns that folder for use as SW_APM_HOME_DOTNET. The
        /// values are concatenated into the XML unescaped.
        /// </summary>
        private string WriteConfiguration(string folder, string serviceKey, string collector)
        {
            string home = Path.Combine(_fixture.Directory, folder);
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "valtemex_apm.config"),
                "<configuration><appSettings><add key=\"ServiceKey\" value=\"" + serviceKey + "\" /><add key=\"ApmCollector\" value=\"" + collector + "\" /></appSettings></configuration>");
            return home;
        }
    }
}
