using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UIRobotCore
{
    /// <summary>
    /// A captured word and its rectangle on the screen.
    /// </summary>
    public struct StringWithLocation
    {
        public string str;
        public Rect loc;
    }

    /// <summary>
    /// Client of the text-capture helper GetWordProxy.exe, started from this assembly's
    /// folder with the handles of two anonymous pipes, outgoing first, as IBM_NotesProxy.exe is.
    /// A frame is a 4-byte little-endian header, the length OR 0x5F000000, then that many bytes
    /// of UTF-8 JSON. A helper that has exited is started again; one that does not answer within
    /// the timeout is killed.
    /// </summary>
    public class GetWordObject
    {
        public const string SubProcessName = "GetWordProxy.exe";
        private const int CallTimeout = 20000;

        private static readonly Lazy<GetWordObject> _instance = new Lazy<GetWordObject>(() => new GetWordObject());

        public static GetWordObject Instance
        {
            get { return _instance.Value; }
        }

        private AnonymousPipeServerStream _sender;
        private AnonymousPipeServerStream _receiver;
        private int _subProcessId;
        private int _requestId;

        private GetWordObject()
        {
            Start();
        }

        /// <summary>
        /// The words in a region of hWnd given relative to the window's top-left, one array per
        /// line in reading order.
        /// </summary>
        public List<StringWithLocation[]> GetRectStringLocationRemote(IntPtr hWnd, int x, int y, int w, int h)
        {
            string lines = (string)Invoke("ProcessGetRectStringLocation", hWnd.ToInt64(), x, y, w, h);
            return JArray.Parse(lines).Select(line => line.Select(word => new StringWithLocation
            {
                str = (string)word["word"],
                loc = new Rect((int)word["rect"]["x"], (int)word["rect"]["y"], (int)word["rect"]["w"], (int)word["rect"]["h"])
            }).ToArray()).ToList();
        }

        private JToken Invoke(string method, params object[] args)
        {
            lock (_instance)
            {
                try
                {
                    Process.GetProcessById(_subProcessId);
                }
                catch (ArgumentException)
                {
                    Start();
                }

                JObject request = new JObject { ["uuid"] = _requestId++, ["method"] = method, ["args"] = new JArray(args) };
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
                _sender.Write(BitConverter.GetBytes(body.Length | 0x5F000000), 0, 4);
                _sender.Write(body, 0, body.Length);
                _sender.Flush();

                Task<JObject> reply = Task.Run(() => ReadReply());
                if (!reply.Wait(CallTimeout))
                {
                    Process.GetProcessById(_subProcessId).Kill();
                    throw new TimeoutException(SubProcessName + " did not answer " + method);
                }
                if (reply.Result["error"] != null)
                    throw new Exception((string)reply.Result["error"]);
                return reply.Result["result"];
            }
        }

        private JObject ReadReply()
        {
            int header = BitConverter.ToInt32(ReadExactly(4), 0);
            if ((header & 0x5F000000) != 0x5F000000)
                throw new IOException(SubProcessName + " sent a frame without its marker");
            return JObject.Parse(Encoding.UTF8.GetString(ReadExactly(header & 0x00FFFFFF)));
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int n = _receiver.Read(buffer, offset, count - offset);
                if (n <= 0)
                    throw new IOException(SubProcessName + " closed its pipe");
                offset += n;
            }
            return buffer;
        }

        private void Start()
        {
            _sender?.Dispose();
            _receiver?.Dispose();
            _sender = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            _receiver = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            string folder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            _subProcessId = Process.Start(new ProcessStartInfo(Path.Combine(folder, SubProcessName), _sender.GetClientHandleAsString() + " " + _receiver.GetClientHandleAsString())
            {
                UseShellExecute = false
            }).Id;
            // The helper holds its own copies now; with these closed, a read here ends when it exits.
            _sender.DisposeLocalCopyOfClientHandle();
            _receiver.DisposeLocalCopyOfClientHandle();
        }
    }
}
