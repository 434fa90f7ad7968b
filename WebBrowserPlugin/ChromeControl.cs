/*
 * Drives a running browser for automation callers through one shared static ChromeMessageClient.
 * Most commands follow the same path: check ChromeMessageClient.IsChromeRunning, call Connect on
 * the shared client, take the active tab id from GetActiveTab, then send tab, window, navigation,
 * attribute or script requests through that client. Failures become exceptions whose text comes
 * from EltaRen.Plugin.GetString; sErrInfo holds the last reason so the single throw at the end of
 * a method reports it. Create launches a browser process from a path in its option JSON or from
 * registry install entries, then polls until the processes, the extension link and an active tab
 * are ready. The long waits in Bind, Create, GoURL and WaitPage poll against a start time and stop
 * early when NativeMethods.IsStop returns true. Download uses HttpFileDownload on a background
 * task instead of the client, and ScreenShot combines client focus calls with Win32 window lookup
 * and UI Automation bounds.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Windows.Automation;
using System.Runtime.Remoting.Messaging;
using Image = System.Drawing.Image;
using Microsoft.Win32;

namespace WebBrowserPlugin
{
    public class ChromeControl
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// One client instance used by every command method except Download. Because it is static,
        /// whatever state it keeps is reused from one command to the next, and each command calls
        /// Connect on it again before sending requests.
        /// </summary>
        private static ChromeMessageClient mainClient = new ChromeMessageClient();
        /// <summary>
        /// Built once at type initialization with "Chrome" substituted into the format. Most
        /// commands throw it when IsChromeRunning reports false; IsRunning returns false instead.
        /// </summary>
        private static string sPluginNotActive = string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","BrowserPluginNotActive"), "Chrome");
        /// <summary>
        /// Thrown or recorded whenever mainClient.Connect returns false.
        /// </summary>
        private static string sPluginConnectFailed = string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserPluginConnectFailed"), "Chrome");
        /// <summary>
        /// Reported when GetActiveTab yields an id of zero or less. Every command that needs a tab
        /// treats such ids as failure.
        /// </summary>
        private static string sGetActiveTabIdFailed = string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","GetActiveTabIdFailed"));
        /// <summary>
        /// 绑定浏览器(connect)
        /// </summary>
        /// <param name="iTimeout">绑定超时时间,单位毫秒</param>
        /// <param name="option">绑定选项</param>
        public static bool Bind(int iTimeout, string option)
        {
            // Start time for the retry loop below, which runs while the elapsed milliseconds stay
            // under iTimeout.
            DateTime dtStart = System.DateTime.Now;

            // When IsChromeRunning reports false, Bind fails at once and does not wait for the
            // timeout.
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            // The method never returns false. It returns true on a successful Connect and
            // otherwise throws either the connect message or the timeout message.
            string sConnectErrInfo = null;

            while (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeout)
            {
                // Cleared at the start of each pass. A loop left through IsStop therefore ends
                // with null and reports the timeout message, even if an earlier attempt failed to
                // connect.
                sConnectErrInfo = null;

                if (NativeMethods.IsStop())
                {
                    break;
                }

                // Each attempt is given the whole iTimeout, not the time remaining before the
                // deadline.
                if (mainClient.Connect(iTimeout))
                {
                    return true;
                }

                // Kept only if the deadline passes right after this failed attempt. The next
                // attempt begins at once, with no pause in between.
                sConnectErrInfo = sPluginConnectFailed;

                continue;

            }

            // Null here means the loop never ran (iTimeout of zero or less) or was stopped by
            // IsStop. Either case is reported as a bind timeout.
            if (sConnectErrInfo == null)
            {
                throw new Exception(string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","BindBrowserTimeOutEx"), "Chrome"));
            }
            else
            {
                throw new Exception(sConnectErrInfo);
            }

        }

        /// <summary>
        /// 切换标签页到指定的标签页(activetab)
        /// </summary>
        /// <returns>成功或失败</returns>
        /// <param name="type">type: url,title 目标浏览器标签页判断方式：通过URL判断；通过标题判断</param>
        /// <param name="content">content: URL：网页URL；string: TITLE 网页标题</param>
        /// <param name="option">切换标签页选项</param>
        public static bool SwitchTab(string type, string content, string option)
        {
            // Fixed 12-second connect timeout. The caller cannot change it, and option is not
            // read.
            int iTimeout = 12000;

            // The comparison is exact and case-sensitive, so "URL" or "Title" is rejected with
            // NotSupportType.
            if(type != "url" && type != "title")
            {
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","NotSupportType"));
            }

            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            if (mainClient.Connect(iTimeout))
            {
                JArray jaIds = null;

                if (type == "url")
                {
                    // QueryTab takes the URL as its first argument and the title as its second.
                    // The unused one is passed as null.
                    jaIds = mainClient.QueryTab(content, null);
                }

                if(type == "title")
                {
                    jaIds = mainClient.QueryTab(null, content);
                }

                // When several tabs match, only the first id in the returned array is used. A null
                // or empty result leads to QueryTabFailed.
                if(jaIds!= null && jaIds.Count > 0)
                {
                    int iTabId = (int)jaIds[0];
                    // The window that holds the tab is found and focused first, and then the tab
                    // is activated inside it.
                    int iWindowId = mainClient.GetWindowId(iTabId);
                    mainClient.SetWindowFocused(iWindowId,true);
                    mainClient.ActiveTab(iTabId);

                    return true;
                }
                else
                {
                    // The requested type is appended to the message, so a failed title search ends
                    // in "title".
                    sErrInfo = EltaRen.Plugin.GetString("WebBrowser/EltaRen/","QueryTabFailed") + type;
                }

            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 新建浏览器(create)
        /// </summary>
        /// <returns>成功或失败</returns>
        /// <param name="iTimeOut">绑定超时时间(毫秒)</param>
        /// <param name="url">URL 链接地址(非必选)</param>
        /// <param name="option">新建浏览器选项</param>
        public static bool Create(int iTimeOut, string url, string option)
        {
            // Taken before the process is launched, so the time spent searching and launching
            // counts against iTimeOut for the readiness loop below.
            DateTime dtStart = System.DateTime.Now;

            //创建进程
            List<Microsoft.Win32.RegistryKey> lstRootKey = new List<RegistryKey>();
            // Three parallel lists read by the same index: entry i names hive lstRootKey[i],
            // subkey lstSubKey[i] and value name lstRealKey[i]. The uninstall (64-bit view),
            // uninstall and App Paths entries are listed under LocalMachine and then under
            // CurrentUser. The first entry that yields an existing path is launched.
            List<string> lstSubKey = new List<string>();
            List<string> lstRealKey = new List<string>();
            
            lstRootKey.Add(Microsoft.Win32.Registry.LocalMachine);
            lstSubKey.Add("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            lstRealKey.Add("InstallLocation");
            lstRootKey.Add(Microsoft.Win32.Registry.LocalMachine);
            lstSubKey.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            lstRealKey.Add("InstallLocation");
            lstRootKey.Add(Microsoft.Win32.Registry.LocalMachine);
            lstSubKey.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe");
            lstRealKey.Add("Path");

            lstRootKey.Add(Microsoft.Win32.Registry.CurrentUser);
            lstSubKey.Add("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            lstRealKey.Add("InstallLocation");
            lstRootKey.Add(Microsoft.Win32.Registry.CurrentUser);
            lstSubKey.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            lstRealKey.Add("InstallLocation");
            lstRootKey.Add(Microsoft.Win32.Registry.CurrentUser);
            lstSubKey.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe");
            lstRealKey.Add("Path");

            // Six candidate registry locations, tried in the order they were added.
            int iRegCnt = lstRootKey.Count;
            bool bExec = false;
            // Stays empty when option is missing or is not JSON. Becomes null when the JSON has no
            // sStartArgs property; both cases add no extra arguments.
            string sStartArgs = "";

            try
            {
                // Parse errors are swallowed on purpose, so option may be null or plain text.
                sStartArgs = JObject.Parse(option).Value<string>("sStartArgs");
            }
            catch (Exception)
            {
            }

            string sBrowserPath = null;

            try
            {
                // A non-empty sBrowserPath takes priority over every registry entry.
                sBrowserPath = JObject.Parse(option).Value<string>("sBrowserPath");
            }
            catch (Exception)
            {
            }


            for (int i = 0; i < iRegCnt; i++)
            {
                try
                {
                    object oPath = null;

                    // With sBrowserPath set, the condition short-circuits and the registry is
                    // never queried. If that path is neither a directory nor a file, all six
                    // passes try the same path and the method ends with RunBrowserFailedEx.
                    if(!string.IsNullOrEmpty(sBrowserPath) || RegistryHelp.GetRegQueryValue(lstRootKey.ElementAt<RegistryKey>(i), lstSubKey.ElementAt<string>(i), lstRealKey.ElementAt<string>(i), ref oPath))
                    {
                        string sInstallPath = sBrowserPath;
                        if (string.IsNullOrEmpty(sBrowserPath))
                        {
                            // The as cast yields null for a registry value that is not a string.
                            // The null check below then skips that entry.
                            sInstallPath = oPath as string;
                        }
                        if (sInstallPath != null)
                        {
                            Process prc = new Process();
                            // Opens a blank new window. Any start arguments follow after one
                            // space, so sStartArgs "X" gives "about:blank --new-window X".
                            prc.StartInfo.Arguments = "about:blank --new-window";
                            if (!string.IsNullOrEmpty(sStartArgs))
                            {
                                prc.StartInfo.Arguments = prc.StartInfo.Arguments + " " + sStartArgs;
                            }

                            UdpLog.log(prc.StartInfo.Arguments);

                            // A directory is treated as the install folder and "\chrome.exe" is
                            // appended to it. An existing file path is launched exactly as given.
                            if (System.IO.Directory.Exists(sInstallPath))
                            {
                                prc.StartInfo.FileName = sInstallPath;
                                prc.StartInfo.FileName += "\\chrome.exe";
                                prc.Start();
                                // Waits up to 5 seconds for the new process to go idle, then
                                // pauses another 600 ms. The break ends the registry search after
                                // the first launch.
                                prc.WaitForInputIdle(5000);
                                Thread.Sleep(600);
                                bExec = true;
                                break;
                            }
                            else if (System.IO.File.Exists(sInstallPath))
                            {
                                prc.StartInfo.FileName = sInstallPath;
                                prc.Start();
                                prc.WaitForInputIdle(5000);
                                Thread.Sleep(600);
                                bExec = true;
                                // Same launch sequence for a path that names the executable
                                // itself.
                                break;
                            }

                        }
                    }

                }
                catch (Exception except)
                {
                    // A registry read or Process.Start that throws is only logged through
                    // UdpLog.log, and the next registry entry is tried.
                    UdpLog.log(except.ToString());
                }

            }

            // Reached when no entry produced a launch, including when every entry was missing or
            // pointed to a path that does not exist.
            if (!bExec)
            {
                throw new Exception(string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","RunBrowserFailedEx"),"Chrome"));
            }

            //等待连接上浏览器
            string sErrInfo = null;

            // Readiness poll. It shares the deadline set before launch, so a slow start leaves
            // less time for connecting.
            while (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
            {
                if (NativeMethods.IsStop())
                {
                    break;
                }

                // Each readiness stage is checked in order: the chrome process, then the
                // EltaRenMsgHost process, then the extension. sErrInfo records the last stage
                // that failed, so a timeout reports where startup stalled.
                if (Process.GetProcessesByName("chrome").Length == 0)
                {
                    sErrInfo = EltaRen.Plugin.GetString("WebBrowser/EltaRen/","TimeoutChromeProcessNotExist");
                    Thread.Sleep(500);
                    continue;
                }

                if(Process.GetProcessesByName("EltaRenMsgHost").Length == 0)
                {
                    sErrInfo = EltaRen.Plugin.GetString("WebBrowser/EltaRen/","TimeoutHostProcessNotExist");
                    Thread.Sleep(500);
                    continue;
                }

                // Third stage: the extension side must report as running before a connection is
                // tried.
                if (!ChromeMessageClient.IsChromeRunning())
                {
                    sErrInfo = EltaRen.Plugin.GetString("WebBrowser/EltaRen/","TimeoutPluginNotActive");
                    Thread.Sleep(500);
                    continue;
                }
                
                // Caps each connect and readiness attempt at 5000 ms. For example, iTimeOut 30000
                // gives 5000, while iTimeOut 3000 gives 3000.
                int iTempTimeout = iTimeOut > 5000? 5000: iTimeOut;

                if (mainClient.Connect(iTempTimeout))
                {
                    // A connection alone is not enough. PluginReady must also succeed before the
                    // active tab is used.
                    if (mainClient.PluginReady(iTempTimeout))
                    {
                        // A positive active tab id is the final sign of readiness. An id of zero
                        // or less records sGetActiveTabIdFailed, and the loop retries after its
                        // 250 ms pause.
                        int iActiveTabId = mainClient.GetActiveTab();
                        if (iActiveTabId > 0)
                        {
                            // url is optional. When it is null or empty, the new window stays on
                            // about:blank.
                            if(url != null && url.Length != 0)
                            {
                                mainClient.Navigation(iActiveTabId, url);
                            }
                            return true;
                        }
                        sErrInfo =  sGetActiveTabIdFailed;
                    }
                    else
                    {
                        // Connected, but PluginReady did not succeed within the capped timeout.
                        sErrInfo = string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","ConnectBrowserFailedEx"), "Chrome");
                    }
                }
                else
                {
                    sErrInfo = sPluginConnectFailed;
                }

                // Shorter pause than the 500 ms used for the process checks, because the later
                // stages are already up.
                Thread.Sleep(250);
            }

            // Null only if the loop never ran or IsStop ended it before any stage failed.
            if(sErrInfo == null)
            {
                throw new Exception(string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","RunBrowserTimeOutEx"), "Chrome"));
            }
            else
            {
                throw new Exception(sErrInfo);
            }
           
        }

        /// <summary>
        /// 关闭浏览器(close)
        /// </summary>
        /// <param name="option">关闭浏览器选项</param>
        public static void Close(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            // The single-shot commands in this class all give Connect a fixed 120-second timeout,
            // independent of the caller.
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Only the active tab is closed, not its whole window.
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    mainClient.CloseTab(iActiveTabId);
                    return;
                }
                // Closing needs a positive tab id. Otherwise the active-tab failure message is
                // thrown.
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 显示浏览器窗口(show)
        /// </summary>
        /// <param name="option">显示浏览器选项</param>
        public static void Show(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // The window is found through the active tab, so the command acts on whichever
                    // window holds that tab.
                    int iWinId = mainClient.GetWindowId(iActiveTabId);
                    // The window is restored to "normal" before being focused, so a minimized
                    // window becomes visible again.
                    mainClient.SetWindowState(iWinId, "normal");
                    mainClient.SetWindowFocused(iWinId, true);
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
           
        }

        /// <summary>
        /// 隐藏浏览器窗口(hide)
        /// </summary>
        /// <param name="option">隐藏浏览器选项</param>
        public static void Hide(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    int iWinId = mainClient.GetWindowId(iActiveTabId);
                    // Hiding is done by setting the window state to "minimized".
                    mainClient.SetWindowState(iWinId, "minimized");
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 活动浏览器标签页是否存在(running)
        /// </summary>
        /// <returns>true | false</returns>
        /// <param name="option">活动浏览器标签页是否存在选项</param>
        public static bool IsRunning(string option)
        {
            // The only command that returns false instead of throwing when IsChromeRunning fails.
            // After that check it either returns true or throws the connect failure.
            if (!ChromeMessageClient.IsChromeRunning())
            {
                return false;
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                return true;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 设置活动浏览器标签页窗口显示大小(setsize)
        /// </summary>
        /// <param name="width">宽度：单位像素</param>
        /// <param name="height">高度：单位像素</param>
        /// <param name="bweb">是否按网页尺寸设置：true-浏览器标签页尺寸，false-浏览器标签页窗口尺寸</param>
        /// <param name="option">设置活动浏览器标签页窗口显示大小选项</param>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    int iWinId = mainClient.GetWindowId(iActiveTabId);
                    // width and height are applied to the window that holds the active tab.
                    mainClient.SetWindowSize(iWinId, width, height);
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
           
        }

        /// <summary>
        /// 活动浏览器前进(goforward)
        /// </summary>
        /// <param name="option">活动浏览器前进选项</param>
        public static void GoForward(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // This Navigation overload takes a command word first and the tab id second.
                    // The overload used for URLs takes the tab id first.
                    mainClient.Navigation("forward", iActiveTabId);
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 活动浏览器后退(goback)
        /// </summary>
        /// <param name="option">活动浏览器后退选项</param>
        public static void GoBack(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Same command overload as GoForward, with "back".
                    mainClient.Navigation( "back", iActiveTabId);
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
           
        }

        /// <summary>
        /// 刷新活动浏览器(refresh)
        /// </summary>
        /// <param name="option">刷新活动浏览器选项</param>
        public static void Refresh(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Same command overload, with "reload".
                    mainClient.Navigation("reload", iActiveTabId);
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 停止活动浏览器页面加载(stop)
        /// </summary>
        /// <param name="option">停止活动浏览器页面加载选项</param>
        public static void Stop(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Same command overload, with "stop".
                    mainClient.Navigation( "stop", iActiveTabId);
                    return;
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 跳转网页链接(goURL)
        /// </summary>
        /// <returns>0(超时) | 1(成功) | >1(具体页面元素序列号)</returns>
        /// <param name="sURL">页面URL</param>
        /// <param name="bWait">加载等待：是否等待网页完全加载</param>
        /// <param name="sElement">等待元素：URL跳转后需要出现的页面元素,参考对象库中定义的元素</param>
        /// <param name="iTimeOut">超时时间(毫秒)</param>
        /// <param name="option">跳转网页链接选项</param>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            // Null and empty URLs are both rejected with the same InvalidUrl message, before any
            // connection is made.
            if (sURL == null)
            {
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","InvalidUrl"));
            }
            else if (sURL.Length == 0)
            {
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","InvalidUrl"));
            }

            // One deadline covers the connect, the page-load poll and the element wait, all
            // measured from this moment.
            DateTime dtStart = System.DateTime.Now;
            string sErrInfo = null;

            // Connect receives the whole iTimeOut, so a slow connect leaves less time for the
            // waits below.
            if (mainClient.Connect(iTimeOut))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    #region 等待加载

                    if (bWait)
                    {
                        // In the waiting mode the navigation request is sent on the calling thread
                        // before polling starts.
                        mainClient.Navigation(iActiveTabId, sURL);

                        while (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }

                            // Polls the "isready" command every 250 ms. A result of 1 ends the
                            // load wait early.
                            if (mainClient.Navigation( "isready", iActiveTabId) == 1)
                            {
                                break;
                            }
                            Thread.Sleep(250);
                            continue;
                        }

                        // A stop request makes the method return 0, the same value it uses for a
                        // timeout.
                        if (NativeMethods.IsStop())
                        {
                            return 0;
                        }

                        // If the load did not finish before the deadline, the element wait is
                        // skipped and the method returns 0. So when bWait is set, 0 means a
                        // timeout, 1 a loaded page with no element requested, and 1 or more the
                        // element found.
                        if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                        {
                            #region 等待出现元素

                            // With no element to wait for, a finished load returns 1.
                            if (sElement == null)
                            {
                                return 1;
                            }
                            else if (sElement.Length == 0)
                            {
                                return 1;
                            }

                            #region 第三参数不为空

                            //尝试按Json解析等待元素
                            JObject jsObject = null;
                            // sElement is tried first as a JSON object describing one element. If
                            // parsing fails, it is read as an array of elements in the else
                            // branch.
                            bool bJsonOk = false;
                            try
                            {
                                jsObject = JObject.Parse(sElement);
                                if (jsObject != null)
                                {
                                    bJsonOk = true;
                                }
                            }
                            catch (Exception)
                            {
                                bJsonOk = false;
                            }

                            if (bJsonOk && jsObject != null)
                            {
                                // An object with no properties, such as "{}", matches neither
                                // branch and falls through to the final return 0.
                                if (jsObject.HasValues)
                                {
                                    string sOutUniqueId = null;

                                    UiElementParser uieProp = null;

                                    // The parser is kept only if it yields an html token.
                                    // Otherwise uieProp stays null, nothing is searched, and the
                                    // loop sleeps until the deadline and returns 0.
                                    UiElementParser parser = new UiElementParser(sElement);
                                    if (parser.GetHtmlToken() == null)
                                    {
                                        uieProp = null;
                                    }
                                    else
                                    {
                                        uieProp = parser;
                                    }

                                    while (true)
                                    {
                                        if (NativeMethods.IsStop())
                                        {
                                            break;
                                        }

                                        // Checked at the top of each pass and again right after
                                        // the search, because a single AnalysisJToken call may
                                        // itself take a long time.
                                        if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }

                                        if (uieProp != null && sOutUniqueId == null)
                                        {
                                            // AnalysisJToken writes the found element's id into
                                            // sOutUniqueId through the ref argument.
                                            mainClient.AnalysisJToken(uieProp, iActiveTabId, ref sOutUniqueId);

                                            if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                            {
                                                break;
                                            }
                                        }

                                        int bContinue = 1;
                                        // Only a non-empty id counts as found. An empty string is
                                        // cleared below and searched for again on the next pass.
                                        if (sOutUniqueId != null && !string.IsNullOrEmpty(sOutUniqueId))
                                        {
                                            bContinue = 0;
                                        }

                                        // The 250 ms pause also runs after a hit, so a successful
                                        // search still takes that extra time before returning.
                                        Thread.Sleep(250);

                                        if (bContinue == 0)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            sOutUniqueId = null;
                                            continue;
                                        }

                                    }

                                    // The object form returns only 1 or 0, never an element index.
                                    if (sOutUniqueId != null && !string.IsNullOrEmpty(sOutUniqueId))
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
                                //尝试按JArray解析等待元素
                                JArray jsArray = JArray.Parse(sElement);
                                // JArray.Parse throws on text that is neither an object nor an
                                // array, and that exception leaves GoURL unhandled. An empty array
                                // "[]" skips this block and returns 0.
                                if (jsArray != null && jsArray.Count > 0)
                                {
                                    // One parser per array entry, kept in the same order. Entries
                                    // without an html token stay null and are never searched.
                                    UiElementParser[] aUieProps = new UiElementParser[jsArray.Count];

                                    for (int i = 0; i < jsArray.Count; i++)
                                    {
                                        var parser = new UiElementParser(jsArray[i].ToString());
                                        if (parser.GetHtmlToken() == null)
                                        {
                                            aUieProps[i] = null;
                                        }
                                        else
                                        {
                                            aUieProps[i] = parser;
                                        }
                                    }

                                    // Ids are stored by the same index as the entries. Null means
                                    // the entry has not been found yet.
                                    string[] asOutUniqueId = new string[jsArray.Count];

                                    bool bContinue;

                                    //循环等待
                                    do
                                    {
                                        if (NativeMethods.IsStop())
                                        {
                                            break;
                                        }

                                        if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }

                                        for (int i = 0; i < jsArray.Count; i++)
                                        {
                                            // Entries that already have an id are skipped. A break
                                            // on timeout only leaves this inner for; the outer do
                                            // then stops at its own time check on the next pass.
                                            if (aUieProps[i] != null && asOutUniqueId[i] == null)
                                            {
                                                mainClient.AnalysisJToken(aUieProps[i], iActiveTabId, ref asOutUniqueId[i]);

                                                if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // The loop repeats while any id is still null, so it waits
                                        // for every entry or the deadline. An entry whose parser
                                        // was null keeps a null id, which keeps the loop running
                                        // until the deadline.
                                        bContinue = false;

                                        for (int i = 0; i < jsArray.Count; i++)
                                        {
                                            if (asOutUniqueId[i] == null)
                                            {
                                                bContinue = true;
                                                break;
                                            }
                                        }

                                        Thread.Sleep(250);
                                        continue;

                                    } while (true == bContinue);

                                    //只要有一个元素可用就返回可用
                                    for (int i = 0; i < jsArray.Count; i++)
                                    {
                                        // Returns the 1-based position of the first entry with a
                                        // non-empty id. For example, if only the second of three
                                        // entries was found, the result is 2.
                                        if (!string.IsNullOrEmpty(asOutUniqueId[i]))
                                        {
                                            return i + 1;
                                        }
                                    }

                                    // No entry has a non-empty id after the wait.
                                    return 0;
                                }
                            }

                            #endregion

                            #endregion
                        }

                    }
                    else
                    {
                        //不等待页面加载
                        Task task = new Task(new Action(() => {
                            mainClient.Navigation(iActiveTabId, sURL);
                        }));
                        // In the non-waiting mode the navigation runs on a started Task that is
                        // not awaited. The method returns 0 straight away, and an exception inside
                        // the task does not reach the caller.
                        task.Start();
                    }

                    #endregion

                    // Also returned after a load timeout and for an element object with no
                    // properties.
                    return 0;

                }
                else
                {
                    sErrInfo = sGetActiveTabIdFailed;
                }
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 等待网页加载(waitpage)
        /// </summary>
        /// <returns>0(超时) | 1(加载成功) | >1(具体页面元素序列号)</returns>
        /// <param name="sElement">页面元素：是指在浏览器中需要等待出现（或）的元素,参考对象库中定义的元素</param>
        /// <param name="iTimeOut">超时重试时间：整数，单位毫秒</param>
        /// <param name="option">等待网页加载选项</param>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            // Start of the single deadline shared by the connect, the load poll and the element
            // wait.
            DateTime dtStart = System.DateTime.Now;
            string sErrInfo = null;

            // Connect gets the whole iTimeOut, as in GoURL.
            if (mainClient.Connect(iTimeOut))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    #region 等待加载

                    //是否完全加载
                    while (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                    {
                        if (NativeMethods.IsStop())
                        {
                            break;
                        }

                        // Same readiness poll as GoURL: "isready" every 250 ms until it returns 1,
                        // a stop is requested, or time runs out.
                        if (mainClient.Navigation( "isready", iActiveTabId) == 1)
                        {
                            break;
                        }
                        Thread.Sleep(250);
                        continue;
                    }

                    // A stop request returns 0, the same value as a timeout.
                    if (NativeMethods.IsStop())
                    {
                        return 0;
                    }

                    // If the load did not finish in time, the element wait is skipped and the
                    // method ends with 0.
                    if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                    {
                        #region 等待出现元素

                        // No element requested: a finished load returns 1.
                        if (sElement == null)
                        {
                            return 1;
                        }
                        else if (sElement.Length == 0)
                        {
                            return 1;
                        }

                        #region 第三参数不为空

                        //尝试按Json解析等待元素
                        JObject jsObject = null;
                        bool bJsonOk = false;
                        try
                        {
                            // The object form is tried first. Parse errors lead to the array form
                            // below.
                            jsObject = JObject.Parse(sElement);
                            if (jsObject != null)
                            {
                                bJsonOk = true;
                            }
                        }
                        catch (Exception)
                        {
                            bJsonOk = false;
                        }

                        if (bJsonOk && jsObject != null)
                        {
                            // An object with no properties skips the wait and ends at the final
                            // return 0.
                            if (jsObject.HasValues)
                            {
                                string sOutUniqueId = null;

                                UiElementParser uieProp = null;

                                // An element without an html token leaves uieProp null, so the
                                // loop only waits out the deadline and returns 0.
                                UiElementParser parser = new UiElementParser(sElement);
                                if (parser.GetHtmlToken() == null)
                                {
                                    uieProp = null;
                                }
                                else
                                {
                                    uieProp = parser;
                                }

                                while (true)
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }

                                    if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }

                                    if (uieProp != null && sOutUniqueId == null)
                                    {
                                        // Fills sOutUniqueId by reference when the element is
                                        // present in the active tab.
                                        mainClient.AnalysisJToken(uieProp, iActiveTabId, ref sOutUniqueId);

                                        if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }
                                    }

                                    int bContinue = 1;
                                    // An empty id counts as not found and is cleared before the
                                    // next pass.
                                    if (sOutUniqueId != null && !string.IsNullOrEmpty(sOutUniqueId))
                                    {
                                        bContinue = 0;
                                    }

                                    Thread.Sleep(250);

                                    if (bContinue == 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        sOutUniqueId = null;
                                        continue;
                                    }

                                }

                                // The single-element form returns 1 when found and 0 otherwise.
                                if (sOutUniqueId != null && !string.IsNullOrEmpty(sOutUniqueId))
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
                            //尝试按JArray解析等待元素
                            JArray jsArray = JArray.Parse(sElement);
                            // JArray.Parse throws on text that is not a JSON array, and that
                            // exception is not caught here. An empty array returns 0.
                            if (jsArray != null && jsArray.Count > 0)
                            {
                                UiElementParser[] aUieProps = new UiElementParser[jsArray.Count];

                                for (int i = 0; i < jsArray.Count; i++)
                                {
                                    // Each array entry is serialized back to JSON text and parsed
                                    // on its own. Entries without an html token stay null.
                                    var parser = new UiElementParser(jsArray[i].ToString());
                                    if (parser.GetHtmlToken() == null)
                                    {
                                        aUieProps[i] = null;
                                    }
                                    else
                                    {
                                        aUieProps[i] = parser;
                                    }
                                }

                                string[] asOutUniqueId = new string[jsArray.Count];

                                bool bContinue;

                                //循环等待
                                do
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }

                                    if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }

                                    for (int i = 0; i < jsArray.Count; i++)
                                    {
                                        // Unlike GoURL, entries are searched again whenever their
                                        // id is null or empty, so an empty result is retried.
                                        if (aUieProps[i] != null && string.IsNullOrEmpty(asOutUniqueId[i]))
                                        {
                                            mainClient.AnalysisJToken(aUieProps[i], iActiveTabId, ref asOutUniqueId[i]);

                                            if (System.DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    bContinue = false;

                                    for (int i = 0; i < jsArray.Count; i++)
                                    {
                                        // Keeps looping while any id is null or empty. An entry
                                        // that cannot be parsed therefore holds the loop until the
                                        // deadline.
                                        if (asOutUniqueId[i] == null || string.IsNullOrEmpty(asOutUniqueId[i]))
                                        {
                                            bContinue = true;
                                            break;
                                        }
                                    }

                                    Thread.Sleep(250);
                                    continue;

                                } while (true == bContinue);

                                //检查是否都已等待到
                                for (int i = 0; i < jsArray.Count; i++)
                                {
                                    // Here all entries must be found: one missing id makes the
                                    // result 0. The method returns 1 only when every entry has a
                                    // non-empty id, never an index.
                                    if (asOutUniqueId[i] == null || string.IsNullOrEmpty(asOutUniqueId[i]))
                                    {
                                        return 0;
                                    }
                                }

                                return 1;
                            }
                        }

                        #endregion

                        #endregion
                    }

                    #endregion

                    return 0;

                }
                else
                {
                    sErrInfo = sGetActiveTabIdFailed;
                }

            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 下载文件(download)
        /// </summary>
        /// <param name="sURL">下载文件URL：http资源地址</param>
        /// <param name="sFile">文件保存路径：包括文件名。eg. C:\file1.txt</param>
        /// <param name="bSync">同步下载：true-同步，false-异步</param>
        /// <param name="iTimeOut">超时时间(毫秒)</param>
        /// <param name="option">下载文件选项</param>
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // code starts as ERROR and res as null. They change only when HttpFileDownload calls
            // nt back, so their values show how far the download got.
            int code = HttpFileDownload.ERROR;
            string res = null;
            // The callback captures res and code by reference, so the values read after Wait are
            // those from the most recent callback.
            HttpFileDownload.notify nt = delegate (string msg, int state) {
                res = msg;
                code = state;
            };
            bool bsuc = false;

            // DeownloadFile takes the target file first and the URL second. The task is started at
            // once, in both sync and async modes.
            var t = new Task(() =>
            {
                bsuc = HttpFileDownload.DeownloadFile(sFile, sURL, nt);
            });

            t.Start();

            // In async mode the method returns right after starting the task and reports no
            // errors.
            if (bSync)
            {
                // Wait returns after at most iTimeOut milliseconds whether or not the task
                // finished. The outcome is judged from code, not from Wait's return value.
                t.Wait(iTimeOut);

                // ERROR with no message means no callback arrived in time and is reported as a
                // timeout. ERROR with a message adds that message to the error text. DOWNLOADING
                // means the file is still in progress. Any other state returns normally.
                if(code == HttpFileDownload.ERROR)
                {
                    if(res == null)
                    {
                        throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","DownloadFileTimeOut"));
                    }
                    else
                    {
                        throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","DownloadFileErr") + res);
                    }
                }
                else if(code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","FileIsDownloading"));
                }
            }
        }

        /// <summary>
        /// 获取活动浏览器标签页HTML内容(gethtml)
        /// </summary>
        /// <returns>HTML文本</returns>
        /// <param name="option">获取活动浏览器标签页HTML内容选项</param>
        public static string GetHTML(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Asks up to 5 times, 500 ms apart, for a non-empty root document id. After
                    // five empty answers (about 2.5 seconds) the empty string is passed on anyway.
                    string rootDocment = "";
                    int retry = 5;
                    do
                    {
                        rootDocment = mainClient.GetRootDocment(iActiveTabId);
                        if(rootDocment != "")
                        {
                            break;
                        }
                        retry--;
                        Thread.Sleep(500);
                    } while (rootDocment == "" && retry>0);

                    // The page HTML is the "outerhtml" attribute of the root document element.
                    return mainClient.GetElementAttr(iActiveTabId, rootDocment, "outerhtml");
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 获取活动浏览器标签页URL(geturl)
        /// </summary>
        /// <returns>URL</returns>
        /// <param name="option">获取活动浏览器标签页URL选项</param>
        public static string GetURL(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Same five-try root document lookup as GetHTML.
                    string rootDocment = "";
                    int retry = 5;
                    do
                    {
                        rootDocment = mainClient.GetRootDocment(iActiveTabId);
                        if (rootDocment != "")
                        {
                            break;
                        }
                        retry--;
                        Thread.Sleep(500);
                    } while (rootDocment == "" && retry > 0);

                    // The URL is read as the "url" attribute of the root document.
                    return mainClient.GetElementAttr(iActiveTabId, rootDocment, "url");
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 获取活动浏览器标签页标题(gettitle)
        /// </summary>
        /// <returns>标题</returns>
        /// <param name="option">获取活动浏览器标签页标题选项</param>
        public static string GetTitle(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Unlike GetHTML and GetURL, the title is requested with an empty element id
                    // and no root document lookup.
                    return mainClient.GetElementAttr(iActiveTabId, "", "title");
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 获取活动浏览器标签页cookie(getcookies)
        /// </summary>
        /// <returns>cookie 返回具体的键值 eg.{"name":"test",”age“:22 }</returns>
        /// <param name="option">获取活动浏览器标签页cookie选项</param>
        public static string GetCookies(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Same five-try root document lookup as GetHTML.
                    string rootDocment = "";
                    int retry = 5;
                    do
                    {
                        rootDocment = mainClient.GetRootDocment(iActiveTabId);
                        if (rootDocment != "")
                        {
                            break;
                        }
                        retry--;
                        Thread.Sleep(500);
                    } while (rootDocment == "" && retry > 0);

                    string outCookie = mainClient.GetElementAttr(iActiveTabId, rootDocment, "cookie");

                    // Only null counts as failure. An empty cookie string splits into one part
                    // with no '=', which is skipped, so the result is "{}".
                    if (outCookie != null)
                    {
                        string[] cookies = outCookie.Split(';');
                        JObject res = new JObject();

                        // Each "name=value" pair separated by ';' becomes one property, with the
                        // name trimmed. A pair is split at its first '=', so a value may itself
                        // contain '='. A repeated name keeps the last value.
                        for(int i = 0; i < cookies.Length;i++)
                        {
                            string[] cookie = cookies[i].Split(new char[] { '=' }, 2);
                            if(cookie!=null && cookie.Length == 2)
                            {
                                // Values are stored as strings and are not trimmed. For example,
                                // "a=1; b= 2" gives {"a":"1","b":" 2"}.
                                res[cookie[0].Trim()] = cookie[1];
                            }
                        }

                        // JObject.ToString produces indented JSON text.
                        return res.ToString();
                    }
                    else
                    {
                        sErrInfo = EltaRen.Plugin.GetString("WebBrowser/EltaRen/","GetBrowserCookiesFailed");
                    }
                }
                else
                {
                    sErrInfo = sGetActiveTabIdFailed;
                }
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 设置活动浏览器标签页cookie(setcookies)
        /// </summary>
        /// <param name="cookie">追加的cookie。eg.{"name":"test",”age“:22 } cookie为空时清空cookie</param>
        /// <param name="option">设置活动浏览器标签页cookie选项</param>
        public static void SetCookies(string cookie, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // A null or empty argument sends a single write of an empty cookie string.
                    if(string.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(iActiveTabId, "", "cookie", "");
                    }
                    else
                    {
                        // Text that is not a JSON object makes JObject.Parse throw, and that
                        // exception reaches the caller.
                        JObject jCookie = JObject.Parse(cookie);

                        if (jCookie != null)
                        {
                            // An object with no properties, "{}", is handled like an empty
                            // argument.
                            if (!jCookie.HasValues)
                            {
                                mainClient.SetElementAttr(iActiveTabId, "", "cookie", "");
                            }
                            else
                            {
                                // Each property is sent as its own "key=value" write, in property
                                // order. JToken.ToString gives strings without quotes, so
                                // {"name":"test","age":22} sends "name=test" and then "age=22".
                                var itor = jCookie.GetEnumerator();
                                while (itor.MoveNext())
                                {
                                    var key = itor.Current.Key;
                                    var value = itor.Current.Value.ToString();

                                    mainClient.SetElementAttr(iActiveTabId, "", "cookie", key + "=" + value);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","CookieParamInvalid"));
                        }
                    }

                    return;
                }
                else
                {
                    sErrInfo = sGetActiveTabIdFailed;
                }
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 截取当前活动浏览器标签页区域(screenshot)
        /// </summary>
        /// <param name="path">截图文件存储路径：截取的图片存储路径，只支持JPG、PNG(diff when to ie) </param>
        /// <param name="rect">截取区域：格式 { "x": 101, "y" : 101, "width" : 101, "height" : 101 } x、y 指需要截取的区域左上角的座标，width、height 指截取的宽度、高度。参数为空默认截取标签页范围，都为零默认截取标签页范围</param>
        /// <param name="option">截取当前活动浏览器标签页区域选项</param>
        public static void ScreenShot(string path, string rect, string option)
        {
            // Fixed at 96, so dZoom below is (96/96)*100 = 100. Each zoom step x*100/100+0.5,
            // truncated, then leaves whole numbers unchanged.
            float fDpi = 96;

            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    string tempFile = "";

                    try
                    {
                        // path must name a file. An existing directory at that path is rejected.
                        if (System.IO.Directory.Exists(path))
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","DirPathInvalid"));
                        }

                        // A bare file name such as "shot.png" has an empty directory part and is
                        // rejected with ParseDirPathFailed.
                        string dir = System.IO.Path.GetDirectoryName(path);
                        if (string.IsNullOrEmpty(dir))
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","ParseDirPathFailed"));
                        }

                        if (!System.IO.Directory.Exists(dir))
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","DirNotExist"));
                        }

                        // Only the presence of an extension is checked here, not which image
                        // format it names.
                        string ext = System.IO.Path.GetExtension(path);
                        if (string.IsNullOrEmpty(ext))
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","NeedImgFileExt"));
                        }

                        // Creates and deletes a GUID-named probe file. If the directory cannot be
                        // written to, the failure is raised before any browser work starts.
                        string fileName = dir + "\\" + Guid.NewGuid().ToString() + ".txt";
                        File.Open(fileName, FileMode.CreateNew).Close();
                        File.Delete(fileName);

                        // The image is first written to a GUID-named file in the target directory,
                        // and moved onto path only after CreateImg succeeds.
                        tempFile = dir + "\\" + Guid.NewGuid().ToString() + "." + ext;

                        UdpLog.log("temp path " + tempFile);

                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    try
                    {
                        double dZoom = (int)((fDpi / 96d) * 100);
                        int iWindowId = mainClient.GetWindowId(iActiveTabId);

                        // Activates the tab and focuses its window three times, 250 ms apart
                        // (about 750 ms in all), before the window lookup.
                        for (int i = 0; i < 3; i++ )
                        {
                            mainClient.ActiveTab(iActiveTabId);
                            mainClient.SetWindowFocused(iWindowId, true);
                            Thread.Sleep(250);
                        }

                        List<IntPtr> phwnd = null;
                        // Collects top-level windows of processes named "chrome" with class
                        // "Chrome_WidgetWin_1". Each visible one is brought to the foreground in
                        // turn, and the tab's window is then activated again so it should end on
                        // top.
                        WindowHelper.FindProcessWindow("chrome", "Chrome_WidgetWin_1", ref phwnd);

                        foreach (IntPtr hwnd in phwnd)
                        {
                            int nState = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL.GWL_STYLE);

                            if ((nState & NativeMethods.WS_VISIBLE) == NativeMethods.WS_VISIBLE)
                            {
                                WindowHelper.SetForegroundWindow(hwnd);
                            }
                        }

                        mainClient.ActiveTab(iActiveTabId);
                        mainClient.SetWindowFocused(iWindowId, true);

                        // The foreground window must be one of the collected handles. Otherwise
                        // the exception reports its handle in hex and its class name.
                        IntPtr hForeWindow = NativeMethods.GetForegroundWindow();
                        if (phwnd.IndexOf(hForeWindow) < 0)
                        {
                            StringBuilder sb = new StringBuilder(512);
                            NativeMethods.GetClassName(hForeWindow, sb, 512);
                            throw new Exception(string.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotFrontWindow") + ", handle {0:X}, class {1}", hForeWindow, sb));
                        }

                        // UI Automation supplies the foreground window's bounding rectangle in
                        // screen coordinates.
                        AutomationElement elFormWindows = AutomationElement.FromHandle(hForeWindow);
                        if (elFormWindows == null)
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","GetUIAutoElementFailed"));
                        }

                        object oRectFormWindows = elFormWindows.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        if (oRectFormWindows == AutomationElement.NotSupported)
                        {
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementRectFailed"));
                        }
                        Rect RectFormWindows = (Rect)oRectFormWindows;

                        // Each edge is scaled by 96/sysDpi in integer math, then by dZoom. For
                        // example, Left 301 at DpiX 144 gives 301*96/144 = 200 after truncation,
                        // and the zoom step keeps 200.
                        int sysDpi = ScreenDPI.DpiX;

                        int x = (int)RectFormWindows.Left;
                        x = x * 96 / sysDpi;
                        x = (int)((x * dZoom) / (double)100 + 0.5);

                        int y = (int)RectFormWindows.Top;
                        y = y * 96 / sysDpi;
                        y = (int)((y * dZoom) / (double)100 + 0.5);

                        int x2 = (int)RectFormWindows.Right;
                        x2 = x2 * 96 / sysDpi;
                        x2 = (int)((x2 * dZoom) / (double)100 + 0.5);

                        int y2 = (int)RectFormWindows.Bottom;
                        y2 = y2 * 96 / sysDpi;
                        y2 = (int)((y2 * dZoom) / (double)100 + 0.5);

                        WindowHelper.SetForegroundWindow(hForeWindow);

                        int bRet = -1;

                        // A null or empty rect captures the whole window rectangle.
                        if (rect == null || (rect != null && rect.Length == 0))
                        {
                            bRet = ImageHelper.CreateImg(tempFile, x, y, x2, y2);
                        }
                        else
                        {
                            JObject jRect = JObject.Parse(rect);
                            if (jRect != null && jRect.HasValues)
                            {
                                int _x = jRect.Value<int>("x");
                                int _y = jRect.Value<int>("y");
                                int _width = jRect.Value<int>("width");
                                int _height = jRect.Value<int>("height");
                                // Negative values are rejected. A width or height of zero falls
                                // back to the whole window below.
                                if (_x < 0 || _y < 0 || _width < 0 || _height < 0)
                                {
                                    throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","RectParamIsMinus"));
                                }
                                else
                                {
                                    if (_width == 0 || _height == 0)
                                    {
                                        bRet = ImageHelper.CreateImg(tempFile, x, y, x2, y2);
                                    }
                                    else
                                    {
                                        _x = (int)((_x * dZoom) / (double)100 + 0.5);
                                        _y = (int)((_y * dZoom) / (double)100 + 0.5);
                                        _width = (int)((_width * dZoom) / (double)100 + 0.5);
                                        _height = (int)((_height * dZoom) / (double)100 + 0.5);

                                        // The crop is relative to the window's top-left corner,
                                        // and its right and bottom edges are inclusive, hence the
                                        // -1. For example, window origin (200,100) with x 10, y
                                        // 20, width 300, height 150 gives (210,120) to (509,269).
                                        bRet = ImageHelper.CreateImg(tempFile, x + _x, y + _y, x + _x + _width - 1, y + _y + _height - 1);
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","RectParamInvalid"));
                            }
                        }

                        // A negative CreateImg result means failure. The temp file is removed,
                        // ignoring any error, and the message names the requested path.
                        if (bRet < 0)
                        {
                            try
                            {
                                System.IO.File.Delete(tempFile);
                            }
                            catch (Exception)
                            {
                            }

                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","CreateScreenShotFiled") + path);
                        }

                        try
                        {
                            // Any existing file at path is deleted first, because File.Move fails
                            // when the destination exists. Errors from this delete are ignored.
                            System.IO.File.Delete(path);
                        }
                        catch (Exception)
                        {
                        }

                        File.Move(tempFile, path);

                    }
                    catch (Exception e)
                    {
                        // Any failure in the capture block is rethrown as a new Exception whose
                        // message is the full ToString of the original, stack trace included.
                        sErrInfo = e.ToString();
                        throw new Exception(sErrInfo);
                    }

                    return;

                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);

        }

        /// <summary>
        /// 获取活动浏览器标签页当前滚动条位置(getscroll)
        /// </summary>
        /// <returns>滚动条位置 格式 { "ScrollLeft": 200, "ScrollTop": 100  }</returns>
        /// <param name="option">获取活动浏览器标签页当前滚动条位置选项</param>
        public static string GetScroll(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    JValue jv = null;

                    // Scripts use the (ele, input, tabId) signature and are run with an empty
                    // element id. The horizontal and vertical positions are read in two separate
                    // calls.
                    string sScript = "function(ele, input, tabId){return document.documentElement.scrollLeft}";

                    jv = (JValue)mainClient.ExecuteScript(iActiveTabId, "", sScript, "");

                    int x = 0;
                    int y = 0;

                    // A null result leaves the position at 0. Convert.ToInt32 rounds a fractional
                    // value to the nearest integer, with halves going to the even neighbour, so
                    // 12.5 gives 12.
                    if (jv != null)
                    {
                        x = Convert.ToInt32(jv.Value);
                    }

                    sScript = "function(ele, input, tabId){return document.documentElement.scrollTop}";

                    jv = (JValue)mainClient.ExecuteScript(iActiveTabId, "", sScript, "");

                    if (jv != null)
                    {
                        y = Convert.ToInt32(jv.Value);
                    }

                    // Returned as JSON text, for example {"ScrollLeft": 200, "ScrollTop": 100}.
                    return new JObject
                    {
                        ["ScrollLeft"] = x,
                        ["ScrollTop"] = y
                    }.ToString();

                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }

        /// <summary>
        /// 设置活动浏览器标签页当前滚动条位置(setscroll)
        /// </summary>
        /// <param name="scroll">滚动条位置 格式 { "ScrollLeft": 200, "ScrollTop": 100  }</param>
        /// <param name="option">设置活动浏览器标签页当前滚动条位置选项</param>
        public static void SetScroll(string scroll, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    int x = 0;
                    int y = 0;

                    // Invalid JSON, a null argument or a missing key leaves that coordinate at 0.
                    // A bad argument therefore scrolls to the top-left instead of failing.
                    try
                    {
                        JObject jScroll = JObject.Parse(scroll);
                        if(jScroll != null && jScroll.HasValues)
                        {
                            if (jScroll.ContainsKey("ScrollLeft"))
                            {
                                x = jScroll.Value<int>("ScrollLeft");
                            }
                            if (jScroll.ContainsKey("ScrollTop"))
                            {
                                y = jScroll.Value<int>("ScrollTop");
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The target position is passed as text in the script's input argument. The
                    // left position is set first and the top position second.
                    string sScript = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";

                    mainClient.ExecuteScript(iActiveTabId, "", sScript, x.ToString());

                    sScript = "function(ele, input, tabId){document.documentElement.scrollTop = input}";

                    mainClient.ExecuteScript(iActiveTabId, "", sScript, y.ToString());

                    return;

                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);

        }

        /// <summary>
        /// 浏览器执行javascript脚本(rjs)
        /// </summary>
        /// <returns>字符串: javascript返回的结果</returns>
        /// <param name="sScript">脚本内容 输入 javascript脚本字符串（注意：需去除所有脚本中的换行符、回车符）,使用本函数时脚本里第一行必须为函数声明且必须是匿名函数，函数传入三个变量分析第一个为元素，第二个为输入变量，第三个为标签页id，示例匿名函数：function(ele,input,tabId){return 3+7};第一个变量和第三个变量在安装过程中插件自动填入，只需要填写第二个变量 </param>
        /// <param name="bSync">立即返回：同步-true，异步-false</param>
        /// <param name="option">参数为空的时候不等待返回，只在执行后立即返回脚本执行结果。</param>
        public static string RunJS(string sScript, bool bSync, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning())
            {
                throw new Exception(sPluginNotActive);
            }

            string sErrInfo = null;

            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                int iActiveTabId = mainClient.GetActiveTab();
                if (iActiveTabId > 0)
                {
                    // Unlike the other script calls, this one passes "0" as the element id. The
                    // script runs in the active tab, and its result is returned through ToString.
                    object oRes = mainClient.ExecuteScript(iActiveTabId, "0", sScript, "");
                    if(oRes!=null)
                    {
                        // Any non-null result is converted with ToString. A JSON object or array
                        // comes back as its JSON text.
                        return oRes.ToString();
                    }
                    else
                    {
                        // A null result from ExecuteScript is reported as RunJSErr rather than
                        // returned as an empty string.
                        throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/","RunJSErr"));
                    }
                }
                sErrInfo = sGetActiveTabIdFailed;
            }
            else
            {
                sErrInfo = sPluginConnectFailed;
            }

            throw new Exception(sErrInfo);
        }
    }
}
