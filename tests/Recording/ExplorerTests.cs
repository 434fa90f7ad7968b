using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using EltaRen;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Tests.JalmeLio;
using Tests.NorraVio;
using Xunit;

namespace Tests.Recording
{
    /// <summary>
    /// The explorer over the Firefox support module, loaded as in FirefoxSupportTests, against
    /// NorraVio started for Firefox; the test plays the extension over the page
    /// html(1) > body(2) > ul(3) > li(4), li(5), whose element n has the customId "3|7|n".
    /// </summary>
    [Collection("NorraVio for Firefox")]
    public class ExplorerTests : IDisposable
    {
        private static readonly string[] Tags = { "", "HTML", "BODY", "UL", "LI", "LI" };
        private static readonly int[] Parents = { 0, 0, 1, 2, 3, 3 };
        private readonly MessageHost _host = new MessageHost("/etc/eltaren/manifest_ff.json eltaren@example");

        public ExplorerTests()
        {
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        JObject command = _host.ReadFrame();
                        _host.Answer(command, Answer(command));
                    }
                }
                catch (Exception)
                {
                    // The host has exited.
                }
            });
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        private static JObject Answer(JObject command)
        {
            int n = int.Parse(((string)command["customId"] ?? "0").Split('|').Last());
            var answer = new JObject { ["retCode"] = 1 };
            switch ((string)command["commandName"])
            {
                case "GetActiveTabId":
                    answer["tabId"] = 7;
                    break;
                case "GetHtmlElemById":
                    answer["customId"] = "3|7|" + Enumerable.Range(1, 5).Where(i => Tags[i] == (string)command["tagName"]).ElementAt((int)command["index"] - 1);
                    break;
                case "GetHtmlCollectionById":
                    answer["children"] = new JArray(Enumerable.Range(1, 5).Where(i => Parents[i] == n).Select(i => "3|7|" + i));
                    break;
                case "GetHtmlInterestingParentId":
                    answer["retCode"] = Parents[n] == 0 ? 0 : 1;
                    answer["customId"] = "3|7|" + Parents[n];
                    break;
                case "GetHtmlIdInfo":
                    answer["tagName"] = Tags[n];
                    break;
                case "GetHtmlSelector":
                    answer["selector"] = new JArray(n);
                    break;
            }
            return answer;
        }

        private static JObject Selector(string tag, int idx)
        {
            return new JObject { ["html"] = new JArray(new JObject { ["tag"] = tag, ["idx"] = idx }) };
        }

        /// <summary>
        /// Mono can't create the explorer's highlight window (ELMGuiWindow), which neither the
        /// dispatcher's node calls nor the explorer's bookkeeping use: the dispatcher is taken
        /// without its constructor and given an explorer without one.
        /// </summary>
        [Fact]
        public void NodesGetIdsThatNameThemInLaterCallsAndAnUnknownIdIsRefused()
        {
            var explorer = new Explorer(null);
            object dispatcher = FormatterServices.GetUninitializedObject(typeof(UBDispatcher).Assembly.GetType("ServerPlugins.UBExploreDispatcher"));
            dispatcher.GetType().GetField("_explorer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(dispatcher, explorer);
            JToken Call(string method, params object[] args) => (JToken)dispatcher.GetType().GetMethod(method).Invoke(dispatcher, args);

            SupportModule module = FirefoxSupportTests.LoadModule();
            string list = explorer.AddNode(new SupportObject(module, new IntPtr(5), Selector("UL", 0)));
            Assert.Equal("1", list);

            JToken children = Call("NodeGetChildren", (JToken)list);
            Assert.Equal(new[] { "2", "3" }, children["Nodes"].Select(node => (string)node["NodeId"]));
            Assert.Equal(new[] { "LI", "LI" }, children["Nodes"].Select(node => (string)node["NodeName"]));
            Assert.Equal(new[] { "3", "1", "4", "5" }, Call("NodeGetAncestors", (JToken)"3")["Nodes"].Select(node => (string)node["NodeId"]));
            Assert.True((bool)Call("NodeValidateSelector", (JToken)"3", Selector("LI", 1))["Valid"]);
            Assert.False((bool)Call("NodeValidateSelector", (JToken)"2", Selector("LI", 1))["Valid"]);

            Assert.Equal(new JObject { ["Status"] = 1, ["Action"] = "exit", ["ErrorCode"] = (int)ErrorCode.ITEM_NOT_FOUND, ["ErrorString"] = "explorer,NodeNotFound" },
                Call("NodeGetChildren", (JToken)"9"));
        }

        /// <summary>
        /// The Internet Explorer module is made with the IE server window's class, and an IE node
        /// whose point gave no cache id still hashes (the constructors need user32).
        /// </summary>
        [Fact]
        public void TheIEModuleKnowsItsWindowClassAndANodeWithoutIdHashes()
        {
            Type ie = typeof(UBDispatcher).Assembly.GetType("ServerPlugins.BrowserIEObject");
            Assert.Equal(new[] { "Internet Explorer_Server" }, ((SupportModule)ie.GetField("Module").GetValue(null)).KeyClasses);
            object node = FormatterServices.GetUninitializedObject(ie);
            Assert.Contains(node, new System.Collections.Generic.HashSet<object> { node });
        }
    }
}
