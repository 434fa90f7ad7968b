using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Sends each line to the log listener on this machine's UDP port 8889, as the text-capture
    /// helper (GetWordProxy) logs.
    /// </summary>
    static class UdpLog
    {
        public static void log(string message)
        {
            using (var client = new UdpClient())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message + "\n");
                client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 8889));
            }
        }
    }
}
