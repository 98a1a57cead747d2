/*
 * Starts the example ASP.NET Core app twice as separate dotnet processes. In one, the agent's home
 * variable points at a home folder built here from the agent build output and a config for the
 * collector fixture; in the other, that variable is removed. Each start reads the app's standard
 * output up to its "listening on " line to learn the base URL that the tests send requests to.
 * Tests find a request's events with HttpEvents.Of, which polls the collector's events file for
 * the trace whose entry has the request URI and waits for the named layer's exit. Dispose kills
 * both apps before disposing the collector.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using DiagnosticTool.Tests;
using Xunit;

namespace AspNetCore.Tests
{
    /// <summary>
    /// The example ASP.NET Core app, started as its users start it: once with SW_APM_HOME_DOTNET
    /// naming a home folder laid out here (the ValvaVio.InstrumentersAspNetCore build's netcoreapp3.1 folder and a
    /// valtemex_apm.config for the collector stand-in), once without it.
    /// </summary>
    public sealed class ExampleAppFixture : IDisposable
    {
        private readonly List<Process> _apps = new List<Process>();

        public ExampleAppFixture()
        {
            Collector = new CollectorFixture();
            // For a base directory like ".../bin/Release/<framework>/", trimming the separator and
            // taking the parent's name gives Release. The agent build and the app build are then
            // taken from their own bin folders for that same configuration.
            string configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            string home = Path.Combine(Collector.Directory, "home");
            string agent = Path.Combine(CollectorFixture.RepositoryRoot(), "src", "ValvaVio.InstrumentersAspNetCore", "bin", configuration, "home", "netcoreapp3.1");
            Directory.CreateDirectory(Path.Combine(home, "netcoreapp3.1"));
            foreach (string file in Directory.GetFiles(agent))
                File.Copy(file, Path.Combine(home, "netcoreapp3.1", Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(home, "valtemex_apm.config"), "<configuration><appSettings>"
                + "<add key=\"ServiceKey\" value=\"" + CollectorFixture.Token + ":core-app\" /><add key=\"ApmCollector\" value=\"" + Collector.Endpoint + "\" />"
                + "<add key=\"LogFileLocation\" value=\"" + Path.Combine(home, "log") + "\" /></appSettings></configuration>");
            string app = Path.Combine(CollectorFixture.RepositoryRoot(), "examples", "AspNetCoreApp", "bin", configuration, "net10.0", "AspNetCoreApp.dll");
            string output;
            // The second start overwrites output, so only the unloaded app's output is kept; the
            // loader test looks in it for the assembly load failure.
            Traced = Start(app, home, out output);
            Unloaded = Start(app, null, out output);
            UnloadedOutput = output;
        }

        public CollectorFixture Collector { get; }
        public string Traced { get; }
        public string Unloaded { get; }
        public string UnloadedOutput { get; }

        private string Start(string app, string home, out string output)
        {
            // Port 0 lets the OS choose a free port, and the app's "listening on " line reports
            // the address it actually bound.
            var info = new ProcessStartInfo("dotnet", "\"" + app + "\" http://127.0.0.1:0") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(app) };
            // The child gets a copy of this process's environment, and AgentFixture sets the home
            // variable for the whole process. It is removed first so the unloaded app cannot
            // inherit it.
            info.Environment.Remove("SW_APM_HOME_DOTNET");
            if (home != null)
                info.Environment["SW_APM_HOME_DOTNET"] = home;
            Process process = Process.Start(info);
            _apps.Add(process);
            output = string.Empty;
            string line;
            // Lines before "listening on " are collected as output. If the app exits first, line
            // is null and the Substring below throws, so the fixture cannot be built.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on "))
                output += line + "\n";
            // Keeps draining standard output so the redirected pipe does not fill up and block the
            // app's writes.
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            return line.Substring("listening on ".Length) + "/";
        }

        public void Dispose()
        {
            foreach (Process app in _apps)
                app.Kill();
            Collector.Dispose();
        }
    }

    public class ExampleAppTests : IClassFixture<ExampleAppFixture>
    {
        private readonly ExampleAppFixture _app;

        public ExampleAppTests(ExampleAppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void DynamicLoaderStartsTheAgentFromItsHomeOnly()
        {
            // An init event from service core-app shows that the traced app started the agent. The
            // unloaded app still answers the request but sends no X-Trace header.
            Assert.Contains(File.ReadAllLines(_app.Collector.EventsFile), e => e.StartsWith("core-app\tEVENT\t") && e.Contains("__Init:True"));
            Assert.Contains("Could not load file or assembly 'oboe.managed.core", _app.UnloadedOutput);
            HttpResponseMessage response = HttpEvents.Send(_app.Unloaded + "Orders/List/7");
            Assert.Equal("orders of customer 7", response.Content.ReadAsStringAsync().Result);
            Assert.Null(HttpEvents.Header(response, "X-Trace"));
        }

        [Fact]
        public void RequestIsTracedWithRouteTransactionNameAndNoQuery()
        {
            HttpResponseMessage response = HttpEvents.Send(_app.Traced + "Orders/List/7?page=2", "X-Trace-Options", "custom-shop=north");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Of matches "Request-Orig-URI:" plus the URI plus a tab, so finding the trace under
            // the URI without its query shows the query was dropped. The exit's URL field checks
            // the same thing.
            string[] events = HttpEvents.Of(_app.Collector, _app.Traced + "Orders/List/7", "aspnet-core");
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:aspnet-core"));
            Assert.Contains("X-Trace:" + HttpEvents.Header(response, "X-Trace") + "\t", entry);
            Assert.Contains("custom-shop:north", entry);
            Assert.Equal("trigger-trace=not-requested", HttpEvents.Header(response, "X-Trace-Options-Response"));
            string exit = events.Single(e => e.Contains("Label:exit\tLayer:aspnet-core"));
            Assert.Contains("\tHTTP-Host:127.0.0.1\tURL:" + _app.Traced + "Orders/List/7\tHTTPMethod:GET\tStatus:200\tTransactionName:Orders.List\t", exit);
            Assert.Contains("\tPort:" + new Uri(_app.Traced).Port + "\tProto:http\tClientIP:127.0.0.1", exit);
        }

        [Fact]
        public void WcfCallsOfARequestAreInItsTrace()
        {
            Assert.Equal("order 7, order 8", HttpEvents.Send(_app.Traced + "Orders/Remote").Content.ReadAsStringAsync().Result);

            string[] events = HttpEvents.Of(_app.Collector, _app.Traced + "Orders/Remote", "aspnet-core");
            Assert.Equal(3, events.Count(e => e.Contains("Label:entry\tLayer:WCF-Client")));
            Assert.Equal(3, events.Count(e => e.Contains("Label:exit\tLayer:WCF-Client")));
        }

        [Fact]
        public void IncomingTraceIsContinuedOnlyWhenSampled()
        {
            // Both headers use the W3C traceparent form of version, trace id, parent id and flags,
            // where 01 marks sampled and 00 not sampled.
            HttpResponseMessage sampled = HttpEvents.Send(_app.Traced + "Orders/List/8", "traceparent", "00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01", "tracestate", "sw=b7ad6b7169203331-01");
            HttpResponseMessage unsampled = HttpEvents.Send(_app.Traced + "Orders/List/9", "traceparent", "00-1af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-00");

            string entry = HttpEvents.Of(_app.Collector, _app.Traced + "Orders/List/8", "aspnet-core").Single(e => e.Contains("Label:entry\tLayer:aspnet-core"));
            Assert.Contains("X-Trace:00-0af7651916cd43dd8448eb211c80319c-", entry);
            Assert.Contains("\tEdge:b7ad6b7169203331\t", entry);
            Assert.StartsWith("00-0af7651916cd43dd8448eb211c80319c-", HttpEvents.Header(sampled, "X-Trace"));
            Assert.Equal(HttpStatusCode.OK, unsampled.StatusCode);
            // The unsampled request gets its incoming traceparent back unchanged as X-Trace and
            // starts no trace of its own.
            Assert.Equal("00-1af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-00", HttpEvents.Header(unsampled, "X-Trace"));
            // An absence cannot be polled for, so the test waits half a second for any late events
            // before checking that none mention List/9.
            Thread.Sleep(500);
            Assert.DoesNotContain(File.ReadAllLines(_app.Collector.EventsFile), e => e.Contains("\tEVENT\t") && e.Contains("Orders/List/9"));
        }

        [Fact]
        public void ThrowingEndpointReportsTheErrorAndEndsWith500()
        {
            HttpResponseMessage response = HttpEvents.Send(_app.Traced + "Orders/Fail");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            string[] events = HttpEvents.Of(_app.Collector, _app.Traced + "Orders/Fail", "aspnet-core");
            Assert.Contains(events, e => e.Contains("Label:error") && e.Contains("ErrorClass:InvalidOperationException\tErrorMsg:Order 42 was not found\tBacktrace:"));
            Assert.Contains("\tStatus:500\tTransactionName:Orders.Fail\t", events.Single(e => e.Contains("Label:exit\tLayer:aspnet-core")));
        }
    }
}
