/*
 * Serves the commands that the browser extension sends over stdin without a positive returnId.
 * Each answer goes through PluginMessager.SendResponse, with the command's requestId as its
 * returnId. The class keeps a process-wide map from browser window ids to the main-window handles
 * of running chrome processes. The extension's commands fill and empty this map, and Program reads
 * it through the static lookups from its WebSocket callbacks. The class also bundles the embedded
 * scripts into one JSON object for the extension.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorraVio
{
  public class MessageHandler
  {
    /// <summary>
    /// Values stay distinct, because a handle is only added when it is not already a value; the
    /// Single call in GetWindowIdByHandle relies on this.
    /// </summary>
    private static readonly Dictionary<int, int> CurrentWindowHandles = new Dictionary<int, int>();
    private readonly Logger logger = new Logger(typeof(MessageHandler));

    private readonly PluginMessager _pluginMessager;

    public MessageHandler(PluginMessager pluginMessager)
    {
      _pluginMessager = pluginMessager;
    }

    private IList<int> GetChromeMainWindowHanles()
    {
      var processes = Process.GetProcessesByName("chrome");
      // Processes without a main window report handle 0 and are left out.
      var handles = processes.Where(p=>p.MainWindowHandle.ToInt32() > 0).Select(x=>x.MainWindowHandle.ToInt32()).ToList();
      foreach (var process in processes)
        process.Dispose();
      return handles;
    }

    private int GetChromeMainHandle()
    {
      var chromeProcesses = Process.GetProcessesByName("chrome");
      foreach (var chromeProcess in chromeProcesses)
      {
        if (chromeProcess.MainWindowHandle.ToInt32() > 0)
        {
          return chromeProcess.MainWindowHandle.ToInt32();
        }
      }
      return 0;
    }

    /// <summary>
    /// Window id 0 falls back to the first registered handle in the dictionary's enumeration order.
    /// An unknown id gives -1.
    /// </summary>
    public static int GetWindowHandleByWindowId(int windowId)
    {
      // unregistered window
      if (windowId == 0 && CurrentWindowHandles.Any())
        return CurrentWindowHandles.First().Value;
      if( CurrentWindowHandles.ContainsKey(windowId))
        return CurrentWindowHandles[windowId];
      return -1;
    }

    /// <summary>
    /// Reverse lookup, returning -1 when no window id maps to the handle.
    /// </summary>
    public static int GetWindowIdByHandle(int handle)
    {
        if(CurrentWindowHandles.ContainsValue(handle))
        return CurrentWindowHandles.Single(p => p.Value == handle).Key;
      return -1;
    }

    public void HandleCommand(string message)
    {
      var commandContext = JObject.Parse(message);
      // Command names not listed below get no response at all.
      switch (commandContext.Value<string>("commandName"))
      {
        case "LoadScripts":
          _pluginMessager.SendResponse(OnLoadScripts(), commandContext.Value<int>("requestId"));
          break;
        
        case "RegisterNewlyCreatedWindowId":
          var windowId = commandContext.Value<int>("windowId");
          
          // A new id is matched to the single chrome main window that is not yet claimed. For
          // example, if handles 100 and 200 are open and window 1 holds 100, then window 2 gets
          // 200. With zero or two unclaimed handles, nothing is registered and the reply is {}.
          if (!CurrentWindowHandles.ContainsKey(windowId))
          {
            var chromeHandles = GetChromeMainWindowHanles();
            var ignoreHandles = CurrentWindowHandles.Values.ToArray();
            var unusedHandles = chromeHandles.Except(ignoreHandles).ToList();
            if (unusedHandles.Count() == 1)
            {
              CurrentWindowHandles.Add(windowId, unusedHandles[0]);
              _pluginMessager.SendResponse(JsonConvert.SerializeObject(new {handle = unusedHandles[0]}), commandContext.Value<int>("requestId"));
              break;
            }
          }
          else
          {
            // An id that is already registered answers with its stored handle, without scanning
            // processes.
            _pluginMessager.SendResponse(JsonConvert.SerializeObject(new {handle = CurrentWindowHandles[windowId]}), commandContext.Value<int>("requestId"));
            break;
          }
          // This is reached when the number of unclaimed handles was not exactly one.
          _pluginMessager.SendResponse("{}", commandContext.Value<int>("requestId"));
          break;

        case "UnregisterWindowId":
          var id = commandContext.Value<int>("windowId");
          if (CurrentWindowHandles.ContainsKey(id))
          {
            CurrentWindowHandles.Remove(id);
          }
          _pluginMessager.SendResponse("{}", commandContext.Value<int>("requestId"));
          break;
        case "GetMatchSelectorInfo":
          // This command and the two dispatch commands are only acknowledged with fixed bodies;
          // nothing else happens for them.
          _pluginMessager.SendResponse("{ \"matchSelectorInfo\":[] }", commandContext.Value<int>("requestId"));
          break;
        case "DispatchMouseEvent":
          _pluginMessager.SendResponse("{}", commandContext.Value<int>("requestId"));
          break;
        case "DispatchKeyboardEvent":
          _pluginMessager.SendResponse("{}", commandContext.Value<int>("requestId"));
          break;
      }
    }


    /// <summary>
    /// Builds a JSON object that maps each script file name to its text. It also adds the
    /// background and content scripts and a fixed version of "200". A missing resource throws from
    /// LoadEmbedScript, and a repeated name would throw from Add.
    /// </summary>
    private string OnLoadScripts()
    {
      var scripts = new Dictionary<string, string>();

      var scriptFiles = new[]
      {
        "OnCheckHtmlElem.js",
        "OnClickHtmlElem.js",
        "OnGetFocusedHtmlElement.js",
        "OnGetHtmlAncestryInfo.js",
        "OnGetHtmlAttribute.js",
        "OnGetHtmlAttributesList.js",
        "OnGetHtmlAttrValuesList.js",
        "OnGetHtmlCollectionById.js",
        "OnGetHtmlElemById.js",
        "OnGetHtmlFromPoint.js",
        "OnGetHtmlIdInfo.js",
        "OnGetHtmlIndex.js",
        "OnGetHtmlInterestingParentId.js",
        "OnGetHtmlRectangle.js",
        "OnGetHtmlValue.js",
        "OnGetTextFromScreenRect.js",
        "OnHtmlSelectedItems.js",
        "OnIgnoreNextKeystrokeEvent.js",
        "OnInjectAndRunJs.js",
        "OnIsHtmlElemValid.js",
        "OnNavigationCommand.js",
        "OnSetFocusedHtmlElement.js",
        "OnSetHtmlAttribute.js",
        "OnWriteTextHtmlElem.js",
        "OnGetHtmlTreeFromPoint.js",
        "OnGetHtmlSelector.js",
        "OnExtractDataByPattern.js",
        "OnGetElementTextInfoEx.js",
        "OnFindExtractPattern.js",
        "OnFindExtractRowSelector.js"
      };

      foreach (var scriptFile in scriptFiles)
      {
        var script = LoadEmbedScript(scriptFile);
        scripts.Add(scriptFile, script);
      }

      scripts.Add("background", LoadEmbedScript("background.js"));
      scripts.Add("content", LoadEmbedScript("content.js"));
      scripts.Add("version", "200");
      return JsonConvert.SerializeObject(scripts);
    }

    /// <summary>
    /// Reads the embedded resource NorraVio.scripts.&lt;fileName&gt; as text using StreamReader's
    /// default UTF-8 decoding. It throws ArgumentException when the assembly has no such resource.
    /// </summary>
    private string LoadEmbedScript(string fileName)
    {
      var assembly = Assembly.GetExecutingAssembly();
      var name = $"NorraVio.scripts.{fileName}";
      using (var stream = assembly.GetManifestResourceStream(name))
      {
        if(stream == null)
          throw new ArgumentException("fileName");
        using (TextReader tr = new StreamReader(stream))
        {
          return tr.ReadToEnd();
        }
      }
    }
  }
}
