using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace DiagnosticTool.Tests
{
    /// <summary>
    /// Requests to a traced site and the events the collector stand-in got for them.
    /// </summary>
    public static class HttpEvents
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// An HTTP listener on a free loopback port that hands each request, with its body, to
        /// answer and closes the response; returns its URL prefix.
        /// </summary>
        public static string Listen(Action<HttpListenerContext, string> answer)
        {
            string prefix = string.Format("http://127.0.0.1:{0}/", FreePort());
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    answer(context, new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        public static HttpResponseMessage Send(string url, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            for (int i = 0; i < headers.Length; i += 2)
                request.Headers.Add(headers[i], headers[i + 1]);
            using (var client = new HttpClient())
                return client.SendAsync(request).Result;
        }

        public static string Header(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            return response.Headers.TryGetValues(name, out values) ? values.Single() : null;
        }

        /// <summary>
        /// The lines of the trace, once there are at least count of them.
        /// </summary>
        public static string[] InTrace(CollectorFixture collector, string traceId, int count)
        {
            for (int i = 0; i < 50; i++)
            {
                string[] lines = File.ReadAllLines(collector.EventsFile).Where(line => line.Contains("X-Trace:00-" + traceId + "-")).ToArray();
                if (lines.Length >= count)
                    return lines;
                Thread.Sleep(100);
            }
            return new string[0];
        }

        /// <summary>
        /// The events of the trace whose entry has the Request-Orig-URI, once the layer's exit has
        /// arrived.
        /// </summary>
        public static string[] Of(CollectorFixture collector, string requestOrigUri, string layer)
        {
            for (int i = 0; i < 50; i++)
            {
                string[] events = File.ReadAllLines(collector.EventsFile).Where(e => e.Contains("\tEVENT\t")).ToArray();
                string entry = events.FirstOrDefault(e => e.Contains("Request-Orig-URI:" + requestOrigUri + "\t"));
                if (entry != null)
                {
                    string trace = entry.Split('\t').Single(item => item.StartsWith("X-Trace:")).Substring("X-Trace:".Length).Split('-')[1];
                    string[] traceEvents = events.Where(e => e.Contains("X-Trace:00-" + trace + "-")).ToArray();
                    if (traceEvents.Any(e => e.Contains("Label:exit\tLayer:" + layer)))
                        return traceEvents;
                }
                Thread.Sleep(100);
            }
            return new string[0];
        }
    }
}
