/*
 * Runs the example ASP.NET site behind nginx and checks, through the events the collector
 * receives, how the agent traces, continues, triggers, errors and profiles requests. SiteFixture
 * starts four copies of the site before any test in the class runs and shares them across the
 * tests. Each test sends HTTP requests through HttpEvents, then reads the collector's events file.
 * Events are tab-separated lines that start with the service name from each site's config. Tests
 * match these lines by label, layer and URI.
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

namespace Agent.Tests
{
    /// <summary>
    /// The example ASP.NET site under fastcgi-mono-server4 behind nginx, on free loopback ports:
    /// once as a pool the setup tool instrumented, once as a pool it did not, once with
    /// TracingMode Disabled, and once with a collector that gives a profiling interval. All report
    /// to the collector stand-ins.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        private static readonly string Site = Path.Combine(CollectorFixture.RepositoryRoot(), "examples", "AspNetSite");
        private readonly List<Process> _processes = new List<Process>();

        public SiteFixture()
        {
            Collector = new CollectorFixture();
            // Collector must exist before the first Start, because Start builds each site's home
            // directory under Collector.Directory. The sites start one after another, each waiting
            // until it answers.
            Traced = Start("site-traced", true, string.Empty, Collector.Endpoint);
            NotProfiled = Start("site-off", false, string.Empty, Collector.Endpoint);
            Disabled = Start("site-disabled", true, "<add key=\"TracingMode\" value=\"Disabled\" />", Collector.Endpoint);
            Profiled = Start("site-profiled", true, string.Empty, Collector.ProfilingEndpoint);
        }

        public CollectorFixture Collector { get; }
        public string Traced { get; }
        public string NotProfiled { get; }
        public string Disabled { get; }
        public string Profiled { get; }

        /// <summary>
        /// Gives the site its own home directory, config file and pair of free ports, so the four
        /// copies can run side by side. Returns the base URL ending in a slash, which tests append
        /// paths to.
        /// </summary>
        private string Start(string service, bool profiled, string settings, string collector)
        {
            string home = Path.Combine(Collector.Directory, service);
            Directory.CreateDirectory(home);
            // The ServiceKey ends in the service name, and each event line starts with that name.
            // SlowRequest and the quiet test rely on this to tell sites apart. The settings
            // argument is spliced in verbatim as extra appSettings entries.
            File.WriteAllText(Path.Combine(home, "valtemex_apm.config"), "<configuration><appSettings>"
                + "<add key=\"ServiceKey\" value=\"" + CollectorFixture.Token + ":" + service + "\" /><add key=\"ApmCollector\" value=\"" + collector + "\" />"
                + "<add key=\"LogFileLocation\" value=\"" + Path.Combine(home, "log") + "\" />" + settings + "</appSettings></configuration>");
            int port = HttpEvents.FreePort(), fastCgiPort = HttpEvents.FreePort();
            var server = new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + Site + " /socket=tcp:127.0.0.1:" + fastCgiPort) { UseShellExecute = false };
            server.EnvironmentVariables["SW_APM_HOME_DOTNET"] = home;
            // The started process inherits the test runner's environment, so the variable is
            // removed first. Otherwise the unprofiled site could pick it up from the outside.
            server.EnvironmentVariables.Remove("COR_ENABLE_PROFILING");
            if (profiled)
                server.EnvironmentVariables["COR_ENABLE_PROFILING"] = "1";
            _processes.Add(Process.Start(server));
            string config = Path.Combine(home, "nginx.conf");
            // The example nginx.conf has fixed listen (8080) and FastCGI (9000) addresses. Both
            // are rewritten to this site's free ports, so nginx forwards to this site's own mono
            // server.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Site, "nginx.conf")).Replace("127.0.0.1:8080", "127.0.0.1:" + port).Replace("127.0.0.1:9000", "127.0.0.1:" + fastCgiPort));
            _processes.Add(Process.Start(new ProcessStartInfo("nginx", "-p \"" + home + "\" -c \"" + config + "\"") { UseShellExecute = false }));
            string url = "http://127.0.0.1:" + port + "/";
            // Polls the ready page up to 120 times, 500 ms apart, which is about a minute. The URL
            // is returned even if the site never answered, so a slow start shows up as failing
            // tests.
            for (int i = 0; i < 120 && !Answers(url + "ready"); i++)
                Thread.Sleep(500);
            return url;
        }

        /// <summary>
        /// Only AggregateException counts as "not answering yet". Any other exception from Send
        /// propagates out of the fixture's constructor.
        /// </summary>
        private static bool Answers(string url)
        {
            try
            {
                return HttpEvents.Send(url).StatusCode == HttpStatusCode.OK;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (Process process in _processes)
            {
                // Sends SIGTERM through the kill command and waits for kill itself to finish, not
                // for the target process. The collector is disposed after all site processes are
                // signalled.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            }
            Collector.Dispose();
        }
    }

    public class AspNetTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture _site;

        public AspNetTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void SampledRequestIsTracedWithUrlMethodStatusAndName()
        {
            HttpResponseMessage response = HttpEvents.Send(_site.Traced + "orders/list/42?page=2");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string[] events = HttpEvents.Of(_site.Collector, "/orders/list/42", "IIS");
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:IIS"));
            Assert.Contains("\tURL:" + _site.Traced + "orders/list/42\tHTTPMethod:GET\t", entry);
            Assert.Contains("\tStatus:200\tTransactionName:/orders/list", events.Single(e => e.Contains("Label:exit\tLayer:IIS")));
            // The X-Trace value returned to the client must match the one recorded on the entry
            // event.
            Assert.Contains("X-Trace:" + HttpEvents.Header(response, "X-Trace") + "\t", entry);
        }

        [Fact]
        public void IncomingTraceIsContinuedOnlyWhenSampled()
        {
            // Both headers differ only in the trace id and in the final W3C flags field: 01 marks
            // the caller as sampled, 00 as not.
            HttpResponseMessage sampled = HttpEvents.Send(_site.Traced + "continued", "traceparent", "00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01");
            HttpResponseMessage unsampled = HttpEvents.Send(_site.Traced + "unsampled", "traceparent", "00-1af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-00");

            string entry = HttpEvents.Of(_site.Collector, "/continued", "IIS").Single(e => e.Contains("Label:entry\tLayer:IIS"));
            Assert.Contains("X-Trace:00-0af7651916cd43dd8448eb211c80319c-", entry);
            Assert.Contains("\tEdge:b7ad6b7169203331\t", entry);
            Assert.StartsWith("00-0af7651916cd43dd8448eb211c80319c-", HttpEvents.Header(sampled, "X-Trace"));
            Assert.Equal(HttpStatusCode.OK, unsampled.StatusCode);
            Assert.Null(HttpEvents.Header(unsampled, "X-Trace"));
            // Searches the whole events file, not just one trace, so any event from the unsampled
            // request at all fails the test.
            Assert.DoesNotContain(File.ReadAllLines(_site.Collector.EventsFile), e => e.Contains("1af7651916cd43dd8448eb211c80319c") || e.Contains("Request-Orig-URI:/unsampled"));
        }

        [Fact]
        public void TriggerTraceNeedsAValidSignature()
        {
            // ts is the current Unix time in whole seconds.
            string options = "trigger-trace;ts=" + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string signature = oboe.Ids.Sign(CollectorFixture.Token, options);

            HttpResponseMessage triggered = HttpEvents.Send(_site.Traced + "triggered", "X-Trace-Options", options, "X-Trace-Options-Signature", signature);
            // Prefixing "00" keeps the same options but makes the signature no longer match them.
            HttpResponseMessage refused = HttpEvents.Send(_site.Traced + "refused", "X-Trace-Options", options, "X-Trace-Options-Signature", "00" + signature);

            Assert.Equal("auth=ok;trigger-trace=ok", HttpEvents.Header(triggered, "X-Trace-Options-Response"));
            Assert.Contains(HttpEvents.Of(_site.Collector, "/triggered", "IIS"), e => e.Contains("Label:entry\tLayer:IIS") && e.Contains("TriggeredTrace:true"));
            Assert.Equal("auth=bad-signature", HttpEvents.Header(refused, "X-Trace-Options-Response"));
            Assert.Null(HttpEvents.Header(refused, "X-Trace"));
        }

        [Fact]
        public void UnhandledErrorIsReportedAndEndsWith500()
        {
            HttpResponseMessage response = HttpEvents.Send(_site.Traced + "fail");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            string[] events = HttpEvents.Of(_site.Collector, "/fail", "IIS");
            Assert.Contains(events, e => e.Contains("Label:error\tLayer:IIS") && e.Contains("ErrorClass:InvalidOperationException\tErrorMsg:Order 42 was not found\tBacktrace:"));
            Assert.Contains("\tStatus:500\t", events.Single(e => e.Contains("Label:exit\tLayer:IIS")));
        }

        /// <summary>
        /// The events of the /slow request's trace once the profile's exit, if any, has arrived.
        /// </summary>
        private string[] SlowRequest(string site, string service)
        {
            // Reading Result blocks until the whole body arrives, so the request has finished. The
            // sleep then gives the agent time to deliver events to the collector.
            Assert.Equal("slow answer", HttpEvents.Send(site + "slow").Content.ReadAsStringAsync().Result);
            Thread.Sleep(1000);
            string entry = File.ReadAllLines(_site.Collector.EventsFile).First(e => e.StartsWith(service + "\t") && e.Contains("Request-Orig-URI:/slow\t"));
            // X-Trace has the form 00-traceid-spanid-flags, so index 1 after splitting on '-' is
            // the trace id. For example, "00-abc-def-01" gives "abc".
            string traceId = entry.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length).Split('-')[1];
            return HttpEvents.InTrace(_site.Collector, traceId, 1);
        }

        [Fact]
        public void ProfiledRequestReportsItsChangingFrames()
        {
            string[] events = SlowRequest(_site.Profiled, "site-profiled");

            // Profiling should yield one profile_entry and one profile_exit. Between them, a first
            // snapshot shows no exited frames and GetResponse as new. A later snapshot shows one
            // exited frame and EndGetResponse as new.
            Assert.Single(events, e => e.Contains("Label:profile_entry"));
            Assert.Contains(events, e => e.Contains("Label:profile_info") && e.Contains("FramesExited:0\tSnapshotsOmitted:\tNewFrames:System.Net.HttpWebRequest:GetResponse"));
            Assert.Contains(events, e => e.Contains("Label:profile_info") && e.Contains("FramesExited:1\t") && e.Contains("NewFrames:System.Net.HttpWebRequest:EndGetResponse"));
            Assert.Single(events, e => e.Contains("Label:profile_exit"));
        }

        [Fact]
        public void WithoutAnIntervalRequestsAreNotProfiled()
        {
            string[] events = SlowRequest(_site.Traced, "site-traced");

            // The request itself is still traced on this site, which only shows that the missing
            // profile events come from the interval.
            Assert.Contains(events, e => e.Contains("Label:exit\tLayer:IIS") && e.Contains("TransactionName:/slow"));
            Assert.DoesNotContain(events, e => e.Contains("Label:profile"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NothingIsTracedWhenNotProfiledOrDisabled(bool disabled)
        {
            // Covers both sites: false checks the one started without the profiling variable, true
            // the one with TracingMode Disabled.
            string site = disabled ? _site.Disabled : _site.NotProfiled;

            HttpResponseMessage response = HttpEvents.Send(site + "quiet");

            Assert.Equal("hello from /quiet", response.Content.ReadAsStringAsync().Result);
            Assert.Null(HttpEvents.Header(response, "X-Trace"));
            // Waits for any late events before checking the file. The service prefix includes the
            // tab, so the check matches only this site's lines.
            Thread.Sleep(500);
            string service = disabled ? "site-disabled\t" : "site-off\t";
            Assert.DoesNotContain(File.ReadAllLines(_site.Collector.EventsFile), e => e.StartsWith(service) && e.Contains("Label:entry"));
        }
    }
}
