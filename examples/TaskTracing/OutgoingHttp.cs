/*
 * Runs a loopback HTTP server and sends requests to it, each through ClrProfiler.Invoke. Serve
 * finds a port with FreePort and starts an HttpListener whose background thread answers every
 * request with "ok". CallOut needs the URL that Serve returns. It sends its HttpWebRequest calls
 * through Call, which looks up the named method by reflection. Its HttpClient calls go through the
 * static Client, whose ProfiledHandler invokes HttpClientHandler's own SendAsync in the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClrProfilerStandIn;

namespace TaskTracing
{
    /// <summary>
    /// The example's outgoing HTTP calls, made through the profiler stand-in to a loopback
    /// listener that the program starts itself.
    /// </summary>
    partial class Program
    {
        static readonly HttpClient Client = new HttpClient(new ProfiledHandler());

        /// <summary>
        /// Starts a listener on a free loopback port that answers every request with 200 "ok".
        /// </summary>
        /// <returns>The listener's URL prefix.</returns>
        static string Serve()
        {
            // HttpListener prefixes must end in "/", and CallOut appends paths such as
            // "get?q=1&b=2" directly to it.
            string prefix = string.Format("http://127.0.0.1:{0}/", FreePort());
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                // The loop never exits; IsBackground lets the process end while the thread is
                // still blocked in GetContext.
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The request body is read and discarded; every path and method gets the same
                    // answer.
                    new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] body = Encoding.ASCII.GetBytes("ok");
                    // With the length set before writing, the 2-byte body is sent with a
                    // Content-Length header rather than chunked.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port; stopping the listener releases it, so the
            // caller gets a number that nothing is listening on yet.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static object Call(HttpWebRequest request, string method, params object[] args)
        {
            // Takes the first method with this name and this number of parameters. For example,
            // "BeginGetResponse" with a callback and a state picks the two-parameter overload. If
            // no method matches, First throws.
            return ClrProfiler.Invoke(typeof(HttpWebRequest).GetMethods().First(m => m.Name == method && m.GetParameters().Length == args.Length), request, args);
        }

        /// <summary>
        /// HttpWebRequest GET with a query, POST with a body, Begin/EndGetResponse with a callback,
        /// then HttpClient GET, POST and a call to a closed port.
        /// </summary>
        static void CallOut(string server)
        {
            var get = (HttpWebRequest)WebRequest.Create(server + "get?q=1&b=2");
            using (var response = (HttpWebResponse)Call(get, "GetResponse"))
                Console.WriteLine("HttpWebRequest GET: {0}", (int)response.StatusCode);

            var post = (HttpWebRequest)WebRequest.Create(server + "orders");
            post.Method = "POST";
            byte[] order = Encoding.ASCII.GetBytes("order=7");
            // The length is set before the request stream is taken, and the 7 bytes of "order=7"
            // are then written to it.
            post.ContentLength = order.Length;
            using (var body = (Stream)Call(post, "GetRequestStream"))
                body.Write(order, 0, order.Length);
            using (var response = (HttpWebResponse)Call(post, "GetResponse"))
                Console.WriteLine("HttpWebRequest POST: {0}", (int)response.StatusCode);

            var begin = (HttpWebRequest)WebRequest.Create(server + "async");
            var done = new ManualResetEvent(false);
            // The callback runs on another thread and must call EndGetResponse there; done tells
            // the waiting thread that it has finished.
            Call(begin, "BeginGetResponse", new AsyncCallback(result =>
            {
                using (var response = (HttpWebResponse)Call(begin, "EndGetResponse", result))
                    Console.WriteLine("HttpWebRequest BeginGetResponse: {0}", (int)response.StatusCode);
                done.Set();
            }), null);
            // Blocks until the callback has run, so the HttpClient calls only start after this
            // response has been handled.
            done.WaitOne();

            Console.WriteLine("HttpClient GET: {0}", (int)Client.GetAsync(server + "get?q=1&b=2").Result.StatusCode);
            Console.WriteLine("HttpClient POST: {0}", (int)Client.PostAsync(server + "orders", new StringContent("order=8")).Result.StatusCode);
            try
            {
                // Nothing listens on the port FreePort just released, so the request fails and
                // Wait wraps the error in an AggregateException.
                Client.GetAsync(string.Format("http://127.0.0.1:{0}/", FreePort())).Wait();
            }
            catch (AggregateException e)
            {
                Console.WriteLine("HttpClient to a closed port: {0}", e.InnerException.Message);
            }
        }

        /// <summary>
        /// The handler of the example's HttpClient: it sends through HttpClientHandler.SendAsync as
        /// the profiler has rewritten it.
        /// </summary>
        class ProfiledHandler : HttpMessageHandler
        {
            /// <summary>
            /// SendAsync is not public on HttpClientHandler, hence the NonPublic | Instance lookup.
            /// </summary>
            static readonly MethodInfo SendAsyncMethod = typeof(HttpClientHandler).GetMethod("SendAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            /// <summary>
            /// One inner handler serves every request made through the static Client.
            /// </summary>
            readonly HttpClientHandler _handler = new HttpClientHandler();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return (Task<HttpResponseMessage>)ClrProfiler.Invoke(SendAsyncMethod, _handler, request, cancellationToken);
            }
        }
    }
}
