/*
 * Runs EltaRenMsgHost.exe under mono as a native-messaging host and plays the extension over its
 * redirected stdin and stdout. Every message in either direction is a 4-byte length followed by
 * that many bytes of UTF-8 JSON. The constructor consumes the first frame, which must be
 * OnBridgeChanged. Answer pairs a reply with its command through the command's requestId.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.NorraVio
{
    /// <summary>
    /// NorraVio started as the browser starts its native-messaging host, with the test playing the
    /// extension on its stdin/stdout (JSON after a 4-byte length).
    /// </summary>
    public sealed class MessageHost : IDisposable
    {
        /// <summary>
        /// Milliseconds allowed for one frame to arrive and for the host to exit on Dispose.
        /// </summary>
        public const int Wait = 20000;
        private readonly Process _host;

        /// <summary>"chrome", or a manifest path ending in manifest_ff.json and an extension id for Firefox.</summary>
        public MessageHost(string arguments)
        {
            _host = Start(arguments);
            Assert.Equal("OnBridgeChanged", (string)ReadFrame()["commandName"]);
        }

        public void Dispose()
        {
            // Closing stdin ends the host's input so it can exit by itself; it is killed only if
            // it is still running after Wait.
            _host.StandardInput.Close();
            if (!_host.WaitForExit(Wait))
                _host.Kill();
        }

        public static Process Start(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EltaRenMsgHost.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        public JObject ReadFrame()
        {
            Stream stdout = _host.StandardOutput.BaseStream;
            // Reading runs on a task so a silent host fails the assertion below instead of
            // blocking the test.
            var read = Task.Run(() => JObject.Parse(Encoding.UTF8.GetString(ReadBytes(stdout, BitConverter.ToInt32(ReadBytes(stdout, 4), 0)))));
            Assert.True(read.Wait(Wait), "nothing came out on stdout");
            return read.Result;
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked, so this loops until count bytes are in; a
            // return of 0 means the stream ended mid-frame.
            for (int read = 0, chunk; read < count; read += chunk)
                if ((chunk = stream.Read(buffer, read, count - read)) <= 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        public void WriteFrame(object message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            Stream stdin = _host.StandardInput.BaseStream;
            // BitConverter writes the length in the machine's byte order, the same order ReadFrame
            // decodes it with.
            stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stdin.Write(bytes, 0, bytes.Length);
            stdin.Flush();
        }

        /// <summary>The extension's answer to a command that came out on stdout.</summary>
        public void Answer(JObject command, JObject answer)
        {
            answer["returnId"] = command["requestId"];
            WriteFrame(answer);
        }
    }
}
