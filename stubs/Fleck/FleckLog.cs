// Stand-in for Fleck's logging (Fleck is not served by NuGet): the log action that NorraVio
// sets, fed by websocket-sharp's server log.
using System;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => Console.Error.WriteLine("{0} {1} {2}", level, message, ex);
    }
}
