using System;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    public class UIRobotTests
    {
        /// <summary>
        /// The value is made by 014's Utils.Encrypt, keyed by the selector that was recorded with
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
}
