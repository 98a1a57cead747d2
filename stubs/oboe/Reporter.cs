// Stand-in for the native reporting library ("oboe"), which cannot be had here. It is called
// only by ValvaVio.Instrumentation.OboeManaged. It makes W3C trace and op ids, decides sampling
// from the settings and the collector's answer, builds events from the key:value lists it is
// given and sends them, one line each, to the collector stand-in (stubs/collector) over TCP.
//
// Wire protocol (UTF-8 lines):
//   agent -> collector   HELLO <service key> <hostname> <layer>
//   collector -> agent   OK <sample rate> <profiling interval ms> | TRY_LATER <msg> | LIMIT_EXCEEDED <msg> | INVALID_API_KEY <msg>
//   agent -> collector   EVENT <tab separated key:value> | METRIC <tab separated key:value> | BYE
namespace oboe
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Values match ValvaVio.Instrumentation.CollectorServerResponse.
    /// </summary>
    public enum ServerResponse
    {
        Unknown = 0,
        Ok = 1,
        TryLater = 2,
        LimitExceeded = 3,
        InvalidApiKey = 4,
        ConnectError = 5
    }

    /// <summary>
    /// One session with the collector: the handshake runs on a background thread as soon as the
    /// reporter is made; events sent before it ends are queued and sent once the collector said OK.
    /// </summary>
    public sealed class Reporter
    {
        public const int DEFAULT_PORT = 443;
        public const int MAX_SAMPLE_RATE = 1000000;

        private readonly string _serviceKey;
        private readonly string _host;
        private readonly int _port;
        private readonly string _hostname;
        private readonly string _layer;
        private readonly Action<string> _log;
        private readonly ManualResetEvent _answered = new ManualResetEvent(false);
        private readonly BlockingCollection<string> _queue = new BlockingCollection<string>();
        private TcpClient _client;
        private Thread _thread;

        public Reporter(string serviceKey, string collector, string hostname, string layer, Action<string> log)
        {
            _serviceKey = serviceKey ?? string.Empty;
            _hostname = string.IsNullOrEmpty(hostname) ? Environment.MachineName : hostname;
            _layer = string.IsNullOrEmpty(layer) ? "-" : layer;
            _log = log ?? (m => { });
            Endpoint = collector ?? string.Empty;
            _host = Endpoint;
            _port = DEFAULT_PORT;
            int colon = Endpoint.LastIndexOf(':');
            if (colon > 0 && int.TryParse(Endpoint.Substring(colon + 1), out _port))
            {
                _host = Endpoint.Substring(0, colon);
            }
            else
            {
                _port = DEFAULT_PORT;
            }
            SampleRate = -1;
            _thread = new Thread(Run) { IsBackground = true, Name = "oboe reporter" };
            _thread.Start();
        }

        public string Endpoint { get; private set; }
        public ServerResponse Response { get; private set; }
        public string Warning { get; private set; }
        /// <summary>Default sample rate (of 1,000,000) from the collector; -1 until it answered OK.</summary>
        public int SampleRate { get; private set; }
        /// <summary>Profiling interval in ms from the collector; 0 when it gave none.</summary>
        public int ProfilingInterval { get; private set; }
        public bool Closed { get; private set; }

        /// <summary>
        /// Waits at most timeout ms for the collector's answer. Unknown when it has not answered.
        /// </summary>
        public ServerResponse WaitReady(int timeout, out string warning)
        {
            if (!_answered.WaitOne(Math.Max(0, timeout)))
            {
                warning = string.Empty;
                return ServerResponse.Unknown;
            }
            warning = Warning ?? string.Empty;
            return Response;
        }

        /// <summary>
        /// Builds one event from the given key:value pairs and queues it for the collector.
        /// </summary>
        public bool SendEvent(string label, string layer, string xtrace, string edge, IEnumerable<string> keyValues)
        {
            var items = new List<string>();
            items.Add("Label:" + label);
            if (!string.IsNullOrEmpty(layer))
                items.Add("Layer:" + layer);
            items.Add("X-Trace:" + xtrace);
            if (!string.IsNullOrEmpty(edge))
                items.Add("Edge:" + edge);
            items.Add("Hostname:" + _hostname);
            items.Add("PID:" + Process.GetCurrentProcess().Id);
            items.Add("TID:" + Thread.CurrentThread.ManagedThreadId);
            items.Add("Timestamp_u:" + Ids.NowMicroseconds());
            return Send("EVENT", items, keyValues);
        }

        public bool SendMetric(IEnumerable<string> keyValues)
        {
            return Send("METRIC", new List<string> { "Timestamp_u:" + Ids.NowMicroseconds(), "Hostname:" + _hostname }, keyValues);
        }

        private bool Send(string kind, List<string> items, IEnumerable<string> keyValues)
        {
            if (Closed || (_answered.WaitOne(0) && Response != ServerResponse.Ok))
                return false;
            if (keyValues != null)
                items.AddRange(keyValues);
            var line = new StringBuilder(kind);
            foreach (string item in items)
            {
                if (item == null)
                    continue;
                line.Append('\t').Append(item.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
            }
            try
            {
                _queue.Add(line.ToString());
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the queued events and BYE, then closes the connection. Safe to call twice.
        /// </summary>
        public void Close(int timeout = 2000)
        {
            if (Closed)
                return;
            Closed = true;
            _queue.CompleteAdding();
            if ((!_answered.WaitOne(0) || !_thread.Join(timeout)) && _client != null)
            {
                _client.Close();
            }
        }

        private void Run()
        {
            try
            {
                if (string.IsNullOrEmpty(_host))
                {
                    Answer(ServerResponse.ConnectError, "no collector endpoint is set");
                    return;
                }
                _client = new TcpClient();
                _client.Connect(_host, _port);
                var stream = _client.GetStream();
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                var reader = new StreamReader(stream, Encoding.UTF8);
                writer.WriteLine(string.Format("HELLO {0} {1} {2}", Blank(_serviceKey), Blank(_hostname), Blank(_layer)));
                string reply = reader.ReadLine();
                if (reply == null)
                {
                    Answer(ServerResponse.ConnectError, "the collector closed the connection");
                    return;
                }
                string[] parts = reply.Split(new[] { ' ' }, 2);
                string rest = parts.Length > 1 ? parts[1] : string.Empty;
                switch (parts[0])
                {
                    case "OK":
                        string[] settings = rest.Split(' ');
                        int value;
                        if (int.TryParse(settings[0], out value))
                            SampleRate = value;
                        if (settings.Length > 1 && int.TryParse(settings[1], out value))
                            ProfilingInterval = value;
                        Answer(ServerResponse.Ok, string.Empty);
                        break;
                    case "TRY_LATER":
                        Answer(ServerResponse.TryLater, rest);
                        return;
                    case "LIMIT_EXCEEDED":
                        Answer(ServerResponse.LimitExceeded, rest);
                        return;
                    case "INVALID_API_KEY":
                        Answer(ServerResponse.InvalidApiKey, rest);
                        return;
                    default:
                        Answer(ServerResponse.Unknown, rest);
                        return;
                }

                foreach (string line in _queue.GetConsumingEnumerable())
                {
                    writer.WriteLine(line);
                }
                writer.WriteLine("BYE");
            }
            catch (Exception e)
            {
                if (!_answered.WaitOne(0))
                    Answer(ServerResponse.ConnectError, string.Empty);
                _log(string.Format("collector {0}: {1}", Endpoint, e.Message));
            }
            finally
            {
                if (_client != null)
                    _client.Close();
            }
        }

        private void Answer(ServerResponse response, string warning)
        {
            Response = response;
            Warning = warning;
            _log(string.Format("collector {0} answered {1} {2}", Endpoint, response, warning));
            _answered.Set();
        }

        private static string Blank(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value.Replace(' ', '_');
        }
    }

    /// <summary>
    /// W3C trace context ids: "00-&lt;32 hex trace id&gt;-&lt;16 hex op id&gt;-&lt;flags&gt;", flags 01 when sampled.
    /// </summary>
    public static class Ids
    {
        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        public static string NewTraceId()
        {
            return Hex(16);
        }

        public static string NewOpId()
        {
            return Hex(8);
        }

        public static string Make(string traceId, string opId, bool sampled)
        {
            return string.Format("00-{0}-{1}-{2}", traceId, opId, sampled ? "01" : "00");
        }

        /// <summary>
        /// Splits a full id. A bare 16 hex op id gives only the op id.
        /// </summary>
        public static bool TryParse(string id, out string traceId, out string opId, out bool sampled)
        {
            traceId = string.Empty;
            opId = string.Empty;
            sampled = false;
            if (string.IsNullOrEmpty(id))
                return false;
            string[] parts = id.Trim().Split('-');
            if (parts.Length == 1 && parts[0].Length == 16 && IsHex(parts[0]))
            {
                opId = parts[0].ToLowerInvariant();
                return true;
            }
            if (parts.Length != 4 || parts[0].Length != 2 || parts[1].Length != 32 || parts[2].Length != 16 || parts[3].Length != 2
                || !IsHex(parts[1]) || !IsHex(parts[2]) || !IsHex(parts[3]))
                return false;
            traceId = parts[1].ToLowerInvariant();
            opId = parts[2].ToLowerInvariant();
            sampled = (Convert.ToInt32(parts[3], 16) & 1) == 1;
            return true;
        }

        /// <summary>
        /// True with a chance of rate in 1,000,000.
        /// </summary>
        public static bool Draw(int rate)
        {
            var bytes = new byte[4];
            _random.GetBytes(bytes);
            return (BitConverter.ToUInt32(bytes, 0) % Reporter.MAX_SAMPLE_RATE) < rate;
        }

        public static long NowMicroseconds()
        {
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;
        }

        /// <summary>
        /// HMAC-SHA1 of the message keyed with the API token, as lowercase hex; it signs trigger-trace options.
        /// </summary>
        public static string Sign(string key, string message)
        {
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key ?? string.Empty)))
            {
                return ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(message ?? string.Empty)));
            }
        }

        private static string Hex(int bytes)
        {
            var buffer = new byte[bytes];
            do
            {
                _random.GetBytes(buffer);
            } while (Array.TrueForAll(buffer, b => b == 0));
            return ToHex(buffer);
        }

        private static string ToHex(byte[] buffer)
        {
            var builder = new StringBuilder(buffer.Length * 2);
            foreach (byte b in buffer)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        private static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }
    }
}
