using EltaRen;
using Newtonsoft.Json;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    public class OptionalArgsTests
    {
        [Fact]
        public void ReadsTheOptionJsonAndKeepsTheDefaultsOfWhatItLeavesOut()
        {
            foreach (string none in new[] { null, "", "{}" })
            {
                OptionalArgs defaults = new OptionalArgs(none);
                Assert.Equal(OptionalArgs.SimulateOption.simulate, defaults.sSimulate);
                Assert.Equal(Common.MouseCursorPosition.Center, defaults.sCursorPosition);
                Assert.Equal(-1, defaults.iMaxNumberOfResult);
                Assert.Null(defaults.sKeyModifiers);
                Assert.Null(defaults.objNextLinkElement);
            }

            OptionalArgs args = new OptionalArgs("{\"bContinueOnError\":true,\"iDelayBefore\":\"200\",\"iDelayAfter\":300,\"sSimulate\":\"uia\","
                + "\"sKeyModifiers\":[\"Ctrl\",\"Shift\"],\"sCursorPosition\":\"bottomRight\",\"iCursorOffsetX\":-5,\"objNextLinkElement\":{\"wnd\":[]}}");
            Assert.True(args.bContinueOnError);
            Assert.Equal(200, args.iDelayBefore);
            Assert.Equal(300, args.iDelayAfter);
            Assert.Equal(Common.SimulateModel.UIA, args.sSimulate);
            Assert.Equal("[\"Ctrl\",\"Shift\"]", args.sKeyModifiers);
            Assert.Equal(Common.MouseCursorPosition.BottomRight, args.sCursorPosition);
            Assert.Equal(-5, args.iCursorOffsetX);
            Assert.Equal("{\"wnd\":[]}", args.objNextLinkElement.ToString(Formatting.None));

            Assert.Equal("Ctrl", new OptionalArgs("{\"sKeyModifiers\":\"Ctrl\"}").sKeyModifiers);
            Assert.Equal("[]", new OptionalArgs("{\"sKeyModifiers\":[]}").sKeyModifiers);
        }
    }
}
