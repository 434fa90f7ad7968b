using System;

namespace UIRobotCore
{
    /// <summary>
    /// A failure the plugins report with the engine's string for its key, the message being the
    /// fallback.
    /// </summary>
    public class UIRobotException : Exception
    {
        private readonly string _errorKey;

        public UIRobotException(string message, string errorKey) : base(message)
        {
            _errorKey = errorKey;
        }

        public string GetErrorKey()
        {
            return _errorKey;
        }
    }
}
