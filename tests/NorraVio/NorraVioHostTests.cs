using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests.NorraVio
{
    /// <summary>
    /// NorraVio started as the browser starts its native-messaging host: the test plays the
    /// extension on its stdin/stdout and the plugins' clients over WebSocket on 127.0.0.1.
    /// </summary>
    public class NorraVioHostTests : IDisposable
    {
        private const int Wait = 20000;
        private readonly Process _host = StartHost();

        public NorraVioHostTests()
        {
            Assert.Equal("OnBridgeChanged", (string)ReadFrame()["commandName"]);
        }

        public void Dispose()
        {
            _host.StandardInput.Close();
            if (!_host.WaitForExit(Wait))
                _host.Kill();
        }

        private static Process StartHost()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorraVio.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" chrome")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        private JObject ReadFrame()
        {
            Stream stdout = _host.StandardOutput.BaseStream;
            var read = Task.Run(() => JObject.Parse(Encoding.UTF8.GetString(ReadBytes(stdout, BitConverter.ToInt32(ReadBytes(stdout, 4), 0)))));
            Assert.True(read.Wait(Wait), "nothing came out on stdout");
            return read.Result;
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, chunk; read < count; read += chunk)
                if ((chunk = stream.Read(buffer, read, count - read)) <= 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        private void WriteFrame(object message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            Stream stdin = _host.StandardInput.BaseStream;
            stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stdin.Write(bytes, 0, bytes.Length);
            stdin.Flush();
        }

        /// <summary>A plugin's client, on the port that the host publishes in /dev/shm, tagged 0x5A5A0000.</summary>
        private static WebSocket Connect(BlockingCollection<JObject> received)
        {
            int port;
            using (var map = new FileStream("/dev/shm/ELTAREN_CHROME_PORT", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                port = new BinaryReader(map).ReadInt32() ^ 0x5A5A0000;
            var client = new WebSocket("ws://127.0.0.1:" + port);
            client.OnMessage += (sender, e) => received.Add(JObject.Parse(e.Data));
            client.Connect();
            return client;
        }

        private static JObject Receive(BlockingCollection<JObject> received)
        {
            Assert.True(received.TryTake(out JObject message, Wait), "no answer reached the client");
            return message;
        }

        [Fact]
        public void CommandsGoOutWithRequestIdsAndAnswersReturnToTheirClients()
        {
            var firstAnswers = new BlockingCollection<JObject>();
            var secondAnswers = new BlockingCollection<JObject>();
            using (WebSocket first = Connect(firstAnswers))
            using (WebSocket second = Connect(secondAnswers))
            {
                first.Send("{\"uuid\":\"a-1\",\"commandName\":\"GetURL\",\"windowId\":3}");
                JObject firstRequest = ReadFrame();
                second.Send("{\"uuid\":\"b-1\",\"commandName\":\"GetTitle\",\"windowId\":4}");
                JObject secondRequest = ReadFrame();
                Assert.Equal(new[] { "GetURL", "GetTitle" }, new[] { (string)firstRequest["commandName"], (string)secondRequest["commandName"] });
                Assert.Equal(3, (int)firstRequest["windowId"]);
                Assert.NotEqual((int)firstRequest["requestId"], (int)secondRequest["requestId"]);

                WriteFrame(new { returnId = (int)secondRequest["requestId"], title = "Second" });
                WriteFrame(new { returnId = (int)firstRequest["requestId"], url = "http://first/" });
                JObject firstAnswer = Receive(firstAnswers);
                Assert.Equal("a-1", (string)firstAnswer["uuid"]);
                Assert.Equal("GetURL", (string)firstAnswer["commandName"]);
                Assert.Equal("http://first/", (string)firstAnswer["url"]);
                Assert.Null(firstAnswer["returnId"]);
                Assert.Equal("Second", (string)Receive(secondAnswers)["title"]);
                Assert.Empty(firstAnswers);
            }
        }

        [Fact]
        public void HostAnswersWindowQueriesAndRegistrationsItself()
        {
            var answers = new BlockingCollection<JObject>();
            using (WebSocket client = Connect(answers))
            {
                client.Send("{\"uuid\":\"w-1\",\"commandName\":\"GetChromeWindowHandle\",\"windowId\":9}");
                JObject handle = Receive(answers);
                Assert.Equal("w-1", (string)handle["uuid"]);
                Assert.Equal(-1, (int)handle["handle"]);

                client.Send("{\"uuid\":\"w-2\",\"commandName\":\"GetActiveTabId\",\"handle\":42}");
                JObject request = ReadFrame();
                Assert.Equal("GetActiveTabId", (string)request["commandName"]);
                Assert.Equal(-1, (int)request["windowId"]);
                Assert.Null(request["handle"]);
            }

            WriteFrame(new { commandName = "UnregisterWindowId", windowId = 9, requestId = 7 });
            Assert.Equal(7, (int)ReadFrame()["returnId"]);
        }

        [Fact]
        public void SecondHostForTheSameBrowserSeesTheFirstAndExits()
        {
            using (Process second = StartHost())
            {
                Assert.True(second.WaitForExit(Wait));
                Assert.Equal(0, second.ExitCode);
                Assert.Equal("", second.StandardOutput.ReadToEnd());
            }
        }
    }
}
