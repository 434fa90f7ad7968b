using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tests.NorraVio;
using WebBrowserPlugin;
using Xunit;

namespace Tests.WebBrowser
{
    /// <summary>
    /// Chrome's jobs as the engine calls them, through ChromeMessageClient and NorraVio started as
    /// Chrome starts it; the test plays the extension on the host's stdin/stdout.
    /// </summary>
    [Collection("NorraVio for Chrome")]
    public class ChromeControlTests : IDisposable
    {
        /// <summary>
        /// Every test starts its own host, and the shared collection keeps them from running in
        /// parallel.
        /// </summary>
        private readonly MessageHost _host = new MessageHost("chrome");

        public void Dispose()
        {
            _host.Dispose();
        }

        private JObject Expect(string commandName)
        {
            JObject command = _host.ReadFrame();
            Assert.Equal(commandName, (string)command["commandName"]);
            return command;
        }

        /// <summary>
        /// Every job first asks for the active tab, and tab 7 then shows up in its later commands.
        /// </summary>
        private void AnswerActiveTab()
        {
            _host.Answer(Expect("GetActiveTabId"), new JObject { ["retCode"] = 1, ["tabId"] = 7 });
        }

        /// <summary>
        /// Jobs block until their frames are answered, so they run on a task and are awaited with a
        /// bound.
        /// </summary>
        private static T Finished<T>(Task<T> job)
        {
            Assert.True(job.Wait(MessageHost.Wait), "the job did not return");
            return job.Result;
        }

        [Fact]
        public void CookiesAreSetOnePairAtATimeAndReadBackAsAnObject()
        {
            Task<bool> set = Task.Run(() => { ChromeControl.SetCookies("{\"sid\":\"abc\",\"visits\":22}", ""); return true; });
            AnswerActiveTab();
            // One SetHtmlAttribute per pair, as "name=value", with numbers written as text.
            foreach (string pair in new[] { "sid=abc", "visits=22" })
            {
                JObject command = Expect("SetHtmlAttribute");
                Assert.Equal((7, "cookie", pair), ((int)command["tabId"], (string)command["attrName"], (string)command["attrValue"]));
                _host.Answer(command, new JObject { ["retCode"] = 1 });
            }
            Finished(set);

            Task<string> get = Task.Run(() => ChromeControl.GetCookies(""));
            AnswerActiveTab();
            JObject root = Expect("GetHtmlElemById");
            Assert.Equal("HTML", (string)root["tagName"]);
            // The lookup that follows drops the first field of "1|7|2" and uses "7|2".
            _host.Answer(root, new JObject { ["retCode"] = 1, ["customId"] = "1|7|2" });
            JObject read = Expect("GetHtmlAttribute");
            Assert.Equal(("7|2", "cookie"), ((string)read["customId"], (string)read["attrName"]));
            // A pair splits at its first '=': a value may hold '=' itself.
            _host.Answer(read, new JObject { ["retCode"] = 1, ["attrValue"] = "sid=abc; theme=dark; token=a=b" });
            // Pairs separated by "; " become the properties of one JSON object.
            Assert.Equal("{\"sid\":\"abc\",\"theme\":\"dark\",\"token\":\"a=b\"}", JObject.Parse(Finished(get)).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void WaitPageLooksUpTheSelectorsHtmlPathStepByStep()
        {
            // The page's readiness is asked first. Then each html step is looked up in turn, with
            // index = idx + 1 (1 when idx is absent) and idx left out of attrMap.
            string selector = "{\"wnd\":[{\"cls\":\"Chrome_WidgetWin_1\"}],\"html\":[{\"tag\":\"DIV\",\"idx\":1,\"id\":\"main\"},{\"tag\":\"A\",\"title\":\"Next\"}]}";
            Task<int> wait = Task.Run(() => ChromeControl.WaitPage(selector, MessageHost.Wait, ""));
            AnswerActiveTab();
            JObject ready = Expect("NavigationCommand");
            Assert.Equal("isready", (string)ready["command"]);
            _host.Answer(ready, new JObject { ["retCode"] = 1 });

            JObject outer = Expect("GetHtmlElemById");
            Assert.Equal(("DIV", 2, "{\"tag\":\"DIV\",\"id\":\"main\"}"), ((string)outer["tagName"], (int)outer["index"], outer["attrMap"].ToString(Newtonsoft.Json.Formatting.None)));
            _host.Answer(outer, new JObject { ["retCode"] = 1, ["customId"] = "1|7|5" });
            JObject inner = Expect("GetHtmlElemById");
            Assert.Equal(("A", 1, "{\"tag\":\"A\",\"title\":\"Next\"}"), ((string)inner["tagName"], (int)inner["index"], inner["attrMap"].ToString(Newtonsoft.Json.Formatting.None)));
            _host.Answer(inner, new JObject { ["retCode"] = 1, ["customId"] = "1|7|9" });
            Assert.Equal(1, Finished(wait));
        }

        [Fact]
        public void WaitPageAsksAgainForAnArrayElementNotThereYet()
        {
            // A selector array; idx 1 becomes index 2.
            string selectors = "[{\"html\":[{\"tag\":\"DIV\",\"idx\":1}]}]";
            Task<int> wait = Task.Run(() => ChromeControl.WaitPage(selectors, MessageHost.Wait, ""));
            AnswerActiveTab();
            _host.Answer(Expect("NavigationCommand"), new JObject { ["retCode"] = 1 });
            // retCode 0 means not found, and the same lookup is sent again.
            _host.Answer(Expect("GetHtmlElemById"), new JObject { ["retCode"] = 0 });
            JObject again = Expect("GetHtmlElemById");
            Assert.Equal(2, (int)again["index"]);
            _host.Answer(again, new JObject { ["retCode"] = 1, ["customId"] = "1|7|5" });
            Assert.Equal(1, Finished(wait));
        }

        [Fact]
        public void GoUrlWithNoElementAnswersOneOnceThePageLoaded()
        {
            // With no element given, the job answers 1 once navigation and readiness succeed.
            Task<int> go = Task.Run(() => ChromeControl.GoURL("http://site.example/", true, "", MessageHost.Wait, ""));
            AnswerActiveTab();
            JObject navigate = Expect("Navigate");
            Assert.Equal("http://site.example/", (string)navigate["url"]);
            _host.Answer(navigate, new JObject { ["retCode"] = 1 });
            _host.Answer(Expect("NavigationCommand"), new JObject { ["retCode"] = 1 });
            Assert.Equal(1, Finished(go));
        }

        [Fact]
        public void InternalBrowserWaitPageAsksAgainForAnElementNotThereYet()
        {
            // The bundled browser counts as running while a process of its name runs.
            string browser = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "eltarenBrowser");
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            // A copy of sleep under the bundled browser's name keeps such a process running for 60
            // s.
            File.Copy("/bin/sleep", browser);
            using (Process running = Process.Start(browser, "60"))
            {
                try
                {
                    // The bundled browser's form gives tagName, attrMap and index directly. It is
                    // tried both alone and inside an array.
                    string element = "{\"html\":{\"tagName\":\"DIV\",\"attrMap\":{\"id\":\"main\"},\"index\":1}}";
                    foreach (string selector in new[] { element, "[" + element + "]" })
                    {
                        Task<int> wait = Task.Run(() => InternalBrowserControl.WaitPage(selector, MessageHost.Wait, ""));
                        AnswerActiveTab();
                        _host.Answer(Expect("NavigationCommand"), new JObject { ["retCode"] = 1 });
                        _host.Answer(Expect("GetHtmlElemById"), new JObject { ["retCode"] = 0 });
                        _host.Answer(Expect("GetHtmlElemById"), new JObject { ["retCode"] = 1, ["customId"] = "1|7|5" });
                        Assert.Equal(1, Finished(wait));
                    }
                }
                finally
                {
                    // The fake browser is stopped and its folder removed even when an assertion
                    // fails.
                    running.Kill();
                    Directory.Delete(Path.GetDirectoryName(browser), true);
                }
            }
        }
    }
}
