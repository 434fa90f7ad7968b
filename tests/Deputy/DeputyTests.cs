using System;
using System.IO;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;

namespace Tests.Deputy
{
    public class DeputyTests : IClassFixture<DeputyProcess>
    {
        private readonly DeputyProcess _deputy;

        public DeputyTests(DeputyProcess deputy)
        {
            _deputy = deputy;
        }

        private static void AssertQuit(JToken result, string error)
        {
            Assert.Equal((int)Status.Exit, (int)result["Status"]);
            Assert.Equal("exit", (string)result["Action"]);
            Assert.Contains(error, (string)result["ErrorString"]);
        }

        /// <summary>
        /// The Utils route also serves the Encryptor route. Finding the key box asks WMI, which
        /// Mono lacks. The explorer's dispatcher creates its highlight window (ELMGuiWindow) as
        /// the session opens; Mono can't load it, so that session stays open with no dispatcher.
        /// </summary>
        [Fact]
        public void StartsWritesItsPortAndServesItsRoutes()
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "deputy-config.json");
            Assert.Equal($"{{\"port\":{_deputy.Port}}}", File.ReadAllText(config).Trim());
            using (var utils = _deputy.Connect(PluginConst.WSNAME_UTILS))
            using (var encryptor = _deputy.Connect(PluginConst.WSNAME_ENCRYPTOR))
            using (_deputy.Connect(PluginConst.WSNAME_EXPLORER))
            {
                JToken pid = utils.Call("ProcessId");
                Assert.Equal(0, (int)pid["Status"]);
                Assert.Equal(_deputy.Process.Id, (int)pid["PID"]);

                JToken plain = encryptor.Call(new JObject { ["Method"] = "Encrypt", ["Param"] = new JArray("secret") });
                JToken keyed = encryptor.Call(new JObject { ["Method"] = "Encrypt", ["Param"] = new JArray("secret", new JObject { ["wnd"] = new JArray() }) });
                Assert.Equal(0, (int)plain["Status"]);
                Assert.Equal(0, (int)keyed["Status"]);
                Assert.NotEqual((string)plain["Value"], (string)keyed["Value"]);
                Assert.Equal(new JObject { ["Status"] = 1 }, utils.Call(new JObject { ["Method"] = "Encrypt", ["Param"] = new JArray("") }));

                AssertQuit(utils.Call("KeyBoxList"), "not implemented");
            }
        }

        /// <summary>
        /// Each recording method is reached with the request's parameters; past that, Mono can't
        /// load the WPF windows, UI Automation or the CV engine, and the method answers the error.
        /// </summary>
        [Fact]
        public void EveryRecorderMethodIsReachedThroughTheDispatch()
        {
            var element = new JObject { ["wnd"] = new JArray(new JObject { ["cls"] = "Notepad" }) };
            var rect = new JObject { ["x"] = 0, ["y"] = 0, ["width"] = 10, ["height"] = 10 };
            using (var recorder = _deputy.Connect(PluginConst.WSNAME_RECORDER))
            {
                AssertQuit(recorder.Call(new JObject { ["Method"] = "RecordElement", ["CapSavePath"] = "a.png" }), "ELMGuiWindow");
                AssertQuit(recorder.Call(new JObject { ["Method"] = "RecordCV", ["Param"] = new JArray("h1", element, rect), ["CapSavePath"] = "a.png" }), "CVGuiWindow");
                AssertQuit(recorder.Call(new JObject { ["Method"] = "CVInitEnv", ["Param"] = new JArray("res", "code") }), "AiElementDet");
                JToken detected = recorder.Call(new JObject { ["Method"] = "CVDetect", ["Param"] = new JArray("h1", element, rect, "no-such-image.png") });
                Assert.Equal("cv", (string)detected["Action"]);
                Assert.Equal((int)Status.Exit, (int)detected["Status"]);
                AssertQuit(recorder.Call(new JObject { ["Method"] = "FindExtractPattern", ["Sample1"] = element, ["Sample2"] = element }), "UIAutomation");
                AssertQuit(recorder.Call(new JObject { ["Method"] = "GetHtmlTableInfo", ["Element"] = element }), "UIAutomation");
                AssertQuit(recorder.Call(new JObject { ["Method"] = "ExtractDataByPattern", ["Element"] = element, ["ExtractTable"] = 1, ["Columns"] = new JArray() }), "UIAutomation");
            }
        }

        /// <summary>
        /// The engine's route has no methods of its own, so every request is refused. Opening an
        /// engine session closes the open one, which is found among the dispatchers only while
        /// those of closed sessions are removed.
        /// </summary>
        [Fact]
        public void ANewEngineSessionClosesTheOldOneAndUnknownRequestsAreRefused()
        {
            using (var first = _deputy.Connect(PluginConst.WSNAME_ENGINE))
            {
                AssertQuit(first.Call(new JObject()), "UBEngineDispatcher");
                AssertQuit(first.Call("OnClose"), "UBEngineDispatcher.OnClose");
                using (var second = _deputy.Connect(PluginConst.WSNAME_ENGINE))
                {
                    Assert.True(first.WaitClosed());
                    // Answered once the server has finished opening the second session.
                    AssertQuit(second.Call("Begin"), "UBEngineDispatcher.Begin");
                    using (var third = _deputy.Connect(PluginConst.WSNAME_ENGINE))
                    {
                        Assert.True(second.WaitClosed());
                        AssertQuit(third.Call("ProcessId"), "UBEngineDispatcher.ProcessId");
                    }
                }
            }
        }
    }
}
