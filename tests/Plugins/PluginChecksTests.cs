using System;
using System.Reflection;
using KeyBox;
using Mouse;
using Newtonsoft.Json.Linq;
using Text;
using UiElement;
using Xunit;

namespace Tests.Plugins
{
    /// <summary>
    /// The desktop plugins' own checks, which answer before any Windows call; called directly and
    /// through the plugin host example as the engine calls them.
    /// </summary>
    public class PluginChecksTests
    {
        /// <summary>
        /// A well-formed selector, so the checks under test fire before any window search.
        /// </summary>
        private const string Selector = "{\"wnd\":[{\"cls\":\"Notepad\"}]}";
        /// <summary>
        /// With this option a failed check answers the method's neutral value instead of throwing.
        /// </summary>
        private const string ContinueOnError = "{\"bContinueOnError\":true}";

        private static string Message(Action call)
        {
            // Plugins throw different exception types, so only the message is compared.
            return Assert.ThrowsAny<Exception>(call).Message;
        }

        /// <summary>
        /// Through the host a failed check exits 1 and writes "Type: message" to stderr.
        /// </summary>
        private static string Host(string plugin, string type, string method, JObject args)
        {
            var run = PluginHostRun.Run(plugin, type, method, args.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(1, run.ExitCode);
            return run.Error;
        }

        [Fact]
        public void MouseRejectsAnEmptySelectorAndNegativeTimesUnlessToldToContinue()
        {
            MouseAuto mouse = new MouseAuto();
            // An array holding only an empty object counts as an empty selector.
            Assert.Equal("Exception in Mouse.Action,selector empty.", Message(() => mouse.Action("[ {} ]")));
            Assert.Equal("Exception in Mouse.Hover,params error.", Message(() => mouse.Hover(Selector, -1)));
            Assert.Equal("Exception in Mouse.Wheel,params error.", Message(() => mouse.Wheel(3, "down", null, "{\"iDelayAfter\":-1}")));
            // A negative time with continue-on-error returns without throwing.
            mouse.WaitCursorIdle(-1, ContinueOnError);
            Assert.Equal("ArgumentException: Exception in Mouse.Action,selector empty.",
                Host("Mouse.dll", "Mouse.MouseAuto", "Action", new JObject { ["strElementSelector"] = "[]" }));
        }

        [Fact]
        public void UiElementChecksItsSelectorAttributeItemsAndScreenshotPath()
        {
            UiElementAuto element = new UiElementAuto();
            Assert.Equal("selector empty.", Message(() => element.GetChildren("")));
            Assert.Equal("sAttribute empty.", Message(() => element.SetAttribute(Selector, "", "value")));
            Assert.Equal("arrItem empty.", Message(() => element.SetSelect(Selector, "", "text")));
            Assert.Equal("params error.", Message(() => element.Wait(Selector, "show", -1)));
            Assert.Equal("sFile empty.", Message(() => element.ScreenShot(Selector, "", "content")));
            // An empty selector with continue-on-error makes Exists answer false.
            Assert.False(element.Exists("", ContinueOnError));
            // A non-empty path can still be refused, with another message than an empty one.
            Assert.Equal("ArgumentException: file path error.", Host("UiElement.dll", "UiElement.UiElementAuto", "ScreenShot",
                new JObject { ["strElementSelector"] = Selector, ["sFile"] = "C:/shots/a.png" }));
        }

        /// <summary>
        /// Window's messages come from the engine's string table alone, empty with its stand-in.
        /// </summary>
        [Fact]
        public void WindowRejectsASizeBelowOneAndExistsIsFalseWhereTheWindowIsNotFound()
        {
            Window.Window window = new Window.Window();
            Assert.Equal("", Message(() => window.SetSize(Selector, 800, 0)));
            // A window that is not found makes Exists answer false, not throw.
            Assert.False(window.Exists(Selector));
            // The host names a plain Exception here, not ArgumentException.
            Assert.Equal("Exception:", Host("Window.dll", "Window.Window", "SetSize",
                new JObject { ["ele"] = Selector, ["width"] = 0, ["height"] = 600 }));
        }

        [Fact]
        public void TextChecksSelectorTextAndNumbersAndAnswersItsNeutralValueOnContinue()
        {
            TextAuto text = new TextAuto();
            Assert.Equal("text empty.", Message(() => text.Click(Selector, "")));
            Assert.Equal("selector empty.", Message(() => text.Get("[]")));
            Assert.Equal("params error.", Message(() => text.Hover(Selector, "OK", iOccurrence: -1)));
            // Find answers "{}" when a check fails and continue-on-error is set.
            Assert.Equal("{}", text.Find(Selector, "OK", option: "{\"bContinueOnError\":true,\"iDelayBefore\":-1}"));
            Assert.False(text.Exists(Selector, null, option: ContinueOnError));
            Assert.Equal("ArgumentException: text empty.", Host("Text.dll", "Text.TextAuto", "Exists",
                new JObject { ["strElementSelector"] = Selector, ["sText"] = "" }));
        }

        /// <summary>
        /// String2Key turns Press's key name into the box's code: named keys from the table in any
        /// case, any other name as its first letter lower-cased.
        /// </summary>
        [Fact]
        public void KeyBoxTakesSectionsOneToThirtyAndNamesKeysByItsTable()
        {
            KeyBoxAuto box = new KeyBoxAuto();
            // Sections run from 1 to 30, so 0 and 31 are both refused.
            Assert.Equal("invalid args.", Message(() => box.InputPassword("box", 0)));
            Assert.Equal("invalid args.", Message(() => box.InputPassword("box", 31)));
            Assert.Equal("Exception: invalid args.", Host("KeyBox.dll", "KeyBox.KeyBoxAuto", "InputPassword",
                new JObject { ["uuid"] = "box", ["section"] = 31 }));

            // String2Key is private and static, so it is reached by reflection.
            MethodInfo key = typeof(KeyBoxAuto).GetMethod("String2Key", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, byte> code = name => (byte)key.Invoke(null, new object[] { name });
            Assert.Equal(0xB0, code("Enter"));
            Assert.Equal(0x85, code("right shift"));
            // "Q" is no named key, so its first letter is lower-cased: 'q'.
            Assert.Equal((byte)'q', code("Q"));
            // An empty name has no first letter. The IndexOutOfRangeException arrives wrapped by
            // Invoke.
            Assert.IsType<IndexOutOfRangeException>(Assert.Throws<TargetInvocationException>(() => code("")).InnerException);
        }

        [Fact]
        public void UiDetectionChecksSelectorAndTimesBeforeTheCvEngine()
        {
            UiDetection.UiDetection detection = new UiDetection.UiDetection();
            Assert.Equal("selector empty.", Message(() => detection.Scope("login", "login", "{}", "{}")));
            // Timeouts have an upper bound as well as a lower one.
            Assert.Equal("params error.", Message(() => detection.Click("login", Selector, iTimeOut: 99999999)));
            Assert.Equal("params error.", Message(() => detection.InputText("login", Selector, "x", sOption: "{\"iDelayBefore\":-1}")));
            // A selector of whitespace alone counts as empty.
            Assert.Equal("selector empty.", Message(() => detection.Exists("login", " ")));
            Assert.Equal("", detection.Get("login", "", sOption: ContinueOnError));
            Assert.Equal("ArgumentException: params error.", Host("UiDetection.dll", "UiDetection.UiDetection", "Hover",
                new JObject { ["sContext"] = "login", ["sElementSelector"] = Selector, ["iTimeOut"] = -1 }));
        }

        // UiDetection's window search and detection under a timeout below one second.

        [Fact]
        public void UiDetectionActionsUnderOneSecondStillSearchOrFail()
        {
            UiDetection.UiDetection detection = new UiDetection.UiDetection();
            // This selector passes the checks, so every call must go on to search and fail when no
            // Notepad window is found.
            string selector = "{\"wnd\":[{\"cls\":\"Notepad\"}],\"cv_engine_version\":1}";
            Assert.ThrowsAny<Exception>(() => detection.Click("login", selector, iTimeOut: 500));
            Assert.ThrowsAny<Exception>(() => detection.Hover("login", selector, 500));
            Assert.ThrowsAny<Exception>(() => detection.InputText("login", selector, "x", iTimeOut: 500));
            Assert.ThrowsAny<Exception>(() => detection.Get("login", selector, iTimeOut: 500));
        }
    }
}
