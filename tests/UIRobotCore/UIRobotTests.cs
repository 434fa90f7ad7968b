using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using EltaRen;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    public class UIRobotTests
    {
        /// <summary>
        /// The value is made by ServerPlugins' Utils.Encrypt, keyed by the selector that was recorded with
        /// it; html's title and url are left out of the key on both sides. Without a selector both
        /// sides take the shared key.
        /// </summary>
        [Fact]
        public void GetStringFromSecTextDecryptsWithTheKeyOfTheSortedSelectorLessHtmlTitleAndUrl()
        {
            string recorded = "{\"wnd\":[{\"cls\":\"Chrome_WidgetWin_1\",\"app\":\"chrome\"}],\"html\":{\"url\":\"https://example.com/\",\"tag\":\"INPUT\",\"title\":\"Sign in\"}}";
            string secret = (string)Utils.Encrypt(new JArray("pass wörd", JObject.Parse(recorded.Replace("Sign in", "Home"))))["Value"];

            UIRobot robot = new UIRobot();
            Assert.Equal("pass wörd", robot.GetStringFromSecText(recorded, secret));
            Assert.Equal("", robot.GetStringFromSecText(recorded, ""));
            Assert.Throws<CryptographicException>(() => robot.GetStringFromSecText("{\"wnd\":[]}", secret));
            Assert.Equal("pass wörd", robot.GetStringFromSecText("", (string)Utils.Encrypt(new JArray("pass wörd"))["Value"]));
        }

        [Fact]
        public void TimeoutCheckReturnsTheResultAndRethrowsOnlyWhenThrowable()
        {
            Assert.Equal(4, UIRobot.TimeoutCheck(true, (int x) => x * 2, 2));
            Func<string, IUIRobotElement> failing = selector => throw new InvalidOperationException(selector);
            Assert.Equal("{}", Assert.Throws<InvalidOperationException>(() => UIRobot.TimeoutCheck(true, failing, "{}")).Message);
            Assert.Null(UIRobot.TimeoutCheck(false, failing, "{}"));
        }

        /// <summary>
        /// A search that runs ends here at UI Automation, which Mono lacks.
        /// </summary>
        [Fact]
        public void FindElementSearchesWithinATimeoutBelowOneSecond()
        {
            Assert.Throws<FileNotFoundException>(() => new UIRobot().FindElement("{}", 500));
        }

        [Fact]
        public void APluginElementsValueIsEmptyWhenTheReplyHasNoValue()
        {
            var module = new SupportDotNetModule(new string[0], new string[0], "", "", "test", typeof(ValueLessSupport).Assembly.Location);
            using (var element = new UIRobotPluginTemplateElement(module, IntPtr.Zero, "{}"))
                Assert.Equal("", element.UiElementGetValue());
        }

        /// <summary>
        /// The engine's stand-in never stops, so the delay runs its whole time.
        /// </summary>
        [Fact]
        public void InterruptibleDelayWaitsTheWholeTimeWhileTheEngineRuns()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(UIRobot.InterruptibleDelay(1100));
            Assert.InRange(watch.ElapsedMilliseconds, 1100, 5000);
        }
    }

    public interface IEltaRenSupport { }

    /// <summary>
    /// The plugin that UIRobotPluginTemplateElement's test loads: its value reply has no "value".
    /// </summary>
    public class ValueLessSupport : IEltaRenSupport
    {
        public string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector) => "1";
        public string GetRectangleFromElem(IntPtr hWnd, string szCacheId) => "{\"retCode\":0}";
        public string GetElementValue(IntPtr hWnd, string szCacheId) => "{\"retCode\":0}";
    }
}
