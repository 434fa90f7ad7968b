/*
 * Drives a separately launched browser process through one shared static message client. It
 * launches or attaches to the browser, switches tabs, and closes, shows, hides or resizes windows.
 * It also navigates, waits for pages and elements, reads and writes cookies, scroll offsets and
 * page data, runs scripts, downloads files and captures screenshots. Almost every public method
 * follows the same sequence on the client: check that the browser process is running, connect
 * within a time budget, look up the active tab, then act on that tab or its window. Each failed
 * step becomes an Exception whose message comes from Plugin.GetString by key, and the waiting
 * loops poll every 250 ms and end early when NativeMethods.IsStop reports a stop request.
 */
using System;
using EltaRen;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Automation;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Text;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Only static members, so every caller in the process shares the one client below and the
    /// connection state it keeps.
    /// </summary>
    public class InternalBrowserControl
    {
        static private readonly object _lock = new object();
        /// <summary>
        /// Shared client used by every method. Each method calls Connect on it again before use
        /// instead of relying on an earlier Bind or Create.
        /// </summary>
        static InternalBrowserMessageClient mainClient = new InternalBrowserMessageClient();

        /// <summary>
        /// Attaches to a browser that is already running, without launching one. Connect is retried
        /// until iTimeout milliseconds have passed since entry, and each attempt is passed the
        /// whole iTimeout rather than the time left, so the total can exceed it. Returns true on
        /// the first successful connect; every other path throws.
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            DateTime startTime = DateTime.Now;

            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            while (DateTime.Now.Subtract(startTime).TotalMilliseconds < iTimeout)
            {
                // Cleared on each pass so that a stop request leaves it null and the timeout
                // message is reported instead of the previous pass's connect failure.
                strExcMsg = null;

                // A stop request ends the wait without one more connect attempt.
                if (NativeMethods.IsStop())
                {
                    break;
                }

                if (mainClient.Connect(iTimeout))
                {
                    return true;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            // Null here means no attempt was made, either because iTimeout was zero or negative or
            // because a stop came first; both cases report a timeout.
            if (strExcMsg == null)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BindBrowserTimeOut"));
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Brings the first tab whose url or title matches content to the front. type picks which
        /// field QueryTab filters on; the other argument is passed as null. Uses a fixed 12 second
        /// connect budget instead of the 2 minutes most other methods use.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            int waitTime = 12000;

            if (type != "url" && type != "title")
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "NotSupportType"));
            }
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            if (mainClient.Connect(waitTime))
            {
                JArray tabList = null;

                if (type == "url")
                {
                    tabList = mainClient.QueryTab(content, null);
                }
                if (type == "title")
                {
                    tabList = mainClient.QueryTab(null, content);
                }

                // When several tabs match, only the first id in the array is used. A null or empty
                // result reports QueryTabFailed followed by the type name.
                if (tabList != null && tabList.Count > 0)
                {
                    // Tab ids come back as JSON numbers read as int. The owning window is focused
                    // first and the tab inside it is activated afterwards.
                    int tab = (int)tabList[0];
                    int window = mainClient.GetWindowId(tab);
                    mainClient.SetWindowFocused(window, true);
                    mainClient.ActiveTab(tab);
                    return true;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "QueryTabFailed") + type;
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }


        /// <summary>
        /// Launches the browser executable from the browser folder under the current working
        /// directory, then waits until the browser can be reached and has an active tab. If url is
        /// given, that tab is navigated to it. iTimeOut is measured from entry, so the 600 ms and
        /// 1000 ms launch pauses count against it.
        /// </summary>
        public static bool Create(int iTimeOut, string url, string option)
        {
            DateTime startTime = DateTime.Now;
            bool bRunOk = false;

            try
            {
                string path = Directory.GetCurrentDirectory() + "/browser/eltarenBrowser.exe";
                Process process = new Process();
                string sStartArgs = "";

                // option is read as JSON. A parse failure or a missing sStartArgs key leaves the
                // start arguments empty instead of failing the launch.
                try
                {
                    sStartArgs = JObject.Parse(option).Value<string>("sStartArgs");
                }
                catch (Exception)
                {

                }

                if (!string.IsNullOrEmpty(sStartArgs))
                {
                    process.StartInfo.Arguments = sStartArgs;
                }

                // Every launch ends its arguments with about:blank after any caller-supplied
                // arguments. With none supplied, the argument string is just a leading space
                // followed by about:blank.
                process.StartInfo.Arguments += " about:blank";
                UdpLog.log(process.StartInfo.Arguments);

                // A missing executable leaves bRunOk false and is reported below as
                // RunBrowserFailed, the same as an exception thrown while starting.
                if (File.Exists(path))
                {
                    process.StartInfo.FileName = path;
                    process.Start();
                    Thread.Sleep(600);
                    bRunOk = true;
                }
                // Disposing releases only this Process object; the launched browser keeps running.
                process.Dispose();
            }
            catch (Exception ex)
            {
                UdpLog.log(ex.ToString());
            }

            if (!bRunOk)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RunBrowserFailed"));
            }

            // An extra pause before the first connection attempt, on top of the 600 ms after
            // Start.
            Thread.Sleep(1000);

            string strExcMsg = null;
            while (DateTime.Now.Subtract(startTime).TotalMilliseconds < iTimeOut)
            {
                strExcMsg = null;

                if (NativeMethods.IsStop())
                {
                    break;
                }

                if (mainClient.IsBrowserRunning())
                {
                    if (mainClient.Connect(iTimeOut))
                    {
                        // Up to four quick tries of 1 second each for the active tab. The loop
                        // stops early only on success, so if the tab is still missing count is 0
                        // and the fallback call gets timeout - 0 = 120000 ms.
                        int count = 4;
                        int timeout = 2 * 60 * 1000;
                        int activeTab = -1;
                        do
                        {
                            count--;
                            activeTab = mainClient.GetActiveTab(1000);
                        }
                        while (activeTab < 0 && count > 0);

                        if (activeTab < 0)
                        {
                            activeTab = mainClient.GetActiveTab(timeout - count * 1000);
                        }

                        if (activeTab >= 0)
                        {
                            // A null or empty url leaves the tab where the launch arguments put
                            // it.
                            if (url != null && url.Length > 0)
                            {
                                mainClient.Navigation(activeTab, url);
                            }

                            return true;
                        }
                        strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
                    }
                    else
                    {
                        strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
                    }
                }
                else
                {
                    strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive");
                }

                // Each failed pass records why it failed, so after the timeout the last reason is
                // thrown. Only a stop request, or a loop that never ran, leaves the generic
                // RunBrowserTimeOut message.
                Thread.Sleep(250);
            }

            if (strExcMsg == null)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RunBrowserTimeOut"));
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Closes only the active tab; the browser process and any other tabs stay open.
        /// </summary>
        public static void Close(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                // GetActiveTab is called here without a wait argument, unlike Create, which passes
                // explicit waits.
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    mainClient.CloseTab(iTabId);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Restores the active tab's window to the normal state before focusing it, so a window
        /// minimized by Hide comes back into view.
        /// </summary>
        public static void Show(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    int iWindow = mainClient.GetWindowId(iTabId);
                    mainClient.SetWindowState(iWindow, "normal");
                    mainClient.SetWindowFocused(iWindow, true);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Minimizes the window that holds the active tab; the tab and the process stay open.
        /// </summary>
        public static void Hide(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    int iWindow = mainClient.GetWindowId(iTabId);
                    mainClient.SetWindowState(iWindow, "minimized");
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Returns false only when the browser process is not running. If the process is running
        /// but Connect fails within 2 minutes, the method throws instead of returning false.
        /// </summary>
        public static bool IsRunning(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                return false;
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                return true;
            }
            strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Resizes the window that owns the active tab, passing width and height straight to
        /// SetWindowSize with no range check here.
        /// </summary>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    int iWindow = mainClient.GetWindowId(iTabId);
                    mainClient.SetWindowSize(iWindow, width, height);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Uses the Navigation overload that takes a command name first. The forward, back, reload,
        /// stop and isready commands all go through it, while URL navigation uses the overload that
        /// takes the tab id first.
        /// </summary>
        public static void GoForward(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    mainClient.Navigation("forward", iTabId);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Same sequence as GoForward, sending the back command to the active tab.
        /// </summary>
        public static void GoBack(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    mainClient.Navigation("back", iTabId);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Same sequence, sending the reload command to the active tab.
        /// </summary>
        public static void Refresh(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    mainClient.Navigation("reload", iTabId);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Sends the stop command to the page in the active tab. This is separate from the
        /// NativeMethods.IsStop flag that the waiting loops check.
        /// </summary>
        public static void Stop(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;
            if (mainClient.Connect(waitTime))
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId >= 0)
                {
                    mainClient.Navigation("stop", iTabId);
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Navigates the active tab to sURL and, when bWait is true, waits for the page and
        /// optionally for elements. Returns 0 when not waiting, when stopped, on timeout, or when
        /// no element is given or found. Returns 1 when a single element description is located,
        /// and for an array of descriptions the 1-based position of the first one located.
        /// </summary>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }
            if (sURL == null)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));
            }
            if (sURL.Length == 0)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));
            }

            // The clock starts after the argument checks, so Connect, the page-ready wait and the
            // element search all draw on the same iTimeOut.
            DateTime startTime = DateTime.Now;

            string strExcMsg = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    if (bWait)
                    { 
                        mainClient.Navigation(tabId, sURL);

                        // Polls the isready command every 250 ms; a result of 1 ends the wait
                        // early.
                        while (DateTime.Now.Subtract(startTime).TotalMilliseconds < iTimeOut)
                        {
                            if (NativeMethods.IsStop() || (mainClient.Navigation("isready", tabId) == 1))
                            {
                                break;
                            }
                            Thread.Sleep(250);
                        }

                        if (NativeMethods.IsStop())
                        {
                            return 0;
                        }

                        // Continues to the element search only if time is left. An expired wait
                        // falls through to return 0 below instead of throwing.
                        if (DateTime.Now.Subtract(startTime).TotalMilliseconds < iTimeOut)
                        {
                            if (sElement == null)
                            {
                                return 0;
                            }
                            if (sElement.Length == 0)
                            {
                                return 0;
                            }

                            JObject element = null;
                            bool bCheck = false;

                            // sElement is tried as a JSON object first. If that fails, the else
                            // branch parses it as an array, and text that is neither makes
                            // JArray.Parse throw out of this method.
                            try
                            {
                                element = JObject.Parse(sElement);
                                if (element != null)
                                {
                                    bCheck = true;
                                }
                            }
                            catch (Exception)
                            {
                                bCheck = false;
                            }

                            if (bCheck && element != null)
                            {
                                // An empty object {} has no values and falls through to return 0
                                // without any search.
                                if (element.HasValues)
                                {
                                    string strEleId = null;
                                    UiElementParser ep = null;
                                    UiElementParser parser = new UiElementParser(sElement);

                                    // Without an html token there is nothing to look up. The loop
                                    // below then only sleeps until the timeout or a stop request
                                    // and returns 0.
                                    if (parser.GetHtmlToken() == null)
                                    {
                                        ep = null;
                                    }
                                    else
                                    {
                                        ep = parser;
                                    }

                                    // Each pass checks for a stop and the timeout, asks for the
                                    // element id, then sleeps 250 ms. The token must be an object
                                    // carrying tagName, attrMap and index, which go straight to
                                    // GetElementId.
                                    do
                                    {
                                        if (NativeMethods.IsStop())
                                        {
                                            break;
                                        }
                                        if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }

                                        if (ep != null && strEleId == null)
                                        {
                                            JToken elev = ep.GetHtmlToken();
                                            if (elev.Type == JTokenType.Object)
                                            {
                                                JObject eleo = (JObject)elev;
                                                strEleId = mainClient.GetElementId(tabId, eleo["tagName"].ToString(), (JObject)eleo["attrMap"], eleo.Value<int>("index"));
                                            }
                                            if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                            {
                                                break;
                                            }
                                        }

                                        // The loop ends as soon as GetElementId returns any
                                        // non-null value, so an empty string ends the search and
                                        // yields 0 below.
                                        Thread.Sleep(250);
                                    } while (strEleId == null);

                                    if (strEleId != null && !string.IsNullOrEmpty(strEleId))
                                    {
                                        return 1;
                                    }
                                    else
                                    {
                                        return 0;
                                    }
                                }
                            }
                            else
                            {
                                // Each array entry is turned back into JSON text and given its own
                                // parser. Entries without an html token stay null in epArray.
                                JArray eleArray = JArray.Parse(sElement);
                                if (eleArray != null && eleArray.Count != 0)
                                {
                                    UiElementParser[] epArray = new UiElementParser[eleArray.Count];
                                    for (int i = 0; i < eleArray.Count; i++)
                                    {
                                        UiElementParser ep = new UiElementParser(eleArray[i].ToString());

                                        if (ep.GetHtmlToken() == null)
                                        {
                                            epArray[i] = null;
                                        }
                                        else
                                        {
                                            epArray[i] = ep;
                                        }
                                    }
                                    string[] strEleIds = new string[eleArray.Count];

                                    // Every pass tries only the entries still without an id. The
                                    // timeout break inside the for loop leaves just that loop, and
                                    // the check at the top of the do loop ends the search on the
                                    // next pass.
                                    bool pending;
                                    do
                                    {
                                        if (NativeMethods.IsStop())
                                        {
                                            break;
                                        }

                                        if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }

                                        for (int j = 0; j < eleArray.Count; j++)
                                        {
                                            if (epArray[j] != null && strEleIds[j] == null)
                                            {
                                                JToken elev = epArray[j].GetHtmlToken();
                                                if (elev.Type == JTokenType.Object)
                                                {
                                                    JObject eleo = (JObject)elev;
                                                    strEleIds[j] = mainClient.GetElementId(tabId, eleo["tagName"].ToString(), (JObject)eleo["attrMap"], eleo.Value<int>("index"));
                                                }
                                                if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // The search continues while any entry has a null id. That
                                        // includes entries with no parser, which can never get
                                        // one, so such an array always runs until the timeout or a
                                        // stop request.
                                        pending = false;
                                        for (int k = 0; k < eleArray.Count; k++)
                                        {
                                            if (strEleIds[k] == null)
                                            {
                                                pending = true;
                                                break;
                                            }
                                        }

                                        Thread.Sleep(250);
                                    } while (pending);

                                    // Reports the first entry with a non-empty id as a 1-based
                                    // position. With three entries of which only the second is
                                    // found, this returns 2; if none is found it returns 0.
                                    for (int k = 0; k < eleArray.Count; k++)
                                    {
                                        if (!string.IsNullOrEmpty(strEleIds[k]))
                                        {
                                            return k + 1;
                                        }
                                    }
                                    return 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without bWait the navigation starts on a background task and the method
                        // returns 0 at once. An exception inside that task does not reach the
                        // caller.
                        Task task = new Task(() =>
                        {
                            mainClient.Navigation(tabId, sURL);
                        });
                        task.Start();
                    }
                    return 0;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Waits on the active tab as it is, without navigating: first until the isready command
        /// returns 1, then for optional elements, all within iTimeOut from entry. Returns 1 when
        /// the single element, or every element of an array, is found. Otherwise it returns 0,
        /// including on a stop, a timeout, an empty sElement or an empty object.
        /// </summary>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            DateTime startTime = DateTime.Now;

            string strExcMsg = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    while (DateTime.Now.Subtract(startTime).TotalMilliseconds < iTimeOut)
                    {
                        if (NativeMethods.IsStop() || (mainClient.Navigation("isready", tabId) == 1))
                        {
                            break;
                        }
                        Thread.Sleep(250);
                    }

                    if (NativeMethods.IsStop())
                    {
                        return 0;
                    }

                    if (DateTime.Now.Subtract(startTime).TotalMilliseconds < iTimeOut)
                    {
                        if (sElement == null)
                        {
                            return 0;
                        }
                        if (sElement.Length == 0)
                        {
                            return 0;
                        }

                        JObject element = null;
                        bool bCheck = false;

                        try
                        {
                            element = JObject.Parse(sElement);
                            if (element != null)
                            {
                                bCheck = true;
                            }
                        }
                        catch (Exception)
                        {
                            bCheck = false;
                        }

                        if (bCheck && element != null)
                        {
                            if (element.HasValues)
                            {
                                string strEleId = null;
                                UiElementParser ep = null;
                                UiElementParser parser = new UiElementParser(sElement);

                                if (parser.GetHtmlToken() == null)
                                {
                                    ep = null;
                                }
                                else
                                {
                                    ep = parser;
                                }

                                do
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }
                                    if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }

                                    // Unlike GoURL, an empty id counts as not found here, so the
                                    // lookup repeats until a non-empty id arrives or time runs
                                    // out.
                                    if (ep != null && string.IsNullOrEmpty(strEleId))
                                    {
                                        JToken elev = ep.GetHtmlToken();
                                        if (elev.Type == JTokenType.Object)
                                        {
                                            JObject eleo = (JObject)elev;
                                            strEleId = mainClient.GetElementId(tabId, eleo["tagName"].ToString(), (JObject)eleo["attrMap"], eleo.Value<int>("index"));
                                        }
                                        if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }
                                    }

                                    Thread.Sleep(250);
                                } while (string.IsNullOrEmpty(strEleId));

                                if (strEleId != null && !string.IsNullOrEmpty(strEleId))
                                {
                                    return 1;
                                }
                                else
                                {
                                    return 0;
                                }
                            }
                        }
                        else
                        {
                            JArray eleArray = JArray.Parse(sElement);
                            if (eleArray != null && eleArray.Count != 0)
                            {
                                UiElementParser[] epArray = new UiElementParser[eleArray.Count];
                                for (int i = 0; i < eleArray.Count; i++)
                                {
                                    UiElementParser ep = new UiElementParser(eleArray[i].ToString());

                                    if (ep.GetHtmlToken() == null)
                                    {
                                        epArray[i] = null;
                                    }
                                    else
                                    {
                                        epArray[i] = ep;
                                    }
                                }
                                string[] strEleIds = new string[eleArray.Count];

                                bool pending;
                                do
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }

                                    if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }

                                    for (int j = 0; j < eleArray.Count; j++)
                                    {
                                        if (epArray[j] != null && string.IsNullOrEmpty(strEleIds[j]))
                                        {
                                            JToken elev = epArray[j].GetHtmlToken();
                                            if (elev.Type == JTokenType.Object)
                                            {
                                                JObject eleo = (JObject)elev;
                                                strEleIds[j] = mainClient.GetElementId(tabId, eleo["tagName"].ToString(), (JObject)eleo["attrMap"], eleo.Value<int>("index"));
                                            }
                                            if (DateTime.Now.Subtract(startTime).TotalMilliseconds > iTimeOut)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    pending = false;
                                    for (int k = 0; k < eleArray.Count; k++)
                                    {
                                        if (string.IsNullOrEmpty(strEleIds[k]))
                                        {
                                            pending = true;
                                            break;
                                        }
                                    }

                                    Thread.Sleep(250);
                                } while (pending);

                                // The array form needs every entry found: any entry still without
                                // an id makes the result 0, unlike GoURL, which returns the first
                                // one found.
                                for (int k = 0; k < eleArray.Count; k++)
                                {
                                    if (string.IsNullOrEmpty(strEleIds[k]))
                                    {
                                        return 0;
                                    }
                                }
                                return 1;
                            }
                        }
                    }
                    return 0;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Runs HttpFileDownload.DeownloadFile on a background task, with a callback that records
        /// the latest message and state. With bSync false the method returns at once and leaves the
        /// task running. With bSync true it waits up to iTimeOut ms and judges only the last state
        /// reported.
        /// </summary>
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // Starts at ERROR, so a callback that never fires looks like an error until res is
            // checked. A null res with ERROR is therefore reported as a timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;

            // Each call overwrites both values, so only the last notification counts. They are
            // written on the task's thread and read after Wait returns.
            HttpFileDownload.notify nt = delegate (string msg, int state)
            {
                res = msg;
                code = state;
            };

            bool bsuc = false;
            Task task = new Task(() =>
            {
                bsuc = HttpFileDownload.DeownloadFile(sFile, sURL, nt);
            });
            task.Start();
            if (bSync)
            {
                // Wait returns false on timeout without cancelling the task, so the download may
                // continue after this method throws. A state other than ERROR or DOWNLOADING
                // returns normally.
                task.Wait(iTimeOut);
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileTimeOut"));
                    }
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileErr") + res);
                }
                // DOWNLOADING as the last state means the wait ended partway through the transfer.
                if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "FileIsDownloading"));
                }
            }
        }

        /// <summary>
        /// Looks up the root document id of the active tab and returns that element's outerhtml
        /// attribute as the client reports it.
        /// </summary>
        public static string GetHTML(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    string root = mainClient.GetRootDocment(tabId);
                    return mainClient.GetElementAttr(tabId, root, "outerhtml");
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Returns the url attribute of the active tab exactly as GetElementAttr reports it, with
        /// no null check.
        /// </summary>
        public static string GetURL(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "url");
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Same as GetURL, but reads the title attribute.
        /// </summary>
        public static string GetTitle(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "title");
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Turns the page's cookie string into a JSON object that maps each cookie name to its
        /// value.
        /// </summary>
        public static string GetCookies(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    string cookie = mainClient.GetElementAttr(tabId, "", "cookie");
                    if (cookie != null)
                    {
                        // Each piece is split at its first '=' only. For example, "a=1; b=x=y; c"
                        // gives {"a":"1","b":"x=y"}; c has no '=' and is dropped.
                        string[] cookieArray = cookie.Split(';');
                        JObject cookieMap = new JObject();
                        for (int i = 0; i < cookieArray.Length; i++)
                        {
                            string[] keyValue = cookieArray[i].Split(new char[] { '=' }, 2);
                            if (keyValue != null && keyValue.Length == 2)
                            {
                                // Names are trimmed but values keep their spaces, and a repeated
                                // name keeps its last value.
                                cookieMap[keyValue[0].Trim()] = keyValue[1];
                            }
                        }

                        return cookieMap.ToString();
                    }
                    // A null cookie string is reported as a failure, while an empty one yields the
                    // empty object {}.
                    strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserCookiesFailed");
                }
                else
                {
                    strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
                }
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Writes cookies from a JSON object, making one SetElementAttr call per property in the
        /// form name=value, so each cookie is set on its own. Text that is not a JSON object makes
        /// JObject.Parse throw.
        /// </summary>
        public static void SetCookies(string cookie, string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    // A null or empty argument, like an empty object below, makes a single cookie
                    // write with an empty value instead of any name=value pair.
                    if (string.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(tabId, "", "cookie", "");
                        return;
                    }

                    JObject cookieMap = JObject.Parse(cookie);
                    if (cookieMap != null)
                    {
                        if (!cookieMap.HasValues)
                        {
                            mainClient.SetElementAttr(tabId, "", "cookie", "");
                            return;
                        }

                        IEnumerator<KeyValuePair<string, JToken>> enumer = cookieMap.GetEnumerator();

                        while (enumer.MoveNext())
                        {
                            string key = enumer.Current.Key;
                            // The value is the token's ToString, so a string gives its raw text
                            // and an object or array gives its JSON text.
                            string value = enumer.Current.Value.ToString();

                            mainClient.SetElementAttr(tabId, "", "cookie", key + "=" + value);
                        }
                        return;
                    }

                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CookieParamInvalid"));
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Saves an image of the browser window, or of a rectangle inside it, to path. The path is
        /// checked first, then the image is written to a temporary file in the same directory and
        /// moved over path. A capture that CreateImg reports as failed therefore leaves any earlier
        /// file at path in place.
        /// </summary>
        public static void ScreenShot(string path, string rect, string option)
        {
            // Fixed at 96, so zoom below works out to (int)(96 / 96.0 * 100) = 100, and the zoom
            // scaling adds only the +0.5 rounding.
            float dpi = 96f;

            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    string tempPath = "";

                    try
                    {
                        // path must name a file rather than an existing directory, its directory
                        // must exist, and it must have an extension. These checks throw their own
                        // messages, which reach the caller without wrapping.
                        if (Directory.Exists(path))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DirPathInvalid"));
                        }
                        string dir = Path.GetDirectoryName(path);
                        if (string.IsNullOrEmpty(dir))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "ParseDirPathFailed"));
                        }
                        if (!Directory.Exists(dir))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DirNotExist"));
                        }
                        string ext = Path.GetExtension(path);
                        if (string.IsNullOrEmpty(ext))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "NeedImgFileExt"));
                        }

                        // Creating and deleting a throwaway file checks that the directory accepts
                        // new files before any capture; a failure propagates from File.Open.
                        string temp = dir + "\\" + Guid.NewGuid().ToString() + ".txt";
                        File.Open(temp, FileMode.CreateNew).Close();
                        File.Delete(temp);

                        // The temporary image name is a new GUID plus the extension, placed in the
                        // same directory as path so the later File.Move stays within one
                        // directory.
                        tempPath = dir + "\\" + Guid.NewGuid().ToString() + "." + ext;
                        UdpLog.log("temp path " + tempPath);
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    try
                    {
                        double zoom = ((int)(dpi / 96.0 * 100)) * 1.0;
                        int window = mainClient.GetWindowId(tabId);

                        for(int i = 0; i < 3; i++) //重试3次
                        {
                            mainClient.ActiveTab(tabId);
                            mainClient.SetWindowFocused(window, true);
                            Thread.Sleep(250);
                        }

                        List<IntPtr> windowIdList = null;
                        // Collects the browser process's windows of this class and brings each
                        // visible one forward, then focuses the tab's window again so it ends up
                        // in front.
                        WindowHelper.FindProcessWindow("eltarenBrowser", "Chrome_WidgetWin_0", ref windowIdList);

                        foreach(IntPtr chwnd in windowIdList)
                        {
                            if ((NativeMethods.GetWindowLong(chwnd, NativeMethods.GWL.GWL_STYLE) & NativeMethods.WS_VISIBLE) == NativeMethods.WS_VISIBLE)
                            {
                                WindowHelper.SetForegroundWindow(chwnd);
                            }
                        }
                        mainClient.ActiveTab(tabId);
                        mainClient.SetWindowFocused(window, true);

                        // The capture region comes from whichever window is in front now. If that
                        // window is not one of the browser windows found above, the method throws
                        // with its handle in hex and its class name.
                        IntPtr handle = NativeMethods.GetForegroundWindow();
                        if (windowIdList.IndexOf(handle)<0)
                        {
                            StringBuilder sb1 = new StringBuilder(512);
                            NativeMethods.GetClassName(handle, sb1, 512);
                            throw new Exception(string.Format(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotFrontWindow") + ", handle {0:X}, class {1}", handle, sb1));
                        }

                        AutomationElement element = AutomationElement.FromHandle(handle);

                        if (element == (AutomationElement)null)
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementFailed"));
                        }

                        object aeRect = element.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        if (aeRect == AutomationElement.NotSupported)
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementRectFailed"));
                        }

                        // UI Automation gives the bounding rectangle in screen pixels, and each
                        // edge is scaled to 96 DPI and then by zoom. At 144 DPI, a left edge of
                        // 301 becomes 301 * 96 / 144 = 200 by integer division, then 200 * 100 /
                        // 100 + 0.5, truncated, stays 200.
                        Rect browserRect = (Rect)aeRect;

                        int screenDpi = ScreenDPI.DpiX;
                        int left = (int)(browserRect.Left);
                        left = left * 96 / screenDpi;
                        left = (int)((left* zoom)/100.0 + 0.5);

                        int top = (int)(browserRect.Top);
                        top = top * 96 / screenDpi;
                        top = (int)((top * zoom) / 100.0 + 0.5);

                        int right = (int)(browserRect.Right);
                        right = right * 96 / screenDpi;
                        right = (int)((right * zoom) / 100.0 + 0.5);

                        int bottom = (int)(browserRect.Bottom);
                        bottom = bottom * 96 / screenDpi;
                        bottom = (int)((bottom * zoom) / 100.0 + 0.5);

                        WindowHelper.SetForegroundWindow(handle);

                        int ret = -1;
                        // With no rect, or an empty one, the whole window rectangle is captured.
                        if (rect == null || (rect != null && rect.Length == 0))
                        {
                            ret = ImageHelper.CreateImg(tempPath, left, top, right, bottom);
                        }
                        else
                        {
                            // rect must be a JSON object with x, y, width and height. An empty
                            // object {} is rejected below as RectParamInvalid.
                            JObject imageParam = JObject.Parse(rect);

                            if (imageParam != null && imageParam.HasValues)
                            {
                                int x = imageParam.Value<int>("x");
                                int y = imageParam.Value<int>("y");
                                int width = imageParam.Value<int>("width");
                                int height = imageParam.Value<int>("height");

                                // Negative values are rejected, and a zero width or height also
                                // captures the whole window.
                                if (x< 0 || y< 0 || width < 0 || height < 0)
                                {
                                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamIsMinus"));
                                }

                                if (width == 0 || height == 0)
                                {
                                    ret = ImageHelper.CreateImg(tempPath, left, top, right, bottom);
                                }
                                else
                                {
                                    x = (int)((x * zoom) / 100.0 + 0.5);
                                    y = (int)((y * zoom) / 100.0 + 0.5);
                                    width = (int)((width * zoom) / 100.0 + 0.5);
                                    height = (int)((height * zoom) / 100.0 + 0.5);

                                    // x and y are offsets from the window's top-left corner, and
                                    // the right and bottom edges are inclusive. With left 200, x
                                    // 10 and width 50, the image covers columns 210 through 259,
                                    // which is 50 pixels.
                                    ret = ImageHelper.CreateImg(tempPath, left + x, top + y, left + x + width -1, top + y + height-1);
                                }
                            }
                            else
                            {
                                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamInvalid"));
                            }
                        }

                        // A negative return from CreateImg means no image was made. The temporary
                        // file is removed, ignoring errors, and the target path is named in the
                        // message.
                        if (ret < 0)
                        {
                            try
                            {
                                File.Delete(tempPath);
                            }
                            catch (Exception)
                            {
                            }
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CreateScreenShotFiled") + path);
                        }

                        // Any existing file at path is removed first, ignoring failures, because
                        // File.Move does not overwrite. If the delete failed, Move throws and the
                        // error is wrapped below.
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception)
                        {
                        }
                        File.Move(tempPath, path);
                    }
                    catch (Exception ex)
                    {
                        // Errors from the capture stage are rethrown with the full exception text,
                        // stack trace included, as the new message.
                        strExcMsg = ex.ToString();
                        throw new Exception(strExcMsg);
                    }

                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Reads document.documentElement scrollLeft and scrollTop with two script runs. Returns
        /// them as a JSON object with ScrollLeft and ScrollTop, the same shape SetScroll accepts.
        /// </summary>
        public static string GetScroll(string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    JValue temp = null;

                    string jsscrollLeft = @"function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    // The script is sent as function text taking ele, input and tabId. The result
                    // is cast to JValue, and a null result counts as 0.
                    temp = (JValue)mainClient.ExecuteScript(tabId, "", jsscrollLeft, "");
                    int scrollLeft = 0;
                    if (temp != null)
                    {
                        // Convert.ToInt32 rounds a fractional result to the nearest integer with
                        // ties to even: 12.5 gives 12 and 13.5 gives 14.
                        scrollLeft = Convert.ToInt32(temp.Value);
                    }

                    string jsscrollTop = @"function(ele, input, tabId){return document.documentElement.scrollTop}";
                    temp = (JValue)mainClient.ExecuteScript(tabId, "", jsscrollTop, "");
                    int scrollTop = 0;
                    if (temp != null)
                    {
                        scrollTop = Convert.ToInt32(temp.Value);
                    }

                    JObject json = new JObject();
                    json["ScrollLeft"] = scrollLeft;
                    json["ScrollTop"] = scrollTop;
                    return json.ToString();
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Scrolls the active tab's document to the offsets given in a JSON object with ScrollLeft
        /// and ScrollTop. A missing key, an empty object or text that fails to parse leaves that
        /// offset at 0, so bad input scrolls to the top or left edge instead of failing.
        /// </summary>
        public static void SetScroll(string scroll, string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    int scrollLeft = 0;
                    int scrollTop = 0;
                    try
                    {
                        JObject scrollMap = JObject.Parse(scroll);
                        if (scrollMap != null && scrollMap.HasValues)
                        {
                            if (scrollMap.ContainsKey("ScrollLeft"))
                            {
                                scrollLeft = scrollMap.Value<int>("ScrollLeft");
                            }

                            if (scrollMap.ContainsKey("ScrollTop"))
                            {
                                scrollTop = scrollMap.Value<int>("ScrollTop");
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    string jsscrollLeft = @"function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    // The offset is passed as the input argument in text form. Each axis is set by
                    // its own script run, left before top.
                    mainClient.ExecuteScript(tabId, "", jsscrollLeft, scrollLeft.ToString());

                    string jsscrollTop = @"function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(tabId, "", jsscrollTop, scrollTop.ToString());
                    return;
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }

        /// <summary>
        /// Runs the caller's script text on the active tab through ExecuteScript and returns the
        /// result's ToString text. A null result throws RunJSErr.
        /// </summary>
        public static string RunJS(string sScript, bool bSync, string option)
        {
            if (!mainClient.IsBrowserRunning())
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));
            }

            string strExcMsg = null;
            int waitTime = 2 * 60 * 1000;

            if (mainClient.Connect(waitTime))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    object ret = mainClient.ExecuteScript(tabId, "", sScript, "");
                    if (ret != null)
                    {
                        return ret.ToString();
                    }
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RunJSErr"));
                }
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
            {
                strExcMsg = Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }

            throw new Exception(strExcMsg);
        }
    }
}
