using System;
using System.IO;
using System.Linq;
using Mail;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Mail
{
    /// <summary>
    /// Against the local Postfix (SMTP with AUTH, 127.0.0.1:2525) and Dovecot (POP3, 127.0.0.1:1110)
    /// that .ci/mail-servers starts over one mailbox.
    /// </summary>
    public class MailAutoTests
    {
        private const string Server = "127.0.0.1";
        private const string User = "robot@localhost";
        private const string Password = "secret";
        private const int SmtpPort = 2525;
        private const int PopPort = 1110;

        private readonly MailAuto _mail = new MailAuto();

        /// <summary>
        /// Count 0 lists every mail. Single fails on a missing or a doubled subject, so each test's
        /// subject carries a Guid to tell its mail apart in the one shared mailbox.
        /// </summary>
        private JObject FindMail(int handle, string subject)
        {
            return _mail.GetMailList(handle, 0).Cast<JObject>().Single(m => (string)m["Subject"] == subject);
        }

        [Fact]
        public void SentMailIsReadBackWithItsParts()
        {
            // The Guid keeps this mail apart from those of other tests and earlier runs in the
            // same mailbox.
            string subject = "report " + Guid.NewGuid();
            string attachment = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid() + ".txt");
            File.WriteAllText(attachment, "figures");
            // Recipients and attachments go in as JSON arrays. The last address comes back as the
            // CC list below.
            Assert.True(_mail.Send(Server, User, Password, "[\"robot@localhost\"]", subject, "plain body",
                "[\"" + attachment + "\"]", SmtpPort, false, "robot@localhost"));

            // The protocol name is taken in any case: "POP3" here, "pop3" elsewhere.
            int handle = _mail.Connect(Server, User, Password, "POP3", PopPort);
            JObject listed = FindMail(handle, subject);
            Assert.Equal("robot@localhost", (string)listed["From"]);
            Assert.Equal(new[] { "robot@localhost" }, listed["To"].Values<string>());
            Assert.Equal(new[] { "robot@localhost" }, listed["CC"].Values<string>());
            // Attachments are listed by file name only, without the temp folder.
            Assert.Equal(new[] { Path.GetFileName(attachment) }, listed["Attachments"].Values<string>());
            Assert.False((bool)listed["IsBodyHtml"]);
            // The body may come back with surrounding whitespace, so it is compared trimmed.
            Assert.Equal("plain body", ((string)listed["Body"]).Trim());
            // With no format given, Date is yyyy-MM-dd HH:mm:ss.
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", (string)listed["Date"]);
            // The third argument is a %-format: "%d.%m.%Y %%" gives dd.MM.yyyy followed by a space
            // and a literal '%'. With count 1 only one mail is listed, and the check holds for any
            // mail dated today.
            Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy") + " %", (string)_mail.GetMailList(handle, 1, "%d.%m.%Y %%")[0]["Date"]);

            // Mail indexes start at 1, and index 0 is refused below. Index 1 must be the mail just
            // sent.
            Assert.Equal(subject, _mail.GetTitle(handle, 1));
            // The sender went out as a bare address, and GetName answers its part before '@'.
            Assert.Equal("robot", _mail.GetName(handle, 1));
            Assert.Equal("robot@localhost", _mail.GetAddress(handle, 1));
            Assert.False(string.IsNullOrEmpty(_mail.GetDate(handle, 1)));
            Assert.Equal("plain body", _mail.GetContent(handle, 1).Trim());

            string folder = Path.Combine(Path.GetTempPath(), "attachments-" + Guid.NewGuid());
            // The folder does not exist yet, so SaveAttachment must create it.
            Assert.True(_mail.SaveAttachment(handle, folder, 1));
            Assert.Equal("figures", File.ReadAllText(Path.Combine(folder, Path.GetFileName(attachment))));
            string other = folder + "-2";
            // DownloadAttachment picks the mail by its listed JSON and answers the paths it wrote.
            JArray saved = _mail.DownloadAttachment(handle, listed.ToString(), other);
            Assert.Equal("figures", File.ReadAllText((string)saved.Single()));

            // Under POP3 a deletion takes effect only when the session ends, so the check needs a
            // fresh connection.
            _mail.Delete(handle, listed.ToString());
            _mail.Disconnect(handle);
            int again = _mail.Connect(Server, User, Password, "pop3", PopPort);
            Assert.DoesNotContain(_mail.GetMailList(again, 0), m => (string)m["Subject"] == subject);
            _mail.Disconnect(again);
        }

        [Fact]
        public void TheHostSendsAMailAndReadsItBack()
        {
            // "$1" is how later calls of a host run refer to the first call's result. Here it sits
            // in the run's only call, and the mail must still be found under this exact subject.
            string subject = "$1 host " + Guid.NewGuid();
            var sent = PluginHostRun.Run("Mail.dll", "Mail.MailAuto", "Send",
                $"{{\"strServer\":\"{Server}\",\"iPort\":{SmtpPort},\"strUid\":\"{User}\",\"strPwd\":\"{Password}\",\"strTo\":\"{User}\",\"strTitle\":\"{subject}\",\"strContent\":\"hello\"}}");
            // The host prints the return value as JSON, so true comes out as "true".
            Assert.Equal((0, "true"), (sent.ExitCode, sent.Output));

            // One run chains the calls, and "$1" is replaced by Connect's handle. Output has one
            // line per call: handle, list, content, then Disconnect's answer.
            var read = PluginHostRun.Run("Mail.dll", "Mail.MailAuto",
                "Connect", $"{{\"strServer\":\"{Server}\",\"iPort\":{PopPort},\"strUid\":\"{User}\",\"strPwd\":\"{Password}\"}}",
                "GetMailList", "{\"iObjMail\":\"$1\",\"iCount\":0}",
                "GetContent", "{\"iObjMail\":\"$1\"}",
                "Disconnect", "{\"iObjMail\":\"$1\"}");
            Assert.Equal(0, read.ExitCode);
            string[] lines = read.Output.Split('\n');
            JObject listed = JArray.Parse(lines[1]).Cast<JObject>().Single(m => (string)m["Subject"] == subject);
            Assert.Equal("hello", ((string)listed["Body"]).Trim());
            // GetContent's answer is a JSON string, so it is parsed to lose its quotes.
            Assert.Equal("hello", ((string)JToken.Parse(lines[2])).Trim());

            // Handle 7 was never opened in this process. The host exits 1 and writes the
            // exception's type and message; the message is empty, so trimmed stderr is the type
            // and a colon.
            var refused = PluginHostRun.Run("Mail.dll", "Mail.MailAuto", "Disconnect", "{\"iObjMail\":7}");
            Assert.Equal((1, "ArgumentException:"), (refused.ExitCode, refused.Error));
        }

        [Fact]
        public void ASavedMailIsListedAndSavedWithTheFile()
        {
            string subject = "forward " + Guid.NewGuid();
            string eml = Path.Combine(Path.GetTempPath(), "saved-" + Guid.NewGuid() + ".eml");
            // An .eml attachment must be saved with its own headers intact.
            File.WriteAllText(eml, "From: office@localhost\r\nSubject: inner\r\n\r\nsaved text\r\n");
            string binary = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid() + ".bin");
            // All 256 byte values, so any text decoding or line-ending change would alter the
            // saved file.
            byte[] bytes = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
            File.WriteAllBytes(binary, bytes);
            // A single recipient may be a bare address instead of a JSON array.
            Assert.True(_mail.Send(Server, User, Password, User, subject, "see attached",
                new JArray(eml, binary).ToString(), SmtpPort));

            int handle = _mail.Connect(Server, User, Password, "pop3", PopPort);
            JObject listed = FindMail(handle, subject);
            // Attachments are listed in the order they were sent.
            Assert.Equal(new[] { Path.GetFileName(eml), Path.GetFileName(binary) }, listed["Attachments"].Values<string>());
            JArray saved = _mail.DownloadAttachment(handle, listed.ToString(), Path.Combine(Path.GetTempPath(), "forward-" + Guid.NewGuid()));
            Assert.Contains("Subject: inner", File.ReadAllText((string)saved[0]));
            Assert.Equal(bytes, File.ReadAllBytes((string)saved[1]));
            _mail.Delete(handle, listed.ToString());
            _mail.Disconnect(handle);
        }

        [Fact]
        public void AnInlinePartLeavesAFileOfItsNameInPlace()
        {
            string subject = "inline " + Guid.NewGuid();
            // Built with MimeKit to carry a related part with a Content-Id, which the HTML refers
            // to by "cid:".
            var builder = new MimeKit.BodyBuilder { HtmlBody = "<p><img src=\"cid:logo\"></p>" };
            builder.LinkedResources.Add("logo.png", new byte[] { 1, 2, 3 }).ContentId = "logo";
            var message = new MimeKit.MimeMessage(new[] { MimeKit.MailboxAddress.Parse(User) }, new[] { MimeKit.MailboxAddress.Parse(User) }, subject, builder.ToMessageBody());
            using (var smtp = new MailKit.Net.Smtp.SmtpClient())
            {
                smtp.Connect(Server, SmtpPort, false);
                smtp.Authenticate(User, Password);
                smtp.Send(message);
                smtp.Disconnect(true);
            }

            string folder = Path.Combine(Path.GetTempPath(), "inline-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // A file of the inline part's name already exists, with different content.
            File.WriteAllText(Path.Combine(folder, "logo.png"), "kept");
            int handle = _mail.Connect(Server, User, Password, "pop3", PopPort);
            JObject listed = FindMail(handle, subject);
            // SaveAttachment succeeds, and DownloadAttachment writes nothing, because the inline
            // part is not an attachment.
            Assert.True(_mail.SaveAttachment(handle, folder, 1));
            Assert.Empty(_mail.DownloadAttachment(handle, listed.ToString(), folder));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "logo.png")));
            _mail.Delete(handle, listed.ToString());
            _mail.Disconnect(handle);
        }

        [Fact]
        public void TwoDeletesInOneSessionLeaveTheThird()
        {
            string tag = "batch " + Guid.NewGuid();
            for (int i = 1; i <= 3; i++)
                Assert.True(_mail.Send(Server, User, Password, User, tag + " " + i, "body", "", SmtpPort));
            // Mails are filtered by the tag and kept in GetMailList's order.
            JObject[] Mine(int h) => _mail.GetMailList(h, 0).Cast<JObject>().Where(m => ((string)m["Subject"]).StartsWith(tag)).ToArray();

            int handle = _mail.Connect(Server, User, Password, "pop3", PopPort);
            JObject[] mine = Mine(handle);
            // The third is deleted before the first, so the first deletion must not shift which
            // mail the second id names.
            _mail.Delete(handle, mine[2].ToString());
            _mail.Delete(handle, mine[0].ToString());
            // Deleted mails drop out of the list within the same session, and the remaining one is
            // listed unchanged.
            Assert.Equal(new[] { mine[1].ToString() }, Mine(handle).Select(m => m.ToString()));
            _mail.Disconnect(handle);

            int again = _mail.Connect(Server, User, Password, "pop3", PopPort);
            JObject left = Mine(again).Single();
            // A mail's id is the same in a new session.
            Assert.Equal((string)mine[1]["id"], (string)left["id"]);
            _mail.Delete(again, left.ToString());
            _mail.Disconnect(again);
        }

        [Fact]
        public void SendExUsesItsOwnSenderAndHtml()
        {
            string subject = "notice " + Guid.NewGuid();
            // Unlike Send, the port and flag come before the login, and the sender is given apart
            // from the login user. The CC is empty.
            Assert.True(_mail.SendEx(Server, SmtpPort, false, User, Password, "office@localhost",
                "robot@localhost", "", subject, "<p>hello</p>"));
            int handle = _mail.Connect(Server, User, Password, "pop3", PopPort);
            JObject listed = FindMail(handle, subject);
            // From is the given sender, not the login.
            Assert.Equal("office@localhost", (string)listed["From"]);
            Assert.Equal("<p>hello</p>", ((string)listed["Body"]).Trim());
            // SendEx's body goes out as HTML, where Send's went out as plain text.
            Assert.True((bool)listed["IsBodyHtml"]);
            _mail.Delete(handle, listed.ToString());
            _mail.Disconnect(handle);
        }

        [Fact]
        public void ArgumentsAreChecked()
        {
            Assert.Throws<ArgumentException>(() => _mail.Send("", User, Password, User, "t", "c"));
            Assert.Throws<ArgumentException>(() => _mail.SendEx(Server, SmtpPort, false, User, Password, "", User, "", "t", "c"));
            // A failed login also surfaces as ArgumentException.
            Assert.Throws<ArgumentException>(() => _mail.Send(Server, User, "wrong", User, "t", "c", "", SmtpPort));
            // An unknown protocol answers handle 0 instead of throwing.
            Assert.Equal(0, _mail.Connect(Server, User, Password, "imap", PopPort));
            // Handles never opened are refused.
            Assert.Throws<ArgumentException>(() => _mail.GetTitle(12345, 1));
            Assert.Throws<ArgumentException>(() => _mail.GetMailList(12345, 0));
            Assert.Throws<ArgumentException>(() => _mail.Disconnect(12345));

            int handle = _mail.Connect(Server, User, Password, "pop3", PopPort);
            // Counts below 0 are refused; 0 means all mails.
            Assert.Throws<ArgumentException>(() => _mail.GetMailList(handle, -1));
            // Index 0 is refused because indexes start at 1.
            Assert.Throws<ArgumentException>(() => _mail.GetContent(handle, 0));
            Assert.Throws<ArgumentException>(() => _mail.Delete(handle, "{\"id\":\"no such mail\"}"));
            Assert.Throws<ArgumentException>(() => _mail.SaveAttachment(handle, "", 1));
            Assert.Throws<ArgumentException>(() => _mail.DownloadAttachment(handle, "", "folder"));
            _mail.Disconnect(handle);
        }
    }
}
