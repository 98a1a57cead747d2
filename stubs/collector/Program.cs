// Stand-in for the collector, a server that cannot be had here. It listens on loopback, speaks
// the line protocol of stubs/oboe/Reporter.cs, answers each handshake from its configuration and
// from what it has seen, and appends every event and metric it receives to a file, one line each.
//
// Usage: collector <port, 0 for any> <configuration file> <events file>
// Configuration lines:
//   token <api token> <limit>    an accepted API token; handshakes and events past limit are refused
//   max_sessions <n>             handshakes while n sessions are open get TRY_LATER (default 100)
//   sample_rate <n>              default sample rate of 1,000,000 given to agents (default 1000000)
//   profiling_interval <ms>      given to agents (default 0, off)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Collector
{
    class Program
    {
        static readonly Dictionary<string, int> _limits = new Dictionary<string, int>();
        static readonly Dictionary<string, int> _used = new Dictionary<string, int>();
        static readonly object _lock = new object();
        static int _maxSessions = 100;
        static int _sampleRate = 1000000;
        static int _profilingInterval = 0;
        static int _sessions = 0;
        static StreamWriter _events;

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: collector <port> <configuration file> <events file>");
                return 2;
            }
            foreach (string raw in File.ReadAllLines(args[1]))
            {
                string[] words = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                switch (words[0])
                {
                    case "token": _limits[words[1]] = int.Parse(words[2]); break;
                    case "max_sessions": _maxSessions = int.Parse(words[1]); break;
                    case "sample_rate": _sampleRate = int.Parse(words[1]); break;
                    case "profiling_interval": _profilingInterval = int.Parse(words[1]); break;
                    default: throw new InvalidDataException("unknown setting: " + raw);
                }
            }
            _events = new StreamWriter(new FileStream(args[2], FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("collector listening on {0}", listener.LocalEndpoint);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            bool open = false;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    // Anything that does not start like a handshake (a TLS probe, say) is dropped.
                    int first = stream.ReadByte();
                    if (first != 'H')
                        return;
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                    string[] hello = ("H" + reader.ReadLine()).Split(' ');
                    if (hello[0] != "HELLO" || hello.Length < 2)
                        return;
                    string key = hello[1];
                    int colon = key.IndexOf(':');
                    string token = colon < 0 ? key : key.Substring(0, colon);
                    string service = colon < 0 ? string.Empty : key.Substring(colon + 1);

                    lock (_lock)
                    {
                        if (!_limits.ContainsKey(token))
                        {
                            writer.WriteLine("INVALID_API_KEY invalid api token");
                            return;
                        }
                        if (_sessions >= _maxSessions)
                        {
                            writer.WriteLine("TRY_LATER collector is busy, try again later");
                            return;
                        }
                        if (!Use(token))
                        {
                            writer.WriteLine("LIMIT_EXCEEDED limit exceeded for this api token");
                            return;
                        }
                        _sessions++;
                        open = true;
                    }
                    writer.WriteLine("OK {0} {1}", _sampleRate, _profilingInterval);

                    string line;
                    while ((line = reader.ReadLine()) != null && line != "BYE")
                    {
                        lock (_lock)
                        {
                            if (Use(token))
                                _events.WriteLine("{0}\t{1}", service, line);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (open)
                {
                    lock (_lock) { _sessions--; }
                }
            }
        }

        static bool Use(string token)
        {
            int used;
            _used.TryGetValue(token, out used);
            if (used >= _limits[token])
                return false;
            _used[token] = used + 1;
            return true;
        }
    }
}
