using System;
using System.Linq;
using System.Windows.Forms;
using CSharp;
using Tests.IBMNotes;
using Xunit;

namespace Tests.GetWord
{
    [Collection("windows")]
    public class GetWordProxyTests
    {
        /// <summary>
        /// Started with -show the form stays shown; GetWord's stand-in captures nothing.
        /// </summary>
        [Fact]
        public void ShowShowsTheFormWithEmptyCapturePanes()
        {
            using (var form = new Form1(new[] { "-show" }))
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible);
                foreach (string pane in new[] { "textBoxAll", "textBoxCursor", "textBoxCursorPos", "textBoxRect", "textHighlight" })
                {
                    Assert.Equal("", form.Controls.Find(pane, true).Single().Text);
                }
            }
        }

        /// <summary>
        /// The server answers in 007's frames, read here by 007's client.
        /// </summary>
        [Fact]
        public void ServesItsMethodsInTheFramesOf007()
        {
            using (var form = new Form1())
            using (var rpc = new InProcessRpc<IBM_Notes.SimplePipeRpc>((sender, receiver) => CSharp.SimplePipeRpc.ServerForever(form, sender, receiver)))
            {
                Assert.Equal(form.ToString(), rpc.Client.Invoke<Form1>("ToString", null, 5000));
                Assert.Throws<Exception>(() => rpc.Client.Invoke<Form1>("NoSuchMethod", null, 5000));
            }
        }
    }
}
