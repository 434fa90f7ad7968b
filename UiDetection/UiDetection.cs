/*
 * Drives image-based UI automation. Each public action finds a window from the selector's "wnd"
 * part, then asks a native detection library to locate a region or read text inside it, and turns
 * that region into screen coordinates for mouse, keyboard or clipboard work. Scope captures the
 * window's target area as 32-bit pixels, runs detection under a context name and, on success,
 * records that name with its option string in a static list shared by all instances. When their
 * region lookup fails, Click, Get, InputText and Hover re-run detection with the recorded options
 * and try again until the deadline, so those retries depend on an earlier successful Scope for the
 * same context. All six actions do their window work while holding UIRobot._globalLock; Exists
 * returns false where the others throw unless bContinueOnError is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaRen;
using static EltaRen.User32;
using UIRobotCore;
using System.Windows.Forms;
using static EltaRen.Common;
using System.Linq;
using System.Threading;

namespace UiDetection
{
    /// <summary>
    /// UiDetection接口的实现类。
    /// </summary>
    [Guid("45D48B46-5885-43BE-AF30-8757A89A2DD6"), ClassInterfaceAttribute(ClassInterfaceType.None), ComSourceInterfaces(typeof(UiDetection_Interface))]
    public class UiDetection : UiDetection_Interface
    {
		/// <summary>
		/// 获取模块版本
		/// </summary>
		/// <returns>模块版本号</returns>
		public string Version() { return "1.1.1.1"; }
        /// <summary>
        /// Contexts recorded by successful Scope calls, oldest first. Being static, the list is
        /// shared by every instance of the class, and SetContextInfo keeps one entry per handle and
        /// at most s_iMaxCount entries.
        /// </summary>
        private static List<ContextInfo> s_listContextInfo = new List<ContextInfo>();
        /// <summary>
        /// Largest number of contexts kept; once the list reaches it, the oldest entry is evicted
        /// before a new one is added.
        /// </summary>
        private static int s_iMaxCount = 1000;

        /// <summary>
        /// Copies a block of pixels between device contexts; GetDetectResult uses it to copy from
        /// the whole-screen context into a bitmap.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool BitBlt(
            IntPtr hObject,
            int nXDest,
            int nYDest,
            int nWidth,
            int nHeight,
            IntPtr hObjectSource,
            int nXSrc,
            int nYSrc,
            int dwRop
        );

        /// <summary>
        /// Prepares the native detection library with the runtime's resource folder and machine
        /// code; Scope calls it on every call, before any detection runs. The second string is
        /// passed through the custom UTF-8 marshaler named by its type string.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void InitRunningUiElementsCache(
            string pResFolderPath,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UiDetection.UTF8Marshaler")] string mCode
        );
        /// <summary>
        /// Runs detection on a raw buffer of 32-bit pixels, given pixels per row and row count, and
        /// returns a JSON string whose result_code is 0 on success and whose result_msg is logged.
        /// The handle and option strings are marshaled as UTF-8, and dElapsed is passed by
        /// reference.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string DetectUiElemByAi(
            int iWidth,
            int iHeight,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pImageBuffer,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UiDetection.UTF8Marshaler")] string pCvHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UiDetection.UTF8Marshaler")] string pOptionParams,
            [MarshalAs(UnmanagedType.Bool)] bool bIsRun,
            int iVersion,
            int iTimeOut,
            ref double dElapsed
        );
        /// <summary>
        /// Takes descriptor JSON that carries cv_handle and returns JSON with result_code and, on
        /// success, x, y, width and height, which callers add to the window position and
        /// target-region offset.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string FindRegionByCvDescriptor([MarshalAs(UnmanagedType.BStr)] string pCvDescriptor);

        /// <summary>
        /// Takes the same descriptor JSON as FindRegionByCvDescriptor but returns recognized text
        /// in a text field, along with result_code and result_msg.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetOcrByCvDescriptor([MarshalAs(UnmanagedType.BStr)] string pCvDescriptor);

        private static void SetContextInfo(string szCvHandle, string szOptionParam)
        {
            // Removing any earlier entry first keeps one entry per handle, so a repeated Scope for
            // the same context replaces its options and moves it to the end of the list.
            s_listContextInfo.RemoveAll(it => it.szCvHandle == szCvHandle);
            // Example: with 1000 entries held and a new handle, the entry at index 0, the oldest,
            // is dropped, leaving 999, and the add below brings the count back to 1000.
            if (s_listContextInfo.Count() >= s_iMaxCount)
            {
                s_listContextInfo.RemoveAt(0);
            }
            s_listContextInfo.Add(new ContextInfo(szCvHandle, szOptionParam));
        }

        /// <summary>
        /// Returns the first entry for the handle, or null if no Scope has succeeded for it or it
        /// has been evicted; the retry loops stop at once on null.
        /// </summary>
        private static ContextInfo GetContextInfo(string szCvHandle)
        {
            List<ContextInfo> lstContext = s_listContextInfo.Where(it => it.szCvHandle == szCvHandle).ToList();
            if ( lstContext.Count()>0 ) return lstContext[0];
            return null;
        }

        /// <summary>
        /// Screenshots the target area and runs detection on it. The screen rectangle is the
        /// window's screen position plus the target region's offset; its pixels are copied into a
        /// byte array and passed to DetectUiElemByAi with a fixed 10000 ms library timeout. Returns
        /// result_code, where 0 means success.
        /// </summary>
        private int GetDetectResult(string sContext, string sOptionParams, int iVersion, IUIRobotElement win, JObject objWinRegion, JObject objTargetRegion)
        {
            int ret = 0;
            Rect captureRect;
            // Target region x and y are relative to the window, so they are added to its screen
            // position. Example: window at (100,50) and region {x:10,y:20,width:300,height:200}
            // capture the screen rectangle at (110,70), sized 300 by 200.
            captureRect = new Rect((int)objWinRegion["x"] + (int)objTargetRegion["x"], (int)objWinRegion["y"] + (int)objTargetRegion["y"], (int)objTargetRegion["width"], (int)objTargetRegion["height"]);
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap((int)captureRect.Width, (int)captureRect.Height);
            using (System.Drawing.Graphics destGraph = System.Drawing.Graphics.FromImage(bitmap))
            {
                // Capture bitmap
                destGraph.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // A Graphics made from a zero window handle draws on the whole screen, so its
                // device context is the copy source for BitBlt.
                System.Drawing.Graphics scrGraph = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                IntPtr scrDc = scrGraph.GetHdc();
                // CaptureBlt is combined with SourceCopy so that layered windows covering the area
                // are included in the copy.
                BitBlt(destGraph.GetHdc(), 0, 0, (int)captureRect.Width, (int)captureRect.Height, scrDc, (int)captureRect.Left, (int)captureRect.Top, (int)(System.Drawing.CopyPixelOperation.SourceCopy | System.Drawing.CopyPixelOperation.CaptureBlt));
                // Each GetHdc must be matched by ReleaseHdc before the Graphics is used again or
                // disposed, and the destination DC is released before LockBits reads the bitmap.
                destGraph.ReleaseHdc();
                scrGraph.ReleaseHdc();
                scrGraph.Dispose();
            }

            // Lock the bitmap's bits.  
            System.Drawing.Imaging.BitmapData bmpData = null;
            byte[] rgbValues = null;
            int stride = bitmap.Width;
            int height = bitmap.Height;
            try
            {
                // Locking as Format32bppArgb gives four bytes per pixel, stored in memory in blue,
                // green, red, alpha order.
                bmpData = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // Stride is bytes per row, and shifting right by 2 divides by the 4 bytes per
                // pixel. Example: a 300-pixel-wide bitmap has stride 1200 and yields 300. This row
                // length in pixels is what the library receives as its width.
                stride = Math.Abs(bmpData.Stride) >> 2;

                // Declare an array to hold the bytes of the bitmap.
                int numBytes = Math.Abs(bmpData.Stride) * height;
                // The buffer holds every row, padding included. Example: for 300 by 200 it is 1200
                // * 200 = 240000 bytes.
                rgbValues = new byte[numBytes];

                // Copy the RGB values into the array.
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, rgbValues, 0, numBytes);
            }
            finally
            {
                // UnlockBits runs only if LockBits succeeded, and the bitmap is disposed either
                // way; the byte array copied out stays usable after both.
                if (bmpData != null) bitmap.UnlockBits(bmpData);
                bitmap.Dispose();
            }

            // Detection
            double dElapsed = 0;
            // The true argument is bIsRun and 10000 is the library's timeout in milliseconds,
            // which does not depend on the caller's iTimeOut.
            JObject json = JObject.Parse(DetectUiElemByAi(stride, height, rgbValues, sContext, sOptionParams, true, iVersion, 10000, ref dElapsed));
            ret = (int)json["result_code"];
            // result_msg is only written to the console; callers see just the numeric code.
            System.Console.WriteLine("##Detection result={0},{1}", ret, json["result_msg"]);
            return ret;
        }

        /// <summary>
        /// 针对参照相同界面，给基准界面和目标界面之间的坐标进行偏移映射
        /// </summary>
        /// <param name="sContext">执行上下文名称</param>
        /// <param name="sContext1">基准界面上下文名称，参照基准界面设计参数</param>
        /// <param name="sTargetSelector">目标界面定位信息</param>
        /// <param name="sTargetRect">基准界面大小{x:100, y:200, width:500, height: 400}，为0时参考窗口大小</param>
        /// <param name="iTimeOut">超时(ms)</param>
        /// <param name="sOption">可选参数</param>
        public void Scope(string sContext, string sContext1, string sTargetSelector, string sTargetRect, int iTimeOut = 10000, string sOption="")
        {
            // OptionalArgs parses sOption, and the same raw string is also passed to detection as
            // its option parameters and stored for the context on success.
            OptionalArgs opt = new OptionalArgs(sOption);
            // An empty selector fails at once; with bContinueOnError set, the call returns quietly
            // instead of throwing.
            if (StringResWapper.IsJsonEmpty(sTargetSelector))
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringSelectorEmpty", "selector empty.") );
            }
            // Delays must be non-negative and the timeout must lie in the range 0 to 99999998 ms.
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0 || iTimeOut >= 99999999)
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringParamsErr", "params error.") );
            }
            string rp = API.GetRuntimeInfo("ResourcePath");
            string mc = API.GetRuntimeInfo("MachineCode");
            // Runs before the global lock is taken, with the resource path and machine code read
            // from the runtime.
            InitRunningUiElementsCache(rp, mc);
            // Holding UIRobot._globalLock serializes this call with the other actions here and
            // with any other code that takes the same lock, so window search, capture and input do
            // not interleave.
            lock (UIRobot._globalLock)
            {
                try
                {
                    // 初始化上下文界面：find窗口
                    JObject jsonRoot = JObject.Parse(sTargetSelector);
                    // The engine version from the selector is passed to detection as iVersion. If
                    // the selector has no cv_engine_version, this cast throws and the catch below
                    // handles the error.
                    int iWndEngineVer = (int)jsonRoot["cv_engine_version"];
                    // 查找界面
                    JObject jsonRootLight = new JObject { new JProperty("wnd", jsonRoot["wnd"]) };
                    // Integer division drops the milliseconds, so for example a timeout of 2500
                    // gives a 2 second deadline, and any timeout under 1000 gives a deadline of
                    // now, which means detection is tried once and not retried.
                    DateTime deadline = DateTime.Now.AddSeconds(iTimeOut/1000);
                    UIRobot root = new UIRobot();
                    root.SetOption(UIRobot.OPTION_RESTORE_WINDOW);
                    // Only the wnd part of the selector is used to find the window, waiting up to
                    // iTimeOut; in this file, only Scope sets OPTION_RESTORE_WINDOW on the finder.
                    IUIRobotElement win = root.FindElement(JsonConvert.SerializeObject(jsonRootLight), iTimeOut);
                    int ret = 0;
                    if( win!=null ) {
                        // Each pass reads the window's current screen rectangle, so a window that
                        // has moved is captured at its new place. After a failed detection the
                        // loop waits one second, and an interrupt during that wait ends the loop.
                        do
                        {
                            JObject objWinRegion = JObject.Parse(win.UiElementGetRect("screen"));
                            // 补全空参数即0时使用整个窗口作为目标界面
                            JObject objTargetRegion = JObject.Parse(sTargetRect);
                            // A width or height of 0 is replaced on its own by the window's size;
                            // a non-zero one is kept. Example: {x:0,y:0,width:0,height:0} on an
                            // 800 by 600 window becomes 800 by 600, and {width:0,height:100}
                            // becomes 800 by 100.
                            if ((int)objTargetRegion["width"] == 0)
                                objTargetRegion["width"] = (int)objWinRegion["width"];
                            if ((int)objTargetRegion["height"] == 0)
                                objTargetRegion["height"] = (int)objWinRegion["height"];
                            ret = GetDetectResult(sContext, sOption, iWndEngineVer, win, objWinRegion, objTargetRegion);
                            if (ret==0) {
                                // Only a successful detection records the context, and the later
                                // actions need that record for their retries.
                                SetContextInfo(sContext, sOption);
                                break;
                            }
                            if (UIRobot.InterruptibleDelay(1000)) break;
                        } while (DateTime.Compare(DateTime.Now, deadline) < 0);
                        win.Dispose();
                    } else {
                        throw new Exception( StringResWapper.TryGetString("UiDetection/StringElementNotFound", "element not found.") );
                    }
                    // Leaving the loop with a non-zero code, by deadline or interrupt, raises an
                    // error whose text comes from a resource key built from the code. Example:
                    // code 3 looks up UiDetection/StringCVCode3 and falls back to "Detection
                    // error.".
                    if (ret != 0) {
                        throw new Exception( StringResWapper.TryGetString("UiDetection/StringCVCode"+ret, "Detection error.") );
                    }
                }
                catch (Exception e)
                {
                    // Every failure, including JSON parse errors and the exceptions thrown above,
                    // is logged and then swallowed if bContinueOnError is set.
                    System.Console.WriteLine(e);
                    if (opt.bContinueOnError) return;
                    throw e;
                }
            }
        }

        /// <summary>
        /// Raises a window to the top of the Z order without moving or resizing it. A window that
        /// was not topmost before is not left topmost. Nothing happens if the window is already the
        /// foreground window.
        /// </summary>
        private static void SetForeground(IntPtr hWnd)
        {
            if (User32.GetForegroundWindow() != hWnd)
            {
                IntPtr HWND_TOPMOST = new IntPtr(-1);
                IntPtr HWND_NOTOPMOST = new IntPtr(-2);
                Int64 WS_EX_TOPMOST = 0x00000008L;
                // The extended style is read before the topmost change so the window's original
                // topmost state is known afterwards.
                Int64 iExStyle = (Int64)User32.GetWindowLongPtr(hWnd, (int)EnumWindowStyle.GWL_EXSTYLE);
                // HWND_TOPMOST (-1) places the window above all non-topmost windows.
                User32.SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, (uint)(SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE));

                if ((iExStyle & WS_EX_TOPMOST) != WS_EX_TOPMOST)  // 没有被顶置
                {
                    // Moving it to HWND_NOTOPMOST (-2) clears the topmost flag just given while
                    // keeping the window above other normal windows. Windows that were topmost
                    // beforehand stay topmost.
                    User32.SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, (uint)(SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE));
                }
            }
        }


        /// <summary>
        /// Returns the region unchanged when both width and height are non-zero. Otherwise it
        /// returns a new region that keeps x and y but takes both width and height from
        /// GetWindowRect. Example: {x:5,y:5,width:0,height:300} on a 1024 by 768 window becomes
        /// {x:5,y:5,width:1024,height:768}.
        /// </summary>
        private static JObject NZRegion(IntPtr hWnd, JObject region)
        {
            if ((int)region["width"] == 0 || (int)region["height"] == 0)
            {
                User32.RECT rcWin = new User32.RECT();
                User32.GetWindowRect(hWnd, ref rcWin);
                return new JObject { new JProperty("x", region["x"]), new JProperty("y", region["y"]), new JProperty("width", rcWin.Width), new JProperty("height", rcWin.Height) };
            }
            else
            {
                return region;
            }
        }

        /// <summary>
        /// Appends a virtual-key code for each modifier name found as a substring of sKeyModifiers:
        /// Alt 18, Ctrl 17, Shift 16, Win 91. They are always added in that order, whatever their
        /// order in the string. A null string, "none" or "[]" adds nothing, and existing entries in
        /// keyList are kept.
        /// </summary>
        private static void FillKeyList(string sKeyModifiers, ref List<int> keyList)
        {
            if (sKeyModifiers != null && sKeyModifiers != "none" && sKeyModifiers != "[]")
            {
                string sKL = sKeyModifiers;
                if (sKeyModifiers.IndexOf("Alt") != -1)
                {
                    keyList.Add(18);
                }
                if (sKL.IndexOf("Ctrl") != -1)
                {
                    keyList.Add(17);
                }
                if (sKL.IndexOf("Shift") != -1)
                {
                    keyList.Add(16);
                }
                if (sKL.IndexOf("Win") != -1)
                {
                    keyList.Add(91);
                }
            }
        }

        /// <summary>
        /// Picks a point of the found rectangle according to sCursorPosition and adds the cursor
        /// offsets; any value other than the four corners falls to Center.
        /// </summary>
        private static System.Windows.Point CalcPointOffset(Rect baseRect, OptionalArgs optArgs)
        {
            int iX, iY;
            switch (optArgs.sCursorPosition)
            {
                // Corners come from the WPF Rect properties, so right and bottom are X+Width and
                // Y+Height. Example: rect (140,110) sized 60 by 20 gives TopRight (200,110) and
                // BottomRight (200,130).
                case MouseCursorPosition.TopLeft:
                    {
                        iX = (int)baseRect.TopLeft.X +
                            optArgs.iCursorOffsetX;
                        iY = (int)baseRect.TopLeft.Y +
                            optArgs.iCursorOffsetY;
                    }
                    break;
                case MouseCursorPosition.TopRight:
                    {
                        iX = (int)baseRect.TopRight.X +
                            optArgs.iCursorOffsetX;
                        iY = (int)baseRect.TopRight.Y +
                            optArgs.iCursorOffsetY;
                    }
                    break;
                case MouseCursorPosition.BottomLeft:
                    {
                        iX = (int)baseRect.BottomLeft.X +
                            optArgs.iCursorOffsetX;
                        iY = (int)baseRect.BottomLeft.Y +
                            optArgs.iCursorOffsetY;
                    }
                    break;
                case MouseCursorPosition.BottomRight:
                    {
                        iX = (int)baseRect.BottomRight.X +
                            optArgs.iCursorOffsetX;
                        iY = (int)baseRect.BottomRight.Y +
                            optArgs.iCursorOffsetY;
                    }
                    break;
                case MouseCursorPosition.Center:
                default:
                    {
                        // Center uses integer halves. Example: rect (140,110) sized 61 by 20 with
                        // offset (5,0) gives (140+30+5, 110+10) = (175,120).
                        iX = (int)baseRect.X +
                            (int)baseRect.Width / 2 +
                            optArgs.iCursorOffsetX;
                        iY = (int)baseRect.Y +
                            (int)baseRect.Height / 2 +
                            optArgs.iCursorOffsetY;
                    }
                    break;
            }
            return new System.Windows.Point(iX, iY);
        }

        /// <summary>
        /// 点击方法
        /// </summary>
        /// <param name="sContext">执行上下文名称</param>
        /// <param name="sElementSelector">元素定位元素定位信息</param>
        /// <param name="sButton">要点击的按钮</param>
        /// <param name="sType">操作类别</param>
        /// <param name="iTimeOut">超时(ms)</param>
        /// <param name="sOption">可选参数</param>
        public void Click(string sContext, string sElementSelector, string sButton = "left", string sType = "click", int iTimeOut = 10000, string sOption = "")
        {
            Console.WriteLine("#Enter UiDetection.Click");
            MouseButtonType sbtn;
            // If sButton does not parse, sbtn keeps the enum's zero value, and the same holds for
            // sType below; this TryParse overload is case-sensitive.
            Enum.TryParse(sButton, out sbtn);
            MouseActionType sact;
            Enum.TryParse(sType, out sact);
            OptionalArgs opt = new OptionalArgs(sOption);
            if (StringResWapper.IsJsonEmpty(sElementSelector))
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringSelectorEmpty", "selector empty.") );
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0 || iTimeOut >= 99999999)
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringParamsErr", "params error.") );
            }
            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    try
                    {
                        Console.WriteLine("#UiDetection.Click search window");
                        JObject jsonRoot = JObject.Parse(sElementSelector);
                        JObject jsonRootLight = new JObject { new JProperty("wnd", jsonRoot["wnd"]) };
                        // A selector without cv_engine_version throws here, and the catch below
                        // handles it like any other failure.
                        int iWndEngineVer = (int)jsonRoot["cv_engine_version"];
                        // As in Scope, the deadline uses whole seconds only, so a timeout below
                        // 1000 gives one attempt and no retry.
                        DateTime deadline = DateTime.Now.AddSeconds(iTimeOut/1000);
                        UIRobot root = new UIRobot();
                        // Only the wnd part of the selector is used for the window search, which
                        // waits up to iTimeOut; the descriptor and region are read from jsonRoot
                        // inside the loop.
                        IUIRobotElement win = root.FindElement(JsonConvert.SerializeObject(jsonRootLight), iTimeOut);
                        int ret = 0;
                        if (win != null)
                        {
                            do
                            {
                                // When requested, the window is raised on every pass, before its
                                // rectangle is read.
                                if (opt.bSetForeground) {
                                    SetForeground((IntPtr)win.GetMainHandle());
                                }
                                JObject objWinRegion = JObject.Parse(win.UiElementGetRect("screen"));
                                // The stored cv_region gives the target area relative to the
                                // window; a zero width or height makes NZRegion use the window's
                                // full size.
                                JObject objTargetRegion = NZRegion((IntPtr)win.GetMainHandle(), (JObject)jsonRoot["cv_region"]);
                                JObject descriptor = (JObject)jsonRoot["cv_descriptor"];
                                // Tagging the descriptor with the context name ties the lookup to
                                // that context's detection. The write goes into jsonRoot's own
                                // object and is simply repeated on each pass.
                                descriptor["cv_handle"] = sContext;
                                JObject jsonRect = JObject.Parse(FindRegionByCvDescriptor(JsonConvert.SerializeObject(descriptor)));
                                ret = (int)jsonRect["result_code"];
                                if (ret == 0)
                                {
                                    // The found rectangle is relative to the target region, so the
                                    // three offsets add up. Example: window (100,50), region
                                    // (10,20) and found (30,40) sized 60 by 20 give the screen
                                    // rectangle (140,110,60,20) and, at Center with no offset, the
                                    // point (170,120).
                                    var dstPoint = CalcPointOffset(
                                        new Rect(
                                            (int)objWinRegion["x"] + (int)objTargetRegion["x"] + (int)jsonRect["x"],
                                            (int)objWinRegion["y"] + (int)objTargetRegion["y"] + (int)jsonRect["y"],
                                            (int)jsonRect["width"],
                                            (int)jsonRect["height"]),
                                        opt);
                                    // The click is aimed at the window's main handle at the
                                    // computed screen point; button, action and opt decide how it
                                    // is delivered.
                                    UIRobot.MouseSimulateOrMessage((IntPtr)win.GetMainHandle(), (int)dstPoint.X, (int)dstPoint.Y, sbtn, sact, opt);
                                    break;
                                }
                                else
                                {
                                    // On failure the loop waits 500 ms, re-runs detection with the
                                    // options Scope stored for this context, waits 1000 ms and
                                    // looks again. If no context is stored, the loop ends and the
                                    // error below is raised.
                                    if (UIRobot.InterruptibleDelay(500)) break;
                                    ContextInfo ctx = GetContextInfo(sContext);
                                    if (ctx == null) break;
                                    // Whether this pass worked is decided by the next
                                    // FindRegionByCvDescriptor call, not by the value returned
                                    // here.
                                    GetDetectResult(sContext, ctx.szOptParams, iWndEngineVer, win, objWinRegion, objTargetRegion);
                                    if (UIRobot.InterruptibleDelay(1000)) break;
                                }
                            } while (DateTime.Compare(DateTime.Now, deadline) < 0);
                            win.Dispose();
                        }
                        else
                        {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringElementNotFound", "element not found.") );
                        }
                        if (ret != 0) {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringCVCode"+ret, "Detection error.") );
                        }
                    }
                    catch (Exception)
                    {
                        // Unless bContinueOnError is set, the exception is rethrown with its
                        // original stack trace.
                        if (opt.bContinueOnError) return;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 获取方法
        /// </summary>
        /// <param name="sContext">执行上下文名称</param>
        /// <param name="sElementSelector">元素定位元素定位信息</param>
        /// <param name="sType">操作类别</param>
        /// <param name="iTimeOut">超时(ms)</param>
        /// <param name="sOption">可选参数</param>
        /// <returns>获取的文字</returns>
        public string Get(string sContext, string sElementSelector, string sType = "OCR", int iTimeOut = 10000, string sOption = "")
        {
            // With bContinueOnError set, every failure path below returns an empty string instead
            // of throwing.
            OptionalArgs opt = new OptionalArgs(sOption);
            if (StringResWapper.IsJsonEmpty(sElementSelector))
            {
                if (opt.bContinueOnError) return "";
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringSelectorEmpty", "selector empty.") );
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0 || iTimeOut >= 99999999)
            {
                if (opt.bContinueOnError) return "";
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringParamsErr", "params error.") );
            }
            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    try
                    {
                        // 初始化上下文界面：find窗口
                        JObject jsonRoot = JObject.Parse(sElementSelector);
                        JObject jsonRootLight = new JObject { new JProperty("wnd", jsonRoot["wnd"]) };
                        int iWndEngineVer = (int)jsonRoot["cv_engine_version"];
                        // 复制文本的情况需要清空剪贴板
                        if (sType != "OCR")
                        {
                            // Clipboard access needs an STA thread, so a short-lived STA thread
                            // clears the clipboard and is joined before going on; a failed clear
                            // is ignored. Starting from an empty clipboard means a copy that
                            // yields nothing is not mistaken for older text.
                            Thread thread = new Thread(() => { try { Clipboard.Clear(); } catch (Exception) { } });
                            thread.SetApartmentState(ApartmentState.STA);
                            thread.Start();
                            thread.Join();
                        }
                        // 查找界面
                        DateTime deadline = DateTime.Now.AddSeconds(iTimeOut/1000);
                        UIRobot root = new UIRobot();
                        // The window search waits up to iTimeOut, and the loop below retries until
                        // the whole-second deadline.
                        IUIRobotElement win = root.FindElement(JsonConvert.SerializeObject(jsonRootLight), iTimeOut);
                        int ret = 0;
                        if (win != null)
                        {
                            do
                            {
                                JObject objWinRegion = JObject.Parse(win.UiElementGetRect("screen"));
                                JObject objTargetRegion = NZRegion((IntPtr)win.GetMainHandle(), (JObject)jsonRoot["cv_region"]);
                                // 查找目标区域
                                JObject descriptor = (JObject)jsonRoot["cv_descriptor"];
                                descriptor["cv_handle"] = sContext;
                                // Any sType other than OCR takes the select-and-copy branch;
                                // ClipLine also limits that selection to a single line.
                                if (sType == "OCR")
                                {
                                    // OCR needs no mouse or keyboard action: the library reads
                                    // text from the matched region, and the window is disposed
                                    // before the text is returned.
                                    JObject jsonOcr = JObject.Parse(GetOcrByCvDescriptor(JsonConvert.SerializeObject(descriptor)));
                                    ret = (int)jsonOcr["result_code"];
                                    System.Console.WriteLine("##Ocr result={0},{1}", ret, jsonOcr["result_msg"]);
                                    if (ret == 0)
                                    {
                                        win.Dispose();
                                        return (string)jsonOcr["text"];
                                    }
                                    else
                                    {
                                        // On an OCR failure, the same re-detection step as in the
                                        // other actions runs; the one-second wait at the end of
                                        // the loop applies to both branches.
                                        if (UIRobot.InterruptibleDelay(500)) break;
                                        ContextInfo ctx = GetContextInfo(sContext);
                                        if (ctx == null) break;
                                        GetDetectResult(sContext, ctx.szOptParams, iWndEngineVer, win, objWinRegion, objTargetRegion);
                                    }
                                }
                                else
                                {
                                    JObject jsonRect = JObject.Parse(FindRegionByCvDescriptor(JsonConvert.SerializeObject(descriptor)));
                                    ret = (int)jsonRect["result_code"];
                                    System.Console.WriteLine("##FindRegion result_code={0},{1}", ret, jsonRect["result_msg"]);
                                    if (ret == 0)
                                    {
                                        if (opt.bSetForeground) {
                                            SetForeground((IntPtr)win.GetMainHandle());
                                        }
                                        // Screen rectangle of the found text, built from window,
                                        // region and found offsets as in Click.
                                        System.Drawing.Rectangle rcSelect = new System.Drawing.Rectangle(
                                            (int)objWinRegion["x"] + (int)objTargetRegion["x"] + (int)jsonRect["x"],
                                            (int)objWinRegion["y"] + (int)objTargetRegion["y"] + (int)jsonRect["y"],
                                            (int)jsonRect["width"],
                                            (int)jsonRect["height"]);
                                        // 框选的起止坐标
                                        int iX1 = rcSelect.X + 1;
                                        // The selection starts just inside the top-left corner and
                                        // ends inside the right edge, 8 pixels above the bottom.
                                        // Example: rectangle (140,110) sized 60 by 20 selects from
                                        // (141,112) to (199,122). With a height of 8 or less, or
                                        // with ClipLine, the end stays on the start row at y 112.
                                        int iY1 = rcSelect.Y + 2;
                                        int iX2 = rcSelect.Right - 1;
                                        int iY2 = rcSelect.Height > 8 ? rcSelect.Bottom - 8 : rcSelect.Y + 2;
                                        if (sType == "ClipLine")
                                            iY2 = rcSelect.Y + 2;
                                        // A plain left click at the start point places the caret
                                        // there.
                                        User32.SetCursorPos(iX1, iY1);
                                        User32.mouse_event(User32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
                                        User32.mouse_event(User32.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                                        // 取前台窗口的线程信息
                                        IntPtr hFWnd = User32.GetForegroundWindow();
                                        int pid = 0;
                                        // After the click, the thread that owns the foreground
                                        // window is found, and its input is attached to this
                                        // thread while the selection and copy keys are sent; it is
                                        // detached again at the end.
                                        int remoteThreadId = User32.GetWindowThreadProcessId(hFWnd, out pid);
                                        GUITHREADINFO lGTI = new GUITHREADINFO();
                                        lGTI.cbSize = Marshal.SizeOf(lGTI);
                                        User32.GetGUIThreadInfo(remoteThreadId, ref lGTI);
                                        User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)remoteThreadId, 1);
                                        Thread.Sleep(70);
                                        // Holding Shift while clicking the end point extends the
                                        // selection from the caret; short sleeps separate the key
                                        // and mouse steps.
                                        User32.keybd_event(User32.VK_SHIFT, 0, 0x0000, 0);
                                        Thread.Sleep(30);
                                        User32.SetCursorPos(iX2, iY2);
                                        User32.mouse_event(User32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
                                        User32.mouse_event(User32.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                                        Thread.Sleep(30);
                                        User32.keybd_event(User32.VK_SHIFT, 0, User32.KEYEVENTF_KEYUP, 0);
                                        // Ctrl plus virtual key 0x43, the C key, copies the
                                        // selection. C is held for 100 ms, then both keys are
                                        // released in reverse order.
                                        User32.keybd_event(User32.VK_CONTROL, 0, 0x0000, 0);
                                        User32.keybd_event(0x43, 0, 0x0000, 0);
                                        Thread.Sleep(100);
                                        User32.keybd_event(0x43, 0, User32.KEYEVENTF_KEYUP, 0);
                                        User32.keybd_event(User32.VK_CONTROL, 0, User32.KEYEVENTF_KEYUP, 0);
                                        User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)remoteThreadId, 0);
                                        Thread.Sleep(75);
                                        // 读取剪贴板中的文本
                                        string sText = null;
                                        Exception clipErr = null;
                                        // The text is read and then the clipboard is cleared, on
                                        // an STA thread, so the copied text does not stay on the
                                        // clipboard. A failure to read is raised; a failure to
                                        // clear is ignored.
                                        Thread thread = new Thread(() => { try { sText = Clipboard.GetText(); Clipboard.Clear(); } catch (Exception e) { if (sText == null) clipErr = e; } });
                                        thread.SetApartmentState(ApartmentState.STA);
                                        thread.Start();
                                        thread.Join();
                                        win.Dispose();
                                        // A failure to read is raised only after the window is
                                        // disposed, and it reaches the catch below like any other
                                        // error.
                                        if (clipErr != null) throw clipErr;
                                        return sText;
                                    }
                                    else
                                    {
                                        if (UIRobot.InterruptibleDelay(500)) break;
                                        ContextInfo ctx = GetContextInfo(sContext);
                                        if (ctx == null) break;
                                        GetDetectResult(sContext, ctx.szOptParams, iWndEngineVer, win, objWinRegion, objTargetRegion);
                                    }
                                }
                                // This is reached only after a failed lookup in either branch,
                                // since success returns; an interrupt during the wait ends the
                                // loop.
                                if (UIRobot.InterruptibleDelay(1000)) break;
                            } while (DateTime.Compare(DateTime.Now, deadline) < 0);
                            win.Dispose();
                        }
                        else
                        {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringElementNotFound", "element not found.") );
                        }
                        // Reaching this point with a non-zero code means the deadline passed, an
                        // interrupt came or no context was stored; the message key is built from
                        // the code as in Scope.
                        if (ret != 0) {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringCVCode"+ret, "Detection error.") );
                        }
                    }
                    catch (Exception)
                    {
                        // With bContinueOnError set, any failure inside the lock yields an empty
                        // string.
                        if (opt.bContinueOnError) return "";
                        throw;
                    }
                }
            }
            // Not reached: each pass of the loop either returns the text or leaves ret non-zero.
            return "";
        }

        /// <summary>
        /// 录入文本方法
        /// </summary>
        /// <param name="sContext">执行上下文名称</param>
        /// <param name="sElementSelector">元素定位元素定位信息</param>
        /// <param name="sText">录入的文本</param>
        /// <param name="bEmptyField">是否清除已有数据</param>
        /// <param name="sOption">可选参数</param>
        public void InputText(string sContext, string sElementSelector, string sText, bool bEmptyField = false, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string sOption = "")
        {
            OptionalArgs opt = new OptionalArgs(sOption);
            if (StringResWapper.IsJsonEmpty(sElementSelector))
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringSelectorEmpty", "selector empty.") );
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0 || iTimeOut >= 99999999)
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringParamsErr", "params error.") );
            }
            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    try
                    {
                        JObject jsonRoot = JObject.Parse(sElementSelector);
                        JObject jsonRootLight = new JObject { new JProperty("wnd", jsonRoot["wnd"]) };
                        int iWndEngineVer = (int)jsonRoot["cv_engine_version"];
                        DateTime deadline = DateTime.Now.AddSeconds(iTimeOut/1000);
                        UIRobot root = new UIRobot();
                        // Only the wnd part of the selector is used for the window search, which
                        // waits up to iTimeOut.
                        IUIRobotElement win = root.FindElement(JsonConvert.SerializeObject(jsonRootLight), iTimeOut);
                        int ret = 0;
                        if (win != null)
                        {
                            do
                            {
                                if (opt.bSetForeground) {
                                    SetForeground((IntPtr)win.GetMainHandle());
                                }
                                JObject objWinRegion = JObject.Parse(win.UiElementGetRect("screen"));
                                // The target region is relative to the window, with a zero width
                                // or height replaced by the window's full size.
                                JObject objTargetRegion = NZRegion((IntPtr)win.GetMainHandle(), (JObject)jsonRoot["cv_region"]);
                                JObject descriptor = (JObject)jsonRoot["cv_descriptor"];
                                descriptor["cv_handle"] = sContext;
                                JObject jsonRect = JObject.Parse(FindRegionByCvDescriptor(JsonConvert.SerializeObject(descriptor)));
                                ret = (int)jsonRect["result_code"];
                                if (ret == 0)
                                {
                                    // Screen rectangle of the input field, built from window,
                                    // region and found offsets as in Click.
                                    System.Drawing.Rectangle rcSelect = new System.Drawing.Rectangle(
                                        (int)objWinRegion["x"] + (int)objTargetRegion["x"] + (int)jsonRect["x"],
                                        (int)objWinRegion["y"] + (int)objTargetRegion["y"] + (int)jsonRect["y"],
                                        (int)jsonRect["width"],
                                        (int)jsonRect["height"]);
                                    // 鼠标到输入框并点击
                                    User32.POINT oldPoint = new User32.POINT();
                                    // The cursor position is saved, the field's center is clicked
                                    // with default options, and the cursor is put back where it
                                    // was. Example: field (140,110) sized 60 by 20 is clicked at
                                    // (170,120). The caller's cursor-position and offset settings
                                    // do not apply to this click.
                                    User32.GetCursorPos(out oldPoint);
                                    UIRobot.MouseSimulateOrMessage((IntPtr)win.GetMainHandle(), rcSelect.X + rcSelect.Width / 2, rcSelect.Y + rcSelect.Height / 2,
                                        MouseButtonType.left, MouseActionType.click, new OptionalArgs(""));
                                    User32.SetCursorPos(oldPoint.x, oldPoint.y);
                                    Thread.Sleep(75);
                                    // 如果需要先清空
                                    if (bEmptyField)
                                    {
                                        // Home, then Shift+End, then Backspace selects the current
                                        // line from start to end and deletes it. All three keys
                                        // are sent with simulate options of their own, not with
                                        // opt.
                                        UIRobot.KeyboardSimulateOrMessageKeyCode((IntPtr)win.GetMainHandle(), User32.VK_HOME, "press", new OptionalArgs("{\"sSimulate\":\"simulate\",\"sKeyModifiers\":[]}"));  // Home
                                        UIRobot.KeyboardSimulateOrMessageKeyCode((IntPtr)win.GetMainHandle(), User32.VK_END, "press", new OptionalArgs("{\"sSimulate\":\"simulate\",\"sKeyModifiers\":[\"Shift\"]}"));   // End
                                        UIRobot.KeyboardSimulateOrMessageKeyCode((IntPtr)win.GetMainHandle(), 0x08, "press", new OptionalArgs("{\"sSimulate\":\"simulate\"}"));  // Back
                                    }
                                    // The text is typed into the window with iDelayBetweenKeys
                                    // between characters, using the caller's options.
                                    UIRobot.KeyboardSimulateOrMessageString((IntPtr)win.GetMainHandle(), sText, iDelayBetweenKeys, opt);
                                    break;
                                }
                                else
                                {
                                    // On failure the loop waits 500 ms, re-runs detection with the
                                    // options Scope stored, waits 1000 ms and looks again; without
                                    // a stored context, the loop ends and the error below is
                                    // raised.
                                    if (UIRobot.InterruptibleDelay(500)) break;
                                    ContextInfo ctx = GetContextInfo(sContext);
                                    if (ctx == null) break;
                                    GetDetectResult(sContext, ctx.szOptParams, iWndEngineVer, win, objWinRegion, objTargetRegion);
                                    if (UIRobot.InterruptibleDelay(1000)) break;
                                }
                            } while (DateTime.Compare(DateTime.Now, deadline) < 0);
                            win.Dispose();
                        }
                        else
                        {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringElementNotFound", "element not found.") );
                        }
                        if (ret != 0) {
                            // The message key is built from the final result code, as in the other
                            // actions.
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringCVCode"+ret, "detection error.") );
                        }
                    }
                    catch (Exception)
                    {
                        if (opt.bContinueOnError) return;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 悬浮方法
        /// </summary>
        /// <param name="sContext">执行上下文名称</param>
        /// <param name="sElementSelector">元素定位元素定位信息</param>
        /// <param name="sOption">可选参数</param>
        public void Hover(string sContext, string sElementSelector, int iTimeOut = 10000, string sOption = "")
        {
            Console.WriteLine("#Enter UiDetection.Hover");
            OptionalArgs opt = new OptionalArgs(sOption);
            if (StringResWapper.IsJsonEmpty(sElementSelector))
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringSelectorEmpty", "selector empty.") );
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0 || iTimeOut >= 99999999)
            {
                if (opt.bContinueOnError) return;
                throw new ArgumentException( StringResWapper.TryGetString("UiDetection/StringParamsErr", "params error.") );
            }
            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    try
                    {
                        Console.WriteLine("#UiDetection.Hover search window");
                        JObject jsonRoot = JObject.Parse(sElementSelector);
                        JObject jsonRootLight = new JObject { new JProperty("wnd", jsonRoot["wnd"]) };
                        int iWndEngineVer = (int)jsonRoot["cv_engine_version"];
                        // As in the other actions, the deadline uses whole seconds only, so a
                        // timeout below 1000 allows a single attempt.
                        DateTime deadline = DateTime.Now.AddSeconds(iTimeOut / 1000);
                        UIRobot root = new UIRobot();
                        IUIRobotElement win = root.FindElement(JsonConvert.SerializeObject(jsonRootLight), iTimeOut);
                        int ret = 0;
                        if (win != null)
                        {
                            do
                            {
                                if (opt.bSetForeground)
                                {
                                    SetForeground((IntPtr)win.GetMainHandle());
                                }
                                JObject objWinRegion = JObject.Parse(win.UiElementGetRect("screen"));
                                // The target region is relative to the window, with a zero width
                                // or height replaced by the window's full size.
                                JObject objTargetRegion = NZRegion((IntPtr)win.GetMainHandle(), (JObject)jsonRoot["cv_region"]);
                                JObject descriptor = (JObject)jsonRoot["cv_descriptor"];
                                descriptor["cv_handle"] = sContext;
                                JObject jsonRect = JObject.Parse(FindRegionByCvDescriptor(JsonConvert.SerializeObject(descriptor)));
                                ret = (int)jsonRect["result_code"];
                                if (ret == 0)
                                {
                                    // Point selection follows opt's cursor position and offsets,
                                    // on the screen rectangle built as in Click.
                                    var dstPoint = CalcPointOffset(
                                        new Rect(
                                            (int)objWinRegion["x"] + (int)objTargetRegion["x"] + (int)jsonRect["x"],
                                            (int)objWinRegion["y"] + (int)objTargetRegion["y"] + (int)jsonRect["y"],
                                            (int)jsonRect["width"],
                                            (int)jsonRect["height"]),
                                        opt);
                                    // Hovers at the chosen screen point on the window's main
                                    // handle, with no button action.
                                    UIRobot.HoverSimulateOrMessage((IntPtr)win.GetMainHandle(), (int)dstPoint.X, (int)dstPoint.Y, opt);
                                    break;
                                }
                                else
                                {
                                    // On failure the loop waits 500 ms, re-runs detection with the
                                    // options Scope stored, waits 1000 ms and looks again; without
                                    // a stored context, the loop ends and the error below is
                                    // raised.
                                    if (UIRobot.InterruptibleDelay(500)) break;
                                    ContextInfo ctx = GetContextInfo(sContext);
                                    if (ctx == null) break;
                                    GetDetectResult(sContext, ctx.szOptParams, iWndEngineVer, win, objWinRegion, objTargetRegion);
                                    if (UIRobot.InterruptibleDelay(1000)) break;
                                }
                            } while (DateTime.Compare(DateTime.Now, deadline) < 0);
                            win.Dispose();
                        }
                        else
                        {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringElementNotFound", "element not found.") );
                        }
                        if (ret != 0) {
                            throw new Exception( StringResWapper.TryGetString("UiDetection/StringCVCode"+ret, "detection error.") );
                        }
                    }
                    catch (Exception)
                    {
                        if (opt.bContinueOnError) return;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 检查元素是否存在
        /// </summary>
        /// <param name="sContext">执行上下文名称</param>
        /// <param name="sElementSelector">元素定位元素定位信息</param>
        /// <param name="sOption">可选参数</param>
        public bool Exists(string sContext, string sElementSelector, string sOption = "")
        {
            // Returns true only when the window is found within 1000 ms and a single descriptor
            // lookup matches; there is no retry and no re-detection. Exceptions inside the try
            // give false, while the argument checks before it throw unless bContinueOnError is
            // set.
            OptionalArgs opt = new OptionalArgs(sOption);
            if (StringResWapper.IsJsonEmpty(sElementSelector))
            {
                if (opt.bContinueOnError) return false;
                throw new ArgumentException( StringResWapper.TryGetString("CV/StringSelectorEmpty", "selector empty.") );
            }
            // There is no timeout argument, so only the delays are checked; the resource keys here
            // use the CV/ prefix.
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0)
            {
                if (opt.bContinueOnError) return false;
                throw new ArgumentException( StringResWapper.TryGetString("CV/StringParamsErr", "params error.") );
            }
            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    try
                    {
                        // 初始化上下文界面：find窗口
                        JObject jsonRoot = JObject.Parse(sElementSelector);
                        JObject jsonRootLight = new JObject { new JProperty("wnd", jsonRoot["wnd"]) };
                        int iWndEngineVer = (int)jsonRoot["cv_engine_version"];
                        // 查找界面
                        UIRobot root = new UIRobot();
                        // The window search waits a fixed 1000 ms.
                        IUIRobotElement win = root.FindElement(JsonConvert.SerializeObject(jsonRootLight), 1000);
                        if (win == null)
                            return false;
                        if (opt.bSetForeground) {
                            SetForeground((IntPtr)win.GetMainHandle());
                        }
                        // The window is released before the region lookup, which needs only the
                        // descriptor and the context name.
                        win.Dispose();
                        // 查找目标区域
                        JObject descriptor = (JObject)jsonRoot["cv_descriptor"];
                        // The descriptor is tagged with the context name so the lookup uses that
                        // context's detection.
                        descriptor["cv_handle"] = sContext;
                        JObject jsonRect = JObject.Parse(FindRegionByCvDescriptor(JsonConvert.SerializeObject(descriptor)));
                        if ((int)jsonRect["result_code"] == 0)
                        {
                            // On a match, the call also waits iDelayAfter before returning true.
                            UIRobot.InterruptibleDelay(opt.iDelayAfter);
                            return true;
                        }
                    }
                    catch (Exception) { }
                }
            }
            // Reached when the lookup returns a non-zero code or anything in the try throws.
            return false;
        }
    }
}
