// Stand-in for Fleck's WebSocketServer (Fleck is not served by NuGet): Start hands each client of
// websocket-sharp's server to the given configuration as an IWebSocketConnection.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string location)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(location);
            _server.Log.Output = (data, path) => FleckLog.LogAction((LogLevel)Math.Max(0, Math.Min(3, (int)data.Level - 1)), data.Message, null);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Only the path / is served here; Fleck passes clients of any path to config.
            _server.AddWebSocketService("/", () => new WebSocketSession(config));
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    internal class WebSocketSession : WebSocketBehavior
    {
        private readonly Action<IWebSocketConnection> _config;
        private WebSocketConnection _connection;

        public WebSocketSession(Action<IWebSocketConnection> config)
        {
            _config = config;
        }

        internal void SendText(string message)
        {
            Send(message);
        }

        internal void CloseSocket()
        {
            Context.WebSocket.Close();
        }

        protected override void OnOpen()
        {
            _connection = new WebSocketConnection(this, Context.UserEndPoint, Context.Origin);
            _config(_connection);
            _connection.OnOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            _connection.OnMessage(e.Data);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            _connection?.OnClose();
        }

        protected override void OnError(ErrorEventArgs e)
        {
            _connection?.OnError(e.Exception);
        }
    }
}
