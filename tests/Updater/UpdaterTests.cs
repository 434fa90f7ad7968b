using System.Collections.Generic;
using System.Windows.Forms;
using Updater;
using Updater.Loggin;
using updater.Files;
using updater.MyControl;
using Xunit;

namespace Tests.Updater
{
    /// <summary>
    /// The shared collection runs these tests one at a time.
    /// </summary>
    [Collection("windows")]
    public class UpdaterTests
    {
        [Fact]
        public void SetsSortsTheSettingsListOnce()
        {
            // ParentKey 00001 feeds the file lists and 00002 the folder lists; DictType picks
            // ignore or no-backup; 00003 feeds neither.
            Sets.Current.Init(new List<Setting>
            {
                new Setting { ParentKey = "00001", DictType = "ignore", Value = "app.config" },
                new Setting { ParentKey = "00002", DictType = "ignore", Value = "logs" },
                new Setting { ParentKey = "00001", DictType = "NoBackup", Value = "big.bin" },
                new Setting { ParentKey = "00002", DictType = "NoBackup", Value = "cache" },
                new Setting { ParentKey = "00003", DictType = "ignore", Value = "other" },
            });
            // A second Init changes nothing, because the lists are kept from the first.
            Sets.Current.Init(new List<Setting> { new Setting { ParentKey = "00001", DictType = "ignore", Value = "later" } });
            Assert.Equal(new[] { "app.config" }, Sets.Current.IgnoreFiles);
            Assert.Equal(new[] { "logs" }, Sets.Current.IgnoreDiretorys);
            Assert.Equal(new[] { "big.bin" }, Sets.Current.NoBackUpFiles);
            Assert.Equal(new[] { "cache" }, Sets.Current.NoBackUpDiretorys);
        }

        [Fact]
        public void BasicAuthenticationHeader()
        {
            // HTTP Basic: "Basic " followed by the Base64 of "user:password".
            Assert.Equal("Basic YTpi", new BasicAuthentication("a", "b").ToString());
        }

        [Fact]
        public void CmdHelperRefusesPathsThatBreakTheCommandLine()
        {
            // A quote or '&' in a path is refused before any command runs.
            Assert.False(CmdProcessHelper.XDelPath("C:\\a\" & del x"));
            Assert.False(CmdProcessHelper.XMovePath("C:\\a\nb", "C:\\b"));
        }

        [Fact]
        public void CmdHelperLogsAFailedStart()
        {
            // The second argument is the program to start. It does not exist, and the logged error
            // names the command.
            Assert.False(CmdProcessHelper.ExecCmd("dir", "no-such-program.exe"));
            Assert.Contains(LogQueue.CurrentLogQueue, m => m.Type == LogType.Error && m.Message.Contains("dir"));
        }

        [Fact]
        public void CmdHelperReportsAFailedCommandWithItsErrorOutput()
        {
            // sh stands in for cmd.exe; the "#" keeps out the "&exit" that is appended for cmd.
            Assert.False(CmdProcessHelper.ExecCmd("ls /no-such-folder; exit 2 #", "sh"));
            // The command's error output goes into the error log.
            Assert.Contains(LogQueue.CurrentLogQueue, m => m.Type == LogType.Error && m.Message.Contains("No such file"));
        }

        [Fact]
        public void ScrollBarMovesItsParentControlWithItsValue()
        {
            Panel panel = new Panel { Height = 450, Top = 0 };
            MyScrollBar bar = new MyScrollBar { Height = 200, Maximum = 10, ParentControl = panel };
            bar.ItemCount = 10;
            // Here each step of Value moves the panel by 30. Top is set from the value, not added
            // up: 3 gives -90, and 1 gives -30 again.
            bar.Value = 3;
            Assert.Equal(-90, panel.Top);
            bar.Value = 1;
            Assert.Equal(-30, panel.Top);
        }
    }
}
