/*
 * Serves synchronous calls from a parent process over two anonymous pipes. Requests arrive as
 * length-prefixed UTF-8 JSON on one pipe; the named public method is invoked on the given object
 * by reflection, and a framed JSON reply goes out on the other pipe. Requests are handled one at a
 * time, and each reply is flushed before the next read. ShutDown clears a shared static flag that
 * the loop checks between requests.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CSharp
{
    // 简易的同步Rpc实现; 
    public class SimplePipeRpc
    {
        public const String SubProcessName = "GetWordProxy.exe";

        /// <summary>
        /// Read only at the top of each loop pass, so after ShutDown the current request is
        /// finished first; a Read already waiting for data is not interrupted.
        /// </summary>
        static bool _serverRun = true;

        public static void ServerForever<T>(T instObject, string parentSenderID, string parentReceiverID)
        {
            // Methods are looked up on the static type T, not on instObject's runtime type, so
            // only members that T exposes can be called.
            Type instType = typeof(T);

            // 通信管道
            var senderPipeClient = new AnonymousPipeClientStream(PipeDirection.In, parentSenderID);
            var receiverPipeClient = new AnonymousPipeClientStream(PipeDirection.Out, parentReceiverID);
            while (_serverRun)
            {
                try
                {
                    // 读取包长度
                    var validLengData = new byte[4];
                    if (4 != senderPipeClient.Read(validLengData, 0, 4))
                    {
                        // 通道断开, 退出
                        break;
                    }

                    // 验证前4字节最高字节是否为0x5F
                    var packLengWithValidFlag = BitConverter.ToInt32(validLengData, 0);
                    // Frames carry 0x5F in the top byte, as IBM_Notes' SimplePipeRpc; a mismatching
                    // header skips only those 4 bytes and reads the next 4.
                    if ((packLengWithValidFlag & 0x5F000000) != 0x5F000000)
                    {
                        // 非法heardar包, 继续查找
                        continue;
                    }

                    // 有效数据长度
                    var packLeng = packLengWithValidFlag & 0xFFFFFF;
                    // The low 24 bits allow at most 16,777,215 body bytes, and a zero length is
                    // taken as the parent's stop signal.
                    if (packLeng == 0)
                    {
                        // 通道断开, 退出
                        break;
                    }

                    var data = new byte[packLeng];
                    var dataLength = 0;
                    while (dataLength < packLeng)
                    {
                        // A pipe read may return fewer bytes than asked for, so this loops until
                        // the body is complete; if the stream ends early, only the bytes read so
                        // far are parsed.
                        var n = senderPipeClient.Read(data, dataLength, packLeng - dataLength);
                        if (n <= 0)
                        {
                            break;
                        }
                        dataLength += n;
                    }
                    var jData = new JObject();
                    try
                    {
                        var recPack = JObject.Parse(System.Text.Encoding.UTF8.GetString(data, 0, dataLength));
                        // Echoing the request's uuid lets the caller match this reply to its
                        // request.
                        jData["uuid"] = recPack["uuid"];

                        // 调用指定方法
                        var instMethod = instType.GetMethod((string)recPack["method"]);
                        // When no public method has that name, GetMethod returns null and this
                        // line throws; an overloaded name also throws. Either way the catch below
                        // sends an error reply.
                        var parameters = instMethod.GetParameters();

                        // 组合缺省参数
                        var args = new List<object>();
                        var vars = (JArray)recPack["args"];
                        int idx;
                        // Arguments beyond the parameter count are ignored; for example, three
                        // args for a two-parameter method pass only the first two.
                        for (idx = 0; idx < vars.Count && idx < parameters.Length; idx++)
                        {
                            var instPmType = parameters[idx].ParameterType;

                            // 手工调用时, IntPtr 作为 long传递的, 这里需要转换
                            if (instPmType == typeof(System.IntPtr))
                            {
                                args.Add(new System.IntPtr(vars[idx].Value<long>()));
                                continue;
                            }

                            args.Add(vars[idx].ToObject(instPmType));
                        }
                        // Each parameter the request leaves out gets Type.Missing so that an
                        // optional parameter can take its default; one arg for three parameters
                        // gives arg, Missing, Missing.
                        for (; idx < parameters.Length; idx++) 
                        {
                            args.Add(Type.Missing);
                        }

                        object result = instType.InvokeMember((string)recPack["method"],
                            BindingFlags.InvokeMethod, null, instObject, args.ToArray());
                        if (result != null)
                            jData["result"] = JToken.FromObject(result);
                    }
                    catch(Exception oE)
                    {
                        Console.WriteLine(oE);
                        // An exception thrown inside the invoked method arrives wrapped by
                        // reflection, so this is the wrapper's message.
                        jData["error"] = oE.Message;
                    }

                    // 返回结果
                    var sendPack = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jData));
                    // Reply header example: a 10-byte body gives 0x5F00000A, written little-endian
                    // before the body.
                    var sendLeng = BitConverter.GetBytes(sendPack.Length | 0x5F000000).Concat(sendPack).ToArray();
                    receiverPipeClient.Write(sendLeng, 0, sendLeng.Length);
                    receiverPipeClient.Flush();
                }
                catch(Exception)
                {
                    // A pipe failure ends the server, after which both pipes are disposed.
                    break;
                }
            }
            senderPipeClient.Dispose();
            receiverPipeClient.Dispose();
        }

        // 退出
        public static void ShutDown()
        {
            _serverRun = false;
        }
    };


}
