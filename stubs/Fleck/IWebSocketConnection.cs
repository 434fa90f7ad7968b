// Stand-in for Fleck's connection types (Fleck is not served by NuGet): only the members that
// NorraVio calls, over one session of websocket-sharp's server.
using System;
using System.Net;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
        string Origin { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        /// <summary>
        /// Send returns nothing here; Fleck's Send returns a Task.
        /// </summary>
        void Send(string message);
        void Close();
    }

    internal class WebSocketConnectionInfo : IWebSocketConnectionInfo
    {
        public WebSocketConnectionInfo(IPEndPoint client, string origin)
        {
            ClientIpAddress = client.Address.ToString();
            ClientPort = client.Port;
            Origin = origin;
        }

        public string ClientIpAddress { get; }
        public int ClientPort { get; }
        public string Origin { get; }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly WebSocketSession _session;

        public WebSocketConnection(WebSocketSession session, IPEndPoint client, string origin)
        {
            _session = session;
            ConnectionInfo = new WebSocketConnectionInfo(client, origin);
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public Action<Exception> OnError { get; set; } = e => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; }

        public void Send(string message)
        {
            _session.SendText(message);
        }

        public void Close()
        {
            _session.CloseSocket();
        }
    }
}
