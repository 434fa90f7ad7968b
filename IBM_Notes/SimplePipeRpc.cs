/*
 * Runs a JSON request/response protocol over two anonymous pipes between this process and a helper
 * executable that it launches. On the parent side, RemoteInstance creates one shared instance that
 * starts the helper. Invoke builds a {uuid, method, args} request, and CallWithTimeout runs
 * DoInvoke on a worker thread while it polls a deadline and a stop callback, killing the helper
 * when either fires. On the helper side, ServerForever reads each frame, uses reflection to call
 * the named method on localObject and writes back {uuid, method, result or error}. Every frame is
 * a 4-byte header, holding the 0x5F marker bits and a 24-bit length, followed by UTF-8 JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace IBM_Notes
{
    /// <summary>
    /// Carries the stop check that CallWithTimeout polls; a true return from handler() aborts the
    /// pending call and kills the helper.
    /// </summary>
    public class Callback
    {
        public EltaRenStopState handler;

        public Callback(EltaRenStopState handler)
        {
            this.handler = handler;
        }
    }

    /// <summary>
    /// 主进程与子进程服务之间的通信，基于windows匿名管道，并实现json-rpc格式，从而达到跨进程调用。
    /// RPC方式，主 -> 子进程服务，子 -> 主进程
    /// </summary>
    public class SimplePipeRpc
    {
        /// <summary>
        /// The helper is started from the directory that holds this assembly, so the executable
        /// must sit beside it.
        /// </summary>
        public const string SubProcessName = "IBM_NotesProxy.exe";
        public const int nCmdTimeOut = 20000;
        /// <summary>
        /// The working-set threshold in bytes: 83886080 = 80 × 1024 × 1024, so 80 MiB.
        /// </summary>
        static int m_nMemoryClear = 83886080;
        private static SimplePipeRpc _instance = null;
        private static readonly Object _lock = new Object();
        private Callback m_callback;

        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);
        /// <summary>
        /// Acts at most once every 10 seconds: if the working set is above 80 MiB, it forces a full
        /// collection, waits for finalizers and then asks Windows to trim the working set (-1, -1).
        /// _start is reset by reference whenever the 10 seconds have passed, even if nothing was
        /// trimmed, so the caller's timer restarts.
        /// </summary>
        public static void ClearMemory(ref DateTime _start)
        {
            if (DateTime.Now.Subtract(_start).TotalMilliseconds >= 10000)
            {
                Process currentProcess = Process.GetCurrentProcess();

                if (currentProcess.WorkingSet64 > m_nMemoryClear)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        SetProcessWorkingSetSize(currentProcess.Handle, -1, -1);
                    }

                }
                _start = DateTime.Now;
            }
        }
        /// <typeparam name="T">localObject 的类型</typeparam>
        public static void ServerForever<T>(T localObject, string parentSenderID, string parentReceiverID)
        {
            AnonymousPipeClientStream sender = new AnonymousPipeClientStream(PipeDirection.In, parentSenderID);
            AnonymousPipeClientStream receiver = new AnonymousPipeClientStream(PipeDirection.Out, parentReceiverID);
            DateTime _start = DateTime.Now;

            while (true)
            {
                bool exit = false;

                try
                {
                    byte[] buffer = new byte[4];
                    // A short header read means the parent closed its end or exited, which ends
                    // the loop.
                    if (4 != sender.Read(buffer, 0, 4))
                        break;

                    int nLen = BitConverter.ToInt32(buffer, 0);
                    // All marker bits must be set; otherwise the 4 bytes are dropped and the next
                    // 4 are read as a new header. For example, length 300 is sent as 0x5F00012C,
                    // and masking with 0x00FFFFFF gives back 300. Lengths must therefore fit in 24
                    // bits.
                    if ((nLen & 0x5F000000) != 0x5F000000)
                    {
                        continue;
                    }
                    nLen &= 0x00FFFFFF;

                    // A zero-length frame ends the loop at once, without a reply.
                    if (nLen == 0)
                    {
                        exit = true;
                        break;
                    }

                    byte[] rebuffer = new byte[nLen];
                    int offset = 0;
                    // Pipe reads can return fewer bytes than asked, so this loops until the frame
                    // is complete; if the stream ends early, only the bytes received (offset) are
                    // parsed.
                    while (offset < nLen)
                    {
                        int nRet = sender.Read(rebuffer, offset, nLen - offset);
                        if (nRet <= 0)
                            break;

                        offset += nRet;
                    }

                    JObject rsp = new JObject();

                    try
                    {
                        // uuid and method are echoed because the parent's DoInvoke uses method to
                        // look up the return type it converts the result to.
                        JObject Request = JObject.Parse(System.Text.Encoding.UTF8.GetString(rebuffer, 0, offset));
                        rsp["uuid"] = Request["uuid"];
                        rsp["method"] = Request["method"];

                        // block
                        ParameterInfo[] parameterInfos = typeof(T).GetMethod((string)Request["method"]).GetParameters();
                        List<object> parameters = new List<object>();
                        JArray args = (JArray)Request["args"];
                        int nIndex = 0;
                        // Arguments match parameters by position; extra JSON arguments beyond the
                        // parameter count are ignored.
                        for (; nIndex < args.Count && nIndex < parameterInfos.Length; nIndex++)
                        {
                            var type = parameterInfos[nIndex].ParameterType;

                            // IntPtr values travel as 64-bit integers in the JSON and are rebuilt
                            // here.
                            if (type == typeof(System.IntPtr))
                            {
                                parameters.Add(new IntPtr(args[nIndex].Value<Int64>()));
                            }
                            else
                            {
                                parameters.Add(args[nIndex].ToObject(type));
                            }
                        }

                        // Missing trailing arguments are filled with Type.Missing so the array
                        // length matches the parameter count.
                        for (; nIndex < parameterInfos.Length; nIndex++)
                        {
                            parameters.Add(Type.Missing);
                        }

                        // A void method returns null, so its reply carries no result key.
                        var result = typeof(T).InvokeMember((string)Request["method"], BindingFlags.InvokeMethod, null, localObject, parameters.ToArray());

                        if (result != null)
                        {
                            rsp["result"] = JToken.FromObject(result);
                        }
                    }
                    catch (Exception e)
                    {
                        // Reflection wraps exceptions thrown by the target in
                        // TargetInvocationException, so the inner message is the one reported to
                        // the parent.
                        Exception cause = e.InnerException ?? e;
                        Console.WriteLine("Exception = " + cause.Message);
                        rsp["error"] = cause.Message;
                    }

                    byte[] strRsp = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rsp));
                    // The reply uses the same header format as the request, so the parent can
                    // check the marker and length the same way.
                    byte[] strSend = BitConverter.GetBytes(strRsp.Length | 0x5F000000).Concat(strRsp).ToArray();

                    receiver.Write(strSend, 0, strSend.Length);
                    receiver.Flush();
                    Console.WriteLine("send to client over.");
                    if (exit)
                        break;
                }
                catch (Exception)
                {
                    // Any pipe failure ends the service loop, and with it the helper's work.
                    break;
                }

                // Frames rejected by the marker check skip this step, because continue jumps
                // straight back to the next header read.
                ClearMemory(ref _start);
            }
        }
        /// <summary>
        /// 远程实例
        /// </summary>
        public static SimplePipeRpc RemoteInstance
        {
            // The first access builds the instance, and its constructor starts the helper process;
            // the lock keeps concurrent first callers from starting two.
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new SimplePipeRpc();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// _sender carries requests to the helper and _receiver carries replies back; both are
        /// replaced whenever Create restarts the helper.
        /// </summary>
        AnonymousPipeServerStream _sender;
        AnonymousPipeServerStream _receiver;
        /// <summary>
        /// Set to -1 by Kill; Invoke treats -1 or a process that no longer exists as a signal to
        /// call Create again.
        /// </summary>
        int _subProcessId;
        Job _job;
        /// <summary>
        /// Source of each request's uuid; Create resets it to 0 for every new helper.
        /// </summary>
        int _requestId;

        SimplePipeRpc()
        {
            _job = new Job();
            Create();
        }

        /// <summary>
        /// The two client handles are passed on the command line as sender then receiver, which is
        /// the order ServerForever takes them. The local copies of the client handles are disposed
        /// after the start, so afterwards only the helper holds those pipe ends.
        /// </summary>
        void Create()
        {
            Console.WriteLine("call Create");
            // The pipes of a helper that was killed are closed before new ones replace them.
            _sender?.Dispose();
            _receiver?.Dispose();
            _sender = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            _receiver = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            string strSenderHandle = _sender.GetClientHandleAsString();
            string strReceiverHandle = _receiver.GetClientHandleAsString();
            //获取应用程序全路径

            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            // CodeBase is a file URI whose path is escaped, so it is unescaped to turn sequences
            // such as %20 back into characters before the directory is taken.
            string path = Uri.UnescapeDataString(uri.Path);
            Console.WriteLine("-------selfPath = " + path + "\n");
            Process subProcess = Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(path), SubProcessName), strSenderHandle + " " + strReceiverHandle)
            {
                UseShellExecute = false
            });
            Thread.Sleep(300);

            _sender.DisposeLocalCopyOfClientHandle();
            _receiver.DisposeLocalCopyOfClientHandle();

            // Each new helper is added to the same _job via AddProcess.
            _job.AddProcess(subProcess.Handle);
            _subProcessId = subProcess.Id;
            _requestId = 0;

            Console.WriteLine(string.Format("pid={0}", _subProcessId));
        }

        /// <summary>
        /// Errors from a process that has already gone are ignored. The finally block always sets
        /// the id to -1, so the next Invoke starts a new helper.
        /// </summary>
        void Kill()
        {
            Console.WriteLine("call Kill");

            try
            {
                Process.GetProcessById(_subProcessId).Kill();
            }
            catch (Exception)
            {
            }
            finally
            {
                _subProcessId = -1;
            }
        }

        /// <summary>
        /// Sends one framed request, then blocks for exactly one reply. It returns null on a short
        /// header or a bad marker, and throws with the helper's message when the reply has an error
        /// key. Otherwise it converts result to the return type of the method of T with that name:
        /// a method returning int with result 5 gives a boxed 5. It returns null for void methods
        /// or when result is absent.
        /// </summary>
        object DoInvoke<T>(JObject Request)
        {
            Console.WriteLine("call DoInvoke<T>");
            try
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Request));
                byte[] strSend = BitConverter.GetBytes(buffer.Length | 0x5F000000).Concat(buffer).ToArray();
                _sender.Write(strSend, 0, strSend.Length);
                _sender.Flush();

                byte[] lenbuf = new byte[4];
                if (4 != _receiver.Read(lenbuf, 0, 4))
                    return null;

                int nLen = BitConverter.ToInt32(lenbuf, 0);
                if ((nLen & 0x5F000000) != 0x5F000000)
                {
                    return null;
                }
                nLen &= 0x00FFFFFF;

                byte[] rebuffer = new byte[nLen];
                int offset = 0;
                while (offset < nLen)
                {
                    int nRet = _receiver.Read(rebuffer, offset, nLen - offset);
                    if (nRet <= 0)
                        break;

                    offset += nRet;
                }

                JObject rsp = JObject.Parse(System.Text.Encoding.UTF8.GetString(rebuffer, 0, offset));

                if (!rsp.ContainsKey("error"))
                {
                    string method = (string)rsp["method"];

                    if (typeof(T).GetMethod(method).ReturnType != typeof(void))
                    {
                        if (rsp["result"] != null)
                        {
                            return rsp["result"].ToObject(typeof(T).GetMethod(method).ReturnType);
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    throw new Exception((string)rsp["error"]);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw e;
            }

            return null;
        }
        /// <summary>
        /// 调用新进程，限定时间，否则退出
        /// </summary>
        TResult CallWithTimeout<T, TResult>(int timeOut, Func<T, TResult> func, T arg)
        {
            Thread threadToKill = null;
            DateTime start = System.DateTime.Now;
            Func<TResult> wrappedFunc = () =>
            {
                threadToKill = Thread.CurrentThread;
                return func(arg);
            };

            IAsyncResult result = wrappedFunc.BeginInvoke(null, null);

            while (timeOut == -1 || System.DateTime.Now.Subtract(start).TotalMilliseconds < timeOut)
            {
                if (result.AsyncWaitHandle.WaitOne(800))
                {
                    return wrappedFunc.EndInvoke(result);
                }
                Thread.Sleep(50);
                if ((m_callback != null) && (m_callback.handler()))
                {
                    threadToKill.Abort();
                    Kill();
                    return (TResult)new object();
                }

            }
            threadToKill.Abort();
            Kill();
            throw new TimeoutException();
        }
        /// <summary>
        /// 调用
        /// </summary>
        /// <typeparam name="T">远程主机</typeparam>
        /// <param name="method">方法</param>
        /// <param name="callback">回调</param>
        /// <param name="nTimeOut">超时</param>
        /// <param name="args">参数</param>
        /// <returns></returns>
        public object Invoke<T>(string method, Callback callback, int nTimeOut, params object[] args)
        {
            Console.WriteLine("call Invoke<T>");
            m_callback = callback;
            try
            {
                //是否已退出
                if (_subProcessId == -1)
                {
                    throw new ArgumentException();
                }
                //是否存在
                Process.GetProcessById(_subProcessId);
            }
            catch (ArgumentException)
            {
                Create();
            }
            JObject Request = new JObject();
            // Post-increment, so the first request after each Create carries uuid 0.
            Request["uuid"] = _requestId++;
            Request["method"] = method;

            JArray param = new JArray();
            foreach (var value in args)
            {
                param.Add(value);
            }
            Request["args"] = param;

            // DoInvoke runs on the worker thread; nTimeOut is in milliseconds, with -1 meaning
            // wait without limit.
            return CallWithTimeout<JObject, object>(nTimeOut, DoInvoke<T>, Request);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false so that _job and the pipes are disposed only by an explicit Dispose call.
        /// </summary>
        ~SimplePipeRpc()
        {
            Dispose(false);
        }

        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Only an explicit Dispose (disposing true) releases _job and both pipes; either path
        /// marks the instance as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _job.Dispose();
                _sender?.Dispose();
                _receiver?.Dispose();
            }

            _disposed = true;
        }
    }
}
