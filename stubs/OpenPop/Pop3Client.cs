// Stand-in for the OpenPop.NET POP3 client (not served by NuGet): only the members that
// 016_Mail calls, handing on to MailKit's Pop3Client. Message numbers count from 1.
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

    public class Pop3Client
    {
        private readonly MailKit.Net.Pop3.Pop3Client _client = new MailKit.Net.Pop3.Pop3Client();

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
            return _client.GetMessageCount();
        }

        public List<MessageInfo> GetMessageInfos()
        {
            IList<string> uids = _client.GetMessageUids();
            IList<int> sizes = _client.GetMessageSizes();
            List<MessageInfo> infos = new List<MessageInfo>();
            for (int i = 0; i < uids.Count; i++)
                infos.Add(new MessageInfo { Number = i + 1, Identifier = uids[i], Size = sizes[i] });
            return infos;
        }

        public Message GetMessage(int messageNumber, ITransferProgress progress)
        {
            return new Message(_client.GetMessage(messageNumber - 1, CancellationToken.None, progress));
        }

        public void DeleteMessage(int messageNumber)
        {
            _client.DeleteMessage(messageNumber - 1);
        }

        public void Disconnect()
        {
            _client.Disconnect(true);
        }
    }
}
