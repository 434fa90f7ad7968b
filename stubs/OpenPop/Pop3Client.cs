// Stand-in for the OpenPop.NET POP3 client (not served by NuGet): only the members that
// Mail calls, handing on to MailKit's Pop3Client. Message numbers count from 1 and, as in
// POP3, keep their number for the whole session: a deleted message leaves a gap.
using System.Collections.Generic;
using System.Threading;
using MailKit;
using OpenPop.Mime;

namespace OpenPop.Pop3
{
    public class MessageInfo
    {
        public int Number { get; internal set; }
        public string Identifier { get; internal set; }
        public int Size { get; internal set; }
    }

    public class Pop3Client : System.IDisposable
    {
        private readonly MailKit.Net.Pop3.Pop3Client _client = new MailKit.Net.Pop3.Pop3Client();
        private readonly HashSet<int> _deleted = new HashSet<int>();

        public void Connect(string hostname, int port, bool useSsl)
        {
            _client.Connect(hostname, port, useSsl);
        }

        public void Authenticate(string username, string password)
        {
            _client.Authenticate(username, password);
        }

        public int GetMessageCount()
        {
            return _client.Count;
        }

        public List<MessageInfo> GetMessageInfos()
        {
            List<MessageInfo> infos = new List<MessageInfo>();
            for (int i = 0; i < _client.Count; i++)
                if (!_deleted.Contains(i + 1))
                    infos.Add(new MessageInfo { Number = i + 1, Identifier = _client.GetMessageUid(i), Size = _client.GetMessageSize(i) });
            return infos;
        }

        public Message GetMessage(int messageNumber, ITransferProgress progress)
        {
            return new Message(_client.GetMessage(messageNumber - 1, CancellationToken.None, progress));
        }

        public void DeleteMessage(int messageNumber)
        {
            _client.DeleteMessage(messageNumber - 1);
            _deleted.Add(messageNumber);
        }

        public void Disconnect()
        {
            _client.Disconnect(true);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
