/*
 * Writes each message as one line to standard error through a single shared instance. The four
 * level methods differ only in the level text they pass to Write. The call site fills in its own
 * file path and line number.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace EltaRen
{
    public class Logger
    {
        public static readonly Logger Instance = new Logger();

        private Logger() { }

        public void D(string tag, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string fileName = "")
        {
            Write("DEBUG", tag, message, lineNumber, fileName);
        }

        public void I(string tag, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string fileName = "")
        {
            Write("INFO", tag, message, lineNumber, fileName);
        }

        public void E(string tag, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string fileName = "")
        {
            Write("ERROR", tag, message, lineNumber, fileName);
        }

        public void F(string tag, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string fileName = "")
        {
            Write("FATAL", tag, message, lineNumber, fileName);
        }

        private static void Write(string level, string tag, string message, int lineNumber, string fileName)
        {
            Console.Error.WriteLine("{0}[{1}],{2}({3}):{4}", tag, level, Path.GetFileName(fileName), lineNumber, message);
        }
    }
}
