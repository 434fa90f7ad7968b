using System.Collections.Concurrent;

namespace Updater.Loggin
{
    public enum LogType { Debug, Error }

    public class LogMsg
    {
        public LogMsg(string message, LogType type)
        {
            Message = message;
            Type = type;
        }

        public string Message { get; }
        public LogType Type { get; }
    }

    /// <summary>
    /// The updater's pending log messages, in the order they were enqueued.
    /// </summary>
    public class LogQueue : ConcurrentQueue<LogMsg>
    {
        public static LogQueue CurrentLogQueue { get; } = new LogQueue();
    }
}
