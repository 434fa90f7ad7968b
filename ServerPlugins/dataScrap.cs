/*
 * Pulls structured data out of an application window in three steps: find a repeating item pattern
 * from two sample elements, locate the table that contains an element, and extract rows or pattern
 * data from a root element. Each static entry point first resolves the target window and its
 * recording framework from the element's selector. It then builds a matching DataScrap subclass:
 * desktop UI Automation, an injected browser script, or a pluggable support module. Finally it
 * calls the corresponding virtual hook. Every hook returns a JObject with Action "data_scrap" and
 * a Status that starts at 1 and becomes 0 only on success. Successful results also carry Selector
 * and, for some calls, Ext.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using EltaRen;
using SWF = System.Windows.Forms;

namespace ServerPlugins
{
    /// <summary>
    /// Base type holding the resolved window handle; subclasses override only the hooks their
    /// framework supports, and any hook left unoverridden returns null.
    /// </summary>
    public abstract class DataScrap
    {
        /// <summary>
        /// The window and framework are chosen from sample1 alone; sample2 is handed to the
        /// subclass, which resolves it inside that same window.
        /// </summary>
        public static JObject FindExtractPattern(JObject sample1, JObject sample2)
        {
            // FromElement throws ReportableException when no window matches, so the hook is never
            // reached in that case.
            return FromElement(sample1).OnFindExtractPattern(sample1, sample2);
        }


        public static JObject GetHtmlTableInfo(JObject tableElement)
        {
            return FromElement(tableElement).OnGetHtmlTableInfo(tableElement);
        }
        /// <summary>
        /// A nonzero extractTable asks the browser and support variants to widen the root toward an
        /// enclosing table before extraction.
        /// </summary>
        public static JObject ExtractDataByPattern(JObject rootElement, int extractTable, JArray columns)
        {
            return FromElement(rootElement).OnExtractDataByPattern(rootElement, extractTable, columns);
        }

        /// <summary>
        /// Maps a selector to its window and framework and wraps the handle in the subclass that
        /// knows how to query that framework.
        /// </summary>
        private static DataScrap FromElement(JObject element)
        {
            var hWnd = DesktopUtils.MatchWindow(element, false);
            if (hWnd == IntPtr.Zero)
            {
                throw new ReportableException("scrap,WindowNotFound", ErrorCode.ElWndNotFound);
            }

            int iframework = RecordObject.GetWindowFramework(hWnd);
            if (iframework == (int)RecordFramework.Desktop || iframework == (int)RecordFramework.DesktopUIA)
            {
                return new DesktopScrap(hWnd);
            }
            else if (iframework == (int)RecordFramework.Browser)
            {
                return new IEScrap(hWnd);
            }
            else
            {
                // Every framework value other than the desktop and browser ones is treated as a
                // support module, indexed by its offset from RecordFramework.Support; for example
                // Support + 2 selects Modules[2].
                return new SupportScrap(SupportObject.Modules[iframework - (int)RecordFramework.Support], hWnd);
            }
        }

        /// <summary>
        /// Reads tables through UI Automation; it does not override OnFindExtractPattern, so
        /// FindExtractPattern on a desktop window returns null.
        /// </summary>
        private class DesktopScrap : DataScrap
        {
            private const string CLASS_NAME = "DesktopScrap";

            public DesktopScrap(IntPtr hWnd) : base(hWnd) { }

            /// <summary>
            /// Accepts the element as a table when its wnd text mentions DataGridView or its ctrl
            /// chain mentions ROLE_SYSTEM_TABLE, and returns a selector trimmed to end at that
            /// table; it expects a wnd entry in the element.
            /// </summary>
            protected override JObject OnGetHtmlTableInfo(JObject tableElement)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                // ctrl is tested through its whole serialized text, so the role may appear at any
                // step of the chain, not only the last.
                if(tableElement["wnd"].ToString().IndexOf("DataGridView") != -1 || (tableElement["ctrl"] != null && tableElement["ctrl"].ToString().IndexOf("ROLE_SYSTEM_TABLE") != -1))
                {
                    // Works on a deep clone so trimming the ctrl steps leaves the caller's
                    // selector untouched.
                    JObject elementCopy = tableElement.DeepClone() as JObject;
                    if(elementCopy["ctrl"] != null)
                    {
                        var ctrl = elementCopy["ctrl"] as JArray;
                        // Removes steps from the end until the last step whose role is
                        // ROLE_SYSTEM_TABLE; for example roles [window, table, row, cell] become
                        // [window, table].
                        for(var i = ctrl.Count - 1; i >= 0; i--)
                        {
                            if((string)ctrl[i]["role"] == "ROLE_SYSTEM_TABLE")
                            {
                                break;
                            }

                            ctrl.RemoveAt(i);
                        }
                    }

                    ret["Selector"] = elementCopy;
                    ret["Status"] = 0;
                }
 
                return ret;
            }
            /// <summary>
            /// Ignores rootElement's position, extractTable and columns: it takes the first Table
            /// control found anywhere under the window and returns all of its text.
            /// </summary>
            protected override JObject OnExtractDataByPattern(JObject rootElement, int extractTable, JArray columns)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var root = System.Windows.Automation.AutomationElement.FromHandle(Window);

                // find table
                var table = root.FindFirst(System.Windows.Automation.TreeScope.Descendants, new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Table));
                // With no Table control in the window, Status stays 1 and no Selector is set.
                if(table != null)
                {
                    JArray rows = new JArray();
                    // Each direct child of the table is treated as a row and each direct child of
                    // a row as a cell, so the grid mirrors the automation tree one level deep.
                    foreach(System.Windows.Automation.AutomationElement row in table.FindAll(System.Windows.Automation.TreeScope.Children, System.Windows.Automation.Condition.TrueCondition))
                    {
                        JArray cells = new JArray();
                        foreach (System.Windows.Automation.AutomationElement cell in row.FindAll(System.Windows.Automation.TreeScope.Children, System.Windows.Automation.Condition.TrueCondition))
                        {

                            object patternObj;
                            // A cell's ValuePattern value is preferred; cells without that pattern
                            // fall back to their automation Name.
                            if (cell.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out patternObj))
                            {
                                var pattern = (System.Windows.Automation.ValuePattern)patternObj;
                                cells.Add(pattern.Current.Value);
                            }
                            else
                            {
                                cells.Add(cell.Current.Name);
                            }
                        }

                        rows.Add(cells);
                    }

                    var data = new JObject();
                    // headers is always empty here; any header items that appear as children of
                    // the table end up as ordinary grid rows.
                    data["headers"] = new JArray();
                    data["grid"] = rows;
                    
                    // Selector echoes the caller's rootElement, not the table that was actually
                    // read.
                    ret["Selector"] = rootElement;
                    var ext = new JObject();
                    ext["data"] = data;
                    ret["Ext"] = ext;
                    ret["Status"] = 0;
                }

                return ret;
            }
        }

        /// <summary>
        /// Works on browser windows by turning selectors into element cache ids and running
        /// functions from an embedded script inside the page.
        /// </summary>
        private class IEScrap : DataScrap
        {
            private const string CLASS_NAME = "IEScrap";
            /// <summary>
            /// Loaded once when the class is first used; if the resource is missing, the
            /// ArgumentException is raised during type initialization and surfaces as
            /// TypeInitializationException.
            /// </summary>
            private static string _scriptOnDataScrapPort = LoadEmbedScript("OnDataScrapPort.js");

            public IEScrap(IntPtr hWnd) : base(hWnd) { }

            /// <summary>
            /// Status codes: 1001 when sample1 does not resolve, 1002 when sample2 does not
            /// resolve, 1007 when the script gives no answer, otherwise the script's own status or
            /// the default 1.
            /// </summary>
            protected override JObject OnFindExtractPattern(JObject sample1, JObject sample2)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var selector1 = JsonConvert.SerializeObject(sample1);
                var selector2 = JsonConvert.SerializeObject(sample2);

                var cid = BrowserIEObject.Module.ElementCacheIdFromSelector(Window, selector1);
                if(string.IsNullOrEmpty(cid))
                {
                    ret["Status"] = 1001;
                    return ret;
                }

                var cid2 = BrowserIEObject.Module.ElementCacheIdFromSelector(Window, selector2);
                if (string.IsNullOrEmpty(cid2))
                {
                    ret["Status"] = 1002;
                    return ret;
                }

                BrowserIEObject.Module.GetElementParentId(Window, cid);
                BrowserIEObject.Module.GetElementParentId(Window, cid2);

                // The frame path of the first sample's document tells InjectAndRunJs where to run
                // the script; without document info an empty frame list is passed.
                var frames = new JArray();
                {
                    var documentInfo = BrowserIEObject.Module.GetElementDocumentInfo(Window, cid);
                    if (!string.IsNullOrEmpty(documentInfo))
                    {
                        var o = JObject.Parse(documentInfo);
                        if (o["frames"].Type == JTokenType.Array)
                        {
                            frames = (JArray)o["frames"];
                        }
                    }
                }

                // Runs the script's OnFindExtractPattern with both cache ids and expects a JSON
                // string back.
                var answer = SystemAccessibleObject.InjectAndRunJs(Window, frames.ToObject<List<int>>().ToArray(), _scriptOnDataScrapPort, "OnFindExtractPattern", new object[] { cid, cid2 });
                if(answer != null)
                {
                    var o = JObject.Parse((string)answer);
                    // In the browser script a retCode of 1 means success, unlike the support
                    // modules, which report success with 0.
                    if(1 == (int)o["retCode"])
                    {
                        string rootCid = (string)o["rootCustomId"];

                        JObject ext = new JObject();
                        ext["itemSelector"] = o["itemSelector"];

                        // The script answers with a cache id for the common root, which is
                        // converted back into a selector for the caller.
                        ret["Selector"] = JObject.Parse(BrowserIEObject.Module.GetElementSelector(Window, rootCid));
                        ret["Ext"] = ext;
                        ret["Status"] = 0;
                    }
                    else
                    {
                        // A failing answer may carry its own status; without one, Status stays at
                        // 1.
                        if(o["status"] != null)
                        {
                            ret["Status"] = (int)o["status"];
                        }
                    }
                }
                else
                {
                    ret["Status"] = 1007;
                }

                return ret;
            }
            /// <summary>
            /// Finds the nearest TABLE at or above the given element by walking parent cache ids,
            /// and returns that table's selector.
            /// </summary>
            protected override JObject OnGetHtmlTableInfo(JObject tableElement)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var selector = JsonConvert.SerializeObject(tableElement);
                var cid = BrowserIEObject.Module.ElementCacheIdFromSelector(Window, selector);
                if(String.IsNullOrEmpty(cid) == false)
                {
                    // The element's html entry takes one of two forms: an object with tagName, or
                    // an array of steps whose last step has tag. Any other form leaves tagName
                    // empty and the method fails with Status 1.
                    if(tableElement.ContainsKey("html"))
                    {
                        string tagName = "";
                        if (tableElement["html"].Type == JTokenType.Object) // {"tagName"}
                        {
                            tagName = (string)((JObject)tableElement["html"])["tagName"];
                        }
                        else if (tableElement["html"].Type == JTokenType.Array) // [{tag}]
                        {
                            var steps = (JArray)tableElement["html"];
                            tagName = (string)((JObject)steps[steps.Count - 1])["tag"];
                        }

                        if (!String.IsNullOrEmpty(tagName))
                        {
                            tagName = tagName.ToUpper();
                            // Each pass reads the parent's tag from JSON of the form {"attr": ...}
                            // and advances cid only after the checks. For TD → TR → TBODY → TABLE,
                            // three passes leave cid on the table.
                            while(tagName != "TABLE")
                            {
                                var pid = BrowserIEObject.Module.GetElementParentId(Window, cid);
                                if(String.IsNullOrEmpty(pid))
                                {
                                    break;
                                }

                                var pjson = BrowserIEObject.Module.GetElementAttribute(Window, pid, "tag");
                                try
                                {
                                    tagName = ((string)JObject.Parse(pjson)["attr"]).ToUpper();
                                }
                                catch (Exception)
                                {
                                    break;
                                }

                                // The climb stops at BODY or HTML, at a missing parent, or at a
                                // tag reply that cannot be parsed; in each case tagName is not
                                // TABLE.
                                if (tagName == "BODY" || tagName == "HTML")
                                {
                                    break;
                                }

                                cid = pid;
                            }

                            // Only a climb that ended on TABLE produces a Selector; every other
                            // stop leaves Status 1.
                            if(tagName == "TABLE")
                            {
                                ret["Selector"] = JObject.Parse(BrowserIEObject.Module.GetElementSelector(Window, cid));
                                ret["Status"] = 0;
                            }
                        }
                    }
                }

                return ret;
            }
            /// <summary>
            /// Extracts data below rootElement by script. When extractTable is nonzero, the
            /// starting element is first widened toward an enclosing TABLE.
            /// </summary>
            protected override JObject OnExtractDataByPattern(JObject rootElement, int extractTable, JArray columns)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var selector = JsonConvert.SerializeObject(rootElement);
                var cid = BrowserIEObject.Module.ElementCacheIdFromSelector(Window, selector);
                if (extractTable != 0 && rootElement.ContainsKey("html"))
                {
                    string tagName = "";
                    if (rootElement["html"].Type == JTokenType.Object) // {"tagName"}
                    {
                        tagName = (string)((JObject)rootElement["html"])["tagName"];
                    }
                    else if (rootElement["html"].Type == JTokenType.Array) // [{tag}]
                    {
                        var steps = (JArray)rootElement["html"];
                        tagName = (string)((JObject)steps[steps.Count - 1])["tag"];
                    }
                    if (!String.IsNullOrEmpty(tagName))
                    {
                        tagName = tagName.ToUpper();
                        // Unlike OnGetHtmlTableInfo, this climb stops only at BODY. If no TABLE is
                        // found, cid is left on the highest ancestor reached below BODY, or on the
                        // top element when there is no parent, and extraction runs from there.
                        while (tagName != "TABLE")
                        {
                            var pid = BrowserIEObject.Module.GetElementParentId(Window, cid);
                            if (String.IsNullOrEmpty(pid))
                            {
                                break;
                            }

                            var pjson = BrowserIEObject.Module.GetElementAttribute(Window, pid, "tag");
                            try
                            {
                                tagName = ((string)JObject.Parse(pjson)["attr"]).ToUpper();
                            }
                            catch (Exception)
                            {
                                break;
                            }

                            if (tagName == "BODY")
                            {
                                break;
                            }

                            cid = pid;
                        }
                    }
                }

                // The frame list comes from the possibly widened cid, so the script runs in the
                // document that holds the chosen root.
                var frames = new JArray();
                {
                    var documentInfo = BrowserIEObject.Module.GetElementDocumentInfo(Window, cid);
                    if (!string.IsNullOrEmpty(documentInfo))
                    {
                        var o = JObject.Parse(documentInfo);
                        if (o["frames"].Type == JTokenType.Array)
                        {
                            frames = (JArray)o["frames"];
                        }
                    }
                }

                // Passes the root cache id, the extractTable flag and the columns as JSON text to
                // the script's OnExtractDataByPattern.
                var answer = SystemAccessibleObject.InjectAndRunJs(Window, frames.ToObject<List<int>>().ToArray(), _scriptOnDataScrapPort, "OnExtractDataByPattern", new object[] { cid, extractTable, JsonConvert.SerializeObject(columns) });
                if (answer != null)
                {
                    var o = JObject.Parse((string)answer);
                    // On a failing retCode no status is copied from the answer, so Status stays 1.
                    if (1 == (int)o["retCode"])
                    {
                        JObject ext = new JObject();
                        ext["data"] = o["data"];

                        // Selector is the caller's rootElement even when extraction started from a
                        // table ancestor.
                        ret["Selector"] = rootElement;
                        ret["Ext"] = ext;
                        ret["Status"] = 0;
                    }
                }

                return ret;
            }

            /// <summary>
            /// Reads an embedded resource named ServerPlugins.scripts.&lt;fileName&gt; as text; for
            /// OnDataScrapPort.js that is ServerPlugins.scripts.OnDataScrapPort.js.
            /// </summary>
            private static string LoadEmbedScript(string fileName)
            {
                Assembly curassembly = Assembly.GetExecutingAssembly();
                string resource = String.Format("ServerPlugins.scripts.{0}", fileName);
                using(Stream stream = curassembly.GetManifestResourceStream(resource))
                {
                    if(stream == null)
                    {
                        throw new ArgumentException("fileName");
                    }

                    using(TextReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Forwards each operation to the framework's SupportModule, which answers with JSON
        /// strings where retCode 0 means success.
        /// </summary>
        private class SupportScrap : DataScrap
        {
            private const string CLASS_NAME = "SupportScrap";

            private SupportModule _module;
            public SupportScrap(SupportModule mod, IntPtr hWnd) : base(hWnd) { _module = mod; }

            protected override JObject OnFindExtractPattern(JObject sample1, JObject sample2)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var selector1 = JsonConvert.SerializeObject(sample1);
                // Status codes match the browser variant: 1001 and 1002 for unresolved samples,
                // 1007 for an empty module answer.
                var cid = _module.ElementCacheIdFromSelector(Window, selector1);
                if(string.IsNullOrEmpty(cid))
                {
                    ret["Status"] = 1001;
                    return ret;
                }

                var selector2 = JsonConvert.SerializeObject(sample2);
                var cid2 = _module.ElementCacheIdFromSelector(Window, selector2);
                if (string.IsNullOrEmpty(cid2))
                {
                    ret["Status"] = 1002;
                    return ret;
                }

                var answer = _module.OnFindExtractPattern(Window, cid, cid2);
                if(string.IsNullOrEmpty(answer) == false)
                {
                    var o = JObject.Parse(answer);
                    if(o != null)
                    {
                        // A nonzero retCode keeps Status at 1 unless the answer carries its own
                        // status.
                        if((int)o["retCode"] == 0)
                        {
                            string rootCid = (string)o["rootCustomId"];

                            JObject ext = new JObject();
                            ext["itemSelector"] = o["itemSelector"];

                            ret["Selector"] = JObject.Parse(_module.GetElementSelector(Window, rootCid));
                            ret["Ext"] = ext;
                            ret["Status"] = 0;
                        }
                        else
                        {
                            if(o["status"] != null)
                            {
                                ret["Status"] = (int)o["status"];
                            }
                        }
                    }
                }
                else
                {
                    ret["Status"] = 1007;
                }

                return ret;
            }
            /// <summary>
            /// Leaves the table search entirely to the module and does not check cid before asking.
            /// The module's root may come back as a string id or as a JSON value; a JSON value is
            /// serialized back to text and used as the id.
            /// </summary>
            protected override JObject OnGetHtmlTableInfo(JObject tableElement)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var selector = JsonConvert.SerializeObject(tableElement);
                var cid = _module.ElementCacheIdFromSelector(Window, selector);

                var answer = _module.OnGetTableInfo(Window, cid);
                if(string.IsNullOrEmpty(answer) == false)
                {
                    var o = JObject.Parse(answer);
                    if (o != null)
                    {
                        if ((int)o["retCode"] == 0)
                        {
                            if (o["root"].Type == JTokenType.String)
                            {
                                cid = (string)o["root"];
                            }
                            else
                            {
                                cid = JsonConvert.SerializeObject(o["root"]);
                            }

                            ret["Selector"] = JObject.Parse(_module.GetElementSelector(Window, cid));
                            ret["Status"] = 0;
                        }
                    }
                }

                return ret;
            }
            /// <summary>
            /// Same flow as the browser variant, but the table search is done here and capped so
            /// the root moves up at most three levels.
            /// </summary>
            protected override JObject OnExtractDataByPattern(JObject rootElement, int extractTable, JArray columns)
            {
                JObject ret = new JObject();
                ret["Action"] = "data_scrap";
                ret["Status"] = 1;

                var rootSelector = JsonConvert.SerializeObject(rootElement);
                var root = _module.ElementCacheIdFromSelector(Window, rootSelector);
                if (rootElement.ContainsKey("html"))
                {
                    string tagName = "";
                    if (rootElement["html"].Type == JTokenType.Object) // {"tagName"}
                    {
                        tagName = (string)((JObject)rootElement["html"])["tagName"];
                    }
                    else if (rootElement["html"].Type == JTokenType.Array) // [{tag}]
                    {
                        var steps = (JArray)rootElement["html"];
                        tagName = (string)((JObject)steps[steps.Count - 1])["tag"];
                    }
                    // A nonzero extractTable and a readable tag are both required before any
                    // climbing happens.
                    if (extractTable != 0 && !string.IsNullOrEmpty(tagName))
                    {
                        tagName = tagName.ToUpper();

                        int seekTimes = 0;
                        while (tagName != "TABLE")
                        {
                            var pid = _module.GetElementParentId(Window, root);
                            if (String.IsNullOrEmpty(pid))
                            {
                                break;
                            }

                            var pjson = _module.GetElementAttribute(Window, pid, "tag");
                            try
                            {
                                tagName = ((string)JObject.Parse(pjson)["attr"]).ToUpper();
                            }
                            catch (Exception)
                            {
                                break;
                            }

                            if (tagName == "BODY")
                            {
                                break;
                            }

                            // The check comes after the parent's tag is read, so a TABLE found as
                            // a fourth parent is not adopted. For TD → TR → TBODY → TABLE, the
                            // third pass reaches TABLE with seekTimes at 2 and root moves to it.
                            if(seekTimes++ >= 3)
                            {
                                break;
                            }

                            root = pid;
                        }
                    }
                }

                // Convert.ToBoolean turns any nonzero extractTable into true for the module.
                var answer = _module.OnExtractDataByPattern(Window, root, Convert.ToBoolean(extractTable), JsonConvert.SerializeObject(columns));
                if (string.IsNullOrEmpty(answer) == false)
                {
                    var o = JObject.Parse(answer);
                    if (o != null)
                    {
                        if ((int)o["retCode"] == 0)
                        {
                            // As in the other variants, Selector echoes the caller's rootElement
                            // rather than the widened root.
                            ret["Selector"] = rootElement;

                            JObject ext = new JObject();
                            ext["data"] = o["data"];
                            ret["Ext"] = ext;
                            ret["Status"] = 0;
                        }
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Set once by the constructor; every hook uses it as the window to query.
        /// </summary>
        private IntPtr _hWnd;
        protected IntPtr Window { get { return _hWnd; } }
        protected DataScrap(IntPtr hWnd) { _hWnd = hWnd; }

        /// <summary>
        /// Default hooks return null, and the static entry points pass that null straight back to
        /// their caller.
        /// </summary>
        protected virtual JObject OnFindExtractPattern(JObject sample1, JObject sample2) { return null; }

        protected virtual JObject OnGetHtmlTableInfo(JObject tableElement) { return null; }
        protected virtual JObject OnExtractDataByPattern(JObject rootElement, int extractTable, JArray columns) { return null; }
    }
}
