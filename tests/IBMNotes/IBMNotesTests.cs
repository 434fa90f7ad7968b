using System;
using System.Reflection;
using IBM_Notes;
using Xunit;

namespace Tests.IBMNotes
{
    /// <summary>
    /// The Notes session can't be created on Mono: these run the plugin and the helper up to their
    /// checks before it, over SimplePipeRpc within this process.
    /// </summary>
    public class IBMNotesTests
    {
        static InProcessRpc<SimplePipeRpc> Helper()
        {
            return new InProcessRpc<SimplePipeRpc>((sender, receiver) => SimplePipeRpc.ServerForever(new IBM_Notes.IBM_Notes(), sender, receiver));
        }

        /// <summary>
        /// Each command reaches the helper's method of the same name with the plugin's text table,
        /// whose texts are the keys here (the engine's stand-in has no strings).
        /// </summary>
        [Fact]
        public void CommandsReachTheHelperAndItsErrorsComeBack()
        {
            FieldInfo instance = typeof(SimplePipeRpc).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
            using (var rpc = Helper())
            {
                instance.SetValue(null, rpc.Client);
                try
                {
                    var notes = new global::IBMNotes.IBMNotes();
                    Assert.Equal("IBMNotes/SubjectEmpty", Assert.Throws<Exception>(() => notes.Send("pwd", "a@example.com", "", "", "", "text", "body", "", 5000)).Message);
                    Assert.Equal("IBMNotes/InvalidParam", Assert.Throws<Exception>(() => notes.GetMailList("pwd", "$inbox", -1, 5000)).Message);
                    Assert.Equal("IBMNotes/SpecialFolderCanNotMove", Assert.Throws<Exception>(() => notes.Move("pwd", "{\"id\":\"1\"}", "$Sent", "Archive")).Message);
                    Assert.Equal("IBMNotes/MailObjectEmpty", Assert.Throws<Exception>(() => notes.DownloadAttachments("pwd", "", "out", 5000)).Message);
                    Assert.Equal("IBMNotes/MailObjectEmpty", Assert.Throws<Exception>(() => notes.Delete("pwd", "")).Message);
                    Assert.Equal("IBMNotes/MailObjectEmpty", Assert.Throws<Exception>(() => notes.Reply("pwd", "", "text", "", true, 5000)).Message);
                }
                finally
                {
                    instance.SetValue(null, null);
                }
            }
        }

        [Fact]
        public void ResultsComeBackAndAnUnknownMethodIsAnError()
        {
            using (var rpc = Helper())
            {
                Assert.Equal("IBM_Notes.IBM_Notes", rpc.Client.Invoke<IBM_Notes.IBM_Notes>("ToString", null, 5000));
                Assert.Throws<Exception>(() => rpc.Client.Invoke<IBM_Notes.IBM_Notes>("NoSuchMethod", null, 5000));
            }
        }
    }
}
