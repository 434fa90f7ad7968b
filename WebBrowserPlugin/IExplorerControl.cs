/*
 * Automates Internet Explorer windows from outside the browser. It walks the top-level windows in
 * Z order to find IEFrame windows owned by an iexplore process, then reaches each one's
 * IWebBrowser2 through UI Automation, accessibility and two COM service queries. Most page
 * operations start from GetActiveTab and throw a localized message when it returns null. The
 * waiting methods poll every 250 ms against a single start time and check NativeMethods.IsStop
 * between polls, so a stop request ends them early with 0 or false. Element checks go to
 * UiElementAuto as JSON text, and results come back to callers as JSON strings built with
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IServiceProvider = EltaRen.IServiceProvider;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using mshtml;
using SHDocVw;
using UiElement;
using EltaRen;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Only static members and no per-call state; the one static field is a localized message
    /// computed once and reused by every method that needs an active tab.
    /// </summary>
    public class IExplorerControl
    {
        /**
        * 根据窗口句柄onInspectorMessagehwnd,获取IE浏览器的ISHDocVw:IWebBrowser2接
        */
        public static IWebBrowser2 GetWebBrowserFromHandle(IntPtr hwnd)
        {
            try
            {
                // The tab's content lives in an "Internet Explorer_Server" child window. From its
                // accessible object the code reaches the HTML window through IServiceProvider,
                // then the IWebBrowser2 through a second QueryService. Any failure along the way,
                // including no such child window, is logged and yields null.
                var ele = AutomationElement.FromHandle(hwnd);
                // TreeScope.Subtree also tests the frame element itself, so a handle that is
                // already the server window also works. FindFirst returns the first match in tree
                // order, which is one tab's content window.
                var targetElem = ele.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.ClassNameProperty, "Internet Explorer_Server"));

                // OBJID_WINDOW asks for the accessible object of the server window itself rather
                // than its client area; its IAccessible is the COM object that gets queried for
                // services next.
                var accessobj = SystemAccessibleObject.FromWindow((IntPtr)targetElem.Current.NativeWindowHandle, AccessibleObjectID.OBJID_WINDOW);

                object windowObject;
                // The IHTMLWindow2 IID is passed both as the service ID and as the requested
                // interface ID, since the HTML window is exposed as a service under its own IID.
                Guid IID_IHTMLWindow2 = typeof(mshtml.IHTMLWindow2).GUID;
                // IServiceProvider here is the COM alias from the using block, not
                // System.IServiceProvider; the as cast asks the COM object for that interface and
                // yields null when it is missing, which then throws into the catch below.
                var accessibleProvider = accessobj.IAccessible as IServiceProvider;
                accessibleProvider.QueryService(ref IID_IHTMLWindow2, ref IID_IHTMLWindow2, out windowObject);
                var htmlWindow = (mshtml.IHTMLWindow2)windowObject;
                var serviceProv = htmlWindow as IServiceProvider;
                object browserObject = null;
                // The service ID is IWebBrowserApp and the requested interface is IWebBrowser2,
                // both IIDs held as fields on HtmlElementHelper and passed by ref as the COM
                // signature requires.
                serviceProv.QueryService(ref HtmlElementHelper.IID_IWebBrowserApp, ref HtmlElementHelper.IID_IWebBrowser2, out browserObject);
                return (IWebBrowser2)browserObject;
            }
            catch (Exception e)
            {
                // Errors go to the console only, so a caller sees null and cannot tell a missing
                // server window from a failed service query.
                Console.WriteLine(e.ToString());
            }
            return null;
        }
        //获取当前激活标签页IHTMLDocument2接口
        private static string sGetActiveTabFailed =
            string.Format(Plugin.GetString("WebBrowser/EltaRen/", "GetActiveTabFailed"));
        /// <summary>
        /// Only the first IEFrame/iexplore window found is tried: its GetWebBrowserFromHandle
        /// result is returned as is, even when null, and lower windows are not tried. A null result
        /// therefore means either no IE frame exists or the frontmost one could not be queried.
        /// </summary>
        public static IWebBrowser2 GetActiveTab()
        {
            // Walks top-level windows in Z order from the topmost down, so the frontmost IEFrame
            // owned by an "iexplore" process is taken as the active tab. Class and process name
            // are both checked because other processes can host windows of the same class.
            IntPtr hwnd = NativeMethods.GetTopWindow(IntPtr.Zero);
            while (hwnd != IntPtr.Zero)
            {
                //Get Win Class
                StringBuilder className = new StringBuilder(512);
                // The 512-character buffer is passed with its capacity so GetClassName never
                // writes past it.
                NativeMethods.GetClassName(hwnd, className, 512);

                if (className.ToString() == "IEFrame")
                {
                    //Get Win Process Name
                    int processId = 0;
                    NativeMethods.GetWindowThreadProcessId(hwnd, ref processId);
                    // The owning process is looked up by id only to compare its name; ProcessName
                    // has no ".exe" extension, hence the plain "iexplore".
                    Process process = Process.GetProcessById(processId);
                    if (process.ProcessName == "iexplore")
                    {
                        return GetWebBrowserFromHandle(hwnd);
                    }

                }
                // GW_HWNDNEXT moves one step down the Z order, and the loop ends when the bottom
                // window has been passed and IntPtr.Zero comes back.
                hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
            }
            return null;
        }
        /// <summary>
        /// Returns true for any arguments; neither the timeout nor the option is read.
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            return true;
        }

        /// <summary>
        /// type must be "url" or "title"; content is matched with StringHelper.SimpleMatch. Each IE
        /// frame's tabs are clicked in order until one matches. Returns false when nothing matches
        /// or a stop is requested, and throws when no IE window exists.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            // The type is checked before any window search, so an unsupported type throws even
            // when IE is not running.
            if (type != "url" && type != "title")
            {
                throw new Exception(
                    Plugin.GetString("WebBrowser/EltaRen/", "NotSupportType"));
            }

            // All matching frames are collected first in Z order, topmost first, so the tab search
            // below visits frames front to back and the click loop does not disturb the
            // enumeration.
            List<IntPtr> hwnds = new List<IntPtr>();
            IntPtr hwndIE = NativeMethods.GetTopWindow(IntPtr.Zero);
            while (hwndIE != IntPtr.Zero)
            {
                //Get Win Class
                StringBuilder className = new StringBuilder(512);
                NativeMethods.GetClassName(hwndIE, className, 512);

                if (className.ToString() == "IEFrame")
                {
                    //Get Win Process Name
                    int processId = 0;
                    NativeMethods.GetWindowThreadProcessId(hwndIE, ref processId);
                    Process process = Process.GetProcessById(processId);
                    if (process.ProcessName == "iexplore")
                    {
                        hwnds.Add(hwndIE);
                    }

                }
                hwndIE = NativeMethods.GetWindow(hwndIE, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
            }
            // With no IE frame at all the method throws instead of returning false, which
            // separates "no browser" from "no matching tab".
            if (hwnds.Count == 0)
            {
                throw new Exception(
                    Plugin.GetString("WebBrowser/EltaRen/", "IEWindowNotActive"));
            }
            foreach (IntPtr topWnd in hwnds)
            {
                // Each frame is wrapped as an automation element from its handle; a null here just
                // skips that frame.
                AutomationElement window = AutomationElement.FromHandle(topWnd);
                if (window != null)
                {
                    //查找TAB控件
                    AutomationElement tab = window.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Tab));
                    if (tab != null)
                    {
                        //查找TAB下所有子元素，如果是tab则按ctrl+t，然后逐一查找，找到当前标签则结束
                        AutomationElementCollection tabcollections = tab.FindAll(TreeScope.Children, Condition.TrueCondition);
                        if (tabcollections != null)
                        {
                            foreach (AutomationElement tabItem in tabcollections)
                            {
                                //点击新标签页获取IWebBrowser2，如果点击无效（不能获取IWebBrowser2）则换标签点击。
                                string name = tabItem.Current.Name;
                                // The "new tab" button's name ends in "(Ctrl+T)". Invoking it
                                // would open a tab instead of selecting one, so it is skipped.
                                if (name != null && name.EndsWith("(Ctrl+T)"))
                                {
                                    continue;
                                }
                                object pattern = null;
                                // Only items that support InvokePattern can be selected this way;
                                // others are logged and passed over.
                                if (tabItem.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
                                {
                                    //测试发现有时新开Tab的时候不能打开URL
                                    //原因是操作过快，如果点击过一次发现没有成功，增加到点击最大次数为止
                                    for (int cc = 24; cc > 0; cc--)
                                    {
                                        ((InvokePattern)pattern).Invoke();
                                        // Each attempt invokes and then waits 150 ms, so one tab
                                        // gets at most 24 × 150 = 3600 ms of waiting before the
                                        // next tab is tried.
                                        Thread.Sleep(150);
                                        // The interface is taken from the top-level frame, so it
                                        // reflects whichever tab is active after the click.
                                        IWebBrowser2 ie = GetWebBrowserFromHandle(topWnd);
                                        // Once an interface is obtained the tab is judged once: a
                                        // match returns true, and otherwise the retry loop ends
                                        // and the next tab is invoked.
                                        if (ie != null)
                                        {
                                            UdpLog.log("Get browser: " + ie.LocationURL);
                                            bool bMatch = false;
                                            if (type == "url")
                                            {
                                                bMatch = WebBrowser.StringHelper.SimpleMatch(ie.LocationURL, content);
                                            }
                                            if (type == "title")
                                            {
                                                // LocationName is the fallback title; the document's
                                                // own title replaces it whenever the document is an
                                                // HTML document.
                                                string s_title = ie.LocationName;
                                                var doc = ie.Document as IHTMLDocument2;
                                                if (doc != null)
                                                {
                                                    s_title = doc.title;
                                                }
                                                bMatch = WebBrowser.StringHelper.SimpleMatch(s_title, content);

                                                // The match result is also sent to an attached
                                                // debugger through OutputDebugString, separately
                                                // from the UDP log.
                                                NativeMethods.OutputDebugString(string.Format("SimpleMatch({0}, {1}) {2}",
                                                    s_title, content, bMatch));
                                            }

                                            if (bMatch)
                                            {
                                                return true;
                                            }
                                            // This break leaves only the retry loop, not the tab
                                            // loop, so a non-matching tab moves the search on to
                                            // its sibling.
                                            break;
                                        }
                                        else
                                        {
                                            UdpLog.log("Can not get WebBrowser interface, try again!");
                                            // A stop request is honored between retries, so a long
                                            // run of failed queries can still be cancelled within
                                            // about 150 ms.
                                            if (NativeMethods.IsStop())
                                            {
                                                return false;
                                            }
                                        }
                                    }

                                    
                                }
                                else
                                {
                                    UdpLog.log("Tab (" + name + ") has no invoke pattern");
                                }
                                // Checked after every tab so a stop takes effect before the next
                                // tab is clicked.
                                if (NativeMethods.IsStop())
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    
                }
                // Also checked after each frame, covering frames that had no tab row or no items.
                if (NativeMethods.IsStop())
                {
                    return false;
                }
            }
            // Reached when no tab in any frame matched; whichever tab was invoked last stays
            // selected and no earlier selection is put back.
            return false;
        }
        /// <summary>
        /// option is JSON that may hold sStartArgs and sBrowserPath; when it is missing or not
        /// valid JSON they stay empty. sBrowserPath may be a directory holding iexplore.exe or the
        /// path of the exe itself; otherwise the plain name is resolved through the system path.
        /// iTimeOut is not read.
        /// </summary>
        public static bool Create(int iTimeOut, string url, string option)
        {
            DateTime dtp = DateTime.Now;
            bool bCreateSuccess = false;
            String sStartArgs = "";
            //Parameters in JSON format
            try
            {
                // JObject.Parse throws for a null or non-JSON option and the catch keeps the
                // default; a missing key gives null, which IsNullOrEmpty below treats the same as
                // an empty string.
                sStartArgs = JObject.Parse(option).Value<String>("sStartArgs");
                // String.Trim returns a new string, so this value keeps its whitespace.
                sStartArgs.Trim();
            }
            catch (Exception)
            {
            }
            String sBrowserPath = "";
            //Parameters in JSON format
            try
            {
                // Parsed a second time on its own so a bad sStartArgs cannot stop sBrowserPath
                // from being read, and the other way round.
                sBrowserPath = JObject.Parse(option).Value<String>("sBrowserPath");
                sBrowserPath.Trim();
            }
            catch (Exception)
            {
            }
            ///////////////////////////////////////////////////////////
            //  Create With Start Command LINE
            ///////////////////////////////////////////////////////////

            try
            {
                Process process = new Process();
                // The bare file name is the default; it is only replaced when sBrowserPath points
                // at an existing folder or file.
                process.StartInfo.FileName = "iexplore.exe";

                if (!String.IsNullOrEmpty(sBrowserPath))
                {
                    if (Directory.Exists(sBrowserPath))
                    {
                        string sFilePath = sBrowserPath + "\\iexplore.exe";
                        // A folder that does not contain iexplore.exe is ignored silently and the
                        // default name is used instead.
                        if (File.Exists(sFilePath))
                        {
                            process.StartInfo.FileName = sFilePath;
                        }
                    }
                    else if (File.Exists(sBrowserPath))
                    {
                        process.StartInfo.FileName = sBrowserPath;
                    }
                }
                process.StartInfo.Arguments = "";
                if (!String.IsNullOrEmpty(sStartArgs))
                {
                    process.StartInfo.Arguments += " " + sStartArgs;
                }
                // The url is appended unquoted, so one with spaces reaches the browser as several
                // arguments.
                process.StartInfo.Arguments += " " + url;
                // Start throws when the file cannot be started, for example a missing exe, and the
                // catch leaves bCreateSuccess false so the COM route below is tried.
                process.Start();
                // A short pause after launch lets the window start appearing; the return value
                // does not wait for a page.
                Thread.Sleep(600);
                // Success here means only that the process started; the window and page may not
                // exist yet.
                bCreateSuccess = true;
            }
            catch (Exception)
            {
            }

            ///////////////////////////////////////////////////////////
            //  Create With Class SHDocVw.InternetExplorer
            ///////////////////////////////////////////////////////////

            if (!bCreateSuccess)
            {
                // The fallback creates a new IE instance through COM; it is used only when the
                // command-line launch threw.
                SHDocVw.InternetExplorer explorer = null;
                try
                {
                    explorer = new SHDocVw.InternetExplorerClass();
                    // A COM-created instance starts hidden, so Visible has to be set before
                    // navigating for the user to see it.
                    explorer.Visible = true;
                    // An empty or null url navigates to about:blank so the new window still shows
                    // a page.
                    if (String.IsNullOrEmpty(url))
                    {
                        Object oUrl1 = "about:blank";
                        Object oFlags = BrowserNavConstants.navBrowserBar;
                        Object oTargetFrameName = "_self";
                        // Type.Missing marks the optional post data and headers as not supplied in
                        // the variant-based Navigate2 call.
                        Object oPostDate = Type.Missing;
                        Object oHeaders = Type.Missing;
                        explorer.Navigate2(ref oUrl1, ref oFlags, ref oTargetFrameName, ref oPostDate, ref oHeaders);
                    }
                    else
                    {
                        Object oHeaders = Type.Missing;
                        Object oPostDate = Type.Missing;
                        Object oTargetFrameName = "_self";
                        // navBrowserBar is passed as the navigation flag and "_self" targets the
                        // instance's own window.
                        Object oFlags = BrowserNavConstants.navBrowserBar;
                        Object oUrl1 = url;
                        explorer.Navigate2(ref oUrl1, ref oFlags, ref oTargetFrameName, ref oPostDate, ref oHeaders);
                    }
                    // Only COMException is caught here; any other exception from the COM route
                    // reaches the caller.
                    bCreateSuccess = true;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                } 
            }
            // True when either route succeeded; the page may still be loading.
            return bCreateSuccess;
        }
        public static void Close(string option)
        {
            // Quit is called on the interface obtained for the frontmost IE frame; with no frame
            // or no interface the cached message is thrown.
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                it.Quit();
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }
        public static void Show(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // HWND is the browser's top-level window. SW_SHOWNORMAL restores a minimized or
                // maximized window first, so that SetForegroundWindow brings forward a visible
                // window.
                User32.ShowWindow((IntPtr)it.HWND, NativeMethods.SW_SHOWNORMAL);
                User32.SetForegroundWindow((IntPtr)it.HWND);
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        public static void Hide(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // SW_MINIMIZE minimizes the frame rather than hiding it, so the window stays on
                // the taskbar.
                User32.ShowWindow((IntPtr)it.HWND, NativeMethods.SW_MINIMIZE);
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        public static bool IsRunning(string option)
        {
            List<IntPtr> hwnds = null;
            // Unlike GetActiveTab this needs no browser interface, so a frame whose page cannot be
            // queried still counts as running.
            WindowHelper.FindProcessWindow("iexplore", "IEFrame", ref hwnds);
            // FindProcessWindow must fill hwnds; this line dereferences it as non-null.
            return hwnds.Count > 0;
        }

        /// <summary>
        /// Only resizes when bweb is false, and only the first IE frame whose browser interface can
        /// be obtained. The position is kept and width and height are outer window pixels.
        /// </summary>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            //SetWindowPos 窗口管理函数.  
            //hWnd:窗口句柄. hWndInsertAfter:Z顺序的句柄,可以设为以下值:  
            //   HWND_BOTTOM Places the window at the bottom of the Z order. If the hWnd parameter identifies a topmost window, the window loses its topmost status and is placed at the bottom of all other windows.   
            //   HWND_NOTOPMOST Places the window above all non-topmost windows (that is, behind all topmost windows). This flag has no effect if the window is already a non-topmost window.   
            //   HWND_TOP Places the window at the top of the Z order.   
            //   HWND_TOPMOST Places the window above all non-topmost windows. The window maintains its topmost position even when it is deactivated.   
  
          //X:窗口在父窗口中的左边位置. Y:窗口在父窗口中的上边位置.   
          //cx:窗口新的宽度.    
          //cy:窗口新的高度.   
          //SetWindowPosFlags:窗口调整的选项.  
  
            if (!bweb)
            {
                // Walks the Z order from the top in the same way as GetActiveTab, but keeps going
                // past frames whose interface cannot be obtained.
                IntPtr hwnd = NativeMethods.GetTopWindow(IntPtr.Zero);
                while (hwnd != IntPtr.Zero)
                {
                    //Get Win Class
                    StringBuilder className = new StringBuilder(512);
                    NativeMethods.GetClassName(hwnd, className, 512);

                    if (className.ToString() == "IEFrame")
                    {
                        //Get Win Process Name
                        int processId = 0;
                        NativeMethods.GetWindowThreadProcessId(hwnd, ref processId);
                        Process process = Process.GetProcessById(processId);
                        if (process.ProcessName == "iexplore")
                        {
                            // The interface is fetched only as a check that this frame hosts a
                            // reachable browser; the resize itself works on the handle.
                            var explore = GetWebBrowserFromHandle(hwnd);
                            if (explore != null)
                            {
                                // X and Y of 0 are ignored because of SWP_NOMOVE. The insert-after
                                // value 0 is HWND_TOP and SWP_NOZORDER is not set, so the frame is
                                // also raised to the top; SWP_NOOWNERZORDER leaves its owner
                                // windows in place.
                                NativeMethods.SetWindowPos(hwnd, 0, 0, 0, width, height,
                                    NativeMethods.SetWindowPosFlags.SWP_NOMOVE
                                    | NativeMethods.SetWindowPosFlags.SWP_NOOWNERZORDER);
                                // Only one frame is resized, the topmost one that passed the
                                // interface check.
                                break;
                            }
                        }
                    }
                    hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
                }
            }
        }

        public static void GoForward(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // Moves the frontmost frame's page one step forward in history; when there is no
                // forward entry the COM call fails and the resulting COMException reaches the
                // caller.
                it.GoForward();
                return;
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        public static void GoBack( string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // Same pattern as GoForward, one step back in history; it fails the same way when
                // there is no earlier entry.
                it.GoBack();
                return;
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        public static void Refresh(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // Reloads the page of the frontmost IE frame; it does not wait for the reload to
                // finish.
                it.Refresh();
                return;
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }


        static public void Stop(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {

                // Cancels whatever navigation or download the frontmost frame has pending.
                it.Stop();
                return;
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        /// <summary>
        /// All three waits share one budget counted from entry: finding a tab, the page going idle
        /// before navigating, and the page loading after. Without sElement, or when it is empty,
        /// the result is 0. A JSON object is a single element, and the result is 1 if it appears. A
        /// JSON array is waited on until all items appear or time runs out, and the result is the
        /// 1-based index of the first one found. Invalid input returns 0.
        /// </summary>
        public static int GoURL(String sURL, bool bWait, String sElement, int iTimeOut, string option)
        {
            // Null and empty URLs are rejected before any waiting, so a bad URL fails at once
            // rather than after the timeout.
            if (sURL == null)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));
            }
            if (sURL.Length == 0)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));
            }
            // dtp is the single start time; every wait below measures its elapsed time from here,
            // so the phases share one iTimeOut budget.
            DateTime dtp = DateTime.Now;
            IWebBrowser2 it = null;
            while (true)
            {
                DateTime dtt = DateTime.Now;
                TimeSpan dts = dtt.Subtract(dtp);
                // The timeout is checked before the first attempt, so an iTimeOut of 0 or less
                // never calls GetActiveTab and always ends in the exception below.
                if (dts.TotalMilliseconds >= iTimeOut)
                {
                    break;
                }
                // A stop request returns 0 quietly instead of throwing.
                if (NativeMethods.IsStop()) { return 0; }
                it = GetActiveTab();
                if (it != null)
                {
                    break;
                }
                // Polls four times per second; with iTimeOut 1000 about four lookups happen before
                // giving up.
                Thread.Sleep(250);
            }
            if (it == null)
            {
                // Only the tab lookup failing is an error; the later waits running out of time
                // just move on.
                throw new Exception(sGetActiveTabFailed);
            }
            // Waits for the current page to finish before navigating; if time runs out the loop
            // ends and navigation goes ahead anyway.
            while (true)
            {
                DateTime dtt = DateTime.Now;
                TimeSpan dts = dtt.Subtract(dtp);
                if (dts.TotalMilliseconds >= iTimeOut)
                {
                    break;
                }
                if (NativeMethods.IsStop()) { return 0; }
                // Both COMPLETE and not Busy are required here, which is stricter than the
                // after-navigation check below.
                if (it.ReadyState == (SHDocVw.tagREADYSTATE.READYSTATE_COMPLETE) && !it.Busy)
                {
                    break;
                }
                Thread.Sleep(250);
            }
            // sURL is already known to be non-null and non-empty here, and the result of Trim is
            // discarded, so these lines never change the URL.
            if (sURL == null) { sURL = "about:blank"; }
            sURL.Trim();
            if (String.IsNullOrEmpty(sURL))
            {
                sURL = "about:blank";
            }
            // Navigate2 takes its arguments as ref objects, so each value is boxed into an Object
            // variable first.
            Object oUrl1 = sURL;
            Object oFlags = BrowserNavConstants.navBrowserBar;
            Object oTargetFrameName = "_self";
            // Null post data and headers send a plain GET with no extra headers.
            Object oPostDate = null;
            Object oHeaders = null;
            // Navigate2 returns as soon as navigation starts; loading happens asynchronously,
            // which is why the readiness poll follows.
            it.Navigate2(ref oUrl1, ref oFlags, ref oTargetFrameName, ref oPostDate, ref oHeaders);
            // Without bWait the method returns right after starting navigation and sElement is
            // never checked.
            if (!bWait)
            {
                return 0;
            }
            // This wait uses what is left of the same budget; e.g. with iTimeOut 10000 and 3000 ms
            // already spent in the phases above, at most 7000 ms remain.
            while (true)
            {
                DateTime dtt = DateTime.Now;
                TimeSpan dts = dtt.Subtract(dtp);
                if (dts.TotalMilliseconds >= iTimeOut)
                {
                    break;
                }
                if (NativeMethods.IsStop()) { return 0; }
         
                // Logs the ready state on every poll so the load progress can be followed.
                UdpLog.log("GoURL " + it.ReadyState);
                //根据测试数据,.net尽管在23.2.1.2 使用DocumentComplete但该值并未能准确检测页面加法完成。
                //状态变化顺序为 Uninitialized -Loading-Loaded-Interactive-Complete
                if ((it.ReadyState == (SHDocVw.tagREADYSTATE.READYSTATE_COMPLETE)
                    || it.ReadyState == (SHDocVw.tagREADYSTATE.READYSTATE_INTERACTIVE))
                    && !it.Busy)
                {
                    break;
                }
                Thread.Sleep(250);
            }
            // A stop during the last poll is checked again here so no element search begins after
            // it.
            if (NativeMethods.IsStop()) { return 0; }
            DateTime dt = DateTime.Now;
            TimeSpan ts = dt.Subtract(dtp);
            // If the budget is already used up no element check is made and 0 is returned; e.g.
            // iTimeOut 5000 and the page ready at 5100 ms gives 0.
            if (ts.TotalMilliseconds < iTimeOut)
            {
                if (sElement == null) { return 0; }
                if (sElement.Length == 0) { return 0; }
                try
                {
                    JObject jobjPara = null;
                    bool bJSON = false;
                    try
                    {
                        // JObject.Parse throws for a JSON array or for non-JSON text, which clears
                        // bJSON and lets the array branch try next.
                        jobjPara = JObject.Parse(sElement);
                        if (jobjPara != null)
                        {
                            bJSON = true;
                        }
                    }
                    catch (Exception)
                    {
                        bJSON = false;
                    }
                    if (bJSON && jobjPara != null)
                    {
                        // An empty object {} has no values and returns 0 without searching.
                        if (!(jobjPara.HasValues))
                        {
                            return 0;
                        }
                        bool bDetected = false; //检测标识
                        // One UiElementAuto is created and reused for every poll.
                        UiElementAuto uia = new UiElementAuto();
                        do
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            dt = DateTime.Now;
                            ts = dt.Subtract(dtp);
                            if (ts.TotalMilliseconds > iTimeOut)
                            {
                                break; //超时
                            }
                            if (!bDetected)
                            {
                                // The original sElement text, not the parsed object, is handed to
                                // Exists, so UiElementAuto does its own parsing.
                                bDetected = uia.Exists(sElement, null);
                            }
                            // The sleep runs even on the poll that finds the element, so a success
                            // returns about 250 ms after detection.
                            Thread.Sleep(250);
                        } while (!bDetected);
                        if (bDetected)
                        {
                            return 1;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    // JArray.Parse throws for anything that is not an array, and the outer catch
                    // turns that into 0.
                    JArray arrPara = JArray.Parse(sElement);
                    if (arrPara != null && arrPara.Count > 0)
                    {
                        // One flag per array item; new bool arrays already start false, so the
                        // loop below only makes that explicit.
                        bool[] bDetected = new bool[arrPara.Count];
                        for (int cc = 0; cc < bDetected.Length; cc++)
                        {
                            bDetected[cc] = false;
                        }
                        UiElementAuto ugaDetectElement = new UiElementAuto();
                        bool bAnyMissing = false;
                        do
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            dt = DateTime.Now;
                            ts = dt.Subtract(dtp);
                            if (ts.TotalMilliseconds > iTimeOut)
                            {
                                break; //超时
                            }
                            for (int cc = 0; cc < arrPara.Count; cc++)
                            {
                                if (!bDetected[cc])
                                {
                                    // Each item is passed as its own JSON text, and an item found
                                    // once is not searched again on later polls.
                                    bDetected[cc] = ugaDetectElement.Exists(arrPara[cc].ToString(), null);
                                }
                            }
                            // bAnyMissing is true while some item is still
                            // missing; it drives the loop.
                            bAnyMissing = false;
                            for (int cc = 0; cc < bDetected.Length; cc++)
                            {
                                if (!bDetected[cc])
                                {
                                    bAnyMissing = true;
                                    break;
                                }
                            }
                            Thread.Sleep(250);
                        } while (bAnyMissing);
                        // Scans flags in array order, so the result is the lowest found index, not
                        // the earliest in time: if item 3 appears before item 2 and both are
                        // found, 2 is returned.
                        for (int cc = 0; cc < bDetected.Length; cc++)
                        {
                            if (bDetected[cc])
                            {
                                return cc + 1;
                            }
                        }
                        // Reached when none of the items was found before the timeout or a stop.
                        return 0;
                    }
                }
                catch (Exception)
                {
                    // Any exception during parsing or element search, including one from
                    // UiElementAuto, becomes 0 instead of reaching the caller.
                    return 0;
                }
            }
            // Also reached when the array is empty, e.g. sElement "[]".
            return 0;
        }

        /// <summary>
        /// Same waits as GoURL without navigating, but for an array it returns 1 only when every
        /// item was found, and 0 otherwise.
        /// </summary>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            // Same shared start time as GoURL; the tab lookup, the idle wait and the element
            // checks all draw on one iTimeOut.
            DateTime dtp = DateTime.Now;
            IWebBrowser2 it = null;
            while (true)
            {
                DateTime dtt = DateTime.Now;
                TimeSpan dts = dtt.Subtract(dtp);
                if (dts.TotalMilliseconds >= iTimeOut)
                {
                    break;
                }
                // A stop request during the tab lookup returns 0 rather than throwing.
                if (NativeMethods.IsStop()) { return 0; }
                it = GetActiveTab();
                if (it != null)
                {
                    break;
                }
                Thread.Sleep(250);
            }
            if (it == null)
            {
                // Throws only when no tab was found in time; a page still loading at the timeout
                // falls through to the element phase.
                throw new Exception(sGetActiveTabFailed);
            }
            while (true)
            {
                DateTime dtt = DateTime.Now;
                TimeSpan dts = dtt.Subtract(dtp);
                if (dts.TotalMilliseconds >= iTimeOut)
                {
                    break;
                }
                if (NativeMethods.IsStop()) { return 0; }
                UdpLog.log("WaitPage " + it.ReadyState);
                // Requires COMPLETE and not Busy, the same condition GoURL uses before it
                // navigates.
                if (it.ReadyState == (SHDocVw.tagREADYSTATE.READYSTATE_COMPLETE) && !it.Busy)
                {
                    break;
                }
                Thread.Sleep(250);

            }
            // A stop raised during the last poll is caught here before any element search.
            if (NativeMethods.IsStop()) { return 0; }
            //根据检查元素结果判断。
            DateTime dt = DateTime.Now;
            TimeSpan ts = dt.Subtract(dtp);
            // If the load wait used up the whole budget, 0 is returned with no element check.
            if (ts.TotalMilliseconds < iTimeOut)
            {
                if (sElement == null) { return 0; }
                if (sElement.Length == 0) { return 0; }
                try
                {
                    JObject jobjPara = null;
                    bool bJSON = false;
                    try
                    {
                        jobjPara = JObject.Parse(sElement);
                        if (jobjPara != null)
                        {
                            bJSON = true;
                        }
                    }
                    catch (Exception)
                    {
                        bJSON = false;
                    }
                    if (bJSON && jobjPara != null)
                    {
                        // An empty JSON object returns 0 at once, as in GoURL.
                        if (!(jobjPara.HasValues))
                        {
                            return 0;
                        }
                        bool bDetected = false; //检测标识
                        UiElementAuto ugaDetectElement = new UiElementAuto();
                        do
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            dt = DateTime.Now;
                            ts = dt.Subtract(dtp);
                            if (ts.TotalMilliseconds > iTimeOut)
                            {
                                break; //超时
                            }
                            if (!bDetected)
                            {
                                // Exists is called only until the first success, then the loop
                                // exits on its next test.
                                bDetected = ugaDetectElement.Exists(sElement, null);
                            }
                            Thread.Sleep(250);
                        } while (!bDetected);
                        if (bDetected)
                        {
                            return 1;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    // A non-array, non-object string makes JArray.Parse throw, and the catch below
                    // returns 0.
                    JArray arrPara = JArray.Parse(sElement);
                    if (arrPara != null && arrPara.Count > 0)
                    {
                        bool[] bDetected = new bool[arrPara.Count];
                        for (int cc = 0; cc < bDetected.Length; cc++)
                        {
                            bDetected[cc] = false;
                        }
                        UiElementAuto ugaDetectElement = new UiElementAuto();
                        bool bAnyMissing = false;
                        do
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            dt = DateTime.Now;
                            ts = dt.Subtract(dtp);
                            if (ts.TotalMilliseconds > iTimeOut)
                            {
                                break; //超时
                            }
                            // Unfound items are checked again on each poll; found ones keep their
                            // true flag.
                            for (int cc = 0; cc < arrPara.Count; cc++)
                            {
                                if (!bDetected[cc])
                                {
                                    bDetected[cc] = ugaDetectElement.Exists(arrPara[cc].ToString(), null);
                                }
                            }
                            bAnyMissing = false;
                            for (int cc = 0; cc < bDetected.Length; cc++)
                            {
                                if (!bDetected[cc])
                                {
                                    bAnyMissing = true;
                                    break;
                                }
                            }
                            Thread.Sleep(250);
                        } while (bAnyMissing);
                        // All items must be found: e.g. three items with two found returns 0, all
                        // three found returns 1.
                        for (int cc = 0; cc < bDetected.Length; cc++)
                        {
                            if (!bDetected[cc])
                            {
                                return 0;
                            }
                        }
                        return 1;
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// The download runs on a task, and the callback records its latest message and state. When
        /// bSync is set the call waits up to iTimeOut ms, then throws if the state is still ERROR
        /// (timeout if no message came) or DOWNLOADING. When bSync is not set it returns at once
        /// and failures are not reported.
        /// </summary>
        public static void Download(String sURL, String sFile, bool bSync, int iTimeOut, string option)
        {
            // The state starts as ERROR with no message, so if the callback never fires before the
            // wait ends the timeout message is thrown.
            int code = HttpFileDownload.ERROR;
            String res = null;
            // The callback runs on the download task's thread and overwrites both values on each
            // call, so only the most recent message and state are examined.
            HttpFileDownload.notify nt = (msg, state) =>
            {
                res = msg;
                code = state;
            };
            bool bsuc = false;
            // The download runs on a separate task so that bSync can bound it with a timeout.
            Task downloadTask = new Task(() =>
            {
                bsuc = HttpFileDownload.DeownloadFile(sFile, sURL, nt);
            });
            // Started right away on the thread pool; in async mode the method returns with the
            // download still running.
            downloadTask.Start();

            if (bSync)
            {
                // Wait returns false on timeout without cancelling the task, so a download still
                // running goes on after this method throws. If the task itself threw, Wait raises
                // an AggregateException first.
                downloadTask.Wait(iTimeOut);
                // ERROR with no message means the callback never reported; ERROR with a message
                // appends that message to the localized error text.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileTimeOut"));
                    }
                    else
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileErr") + res);
                    }
                }
                else if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "FileIsDownloading"));
                }
            }
        }
        public static string GetHTML(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                var doc = it.Document as mshtml.IHTMLDocument2;

                if (doc != null)
                {
                    // The parent of body is the root html element, so its outerHTML is the whole
                    // markup from the html tag inward, without the doctype.
                    return doc.body.parentElement.outerHTML;
                }
                else
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
                }

            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }
        public static string GetURL(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // LocationURL is the address of the frontmost frame's current page.
                return it.LocationURL;
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }

        }

        public static string GetTitle(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                // The HTML document title is preferred; LocationName is used when the document is
                // not an HTML document.
                var doc = it.Document as mshtml.IHTMLDocument2;
                if (doc != null)
                {
                    return doc.title;
                }
                else
                {
                    return it.LocationName;
                }
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        public static string GetCookies(string option)
        {
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                var doc = it.Document as mshtml.IHTMLDocument2;
                if (doc != null)
                {
                    // A null cookie string returns "" rather than an empty JSON object.
                    if (doc.cookie != null)
                    {
                        // Cookies are split on ';' and then at the first '=', so a value may
                        // contain '='. Duplicate names keep the last value.
                        // Only cookies visible to script through document.cookie are returned.
                        String[] cookies = doc.cookie.Split(';');
                        ///////////////////////////////////////////
                        JObject jobject = new JObject();
                        for (int cc = 0; cc < cookies.Length; cc++)
                        {
                            // Splits into at most two parts, e.g. " sid=a=b" gives name "sid"
                            // after trimming and value "a=b"; the value keeps any spaces.
                            String[] kv = cookies[cc].Split(new char[] { '=' }, 2);
                            if (kv == null) { continue; }
                            // Pieces without '=' are skipped, so an empty cookie string yields
                            // "{}".
                            if (kv.Length != 2) { continue; }
                            // The indexer overwrites, so a name seen twice keeps its later value.
                            jobject[kv[0].Trim()] = kv[1];
                        }
                        // Returns indented JSON text, e.g. {"sid": "a=b"}.
                        return jobject.ToString();
                    }
                    return "";
                }
                else
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
                }
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        /// <summary>
        /// cookie is a JSON object of name to value, and each pair is assigned through
        /// document.cookie separately. With no expires attribute these are session cookies. The
        /// attribute-free form sets them for the current path and domain.
        /// </summary>
        public static void SetCookies(string cookie, string option)
        {
            /* 会话期间永久有效cookie，去掉[ ; expires ]项；
             */
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                var doc = it.Document as IHTMLDocument2;
                // A page whose document is not HTML cannot take cookies and is reported as a COM
                // error.
                if (doc == null)
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
                }
                // Null or empty input assigns null to document.cookie and returns without parsing.
                if (String.IsNullOrEmpty(cookie))
                {
                    doc.cookie = null;
                    return;
                }
                // Invalid JSON or a JSON array makes Parse throw, and that exception reaches the
                // caller unchanged.
                JObject cookies = JObject.Parse(cookie);
                if (cookies != null)
                {
                    // An empty object {} takes the same null assignment as empty input.
                    if (!(cookies.HasValues))
                    {
                        doc.cookie = null;
                        return;
                    }
                    foreach (KeyValuePair<String, JToken> kv in cookies)
                    {
                        String key = (kv.Key);
                        // JToken.ToString on a string value returns it unquoted; objects or arrays
                        // would be written as JSON text.
                        String value = ((kv.Value).ToString());
                        // Each assignment to document.cookie sets one cookie, so pairs are written
                        // one at a time; e.g. {"sid":"abc","n":5} writes "sid=abc" and then "n=5".
                        doc.cookie = key + "=" + value;
                    }
                    return;
                }
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CookieParamInvalid"));
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }
        }

        /// <summary>
        /// Only the first IEFrame/iexplore window in Z order is captured. rect is an optional JSON
        /// object with x, y, width and height; null or empty captures the whole window.
        /// </summary>
        public static void ScreenShot(string path, String rect, string option)
        {
            // All checks on the path happen before any window is touched, so a bad path fails
            // without bringing IE to the front.
            if (String.IsNullOrEmpty(path))
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "InvalidParameter"));
            }
            string tmppath = "";
            try
            {
                // An existing folder given as the target is refused, since the image has to be
                // written as a file.
                if (Directory.Exists(path))
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DirPathInvalid"));
                }
                // A bare file name such as "shot.png" has an empty directory part and is rejected,
                // so the path must include a folder.
                string dirpath = Path.GetDirectoryName(path);
                if (String.IsNullOrEmpty(dirpath))
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "ParseDirPathFailed"));
                }
                if (!Directory.Exists(dirpath))
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DirNotExist"));
                }
                string ext = Path.GetExtension(path);
                // Only the presence of an extension is checked here; which image format results is
                // up to ImageHelper.CreateImg.
                if (String.IsNullOrEmpty(ext))
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "NeedImgFileExt"));
                }
                /* 验证是否有写权限 */
                string checkp = dirpath + "\\" + Guid.NewGuid().ToString() + ".txt";
                // Creating and deleting a file with a GUID name proves write access to the folder
                // before capturing; a denied create throws and reaches the caller.
                File.Open(checkp, FileMode.CreateNew).Close();
                File.Delete(checkp);
                /* 临时文件 随机不存在文件名称 */
                tmppath = dirpath + "\\" + Guid.NewGuid().ToString() + "." + ext;
                // The image is written to a temporary name in the same folder first and only moved
                // onto path after a successful capture.
                UdpLog.log("temp path " + tmppath);
            }
            catch (Exception)
            {
                // The rethrow keeps the original exception and its stack.
                throw;
            }


            /////////////////////////////////////////////////////////
            IntPtr hwnd = NativeMethods.GetTopWindow(IntPtr.Zero);
            // Same Z-order walk as GetActiveTab, but no browser interface is needed, only the
            // frame's handle.
            while (hwnd != IntPtr.Zero)
            {
                //Get Win Class
                StringBuilder className = new StringBuilder(512);
                NativeMethods.GetClassName(hwnd, className, 512);
                if (className.ToString() == "IEFrame")
                {
                    //Get Win Process Name
                    int processId = 0;
                    NativeMethods.GetWindowThreadProcessId(hwnd, ref processId);
                    Process process = Process.GetProcessById(processId);
                    if (process.ProcessName == "iexplore")
                    {
                        String errmsg = null;
                        // UI Automation and the capture run on a separate STA thread that is
                        // joined right away, so the call stays synchronous. Exceptions cannot
                        // cross the thread, so only their text is carried back in errmsg and
                        // rethrown here, which loses the original exception type.
                        Thread worker = new Thread(new ThreadStart((
                            () =>
                            {
                                try
                                {
                                    //获取浏览器坐标和在屏幕上的尺寸信息
                                    AutomationElement tgelement = AutomationElement.FromHandle(hwnd);
                                    if (tgelement == null)
                                    {
                                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementFailed"));
                                    }
                                    Object boundsValue = tgelement.GetCurrentPropertyValue(System.Windows.Automation.AutomationElement.BoundingRectangleProperty);
                                    // NotSupported is the UI Automation sentinel for a property
                                    // the element does not expose.
                                    if (boundsValue == System.Windows.Automation.AutomationElement.NotSupported)
                                    {
                                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementRectFailed"));
                                    }
                                    /*矩形区域大小是按照设备独立坐标值来判定的*/
                                    System.Windows.Rect rectElem = (System.Windows.Rect)boundsValue;

                                    // Bounds are truncated to whole pixels and then scaled by
                                    // 96/DPI. At 144 DPI a left edge of 300 becomes 300*96/144 =
                                    // 200. Multiplying before dividing keeps integer precision;
                                    // the result is what ImageHelper.CreateImg is given.
                                    Int32 iSLeft = (Int32)rectElem.Left;
                                    Int32 iSTop = (Int32)rectElem.Top;
                                    Int32 iSRight = (Int32)rectElem.Right;
                                    Int32 iSBottom = (Int32)rectElem.Bottom;

                                    // Only the horizontal DPI is read and applied to both axes.
                                    Int32 iDpi = ScreenDPI.DpiX;
                                    iSLeft = (iSLeft * 96) / iDpi;
                                    iSTop = (iSTop * 96) / iDpi;
                                    iSRight = (iSRight * 96) / iDpi;
                                    iSBottom = (iSBottom * 96) / iDpi;

                                    //截图，DirectShow方式无法在后台直接截图，无论是chrome还是IE浏览器。
                                    //只能自动最上层。
                                    WindowHelper.SetForegroundWindow(hwnd);
                                    // A negative result from ImageHelper.CreateImg marks failure;
                                    // -1 stays if no capture branch runs.
                                    int ires = -1;
                                    //截取全部
                                    if (rect == null || (rect != null && rect.Length == 0))
                                    {
                                        // Called with left, top, right and bottom in scaled
                                        // coordinates, not with a width and height.
                                        ires = ImageHelper.CreateImg(tmppath, iSLeft, iSTop, iSRight, iSBottom);
                                    }
                                    else
                                    {
                                        JObject jobjPara = JObject.Parse(rect);
                                        if (jobjPara != null && jobjPara.HasValues)
                                        {
                                            // A missing key gives 0 through Value<Int32>, so a
                                            // rect without width or height falls back to a full
                                            // capture.
                                            Int32 iScRectSX = jobjPara.Value<Int32>("x");
                                            Int32 iScRectSY = jobjPara.Value<Int32>("y");
                                            Int32 iScRectWidth = jobjPara.Value<Int32>("width");
                                            Int32 iScRectHeight = jobjPara.Value<Int32>("height");
                                            /*这里对截图大小进行绝对值比较，没有使用高度缩放*/
                                            if (iScRectSX < 0 || iScRectSY < 0 || iScRectWidth < 0 || iScRectHeight < 0)
                                            {
                                                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamIsMinus"));
                                            }
                                            // A zero width or height means the whole window, the
                                            // same as passing no rect.
                                            if (iScRectWidth == 0 || iScRectHeight == 0)
                                            {
                                                //截取全部
                                                ires = ImageHelper.CreateImg(tmppath, iSLeft, iSTop, iSRight, iSBottom);
                                            }
                                            else
                                            {
                                                //截取部分
                                                ires = ImageHelper.CreateImg(tmppath,
                                                    iSLeft + iScRectSX,
                                                    iSTop + iScRectSY,
                                                    iSLeft + iScRectSX + iScRectWidth - 1,
                                                    iSTop + iScRectSY + iScRectHeight - 1);
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamInvalid"));
                                        }
                                    }
                                    // On failure the temporary file is removed, and an error from
                                    // that delete is ignored so the capture error is the one
                                    // reported.
                                    if (ires < 0)
                                    {
                                        try
                                        {
                                            File.Delete(tmppath);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CreateScreenShotFiled") + path);
                                    }
                                    else
                                    {
                                        //替换目标文件
                                        try
                                        {
                                            // The target is deleted first because File.Move fails
                                            // if the destination exists. A failed delete is
                                            // ignored and surfaces as a failure of the move
                                            // instead.
                                            File.Delete(path);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        // Moving the finished temp file onto path means a failed
                                        // capture never leaves a partial image at the target.
                                        File.Move(tmppath, path);
                                    }
                                }
                                catch (Exception ee)
                                {
                                    // ToString keeps the type and stack trace in the text, so the
                                    // rethrown message includes them.
                                    errmsg = ee.ToString();
                                }
                            }
                            )));
                        // UI Automation is used from an STA thread here; the thread is created per
                        // call and ends when the capture is done.
                        worker.SetApartmentState(System.Threading.ApartmentState.STA);
                        worker.Start();
                        // Join blocks the caller until the capture finishes, so the method returns
                        // only after the file is in place or an error is known.
                        worker.Join();
                        if (errmsg != null)
                        {
                            throw new Exception(errmsg);
                        }
                        // Only the first IE frame in Z order is captured; later frames are never
                        // examined.
                        return;
                    }
                }
                hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
            }
            // Reached only when no IEFrame window owned by iexplore exists.
            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CreateScreenShotFiled") + path);
        }


        public static String GetScroll(string option)
        {
            /*IHTMLDocument2 , document.documentElement.scrollTop*/
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                var doc = it.Document as IHTMLDocument2;
                if (doc != null)
                {
                    // Reads the root html element, the parent of body, which holds document
                    // scrolling in standards mode.
                    var ele = doc.body.parentElement as IHTMLElement2;
                    if (ele != null)
                    {
                        JObject retObj = new JObject();
                        // The values are the pixel scroll offsets of the root element, returned as
                        // JSON such as {"ScrollLeft": 0, "ScrollTop": 350}.
                        retObj["ScrollLeft"] = ele.scrollLeft;
                        retObj["ScrollTop"] = ele.scrollTop;
                        return retObj.ToString();
                    }
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
                }
                // Thrown when the document is not an HTML document.
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
            }
            throw new Exception(sGetActiveTabFailed);
        }

        public static void SetScroll(String scroll, string option)
        {
            /*IHTMLDocument2 , document.documentElement.scrollTop*/
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                var doc = it.Document as IHTMLDocument2;
                if (doc != null)
                {
                    var ele = doc.body.parentElement as IHTMLElement2;
                    if (ele != null)
                    {
                        // Keys missing from the JSON default to 0, so setting only ScrollTop also
                        // scrolls back to the left edge.
                        Int32 setLeft=0,setTop=0;
                        // Parse throws for invalid JSON, which reaches the caller; an empty object
                        // leaves both offsets at 0 and scrolls to the top-left.
                        JObject jobjPara = JObject.Parse(scroll);
                        if (jobjPara != null && jobjPara.HasValues) {
                            if (jobjPara.ContainsKey("ScrollLeft"))
                            {
                                // Value<Int32> converts the token, so a numeric string such as
                                // "120" also works.
                                setLeft = jobjPara.Value<Int32>("ScrollLeft");
                            }
                            if (jobjPara.ContainsKey("ScrollTop"))
                            {
                                setTop = jobjPara.Value<Int32>("ScrollTop");
                            }
                        }
                        // Both offsets are always written, left first, e.g. {"ScrollTop":400}
                        // scrolls to (0, 400).
                        ele.scrollLeft = setLeft;
                        ele.scrollTop = setTop;
                        return;
                    }
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
                }
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));

            }
            throw new Exception(sGetActiveTabFailed);
        }
        /// <summary>
        /// bSync and option are not read; every call waits the same fixed time.
        /// </summary>
        public static string RunJS(String sScript, bool bSync, string option)
        {

            /* 尽管IHTMLDocument2 有exec方法可以执行JS但如果脚本很多
             * 则IE浏览器会卡住
             * 直接创建JS脚本，并返回其执行结果。
             * 由于IHTMLDocument2 返回值的类型是对象，如果是数组或者集合
             * 则调用IHTMLDocumentd中的#createElement("script")
             * 返回的页面对象操作并不会立即生效，中间加延时/
             */
            IWebBrowser2 it = GetActiveTab();
            if (it != null)
            {
                var doc = it.Document as IHTMLDocument2;
                if (doc != null)
                {
                    //脚本所在元素id,脚本中调用的函数,生成唯一的函数名称，防止函数重复导致异常
                    String strUID = "X" + Guid.NewGuid().ToString().Replace('-', 'X');
                    // A second, separate GUID names the wrapper function, so repeated calls never
                    // redefine a function from an earlier run on the same page.
                    String strEvalMethodName = "X" + Guid.NewGuid().ToString().Replace('-', 'X');
                    /*已经简化json.js 100行代码功能*/
                    String script = "function " + strEvalMethodName +
                        "(){" + WebBrowser.Properties.Resources.json_support +
                        "var _clientFunc = " + sScript + ";var _r = '';try {_r = _clientFunc();" +
                        "if (typeof(_r) === 'undefined') _r = '';" +
                        "var res = {isErr:false, result:_r};" +
                        "document.getElementById('" + strUID + "').setAttribute('value', JSON.stringify(res));" +
                        "return;} catch (ex) {_r = ex.toString();}var res = {isErr:true, result:_r};" +
                        "document.getElementById('" + strUID + "').setAttribute('value', JSON.stringify(res));" +
                        "return;}" + strEvalMethodName + "()";
                    // The wrapper takes sScript as a function expression, e.g. "function(){return
                    // 1+1;}", calls it inside try/catch and writes {isErr, result} as JSON into
                    // the hidden input; the json_support resource is placed in the function body
                    // ahead of it.
                    IHTMLElement ne = (IHTMLElement)(doc.createElement("input"));
                    if (ne == null)
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CreateHtmlElementFailed"));
                    }
                    /*在Body中添加一个隐藏元素，用于保存脚本返回值*/
                    ne.setAttribute("type", "hidden", 1);
                    // The starting value "init" is not valid JSON, which is how a script that has
                    // not written back yet shows up after the wait.
                    ne.setAttribute("value", "init", 1);
                    // The id lets the generated script find this exact input with getElementById.
                    ne.id = strUID;
                    IHTMLScriptElement ns = (IHTMLScriptElement)(doc.createElement("script"));
                    if (ns == null)
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CreateHtmlScriptElementFailed"));
                    }
                    ns.type = "text/javascript";
                    // The script text is the wrapper definition followed by a call to it, so it
                    // runs once as soon as the element is attached.
                    ns.text = script;
                    IHTMLDOMNode bodyNode = doc.body as IHTMLDOMNode;
                    //在DOM中生成节点。
                    bodyNode.appendChild(ne as IHTMLDOMNode);
                    // The input is appended before the script so that the element exists when the
                    // script looks it up by id.
                    bodyNode.appendChild(ns as IHTMLDOMNode);
                    // The script runs after it is appended, but its result lands in the hidden
                    // input only later, so this fixed one-second wait is the only sync point. A
                    // script that takes longer than this leaves the value at "init", which fails
                    // JSON parsing and is reported as a parse error.
                    Thread.Sleep(1000);
                    String strError = null;
                    String strRes = null;
                    // Reads the result back from the hidden input. The input and the script
                    // element are never removed, so each call adds two nodes to the page body.
                    string ssValue = (ne as IHTMLInputElement).value;
                    try
                    {
                        // "isErr" true becomes the thrown message, otherwise "result" is returned
                        // as JSON text, so a string result comes back with its quotes.
                        JObject jobjPara = JObject.Parse(ssValue);
                        // For a script returning 2 the stored text is {"isErr":false,"result":2}
                        // and "2" is returned; a string result "ok" comes back as "\"ok\"".
                        JToken jt = jobjPara.Value<JToken>("result");
                        // When the script threw, the result holds ex.toString() from JavaScript
                        // and becomes the text of the thrown exception.
                        if (jobjPara.Value<bool>("isErr"))
                        {
                            strError = (jt).ToString();
                        }
                        else
                        {
                            strRes = (jt).ToString();
                        }
                    }
                    catch (Exception)
                    {
                        // The raw input value is appended to the message, so a script that did not
                        // finish in time shows "init" here.
                        strError = Plugin.GetString("WebBrowser/EltaRen/", "JsonParseError") + ssValue;
                    }

                    if (strError != null)
                    {
                        throw new Exception(strError);
                    }
                    // Null is never returned from here on success: a script result of undefined is
                    // stored as an empty string.
                    return strRes;

                }
                else
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "COMError"));
                }
            }
            else
            {
                throw new Exception(sGetActiveTabFailed);
            }


        }
    }

}
