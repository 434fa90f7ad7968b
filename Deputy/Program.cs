/*
 * Starts the Deputy process by reading an optional port from the command line, recording it in
 * deputy-config.json, hosting five WebSocket services on that port and then calling the
 * DeputyServer scheduler. The config file is written before the server starts, so it holds the
 * port even if binding fails.
 */
using System;
using System.IO;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;
using ServerPlugins;
using System.Net;

namespace Deputy
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Default port; "--port 9000" makes the loop step onto 9000 and parse it, and a later
            // --port wins.
            int port = 42222;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    i++;
                    port = int.Parse(args[i]);
                }
            }

            // Passing false omits the byte-order mark, so the file begins directly with the JSON
            // brace.
            var encoding = new UTF8Encoding(false);
            using (var sw = new StreamWriter(@"deputy-config.json", false, encoding))
            {
                sw.WriteLine($@"{{""port"":{port}}}");
            }

            var ds = new DeputyServer();
            // Listens on all interfaces only when bind_ip_debug.txt exists in the working
            // directory; otherwise only local clients can connect.
            var wssv = new WebSocketServer(File.Exists("bind_ip_debug.txt") ? IPAddress.Any : IPAddress.Loopback, port);
            wssv.AddWebSocketService<WSRecorder>(ServerPlugins.PluginConst.WSNAME_RECORDER);

            wssv.AddWebSocketService < WSExplorer > (ServerPlugins.PluginConst.WSNAME_EXPLORER);
            wssv.AddWebSocketService<WSEngine>(ServerPlugins.PluginConst.WSNAME_ENGINE);
            wssv.AddWebSocketService<WSUtils>(ServerPlugins.PluginConst.WSNAME_UTILS);
            wssv.AddWebSocketService<WSEncryptor>(ServerPlugins.PluginConst.WSNAME_ENCRYPTOR);
            // Turns off websocket-sharp's periodic removal of inactive sessions.
            wssv.KeepClean = false;

            wssv.Start();
            Console.WriteLine($@"Deputy, server start @{port} ok.");

            ds.StartScheduler();

        }
    }
}
