using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EltaRen;
using Newtonsoft.Json.Linq;
using Tests.NorraVio;
using WebBrowserPlugin;
using Xunit;

namespace Tests.JalmeLio
{
    /// <summary>
    /// The Firefox support module loaded as the callers load it, from support/firefox/config.json
    /// through EltaRen's SupportDotNetModule, against NorraVio started for Firefox; the test plays the
    /// extension on the host's stdin/stdout.
    /// </summary>
    [Collection("NorraVio for Firefox")]
    public class FirefoxSupportTests : IDisposable
    {
        private static readonly IntPtr Window = new IntPtr(5);
        /// <summary>With Firefox's default port taken, the host publishes another one, which the module has to read.</summary>
        private readonly TcpListener _defaultPort = TakeDefaultPort();
        /// <summary>
        /// Field initializers run in textual order. Firefox's default port is taken before the host
        /// starts, and the host starts before the module loads.
        /// </summary>
        private readonly MessageHost _host = new MessageHost("/etc/eltaren/manifest_ff.json eltaren@example");
        private readonly SupportModule _module = LoadModule();

        public void Dispose()
        {
            _host.Dispose();
            _defaultPort.Stop();
        }

        private static TcpListener TakeDefaultPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 9634);
            listener.Start();
            return listener;
        }

        internal static SupportModule LoadModule()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support", "firefox");
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(folder, "config.json")));
            // The config has to name a .NET module that is switched on.
            Assert.Equal("dotnet", (string)config["mod_lang"]);
            Assert.NotEqual(0, (int)config["on_off"]);
            return new SupportDotNetModule(config["key_classes"].ToObject<string[]>(), config["mixed_mode_classes"].ToObject<string[]>(),
                (string)config["process_filter"], (string)config["selector_field"], "firefox", Path.Combine(folder, (string)config["mod_filename"]));
        }

        /// <summary>
        /// A bounded wait, so a member that hangs fails the test instead of stalling it.
        /// </summary>
        private static T Finished<T>(Task<T> call)
        {
            Assert.True(call.Wait(MessageHost.Wait), "the member gave no result");
            return call.Result;
        }

        [Fact]
        public void AMembersCommandReachesTheExtensionAndItsAnswerComesOutOfTheMember()
        {
            // The member blocks until the test answers below, so it runs on its own task.
            Task<string> value = Task.Run(() => _module.GetElementValue(Window, "3|7|12"));
            JObject command = _host.ReadFrame();
            Assert.Equal("GetHtmlValue", (string)command["commandName"]);
            // The tab id is the middle field of the custom id: 3|7|12 gives 7.
            Assert.Equal(7, (int)command["tabId"]);
            Assert.Equal("3|7|12", (string)command["customId"]);
            _host.Answer(command, new JObject { ["retCode"] = 1, ["value"] = "typed" });
            // The extension's retCode 1 comes out of the member as retCode 0, beside the value.
            Assert.Equal(JObject.Parse("{\"value\":\"typed\",\"retCode\":0}"), JObject.Parse(Finished(value)), JToken.EqualityComparer);

            Task<string> attribute = Task.Run(() => _module.GetElementAttribute(Window, "3|7|12", "href"));
            command = _host.ReadFrame();
            Assert.Equal("href", (string)command["attrName"]);
            _host.Answer(command, new JObject { ["retCode"] = 0 });
            // retCode 0 from the extension makes the member give null.
            Assert.Null(Finished(attribute));
        }

        [Fact]
        public void ASelectorIsFoundStepByStepInTheActiveTabOfTheWindow()
        {
            Task<string> found = Task.Run(() => _module.ElementCacheIdFromSelector(Window,
                "{\"wnd\":[{\"cls\":\"MozillaWindowClass\"}],\"html\":[{\"tag\":\"DIV\",\"id\":\"main\"},{\"tag\":\"A\",\"idx\":1}]}"));
            JObject tab = _host.ReadFrame();
            Assert.Equal("GetActiveTabId", (string)tab["commandName"]);
            Assert.Equal(-1, (int)tab["windowId"]);
            _host.Answer(tab, new JObject { ["retCode"] = 1, ["tabId"] = 7 });

            JObject first = _host.ReadFrame();
            Assert.Equal("GetHtmlElemById", (string)first["commandName"]);
            Assert.Equal(7, (int)first["tabId"]);
            Assert.Equal("DIV", (string)first["tagName"]);
            Assert.Equal(JObject.Parse("{\"tag\":\"DIV\",\"id\":\"main\"}"), first["attrMap"], JToken.EqualityComparer);
            // index is idx + 1, or 1 when idx is absent. attrMap keeps every key of the step
            // except idx.
            Assert.Equal(1, (int)first["index"]);
            // The first step has no parent; each later step gets the customId answered for the one
            // before.
            Assert.Equal("", (string)first["parentCustomId"]);
            _host.Answer(first, new JObject { ["retCode"] = 1, ["isDocumentReady"] = 1, ["customId"] = "3|7|4" });

            JObject second = _host.ReadFrame();
            Assert.Equal("A", (string)second["tagName"]);
            Assert.Equal(JObject.Parse("{\"tag\":\"A\"}"), second["attrMap"], JToken.EqualityComparer);
            Assert.Equal(2, (int)second["index"]);
            Assert.Equal("3|7|4", (string)second["parentCustomId"]);
            _host.Answer(second, new JObject { ["retCode"] = 1, ["isDocumentReady"] = 1, ["customId"] = "3|7|9" });
            Assert.Equal("3|7|9", Finished(found));
        }

        [Fact]
        public void FirefoxWaitPageAsksAgainUntilAnyElementOfTheArrayIsThere()
        {
            Task<int> wait = Task.Run(() => FirefoxControl.WaitPage("[{\"html\":[{\"tag\":\"DIV\",\"id\":\"gone\"}]},{\"html\":[{\"tag\":\"A\",\"idx\":1}]}]", MessageHost.Wait, ""));
            _host.Answer(_host.ReadFrame(), new JObject { ["retCode"] = 1, ["tabId"] = 7 });
            JObject ready = _host.ReadFrame();
            // This command names itself under "command", not "commandName".
            Assert.Equal("isready", (string)ready["command"]);
            _host.Answer(ready, new JObject { ["retCode"] = 1 });
            // One round tries DIV, then A. When both miss, the next round starts again from the
            // first entry.
            foreach (string tag in new[] { "DIV", "A", "DIV" })
            {
                JObject missing = _host.ReadFrame();
                Assert.Equal(tag, (string)missing["tagName"]);
                _host.Answer(missing, new JObject { ["retCode"] = 0 });
            }
            JObject found = _host.ReadFrame();
            Assert.Equal(("A", 2), ((string)found["tagName"], (int)found["index"]));
            _host.Answer(found, new JObject { ["retCode"] = 1, ["customId"] = "3|7|9" });
            // WaitPage gives 2 once the second entry of the array is found.
            Assert.Equal(2, Finished(wait));
        }
    }
}
