using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using EltaRen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace JalmeLio
{
    /// <summary>
    /// The Firefox support module. Each member sends its command over WebSocket to the Firefox
    /// message host, which relays it to the extension; the extension's script for the command
    /// answers from the page. An element's cacheId is the extension's customId,
    /// "windowId|tabId|elementId". The extension reports success as retCode 1, while the support
    /// module reports it as retCode 0; a failed or unanswered command gives null.
    /// </summary>
    public class FirefoxSupport : IEltaRenSupport
    {
        private const int Timeout = 120000;
        private static int _messageId;
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _answers = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();
        private readonly object _lock = new object();
        private WebSocket _client;

        private WebSocket Connect()
        {
            lock (_lock)
            {
                if (_client != null && _client.ReadyState == WebSocketState.Open)
                    return _client;
                _client = new WebSocket("ws://127.0.0.1:" + NamedSharePort<FirefoxHost>.Port);
                _client.OnMessage += (sender, e) =>
                {
                    JObject message = JObject.Parse(e.Data);
                    if (_answers.TryRemove((string)message["uuid"] ?? "", out TaskCompletionSource<JObject> answer))
                        answer.TrySetResult(message);
                };
                // Callers waiting on a closed socket get no answer at once instead of at the timeout.
                _client.OnClose += (sender, e) =>
                {
                    foreach (TaskCompletionSource<JObject> answer in _answers.Values)
                        answer.TrySetResult(null);
                };
                _client.Connect();
                return _client.ReadyState == WebSocketState.Open ? _client : null;
            }
        }

        /// <summary>
        /// Sends the command with a new uuid and waits for the answer with that uuid; a timeout of
        /// 0 sends without waiting.
        /// </summary>
        private JObject Send(JObject command, int timeout = Timeout)
        {
            string uuid = Interlocked.Increment(ref _messageId).ToString();
            var answer = new TaskCompletionSource<JObject>();
            command["uuid"] = uuid;
            _answers[uuid] = answer;
            try
            {
                WebSocket client = Connect();
                if (client == null)
                    return null;
                client.Send(command.ToString(Formatting.None));
                return answer.Task.Wait(timeout) ? answer.Task.Result : null;
            }
            finally
            {
                _answers.TryRemove(uuid, out answer);
            }
        }

        /// <summary>
        /// A command on the element of cacheId, in the tab that the id names.
        /// </summary>
        private JObject Send(string commandName, string cacheId, object fields = null, int timeout = Timeout)
        {
            string[] parts = cacheId.Split('|');
            JObject command = fields == null ? new JObject() : JObject.FromObject(fields);
            command["commandName"] = commandName;
            command["tabId"] = int.Parse(parts[parts.Length - 2]);
            command["customId"] = cacheId;
            return Send(command, timeout);
        }

        /// <summary>
        /// The active tab of the window hWnd; the host turns the handle into the browser's window id.
        /// </summary>
        private JToken ActiveTab(IntPtr hWnd)
        {
            JObject answer = Send(new JObject { ["commandName"] = "GetActiveTabId", ["handle"] = hWnd.ToInt32() });
            return Succeeded(answer) ? answer["tabId"] : null;
        }

        private JObject SendToActiveTab(IntPtr hWnd, JObject command)
        {
            JToken tabId = ActiveTab(hWnd);
            if (tabId == null)
                return null;
            command["tabId"] = tabId;
            return Send(command);
        }

        private static bool Succeeded(JObject answer)
        {
            return answer != null && (int?)answer["retCode"] == 1;
        }

        private static string CacheId(JObject answer)
        {
            return Succeeded(answer) ? (string)answer["customId"] : null;
        }

        /// <summary>
        /// The fields that the callers read, taken from a successful answer, with retCode 0.
        /// </summary>
        private static string Result(JObject answer, Func<JObject, object> fields)
        {
            if (!Succeeded(answer))
                return null;
            JObject result = JObject.FromObject(fields(answer));
            result["retCode"] = 0;
            return result.ToString(Formatting.None);
        }

        /// <summary>
        /// The selector of the module's field "html": the steps {tag, id, idx} from the page's root
        /// down to the element.
        /// </summary>
        private static string Selector(JObject answer)
        {
            return Succeeded(answer) ? new JObject { ["html"] = answer["selector"] }.ToString(Formatting.None) : null;
        }

        #region 基础操作接口
        public string ElementRectFromPoint(IntPtr hWnd, int x, int y)
        {
            string cacheId = ElementCacheIdFromPoint(hWnd, x, y, x, y);
            return cacheId == null ? null : GetRectangleFromElem(hWnd, cacheId);
        }

        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0)
        {
            return CacheId(SendToActiveTab(hWnd, new JObject { ["commandName"] = "GetHtmlFromPoint", ["x"] = x, ["y"] = y }));
        }

        /// <summary>
        /// The selector's "html" part is one step {tagName, attrMap, index} or a chain of steps
        /// [{tag, idx, attributes…}], each searched inside the element found by the step before;
        /// idx counts from 0, index from 1.
        /// </summary>
        public string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector)
        {
            JToken html = JObject.Parse(szSelector)["html"];
            JToken tabId = ActiveTab(hWnd);
            string cacheId = "";
            foreach (JObject step in html is JArray ? (JArray)html : new JArray(html))
            {
                JObject attrMap = step["attrMap"] as JObject ?? (JObject)step.DeepClone();
                attrMap.Remove("idx");
                cacheId = CacheId(tabId == null ? null : Send(new JObject
                {
                    ["commandName"] = "GetHtmlElemById",
                    ["tabId"] = tabId,
                    ["tagName"] = step["tagName"] ?? step["tag"],
                    ["attrMap"] = attrMap,
                    ["index"] = step["idx"] != null ? (int)step["idx"] + 1 : Math.Max((int?)step["index"] ?? 1, 1),
                    ["parentCustomId"] = cacheId
                }));
                if (string.IsNullOrEmpty(cacheId))
                    return null;
            }
            return cacheId;
        }

        public string GetElementSelector(IntPtr hWnd, string szCacheId)
        {
            return Selector(Send("GetHtmlSelector", szCacheId));
        }

        public string GetElementParentId(IntPtr hWnd, string szCacheId)
        {
            return CacheId(Send("GetHtmlInterestingParentId", szCacheId));
        }

        public string GetElementItems(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetHtmlAttrValuesList", szCacheId, new { attrName = "text" }), answer => new { items = answer["values"] });
        }

        public string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode)
        {
            return Result(Send("HtmlSelectedItems", szCacheId, new { mode = iMode }), answer => new { selectedItems = answer["selectedItems"] });
        }

        public string GetElementTextInfo(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetElementTextInfoEx", szCacheId), answer => new { texts = answer["texts"] });
        }

        public string GetElementValue(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetHtmlValue", szCacheId), answer => new { value = answer["value"] });
        }

        public string GetElementChildren(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetHtmlCollectionById", szCacheId), answer => new { children = answer["children"] });
        }

        public string GetElementChecked(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetHtmlAttribute", szCacheId, new { attrName = "checked" }), answer => new { @checked = (string)answer["attrValue"] == "true" ? 1 : 0 });
        }

        public string GetRectangleFromElem(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetHtmlRectangle", szCacheId), answer => answer["rect"]);
        }

        public string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName)
        {
            return Result(Send("GetHtmlAttribute", szCacheId, new { attrName }), answer => new { attr = answer["attrValue"] });
        }

        public void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync)
        {
            Send("ClickHtmlElem", szCacheId, null, bAsync ? 0 : Timeout);
        }

        public void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync)
        {
            Send("CheckHtmlElem", szCacheId, new { @checked = bChecked }, bAsync ? 0 : Timeout);
        }

        public void SetElementFocus(IntPtr hWnd, string szCacheId)
        {
            Send("SetFocusedHtmlElement", szCacheId);
        }

        public void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode)
        {
            Send("HtmlSelectedItems", szCacheId, new { itemText = szItemText, mode = iMode });
        }

        public void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend)
        {
            Send("WriteTextHtmlElem", szCacheId, new { text = value, append = bAppend });
        }

        public void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue)
        {
            Send("SetHtmlAttribute", szCacheId, new { attrName, attrValue });
        }

        public void ScrollIntoView(IntPtr hWnd, string szCacheId)
        {
            Send("InjectAndRunJs", szCacheId, new { jsCode = "function(ele){ele.scrollIntoView()}", input = "" });
        }
        #endregion

        #region Brunch Only Methods
        public string GetElementCss(IntPtr hWnd, string szCacheId, string cssName)
        {
            const string jsCode = "function(ele, input){return getComputedStyle(ele).getPropertyValue(input)}";
            return Result(Send("InjectAndRunJs", szCacheId, new { jsCode, input = cssName }), answer => new { css = answer["result"] });
        }

        public string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2)
        {
            return Result(Send("FindExtractPattern", customId1, new { customId2 }), answer => new { rootCustomId = answer["rootCustomId"], itemSelector = answer["itemSelector"] });
        }

        public string OnGetTableInfo(IntPtr hWnd, string customId)
        {
            return Result(Send("FindExtractRowSelector", customId), answer => new { root = answer["root"], rowSelector = answer["rowSelector"] });
        }

        public string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns)
        {
            return Result(Send("ExtractDataByPattern", rootCustomId, new { isTable, columns = sColumns }), answer => new { data = answer["data"] });
        }
        #endregion

        #region EltaRen V7新增
        public string GetRootElementId(IntPtr hWnd)
        {
            return CacheId(SendToActiveTab(hWnd, new JObject
            {
                ["commandName"] = "GetHtmlElemById",
                ["tagName"] = "HTML",
                ["attrMap"] = new JObject { ["tag"] = "HTML" },
                ["index"] = 1,
                ["parentCustomId"] = ""
            }));
        }

        public string GetElementNodeName(IntPtr hWnd, string szCacheId)
        {
            return Result(Send("GetHtmlIdInfo", szCacheId), answer => new { name = answer["tagName"] });
        }

        public string GetAncestryInfo(IntPtr hWnd, string szCacheId, int iGetFlags)
        {
            return Result(Send("GetHtmlAncestryInfo", szCacheId, new { flags = iGetFlags }), answer => new { ancestry = answer["ancestry"] });
        }

        public string GetElementSelectorWithAnchor(IntPtr hWnd, string szCacheId, string szAnchorId)
        {
            return Selector(Send("GetHtmlSelector", szCacheId, new { anchorCustomId = szAnchorId }));
        }

        public string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll)
        {
            JObject answer = Send("GetHtmlAttributesList", szCacheId, new { getAll = bGetAll });
            return Succeeded(answer) ? answer["attributes"].ToString(Formatting.None) : null;
        }

        public bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2)
        {
            string selector = GetElementSelector(hWnd, szCacheId1);
            return selector != null && selector == GetElementSelector(hWnd, szCacheId2);
        }

        /// <summary>
        /// The element's selector is built anew from the page as it is now.
        /// </summary>
        public string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector)
        {
            return GetElementSelector(hWnd, szCacheId);
        }
        #endregion
    }
}
