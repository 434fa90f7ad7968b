/*
 * Formats debug and error messages as tag[LEVEL],file(line):message through one shared instance.
 * Each line is printed to standard output and also sent as a UDP datagram to port 8889 on the
 * loopback address.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.CompilerServices;

namespace CSharp
{
    class Logger
    {
        static readonly object _lock = new object();
        public static readonly Logger Instance = new Logger();

        Logger() { }

        /// <summary>
        /// Uses a new UdpClient per message, encoded with the system default code page, not UTF-8.
        /// </summary>
        void writeLog(string s)
        {

            Console.WriteLine(s);

            using (UdpClient udpClient = new UdpClient())
            {
                byte[] sendBytes = Encoding.Default.GetBytes(s + "\n");
                var endPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 8889);
                // UDP delivery is unacknowledged, so a datagram that is lost or that no one
                // receives goes unreported here.
                udpClient.Send(sendBytes, sendBytes.Length, endPoint);
            }
        }
        public void D(string tag, string message, [CallerLineNumber]int lineNumber = 0,
            [CallerFilePath]string fileName = "")
        {
            StringBuilder b = new StringBuilder();
            b.Append(tag);
            b.Append("[DEBUG],");
            // Path.GetFileName drops the caller's folders and keeps only the file name.
            b.Append(Path.GetFileName(fileName));
            b.Append("(");
            b.Append(lineNumber);
            b.Append(")");

            b.Append(":");
            b.Append(message);
            writeLog(b.ToString());
        }
        /// <summary>
        /// Same format as D, tagged [ERROR].
        /// </summary>
        public void E(string tag, string message, [CallerLineNumber]int lineNumber = 0,
            [CallerFilePath]string fileName = "")
        {
            StringBuilder b = new StringBuilder();
            b.Append(tag);
            b.Append("[ERROR],");
            b.Append(Path.GetFileName(fileName));
            b.Append("(");
            b.Append(lineNumber);
            b.Append(")");

            b.Append(":");
            b.Append(message);
            writeLog(b.ToString());
        }

    }
}
