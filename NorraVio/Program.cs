using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorraVio.Ports;

namespace NorraVio
{
  class Program
  {
    /// <summary>
    /// Serializes WriteLog across the WebSocket, reader and main threads, since any of them can log
    /// at the same time.
    /// </summary>
    private readonly static ReaderWriterLockSlim LogWriteLock = new ReaderWriterLockSlim();
    
    static Logger _logger = new Logger(typeof(Program));

    static object LogLock = new object();

    /// <summary>
    /// Names the log file. It stays "chrome" until Main sets it, so anything logged earlier, even
    /// for Firefox, lands in msghost_chrome.log.
    /// </summary>
    private static string _browser = "chrome";

    [STAThread]
    static void Main(string[] args)
    {
      // server details
      var serviceUrl = "127.0.0.1";
      var port = 9876;
      var browser = "chrome";

      if (args.Length > 1)
      {
        string param0 = args[0];
        string param1 = args[1];

        if (param0.StartsWith("chrome-extension://"))
        {
          browser = "chrome";
        }
        else if(param0.EndsWith("manifest_ff.json"))
        {
          browser = "firefox";
        }
      }
      bool firstTime;
      // A second instance for the same browser finds the lock taken and exits, leaving the running
      // host its port. The lock is held until Main leaves this block.
      using (TakeHostLock("ELTAREN_MSGHOT_V3_" + browser, out firstTime))
      {
        if (!firstTime)
        {
          Environment.Exit(0);
        }
        ConcurrentDictionary<int, IWebSocketConnection> clientConnetions = new ConcurrentDictionary<int, IWebSocketConnection>();
        
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

        try
        {
          switch (browser)
          {
            case "firefox":
              // Reading the shared slot yields the last published port, or the browser's default
              // (9634 for Firefox, 9633 for Chrome).
              port = NamedSharePort<FirefoxHost>.Port;
              break;
            case "chrome":
              port = NamedSharePort<ChromeHost>.Port;
              break;
            default:
              throw new NotSupportedException($"Browser {browser} not supported!");
          }
        }
        catch (Exception e)
        {
          WriteLog(e.ToString());
          return;
        }
          var pluginMessager = new PluginMessager();

        var messageHandler = new MessageHandler(pluginMessager);
        

        Fleck.FleckLog.LogAction = (level, message, ex) => { };

        int newPort;
        // If something already listens on the stored port, a random free port is used instead.
        // Either way, the result is written back so readers of the shared map find this server.
        if (!IsPortAvailable(port, out newPort))
        {
          port = newPort;
        }
        switch (browser)
        {
          case "firefox":
            NamedSharePort<FirefoxHost>.Port = port;
            break;
          case "chrome":
            NamedSharePort<ChromeHost>.Port = port;
            break;
          default:
            throw new NotSupportedException($"Browser {browser} not supported!");
        }
        _browser = browser;
        WriteLog($"Start server for {browser}");
          WebSocketServer svr = new WebSocketServer($"ws://{serviceUrl}:{port}");
          var callbackManager = new CallbackManager();

          svr.Start(socket =>
          {
            var connectionInfo = socket.ConnectionInfo;
            // The plugins' clients send no Origin and the extension its own; a web page is refused.
            var origin = connectionInfo.Origin;
            // A connection from a web page with an http or https Origin is closed as soon as it
            // opens. An empty Origin, or an extension Origin, is served.
            if (!string.IsNullOrEmpty(origin) && !origin.StartsWith("chrome-extension://") && !origin.StartsWith("moz-extension://"))
            {
              socket.OnOpen = () => socket.Close();
              return;
            }
            socket.OnOpen = () =>
            {
              // Clients are keyed by their remote port, so OnClose and OnError can find and remove
              // them.
              clientConnetions.TryAdd(connectionInfo.ClientPort, socket);
              WriteLog($"[WsServer] Application connected @ {connectionInfo.ClientIpAddress}:{connectionInfo.ClientPort}");
            };
            socket.OnClose = () =>
            {
              IWebSocketConnection ws;
              if (clientConnetions.TryRemove(connectionInfo.ClientPort, out ws) && ws != null)
              {
                ws.Close();
              }
              WriteLog($"[WsServer] Application closed @ {connectionInfo.ClientIpAddress}:{connectionInfo.ClientPort}");
            };
            socket.OnError = e =>
            {
              IWebSocketConnection ws;
              if (clientConnetions.TryRemove(connectionInfo.ClientPort, out ws) && ws != null)
              {
                ws.Close();
              }
              WriteLog($"[WsServer] Application Error @ {connectionInfo.ClientIpAddress}:{connectionInfo.ClientPort}");
              WriteLog(e?.ToString());
            };
            socket.OnMessage = message =>
            {
              if (string.IsNullOrWhiteSpace(message))
                return;
              JObject commandContext = JObject.Parse(message);
              var uuid = commandContext.Value<string>("uuid");
              var commandName = commandContext.Value<string>("commandName");
              // Answered here from MessageHandler's window map, without a round trip to the
              // extension; the handle is -1 for an unknown window.
              if ("GetChromeWindowHandle".Equals(commandName))
              {
                try
                {
                  var handle = MessageHandler.GetWindowHandleByWindowId(commandContext.Value<int>("windowId"));
                  var body = new JObject
                  {
                    ["uuid"] = uuid,
                    ["commandName"] = commandName,
                    ["handle"] = handle
                  };

                  socket.Send(body.ToString(Formatting.None));
                }
                catch (Exception e)
                {
                  WriteLog(e.ToString());
                }
                return;
              }

              // The client's window handle is replaced by the mapped window id (-1 if unknown)
              // before forwarding. If that step throws, the original message is forwarded instead.
              if ("GetActiveTabId".Equals(commandName))
              {
                try
                {
                  var newWindowId = MessageHandler.GetWindowIdByHandle(commandContext.Value<int>("handle"));
                  commandContext["windowId"] = newWindowId;
                  commandContext.Remove("handle");
                  message = commandContext.ToString(Formatting.None);
                }
                catch(Exception e)
                {
                  WriteLog(e.ToString());
                }
              }

              var reqId = 0;
              // The context must be registered before the request is written. Otherwise a fast
              // reply on the reader task could find no context and be dropped.
              var requestBytes = pluginMessager.BuildRequest(message, ref reqId);
              callbackManager.RegisterCallbackContext(reqId, uuid, commandName, socket);
              pluginMessager.SendRequest(requestBytes);
            };
          });

        var readLoopEnded = new ManualResetEvent(false);
      
        var bridgeChangedReqId = 0;
        // Announces the new bridge to the extension. Its request id is not registered, so
        // CallbackManager drops any reply to it.
        var bridgeChangedBytes = pluginMessager.BuildRequest(new JObject
          {
            ["commandName"] = "OnBridgeChanged"
          }.ToString(Formatting.None),
          ref bridgeChangedReqId);
        pluginMessager.SendRequest(bridgeChangedBytes);
      
        var read = new Task(() =>
        {  
          while (true)
          {
              var message = pluginMessager.ReadMessage();
              // An empty string means stdin ended or a frame was broken, which ends the loop and,
              // with it, the host.
              if (string.IsNullOrEmpty(message))
              {
                  break;
              }
              try
              {
                  var jObject = JObject.Parse(message);
                  var returnId = jObject.Value<int>("returnId");

                  // A positive returnId marks a reply to one of this host's requests; every other
                  // message is handled as a command from the extension.
                  if (returnId > 0)
                  {
                      callbackManager.PushMessage(message);
                  }
                  else
                  {
                      messageHandler.HandleCommand(message);
                  }
              }
              catch (Exception e)
              {
                  // WriteLog has already put its own failure on stderr; the loop goes on.
                  try { WriteLog(e.ToString()); } catch (Exception) { }
              }
          }
          readLoopEnded.Set();
        });
        read.Start();
      
        var messageTask = new Task(() =>
        {
          try
          {
            // Blocks until the message queue is closed and drained. An exception here ends routing
            // of all further replies and is appended to a separate log under the local application
            // data folder.
            callbackManager.Start();
          }
          catch (Exception e)
          {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaRen", "Logs", "msghost.log");
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (StreamWriter w = File.AppendText(filePath))
            {
              w.WriteLine(e.ToString());
              w.Close();
            }
          }
        });
        messageTask.Start();
        // Main waits here for the reader loop to end, and then closes every open client.
        readLoopEnded.WaitOne(Timeout.Infinite);
        foreach (var client in clientConnetions.Values)
        {
          try
          {
            WriteLog($"Try to close client: {client.ConnectionInfo.ClientIpAddress}:{client.ConnectionInfo.ClientPort}");
            client.Close();
          }
          catch (Exception e)
          {
            WriteLog($"Close client error: {e.Message}");
          }
        }

        WriteLog($"Process exited due to all {browser} closed");
      }
    }

    // Mono keeps a named Mutex inside its own process: on Unix the lock is a file lock in /dev/shm.
    private static IDisposable TakeHostLock(string name, out bool firstTime)
    {
      // Off Unix, a named Mutex is created with initial ownership, and firstTime reports whether
      // this call created it.
      if (Environment.OSVersion.Platform != PlatformID.Unix)
        return new Mutex(true, name, out firstTime);
      var lockFile = new FileStream(Path.Combine("/dev/shm", name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
      try
      {
        // Locking the first byte fails with IOException while another process holds the lock. The
        // lock lasts until the returned stream is disposed.
        lockFile.Lock(0, 1);
        firstTime = true;
      }
      catch (IOException)
      {
        firstTime = false;
      }
      return lockFile;
    }

    private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
    {
      WriteLog("Process exited");
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      WriteLog(e.ExceptionObject.ToString());
    }

    /// <summary>
    /// Appends a timestamped line to msghost_&lt;browser&gt;.log in the roaming application data
    /// folder. On failure, it writes the exception to stderr and rethrows, so callers that must
    /// keep going wrap the call.
    /// </summary>
    public static void WriteLog(string log)
    {
      try
      {
        LogWriteLock.EnterWriteLock();
        var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaRen", "Logs");
        if (!Directory.Exists(logFolder))
          Directory.CreateDirectory(logFolder);
        var filePath = Path.Combine(logFolder, $"msghost_{_browser}.log");
        using (StreamWriter w = File.AppendText(filePath))
        {
          var logText = $"[{DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}] - {log}";
          w.WriteLine(logText);
          w.Close();
        }
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine(ex);
        throw;
      }
      finally
      {
        LogWriteLock.ExitWriteLock();
      }
    }
    
    /// <summary>
    /// Checks only active TCP listeners. randomPort is always drawn from 9000 to 65534, because
    /// Random.Next excludes its upper bound, and it is redrawn until no listener has it. The method
    /// returns true when the given port has no listener.
    /// </summary>
    private static bool IsPortAvailable(int port, out int randomPort)
    {
      var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
      var tcpListeners = ipGlobalProperties.GetActiveTcpListeners();

      var openPorts = from p in tcpListeners select p.Port;
      var random = new Random();
      randomPort = random.Next(9000, 65535);
      while (openPorts.Contains(randomPort))
        randomPort = random.Next(9000, 65535);
      return !openPorts.Contains(port);
    }
  }
}
