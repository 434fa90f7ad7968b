/*
 * Writes tagged lines to stderr, such as "[Info] {Program}] text" for a Logger built with
 * typeof(Program).
 */
using System;
using System.Diagnostics;

namespace NorraVio
{
    public class Logger
    {
        #region Fields

        public static bool EnableLogging = true;

        private readonly Type _loggerType;

        #endregion

        #region Constructors

        public Logger(Type t)
        {
            _loggerType = t;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Conditional("DEBUG") drops calls to these methods from builds without that symbol, so
        /// release builds log nothing here. EnableLogging switches logging off at run time for
        /// every instance.
        /// </summary>
        [Conditional("DEBUG")]
        public void Info(string message)
        {
            if (EnableLogging)
                Console.Error.WriteLine(string.Format("[Info] {{{0}}}] {1}", _loggerType.Name, message));
        }

        [Conditional("DEBUG")]
        public void Error(string message)
        {
            if (EnableLogging)
                Console.Error.WriteLine(string.Format("[Erro] {{{0}}}] {1}", _loggerType.Name, message));
        }

        [Conditional("DEBUG")]
        public void Debug(string message)
        {
            if (EnableLogging)
                Console.Error.WriteLine(string.Format("[Debg] {{{0}}}] {1}", _loggerType.Name, message));
        }

        #endregion
    }
}
