using System;
using System.Threading;
using LinCom;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace ServerPlugins
{
    /// <summary>
    /// A WebSocket session of Deputy: its opening and closing go to the server, which gives it a
    /// dispatcher by its Name; each text message goes to that dispatcher.
    /// </summary>
    public abstract class WSBase : WebSocketBehavior, ISession
    {
        private static int _lastSid;

        public uint Sid { get; } = (uint)Interlocked.Increment(ref _lastSid);

        public abstract string Name { get; }

        public Action<string> OnReceived { get; set; }

        protected override void OnOpen()
        {
            DeputyServer.TheServer.OnSessionOpen(this);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            DeputyServer.TheServer.OnSessionClose(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            OnReceived?.Invoke(e.Data);
        }

        public void DoSend(string message)
        {
            Send(message);
        }

        public void DoClose()
        {
            Context.WebSocket.Close();
        }
    }
}
