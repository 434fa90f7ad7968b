// Stand-in for OpenPop.NET's parsed message (not served by NuGet): only the members that
// Mail calls, read from a MimeKit message.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace OpenPop.Mime
{
    public class Message
    {
        private readonly MimeMessage _mime;

        public Message(MimeMessage mime)
        {
            _mime = mime;
            MessagePart = new MessagePart(mime.Body);
            Headers = new MessageHeader(mime);
        }

        public MessagePart MessagePart { get; }
        public MessageHeader Headers { get; }

        // As in OpenPop, a part that is not text counts as an attachment even when it is inline.
        public List<MessagePart> FindAllAttachments()
        {
            return _mime.BodyParts.Where(p => p.IsAttachment || !(p is TextPart)).Select(a => new MessagePart(a)).ToList();
        }

        public MessagePart FindFirstPlainTextVersion()
        {
            return FindText(t => t.IsPlain);
        }

        public MessagePart FindFirstHtmlVersion()
        {
            return FindText(t => t.IsHtml);
        }

        private MessagePart FindText(System.Func<TextPart, bool> kind)
        {
            TextPart part = _mime.BodyParts.OfType<TextPart>().FirstOrDefault(t => !t.IsAttachment && kind(t));
            return part == null ? null : new MessagePart(part);
        }
    }

    public class MessagePart
    {
        private readonly MimeEntity _entity;

        public MessagePart(MimeEntity entity)
        {
            _entity = entity;
        }

        public Encoding BodyEncoding
        {
            get { return _entity.ContentType.CharsetEncoding ?? Encoding.ASCII; }
        }

        public bool IsAttachment
        {
            get { return _entity.IsAttachment; }
        }

        public ContentDisposition ContentDisposition
        {
            get { return _entity.ContentDisposition; }
        }

        public string FileName
        {
            get { return _entity.ContentDisposition?.FileName ?? _entity.ContentType.Name ?? "(no name)"; }
        }

        public string GetBodyAsText()
        {
            // A part that is not text gives an empty string here, where OpenPop decodes the body
            // of any part with its encoding.
            return (_entity as TextPart)?.Text ?? "";
        }

        public void Save(FileInfo file)
        {
            if (_entity is MimeKit.MessagePart rfc822)
                rfc822.Message.WriteTo(file.FullName);
            else
                using (FileStream stream = file.Create())
                    ((MimePart)_entity).Content.DecodeTo(stream);
        }
    }

    public class MessageHeader
    {
        public MessageHeader(MimeMessage mime)
        {
            From = new RfcMailAddress(mime.From.Mailboxes.FirstOrDefault(), mime.Headers[HeaderId.From]);
            To = Addresses(mime.To);
            Cc = Addresses(mime.Cc);
            Bcc = Addresses(mime.Bcc);
            ReplyTo = mime.ReplyTo.Mailboxes.Select(m => new RfcMailAddress(m, m.ToString())).FirstOrDefault();
            Subject = mime.Subject;
            Date = mime.Headers[HeaderId.Date];
            DateSent = mime.Date.LocalDateTime;
        }

        public RfcMailAddress From { get; }
        public List<RfcMailAddress> To { get; }
        public List<RfcMailAddress> Cc { get; }
        public List<RfcMailAddress> Bcc { get; }
        public RfcMailAddress ReplyTo { get; }
        public string Subject { get; }
        public string Date { get; }
        public System.DateTime DateSent { get; }

        private static List<RfcMailAddress> Addresses(InternetAddressList list)
        {
            return list.Mailboxes.Select(m => new RfcMailAddress(m, m.ToString())).ToList();
        }
    }

    public class RfcMailAddress
    {
        private readonly MailboxAddress _mailbox;

        public RfcMailAddress(MailboxAddress mailbox, string raw)
        {
            _mailbox = mailbox;
            Raw = raw ?? "";
        }

        public string Raw { get; }

        public string Address
        {
            get { return _mailbox?.Address ?? ""; }
        }

        public string DisplayName
        {
            get { return _mailbox?.Name ?? ""; }
        }

        public System.Net.Mail.MailAddress MailAddress
        {
            // An address that System.Net.Mail cannot parse throws here; OpenPop gives null for it.
            get { return _mailbox == null ? null : new System.Net.Mail.MailAddress(_mailbox.Address); }
        }

        public override string ToString()
        {
            return Raw;
        }
    }
}
