using System.Reflection;
using System.Windows.Forms;
using CSharp;
using Tests.IBMNotes;
using UIRobotCore;
using Xunit;

namespace Tests.GetWord
{
    [Collection("windows")]
    public class GetWordProxyTests
    {
        [Fact]
        public void ShowShowsTheForm()
        {
            using (var form = new Form1(new[] { "-show" }))
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible);
            }
        }

        /// <summary>
        /// A method with no result is answered without one, through UIRobotCore's client.
        /// </summary>
        [Fact]
        public void AVoidMethodIsAnsweredWithoutError()
        {
            using (var form = new Form1())
            using (var rpc = new InProcessRpc<GetWordObject>((sender, receiver) => SimplePipeRpc.ServerForever(form, sender, receiver)))
            {
                // Invoke is not public, so the test reaches it by reflection.
                MethodInfo invoke = typeof(GetWordObject).GetMethod("Invoke", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Null(invoke.Invoke(rpc.Client, new object[] { "ResetText", new object[0] }));
                // ResetText puts Text back to its default, the empty string, so this shows that
                // the call reached the form.
                Assert.Equal("", form.Text);
            }
        }
    }
}
