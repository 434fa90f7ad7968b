/*
 * Drives a running Firefox through one shared static FireFoxMessageClient, exposing static
 * operations for launching, binding, tab switching, window state, navigation, page waiting,
 * cookies, scrolling, screenshots and script execution. Most operations follow the same path:
 * check that a Firefox process is running, call Connect on the shared client, find the active tab
 * with GetActiveTab(-1), and then act on that tab or on its window. When a step fails, the method
 * throws a plain Exception whose message is a localized string from Plugin.GetString. Long waits
 * poll in 250 ms steps and end early when NativeMethods.IsStop returns true. Download works on its
 * own through HttpFileDownload, without the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows;
using System.IO;

using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using EltaRen;

namespace WebBrowserPlugin
{
    /// <summary>
    /// All members are static, so every caller in the process reaches the same mainClient object.
    /// Failures surface as thrown Exceptions carrying localized text. Bind, Create and SwitchTab
    /// either return true or throw, IsRunning can also return false, and the wait methods return
    /// integer match codes.
    /// </summary>
    public class FirefoxControl
    {
        private static readonly object _lock = new object();

        // 连接管理器
        private static FireFoxMessageClient mainClient = new FireFoxMessageClient();

        /// <summary>
        /// These message fields are computed once, when the class is first initialized; the first
        /// two insert the browser name Firefox into a template fetched with Plugin.GetString. Many
        /// methods reuse them as the text of the Exception they throw.
        /// </summary>
        static string sPluginNotActive = String.Format(Plugin.GetString("WebBrowser/EltaRen/", "BrowserPluginNotActive"), "Firefox");

        static string sPluginConnectFailed = String.Format(Plugin.GetString("WebBrowser/EltaRen/", "BrowserPluginConnectFailed"), "Firefox");

        /// <summary>
        /// Formatted with no arguments, so the fetched text serves as the whole message.
        /// </summary>
        static string sGetActiveTabIdFailed = String.Format(Plugin.GetString("WebBrowser/EltaRen/", "GetActiveTabIdFailed"));

        /// <summary>
        /// 绑定浏览器, 主要用于管理器没有退出, 连接重新连上的情况.
        /// </summary>
        /// <param name="iTimeout">绑定超时时间, 单位毫秒. </param>
        /// <returns>返回绑定成功或者失败. </returns>
        public static bool Bind(int iTimeout, string option)
        {
            // The clock starts before the running check, so every Connect attempt below is
            // measured against the single iTimeout.
            DateTime start = DateTime.Now;

            // Bind never launches Firefox; when IsFireFoxRunning reports no process, it throws at
            // once instead of waiting.
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            //wait end or timeout
            while ((System.DateTime.Now.Subtract(start).TotalMilliseconds) < (double)iTimeout)
            {
                // err is cleared at the top of each pass, so a loop that ends through a stop
                // request leaves err null and produces the timeout message rather than the connect
                // failure.
                err = null;

                if (NativeMethods.IsStop())
                {
                    break;
                }
                // Each attempt hands the full iTimeout to Connect. A true result returns at once;
                // a false one records the connect-failure text, and the next attempt follows with
                // no pause.
                if (mainClient.Connect(iTimeout))
                {
                    return true;
                }

                err = sPluginConnectFailed;
            }
            // err is null when the loop never ran or ended through IsStop, and holds the
            // connect-failure text when the deadline passed after a failed attempt. Example:
            // iTimeout 0 skips the loop entirely and throws the BindBrowserTimeOutEx message.
            if (err == null)
            {
                throw new Exception(String.Format(Plugin.GetString("WebBrowser/EltaRen/", "BindBrowserTimeOutEx"), "Firefox"));
            }
            else
            {
                throw new Exception(err);
            }
        }

        /// <summary>
        /// 新建浏览器;
        /// 启动浏览器;
        /// 启动后默认转到空白页
        /// </summary>
        /// <param name="url">浏览器启动后需要打开的页面, 如果为null, 则打开空白页 </param>
        /// <param name="opem">扩展参数(json格式) sStartArgs = 启动参数 </param>
        /// <returns> 成功, 返回true; 不成功, 返回false </returns>
        public static bool Create(int iTimeOut, string url, string option)
        {
            // The clock starts before the browser is launched, so the registry lookup, the process
            // start and the fixed sleeps all count against iTimeOut for the connection loop at the
            // end.
            DateTime start = DateTime.Now;
            string _StartArgs = "";
            // option is read as a JSON object. A null, malformed or non-object option, or a
            // missing sStartArgs key, is swallowed here and leaves the start arguments empty or
            // null; the launch code treats both alike through IsNullOrEmpty.
            try
            {
                JObject para = JObject.Parse(option);
                _StartArgs = para.Value<string>("sStartArgs");
            }
            catch(Exception ex)
            {
            }

            string _BrowserPath = null;
            // A null or empty sBrowserPath selects the registry search below. Any other value is
            // the only path tried, and it must name an existing file.
            try
            {
                JObject para = JObject.Parse(option);
                _BrowserPath = para.Value<string>("sBrowserPath");
            }
            catch (Exception ex)
            {
            }

            // runok records whether a process was started. It is the only thing checked before the
            // connection loop, so a process that starts and then exits at once still reaches that
            // loop.
            bool runok = false;
            if (string.IsNullOrEmpty(_BrowserPath))
            {
                // Parallel lists: index i of keys, subKeys and paths together name one registry
                // location and value. The first pass reads the App Paths entry for firefox.exe
                // from both the native and the Wow6432Node views of HKEY_LOCAL_MACHINE.
                List<RegistryKey> keys = new List<RegistryKey>();
                List<string> subKeys = new List<string>();
                List<string> paths = new List<string>();

                // 操作系统32位版本在64位操作系统中的路径 SOFTWARE\Wow6432Node
                keys.Add(Registry.LocalMachine); subKeys.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe"); paths.Add("Path");
                keys.Add(Registry.LocalMachine); subKeys.Add(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe"); paths.Add("Path");

                int keyTotalNumber = keys.Count;
                for (int i = 0; i < keyTotalNumber; i++)
                {
                    try
                    {
                        object regValue = null;
                        // RegistryHelp.GetRegQueryValue supplies the value through its out
                        // parameter, and only a string result is used. Any exception from the
                        // lookup or the launch is logged, and the next location is tried.
                        if (RegistryHelp.GetRegQueryValue(keys.ElementAt(i), subKeys.ElementAt(i), paths.ElementAt(i), out regValue))
                        {
                            if (regValue is string)
                            {
                                string browserPathname = regValue as string;
                                if (browserPathname != null)
                                {
                                    Process pro = new Process();
                                    // Every launch path starts Firefox on about:blank and appends
                                    // sStartArgs after one space. Example: sStartArgs "-x" gives
                                    // the argument line "about:blank -x".
                                    pro.StartInfo.Arguments = "about:blank";
                                    // if strting param needed, add it to here

                                    if (!string.IsNullOrEmpty(_StartArgs))
                                    {
                                        pro.StartInfo.Arguments += " " + _StartArgs;
                                    }

                                    UdpLog.log(pro.StartInfo.Arguments);

                                    // test here
                                    if (System.IO.Directory.Exists(browserPathname))
                                    {
                                        pro.StartInfo.FileName = browserPathname;
                                        pro.StartInfo.FileName += @"\firefox.exe";
                                        pro.Start();
                                        // WaitForInputIdle waits at most 5000 ms for the new
                                        // process to go idle. A fixed 600 ms pause follows, and
                                        // then the loop is left with runok set.
                                        pro.WaitForInputIdle(5000);
                                        System.Threading.Thread.Sleep(600);
                                        runok = true;
                                        break;
                                    }
                                    else if (System.IO.File.Exists(browserPathname))
                                    {
                                        pro.StartInfo.FileName = browserPathname;
                                        pro.Start();
                                        pro.WaitForInputIdle(5000);
                                        System.Threading.Thread.Sleep(600);
                                        runok = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UdpLog.log(ex.ToString());
                    }
                }

                // Fallback used only when neither App Paths entry started a process. It reads the
                // Mozilla Firefox key under HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER, each in the
                // native and Wow6432Node views. paths is not refilled because this pass reads
                // PathToExe instead.
                if (runok == false)
                {
                    keys.Clear();
                    subKeys.Clear();
                    //base reg
                    keys.Add(Registry.LocalMachine); subKeys.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
                    keys.Add(Registry.LocalMachine); subKeys.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");
                    keys.Add(Registry.CurrentUser); subKeys.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
                    keys.Add(Registry.CurrentUser); subKeys.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");


                    keyTotalNumber = keys.Count;
                    for (int i = 0; i < keyTotalNumber; i++)
                    {
                        // Kept outside the try so the catch can close a key that opened before
                        // GetSubKeyNames failed.
                        RegistryKey key_firefoxregpath = null;     //key of shell reg point
                        string[] s_firefoxver = null;

                        try
                        {
                            RegistryKey key_root = keys.ElementAt(i);

                            // OpenSubKey returns null for a missing key, and GetSubKeyNames then
                            // throws. An absent location is therefore logged and skipped through
                            // the catch below.
                            key_firefoxregpath = key_root.OpenSubKey(subKeys.ElementAt(i));
                            // find firefox version
                            s_firefoxver = key_firefoxregpath.GetSubKeyNames();
                        }
                        catch (Exception ex)
                        {
                            UdpLog.log(ex.ToString());
                            if (key_firefoxregpath != null)
                            {
                                key_firefoxregpath.Close();
                            }

                            continue;
                        }

                        RegistryKey key_firefoxpath = null;     //key_firefoxver\main    main reg point
                        string firefoxPath = null;
                        try
                        {
                            // The children of the Mozilla Firefox key are tried in enumeration
                            // order, each through Main\PathToExe, and the first non-empty value
                            // wins. A child without a Main subkey throws, which skips the
                            // remaining children of this root and moves on to the next root.
                            foreach (string verItem in s_firefoxver)
                            {
                                key_firefoxpath = null;
                                key_firefoxpath = key_firefoxregpath.OpenSubKey(verItem + @"\Main");
                                firefoxPath = key_firefoxpath.GetValue("PathToExe") as string;
                                // 主要是验证
                                key_firefoxpath.Close();

                                key_firefoxpath = null;
                                if (!string.IsNullOrEmpty(firefoxPath))
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            UdpLog.log(ex.ToString());

                            if (key_firefoxregpath != null)
                            {
                                key_firefoxregpath.Close();
                            }
                            if (key_firefoxpath != null)
                            {
                                key_firefoxpath.Close();
                            }

                            continue;
                        }

                        // The version key is closed on every way out of this iteration: here on
                        // success, and in each catch above before continue.
                        if (key_firefoxregpath != null)
                        {
                            key_firefoxregpath.Close();
                        }

                        // test here
                        try
                        {
                            // Only an existing file is launched. Unlike the App Paths pass there
                            // is no WaitForInputIdle here, only the 600 ms pause. A null or
                            // missing path makes File.Exists false, and the loop moves to the next
                            // root.
                            if (File.Exists(firefoxPath))
                            {
                                Process pro = new Process();
                                pro.StartInfo.Arguments = "about:blank";
                                // if strting param needed, add it to here

                                if (!string.IsNullOrEmpty(_StartArgs))
                                {
                                    pro.StartInfo.Arguments += " " + _StartArgs;
                                }
                                pro.StartInfo.FileName = firefoxPath;
                                pro.Start();
                                System.Threading.Thread.Sleep(600);
                                runok = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            UdpLog.log(ex.ToString());
                        }
                    }
                }
            }
            else
            {
                try
                {
                    // A caller-supplied sBrowserPath that is not an existing file leaves runok
                    // false, which ends in the RunBrowserFailedEx exception; the registry is not
                    // searched in that case.
                    if (File.Exists(_BrowserPath))
                    {
                        Process pro = new Process();
                        pro.StartInfo.Arguments = "about:blank";
                        // if strting param needed, add it to here

                        if (!string.IsNullOrEmpty(_StartArgs))
                        {
                            pro.StartInfo.Arguments += " " + _StartArgs;
                        }
                        pro.StartInfo.FileName = _BrowserPath;
                        pro.Start();
                        System.Threading.Thread.Sleep(600);
                        runok = true;
                    }
                }
                catch (Exception ex)
                {
                    UdpLog.log(ex.ToString());
                }
            }
            // Failure to start any process is reported before any connection attempt.
            if (runok == false)
            {
                throw new Exception(String.Format(Plugin.GetString("WebBrowser/EltaRen/", "RunBrowserFailedEx"), "Firefox"));
            }
            string err = null;

            //wait end or timeout
            while ((System.DateTime.Now.Subtract(start).TotalMilliseconds) < (double)iTimeOut)
            {
                // Each pass clears err and then walks a chain: process running, Connect,
                // PluginReady, and an active tab id above zero. The first failing step stores its
                // message and the pass sleeps 250 ms. The last stored message is what the caller
                // sees once the deadline passes.
                err = null;

                if (NativeMethods.IsStop())
                {
                    break;
                }

                if (FireFoxMessageClient.IsFireFoxRunning()) // 检查浏览器是否在运行
                {
                    // Connect and PluginReady are each given the full iTimeOut rather than the
                    // time left, so a single pass is not bounded by the overall deadline.
                    if (mainClient.Connect(iTimeOut))
                    {
                        // 浏览器插件已加载
                        if (mainClient.PluginReady(iTimeOut))
                        {
                            // The tab that is active once the plugin answers is treated as the new
                            // browser's tab. url is sent to it only when non-empty, and true is
                            // returned without waiting for that navigation.
                            int iTabId = mainClient.GetActiveTab(-1);
                            if (iTabId > 0)
                            {
                                if ((url != null) && (url.Length > 0))
                                {
                                    mainClient.Navigation(iTabId, url);
                                }
                                return true;
                            }
                            else
                            {
                                err = sGetActiveTabIdFailed;
                            }
                        }
                        else
                        {
                            err = String.Format(Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailedEx"), "Firefox");
                        }
                    }
                    else
                    {
                        err = sPluginConnectFailed;
                    }
                }
                else
                {
                    err = sPluginNotActive;
                }

                System.Threading.Thread.Sleep(250); // 1/4s
            }

            // As in Bind, err is null only when the loop never ran or a stop request ended it
            // before any step failed, and then the RunBrowserTimeOutEx message is used.
            if (err == null)
            {
                throw new Exception(String.Format(Plugin.GetString("WebBrowser/EltaRen/", "RunBrowserTimeOutEx"), "Firefox"));
            }
            else
            {
                throw new Exception(err);
            }

        }
        /// <summary>
        /// 标签页切换  websocket版
        /// </summary>
        /// <param name="type">查找类型: url、title</param>
        /// <param name="content">查找的文本内容</param>
        /// <param name="option">是否前置（true，false）；精确查找(true,false)</param>
        /// <returns></returns>
        public static bool SwitchTab(string type, string content, string option)
        {
            // A fixed 12 s limit, used only for Connect. type is validated before the process
            // check, so an unsupported type throws even when Firefox is not running.
            int iTimeOut = 12000;
            if (type != "url" && type != "title")
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "NotSupportType"));
            }

            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            if (mainClient.Connect(iTimeOut))
            {
                // QueryTab receives the search text as its first argument for url and as its
                // second for title, with null in the other slot.
                JArray useTabids = null;//已经匹配成功的tab
                if (type == "url")
                {
                    useTabids = mainClient.QueryTab(content, null);
                }
                if (type == "title")
                {
                    useTabids = mainClient.QueryTab(null, content);
                }

                if (useTabids != null && useTabids.Count > 0)
                {
                    // When several tabs match, the first element of the returned array is used.
                    // Its window is focused before the tab itself is activated.
                    int tabId = (int)useTabids[0];
                    int windowId = mainClient.GetWindowId(tabId);

                    mainClient.SetWindowFocused(windowId, true);
                    mainClient.ActiveTab(tabId);

                    return true;
                }
                else
                {
                    // The type name is appended directly after the localized QueryTabFailed text.
                    // A null result and an empty array both lead here.
                    err = Plugin.GetString("WebBrowser/EltaRen/", "QueryTabFailed") + type;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 关闭浏览器;
        /// </summary>
        /// <param name="option"></param>
        public static void Close(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000; //2分钟
            if (mainClient.Connect(iTimeout))
            {
                // Only the active tab, found with GetActiveTab(-1), is handed to CloseTab. A tab
                // id of zero or below counts as failure and throws.
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    mainClient.CloseTab(iTabId);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 显示浏览器窗口;
        /// </summary>
        /// <param name="option"></param>
        public static void Show(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;//2分钟

            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // set window to normal state
                    int winid = mainClient.GetWindowId(iTabId);
                    // The window id comes from the active tab. Its state is set to normal first
                    // and focus is requested second; Hide sends minimized to the same
                    // SetWindowState call.
                    mainClient.SetWindowState(winid, "normal");
                    mainClient.SetWindowFocused(winid, true);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 隐藏浏览器窗口;
        /// </summary>
        /// <param name="option"></param>
        public static void Hide(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;  //2分钟
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // set window to minimized state
                    int winid = mainClient.GetWindowId(iTabId);
                    // Unlike Show, Hide requests no focus change; the active tab's window only
                    // receives the minimized state.
                    mainClient.SetWindowState(winid, "minimized");
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 检查浏览器是否为已启动;
        /// </summary>
        /// <param name="option"></param>
        public static bool IsRunning(string option)
        {
            // A missing Firefox process is the only case answered with false. A running process
            // whose connection fails throws instead.
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                return false;
            }

            string err = null;
            int iTimeout = 120000;  //2分钟
            if (mainClient.Connect(iTimeout))
            {
                return true;
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 设置浏览器大小
        /// </summary>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="bweb">true: 根据WEB页大小; false: 根据浏览器窗口大小 </param>
        /// <param name="option">扩展接口</param>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;

            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // The window holding the active tab receives width and height exactly as
                    // passed, with no DPI conversion in this method.
                    int winid = mainClient.GetWindowId(iTabId);
                    mainClient.SetWindowSize(winid, width, height);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 转到浏览器前进历史页面;
        /// </summary>
        /// <param name="option"></param>
        public static void GoForward(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;

            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // Navigation with a command string and a tab id sends that command. GoBack,
                    // Refresh and Stop use the same call with back, reload and stop, and the wait
                    // loops use it with isready. The integer result is ignored here.
                    mainClient.Navigation("forward", iTabId);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 转到浏览器后退页面;
        /// </summary>
        /// <param name="option"></param>
        public static void GoBack(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;

            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // Same call as GoForward with the back command; nothing waits for the
                    // resulting page.
                    mainClient.Navigation("back", iTabId);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 刷新浏览器;
        /// </summary>
        /// <param name="option"></param>
        public static void Refresh(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;

            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // The reload command is sent and not awaited, so WaitPage can follow to wait
                    // for the reloaded page.
                    mainClient.Navigation("reload", iTabId);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 停止浏览器工作;
        /// 与浏览器页面加载 "停止"按钮功能相似
        /// </summary>
        /// <param name="option"></param>
        public static void Stop(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // The stop command is sent to the active tab, and its result is ignored.
                    mainClient.Navigation("stop", iTabId);
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 转到浏览器某URL页面;
        /// </summary>
        /// <param name="sURL">待跳转的URL地址</param>
        /// <param name="bWait">是否等待加载完成</param>
        /// <param name="sElement">判断元素的HTML, 支持数组. 如果数组, 只要有一个出现, 即认为成功. 如果是null 或者 "", 查找body对象.
        /// 样例: {"id":"div_id"} </param>
        /// <param name="iTimeOut">超时时间, 毫秒 </param>
        /// <param name="option"></param>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            // Returns 0 when no element check applies or nothing was found, 1 when a single
            // element object was found, and the 1-based position of the first found entry when
            // sElement is an array. The page-ready wait and the element wait share one deadline.
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            if (sURL == null || sURL.Length == 0)
            {
                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));
            }

            // start is taken after the argument checks, so the Connect attempt, the ready wait and
            // the element search all draw on the same iTimeOut.
            DateTime start = DateTime.Now;
            string err = null;

            if (mainClient.Connect(iTimeOut))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // Only this branch navigates on the calling thread. Without bWait the
                    // navigation is queued on a Task and the method returns 0 at once.
                    if (bWait)
                    {
                        mainClient.Navigation(iTabId, sURL);

                        // 等待加载完成, 超时, 停止等待或 连接上.
                        while ((System.DateTime.Now.Subtract(start).TotalMilliseconds) < (double)iTimeOut)
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            // isready is polled every 250 ms. A result of 1 ends the wait; any
                            // other value keeps polling until the deadline or a stop request.
                            if (mainClient.Navigation("isready", iTabId) == 1)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(250); // 1/4s
                        }

                        // A stop request returns 0, whichever loop it interrupted.
                        if (NativeMethods.IsStop())
                        {
                            return 0;
                        }

                        //已经连上
                        if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) < (double)iTimeOut)
                        {
                            // Reached only with time left, so a page that never reported ready
                            // skips the element check and falls through to the final return 0. A
                            // null or empty sElement needs no element check and also returns 0.
                            if (sElement == null)
                            {
                                return 0;
                            }

                            if (sElement.Length == 0)
                            {
                                return 0;
                            }

                            //尝试解析json对象
                            JObject elementToken = null;
                            bool isJsonObj = false;

                            // Text that parses as a JSON object is the single-element form.
                            // Anything else, including an array, fails here and is tried below as
                            // an array. Text that is neither makes JArray.Parse throw out of this
                            // method.
                            try
                            {
                                elementToken = JObject.Parse(sElement);
                                if (elementToken != null)
                                {
                                    isJsonObj = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                isJsonObj = false;
                            }

                            if (isJsonObj && elementToken != null)
                            {
                                // An empty object such as {} has no values and skips the element
                                // wait, ending at the final return 0.
                                if (elementToken.HasValues)
                                {
                                    // UIElement
                                    string elementId = null;
                                    UiElementParser element = null;
                                    // UiElementParser wraps the whole sElement text. When it
                                    // yields no HTML token, element stays null and is never
                                    // queried, so the loop below runs until timeout or stop and
                                    // returns 0.
                                    UiElementParser parser = new UiElementParser(sElement);
                                    if (parser.GetHtmlToken() == null)
                                    {
                                        element = null;
                                    }
                                    else
                                    {
                                        element = parser;
                                    }
                                    while (true)
                                    {
                                        if (NativeMethods.IsStop())
                                        {
                                            break;
                                        }

                                        //已经超时?
                                        if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                        {
                                            break;
                                        }

                                        if (element != null && elementId == null)
                                        {
                                            // AnalysisJToken fills elementId through ref.
                                            // Non-empty text ends the loop after the 250 ms sleep
                                            // that follows, and the method then returns 1.
                                            mainClient.AnalysisJToken(element, iTabId, ref elementId);
                                            if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                            {
                                                break;
                                            }
                                        }
                                        System.Threading.Thread.Sleep(250); // 1/4s
                                        if (elementId != null && !String.IsNullOrEmpty(elementId))
                                        {
                                            break;
                                        }
                                        // elementId is reset each round, so the element is queried
                                        // again on every pass until it returns non-empty text.
                                        elementId = null;
                                    }

                                    //OK
                                    if ((elementId != null) && (!String.IsNullOrEmpty(elementId)))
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
                                // 支持多个目标，多级目标
                                JArray jsonToken = JArray.Parse(sElement);
                                if ((jsonToken != null) && (jsonToken.Count != 0))
                                {
                                    // Entries without an HTML selector stay null and are never
                                    // queried. Their elementIds slot stays null, which keeps waitall
                                    // true until the timeout.
                                    UiElementParser[] elements = new UiElementParser[jsonToken.Count];
                                    // Each array entry is serialized back to JSON text and gets
                                    // its own parser, so elements[i] lines up with jsonToken[i]
                                    // and with elementIds[i].
                                    for (int i = 0; i < jsonToken.Count; i++)
                                    {
                                        //UiElement
                                        UiElementParser parser = new UiElementParser(jsonToken[i].ToString());
                                        if (parser.GetHtmlToken() == null)
                                        {
                                            elements[i] = null;
                                        }
                                        else
                                        {
                                            elements[i] = parser;
                                        }
                                    }

                                    string[] elementIds = new string[jsonToken.Count];
                                    bool waitall;//是否需要继续等待未返回数组(任一符合条件退出等待->fase 全部符合才退出等待->true)
                                    do
                                    {
                                        if (NativeMethods.IsStop())
                                        {
                                            break;
                                        }

                                        //已经超时?
                                        if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                        {
                                            break;
                                        }

                                        // Each pass queries only the entries that have a parser
                                        // and a still-null id. The timeout break inside leaves
                                        // just this for loop; the do loop notices the deadline on
                                        // its next pass, after the sleep.
                                        for (int i = 0; i < jsonToken.Count; i++)
                                        {
                                            if (elements[i] != null && elementIds[i] == null)
                                            {
                                                mainClient.AnalysisJToken(elements[i], iTabId, ref elementIds[i]);
                                                if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // waitall stays true while any slot of elementIds is still
                                        // null, so the loop continues until every entry has
                                        // answered, with text or empty. An entry that answered
                                        // with an empty string is not asked again, because the
                                        // query guard above tests only for null.
                                        waitall = false;
                                        for (int i = 0; i < jsonToken.Count; i++)
                                        {
                                            if (elementIds[i] == null)
                                            {
                                                waitall = true;
                                                break;
                                            }
                                        }

                                        System.Threading.Thread.Sleep(250); // 1/4s

                                    } while (waitall);

                                    // The result is the 1-based index of the first entry whose
                                    // answer is non-empty. Example: with three entries where only
                                    // the second answered with text, the method returns 2; with
                                    // none, it returns 0.
                                    for (int i = 0; i < jsonToken.Count; i++)
                                    {
                                        if (!String.IsNullOrEmpty(elementIds[i]))
                                        {
                                            return i + 1;
                                        }
                                    }

                                    return 0;
                                }
                            }           // end Jarray

                        }
                    }
                    else
                    {
                        // later
                        Task t = new Task(() =>
                        {
                            mainClient.Navigation(iTabId, sURL);
                        });
                        t.Start();
                    }
                    // Reached after the no-wait branch, after a ready wait that ran out of time,
                    // and after an empty JSON object or an empty array.
                    return 0;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 页面等待;
        /// </summary>
        /// <param name="sElement">判断元素的HTML, 支持数组. 如果数组, 只要有一个出现, 即认为成功. 如果是null 或者 "", 查找body对象. </param>
        /// <param name="iTimeOut"></param>
        /// <param name="option"></param>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            // Runs the same ready wait and element search as GoURL, but on whatever page the
            // active tab already shows; no navigation is started.
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            DateTime start = DateTime.Now;
            string err = null;

            if (mainClient.Connect(iTimeOut))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // 等待加载完成, 超时, 停止等待或 连接上.
                    while ((System.DateTime.Now.Subtract(start).TotalMilliseconds) < (double)iTimeOut)
                    {
                        if (NativeMethods.IsStop())
                        {
                            break;
                        }
                        if (mainClient.Navigation("isready", iTabId) == 1)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(250); // 1/4s
                    }

                    if (NativeMethods.IsStop())
                    {
                        return 0;
                    }

                    //已经连上
                    if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) < (double)iTimeOut)
                    {
                        if (sElement == null)
                        {
                            return 0;
                        }

                        if (sElement.Length == 0)
                        {
                            return 0;
                        }

                        //尝试解析json对象
                        JObject elementToken = null;
                        bool isJsonObj = false;

                        try
                        {
                            elementToken = JObject.Parse(sElement);
                            if (elementToken != null)
                            {
                                isJsonObj = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            isJsonObj = false;
                        }

                        if (isJsonObj && elementToken != null)
                        {
                            if (elementToken.HasValues)
                            {
                                // UIElement
                                string elementId = null;
                                UiElementParser element = null;
                                UiElementParser parser = new UiElementParser(sElement);
                                if (parser.GetHtmlToken() == null)
                                {
                                    element = null;
                                }
                                else
                                {
                                    element = parser;
                                }
                                // Same loop shape as in GoURL: one query per pass while elementId
                                // is null, a 250 ms sleep, and then elementId is cleared unless it
                                // holds text.
                                while (true)
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }

                                    //已经超时?
                                    if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                    {
                                        break;
                                    }

                                    if (element != null && elementId == null)
                                    {
                                        mainClient.AnalysisJToken(element, iTabId, ref elementId);
                                        if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                        {
                                            break;
                                        }
                                    }
                                    System.Threading.Thread.Sleep(250); // 1/4s
                                    if (elementId != null && !String.IsNullOrEmpty(elementId))
                                    {
                                        break;
                                    }
                                    elementId = null;
                                }

                                //OK
                                if ((elementId != null) && (!String.IsNullOrEmpty(elementId)))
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
                            // Not a JSON object, so sElement is read as an array. Text that is
                            // neither makes JArray.Parse throw out of WaitPage.
                            JArray jsonToken = JArray.Parse(sElement);
                            if ((jsonToken != null) && (jsonToken.Count != 0))
                            {
                                UiElementParser[] elements = new UiElementParser[jsonToken.Count];
                                for (int i = 0; i < jsonToken.Count; i++)
                                {
                                    //UiElement
                                    UiElementParser parser = new UiElementParser(jsonToken[i].ToString());
                                    if (parser.GetHtmlToken() == null)
                                    {
                                        elements[i] = null;
                                    }
                                    else
                                    {
                                        elements[i] = parser;
                                    }
                                }

                                string[] elementIds = new string[jsonToken.Count];
                                bool waitall;//是否需要继续等待未返回数组(任一符合条件退出等待->fase 全部符合才退出等待->true)
                                do
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }

                                    //已经超时?
                                    if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                    {
                                        break;
                                    }

                                    for (int i = 0; i < jsonToken.Count; i++)
                                    {
                                        // AnalysisJToken writes straight into elementIds[i]
                                        // through ref, so an answer from one pass carries into the
                                        // next pass and into the final scan.
                                        if (elements[i] != null && String.IsNullOrEmpty(elementIds[i]))
                                        {
                                            mainClient.AnalysisJToken(elements[i], iTabId, ref elementIds[i]);
                                            if ((System.DateTime.Now.Subtract(start).TotalMilliseconds) > (double)iTimeOut)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    // An entry that answered with an empty string is unfound and
                                    // queried again; the wait ends as soon as any entry is found.
                                    waitall = true;
                                    for (int i = 0; i < jsonToken.Count; i++)
                                    {
                                        if (!String.IsNullOrEmpty(elementIds[i]))
                                        {
                                            waitall = false;
                                            break;
                                        }
                                    }

                                    System.Threading.Thread.Sleep(250); // 1/4s

                                } while (waitall);

                                // Example: with two entries where only the first returns text, the
                                // loop ends after that pass and 1 is returned. A timeout with no
                                // text anywhere gives 0.
                                for (int i = 0; i < jsonToken.Count; i++)
                                {
                                    if (!String.IsNullOrEmpty(elementIds[i]))
                                    {
                                        return i + 1;
                                    }
                                }

                                return 0;
                            }
                        }           // end Jarray

                    }
                    // Shared fallthrough: a ready wait that ran out of time, an empty JSON object
                    // and an empty array all return 0 rather than throwing.
                    return 0;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        // 保存url文件到指定文件
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // This method does not use Firefox or mainClient. code starts as
            // HttpFileDownload.ERROR and res as null, and the notify delegate overwrites both
            // whenever the download reports; the checks below read whatever they hold after the
            // wait.
            int code = HttpFileDownload.ERROR;
            string res = null;
            HttpFileDownload.notify nt = delegate (string msg, int state)
            {
                res = msg;
                code = state;
            };

            bool bsuc = false;
            // The download always runs on a Task; bSync only decides whether this method waits for
            // it.
            Task t = new Task(() =>
            {
                bsuc = HttpFileDownload.DeownloadFile(sFile, sURL, nt);
            });
            t.Start();

            if (bSync)
            {
                // Wait returns when the Task finishes or after iTimeOut ms, whichever comes first;
                // a download that is still running keeps going. Then ERROR with no message counts
                // as a timeout, ERROR with a message includes that message, DOWNLOADING throws a
                // still-downloading error, and any other state returns normally.
                t.Wait(iTimeOut);
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileTimeOut"));
                    }
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileErr") + res);
                }
                else if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "FileIsDownloading"));
                }
            }
        }

        /// <summary>
        /// 获取浏览器的网页源码(HTML格式)
        /// </summary>
        /// <param name="option"></param>
        public static string GetHTML(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }
            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // The root document id is fetched up to five times, with a 500 ms sleep after
                    // each empty answer, so at most 2.5 s of sleeping. If all five answers are
                    // empty, the empty id is still passed on to GetElementAttr.
                    String rootId = "";
                    int tryTimes = 5;
                    do
                    {
                        rootId = mainClient.GetRootDocment(iTabId);
                        if (rootId != "")
                        {
                            break;
                        }
                        tryTimes--;
                        Thread.Sleep(500);
                    } while (rootId == "" && tryTimes > 0);

                    // The outerhtml attribute of the root document is returned as the page source;
                    // GetURL and GetCookies read url and cookie from the same root id.
                    return mainClient.GetElementAttr(iTabId, rootId, "outerhtml");
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 获取浏览器当前正在访问的URL
        /// </summary>
        /// <param name="option"></param>
        public static string GetURL(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }
            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    String rootId = "";
                    int tryTimes = 5;
                    // Same five-try root lookup as GetHTML.
                    do
                    {
                        rootId = mainClient.GetRootDocment(iTabId);
                        if (rootId != "")
                        {
                            break;
                        }
                        tryTimes--;
                        Thread.Sleep(500);
                    } while (rootId == "" && tryTimes > 0);

                    // The url attribute of the root document is returned exactly as the client
                    // gives it.
                    return mainClient.GetElementAttr(iTabId, rootId, "url");
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 获取浏览器的标题
        /// </summary>
        /// <param name="option">扩展配置</param>
        /// <returns></returns>
        public static string GetTitle(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // No root-id lookup here: an empty element id is passed with the title
                    // attribute, just as SetCookies does with the cookie attribute.
                    return mainClient.GetElementAttr(iTabId, "", "title");
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 获取网站域名下的浏览器Cookies
        /// </summary>
        /// <param name="option"></param>
        public static string GetCookies(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    String rootId = "";
                    int tryTimes = 5;
                    do
                    {
                        // Same five-try root lookup as GetHTML.
                        rootId = mainClient.GetRootDocment(iTabId);
                        if (rootId != "")
                        {
                            break;
                        }
                        tryTimes--;
                        Thread.Sleep(500);
                    } while (rootId == "" && tryTimes > 0);

                    // The cookie text becomes a JSON object keyed by cookie name. Example: "a=1;
                    // b=x=y" splits on ';' into "a=1" and " b=x=y", and each piece splits on its
                    // first '=' only, giving {"a":"1","b":"x=y"}. Names are trimmed and values are
                    // not, pieces without '=' are dropped, and a repeated name keeps its last
                    // value.
                    string cookies = mainClient.GetElementAttr(iTabId, rootId, "cookie");
                    if (cookies != null)
                    {
                        string[] cookie = cookies.Split(';');
                        JObject obj = new JObject();
                        for (int i = 0; i < cookie.Length; ++i)
                        {
                            string[] temp = cookie[i].Split(new char[] { '=' }, 2);
                            if (temp != null && temp.Length == 2)
                            {
                                obj[temp[0].Trim()] = temp[1];
                            }
                        }
                        return obj.ToString();
                    }
                    else
                    {
                        // A null cookie string is the only case reported as
                        // GetBrowserCookiesFailed; an empty string yields an empty JSON object.
                        err = Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserCookiesFailed");
                    }
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 获设置网站域名下的浏览器Cookies
        /// </summary>
        /// <param name="option"></param>
        public static void SetCookies(string cookie, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    // A null or empty cookie argument, or an empty JSON object, is sent as one
                    // empty cookie value.
                    if (string.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(iTabId, "", "cookie", "");
                    }
                    else
                    {
                        // cookie must be a JSON object. Any other text makes JObject.Parse throw
                        // out of this method before any cookie is sent.
                        JObject obj = JObject.Parse(cookie);
                        if (obj != null)
                        {
                            if (!obj.HasValues)
                            {
                                mainClient.SetElementAttr(iTabId, "", "cookie", "");
                            }
                            else
                            {
                                // Each property goes out in its own SetElementAttr call as
                                // name=value, in object order. Example: {"a":"1","b":2} sends
                                // "a=1" and then "b=2". The value comes from JToken.ToString, so a
                                // nested object or array would be sent as JSON text.
                                IEnumerator<KeyValuePair<string, JToken>> enumerator = obj.GetEnumerator();
                                while (enumerator.MoveNext())
                                {
                                    string k = enumerator.Current.Key;
                                    string v = enumerator.Current.Value.ToString();
                                    mainClient.SetElementAttr(iTabId, "", "cookie", k + "=" + v);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CookieParamInvalid"));
                        }
                    }
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 对浏览器当前页面截屏保存为文件
        /// </summary>
        /// <param name="path">文件保存路径</param>
        /// <param name="rect">截屏位置 "{\"x\":0, \"y\":0, \"width\":0, \"height\":0}"</param>
        /// <param name="option">扩展配置</param>
        public static void ScreenShot(string path, string rect, string option)
        {
            // dpix is fixed at 96, so iZoom below is (96/96)*100 = 100 and dZoom is 100. Every
            // later scaling by dZoom/100 therefore only rounds to the nearest integer.
            float dpix = 96;

            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    String temppath = "";
                    bool bCheckPathSuc = false;

                    // All path checks run before the browser is touched: path must not be an
                    // existing folder, must have a parent folder that exists, and must carry a
                    // file extension.
                    try
                    {
                        // 取出临时文件
                        if (System.IO.Directory.Exists(path))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DirPathInvalid"));
                        }
                        String dir = System.IO.Path.GetDirectoryName(path);
                        if (String.IsNullOrEmpty(dir))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "ParseDirPathFailed"));
                        }
                        if (!System.IO.Directory.Exists(dir))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "DirNotExist"));
                        }

                        // 需要扩展文件名
                        String fileExt = System.IO.Path.GetExtension(path);
                        if (String.IsNullOrEmpty(fileExt))
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "NeedImgFileExt"));
                        }
                        else
                        {  
                            // Creating and then deleting a file with a new GUID name makes an
                            // unwritable folder fail here with the file-system exception. The
                            // capture goes to a second GUID-named temporary file in the same
                            // folder; GetExtension keeps its leading dot, so for shot.png the
                            // temporary name ends in "..png".
                            String lockPath = dir + "\\" + System.Guid.NewGuid().ToString() + ".txt";
                            System.IO.File.Open(lockPath, FileMode.CreateNew).Close();
                            System.IO.File.Delete(lockPath);
                            temppath = dir + "\\" + System.Guid.NewGuid().ToString() + "." + fileExt;
                            UdpLog.log("temp path " + temppath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The bare rethrow passes path errors out unchanged, whereas the later
                        // catch wraps its errors.
                        throw;
                    }

                    try
                    {
                        // 浏览器截屏
                        int iZoom = (int)((dpix / 96) * 100);
                        double dZoom = iZoom;

                        // The tab is activated and its window focused three times, with 250 ms
                        // pauses, about 750 ms in all, before any native window is inspected.
                        int iWindowId = mainClient.GetWindowId(iTabId);
                        //强制刷新TAB 信息
                        for (int i = 0; i < 3; ++i)
                        {
                            mainClient.ActiveTab(iTabId);
                            mainClient.SetWindowFocused(iWindowId, true);
                            Thread.Sleep(250);
                        }
     
                        List<IntPtr> wnds = new List<IntPtr>();
                        // WindowHelper.FindProcessWindow fills wnds with handles for the process
                        // name firefox and the class MozillaWindowClass. The list is used below
                        // both to raise windows and to test the foreground window.
                        WindowHelper.FindProcessWindow("firefox", "MozillaWindowClass", ref wnds);

                        //恢复不可见的主窗口
                        foreach (var item in wnds)
                        {
                            // Only windows whose style has the WS_VISIBLE bit set are brought to
                            // the front. The other Firefox windows of this class are left where
                            // they are.
                            if ((NativeMethods.GetWindowLong(item, NativeMethods.GWL.GWL_STYLE) & NativeMethods.WS_VISIBLE) == NativeMethods.WS_VISIBLE)
                            {
                                WindowHelper.SetForegroundWindow(item);
                            }
                        }
                        // The tab is activated and focused again after the native foreground
                        // calls, and only then is the foreground window read.
                        mainClient.ActiveTab(iTabId);
                        mainClient.SetWindowFocused(iWindowId, true);

                        // 取得前台窗口句柄
                        IntPtr hWnd = NativeMethods.GetForegroundWindow();

                        // If the foreground window is not in wnds, the capture stops. The message
                        // appends the handle in hexadecimal and the class name, which GetClassName
                        // reads into a 512-character buffer.
                        if (wnds.IndexOf(hWnd) < 0)
                        {
                            StringBuilder lpClassName = new StringBuilder(512);
                            NativeMethods.GetClassName(hWnd, lpClassName, 512);
                            throw new Exception(String.Format(Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotFrontWindow") + ", handle {0:X}, class {1}", hWnd, lpClassName));
                        }

                        //通过句柄获得AutomationElement
                        AutomationElement ElemTarget = AutomationElement.FromHandle(hWnd);
                        // The window rectangle comes from the UI Automation
                        // BoundingRectangleProperty of the element for hWnd. NotSupported is
                        // checked before the value is cast to Rect.
                        if (ElemTarget == null)
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementFailed"));
                        }

                        //获得元素的长宽等参数rectangle，建立一个长宽位置与其相等的图片image。
                        object objBoundingRect = ElemTarget.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        if (objBoundingRect == AutomationElement.NotSupported)
                        {
                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementRectFailed"));
                        }

                        Rect rectBounds = (Rect)objBoundingRect;

                        // 计算DPI比率
                        int iDpix = ScreenDPI.DpiX;
                        int iRectLeft = (int)rectBounds.Left;
                        iRectLeft = iRectLeft * 96 / iDpix;
                        iRectLeft = (int)(((double)iRectLeft * dZoom) / 100 + 0.5);

                        int iRectTop = (int)rectBounds.Top;
                        iRectTop = iRectTop * 96 / iDpix;
                        iRectTop = (int)(((double)iRectTop * dZoom) / 100 + 0.5);

                        int iRectRight = (int)rectBounds.Right;
                        iRectRight = iRectRight * 96 / iDpix;
                        iRectRight = (int)(((double)iRectRight * dZoom) / 100 + 0.5);

                        int iRectBottom = (int)rectBounds.Bottom;
                        iRectBottom = iRectBottom * 96 / iDpix;
                        iRectBottom = (int)(((double)iRectBottom * dZoom) / 100 + 0.5);

                        int iRetCode = -1;
                        // 截全屏
                        // 让浏览器位于前面, 这样才能截屏(2010_11_19)
                        WindowHelper.SetForegroundWindow(hWnd);
                        // No rect, an empty rect, or a rect with zero width or height captures the
                        // whole window rectangle. Negative fields throw RectParamIsMinus, and an
                        // empty JSON object throws RectParamInvalid.
                        if ((rect == null) || ((rect != null) && (rect.Length == 0)))
                        {
                            iRetCode = ImageHelper.CreateImg(temppath, iRectLeft, iRectTop, iRectRight, iRectBottom);
                        }
                        else
                        {
                            // 字符转json对象
                            JObject o_rect = JObject.Parse(rect);
                            if (o_rect != null)
                            {
                                if (o_rect.HasValues)
                                {
                                    int x = o_rect.Value<int>("x");
                                    int y = o_rect.Value<int>("y");
                                    int w = o_rect.Value<int>("width");
                                    int h = o_rect.Value<int>("height");

                                    if ((x < 0) || (y < 0) || (w < 0) || (h < 0))
                                    {
                                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamIsMinus"));
                                    }

                                    // 截全屏
                                    if ((w == 0) || (h == 0))
                                    {
                                        iRetCode = ImageHelper.CreateImg(temppath, iRectLeft, iRectTop, iRectRight, iRectBottom);
                                    }
                                    else
                                    {
                                        // x and y are offsets from the window rectangle's left and
                                        // top edges, and the right and bottom edges passed to
                                        // CreateImg are inclusive, hence the -1. Example: window
                                        // left 100, x 10 and w 200 give a left of 110 and a right
                                        // of 309.
                                        x = (int)(((double)x * dZoom) / 100 + 0.5);
                                        y = (int)(((double)y * dZoom) / 100 + 0.5);
                                        w = (int)(((double)w * dZoom) / 100 + 0.5);
                                        h = (int)(((double)h * dZoom) / 100 + 0.5);

                                        iRetCode = ImageHelper.CreateImg(temppath, iRectLeft + x, iRectTop + y, iRectLeft + x + w - 1, iRectTop + y + h - 1);
                                    }
                                }
                                else
                                {
                                    throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamInvalid"));
                                }
                            }
                            else
                            {
                                throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RectParamInvalid"));
                            }
                        }

                        // 删除临时矩形
                        if (iRetCode < 0)
                        {
                            try
                            {
                                System.IO.File.Delete(temppath);
                            }
                            catch (Exception ex)
                            {
                            }

                            throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "CreateScreenShotFiled") + path);
                        }

                        // Any existing file at path is deleted first, with errors ignored, because
                        // File.Move throws when the destination exists. If that delete failed, the
                        // Move exception surfaces through the catch below.
                        try
                        {
                            System.IO.File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                        }

                        System.IO.File.Move(temppath, path);
                    }
                    catch (Exception ex)
                    {
                        // Every failure inside the capture block, the localized ones included, is
                        // rethrown as a new Exception whose message is the full ex.ToString text,
                        // with type name and stack trace.
                        err = ex.ToString();
                        throw new Exception(err);
                    }
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 获得页面的滚动位置, 以像素点计量
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public static string GetScroll(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }
            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    JValue retToken = null;
                    //X轴滚动位置
                    string func_getx = "function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    retToken = (JValue)mainClient.ExecuteScript(iTabId, "", func_getx, "");
                    int x = 0;
                    if (retToken != null)
                    {
                        x = Convert.ToInt32(retToken.Value);
                    }

                    //Y轴滚动位置
                    string func_gety = "function(ele, input, tabId){return document.documentElement.scrollTop}";
                    retToken = (JValue)mainClient.ExecuteScript(iTabId, "", func_gety, "");
                    int y = 0;
                    if (retToken != null)
                    {
                        y = Convert.ToInt32(retToken.Value);
                    }

                    JObject scroll = new JObject();
                    scroll["ScrollLeft"] = x;
                    scroll["ScrollTop"] = y;
                    return scroll.ToString();
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 设置页面的滚动位置, 以像素点计量
        /// </summary>
        /// <param name="scroll"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        public static void SetScroll(string scroll, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }
            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    int scrollLeft = 0;
                    int scrollTop = 0;
                    // scroll is read as {"ScrollLeft":x,"ScrollTop":y}. A missing key, invalid
                    // JSON or a failed integer read leaves every axis not yet read at 0, so
                    // SetScroll("{}") scrolls to the top-left corner. The integers reach the
                    // script as decimal text in its input argument.
                    try
                    {
                        JObject obj = JObject.Parse(scroll);
                        if (obj != null && obj.HasValues)
                        {
                            if (obj.ContainsKey("ScrollLeft"))
                            {
                                scrollLeft = obj.Value<int>("ScrollLeft");
                            }
                            if (obj.ContainsKey("ScrollTop"))
                            {
                                scrollTop = obj.Value<int>("ScrollTop");
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    //X轴滚动位置
                    string func_setx = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    // The horizontal position is set before the vertical one, in two separate
                    // ExecuteScript calls.
                    mainClient.ExecuteScript(iTabId, "", func_setx, scrollLeft.ToString());

                    //Y轴滚动位置
                    string func_sety = "function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(iTabId, "", func_sety, scrollTop.ToString());
                    return;
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }

        /// <summary>
        /// 运行JavaScript脚本
        /// </summary>
        /// <param name="sScript">待运行的脚本命令, 字符串格式</param>
        /// <param name="bSync">是否同步执行,异步将一直告诉0 </param>
        /// <param name="option">扩展字段, 为json对象. 不同类型可以传递不同的参数.{ "sResult":"Text|Html|OuterHtml|Value", "wxResult":[
        /// {"wx":"windowX", "wy":"windowY", "cx":"dom.BoundingClientRect.Left", "cy":"dom.BoundingClientRect.Top", "width":"width", "height":"height"},
        /// {"wx":"windowX", "wy":"windowY", "cx":"dom.BoundingClientRect.Left", "cy":"dom.BoundingClientRect.Top", "width":"width", "height":"height"}
        /// ], dwFrameWindow:""}</param>
        /// <returns>返回执行结果</returns>
        public static string RunJS(string sScript, bool bSync, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string err = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                int iTabId = mainClient.GetActiveTab(-1);
                if (iTabId > 0)
                {
                    object retToken = null;
                    // The script text goes to ExecuteScript with element id "0" and empty input,
                    // whereas the scroll helpers pass an empty id. A non-null result is returned
                    // through ToString; a null result throws RunJSErr.
                    retToken = mainClient.ExecuteScript(iTabId, "0", sScript, "");
                    if (retToken != null)
                    {
                        return retToken.ToString();
                    }
                    else
                    {
                        throw new Exception(Plugin.GetString("WebBrowser/EltaRen/", "RunJSErr"));
                    }
                }
                else
                {
                    err = sGetActiveTabIdFailed;
                }
            }
            else
            {
                err = sPluginConnectFailed;
            }
            throw new Exception(err);
        }
    }
}
