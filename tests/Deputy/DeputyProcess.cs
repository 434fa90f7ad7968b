using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests.Deputy
{
    /// <summary>
    /// Deputy started as the README starts it, from bin/ on a free port, under the test's display;
    /// killed when the tests are done.
    /// </summary>
    public sealed class DeputyProcess : IDisposable
    {
        public const int Wait = 20000;
        public readonly Process Process;
        public readonly int Port;

        public DeputyProcess()
        {
            // Port 0 lets the system pick a free port. It is freed again before Deputy binds it,
            // so another process can take it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Process = Process.Start(new ProcessStartInfo("mono", "Deputy.exe --port " + Port)
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Deputy must print exactly this line first. ReadLine blocks until it does, and a
            // Deputy that exits gives null and fails here.
            Assert.Equal($"Deputy, server start @{Port} ok.", Process.StandardOutput.ReadLine());
            // Drains the rest of stdout so that a full pipe never blocks Deputy's writes.
            Process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit(Wait);
        }

        public Client Connect(string route)
        {
            return new Client($"ws://127.0.0.1:{Port}{route}");
        }
    }

    /// <summary>A websocket-sharp client of one route that sends requests and waits for answers.</summary>
    public sealed class Client : IDisposable
    {
        private readonly WebSocket _socket;
        private readonly BlockingCollection<JObject> _answers = new BlockingCollection<JObject>();
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        private int _lastId;

        public Client(string url)
        {
            _socket = new WebSocket(url);
            _socket.OnMessage += (sender, e) => _answers.Add(JObject.Parse(e.Data));
            _socket.OnClose += (sender, e) => _closed.Set();
            _socket.Connect();
            Assert.Equal(WebSocketState.Open, _socket.ReadyState);
        }

        /// <summary>Sends the request with the next Id and gives the Result of its answer.</summary>
        public JToken Call(JObject request)
        {
            // Ids run 1, 2, 3 per client. Calls must come one at a time, because each answer is
            // checked against the last Id.
            request["Id"] = ++_lastId;
            _socket.Send(request.ToString());
            Assert.True(_answers.TryTake(out JObject answer, DeputyProcess.Wait), "no answer to " + request);
            Assert.Equal(_lastId, (int)answer["Id"]);
            return answer["Result"];
        }

        public JToken Call(string method)
        {
            return Call(new JObject { ["Method"] = method });
        }

        public bool WaitClosed()
        {
            return _closed.Wait(DeputyProcess.Wait);
        }

        public void Dispose()
        {
            ((IDisposable)_socket).Dispose();
        }
    }
}
