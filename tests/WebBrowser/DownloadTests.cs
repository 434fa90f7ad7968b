using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WebBrowserPlugin;
using Xunit;

namespace Tests.WebBrowser
{
    public class DownloadTests
    {
        [Fact]
        public void DownloadSavesTheAnswerAndReportsAFailure()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped so
            // HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string site = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(site);
                server.Start();
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext context = server.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes("report body");
                        // Only /report.txt answers 200; every other path gets 404, though with the
                        // same body.
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/report.txt" ? 200 : 404;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                try
                {
                    ChromeControl.Download(site + "report.txt", file, true, 20000, "");
                    Assert.Equal("report body", File.ReadAllText(file));

                    // Assert.Throws needs the exact type Exception, not a subclass.
                    Exception missing = Assert.Throws<Exception>(() => ChromeControl.Download(site + "gone.txt", file, true, 20000, ""));
                    Assert.Contains("404", missing.Message);
                }
                finally
                {
                    // Runs even when an assertion fails, so no temp file is left behind.
                    File.Delete(file);
                }
            }
        }
    }
}
