using System;

namespace LinCom
{
    /// <summary>One client's connection; Name is the route that it came in on.</summary>
    public interface ISession
    {
        uint Sid { get; }
        string Name { get; }
        /// <summary>Gets each message that comes in; its dispatcher sets it.</summary>
        Action<string> OnReceived { get; set; }
        void DoSend(string message);
        void DoClose();
    }

    public interface IServer
    {
        void OnSessionOpen(ISession session);
        void OnSessionClose(ISession session);
        void SessionDirectOutput(uint sid, string rawString);
        void SessionShutdown(uint sid);
    }
}
