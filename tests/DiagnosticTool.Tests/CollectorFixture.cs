/*
 * Starts three collector processes when constructed, each from its own config file, and reads the
 * address each one prints on its first output line; the tests then run the built tool under Mono
 * against those addresses. All three collectors append the events they receive to one events file
 * in a per-fixture temp folder, and Dispose kills them. RunProgram removes every inherited SW_APM_
 * variable before each run, so the host's settings can't change results, and returns the exit code
 * and combined output as a ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DiagnosticTool.Tests
{
    /// <summary>
    /// Starts the collector stand-ins on loopback (one that accepts, one that is busy, one that
    /// gives a profiling interval) and runs
    /// the built tool under Mono.
    /// </summary>
    public sealed class CollectorFixture : IDisposable
    {
        /// <summary>
        /// A 64-character token that is listed in every collector config with 1000 after it; most
        /// tests build their service keys from it.
        /// </summary>
        public static readonly string Token = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
        /// <summary>
        /// Listed with 0 only in the first collector's config, which the tests pair with the
        /// limit-exceeded exit code 107.
        /// </summary>
        public static readonly string OverLimitToken = new string('f', 64);
        /// <summary>
        /// Listed in no collector config, so the tool reports it as an invalid api token (exit
        /// 104).
        /// </summary>
        public static readonly string UnknownToken = new string('e', 64);

        /// <summary>
        /// The test's build output (not a shadow copy of it).
        /// </summary>
        private static readonly string Output = Path.GetDirectoryName(new Uri(typeof(CollectorFixture).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Every collector started by Start, kept so Dispose can kill it; its count also numbers
        /// the config files collector0.conf to collector2.conf.
        /// </summary>
        private readonly List<Process> _collectors = new List<Process>();

        public CollectorFixture()
        {
            // A GUID-named folder, so separate fixture instances never share config files, agent
            // logs or the events file.
            Directory = Path.Combine(Path.GetTempPath(), "diagnostic-tests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            EventsFile = Path.Combine(Directory, "events.log");
            Endpoint = Start("token " + Token + " 1000\ntoken " + OverLimitToken + " 0\n");
            // max_sessions 0 makes this collector answer busy, which the tests expect to give exit
            // code 106.
            BusyEndpoint = Start("max_sessions 0\ntoken " + Token + " 1000\n");
            ProfilingEndpoint = Start("profiling_interval 100\ntoken " + Token + " 1000\n");
        }

        public string Directory { get; }
        public string EventsFile { get; }
        public string Endpoint { get; }
        public string BusyEndpoint { get; }
        /// <summary>
        /// A collector that gives a profiling interval of 100 ms.
        /// </summary>
        public string ProfilingEndpoint { get; }

        /// <summary>
        /// Launches the collector DLL with dotnet, passing 0, the config path and the shared events
        /// file, and returns the endpoint it announces. The address is only known once the
        /// collector prints it, and ReadLine blocks until then.
        /// </summary>
        private string Start(string configuration)
        {
            string config = Path.Combine(Directory, "collector" + _collectors.Count + ".conf");
            File.WriteAllText(config, configuration);
            // The collector is looked up under the tests' own build configuration name: for an
            // output folder ending in bin/Debug/<framework>, this gives Debug.
            string configurationName = new DirectoryInfo(Output).Parent.Name;
            string collector = Path.Combine(RepositoryRoot(), "stubs", "collector", "bin", configurationName, "net10.0", "collector.dll");
            var process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" 0 \"{1}\" \"{2}\"", collector, config, EventsFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _collectors.Add(process);
            string line = process.StandardOutput.ReadLine();
            return line.Substring(line.LastIndexOf(' ') + 1);
        }

        /// <summary>
        /// Walks up from the output folder until it reaches the folder that holds the solution
        /// file; the collector build path is resolved from there.
        /// </summary>
        public static string RepositoryRoot()
        {
            var directory = new DirectoryInfo(Output);
            while (!File.Exists(Path.Combine(directory.FullName, "ValteMex.Apm.sln")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }

        public ToolResult Run(IDictionary<string, string> environment, params string[] arguments)
        {
            return RunProgram("dotnet_diagnostic_tool.exe", environment, arguments);
        }

        /// <summary>
        /// Runs the program under Mono with no SW_APM_ variables but the given ones; the agent
        /// log goes to this fixture's folder and the home folder is empty unless one is given.
        /// </summary>
        public ToolResult RunProgram(string program, IDictionary<string, string> environment, params string[] arguments)
        {
            // Each argument is wrapped in double quotes, so a value with a space, such as "bad
            // host:443", reaches the tool as one argument.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, program) + "\" "
                + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ToList copies the matching names first, because removing entries while enumerating
            // the Keys collection would throw.
            foreach (string name in info.EnvironmentVariables.Keys.Cast<string>().Where(n => n.StartsWith("SW_APM")).ToList())
            {
                info.EnvironmentVariables.Remove(name);
            }
            // These are set after the removal and before the caller's values, so a test can still
            // override either folder, as the configuration and verbose tests do.
            info.EnvironmentVariables["SW_APM_LOG_FILE_LOCATION"] = Path.Combine(Directory, "agent-log");
            info.EnvironmentVariables["SW_APM_HOME_DOTNET"] = Path.Combine(Directory, "no-home");
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (var process = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a child that
                // fills one pipe can't block while the other is being drained.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Stderr is appended after stdout rather than interleaved with it, so the tests
                // only check the output with Contains.
                return new ToolResult(process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// Kills each collector this fixture started; the temp folder and its files are left on
        /// disk.
        /// </summary>
        public void Dispose()
        {
            foreach (Process collector in _collectors)
            {
                collector.Kill();
                collector.Dispose();
            }
        }
    }

    public sealed class ToolResult
    {
        public ToolResult(int exitCode, string output)
        {
            ExitCode = exitCode;
            Output = output;
        }

        public int ExitCode { get; }
        public string Output { get; }
    }
}
