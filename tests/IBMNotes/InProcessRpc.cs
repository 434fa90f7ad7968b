using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace Tests.IBMNotes
{
    /// <summary>
    /// A SimplePipeRpc client (IBM_Notes', or UIRobotCore's GetWordObject) joined to a server thread of this
    /// process over an anonymous pipe pair, as a helper process can't be started with them on
    /// Mono. A timeout kills the stand-by process in place of the helper.
    /// </summary>
    sealed class InProcessRpc<TClient> : IDisposable
    {
        readonly AnonymousPipeServerStream _sender = new AnonymousPipeServerStream(PipeDirection.Out);
        readonly AnonymousPipeServerStream _receiver = new AnonymousPipeServerStream(PipeDirection.In);
        readonly Process _standBy = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
        public readonly TClient Client = (TClient)FormatterServices.GetUninitializedObject(typeof(TClient));

        public InProcessRpc(Action<string, string> serverForever)
        {
            string senderId = _sender.GetClientHandleAsString();
            string receiverId = _receiver.GetClientHandleAsString();
            // The server thread's streams own these handles; this side must not close them too.
            _sender.ClientSafePipeHandle.SetHandleAsInvalid();
            _receiver.ClientSafePipeHandle.SetHandleAsInvalid();
            new Thread(() => serverForever(senderId, receiverId)) { IsBackground = true }.Start();
            Set("_sender", _sender);
            Set("_receiver", _receiver);
            Set("_subProcessId", _standBy.Id);
        }

        void Set(string field, object value)
        {
            typeof(TClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Client, value);
        }

        /// <summary>
        /// The server reads the end of the pipe and returns.
        /// </summary>
        public void Dispose()
        {
            _sender.Dispose();
            _receiver.Dispose();
            _standBy.Kill();
        }
    }
}
