using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    public class UIRobotTests
    {
        /// <summary>
        /// The value is made as 014's Utils.Encrypt makes it: AES in ECB mode with PKCS7 padding,
        /// keyed by the MD5 of the selector with its keys sorted and html's title and url left out.
        /// </summary>
        [Fact]
        public void GetStringFromSecTextDecryptsWithTheKeyOfTheSortedSelectorLessHtmlTitleAndUrl()
        {
            byte[] key = new byte[24];
            using (MD5 md5 = MD5.Create())
                md5.ComputeHash(Encoding.UTF8.GetBytes("{\"html\":{\"tag\":\"INPUT\"},\"wnd\":[{\"app\":\"chrome\",\"cls\":\"Chrome_WidgetWin_1\"}]}")).CopyTo(key, 0);
            byte[] plain = Encoding.UTF8.GetBytes("pass wörd");
            string secret;
            using (RijndaelManaged aes = new RijndaelManaged { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                secret = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));

            UIRobot robot = new UIRobot();
            string recorded = "{\"wnd\":[{\"cls\":\"Chrome_WidgetWin_1\",\"app\":\"chrome\"}],\"html\":{\"url\":\"https://example.com/\",\"tag\":\"INPUT\",\"title\":\"Sign in\"}}";
            Assert.Equal("pass wörd", robot.GetStringFromSecText(recorded, secret));
            Assert.Equal("", robot.GetStringFromSecText(recorded, ""));
            Assert.Throws<CryptographicException>(() => robot.GetStringFromSecText("{\"wnd\":[]}", secret));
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
