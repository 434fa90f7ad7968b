using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DialogPlugin;
using Xunit;

namespace Tests.Dialog
{
    /// <summary>
    /// The dialogs run under Xvfb; each test closes its dialog itself instead of a person.
    /// </summary>
    [Collection("windows")]
    public class DialogImplementTests
    {
        /// <summary>
        /// Tests of the windows collection never run in parallel, so at most one dialog is open.
        /// OnDialog's first-visible-form search relies on that.
        /// </summary>
        private readonly DialogImplement _dialog = new DialogImplement();

        /// <summary>
        /// Waits for the dialog's form to open, then runs the action on that form's thread.
        /// </summary>
        private static Task OnDialog(Func<Form, bool> isDialog, Action<Form> action)
        {
            // Runs off the test thread, which stays blocked inside the dialog call until the
            // dialog closes.
            return Task.Run(() =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Form form = null;
                    try
                    {
                        form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && isDialog(f));
                    }
                    catch (InvalidOperationException)
                    {
                        // The list changed while it was read: look again.
                    }
                    if (form != null)
                    {
                        // Invoke runs the action on the form's own thread, where its controls may
                        // be touched.
                        form.Invoke(action, form);
                        return;
                    }
                    Thread.Sleep(100);
                }
                throw new TimeoutException("the dialog did not open");
            });
        }

        /// <summary>
        /// Searches nested controls too; Single throws when the name is missing or found twice.
        /// </summary>
        private static void Click(Form form, string button)
        {
            ((Button)form.Controls.Find(button, true).Single()).PerformClick();
        }

        [Fact]
        public void MsgBoxReturnsOnItsTimeout()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Nobody closes this box: it has to return on its own after about 500 ms.
            _dialog.MsgBox("text", "title", 1, 2, 500);
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.4, 15);
            // Assert.Throws wants exactly Exception; a subclass such as ArgumentException would
            // fail these checks.
            Assert.Throws<Exception>(() => _dialog.MsgBox("text", "title", 0, 0, -1));
        }

        [Fact]
        public void InputBoxGivesTheConfirmedTextOrNullOnCancel()
        {
            Task confirm = OnDialog(f => f is InputBoxDialog, f => Click(f, "btnConfirm"));
            Assert.Equal("42", _dialog.InputBox("How many?", "Count", "42", true));
            confirm.Wait();

            Task cancel = OnDialog(f => f is InputBoxDialog, f => Click(f, "btnCancel"));
            Assert.Null(_dialog.InputBox("How many?", "Count", "42", false));
            cancel.Wait();
        }

        [Fact]
        public void FileAndFolderDialogsGiveNothingWhenClosed()
        {
            // Any visible form other than the input box counts as the file or folder dialog.
            Func<Form, bool> fileDialog = f => !(f is InputBoxDialog);
            Task close = OnDialog(fileDialog, f => f.Close());
            Assert.Equal("", _dialog.OpenFile(Path.GetTempPath(), "Text|*.txt", "Open"));
            close.Wait();

            close = OnDialog(fileDialog, f => f.Close());
            // A closed multi-file dialog gives the empty JSON array; the single-file ones give an
            // empty string.
            Assert.Equal("[]", _dialog.OpenFiles(Path.GetTempPath(), "Text|txt", "Open"));
            close.Wait();

            close = OnDialog(fileDialog, f => f.Close());
            Assert.Equal("", _dialog.SaveFile(Path.GetTempPath(), "All|*.*", "Save"));
            close.Wait();

            close = OnDialog(fileDialog, f => f.Close());
            Assert.Equal("", _dialog.SelectFolder(Path.GetTempPath(), "Pick"));
            close.Wait();
        }

        [Fact]
        public void UDFDialogChecksItsArguments()
        {
            string form = Path.GetTempFileName();
            Assert.Null(_dialog.UDFDialog(null, form, "{}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", "", "{}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", form, ""));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", form + ".missing", "{}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", form, "{}", "{\"iTimeout\":\"10\"}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", form, "{}", "{\"iTimeout\":9999999}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", form, "{}", "{\"strTimoutClick\":\"later\"}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog("t", form, "{}", "{\"bInterruptTimeout\":1}"));
            Assert.Throws<Exception>(() => _dialog.UDFDialog(new string('x', 51), form, "{}"));
        }
    }
}
