/*
 * Tests that start the agent once in the test process, with a config file that points it at a
 * local collector, and then drive it directly: error and log reporting, tracing decisions from
 * transaction settings, SQL sanitizers, how instrumenter hooks are picked and skipped, task and
 * context hand-off, outgoing HTTP spans made through ClrProfiler.Invoke, the HTTP runtime hook and
 * the profiler service. Results are read back from the collector's events file, whose lines are
 * tab-separated Key:value items, and from the agent's log file. The tests share the agent's state,
 * so each one that starts a trace ends it with EndTrace or drops it with DestroyContext before it
 * returns. The instrumenters at the end claim only the empty methods declared on AgentTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using ClrProfilerStandIn;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using DiagnosticTool.Tests;
using oboe.managed;
using ValvaVio.Agent;
using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Instrumentation.Helpers.SQL;
using Xunit;
using SanitizeMode = ValvaVio.Instrumentation.Helpers.SQL.SanitizeMode;

namespace Agent.Tests
{
    /// <summary>
    /// The agent started in this process, as OboeInit starts it, with transaction settings.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        /// <summary>
        /// Builds the agent home and log directories under the collector's directory, writes the
        /// config file there, puts the home path in the environment, and only then calls
        /// OboeInit.Init, so the files and the variable already exist when Init runs.
        /// </summary>
        public AgentFixture()
        {
            Collector = new CollectorFixture();
            string home = Path.Combine(Collector.Directory, "agent-home");
            LogDirectory = Path.Combine(home, "log");
            Directory.CreateDirectory(home);
            // The two configSections entries use IgnoreSection, so System.Configuration accepts
            // the custom sections without a handler. LogLevel.Agent.Tests.Silent=None is what the
            // error test's silent scope relies on. The transactionSettings and urlSampleRates rows
            // are what the TransactionSettingsDecideTracing cases hit: names matching ^Health,
            // URLs ending in png or .css, and URLs under /sampled-out/ with rate 0.
            File.WriteAllText(Path.Combine(home, "valtemex_apm.config"),
                "<configuration><configSections>"
                + "<section name=\"transactionSettings\" type=\"System.Configuration.IgnoreSection, System.Configuration\" />"
                + "<section name=\"urlSampleRates\" type=\"System.Configuration.IgnoreSection, System.Configuration\" />"
                + "</configSections><appSettings>"
                + "<add key=\"ServiceKey\" value=\"" + CollectorFixture.Token + ":agent-tests\" />"
                + "<add key=\"ApmCollector\" value=\"" + Collector.Endpoint + "\" />"
                + "<add key=\"LogLevel\" value=\"Debug\" /><add key=\"LogLevel.Agent.Tests.Silent\" value=\"None\" /><add key=\"LogFileLocation\" value=\"" + LogDirectory + "\" />"
                + "</appSettings><transactionSettings>"
                + "<add type=\"TransactionName\" match=\"^Health\" tracing=\"disabled\" />"
                + "<add type=\"Url\" extensions=\"png, .css\" tracing=\"disabled\" />"
                + "</transactionSettings><urlSampleRates>"
                + "<add url=\"^/sampled-out/\" sampleRate=\"0\" />"
                + "</urlSampleRates></configuration>");
            Environment.SetEnvironmentVariable("SW_APM_HOME_DOTNET", home);
            Scope = new TracingScope("Agent.Tests", 0);
            Started = OboeInit.Init(Scope, "agent-tests");
            string warning = string.Empty;
            // Waits up to 5000 for the agent to be ready, but neither the result nor the warning
            // is checked; each test's constructor asserts only Started.
            AbstractOboeManaged.Instance.IsReady(5000, ref warning);
        }

        public CollectorFixture Collector { get; }
        public string LogDirectory { get; }
        public TracingScope Scope { get; }
        public bool Started { get; }

        /// <summary>
        /// Decides on the request as the HTTP module does, and starts its trace when it is sampled.
        /// </summary>
        public bool StartTrace(string url, string transactionName = "")
        {
            // TraceThisRequest fills kvps with the request's values, which are then passed to
            // StartTrace. Because of &&, a request that is not sampled starts no trace and the
            // method returns false. For example, "/img/logo.png" matches the png rule and returns
            // false. The other outputs are ignored.
            var kvps = new List<string>();
            bool metrics;
            string xtraceId;
            Guid aoTraceId;
            var options = new XTraceOptionsResponse();
            return TraceDecisions.TraceThisRequest(Scope, kvps, true, "agent-tests", string.Empty, string.Empty, string.Empty, url, string.Empty, transactionName,
                string.Empty, string.Empty, out metrics, out xtraceId, out aoTraceId, ref options)
                && AbstractOboeManaged.Instance.StartTrace("agent-tests", kvps);
        }

        /// <summary>
        /// Re-reads the whole events file up to 50 times, 100 ms apart, which is about five
        /// seconds. It returns the first line that matches, or null if none appears in that time.
        /// </summary>
        public string WaitForEvent(Func<string, bool> match)
        {
            for (int i = 0; i < 50; i++)
            {
                string line = File.ReadAllLines(Collector.EventsFile).FirstOrDefault(match);
                if (line != null)
                    return line;
                Thread.Sleep(100);
            }
            return null;
        }

        public string ReadLog()
        {
            // Single throws unless the log directory holds exactly one file. FileShare.ReadWrite
            // lets the file be read while the agent's trace listener still has it open for writing
            // with the same sharing.
            string file = Directory.GetFiles(LogDirectory).Single();
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // Only the collector is disposed. The agent started by the constructor stays as it is.
            Collector.Dispose();
        }
    }

    /// <summary>
    /// xUnit gives every test in this class the same AgentFixture, so the agent is initialised
    /// once. The constructor's assert fails each test if Init did not start it.
    /// </summary>
    public class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture _agent;

        public AgentTests(AgentFixture agent)
        {
            _agent = agent;
            Assert.True(agent.Started);
        }

        /// <summary>
        /// Looks up one of the public empty methods at the end of this class and asks Instrumenters
        /// for its id; the test fails if no instrumenter claims the method. Tests pass the id to
        /// span.GenericPrologue and span.GenericEpilogue, as the rewritten method would.
        /// </summary>
        private static uint Register(string methodName)
        {
            uint methodID;
            Assert.True(Instrumenters.Register(typeof(AgentTests).GetMethod(methodName), out methodID));
            return methodID;
        }

        [Fact]
        public void ErrorIsReportedWithClassMessageAndBacktrace()
        {
            Assert.True(_agent.StartTrace("/errors"));
            try
            {
                // The exception is thrown rather than only constructed, so it carries a stack
                // trace containing this test's name, which the Backtrace check below looks for.
                throw new ArgumentException("bad input");
            }
            catch (Exception e)
            {
                Assert.True(span.Error("agent-tests", e));
            }
            // An Info message goes through span.Log. The config sets the level to Debug, so this
            // message must appear in the log file.
            span.Log((int)TracingScope.LogLevel.Info, "span.Log reaches the agent log");
            // The scope name matches the config key that sets the level to None, so even an
            // Error-level message from this scope must not reach the log file.
            new TracingScope("Agent.Tests.Silent", 0).Trace(TracingScope.LogLevel.Error, 1, "a scope set to None logs nothing");
            // Ending the trace is what lets its events show up in the collector's file, which
            // WaitForEvent then polls for the error line.
            AbstractOboeManaged.Instance.EndTrace("agent-tests", new List<string>(), true);

            string error = _agent.WaitForEvent(line => line.Contains("ErrorMsg:bad input"));
            Assert.Contains("Label:error\tLayer:agent-tests", error);
            Assert.Contains("Spec:error\tErrorClass:ArgumentException", error);
            Assert.Contains("Backtrace:", error);
            Assert.Contains("ErrorIsReportedWithClassMessageAndBacktrace", error);
            Assert.Contains("Message=span.Log reaches the agent log", _agent.ReadLog());
            Assert.DoesNotContain("a scope set to None logs nothing", _agent.ReadLog());
        }

        /// <summary>
        /// Only "/orders" is traced. "HealthCheck" matches the ^Health name rule, "logo.png"
        /// matches the png extension rule, and "/sampled-out/orders" gets sample rate 0.
        /// DestroyContext drops the one trace that does start, so the next case begins with no
        /// context.
        /// </summary>
        [Theory]
        [InlineData("/orders", "", true)]
        [InlineData("/status", "HealthCheck", false)]
        [InlineData("/img/logo.png", "", false)]
        [InlineData("/sampled-out/orders", "", false)]
        public void TransactionSettingsDecideTracing(string url, string transactionName, bool traced)
        {
            Assert.Equal(traced, _agent.StartTrace(url, transactionName));
            AbstractOboeManaged.Instance.DestroyContext();
        }

        /// <summary>
        /// The dialect text picks the sanitizer: "mysql" gives MSQLSanitizer, "oracle" gives
        /// PLSQLSanitizer, and any other value gives TSQLSanitizer. In Auto mode both the number 42
        /// and 'it''s', where the doubled quote stays inside one literal, become ?, while [name] is
        /// kept. The mysql case treats "Oslo" as a literal but keeps the backticks.
        /// KeepDoubleQuoted keeps "Name" as an identifier. Disabled returns the query unchanged.
        /// </summary>
        [Theory]
        [InlineData("microsoft", SanitizeMode.Auto, "SELECT [name] FROM users WHERE id = 42 AND note = 'it''s'", "SELECT [name] FROM users WHERE id = ? AND note = ?")]
        [InlineData("mysql", SanitizeMode.Auto, "SELECT `name` FROM users WHERE city = \"Oslo\"", "SELECT `name` FROM users WHERE city = ?")]
        [InlineData("oracle", SanitizeMode.KeepDoubleQuoted, "SELECT \"Name\" FROM users WHERE id = 7", "SELECT \"Name\" FROM users WHERE id = ?")]
        [InlineData("microsoft", SanitizeMode.Disabled, "SELECT * FROM users WHERE id = 42", "SELECT * FROM users WHERE id = 42")]
        public void SanitizersReplaceLiterals(string dialect, SanitizeMode mode, string query, string sanitized)
        {
            ISQLSanitizer sanitizer = dialect == "mysql" ? new MSQLSanitizer(mode) : dialect == "oracle" ? (ISQLSanitizer)new PLSQLSanitizer(mode) : new TSQLSanitizer(mode);

            Assert.Equal(sanitized, sanitizer.SanitizeQuery(query));
        }

        [Fact]
        public void ReEntryFilteringSkipsNestedCalls()
        {
            // The id is registered and the trace started before the counter is reset, so only the
            // five hook calls below are counted.
            uint id = Register("Filtered");
            Assert.True(_agent.StartTrace("/filtered"));
            FilteredInstrumenter.Prologues = 0;

            // This runs an outer call, a nested call, both exits and then a new call. With
            // re-entry filtering on, the nested prologue is skipped, so the count is 2: the first
            // outer call and the call made after the depth is back to zero.
            span.GenericPrologue(id, null, new object[0], new InstrumentationDirectives());
            span.GenericPrologue(id, null, new object[0], new InstrumentationDirectives());
            span.GenericEpilogue(id, null, new object[0], null, new InstrumentationDirectives());
            span.GenericEpilogue(id, null, new object[0], null, new InstrumentationDirectives());
            span.GenericPrologue(id, null, new object[0], new InstrumentationDirectives());

            Assert.Equal(2, FilteredInstrumenter.Prologues);
            AbstractOboeManaged.Instance.DestroyContext();
        }

        [Fact]
        public void MustHaveContextAndTraceIdSkipCallsWithout()
        {
            // Both ids belong to RecordingInstrumenter subclasses and share the static Calls list,
            // which is cleared so that only this test's hooks are in it.
            uint context = Register("NeedsContext");
            uint traceId = Register("NeedsTraceId");
            RecordingInstrumenter.Calls.Clear();

            span.GenericPrologue(context, null, new object[0], new InstrumentationDirectives());
            span.GenericPrologue(traceId, null, new object[0], new InstrumentationDirectives());
            // No trace is current here, because every other test ends or drops its trace. Neither
            // recorder runs: one needs a context and the other needs a trace id.
            Assert.Empty(RecordingInstrumenter.Calls);

            ((OboeManaged)AbstractOboeManaged.Instance).NonTraceId = "00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-00";
            span.GenericPrologue(context, null, new object[0], new InstrumentationDirectives());
            span.GenericPrologue(traceId, null, new object[0], new InstrumentationDirectives());
            Assert.Equal(new[] { "TraceIdRecorder.Prologue" }, RecordingInstrumenter.Calls);

            // Once a real trace is started, ContextRecorder's prologue runs as well, and it is the
            // last entry added to Calls.
            Assert.True(_agent.StartTrace("/context"));
            span.GenericPrologue(context, null, new object[0], new InstrumentationDirectives());
            Assert.Equal("ContextRecorder.Prologue", RecordingInstrumenter.Calls.Last());
            AbstractOboeManaged.Instance.DestroyContext();
        }

        [Fact]
        public void InvocationModeChoosesTheHook()
        {
            // All three methods belong to AsyncRecorder, whose AsyncSupport is Async. The expected
            // list shows that BeginWork gets the Begin hooks, EndWork the End hooks and Work the
            // plain Prologue and Epilogue, each in prologue-then-epilogue order.
            uint begin = Register("BeginWork");
            uint end = Register("EndWork");
            uint work = Register("Work");
            RecordingInstrumenter.Calls.Clear();
            Assert.True(_agent.StartTrace("/async"));

            foreach (uint id in new[] { begin, end, work })
            {
                span.GenericPrologue(id, null, new object[0], new InstrumentationDirectives());
                span.GenericEpilogue(id, null, new object[0], null, new InstrumentationDirectives());
            }

            Assert.Equal(new[] { "AsyncRecorder.BeginPrologue", "AsyncRecorder.BeginEpilogue", "AsyncRecorder.EndPrologue", "AsyncRecorder.EndEpilogue", "AsyncRecorder.Prologue", "AsyncRecorder.Epilogue" }, RecordingInstrumenter.Calls);
            AbstractOboeManaged.Instance.DestroyContext();
        }

        [Fact]
        public void TaskPrologueReplacesTheDelegateAndState()
        {
            uint methodID;
            // Registers the Task(Action<object>, object) constructor, whose prologue rewrites its
            // arguments in place.
            Assert.True(Instrumenters.Register(typeof(Task).GetConstructor(new[] { typeof(Action<object>), typeof(object) }), out methodID));
            Assert.True(_agent.StartTrace("/tasks"));
            XTraceContext creator = XTraceContext.Current;
            var directives = new InstrumentationDirectives();
            object[] args = { new Action<object>(state => { }), "state" };

            // The prologue replaces both arguments and lists indexes 0 and 1 in ModifiedArguments.
            // That list is how ClrProfiler.InvokeInstrumented knows which entries of its copied
            // argument array to copy back before the real call.
            span.GenericPrologue(methodID, null, args, directives);

            Assert.Equal(new[] { 0, 1 }, directives.ModifiedArguments);
            Assert.Equal("MethodInTheMiddle", ((Action<object>)args[0]).Method.Name);
            // The new state is a StateWrapper that holds the original state and the context that
            // was current when the task was made, here the trace started above.
            Assert.Equal("state", ((StateWrapper)args[1]).Argument);
            Assert.Equal(creator.XTraceId, ((StateWrapper)args[1]).Context.XTraceId);
            AbstractOboeManaged.Instance.DestroyContext();
        }

        [Fact]
        public void ContextMapFindsAndRemovesByAnyHint()
        {
            // XTraceContextMap is static and shared, so the hint strings used here are only ones
            // that no other test uses.
            var context = new XTraceContext("00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01", "b7ad6b7169203331");
            XTraceContext found;

            Assert.True(XTraceContextMap.TryAdd(context, new[] { "hash", "hash:type" }));
            // Adding fails when any one of the hints is already in the map. Here "hash:type" was
            // added with the first call.
            Assert.False(XTraceContextMap.TryAdd(context, new[] { "hash:type" }));
            Assert.True(XTraceContextMap.TryFind(new[] { "other", "hash:type" }, out found));
            Assert.Same(context, found);
            // Removing by one hint drops the whole entry, so the other hint, "hash:type", no
            // longer finds it.
            Assert.True(XTraceContextMap.TryRemove(new[] { "hash" }));
            Assert.False(XTraceContextMap.TryFind(new[] { "hash:type" }, out found));
        }

        /// <summary>
        /// A loopback HTTP server that answers 200 and keeps each request's trace headers.
        /// </summary>
        private static string StartServer(List<string> traceparents)
        {
            // Listen returns the server's base URL, which ends in a slash since tests append paths
            // such as "orders". The handler may run on another thread, so the list is locked. Each
            // entry is "traceparent tracestate". The two-byte body "ok" is what the
            // BytesDownloaded:2 check expects.
            return HttpEvents.Listen((request, body) =>
            {
                lock (traceparents)
                    traceparents.Add(request.Request.Headers["traceparent"] + " " + request.Request.Headers["tracestate"]);
                byte[] ok = { (byte)'o', (byte)'k' };
                request.Response.ContentLength64 = ok.Length;
                request.Response.OutputStream.Write(ok, 0, ok.Length);
            });
        }

        private static string TraceId()
        {
            // The second dash-separated field of a W3C traceparent such as
            // 00-<trace-id>-<parent-id>-01 is the trace id, which is used to select this trace's
            // events.
            return XTraceContext.Current.XTraceId.Split('-')[1];
        }

        private static string OpId(string line)
        {
            // Takes the X-Trace item of an event line and returns its third field, the parent-id
            // position. For example, "X-Trace:00-a-b-01" gives "b".
            return line.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length).Split('-')[2];
        }

        [Fact]
        public void GetResponseIsTracedAndHandsTheTraceOn()
        {
            var received = new List<string>();
            var request = (HttpWebRequest)WebRequest.Create(StartServer(received) + "orders?q=1&b=2");
            Assert.True(_agent.StartTrace("/outgoing"));
            string traceId = TraceId();

            // ClrProfiler.Invoke runs GetResponse with the agent's prologue and epilogue around
            // it. The response is disposed at once, since only the span matters here.
            using ((WebResponse)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("GetResponse"), request)) { }
            AbstractOboeManaged.Instance.EndTrace("agent-tests", new List<string>(), true);

            // The events of this trace are asked for with a count of 4, and one entry and one exit
            // of the HttpWebRequest layer are picked out of them.
            string[] events = HttpEvents.InTrace(_agent.Collector, traceId, 4);
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:HttpWebRequest"));
            Assert.Contains("HTTPMethod:GET", entry);
            // The RemoteURL value is the full request URI with its query string, and the check
            // includes the tab that ends the item, so it must match exactly.
            Assert.Contains("RemoteURL:" + request.RequestUri + "\t", entry);
            Assert.Contains("HTTPStatus:200", events.Single(e => e.Contains("Label:exit\tLayer:HttpWebRequest")));
            // The outgoing request carries a traceparent whose parent id is the entry event's op
            // id with flag 01, and a tracestate of sw= followed by that same op id and -01.
            Assert.Equal("00-" + traceId + "-" + OpId(entry) + "-01 sw=" + OpId(entry) + "-01", received.Single());
        }

        [Fact]
        public void BeginGetResponseCallbackClosesTheSpan()
        {
            var received = new List<string>();
            var request = (HttpWebRequest)WebRequest.Create(StartServer(received) + "async");
            Assert.True(_agent.StartTrace("/outgoing-async"));
            string traceId = TraceId();
            var done = new ManualResetEvent(false);
            // EndGetResponse runs on the callback's thread, also through ClrProfiler.Invoke, and
            // done tells the test thread that it has finished.
            AsyncCallback callback = result =>
            {
                using ((WebResponse)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("EndGetResponse"), request, result)) { }
                done.Set();
            };

            ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("BeginGetResponse"), request, callback, null);
            // Waits up to 10 seconds for the callback, then ends the trace. The exit event,
            // written from the callback, is already in the trace by then.
            Assert.True(done.WaitOne(10000));
            AbstractOboeManaged.Instance.EndTrace("agent-tests", new List<string>(), true);

            string[] events = HttpEvents.InTrace(_agent.Collector, traceId, 6);
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:HttpWebRequest"));
            Assert.Contains("Async:True", entry);
            Assert.Contains(events, e => e.Contains("Label:entry\tLayer:BeginGetResponse") && e.Contains("Async:True"));
            Assert.Contains(events, e => e.Contains("Label:exit\tLayer:BeginGetResponse"));
            string exit = events.Single(e => e.Contains("Label:exit\tLayer:HttpWebRequest"));
            Assert.Contains("HTTPStatus:200", exit);
            // The exit's Edge names the entry's op id, which links the closing event from the
            // callback thread to the span opened by BeginGetResponse.
            Assert.Contains("Edge:" + OpId(entry), exit);
        }

        [Fact]
        public void PostSpanBeginsAtTheRequestStream()
        {
            var received = new List<string>();
            var request = (HttpWebRequest)WebRequest.Create(StartServer(received) + "orders");
            request.Method = "POST";
            // ContentLength is set before the request stream is opened, and 5 bytes are written.
            // The entry event therefore reports POST and BytesUploaded:5, which shows the span is
            // opened at GetRequestStream, before GetResponse.
            request.ContentLength = 5;
            Assert.True(_agent.StartTrace("/outgoing-post"));
            string traceId = TraceId();

            using (var body = (Stream)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("GetRequestStream", Type.EmptyTypes), request))
            {
                body.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            }
            using ((WebResponse)ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethod("GetResponse"), request)) { }
            AbstractOboeManaged.Instance.EndTrace("agent-tests", new List<string>(), true);

            string[] events = HttpEvents.InTrace(_agent.Collector, traceId, 4);
            string entry = events.Single(e => e.Contains("Label:entry\tLayer:HttpWebRequest"));
            Assert.Contains("HTTPMethod:POST", entry);
            Assert.Contains("BytesUploaded:5", entry);
            string exit = events.Single(e => e.Contains("Label:exit\tLayer:HttpWebRequest"));
            Assert.Contains("HTTPStatus:200", exit);
            Assert.Contains("Edge:" + OpId(entry), exit);
            Assert.StartsWith("00-" + traceId + "-" + OpId(entry), received.Single());
        }

        /// <summary>
        /// HttpClientHandler.SendAsync as the profiler has rewritten it.
        /// </summary>
        private static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, bool cancelled = false)
        {
            // SendAsync is protected, so it is found with NonPublic | Instance. Each call uses a
            // new handler. Passing cancelled=true gives a token that is already cancelled.
            MethodInfo method = typeof(HttpClientHandler).GetMethod("SendAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            return (Task<HttpResponseMessage>)ClrProfiler.Invoke(method, new HttpClientHandler(), request, new CancellationToken(cancelled));
        }

        [Fact]
        public void HttpClientGetAndPostAreTracedWithTheQuery()
        {
            string server = StartServer(new List<string>());
            Assert.True(_agent.StartTrace("/httpclient"));
            string traceId = TraceId();

            // The GET keeps its query string in RemoteURL. The POST body "order" is 5 UTF-8 bytes,
            // which gives BytesUploaded:5. entries[0] and entries[1] rely on the two entry events
            // being in the order the requests were made.
            Assert.Equal(HttpStatusCode.OK, SendAsync(new HttpRequestMessage(HttpMethod.Get, server + "get?q=1&b=2")).Result.StatusCode);
            SendAsync(new HttpRequestMessage(HttpMethod.Post, server + "orders") { Content = new StringContent("order") }).Wait();
            AbstractOboeManaged.Instance.EndTrace("agent-tests", new List<string>(), true);

            string[] events = HttpEvents.InTrace(_agent.Collector, traceId, 6);
            string[] entries = events.Where(e => e.Contains("Label:entry\tLayer:HttpClient")).ToArray();
            Assert.Contains("RemoteURL:" + server + "get?q=1&b=2\tHTTPMethod:GET", entries[0]);
            Assert.Contains("RemoteURL:" + server + "orders\tHTTPMethod:POST\tBytesUploaded:5", entries[1]);
            string[] exits = events.Where(e => e.Contains("Label:exit\tLayer:HttpClient")).ToArray();
            Assert.Equal(2, exits.Length);
            Assert.All(exits, e => Assert.Contains("HTTPStatus:200\tBytesDownloaded:2", e));
        }

        [Fact]
        public void HttpClientToAClosedPortReportsTheError()
        {
            // FreePort gives a port number that no test server is listening on, so both sends
            // below fail.
            string closed = string.Format("http://127.0.0.1:{0}/", HttpEvents.FreePort());
            Assert.True(_agent.StartTrace("/httpclient-closed"));
            string traceId = TraceId();

            // Wait wraps the failure in an AggregateException. The first call fails because
            // nothing answers on the port, and the second because its token is already cancelled.
            // Their exit events report AggregateException and TaskCanceledException respectively.
            Assert.Throws<AggregateException>(() => SendAsync(new HttpRequestMessage(HttpMethod.Get, closed)).Wait());
            Assert.Throws<AggregateException>(() => SendAsync(new HttpRequestMessage(HttpMethod.Get, closed), true).Wait());
            AbstractOboeManaged.Instance.EndTrace("agent-tests", new List<string>(), true);

            string[] exits = HttpEvents.InTrace(_agent.Collector, traceId, 6).Where(e => e.Contains("Label:exit\tLayer:HttpClient")).ToArray();
            Assert.Contains(exits, e => e.Contains("ErrorClass:AggregateException\tErrorMsg:"));
            Assert.Contains(exits, e => e.Contains("ErrorClass:TaskCanceledException\tErrorMsg:"));
        }

        [Fact]
        public void HttpClientWithoutATraceReportsNothing()
        {
            string url = StartServer(new List<string>()) + "untraced";

            Assert.Equal(HttpStatusCode.OK, SendAsync(new HttpRequestMessage(HttpMethod.Get, url)).Result.StatusCode);

            // With no trace started, nothing should be written. The test waits half a second and
            // then checks that no event line mentions this URL.
            Thread.Sleep(500);
            Assert.DoesNotContain(File.ReadAllLines(_agent.Collector.EventsFile), e => e.Contains(url));
        }

        [Fact]
        public void HttpRuntimeBeginsOneTracePerContext()
        {
            // Sets the profiling variable for the whole process; it stays set after this test.
            Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", "1");
            var context = new HttpContext(new HttpRequest(string.Empty, "http://127.0.0.1/runtime/once", string.Empty), new HttpResponse(new StringWriter()));
            HttpContext.Current = context;
            var runtime = new HttpRuntimeInstrumenter();
            object[] processRequestNotification = { null, context };

            // The prologue is called twice with the two-argument shape, then the request is begun,
            // then the prologue is called with the one-argument shape, all for the same
            // HttpContext. The checks below require exactly one IIS entry event for them all.
            runtime.Prologue(null, processRequestNotification, new InstrumentationDirectives());
            runtime.Prologue(null, processRequestNotification, new InstrumentationDirectives());
            HttpModuleHelper.BeginRequest(_agent.Scope);
            runtime.Prologue(null, new object[] { context }, new InstrumentationDirectives());
            HttpContext.Current = null;

            string entry = _agent.WaitForEvent(e => e.Contains("Request-Orig-URI:/runtime/once"));
            // The trace id is the second field of the entry line's X-Trace value, taken the same
            // way TraceId takes it from the current context.
            string[] events = HttpEvents.InTrace(_agent.Collector, entry.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length).Split('-')[1], 2);
            Assert.Single(events, e => e.Contains("Label:entry\tLayer:IIS"));
            Assert.Contains("\tStatus:200\tTransactionName:/runtime/once", events.Single(e => e.Contains("Label:exit\tLayer:IIS")));
        }

        /// <summary>
        /// The same W3C traceparent, with flag 01, is used for every profile in the profiler tests.
        /// </summary>
        private const string ProfiledTrace = "00-8af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01";
        /// <summary>
        /// Lazy starts the profiler service only once for all the tests that use it. It then polls
        /// ProfileServiceRunning up to 50 times, 20 ms apart, and reports whether the service came
        /// up.
        /// </summary>
        private static readonly Lazy<bool> ProfilerStarted = new Lazy<bool>(() =>
        {
            ProfilerService.StartProfilerService(50, 2);
            for (int i = 0; i < 50 && !ProfilerService.ProfileServiceRunning; i++)
                Thread.Sleep(20);
            return ProfilerService.ProfileServiceRunning;
        });

        [Fact]
        public void ProfilesAreOnePerTraceAndAtMostTheMaximum()
        {
            Assert.True(ProfilerStarted.Value);
            Thread.Sleep(200);
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();

            // Starting a profile for a Guid that already has one returns false. After two Guids
            // have profiles, a third new Guid is also refused. Both are removed at the end so
            // later tests start with free slots.
            Assert.True(ProfilerService.StartProfileSpan(first, ProfiledTrace, string.Empty));
            Assert.False(ProfilerService.StartProfileSpan(first, ProfiledTrace, string.Empty));
            Assert.True(ProfilerService.StartProfileSpan(second, ProfiledTrace, string.Empty));
            Assert.False(ProfilerService.StartProfileSpan(Guid.NewGuid(), ProfiledTrace, string.Empty));

            ProfilerService.ProfiledThreadsRemoveItem(first);
            ProfilerService.ProfiledThreadsRemoveItem(second);
        }

        [Fact]
        public void ProfilesExpireAfterFourMinutes()
        {
            Assert.True(ProfilerStarted.Value);
            Guid expired = Guid.NewGuid(), young = Guid.NewGuid();
            var old = new ProfilerServiceContext().GetNewProfileThreadDictionary();
            // The two profiles are dated 4.1 and 3.9 minutes ago, on thread key 1. After 300 ms
            // the service has dropped the older one: removing it returns false, while the younger
            // one is still there to remove.
            old.TryAdd(1, new Profile(DateTime.UtcNow.AddMinutes(-4.1), ProfiledTrace, string.Empty, string.Empty, 1, new List<string>(), null, 0));
            var recent = new ProfilerServiceContext().GetNewProfileThreadDictionary();
            recent.TryAdd(1, new Profile(DateTime.UtcNow.AddMinutes(-3.9), ProfiledTrace, string.Empty, string.Empty, 1, new List<string>(), null, 0));

            Assert.True(ProfilerService.ProfiledThreadsAddItem(expired, old));
            Assert.True(ProfilerService.ProfiledThreadsAddItem(young, recent));
            Thread.Sleep(300);

            Assert.False(ProfilerService.ProfiledThreadsRemoveItem(expired));
            Assert.True(ProfilerService.ProfiledThreadsRemoveItem(young));
        }

        [Fact]
        public void ATraceHasOneSuspendedSlot()
        {
            Assert.True(ProfilerStarted.Value);
            Guid trace = Guid.NewGuid();
            Assert.True(ProfilerService.StartProfileSpan(trace, ProfiledTrace, string.Empty));
            // This starts as true, so the check after Join only passes if the other thread
            // actually set it to false.
            bool otherSuspended = true;
            var other = new Thread(() =>
            {
                ProfilerService.ProfiledThreadsAddProfileSpan(trace, TracingScope.GetCurrentWin32ThreadId(), new Profile(ProfiledTrace, string.Empty, string.Empty, 0));
                otherSuspended = ProfilerService.SuspendProfileSpan(trace);
            });

            // The test thread takes the trace's one suspended slot first. The other thread adds a
            // span under its own thread id and then fails to suspend. Join makes the thread's
            // write visible before the check, and the resume afterwards needs the slot to still be
            // held by this test.
            Assert.True(ProfilerService.SuspendProfileSpan(trace));
            other.Start();
            other.Join();

            Assert.False(otherSuspended);
            Assert.True(ProfilerService.ResumeProfileSpan(trace));
            ProfilerService.ProfiledThreadsRemoveItem(trace);
        }

        /// <summary>
        /// These methods are never called. They exist only so Register can find them by name, and
        /// GetMethod(string) finds only public members.
        /// </summary>
        public static void Filtered() { }
        public static void NeedsContext() { }
        public static void NeedsTraceId() { }
        public static void BeginWork() { }
        public static void EndWork() { }
        public static void Work() { }
    }

    [Instrumenter]
    public class FilteredInstrumenter : InstrumentedMethodBase
    {
        /// <summary>
        /// Static count of prologues that ran, reset by the re-entry test just before its hook
        /// calls.
        /// </summary>
        public static int Prologues;

        public override string LayerName { get { return "filtered"; } }
        /// <summary>
        /// Turns on the filtering that skips a prologue for a call nested inside one already
        /// running.
        /// </summary>
        protected override bool ReEntryFilteringEnabled { get { return true; } }

        public override bool IsTargetMethod(MethodBase method)
        {
            return method.DeclaringType == typeof(AgentTests) && method.Name == "Filtered";
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives)
        {
            Prologues++;
        }
    }

    /// <summary>
    /// Records which of its hooks ran.
    /// </summary>
    public abstract class RecordingInstrumenter : InstrumentedMethodBase
    {
        /// <summary>
        /// One list is shared by every subclass. Each entry is the class name and the hook, for
        /// example "AsyncRecorder.BeginPrologue". Tests clear it before they record.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        /// <summary>
        /// Names of the AgentTests methods a subclass claims. Only methods declared on AgentTests
        /// are ever matched.
        /// </summary>
        protected abstract string[] Targets { get; }
        public override string LayerName { get { return GetType().Name; } }

        public override bool IsTargetMethod(MethodBase method)
        {
            return method.DeclaringType == typeof(AgentTests) && Targets.Contains(method.Name);
        }

        public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives) { Calls.Add(LayerName + ".Prologue"); }
        public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) { Calls.Add(LayerName + ".Epilogue"); }
        public override void BeginPrologue(object __this__, object[] args, InstrumentationDirectives directives) { Calls.Add(LayerName + ".BeginPrologue"); }
        public override void BeginEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) { Calls.Add(LayerName + ".BeginEpilogue"); }
        public override void EndPrologue(object __this__, object[] args, InstrumentationDirectives directives) { Calls.Add(LayerName + ".EndPrologue"); }
        public override void EndEpilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives) { Calls.Add(LayerName + ".EndEpilogue"); }
    }

    [Instrumenter]
    public class ContextRecorder : RecordingInstrumenter
    {
        protected override string[] Targets { get { return new[] { "NeedsContext" }; } }
    }

    [Instrumenter]
    public class TraceIdRecorder : RecordingInstrumenter
    {
        protected override string[] Targets { get { return new[] { "NeedsTraceId" }; } }
        /// <summary>
        /// Together with MustHaveTraceId below, these let the hooks run with a trace id but no
        /// context, as MustHaveContextAndTraceIdSkipCallsWithout checks.
        /// </summary>
        public override bool MustHaveContext { get { return false; } }
        public override bool MustHaveTraceId { get { return true; } }
    }

    [Instrumenter]
    public class AsyncRecorder : RecordingInstrumenter
    {
        protected override string[] Targets { get { return new[] { "BeginWork", "EndWork", "Work" }; } }
        /// <summary>
        /// Async support is what makes Begin- and End-named targets get the Begin and End hooks, as
        /// InvocationModeChoosesTheHook expects.
        /// </summary>
        public override AsyncMethodSupport AsyncSupport { get { return AsyncMethodSupport.Async; } }
    }
}
