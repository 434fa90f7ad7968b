using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using CSharp;
using Tests.IBMNotes;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    [Collection("windows")]
    public class GetWordObjectTests
    {
        /// <summary>
        /// Form1's own capture runs on its UI thread, here this one, and fails on Mono at user32's
        /// GetWindowRect: the helper's error comes back as an exception.
        /// </summary>
        [Fact]
        public void AsksGetWordProxyForTheWordsOfARegionAndGetsItsError()
        {
            using (var form = new Form1())
            using (var rpc = new InProcessRpc<GetWordObject>((sender, receiver) => CSharp.SimplePipeRpc.ServerForever(form, sender, receiver)))
            {
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                Task call = Task.Run(() => rpc.Client.GetRectStringLocationRemote(IntPtr.Zero, 0, 0, 10, 10));
                while (!call.IsCompleted)
                    Application.DoEvents();
                Assert.IsType<Exception>(call.Exception.InnerException);
            }
        }
    }
}
