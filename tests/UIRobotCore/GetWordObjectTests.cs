using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using CSharp;
using Newtonsoft.Json;
using Tests.IBMNotes;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    [Collection("windows")]
    public class GetWordObjectTests
    {
        /// <summary>
        /// Answers as Form1's capture does, which calls user32: lines of {"word", "rect"}.
        /// </summary>
        public class Capture
        {
            public string ProcessGetRectStringLocation(IntPtr hWnd, int x, int y, int w, int h)
            {
                return JsonConvert.SerializeObject(new[]
                {
                    new[] { new { word = "window", rect = new { x, y, w, h } }, new { word = hWnd.ToString(), rect = new { x = x + w, y, w, h } } },
                    new[] { new { word = "below", rect = new { x, y = y + h, w, h } } },
                });
            }
        }

        [Fact]
        public void AsksGetWordProxyForTheWordsOfARegionAndReadsItsLines()
        {
            using (var rpc = new InProcessRpc<GetWordObject>((sender, receiver) => CSharp.SimplePipeRpc.ServerForever(new Capture(), sender, receiver)))
            {
                List<StringWithLocation[]> lines = rpc.Client.GetRectStringLocationRemote(new IntPtr(0x7FFF12345678), 10, 20, 30, 40);
                Assert.Equal(new[] { "window", "140733498807928" }, lines[0].Select(word => word.str));
                Assert.Equal(new Rect(40, 20, 30, 40), lines[0][1].loc);
                Assert.Equal("below", lines[1].Single().str);
                Assert.Equal(new Rect(10, 60, 30, 40), lines[1][0].loc);
            }

            // Form1's own capture runs on its UI thread, here this one, and fails on Mono at user32's
            // GetWindowRect: the helper's error comes back as an exception.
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
