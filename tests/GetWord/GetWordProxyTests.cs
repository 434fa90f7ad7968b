using System.Windows.Forms;
using CSharp;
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
    }
}
