/*
 * Static helpers behind UBUtilsDispatcher: report the current process id, list serial-attached
 * boxes found by USB vendor and product id and read an identifier string from each, and encrypt a
 * string. Every result is a JObject whose Status is 0 on success. Encrypt picks its key by
 * argument count: one argument uses a key built from a fixed string, two use an MD5 of the
 * selector with its properties sorted, so the same selector written with a different property
 * order gives the same key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EltaRen;
using LinCom;

namespace ServerPlugins
{
    public static class Utils
    {
        /// <summary>
        /// These are the ids the WMI query below matches, formatted as four hex digits, for example
        /// 0x1205 gives "1205".
        /// </summary>
        const Int32 BOX_VID = 0x1205;
        const Int32 BOX_PID = 0x1015;

        const string _domain = "awesome";

        static List<string> GetSerialPorts(int VendorID, int ProductID)
        {
            List<string> ports = new List<string>();

            // For these ids the pattern becomes '%VID[_]1205&PID[_]1015%'. In WQL LIKE the bracket
            // form [_] matches a literal underscore, where a bare _ would match any one character.
            string deviceId = "'%VID[_]" + VendorID.ToString("X4") + "&PID[_]" + ProductID.ToString("X4") + "%'";

            using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort WHERE PNPDeviceID LIKE " + deviceId))
            {
                ManagementObjectCollection Collection = Searcher.Get();
                if (Collection != null)
                {
                    foreach (ManagementObject obj in Collection)
                    {
                        // The greedy .* makes the match take the last COMn in the name, for
                        // example "USB Serial Device (COM3)" gives "COM3".
                        string PortName = Regex.Match((obj["Name"] as string), @".*(COM\d+)").Groups[1].Value;
                        ports.Add(PortName);
                    }
                }
                Searcher.Dispose();
            }
            return ports;
        }

        /// <summary>
        /// Rebuilds a token tree recursively. Object properties are ordered by name, arrays keep
        /// their element order, and primitives are reused unchanged. For example
        /// {"b":1,"a":[{"d":2,"c":3}]} becomes {"a":[{"c":3,"d":2}],"b":1}.
        /// </summary>
        static void SortedJson(JToken jsonIn, ref JToken jsonOut)
        {
            if (jsonIn.Type == JTokenType.Object)
            {
                jsonOut = new JObject();
                foreach (JProperty obj in ((JObject)jsonIn).Properties().OrderBy(p => p.Name).ToList())
                {
                    JToken sortValue = null;
                    SortedJson(obj.Value, ref sortValue);
                    ((JObject)jsonOut).Add(obj.Name, sortValue);
                }
            }
            else if (jsonIn.Type == JTokenType.Array)
            {
                jsonOut = new JArray();
                foreach (JToken t in (JArray)jsonIn)
                {
                    JToken sortValue = null;
                    SortedJson(t, ref sortValue);
                    ((JArray)jsonOut).Add(sortValue);
                }
            }
            else
            {
                jsonOut = jsonIn;
            }
        }

        public static JObject ProcessId()
        {
            return new JObject()
            {
                ["Status"] = 0,
                ["PID"] = Process.GetCurrentProcess().Id
            };
        }

        public static JObject KeyBoxList()
        {
            List<string> devicesName = GetSerialPorts(BOX_VID, BOX_PID);
            JArray devices = new JArray();
            foreach (string name in devicesName)
            {
                using (SerialPort _sPort = new SerialPort())
                {
                    _sPort.NewLine = "\r\n";
                    _sPort.RtsEnable = true;
                    _sPort.PortName = name;
                    _sPort.BaudRate = 9600;
                    _sPort.ReadTimeout = 1000;
                    try
                    {
                        // A port that fails to open is written to the console and skipped, so it
                        // is left out of Devices.
                        _sPort.Open();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        continue;
                    }
                    Thread.Sleep(100);
                    // A single 0x01 byte is sent as the request, and the reply is then read one
                    // byte at a time.
                    _sPort.Write(new byte[1] { 0x01 }, 0, 1);
                    StringBuilder sb = new StringBuilder();
                    // At most 36 characters are read. Reading stops at a 0x00 byte or when one
                    // read waits past the 1000 ms timeout, and whatever has been collected is
                    // still added to Devices.
                    for (int i = 0; i < 36; i++)
                    {
                        int b;
                        try { b = _sPort.ReadByte(); }
                        catch (TimeoutException) { break; }
                        if (b == 0x00) { break; }
                        // Each byte is cast straight to a char, so bytes above 0x7F become the
                        // matching Latin-1 code points rather than being decoded as UTF-8.
                        sb.Append((char)b);
                    }
                    devices.Add(sb.ToString());
                    _sPort.Close();
                }
            }
            return new JObject()
            {
                ["Devices"] = devices,
                ["Status"] = 0
            };
        }

        /// <summary>
        /// param[0] is the plaintext. When it is null or empty, the result keeps Status 1 and has
        /// no Value.
        /// </summary>
        public static JObject Encrypt(JArray param)
        {
            JObject ret = new JObject
            {
                ["Status"] = 1
            };
            if (!string.IsNullOrEmpty((string)param[0]))
            {
                // A 24-byte key selects 192-bit Rijndael.
                byte[] ret_key = new byte[24];
                if (param.Count == 1)
                {
                    // With one argument, the UTF-8 bytes of the constant followed by "_robot" fill
                    // the start of the key buffer, and the remaining bytes stay zero.
                    StringBuilder key = new StringBuilder(Utils._domain);
                    key.Append("_robot");
                    Encoding.UTF8.GetBytes(key.ToString()).CopyTo(ret_key, 0);
                }
                else if (param.Count == 2)
                {
                    try
                    {
                        JObject selector = (JObject)param[1];
                        // Title and url are taken out of the html section so they have no effect
                        // on the key. Remove works on the JObject inside param, so the caller's
                        // array is changed too.
                        if (selector.ContainsKey("html") && selector["html"].Type == JTokenType.Object)
                        {
                            JObject html = (JObject)selector["html"];
                            html.Remove("title");
                            html.Remove("url");
                            selector["html"] = html;
                        }
                        JToken sortedSelector = null;
                        SortedJson(selector, ref sortedSelector);
                        string jsonstr = JsonConvert.SerializeObject((JObject)sortedSelector);
                        byte[] data = Encoding.UTF8.GetBytes(jsonstr);
                        using (MD5 md5 = MD5.Create())
                        {
                            byte[] hash = md5.ComputeHash(data);
                            // MD5 always gives 16 bytes, so the first branch runs: key bytes 0 to
                            // 15 hold the hash and bytes 16 to 23 stay zero.
                            if (hash.Length <= ret_key.Length)
                                Array.Copy(hash, 0, ret_key, 0, hash.Length);
                            else
                                Array.Copy(hash, 0, ret_key, 0, ret_key.Length);
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing;
                    }
                }

                byte[] textBytes = Encoding.UTF8.GetBytes((string)param[0]);
                // Uses ECB with PKCS7 padding and the default 128-bit block. For example, 5 bytes
                // of plaintext pad to one 16-byte block, which becomes 24 Base64 characters.
                using (RijndaelManaged myrijndael = new RijndaelManaged() { Key = ret_key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                {
                    byte[] buf = myrijndael.CreateEncryptor().TransformFinalBlock(textBytes, 0, textBytes.Length);
                    ret["Value"] = Convert.ToBase64String(buf, 0, buf.Length);
                    ret["Status"] = 0;
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Thin session-facing wrapper. Each method hands its work to Utils and returns the JObject
    /// unchanged.
    /// </summary>
    internal class UBUtilsDispatcher : UBDispatcher
    {
        public UBUtilsDispatcher(ISession session, SynchronizationContext synchronizationContext) : base(session, synchronizationContext)
        {
            Console.WriteLine("#construct UBUtilsDispatcher");
        }

        public JToken ProcessId()
        {
            return Utils.ProcessId();
        }

        public JToken KeyBoxList()
        {
            return Utils.KeyBoxList();
        }

        /// <summary>
        /// The whole Param array is passed through, so its length decides which key Encrypt uses.
        /// </summary>
        [Paramerters(new[] { "Param" })]
        public JToken Encrypt(JArray param)
        {
            return Utils.Encrypt(param);
        }
    }
}
