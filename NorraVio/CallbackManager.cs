/*
 * Routes the extension's replies back to the WebSocket that issued each request. Program registers
 * a context per request id, and the stdin reader pushes each reply string into a 256-slot blocking
 * queue. Start runs on its own task and matches each reply's returnId to a context, then forwards
 * the reply to that context's socket. Start returns once Stop has closed the queue and the queue
 * has been drained.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Fleck;
using Newtonsoft.Json;

namespace NorraVio
{
  public class CallbackContext
  {
    public IWebSocketConnection Socket { get; set; }
    public string CommandName { get; set; }
    public string UUID { get; set; }
  }

  public class CallbackManager
  {
    private readonly Logger _logger = new Logger(typeof(CallbackManager));

    private readonly ConcurrentDictionary<int, CallbackContext> _callbackContexts =
        new ConcurrentDictionary<int, CallbackContext>();
    
    private readonly BlockingQueue<string> _messages = new BlockingQueue<string>(256);

    public CallbackManager()
    {
    }
    public void Start()
    {
          
      string message;
      while (_messages.TryDequeue(out message))
      {
        if (string.IsNullOrWhiteSpace(message))
          continue;
        var parsedMessage = JObject.Parse(message);
        JToken returnId;
        // Replies without a returnId are dropped, as are replies whose id was never registered,
        // such as the reply to the startup OnBridgeChanged request.
        if (!parsedMessage.TryGetValue("returnId", out returnId))
          continue;
        var returnIdInt = returnId.Value<int>();
        CallbackContext callbackContext;
        if (!_callbackContexts.TryGetValue(returnIdInt, out callbackContext))
          continue;
        // The reply is rewritten in the client's terms: the internal id is removed and the
        // client's own uuid and command name are restored.
        parsedMessage.Remove("returnId");
        parsedMessage["commandName"] = callbackContext.CommandName;
        parsedMessage["uuid"] = callbackContext.UUID;
        try
        {
          callbackContext.Socket.Send(parsedMessage.ToString(Formatting.None));
        }
        catch (System.Exception)
        {
          
        }
        // Each context serves a single reply, and it is removed after its reply is sent.
        CallbackContext unused;
        _callbackContexts.TryRemove(returnIdInt, out unused);
      }
    }

    public void Stop()
    {
      _messages.Close();
    }

    public void PushMessage(string message)
    {
      _messages.Enqueue(message);
    }

    public void RegisterCallbackContext(int requestId, string uuid, string commandName, IWebSocketConnection socket)
    {
      if (!_callbackContexts.ContainsKey(requestId))
      {
        _callbackContexts.TryAdd(requestId, new CallbackContext
        {
          Socket = socket,
          CommandName = commandName,
          UUID = uuid
        });
      }
    }
  }
}
