/*
 * Implements native messaging framing on the process's standard streams: each message is a 4-byte
 * length in the machine's byte order, followed by that many bytes of UTF-8 JSON. Requests to the
 * extension get an increasing requestId. Responses to the extension's own commands carry a
 * returnId. One static lock serializes id assignment and every stdout write, so frames from
 * different threads never interleave.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorraVio
{
    public class PluginMessager
    {
        /// <summary>
        /// The counter is static, so ids stay unique across instances within the process; it is
        /// only changed under Locker.
        /// </summary>
        private static volatile int _requestCounter = 0;
        private static readonly object Locker = new object();
        private readonly Logger _logger = new Logger(typeof(PluginMessager));

        public PluginMessager()
        {
            
        }
        
      /// <summary>
      /// Stamps the JSON with the next id (for example 5 after 4) and returns that id through
      /// reqId. This lets the caller register its callback before the bytes are sent.
      /// </summary>
      public byte[] BuildRequest(string message, ref int reqId)
      {
        lock (Locker)
        {
          _requestCounter++;
          var jObject = JObject.Parse(message);
          jObject["requestId"] = _requestCounter;
          
          var newMessage = JsonConvert.SerializeObject(jObject);
          var messageBytes = Encoding.UTF8.GetBytes(newMessage);
          reqId = _requestCounter;
          return messageBytes;
        }
      }
      
      public void SendRequest(byte[] message)
      {
        lock (Locker)
        {
          using (Stream consoleOut = Console.OpenStandardOutput())
          {
            // The length prefix and the body go out in a single write.
            var buf = BitConverter.GetBytes(message.Length).Concat(message).ToArray();
            consoleOut.Write(buf, 0, buf.Length);
          }
        }
      }
      
      public void SendResponse(string message, int returnId)
        {
            var jObject = JObject.Parse(message);
            jObject["returnId"] = returnId;
            
            lock (Locker)
            {
              var newMessage = JsonConvert.SerializeObject(jObject);
              var messageBytes = Encoding.UTF8.GetBytes(newMessage);
              var length = messageBytes.Length;
              var lengthBytes = BitConverter.GetBytes(length);
              using (Stream consoleOut = Console.OpenStandardOutput())
              {
                consoleOut.Write(lengthBytes, 0, 4);
                consoleOut.Write(messageBytes, 0, length);
              }
            }
        }

        /// <summary>
        /// Returns "" when the length prefix is short, when the length is not positive, or when the
        /// stream ends before the body is complete. Program's read loop treats "" as the end of
        /// input.
        /// </summary>
        public string ReadMessage()
        {
            using (Stream stdin = Console.OpenStandardInput())
            {
              byte[] lengthBytes = new byte[4];
              var lengthRead = stdin.Read(lengthBytes, 0, 4);
              if (lengthRead != 4)
              {
                Program.WriteLog($"read length neq 4,lengthRead={lengthRead}");
                return "";
              }

              var length = BitConverter.ToInt32(lengthBytes, 0);
              if (length <= 0)
              {
                Program.WriteLog($"read length lt 0,{length}");
                return "";
              }
              byte[] buffer = new byte[length];
              var messageRead = 0;
              while (messageRead < length)
              {
                var chunkRead = stdin.Read(buffer, messageRead, length - messageRead);
                if (chunkRead <= 0)
                  break;
                messageRead += chunkRead;
              }
              if (messageRead != length)
              {
                Program.WriteLog($"messageRead data neq length,{messageRead}");
                return "";
              }
              return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
