using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests.NorraVio
{
    /// <summary>
    /// NorraVio started as the browser starts its native-messaging host: the test plays the
    /// extension on its stdin/stdout and the plugins' clients over WebSocket on 127.0.0.1.
    /// </summary>
    [Collection("NorraVio for Chrome")]
    public class NorraVioHostTests : IDisposable
    {
        private const int Wait = MessageHost.Wait;
        /// <summary>
        /// Every test starts its own host. The shared collection keeps these tests from running in
        /// parallel, since a second host for the same browser exits.
        /// </summary>
        private readonly MessageHost _host = new MessageHost("chrome");

        public void Dispose()
        {
            _host.Dispose();
        }

        /// <summary>A plugin's client, on the port that the host publishes in /dev/shm, tagged 0x5A5A0000.</summary>
        private static WebSocket Connect(BlockingCollection<JObject> received, string origin = null)
        {
            int port;
            // FileShare.ReadWrite lets the file open while the host holds it open for writing. The
            // stored value is XOR-ed with 0x5A5A0000.
            using (var map = new FileStream("/dev/shm/ELTAREN_CHROME_PORT", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                port = new BinaryReader(map).ReadInt32() ^ 0x5A5A0000;
            var client = new WebSocket("ws://127.0.0.1:" + port);
            // A null Origin is a plugin's client. A page's origin gets the connection closed.
            client.Origin = origin;
            // OnMessage runs on the socket's own thread, so answers are queued for the test
            // thread.
            client.OnMessage += (sender, e) => received.Add(JObject.Parse(e.Data));
            client.Connect();
            return client;
        }

        private static JObject Receive(BlockingCollection<JObject> received)
        {
            // The timeout turns a missing answer into a failure instead of a hang.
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
                // Each command is read before the next is sent, so the frame order is known.
                first.Send("{\"uuid\":\"a-1\",\"commandName\":\"GetURL\",\"windowId\":3}");
                JObject firstRequest = _host.ReadFrame();
                second.Send("{\"uuid\":\"b-1\",\"commandName\":\"GetTitle\",\"windowId\":4}");
                JObject secondRequest = _host.ReadFrame();
                Assert.Equal(new[] { "GetURL", "GetTitle" }, new[] { (string)firstRequest["commandName"], (string)secondRequest["commandName"] });
                Assert.Equal(3, (int)firstRequest["windowId"]);
                // The host gives each forwarded command its own requestId; the client's uuid never
                // leaves the host.
                Assert.NotEqual((int)firstRequest["requestId"], (int)secondRequest["requestId"]);

                // Answers come back in reverse order, so routing must follow returnId, not arrival
                // order.
                _host.WriteFrame(new { returnId = (int)secondRequest["requestId"], title = "Second" });
                _host.WriteFrame(new { returnId = (int)firstRequest["requestId"], url = "http://first/" });
                JObject firstAnswer = Receive(firstAnswers);
                Assert.Equal("a-1", (string)firstAnswer["uuid"]);
                Assert.Equal("GetURL", (string)firstAnswer["commandName"]);
                Assert.Equal("http://first/", (string)firstAnswer["url"]);
                // The client gets its uuid and commandName back, and returnId is removed.
                Assert.Null(firstAnswer["returnId"]);
                Assert.Equal("Second", (string)Receive(secondAnswers)["title"]);
                Assert.Empty(firstAnswers);
            }
        }

        [Fact]
        public void AWebPagesConnectionIsClosedBeforeItCanSendACommand()
        {
            using (WebSocket page = Connect(new BlockingCollection<JObject>(), "http://site.example"))
                Assert.True(SpinWait.SpinUntil(() => page.ReadyState == WebSocketState.Closed, Wait), "the page's connection stayed open");
        }

        [Fact]
        public void HostAnswersWindowQueriesAndRegistrationsItself()
        {
            var answers = new BlockingCollection<JObject>();
            using (WebSocket client = Connect(answers))
            {
                // The host answers this itself without a frame; window 9 is not registered, so the
                // handle is -1.
                client.Send("{\"uuid\":\"w-1\",\"commandName\":\"GetChromeWindowHandle\",\"windowId\":9}");
                JObject handle = Receive(answers);
                Assert.Equal("w-1", (string)handle["uuid"]);
                Assert.Equal(-1, (int)handle["handle"]);

                // Handle 42 maps to no window, so it is forwarded as windowId -1, with the handle
                // removed.
                client.Send("{\"uuid\":\"w-2\",\"commandName\":\"GetActiveTabId\",\"handle\":42}");
                JObject request = _host.ReadFrame();
                Assert.Equal("GetActiveTabId", (string)request["commandName"]);
                Assert.Equal(-1, (int)request["windowId"]);
                Assert.Null(request["handle"]);
            }

            // Registration commands from the extension are answered by the host, with returnId set
            // to the requestId.
            _host.WriteFrame(new { commandName = "UnregisterWindowId", windowId = 9, requestId = 7 });
            Assert.Equal(7, (int)_host.ReadFrame()["returnId"]);
        }

        [Fact]
        public void LoadScriptsAnswersWithEveryScriptOfTheExtension()
        {
            _host.WriteFrame(new { commandName = "LoadScripts", requestId = 5 });
            JObject scripts = _host.ReadFrame();
            Assert.Equal(5, (int)scripts["returnId"]);
            scripts.Remove("returnId");
            Assert.Equal("200", (string)scripts["version"]);
            scripts.Remove("version");
            // What remains after returnId and version is the scripts alone, 32 of them.
            Assert.Equal(32, scripts.Count);
            Assert.Contains("port.onMessage.addListener", (string)scripts["background"]);
            Assert.Contains("chrome.runtime.onMessage.addListener", (string)scripts["content"]);
            // Each On<Command>.js is the page's handler of the command that its name gives.
            foreach (JProperty script in scripts.Properties())
                if (script.Name.StartsWith("On"))
                    Assert.Contains("handlers." + script.Name.Substring(2, script.Name.Length - 5) + " = ", (string)script.Value);
        }

        [Fact]
        public void SecondHostForTheSameBrowserSeesTheFirstAndExits()
        {
            // The second process starts while this test's host runs. It must exit 0 without
            // writing to stdout, which is the extension's channel.
            using (Process second = MessageHost.Start("chrome"))
            {
                Assert.True(second.WaitForExit(Wait));
                Assert.Equal(0, second.ExitCode);
                Assert.Equal("", second.StandardOutput.ReadToEnd());
            }
        }
    }
}
