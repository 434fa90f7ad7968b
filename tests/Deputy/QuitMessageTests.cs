using System;
using EltaRen;
using LinCom;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;

namespace Tests.Deputy
{
    public class QuitMessageTests
    {
        private class Session : ISession
        {
            public uint Sid => 1;
            public string Name => PluginConst.WSNAME_EXPLORER;
            public Action<string> OnReceived { get; set; }
            public void DoSend(string message) { }
            public void DoClose() { }
        }

        /// <summary>The explorer answers its errors as UBExploreDispatcher wraps them.</summary>
        private class Dispatcher : UBDispatcher
        {
            public Dispatcher() : base(new Session(), null) { }

            public JObject Answer(Action call)
            {
                try
                {
                    call();
                    return null;
                }
                catch (Exception e)
                {
                    return BuildQuitMessage(new ReportableException("", e));
                }
            }
        }

        [Fact]
        public void AQuitMessageGivesTheCodeAndKeyOfTheReportedErrorElseTheMessageOfTheCause()
        {
            var nodes = new Explorer(null);
            JObject notFound = new Dispatcher().Answer(() => nodes.NodeGetChildren("9"));
            Assert.Equal(new JObject { ["Status"] = 1, ["Action"] = "exit", ["ErrorCode"] = (int)ErrorCode.ITEM_NOT_FOUND, ["ErrorString"] = "explorer,NodeNotFound" }, notFound);

            JObject failed = new Dispatcher().Answer(() => throw new InvalidOperationException("gone"));
            Assert.Equal((int)ErrorCode.Common_Exception, (int)failed["ErrorCode"]);
            Assert.Equal("gone", (string)failed["ErrorString"]);
        }
    }
}
