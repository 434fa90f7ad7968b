using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;

namespace Tests.Recording
{
    public class CVTests
    {
        [Fact]
        public void DetectingInAMissingImageExitsWithoutTheEngine()
        {
            JObject answer = CVRecorder.Detect(JArray.Parse("[\"h1\", {\"wnd\":[]}, {\"x\":0,\"y\":0,\"width\":10,\"height\":10}, \"no-such-image.png\"]"));
            Assert.Equal((int)Status.Exit, (int)answer["Status"]);
            Assert.Equal("cv", (string)answer["Action"]);
        }
    }
}
