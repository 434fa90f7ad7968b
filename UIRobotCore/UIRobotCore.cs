/*
 * Resolves JSON selectors to desktop UI elements, waits for them, scrapes paged lists, decrypts
 * stored secrets, and sends mouse and keyboard input either through SendInput or as posted window
 * messages. Searches run through TimeoutCheck, which runs FindElementOnce_ on a worker thread
 * capped at 15 seconds. FindElement repeats that about once a second until its deadline. The
 * instance flag _bRestoreWindow is set by SetOption, FindAndActiveElement and UiElementWait, and
 * tells each search whether to bring the matched window forward. Longer waits poll the engine's
 * IsStop export, so a stop request ends them early. Message-mode input attaches to the target
 * thread's input queue first and detaches afterwards.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using EltaRen;
using KeyBox;

namespace UIRobotCore
{
    [Guid("63C9307A-0400-4230-8777-FB119C06FAAF")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class UIRobot : IUIRobot
    {
        public static object _globalLock = new object();
        private const string CLASS_NAME = "UIRobot";
        /// <summary>
        /// Bit flag read by SetOption. When it is set, later searches restore the matched window
        /// and bring its root window to the foreground.
        /// </summary>
        public const int OPTION_RESTORE_WINDOW = 0x01;
        /// <summary>
        /// Read by FindElementOnce_ on every search. UiElementExists and UiElementWait clear it
        /// before searching. FindAndActiveElement sets it only for the length of its own search,
        /// and SetOption overwrites it. UiElementWait can set it for a hide wait and leaves it set
        /// when it returns.
        /// </summary>
        private bool _bRestoreWindow;

        /// <summary>
        /// Outcomes of SendInputOnce. Only INPUT_ERROR_RETRYABLE makes SendInputTimeout try again;
        /// otherwise the values only need to be distinct case labels.
        /// </summary>
        private const int INPUT_ERROR_OK = 0;
        private const int INPUT_ERROR_NO_RETRY = 2;
        private const int INPUT_ERROR_RETRYABLE = 14;

        // Mouse and key sleep
        private const int MouseMoveDelay = 30;
        /// <summary>
        /// Pause after each click and after foregrounding a window. A tenth of it (10 ms) follows a
        /// jump move and a fifth (20 ms) follows each smooth-move step. MouseWheel also uses it as
        /// the gap between notches.
        /// </summary>
        private const int MouseClickDelay = 100;
        private const int MouseClickDownDelay = 100;
        /// <summary>
        /// Pause before and after the drag motion in MouseDrag, so the target sees the button held
        /// down while the cursor is still.
        /// </summary>
        private const int MouseClickDragDelay = 250;
        /// <summary>
        /// Gap between successive modifier presses and releases, and the back-off between SendInput
        /// retries.
        /// </summary>
        private const int KeyPressDelay =50;

        /// <summary>
        /// Reads the foreground lock timeout, so SetForegroundInternal can set it to zero and later
        /// write the saved value back.
        /// </summary>
        private const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000;
        /// <summary>
        /// Hit-test code for a window's close button. A message-mode click that lands there posts
        /// SC_CLOSE instead of button messages.
        /// </summary>
        private const int HTCLOSE = 20;
        private const int SC_CLOSE = 0xF060;
        /// <summary>
        /// Carries one character per posted message on the message-mode text path.
        /// </summary>
        private const uint WM_IME_CHAR = 0x0286;
        /// <summary>
        /// Backspace, which PrepareInput sends after selecting all text so the selection is
        /// deleted.
        /// </summary>
        private const int VK_BACK = 0x08;

       /// <summary>
       /// Engine stop flag, polled by every stop-aware wait. Each call sits inside try/catch.
       /// InterruptibleDelay treats a throwing call as not stopped, while UiElementWait ends its
       /// loop on it.
       /// </summary>
       [DllImport("BotScript.dll")]
        static extern bool IsStop();

        /// <summary>
        /// Start of the default key material in GetStringFromSecText when no selector is given; the
        /// suffix _robot is appended to it.
        /// </summary>
        private string _domain = "awesome";
        /// <summary>
        /// Sleeps for the requested time in whole-second slices and calls IsStop after each slice.
        /// It sleeps the leftover milliseconds, checks once more, and returns true as soon as a
        /// stop is reported. A stop is therefore noticed at most about one second late. A value of
        /// zero or below sleeps not at all but still makes the final check.
        /// </summary>
        public static bool InterruptibleDelay(int milliSeconds)
        {
            // Example: 2500 gives two 1000 ms slices, each followed by a check, then a 500 ms
            // sleep and the last check. 800 gives no slices and one 800 ms sleep.
            int mainSec = milliSeconds / 1000;
            int remainderMillis = milliSeconds % 1000;
            if (mainSec > 0)
            {

                for (int i = 0; i < mainSec; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        if (IsStop())
                        {

                            return true;
                        }
                    }
                    catch (Exception ex)
                   {
                    }
                }
               
        }
            // A negative input leaves a negative remainder, so this sleep is skipped, just as the
            // slice loop is.
            if (remainderMillis > 0)
            {
                System.Threading.Thread.Sleep(remainderMillis);
            }
            try
            {
                if (IsStop())
                {   
                    return true;
                }
            }
            catch (Exception ex)
            {
            }
            // False means the whole delay elapsed without a stop, and callers take that as
            // permission to continue.
            return false;
        }

        /// <summary>
        /// Tries to make hWnd the foreground window even when another thread owns the current
        /// foreground. In that case it joins the calling thread's input with that thread, saves the
        /// foreground lock timeout and sets it to zero, and lets any process set the foreground. It
        /// then calls SetForegroundWindow, restores the timeout and detaches. A handle that is no
        /// longer a window returns at once, with no pause.
        /// </summary>
        public static void SetForegroundInternal(IntPtr hWnd)
        {
            if (!User32.IsWindow(hWnd))
                return;

            uint foregroundInterval = 0;
            IntPtr foregroundWindow = User32.GetForegroundWindow();
            
            int foregroundThread = Kernel32.GetCurrentThreadId();
            // The thread compared here owns the current foreground window, not hWnd. When the
            // caller already owns the foreground, no attach and no timeout change happen.
            int windowThread = User32.GetWindowThreadProcessId(foregroundWindow, out _);
            
            if (foregroundThread != windowThread)
            {
                User32.AttachThreadInput((IntPtr)foregroundThread, (IntPtr)windowThread, 1);
                // The saved value goes into foregroundInterval, which stays 0 when this branch is
                // skipped.
                User32.SystemParametersInfoGet(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref foregroundInterval, 0);
                User32.SystemParametersInfoSet(User32.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, 0, User32.SPIF_SENDWININICHANGE | User32.SPIF_UPDATEINIFILE);
                // -1 lets any process set the foreground window.
                User32.AllowSetForegroundWindow(-1);

            }

            User32.SetForegroundWindow(hWnd);

            // Same condition as above, so the timeout is written back and the threads detached
            // only when this call changed them.
            if (foregroundThread != windowThread)
            {
                User32.SystemParametersInfoSet(User32.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, foregroundInterval, User32.SPIF_SENDWININICHANGE | User32.SPIF_UPDATEINIFILE);
                User32.AttachThreadInput((IntPtr)foregroundThread, (IntPtr)windowThread, 0);
            }
            // Gives the activated window time to repaint before any input that follows.
            Thread.Sleep(MouseClickDelay);
        }

  

        /// <summary>
        /// One search with no retry and no hang guard. FindElementOnce_ runs on the calling thread
        /// with the current _bRestoreWindow. It returns null when nothing matches and lets selector
        /// parse errors propagate.
        /// </summary>
        public IUIRobotElement UiElementFind(string objUiElement, string dictOption = null)
        {
            new OptionalArgs(dictOption);
            return FindElementOnce_(objUiElement);
        }

        /// <summary>
        /// Takes a JSON array of selectors and searches each one once, in order. The result array
        /// lines up index for index with the input and holds null for selectors that matched
        /// nothing. Any exception, such as malformed JSON or a failing search, discards the partial
        /// list: the method waits iDelayAfter with stop checks and returns null.
        /// </summary>
        public IUIRobotElement[] UiElementFindAll(string arrElement, string dictOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(dictOption);

            List<IUIRobotElement> arrResult = new List<IUIRobotElement>();
            try
            {
                foreach (JToken jObject in JArray.Parse(arrElement))
                {
                    // Each array item is turned back into a selector string because
                    // FindElementOnce_ parses text.
                    arrResult.Add(FindElementOnce_(JsonConvert.SerializeObject(jObject)));
                }
            }
            catch (Exception ex)
            {
                InterruptibleDelay(optArgs.iDelayAfter);
                return null;
            }

            return arrResult.ToArray();
        }

        /// <summary>
        /// Answers whether a selector matches right now without moving windows. Restore is switched
        /// off first, and TimeoutCheck runs without throwing, so a search that fails or hangs past
        /// 15 seconds counts as not found. A found element is disposed before returning.
        /// </summary>
        public bool UiElementExists(string objUiElement, string dictOption = null)
        {
            new OptionalArgs(dictOption);
            _bRestoreWindow = false;
            using (IUIRobotElement uiEle = TimeoutCheck(false, FindElementOnce_, objUiElement))
            {
                if (uiEle == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Polls about once a second until the element appears (sMode "show", in any case) or
        /// disappears (any other mode), and throws UIRobotException on timeout. A stop request, or
        /// an IsStop call that throws, ends the wait quietly, without an exception, whatever state
        /// the element is in.
        /// </summary>
        public void UiElementWait(string objUiElement, string sMode = "show", int timeOut =1000, string dictOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(dictOption);
            _bRestoreWindow = false;
            // timeOut is in milliseconds but integer division cuts it to whole seconds. 1000 and
            // 1999 both give one second. Values below 1000 give a deadline of now, which still
            // allows one search before the deadline test.
            DateTime dtDeadline = DateTime.Now.AddSeconds(timeOut/1000);
            bool showOrHide = sMode.Equals("show", StringComparison.OrdinalIgnoreCase);
            // For a hide wait with bSetForeground, restore is turned on for the searches below.
            if (optArgs.bSetForeground && !showOrHide)
            {
                SetOption(OPTION_RESTORE_WINDOW);
            }

            while (true)
            {
                // A hung or failing search returns null, so in hide mode it counts as gone and
                // ends the wait.
                IUIRobotElement uiEle = TimeoutCheck(false, FindElementOnce_, objUiElement);
                if (showOrHide && uiEle != null)
                {
                    // Only presence matters, so the found element is released at once.
                    uiEle.Dispose();
                    break;
                }

                if (!showOrHide && uiEle == null)
                    break;

                // The deadline is tested after the search, so every loop pass searches at least
                // once.
                if (DateTime.Compare(DateTime.Now, dtDeadline) >= 0)
                {
                    throw new UIRobotException("Wait timeout.", "UiElement/StringWaitTimeout");
                }

                // A plain sleep; the stop check follows it explicitly.
                Thread.Sleep(1000);
                try
                {
                    if (IsStop())
                    {
                      
                        break;
                    }
                }
                catch (Exception ex)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Wraps the UI Automation element for a raw window handle, which arrives as int and is
        /// widened to IntPtr.
        /// </summary>
        public IUIRobotElement UiElementFromHandle(int handle)
        {
            AutomationElement element = AutomationElement.FromHandle((IntPtr)handle);
            if (element != null)
                return new UIRobotElement(element);
            else
                return null;
        }

        /// <summary>
        /// Scrapes a list that may span pages. Each pass finds the list element, retrying for up to
        /// 5 seconds, asks it to extract rows with objExtractMetaData, and appends them until
        /// maxResult is reached. It then clicks the next-page link through UI Automation and waits
        /// iDelayBetweenMS before the next pass. If the list is not found, the rows collected so
        /// far are returned, which is an empty array on the first pass.
        /// </summary>
        public string UiElementDataScrap(string objUiElement, string objExtractMetaData, string dictOption = null)
        {
            var option = new OptionalArgs(dictOption);
            var extractDatas = new JArray();
            // maxPage is compared after pageCount is incremented, so a value of 1 or less scrapes
            // exactly one page.
            var maxPage = option.iMaxNumberOfPage;

            var maxResult = option.iMaxNumberOfResult;
            // -1 means no row limit. Example: maxResult 25 with 10 rows per page takes 10, then
            // 10, then 5 rows from the third page, and stops.
            if (maxResult == -1)
                maxResult = int.MaxValue;

            var resultCount = 0;
            var pageCount = 0;
            while (true)
            {
                JArray pageDatas;
                // FindElement honours _bRestoreWindow and rethrows search errors and hangs. Null
                // here only means the 5-second retry ran out.
                using (IUIRobotElement listElement = FindElement(objUiElement, 5000))
                {
                    if (listElement == null)
                    {
                        break;
                    }
                    // The list element gets the same option string, so its own extraction settings
                    // also come from dictOption.
                    pageDatas = JArray.Parse(listElement.UiElementDataScrap(objExtractMetaData, dictOption));
                }
                foreach (var e in pageDatas)
                {
                    extractDatas.Add(e);
                    resultCount++;
                    if (resultCount >= maxResult)
                    {
                        // Leaves only the row loop; the check below then ends the page loop.
                        break;
                    }
                }
                pageCount++;
                // Stops when the row limit is hit, when no next-page selector was given, or when
                // the page limit is reached.
                if (resultCount >= maxResult || option.objNextLinkElement == null || pageCount >= maxPage)
                    break;

                /// Find and click next page.
                using (IUIRobotElement nextLinkElement = FindElementOnce_(JsonConvert.SerializeObject(option.objNextLinkElement)))
                {
                    // The next link is searched once, with no retry. If it is missing, the last
                    // page has been reached and the loop ends.
                    if (nextLinkElement != null)
                        nextLinkElement.MouseAction("left", "click", 10000, "{\"sSimulate\":\"uia\"}");
                    else
                        break;
                }

                // Gives the new page time to load before the list is searched again.
                Thread.Sleep(option.iDelayBetweenMS);
            }
            return JsonConvert.SerializeObject(extractDatas);
        }
        /// <summary>
        /// Returns the cursor's screen position as a JSON object with integer x and y fields, for
        /// example {"x":640,"y":360}.
        /// </summary>
        public string MouseGetPos()
        {
            JObject jObject = new JObject();
            User32.POINT Point;
            User32.GetCursorPos(out Point);
            jObject["x"] = Point.x;
            jObject["y"] = Point.y;
            return JsonConvert.SerializeObject(jObject);
        }
        /// <summary>
        /// The cursor counts as busy when it is showing and either the window under it fails to
        /// answer WM_NULL within 5 seconds or it matches the standard wait cursor. A hidden cursor
        /// always counts as idle.
        /// </summary>
        public bool MouseIsBusy()
        {
            User32.CURSORINFO pci = new User32.CURSORINFO();
            pci.cbSize = Marshal.SizeOf(typeof(User32.CURSORINFO));

            User32.GetCursorInfo(out pci);
            // Bit 0 of flags is set when the cursor is showing.
            if ((pci.flags & 0x00000001) == 1)
            {
                Cursor cursor = new Cursor(pci.hCursor);
                return IsWinHung(User32.WindowFromPhysicalPoint(pci.ptScreenPos)) || cursor.Equals(Cursors.WaitCursor);
            }

            return false;
        }


        /// <summary>
        /// Spins without sleeping until MouseIsBusy reports idle, and throws UIRobotException once
        /// timeOut milliseconds have passed. Each check can block for up to 5 seconds on a hung
        /// window, so the real wait can run over. A timeOut of zero or less throws without
        /// checking.
        /// </summary>
        public void MouseWaitCursorIdle(int timeOut, string dictOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(dictOption);
            DateTime dtDeadline = DateTime.Now.AddMilliseconds(timeOut);

            while (DateTime.Compare(DateTime.Now, dtDeadline) < 0)
            {
                if (!MouseIsBusy())
                    return;
            }
            throw new UIRobotException("Wait timeout.", "Mouse/StringWaitTimeout");
        }

        /// <summary>
        /// Turns a modifier description into virtual-key codes by case-sensitive substring search,
        /// so both plain text and JSON array text work. Codes are always appended in the order Alt,
        /// Ctrl, Shift, Win, each at most once, and a "Right" prefix picks the right-hand key.
        /// Example: ["Right Alt","Ctrl"] yields VK_RMENU, then VK_CONTROL. Null, empty, none and []
        /// add nothing.
        /// </summary>
        private static void FillKeyList(string sKeyModifiers, ref List<short> keyList)
        {
            if (!string.IsNullOrEmpty(sKeyModifiers) && sKeyModifiers != "none" && sKeyModifiers != "[]")
            {
                var stringKeys = sKeyModifiers;
                if (stringKeys.IndexOf("Alt") != -1)
                {
                    if (stringKeys.IndexOf("Right Alt") != -1) keyList.Add((short)User32.VK_RMENU);
                    else keyList.Add((short)User32.VK_MENU);
                }
                if (stringKeys.IndexOf("Ctrl") != -1)
                {
                    if (stringKeys.IndexOf("Right Ctrl") != -1) keyList.Add((short)User32.VK_RCONTROL);
                    else keyList.Add((short)User32.VK_CONTROL);
                }
                if (stringKeys.IndexOf("Shift") != -1)
                {
                    if (stringKeys.IndexOf("Right Shift") != -1) keyList.Add((short)User32.VK_RSHIFT);
                    else keyList.Add((short)User32.VK_SHIFT);
                }
                if (stringKeys.IndexOf("Win") != -1)
                {
                    if (stringKeys.IndexOf("Right Win") != -1) keyList.Add((short)User32.VK_RWIN);
                    else keyList.Add((short)User32.VK_LWIN);
                }             
            }
        }

        #region SendInput
        /// <summary>
        /// Makes one SendInput call; success requires every event to be inserted. Access denied is
        /// logged and reported as retryable; any other Win32 error is logged and reported as final.
        /// </summary>
        private static int SendInputOnce(uint nInputs, User32.INPUT[] pInputs, int cbSize)
        {
            if (User32.SendInput(nInputs, pInputs, cbSize) == nInputs)
            {
                return INPUT_ERROR_OK;
            }

            int rc = Marshal.GetLastWin32Error();
            if (rc == User32.ERROR_ACCESS_DENIED)
            {
                Logger.Instance.E(CLASS_NAME, "End ERROR_ACCESS_DENIED send input");
                return INPUT_ERROR_RETRYABLE;
            }

            Logger.Instance.E(CLASS_NAME, $"End SendInput error {rc}");

            return INPUT_ERROR_NO_RETRY;
        }

        /// <summary>
        /// Repeats SendInputOnce while it reports retryable, sleeping 50 ms between tries. It gives
        /// up when dwTimeout milliseconds have elapsed or the screen is locked. The elapsed check
        /// comes after a failed try, so a timeout of 0 still allows two attempts about 50 ms apart.
        /// Returns whether the input went through, though every caller here ignores the result.
        /// </summary>
        private static bool SendInputTimeout(uint nInputs, User32.INPUT[] pInputs, int cbSize, int dwTimeout)
        {
            int dwStartTick = Environment.TickCount;
            while (true)
            {
                int rc = SendInputOnce(nInputs, pInputs, cbSize);

                switch (rc)
                {
                    case INPUT_ERROR_OK:
                        return true;
                    case INPUT_ERROR_RETRYABLE:
                        // The tick difference stays correct across TickCount wraparound because
                        // the int subtraction wraps as well.
                        if (Environment.TickCount - dwStartTick > dwTimeout)
                        {
                            Logger.Instance.E(CLASS_NAME, $"timeout");
                            return false;
                        }
                        Thread.Sleep(KeyPressDelay);
                        // Checked after the back-off, so a lock that begins during the retries
                        // ends them early.
                        if (ScreenStatus.IsLock)
                        {
                            Logger.Instance.E(CLASS_NAME, "screen locked");
                            return false;
                        }
                        break;
                    default:
                        Logger.Instance.E(CLASS_NAME, $"end send input exit rc={rc}");
                        return false;
                }
            }
        }

        /// <summary>
        /// Packs one mouse INPUT and sends it with retries. dx and dy matter only with
        /// MOUSEEVENTF_ABSOLUTE, where they lie in the 0 to 65535 range. Button events pass zeros
        /// and act at the current cursor position. mouseData stays 0, so wheel movement goes
        /// through User32.mouse_event instead.
        /// </summary>
        private static void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo, int dwTimeout)
        {
            User32.INPUT[] pInputs = new User32.INPUT[1];
            pInputs[0].type = User32.INPUT_MOUSE;
            pInputs[0].ui.mi.dwFlags = dwFlags;
            pInputs[0].ui.mi.dx = dx;
            pInputs[0].ui.mi.dy = dy;
            pInputs[0].ui.mi.time = 0;
            pInputs[0].ui.mi.dwExtraInfo = new IntPtr(dwExtraInfo);
            pInputs[0].ui.mi.mouseData = 0;

            SendInputTimeout(1, pInputs, Marshal.SizeOf(pInputs[0]), dwTimeout);
        }
        #endregion SendInput


        /// <summary>
        /// Packs one keyboard INPUT for a virtual key and scan code. Keys that Common.IsVkExtended
        /// reports get KEYEVENTF_EXTENDEDKEY, so the extended bit travels with the event.
        /// </summary>
        private static void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo, int dwTimeout)
        {
            if (Common.IsVkExtended(bVk))
            {
                dwFlags |= User32.KEYEVENTF_EXTENDEDKEY;
            }

            User32.INPUT[] pInputs = new User32.INPUT[1];
            pInputs[0].type = User32.INPUT_KEYBOARD;
            pInputs[0].ui.ki.dwFlags = dwFlags;
            pInputs[0].ui.ki.wVk = bVk;
            pInputs[0].ui.ki.wScan = bScan;
            pInputs[0].ui.ki.time = 0;
            pInputs[0].ui.ki.dwExtraInfo = new IntPtr(dwExtraInfo);

            SendInputTimeout(1, pInputs, Marshal.SizeOf(pInputs[0]), dwTimeout);
        }


        /// <summary>
        /// Moves the cursor to screen pixel (x, y) through absolute SendInput events. nSpeed 0
        /// jumps in one event. Otherwise the cursor steps toward the target: on each axis a step
        /// covers the remaining distance divided by nSpeed, is at least 96 units, and is clamped so
        /// it never overshoots. An nSpeed outside 0 to 100, including the -1 that some callers
        /// pass, becomes 8.
        /// </summary>
        private static void MouseMoveExecute(int x, int y, int nSpeed)
        {
            /// Convert coordinates to desktop coordinates
            User32.RECT desktopRect = new User32.RECT();
            User32.GetWindowRect(User32.GetDesktopWindow(), ref desktopRect);
            // Example: on a desktop 1920 pixels wide, x = 960 gives 960 × 65535 / 1919 ≈ 32784.58.
            // Adding 0.99 and truncating gives 32785, so the result nearly always rounds up.
            x = (int)((x * 65535.0 / (desktopRect.right - 1)) + 0.99);
            y = (int)((y * 65535.0 / (desktopRect.bottom - 1)) + 0.99);

            if (nSpeed == 0)
            {
                mouse_event(User32.MOUSEEVENTF_ABSOLUTE | User32.MOUSEEVENTF_MOVE, x, y, 0, 0, 0);

                /// Wait for window redraw
                Thread.Sleep(MouseClickDelay / 10);
            }
            else
            {
                if (nSpeed < 0 || nSpeed > 100)
                    nSpeed = 8;

                /// Move until target point
                User32.POINT posTmp;
                User32.GetCursorPos(out posTmp);

                // The start position goes through the same conversion, so the loop compares like
                // with like and stops exactly on the target.
                int tmpPx = (int)((posTmp.x * 65535.0 / (desktopRect.right - 1)) + 0.99);
                int tmpPy = (int)((posTmp.y * 65535.0 / (desktopRect.bottom - 1)) + 0.99);
                // Example with speed 8 and 32000 units to go: the steps are 4000, 3500, 3062 and
                // so on, shrinking as the cursor nears the target. They end in 96-unit steps and a
                // final clamp, and each step waits 20 ms.
                while (tmpPx != x || tmpPy != y)
                {
                    int grad;
                    if (tmpPx < x)
                    {
                        grad = (x - tmpPx) / nSpeed;
                        // The 96-unit floor keeps the cursor moving when the remaining distance
                        // divided by nSpeed is small, and so ensures the loop ends.
                        if (grad == 0 || grad < 96)
                            grad = 96;
                        // Clamping to the target makes the equality test in the loop condition
                        // reachable.
                        if (tmpPx + grad > x)
                            tmpPx = x;
                        else
                            tmpPx += grad;
                    }
                    else if (tmpPx > x)
                    {
                        grad = (tmpPx - x) / nSpeed;
                        if (grad == 0 || grad < 96)
                            grad = 96;
                        if (tmpPx - grad < x)
                            tmpPx = x;
                        else
                            tmpPx -= grad;
                    }

                    if (tmpPy < y)
                    {
                        grad = (y - tmpPy) / nSpeed;
                        if (grad == 0 || grad < 96)
                            grad = 96;
                        if (tmpPy + grad > y)
                            tmpPy = y;
                        else
                            tmpPy += grad;
                    }
                    else if (tmpPy > y)
                    {
                        grad = (tmpPy - y) / nSpeed;
                        if (grad == 0 || grad < 96)
                            grad = 96;
                        if (tmpPy - grad < y)
                            tmpPy = y;
                        else
                            tmpPy -= grad;
                    }

                    mouse_event(User32.MOUSEEVENTF_ABSOLUTE | User32.MOUSEEVENTF_MOVE, tmpPx, tmpPy, 0, 0, 0);

                    /// Wait for window redraw
                    Thread.Sleep(MouseClickDelay / 5);
                }
            }
        }

        /// <summary>
        /// Clicks at the current cursor position through SendInput. It holds the modifiers, taking
        /// them from optArgs when the argument is empty, performs the button action once (twice for
        /// dbclick), then releases the modifiers in the order they were pressed. A click is down,
        /// 100 ms, up; down and up send only that half, and each action is followed by 100 ms. A
        /// button value other than left, right or middle sends no button events, but the modifiers
        /// are still pressed and released.
        /// </summary>
        private static void MouseClickSimulate(string sKeyModifiers, Common.MouseButtonType iButton, Common.MouseActionType iType, OptionalArgs optArgs)
        {
            if (string.IsNullOrEmpty(sKeyModifiers))
            {
                sKeyModifiers = optArgs.sKeyModifiers;
            }

            List<short> keyList = new List<short>();
            FillKeyList(sKeyModifiers, ref keyList);

            foreach (short key in keyList)
            {
                // Modifier scan codes come from MapVirtualKey; the 1000 ms is the SendInput retry
                // budget.
                keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), 0, 0, 1000);
                Thread.Sleep(KeyPressDelay);
            }

            /// Get cursor position
            User32.POINT point;           
            User32.GetCursorPos(out point);

            // dbclick makes two passes; click, down and up make one.
            int iClickCount = iType == Common.MouseActionType.dbclick ? 2 : 1;

            switch (iButton)
            {
                case Common.MouseButtonType.left:
                    {
                        for (int i = 0; i < iClickCount; i++)
                        {
                            if (iType == Common.MouseActionType.down) // down
                            {
                                mouse_event(User32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0, 1000);
                            }
                            else if (iType == Common.MouseActionType.up) // up
                            {
                                mouse_event(User32.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0, 1000);
                            }
                            else
                            {
                                mouse_event(User32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0, 1000);
                                Thread.Sleep(MouseClickDelay);
                                mouse_event(User32.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0, 1000);
                            }

                            /// Wait for windows redraw
                            Thread.Sleep(Math.Abs(MouseClickDelay));
                        }

                        break;
                    }
                case Common.MouseButtonType.right:
                    {
                        for (int i = 0; i < iClickCount; i++)
                        {
                            if (iType == Common.MouseActionType.down) // down
                            {
                                mouse_event(User32.MOUSEEVENTF_RIGHTDOWN, 0, 0, 0, 0, 1000);
                            }
                            else if (iType == Common.MouseActionType.up) // up
                            {
                                mouse_event(User32.MOUSEEVENTF_RIGHTUP, 0, 0, 0, 0, 1000);
                            }
                            else
                            {
                                mouse_event(User32.MOUSEEVENTF_RIGHTDOWN, 0, 0, 0, 0, 1000);
                                Thread.Sleep(MouseClickDelay);
                                mouse_event(User32.MOUSEEVENTF_RIGHTUP, 0, 0, 0, 0, 1000);
                            }

                            /// Wait for windows redraw
                            Thread.Sleep(Math.Abs(MouseClickDelay));
                        }
                        break;
                    }
                case Common.MouseButtonType.middle:
                    {
                        for (int i = 0; i < iClickCount; i++)
                        {
                            if (iType == Common.MouseActionType.down) // down
                            {
                                mouse_event(User32.MOUSEEVENTF_MIDDLEDOWN, 0, 0, 0, 0, 1000);
                            }
                            else if (iType == Common.MouseActionType.up) // up
                            {
                                mouse_event(User32.MOUSEEVENTF_MIDDLEUP, 0, 0, 0, 0, 1000);
                            }
                            else
                            {
                                mouse_event(User32.MOUSEEVENTF_MIDDLEDOWN, 0, 0, 0, 0, 1000);
                                Thread.Sleep(MouseClickDelay);
                                mouse_event(User32.MOUSEEVENTF_MIDDLEUP, 0, 0, 0, 0, 1000);
                            }

                            /// Wait for windows redraw
                            Thread.Sleep(Math.Abs(MouseClickDelay));
                        }

                        break;
                    }
            }
            // Modifiers are released in the same order they were pressed.
            if (keyList.Any())
            {
                foreach (short key in keyList)
                {
                    keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), User32.KEYEVENTF_KEYUP, 0, 1000);
                    Thread.Sleep(KeyPressDelay);
                }
            }

        }
        /// <summary>
        /// Returns true when hWnd does not answer WM_NULL within nTimeOut ms, or when
        /// SendMessageTimeout fails, for instance on an invalid handle. Callers also use it purely
        /// as a wait, because a responsive window answers only after handling the messages queued
        /// before it.
        /// </summary>
        private static bool IsWinHung(IntPtr hWnd, int nTimeOut = 5000)
        {
            int reaction = 0;

            return (User32.SendMessageTimeout(hWnd, User32.WM_NULL, IntPtr.Zero, IntPtr.Zero, User32.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, nTimeOut, ref reaction) == 0);
        }
        /// <summary>
        /// Joins the calling thread's input queue to hWnd's thread, unless the window is hung. The
        /// return value tells callers whether to detach afterwards; detaching always returns true.
        /// </summary>
        private static bool AttachThreadInput(IntPtr hWnd, bool bAttach)
        {
            int processId = 0;
            int dwWinThread = User32.GetWindowThreadProcessId(hWnd, out processId);
            if (bAttach)
            {
                if (!IsWinHung(hWnd))
                {
                    User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)dwWinThread, 1);
                    Logger.Instance.D(CLASS_NAME, "Attach succeed.");
                    return true;
                }
                else
                {
                    Logger.Instance.D(CLASS_NAME, "Attach failed because hung,go anyway.");
                    return false;
                }
            }
            else
            {
                User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)dwWinThread, 0);
                return true;
            }
        }

        /// <summary>
        /// The threads that AttachWindow joined, kept so the next detach can undo the same links.
        /// They are static, so every instance and thread shares one pair, and a detach undoes only
        /// the most recent attach.
        /// </summary>
        private static int _newAttachThread = 0;
        private static int _curAttachThread = 0;
        /// <summary>
        /// Links the calling thread's input to hWnd's thread. When hWnd is the foreground window,
        /// or a parent or child of it, one link is enough. Otherwise the caller is joined to the
        /// foreground window's thread, that thread to hWnd's, and the caller to hWnd's. A hung
        /// target is not attached, and false tells callers to skip the detach. Detaching uses the
        /// recorded threads.
        /// </summary>
        private static bool AttachWindow(IntPtr hWnd, bool bAttach)
        {
            int dwCurThread = Kernel32.GetCurrentThreadId();
            if (bAttach)
            {
                if (!IsWinHung(hWnd))
                {
                    // Cleared first, so a detach only undoes links that this attach makes.
                    _newAttachThread = 0;
                    _curAttachThread = 0;

                    IntPtr activeHwnd = User32.GetForegroundWindow();
                    if (hWnd == activeHwnd || User32.IsChild(activeHwnd, hWnd) || User32.IsChild(hWnd, activeHwnd))
                    {
                        int newThreadPid;
                        _newAttachThread = User32.GetWindowThreadProcessId(hWnd, out newThreadPid);
                        User32.AttachThreadInput((IntPtr)dwCurThread, (IntPtr)_newAttachThread, 1);
                    }
                    else
                    {
                        int curThreadPid;
                        _curAttachThread = User32.GetWindowThreadProcessId(activeHwnd, out curThreadPid);

                        User32.AttachThreadInput((IntPtr)dwCurThread, (IntPtr)_curAttachThread, 1);

                        int newThreadPid;
                        _newAttachThread = User32.GetWindowThreadProcessId(hWnd, out newThreadPid);

                        User32.AttachThreadInput((IntPtr)_curAttachThread, (IntPtr)_newAttachThread, 1);

                        User32.AttachThreadInput((IntPtr)dwCurThread, (IntPtr)_newAttachThread, 1);
                    }
                    Logger.Instance.D(CLASS_NAME, "Attach succeed.");
                    return true;
                }
                else
                {
                    Logger.Instance.D(CLASS_NAME, "Attach failed because hung,go anyway.");
                    return false;
                }
            }
            else
            {
                // Zero means that link was never made, so it is skipped.
                if (_newAttachThread != 0) User32.AttachThreadInput((IntPtr)dwCurThread, (IntPtr)_newAttachThread, 0);
                if (_curAttachThread != 0)
                {
                    // After the caller-to-target link above, undoes foreground-to-target and then
                    // caller-to-foreground.
                    User32.AttachThreadInput((IntPtr)_curAttachThread, (IntPtr)_newAttachThread, 0);
                    User32.AttachThreadInput((IntPtr)dwCurThread, (IntPtr)_curAttachThread, 0);
                }

                return true;
            }
        }

        /// <summary>
        /// Jumps the cursor to (x, y) in screen pixels, or by (x, y) from its current position when
        /// bRelative is true. Example: a cursor at (100, 50) given (20, -10) relative goes to (120,
        /// 40).
        /// </summary>
        public void MouseMove(int x, int y, bool bRelative = false, string sOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(sOption);
            int sx = x, sy = y;

            if (bRelative) ///< Relative position
            {
                User32.POINT cpos = new User32.POINT();
                User32.GetCursorPos(out cpos);
                sx += cpos.x;
                sy += cpos.y;
            }
            MouseMoveExecute(sx, sy, 0);
        }


        /// <summary>
        /// Parses the button and action names case-sensitively; a name that fails to parse leaves
        /// the enum's default value. Acts at the current cursor position.
        /// </summary>
        public void MouseClick(string sButton  = "left", string sAction = "click", string sKeyModifiers = null, string sOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(sOption);
            Enum.TryParse(sButton, out Common.MouseButtonType iButton);
            Enum.TryParse(sAction, out Common.MouseActionType iType);
            MouseClickSimulate(sKeyModifiers, iButton, iType, optArgs);

        }

        /// <summary>
        /// Drags with the left button. It moves smoothly to (sx, sy) at speed 8, presses the
        /// modifiers, presses the left button and holds it 250 ms, then moves at speed 16 to (dx,
        /// dy). After another 250 ms it releases the button and then the modifiers. dx and dy are
        /// an end point, not an offset.
        /// </summary>
        public void MouseDrag(int sx, int sy, int dx, int dy, string sButton = "left", string sKeyModifiers = null, string sOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(sOption);
            List<short> keyList = new List<short>();
            FillKeyList(sKeyModifiers, ref keyList);

            /// Move mouse to start position
            MouseMoveExecute(sx, sy, -1);
            Thread.Sleep(MouseMoveDelay);

            foreach (short key in keyList)
            {
                keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), 0, 0, 1000);
                Thread.Sleep(KeyPressDelay);
            }

            /// Left mouse down
            mouse_event(User32.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0, 1000);
            Thread.Sleep(MouseClickDragDelay);
            // Speed 16 moves in sixteenths of the remaining distance, finer than the move to the
            // start.
            MouseMoveExecute(dx, dy, 16);
            Thread.Sleep(MouseClickDragDelay);

            /// Left mouse up
            mouse_event(User32.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0, 1000);
            Thread.Sleep(MouseClickDelay);

            if (keyList.Any())
            {
                foreach (short key in keyList)
                {
                    keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), User32.KEYEVENTF_KEYUP, 0, 1000);
                    Thread.Sleep(KeyPressDelay);
                }
            }
        }
        /// <summary>
        /// Turns the wheel |iCount| notches: forward for positive counts, backward for negative
        /// ones. Each notch is one WHEEL_DELTA followed by a 100 ms stop-aware pause. A stop ends
        /// the notches early, but held modifiers are still released. An iCount of 0 sends nothing.
        /// </summary>
        public void MouseWheel(int iCount, string sKeyModifiers, string sOption = null)
        {
            OptionalArgs optArgs = new OptionalArgs(sOption);
            List<short> keyList = new List<short>();
            FillKeyList(sKeyModifiers, ref keyList);

            foreach (short key in keyList)
            {
                keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), 0, 0, 1000);
                Thread.Sleep(KeyPressDelay);
            }

            /// Wheel mouse
            var dir = iCount > 0 ? 1 : -1;

            for (int i = 0; i < Math.Abs(iCount); i++)
            {
                // Uses the legacy User32.mouse_event, so the wheel gets no SendInput retry.
                User32.mouse_event(User32.MOUSEEVENTF_WHEEL, 0, 0, dir * User32.WHEEL_DELTA, 0);
                if (InterruptibleDelay(MouseClickDelay))
                    break;
            }

            if (keyList.Any())
            {
                foreach (short key in keyList)
                {
                    keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), User32.KEYEVENTF_KEYUP, 0, 1000);
                    Thread.Sleep(KeyPressDelay);
                }
            }
        }

        /// <summary>
        /// Posts a message and only logs a failure; nothing is thrown, so the caller does not learn
        /// of it.
        /// </summary>
        private static void EnsurePostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam)
        {
            if (!User32.PostMessage(hWnd, Msg, wParam, lParam))
                Logger.Instance.D(CLASS_NAME, "PostMessage failed " + Msg);
        }
        /// <summary>
        /// Clicks at screen point (cx, cy). In simulate mode the real cursor moves there and
        /// SendInput clicks; a hung window is only logged. In message mode the window's thread is
        /// attached and the window activated. WM_NCHITTEST then decides how the click is delivered:
        /// button messages are posted with client or non-client coordinates, and caption buttons
        /// become WM_SYSCOMMAND posts. Both paths end by waiting up to 2 seconds for the window to
        /// work through its queue.
        /// </summary>
        public static void MouseSimulateOrMessage(IntPtr hWnd, int cx, int cy, Common.MouseButtonType iButton, Common.MouseActionType iType, OptionalArgs optArgs)
        {
            Logger.Instance.D(CLASS_NAME, "Enter MouseSimulateOrMessage.");
            if (optArgs.sSimulate == OptionalArgs.SimulateOption.simulate)
            {
                MouseMoveExecute(cx, cy, optArgs.bMoveSmoothly ? -1 : 0);
                Thread.Sleep(MouseMoveDelay);
                if (IsWinHung(hWnd, 2000))
                {
                    Logger.Instance.D(CLASS_NAME, "Window hung,post mouse message anyway.");
                }
                // Sets the exact pixel after the move, since the absolute conversion can land one
                // pixel off.
                User32.SetCursorPos(cx, cy);
                MouseClickSimulate(optArgs.sKeyModifiers, iButton, iType, optArgs);
            }
            else
            {
                bool isAttach = AttachThreadInput(hWnd, true);
                if (isAttach)
                {
                    User32.SetActiveWindow(hWnd);
                }

                uint MouseMsgDown = User32.WM_LBUTTONDOWN;
                uint MouseMsgUp = User32.WM_LBUTTONUP;
                uint MouseMsgDblclk = User32.WM_LBUTTONDBLCLK;
                uint MouseMsgRDown = User32.WM_RBUTTONDOWN;
                uint MouseMsgRUp = User32.WM_RBUTTONUP;
                uint MouseMsgRDblclk = User32.WM_RBUTTONDBLCLK;
                uint MouseMsgMDown = User32.WM_MBUTTONDOWN;
                uint MouseMsgMUp = User32.WM_MBUTTONUP;

                int nCode = 0;
                // lParam packs x in the low word and y in the high word: (300, 200) gives 300 +
                // (200 << 16) = 13107500. A hit test that times out detaches and throws, so
                // nothing is posted to a hung window.
                if (0 == User32.SendMessageTimeout(hWnd, User32.WM_NCHITTEST, IntPtr.Zero, new IntPtr(cx + (cy << 16)), User32.SendMessageTimeoutFlags.SMTO_BLOCK | User32.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 5000, ref nCode))
                {
                    if (isAttach) AttachThreadInput(hWnd, false);
                    throw new UIRobotException("target window hung!", "Core/TargetWindowHung");
                }

                if (nCode == User32.HTMINBUTTON) /// Windows 'Minimize' button
                {
                    // Each caption-button case detaches before returning, since no button messages
                    // follow.
                    EnsurePostMessage(hWnd, User32.WM_SYSCOMMAND, User32.SC_MINIMIZE, 0);
                    if (isAttach) AttachThreadInput(hWnd, false);
                    return;
                }
                else if (nCode == User32.HTMAXBUTTON) /// Windows 'Maximize/Restore' button
                {
                    EnsurePostMessage(hWnd, User32.WM_SYSCOMMAND, (User32.IsZoomed(hWnd) ? User32.SC_RESTORE : User32.SC_MAXIMIZE), 0);
                    if (isAttach) AttachThreadInput(hWnd, false);
                    return;
                }
                else if (nCode == User32.HTCLIENT)
                {
                    User32.POINT point = new User32.POINT(cx, cy);
                    User32.ScreenToClient(hWnd, ref point); ///< Windows message position uses client coords
                    cx = point.x;
                    cy = point.y;
                }
                else if (nCode == HTCLOSE) /// Windows 'Close' button
                {
                    EnsurePostMessage(hWnd, User32.WM_SYSCOMMAND, SC_CLOSE, 0);
                    if (isAttach) AttachThreadInput(hWnd, false);
                    return;
                }
                else
                {
                    /// Non-Client
                    MouseMsgDown = User32.WM_NCLBUTTONDOWN;
                    // Other hit codes, such as the caption or a border, keep screen coordinates
                    // and use the non-client message set.
                    MouseMsgUp = User32.WM_NCLBUTTONUP;
                    MouseMsgDblclk = User32.WM_NCLBUTTONDBLCLK;
                    MouseMsgRDown = User32.WM_NCRBUTTONDOWN;
                    MouseMsgRUp = User32.WM_NCRBUTTONUP;
                    MouseMsgRDblclk = User32.WM_NCRBUTTONDBLCLK;
                    MouseMsgMDown = User32.WM_NCMBUTTONDOWN;
                    MouseMsgMUp = User32.WM_NCMBUTTONUP;
                }
                // The move is posted first, so the window sees the pointer at the click point
                // before the button messages.
                EnsurePostMessage(hWnd, User32.WM_MOUSEMOVE, 0, cx + (cy << 16));
                Thread.Sleep(MouseMoveDelay);

                switch (iButton)
                {
                    case Common.MouseButtonType.left:
                        {
                            // dbclick posts down, up, a 100 ms stop-aware pause, double-click,
                            // then up. click posts down and up; down and up post one message each.
                            if (iType == Common.MouseActionType.down || iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                            {
                                EnsurePostMessage(hWnd, MouseMsgDown, User32.MK_LBUTTON, cx + (cy << 16));
                            }
                            if (iType == Common.MouseActionType.up || iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                            {
                                EnsurePostMessage(hWnd, MouseMsgUp, 0, cx + (cy << 16));
                            }
                            if (iType == Common.MouseActionType.dbclick)
                            {
                                InterruptibleDelay(MouseClickDelay);
                                EnsurePostMessage(hWnd, MouseMsgDblclk, User32.MK_LBUTTON, cx + (cy << 16));
                                EnsurePostMessage(hWnd, MouseMsgUp, 0, cx + (cy << 16));
                            }
                            break;
                        }
                    case Common.MouseButtonType.right:
                        {
                            if (iType == Common.MouseActionType.down || iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                            {
                                EnsurePostMessage(hWnd, MouseMsgRDown, User32.MK_RBUTTON, cx + (cy << 16));
                            }
                            if (iType == Common.MouseActionType.up || iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                            {
                                EnsurePostMessage(hWnd, MouseMsgRUp, 0, cx + (cy << 16));
                            }
                            if (iType == Common.MouseActionType.dbclick)
                            {
                                InterruptibleDelay(MouseClickDelay);
                                EnsurePostMessage(hWnd, MouseMsgRDblclk, User32.MK_RBUTTON, cx + (cy << 16));
                                EnsurePostMessage(hWnd, MouseMsgRUp, 0, cx + (cy << 16));
                            }
                            break;
                        }
                    case Common.MouseButtonType.middle:
                        {
                            if (iType == Common.MouseActionType.down || iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                            {
                                // Middle messages carry wParam 0 and have no double-click branch,
                                // so dbclick posts a single middle click.
                                EnsurePostMessage(hWnd, MouseMsgMDown, 0, cx + (cy << 16));
                            }
                            if (iType == Common.MouseActionType.up || iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                            {
                                EnsurePostMessage(hWnd, MouseMsgMUp, 0, cx + (cy << 16));
                            }

                            break;
                        }
                }
                // Detaches only when the attach succeeded.
                if (isAttach)
                {
                    AttachThreadInput(hWnd, false);
                }
            }
           
            // Waits up to 2 seconds for the window to process what was posted; the result is not
            // used.
            if (User32.IsWindow(hWnd))
            {
                IsWinHung(hWnd, 2000);
            }

        }

        /// <summary>
        /// Hovers at screen point (cx, cy). Simulate mode holds the modifiers from optArgs, moves
        /// the real cursor (smoothly when bMoveSmoothly is set), and releases them after 30 ms.
        /// Message mode converts the point to client coordinates without a hit test and posts one
        /// WM_MOUSEMOVE; it applies no modifiers.
        /// </summary>
        public static void HoverSimulateOrMessage(IntPtr hWnd, int cx, int cy, OptionalArgs optArgs)
        {
            if (optArgs.sSimulate == OptionalArgs.SimulateOption.simulate)
            {
                List<short> keyList = new List<short>();
                FillKeyList(optArgs.sKeyModifiers, ref keyList);

                foreach (short key in keyList)
                {
                    keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), 0, 0, 1000);
                    Thread.Sleep(KeyPressDelay);
                }

                MouseMoveExecute(cx, cy, optArgs.bMoveSmoothly ? -1 : 0);
                if (keyList.Any())
                {
                    Thread.Sleep(MouseMoveDelay);
                    foreach (short key in keyList)
                    {
                        keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), User32.KEYEVENTF_KEYUP, 0, 1000);
                        Thread.Sleep(KeyPressDelay);
                    }
                }
            }
            else
            {
                bool isAttach = AttachThreadInput(hWnd, true);
                User32.POINT point = new User32.POINT(cx, cy);
                User32.ScreenToClient(hWnd, ref point); ///< Windows message position uses client coords
                cx = point.x;
                cy = point.y;
                User32.PostMessage(hWnd, User32.WM_MOUSEMOVE, 0, cx + (cy << 16));
                if (isAttach)
                {
                    AttachThreadInput(hWnd, false);
                }
            }
        }

        /// <summary>
        /// Places the caret before typing. With bEmptyField it sends Ctrl+Home, Ctrl+Shift+End and
        /// Backspace, selecting everything from start to end and deleting it. Otherwise it sends
        /// Ctrl+End, so typing appends. Each key uses the same simulate or message mode as optArgs.
        /// Modifiers are written as JSON array text, which FillKeyList matches by substring.
        /// </summary>
        public static void PrepareInput(IntPtr hWnd, bool bEmptyField, OptionalArgs optArgs)
        {
            string sSimulate = optArgs.sSimulate == OptionalArgs.SimulateOption.simulate ? "simulate" : "message";
            if (bEmptyField)
            {
                /// ctrl + home
                KeyboardSimulateOrMessageKeyCode(hWnd, User32.VK_HOME, "press",
                    new OptionalArgs("{\"sSimulate\":\"" + sSimulate + "\",\"sKeyModifiers\":[\"Ctrl\"]}"));
                /// ctrl + shift + end
                KeyboardSimulateOrMessageKeyCode(hWnd, User32.VK_END, "press",
                    new OptionalArgs("{\"sSimulate\":\"" + sSimulate + "\",\"sKeyModifiers\":[\"Ctrl\",\"Shift\"]}"));
                /// backspace
                KeyboardSimulateOrMessageKeyCode(hWnd, VK_BACK, "press",
                    new OptionalArgs("{\"sSimulate\":\"" + sSimulate + "\"}"));
            }
            else
            {
                /// ctrl + end
                KeyboardSimulateOrMessageKeyCode(hWnd, User32.VK_END, "press",
                    new OptionalArgs("{\"sSimulate\":\"" + sSimulate + "\",\"sKeyModifiers\":[\"Ctrl\"]}"));
            }
        }

        /// <summary>
        /// Types sText into the control that has focus in hWnd's GUI thread, or into hWnd itself
        /// when none does, after AttachWindow and a 75 ms settle. Simulate mode sends each
        /// character as a virtual key when the layout has one, adding Shift when needed, and
        /// otherwise as a Unicode packet. Message mode posts WM_IME_CHAR per character. A stop
        /// request ends typing early, and the attach is undone at the end.
        /// </summary>
        public static void KeyboardSimulateOrMessageString(IntPtr hWnd, string sText, int iDelayBetweenKeys, OptionalArgs optArgs)
        {
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardSimulateOrMessageString.");
            int pid;
            int dThreadId = User32.GetWindowThreadProcessId(hWnd, out pid);
            var guiInfo = new User32.GUITHREADINFO();
            guiInfo.cbSize = Marshal.SizeOf(guiInfo);
            User32.GetGUIThreadInfo(dThreadId, ref guiInfo);
            // Keystrokes go to the focused child control rather than the top-level window.
            IntPtr realHWnd = guiInfo.hwndFocus;
            if (realHWnd == IntPtr.Zero) realHWnd = hWnd;

            bool isAttached = AttachWindow(realHWnd, true);
            Thread.Sleep(75);

            Random ran = new Random();

            var chars = sText.ToCharArray();

            if (optArgs.sSimulate == OptionalArgs.SimulateOption.simulate)
            {
                foreach (char c in chars)
                {
                    // Created fresh for each character, so flags set for the previous one never
                    // carry over.
                    User32.INPUT[] input = new User32.INPUT[2];

                    // Only characters below 256 try a virtual-key mapping; wider characters go
                    // straight to the Unicode path.
                    if (c >= 0 && c < 256)
                    {
                        // VkKeyScan returns the key code in the low byte and the shift state in
                        // the high byte. -1 means the layout has no key for the character, which
                        // falls through to Unicode.
                        short key = User32.VkKeyScan(c);

                        /// if can find the vk, use:
                        /// key[0] = shift down
                        /// key[1] = vk down
                        /// key[2] = vk up
                        /// key[3] = shift up
                        if (key != -1)
                        {
                            // lower is true when bit 0 of the shift state asks for Shift.
                            bool lower = (key >> 8 & 1) != 0;
                            /// if caps pressed, reverse case
                            if ((User32.GetKeyState(User32.VK_CAPITAL) & 1) != 0)
                            {
                                // With Caps Lock on, letters invert their need for Shift. A
                                // lowercase letter then gets Shift and an uppercase one goes
                                // without, so the typed case matches sText.
                                if ((c >= 'a' && c <= 'z') || ('A' <= c && c <= 'Z')) lower = !lower;
                            }

                            input[0].type = input[1].type = User32.INPUT_KEYBOARD;
                            input[0].ui.ki.dwFlags = 0;
                            if (lower)
                            {
                                // Shift down is sent alone, as a one-event send, so it is held
                                // before the key goes down.
                                input[0].ui.ki.wVk = unchecked((short)User32.VK_SHIFT);
                                input[0].ui.ki.wScan = unchecked((short)User32.MapVirtualKey(User32.VK_SHIFT, 0));
                                SendInputTimeout(1, input, Marshal.SizeOf(input[0]), 1000);
                                Thread.Sleep(KeyPressDelay);
                            }


                            // input[0] is a key down (its flags are still 0) and input[1] is the
                            // matching key up; they are sent together as one two-event batch.
                            input[0].ui.ki.wVk = input[1].ui.ki.wVk = (short)(key & 0xFF);
                            input[0].ui.ki.wScan = input[1].ui.ki.wScan = unchecked((short)User32.MapVirtualKey(key & 0xFF, 0));
                            input[1].ui.ki.dwFlags = User32.KEYEVENTF_KEYUP;
                            SendInputTimeout(2, input, Marshal.SizeOf(input[0]), 1000);

                            if (lower)
                            {
                                Thread.Sleep(KeyPressDelay);

                                input[0].ui.ki.wVk = unchecked((short)User32.VK_SHIFT);
                                input[0].ui.ki.wScan = unchecked((short)User32.MapVirtualKey(User32.VK_SHIFT, 0));
                                // input[0] is reused for the Shift release by switching its flags
                                // to key up.
                                input[0].ui.ki.dwFlags = User32.KEYEVENTF_KEYUP;
                                SendInputTimeout(1, input, Marshal.SizeOf(input[0]), 1000);
                            }

                            // A stop request ends typing; otherwise continue skips the Unicode
                            // path below.
                            if (InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + ran.Next(5) : iDelayBetweenKeys))
                                break;
                            else
                                continue;
                        }
                    }

                    /// otherwise we have to use input unicode:
                    /// key[0] = unicode down
                    /// key[1] = unicode up
                    input[0].type = User32.INPUT_KEYBOARD;
                    input[0].ui.ki.wVk = 0;
                    // With KEYEVENTF_UNICODE, the UTF-16 unit goes in wScan and wVk is 0. A
                    // character outside the basic plane arrives as two separate surrogate units.
                    input[0].ui.ki.wScan = unchecked((short)c);
                    input[0].ui.ki.dwFlags = User32.KEYEVENTF_UNICODE;
                    input[0].ui.ki.time = 0;
                    input[0].ui.ki.dwExtraInfo = IntPtr.Zero;

                    input[1].type = User32.INPUT_KEYBOARD;
                    input[1].ui.ki.wVk = 0;
                    input[1].ui.ki.wScan = unchecked((short)c);
                    input[1].ui.ki.dwFlags = User32.KEYEVENTF_KEYUP | User32.KEYEVENTF_UNICODE;
                    input[1].ui.ki.time = 0;
                    input[1].ui.ki.dwExtraInfo = IntPtr.Zero;
                    SendInputTimeout(2, input, Marshal.SizeOf(input[0]), 1000);
                    if (InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + ran.Next(5) : iDelayBetweenKeys))
                        break;
                }
            }
            else
            {
                foreach (char c in chars)
                {
                    /// For each string char, invoke WM_IME_CHAR
                    IsWinHung(realHWnd, 2000);
                    // wParam is the character code. The hung checks around it act as waits,
                    // letting the window handle each character before the next one.
                    EnsurePostMessage(realHWnd, WM_IME_CHAR, c, 0);
                    IsWinHung(realHWnd, 2000);
                    // Same pacing as simulate mode: a delay under 20 ms becomes 20 to 24 ms, from
                    // ran.Next(5).
                    if (InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + ran.Next(5) : iDelayBetweenKeys))
                        break;
                }
            }

            if (isAttached)
                AttachWindow(realHWnd, false);
        }

        /// <summary>
        /// Presses, releases or taps one key code with modifiers on the focused control of hWnd's
        /// thread. The low byte of iKeyCode is the virtual key; bit 8 requests Shift when no
        /// modifiers are given, as in VkKeyScan's result. Modifiers are pressed first, and the
        /// thread's keyboard state is patched so they read as down. The key is then sent and the
        /// modifiers released in press order. Finally the saved state is restored and the thread
        /// detached.
        /// </summary>
        public static void KeyboardSimulateOrMessageKeyCode(IntPtr hWnd, int iKeyCode, string sAction, OptionalArgs optArgs)
        {
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardSimulateOrMessageKeyCode.");
            int pid;
            int dThreadId = User32.GetWindowThreadProcessId(hWnd, out pid);
            var guiInfo = new User32.GUITHREADINFO();
            guiInfo.cbSize = Marshal.SizeOf(guiInfo);
            User32.GetGUIThreadInfo(dThreadId, ref guiInfo);
            IntPtr realHWnd = guiInfo.hwndFocus;
            if (realHWnd == IntPtr.Zero) realHWnd = hWnd;

            bool isAttached = AttachWindow(realHWnd, true);
            Thread.Sleep(75);

            List<short> keyList = new List<short>();
            // Example: iKeyCode 0x141 with no modifiers adds VK_SHIFT and sends virtual key 0x41.
            FillKeyList(optArgs.sKeyModifiers, ref keyList);

            /// Default is SHIFT
            if (!keyList.Any() && ((iKeyCode >> 8) & 1) != 0)
                keyList.Add((short)User32.VK_SHIFT);

            // Builds the lParam for WM_KEYDOWN and WM_KEYUP: repeat count 1, scan code in bits 16
            // to 23, bit 24 for extended keys, bit 29 when Alt is held, and bits 30 and 31 for a
            // release. Example: scan code 0x1E gives 0x001E0001 for down and 0xC01E0001 for up.
            Func<int, int, int, int> lParamFunc = (vKey, downFlag, altFlag) =>
            {
                uint scanCode = User32.MapVirtualKey(vKey & 0xFF, 0);
                uint lParam = 1u | (uint)(scanCode << 16); ///< repeat count + scan code
                if (altFlag != 0) lParam |= 0x20000000;
                if (Common.IsVkExtended(vKey & 0xFF)) lParam |= 0x01000000;
                if (downFlag == 0) return (int)(lParam | 0xC0000000);

                return (int)lParam;
            };

            // Message mode always sets it, so there the original keyboard state is always written
            // back.
            bool keyChanged = false;
            byte[] origKeys = new byte[256];
            // Saved before anything changes, so it can be restored at the end.
            User32.GetKeyboardState(origKeys);

            if (optArgs.sSimulate == OptionalArgs.SimulateOption.simulate)
            {
                foreach (short key in keyList)
                {
                    keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), 0, 0, 1000);
                    Thread.Sleep(KeyPressDelay);
                }
            }
            else
            {
                keyChanged = true;
                string realKeys = optArgs.sKeyModifiers ?? "";
                foreach (short key in keyList)
                {
                    // Alt without Ctrl is posted as a system key with the Alt context bit; with
                    // Ctrl, Alt goes as an ordinary key message.
                    if ((key == User32.VK_MENU || key == User32.VK_RMENU) && !realKeys.Contains("Ctrl"))
                    {
                        EnsurePostMessage(realHWnd, User32.WM_SYSKEYDOWN, key, lParamFunc(key, 1, 1));
                    }
                    else
                    {
                        EnsurePostMessage(realHWnd, User32.WM_KEYDOWN, key, lParamFunc(key, 1, 0));
                    }
                    Thread.Sleep(KeyPressDelay);
                    // Waits up to 2 seconds for the window to handle each modifier before the next
                    // one.
                    IsWinHung(hWnd, 2000);
                }
            }

            /// Keyboard state changed.
            byte[] modKeys = new byte[256];
            // Any modifier that does not already read as down is forced down here and written with
            // SetKeyboardState, so an attached target thread that reads key state sees it held.
            User32.GetKeyboardState(modKeys);

            foreach (short key in keyList)
            {
                // Bit 0x80 marks a key as down; 0xFF sets both the down and toggle bits.
                if ((modKeys[key & 0xFF] & 0x80) != 0x80)
                {
                    modKeys[key & 0xFF] = 0xFF;
                    keyChanged = true;
                }
            }

            if (keyChanged)
            {
                User32.SetKeyboardState(modKeys);
                Logger.Instance.D(CLASS_NAME, "Using SetKeyboardState.");
            }

            /// write key
            if (optArgs.sSimulate == OptionalArgs.SimulateOption.simulate)
            {
                if (sAction == "down")
                {
                    // The main key is sent with scan code 0, unlike the modifiers.
                    keybd_event((byte)(iKeyCode & 0xFF), 0, 0, 0, 1000);
                }
                else if (sAction == "up")
                {
                    keybd_event((byte)(iKeyCode & 0xFF), 0, User32.KEYEVENTF_KEYUP, 0, 1000);
                }
                else
                {
                    keybd_event((byte)(iKeyCode & 0xFF), 0, 0, 0, 1000);
                    Thread.Sleep(KeyPressDelay);
                    keybd_event((byte)(iKeyCode & 0xFF), 0, User32.KEYEVENTF_KEYUP, 0, 1000);
                }
                // A short pause before the modifiers are released.
                Thread.Sleep(15);
            }
            else
            {
                string realKeys = optArgs.sKeyModifiers ?? "";
                // Alt without Ctrl sets the context bit on the main key's messages, though those
                // stay WM_KEYDOWN and WM_KEYUP.
                int realAlt = realKeys.Contains("Alt") && !realKeys.Contains("Ctrl") ? 1 : 0;

                if (sAction == "down")
                {
                    EnsurePostMessage(realHWnd, User32.WM_KEYDOWN, iKeyCode & 0xFF, lParamFunc(iKeyCode, 1, realAlt));
                }
                else if (sAction == "up")
                {
                    EnsurePostMessage(realHWnd, User32.WM_KEYUP, iKeyCode & 0xFF, lParamFunc(iKeyCode, 0, realAlt));
                }
                else
                {
                    EnsurePostMessage(realHWnd, User32.WM_KEYDOWN, iKeyCode & 0xFF, lParamFunc(iKeyCode, 1, realAlt));
                    EnsurePostMessage(realHWnd, User32.WM_KEYUP, iKeyCode & 0xFF, lParamFunc(iKeyCode, 0, realAlt));
                }
            }

            // Modifiers are released in the order they were pressed.
            if (keyList.Any())
            {
                if (optArgs.sSimulate == OptionalArgs.SimulateOption.simulate)
                {
                    foreach (short key in keyList)
                    {
                        keybd_event((byte)key, (byte)User32.MapVirtualKey(key, 0), User32.KEYEVENTF_KEYUP, 0, 1000);
                        Thread.Sleep(KeyPressDelay);
                    }

                }
                else
                {
                    string realKeys = optArgs.sKeyModifiers ?? "";
                    foreach (short key in keyList)
                    {
                        if ((key == User32.VK_MENU || key == User32.VK_RMENU) && !realKeys.Contains("Ctrl"))
                        {
                            EnsurePostMessage(realHWnd, User32.WM_SYSKEYUP, key, lParamFunc(key, 0, 1));
                        }
                        else
                        {
                            EnsurePostMessage(realHWnd, User32.WM_KEYUP, key, lParamFunc(key, 0, 0));
                        }
                        Thread.Sleep(KeyPressDelay);
                        IsWinHung(hWnd, 2000);
                    }
                }
            }

            /// Restore keyboard state
            if (keyChanged)
            {
                // Restores the state saved before any modifier went down.
                User32.SetKeyboardState(origKeys);
            }

            if (isAttached)
                AttachWindow(realHWnd, false);

            /// Wait for process temporarily
            if (User32.IsWindow(hWnd))
            {
                // A final wait of up to 2 seconds for the window to process the keys; the result
                // is not used.
                IsWinHung(hWnd, 2000);
            }
        }

        /// <summary>
        /// Merges sKeyModifiers into the option JSON, replacing any sKeyModifiers already there (a
        /// null argument stores JSON null). It then sends the key to the current foreground window.
        /// If strOption is not valid JSON, the exception is swallowed and the options parsed from
        /// strOption alone are used, so the sKeyModifiers argument has no effect.
        /// </summary>
        public void KeyboardPress(int iKeyCode, string sAction = "press", string sKeyModifiers = null, string strOption = null)
        {
            var option = new OptionalArgs(strOption);
            try
            {
                JObject dictOption;
                if (string.IsNullOrEmpty(strOption))
                {
                    dictOption = new JObject();
                }
                else
                {
                    dictOption = JObject.Parse(strOption);
                }
                dictOption["sKeyModifiers"] = sKeyModifiers;
                option = new OptionalArgs(JsonConvert.SerializeObject(dictOption));
            }
            catch (Exception ex)
            {
            }
            KeyboardSimulateOrMessageKeyCode(User32.GetForegroundWindow(), iKeyCode, sAction, option);
        }

        /// <summary>
        /// Types sText into the focused control of the foreground window, with a fixed 70 ms
        /// between keys; the mode comes from sOption.
        /// </summary>
        public void KeyboardInput(string sText, string sOption = null)
        {
            var optArgs = new OptionalArgs(sOption);
            int iDelayBetweenKeys = 70;
            var chars = sText.ToCharArray();

            KeyboardSimulateOrMessageString(User32.GetForegroundWindow(), sText, iDelayBetweenKeys, optArgs);
        }

        /// <summary>
        /// Copies a JSON tree with each object's properties reordered by name. It recurses into
        /// nested objects and arrays, and arrays keep their element order. Example:
        /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}. Scalar tokens pass through
        /// as they are.
        /// </summary>
        private static void SortedJson(JToken jsonIn, ref JToken jsonOut)
        {
            if (jsonIn.Type == JTokenType.Object)
            {
                jsonOut = new JObject();
                foreach (var property in ((JObject)jsonIn).Properties().OrderBy(p => p.Name).ToList())
                {
                    JToken _out = null;
                    SortedJson(property.Value, ref _out);
                    ((JObject)jsonOut).Add(property.Name, _out);
                }
            }
            else if (jsonIn.Type == JTokenType.Array)
            {
                jsonOut = new JArray();
                foreach (var _ar in ((JArray)jsonIn).ToList())
                {
                    JToken _out = null;
                    SortedJson(_ar, ref _out);
                    ((JArray)jsonOut).Add(_out);
                }
            }
            else
            {
                jsonOut = jsonIn;
            }
        }

        /// <summary>
        /// Decrypts a Base64 secret with a 24-byte Rijndael key in ECB mode with PKCS7 padding, and
        /// decodes the result as UTF-8. Without a selector, the key bytes come from _domain
        /// followed by _robot. With a selector, they come from an MD5 hash of its sorted form, so
        /// the same selector gives the same key whatever its property order. A null or empty
        /// sSecText is returned unchanged.
        /// </summary>
        public string GetStringFromSecText(string szSelector, string sSecText)
        {
            byte[] szKey = new byte[24];

            if (string.IsNullOrEmpty(szSelector))
            {
                StringBuilder str = new StringBuilder(_domain);
                str.Append("_robot");
                // The bytes go to the start of the 24-byte buffer; CopyTo throws if they are
                // longer than 24.
                Encoding.UTF8.GetBytes(str.ToString()).CopyTo(szKey, 0);
            }
            else
            {
                try
                {
                    JObject jsonSelector = JObject.Parse(szSelector);

                    // The html block's title and url are dropped, so the key does not change with
                    // the page's title or address.
                    if (jsonSelector.ContainsKey("html") && jsonSelector["html"].Type == JTokenType.Object)
                    {
                        JObject retHtml = (JObject)jsonSelector["html"];
                        retHtml.Remove("title");
                        retHtml.Remove("url");
                        jsonSelector["html"] = retHtml;
                    }

                    JToken sortedJson = null;
                    SortedJson(jsonSelector, ref sortedJson);
                    // Sorting before serializing makes selectors that differ only in property
                    // order hash alike.
                    string sortedStrSelector = JsonConvert.SerializeObject((JObject)sortedJson);

                    /// Fix json list serialize with inconsistent order
                    byte[] inputData = Encoding.UTF8.GetBytes(sortedStrSelector);

                    /// md5 get 128 bits
                    using (MD5 md5 = MD5.Create())
                    {
                        byte[] md5Val = md5.ComputeHash(inputData);
                        /// use 192 bits
                        if (md5Val.Length <= szKey.Length)
                        {
                            // The 16-byte digest fills the first 16 key bytes; the else branch
                            // applies only to a digest longer than the buffer.
                            Array.Copy(md5Val, 0, szKey, 0, md5Val.Length);
                        }
                        else
                        {
                            Array.Copy(md5Val, 0, szKey, 0, szKey.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            if (!string.IsNullOrEmpty(sSecText))
            {
                // A string that is not valid Base64 throws FormatException here.
                byte[] encryptedBytes = Convert.FromBase64String(sSecText);
                var des = new RijndaelManaged
                {
                    Key = szKey,
                    Padding = PaddingMode.PKCS7,
                    Mode = CipherMode.ECB
                };
                var cTransform = des.CreateDecryptor();
                // A wrong key usually fails the PKCS7 padding check and throws.
                byte[] result = cTransform.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                return Encoding.UTF8.GetString(result);
            }
            return sSecText;
        }

        /// <summary>
        /// Runs func(arg) on a new thread and waits up to 15 seconds. If it finishes, its result is
        /// returned, and its exception is rethrown when throwable is true; with throwable false,
        /// any exception gives default(TResult). If the wait times out, the thread is aborted and
        /// either UIRobotException with Core/Hung is thrown or the default is returned.
        /// </summary>
        internal static TResult TimeoutCheck<T, TResult>(bool throwable,
                                       Func<T, TResult> func, T arg)
        {
            TResult retResult = default(TResult);
            Exception innerEx = null;
            ManualResetEvent ManualResetEvent = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                try
                {
                    retResult = func(arg);
                }
                catch (Exception ex)
                {
                    innerEx = ex;
                }
                finally
                {
                    ManualResetEvent.Set();
                }

            });

            thread.Start();
            var signaled = ManualResetEvent.WaitOne(15000);

            if (!signaled)
            {
                thread.Abort();
                if (throwable)
                    throw new UIRobotException("hung!", "Core/Hung");

            }
            else if (throwable && innerEx != null)
            {
                throw innerEx;
            }
            return retResult;
        }

        /// <summary>
        /// One search, null when nothing matches. "wnd" finds the window; a support module whose
        /// selector field the selector carries and whose process filter names the window's process
        /// takes the rest. Otherwise "ctrl" is followed step by step from the window, by MSAA when
        /// its steps carry "role", else by UI Automation. With _bRestoreWindow the window is
        /// restored and brought to the foreground.
        /// </summary>
        private IUIRobotElement FindElementOnce_(string sSelector)
        {
            // Malformed selector JSON throws here; callers going through TimeoutCheck(false) see
            // that as null.
            JObject jSelector = JObject.Parse(sSelector);
            // Zero means no window matched, and the search returns null at once.
            IntPtr hWnd = DesktopUtils.MatchWindow(jSelector, _bRestoreWindow);
            if (hWnd == IntPtr.Zero)
                return null;
            if (_bRestoreWindow)
                SetForegroundInternal(User32.GetAncestor(hWnd, (uint)GetAncestorFlags.GetRoot));

            User32.GetWindowThreadProcessId(hWnd, out int processId);
            string processName = DesktopUtils.GetProcessName(processId);
            // The first module wins whose SelectorField is a key of the selector and whose
            // comma-separated ProcessFilter lists the window's process name exactly. Spaces after
            // commas become part of a name.
            SupportModule module = UIRobotPluginTemplateElement._pluginModules.FirstOrDefault(m => jSelector.ContainsKey(m.SelectorField) && m.ProcessFilter.Split(',').Contains(processName));
            if (module != null)
            {
                try
                {
                    return new UIRobotPluginTemplateElement(module, hWnd, sSelector);
                }
                catch (Exception ex)
                {
                    // Errors while building the plugin element are logged and treated as no match.
                    Logger.Instance.D(CLASS_NAME, ex.Message);
                    return null;
                }
            }

            AutomationElement window = AutomationElement.FromHandle(hWnd);
            JArray ctrls = jSelector["ctrl"] as JArray;
            // A selector without control steps resolves to the window itself.
            if (ctrls == null || ctrls.Count == 0)
                return new UIRobotElement(window);

            // The first step alone decides the route. If it carries role, every step goes through
            // MSAA; otherwise every step goes through UI Automation.
            if (ctrls[0]["role"] != null)
            {
                Accessibility.IAccessible acc = null;
                object childId = null;
                int x = 0, y = 0, w = 0, h = 0;
                foreach (JToken ctrl in ctrls)
                {
                    // Each step searches from the IAccessible found by the previous step, starting
                    // from the window while acc is still null. aid and name go through
                    // Common.Decode, text is passed raw, and idx defaults to 0. The bounds from
                    // the last step become the element's rectangle.
                    DesktopUtils.AAElementFindByIdWapper(hWnd, acc, DesktopUtils.String2Role((string)ctrl["role"]), Common.Decode((string)ctrl["aid"]),
                        Common.Decode((string)ctrl["name"]), (string)ctrl["text"], (int)(ctrl["idx"] ?? 0), out acc, out childId, out x, out y, out w, out h);
                    if (acc == null)
                        return null;
                }
                return new UIRobotElement(window, acc, childId, new System.Windows.Rect(x, y, w, h));
            }

            AutomationElement element = window;
            foreach (JToken ctrl in ctrls)
            {
                // A missing cid or idx defaults to 0; aid and name go through Common.Decode.
                int cid = (int)(ctrl["cid"] ?? 0);
                string aid = Common.Decode((string)ctrl["aid"]);
                string name = Common.Decode((string)ctrl["name"]);
                int idx = (int)(ctrl["idx"] ?? 0);
                List<AutomationElement> nodes = DesktopUtils.UIAControlFindChildren(element, cid, name, aid);
                // idx first indexes the direct children. Past their end the descendant matches are
                // appended, so larger indexes count on into that list.
                if (idx >= nodes.Count)
                    nodes.AddRange(DesktopUtils.UIAControlFindDescendants(element, cid, name, aid));
                // An idx out of range in both lists means this step failed, and the whole search
                // returns null.
                if (idx >= nodes.Count)
                    return null;
                element = nodes[idx];
            }
            return new UIRobotElement(element);
        }

        /// <summary>
        /// Retries FindElementOnce_ about once a second until it gets a match or iTimeout ms have
        /// passed, and returns null on timeout or stop. Each attempt runs under TimeoutCheck with
        /// throwing on, so a selector error or a 15-second hang propagates as an exception. An
        /// attempt can take up to 15 seconds, so the total time can exceed iTimeout. An iTimeout of
        /// 0 or less makes no attempt and returns null.
        /// </summary>
        public IUIRobotElement FindElement(string sSelector, int iTimeout = 10000)
        {
            IUIRobotElement result = null;
            DateTime timeout = DateTime.Now.AddMilliseconds(iTimeout);
            while (DateTime.Compare(DateTime.Now, timeout) < 0)
            {
                result = TimeoutCheck(true, FindElementOnce_, sSelector);
                if (result != null)
                    break;

                // A stop-aware pause between attempts; a stop ends the retries with null.
                if (UIRobot.InterruptibleDelay(1000))
                {
                    Logger.Instance.D(CLASS_NAME, "##find stoped by engine." + DateTime.Now.Second);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Searches with restore on, so the matched window is restored and brought forward, then
        /// switches restore off.
        /// </summary>
        public IUIRobotElement FindAndActiveElement(string sSelector, int iTimeout = 10000)
        {
            _bRestoreWindow = true;
            IUIRobotElement uiEle = FindElement(sSelector, iTimeout);
            _bRestoreWindow = false;
            return uiEle;
        }

        /// <summary>
        /// One guarded attempt with no retry; a hang or an error throws.
        /// </summary>
        public IUIRobotElement FindElementOnce(string sSelector)
        {
            return TimeoutCheck(true, FindElementOnce_, sSelector);
        }

        /// <summary>
        /// Replaces the restore flag with the OPTION_RESTORE_WINDOW bit of iOption. Other bits are
        /// ignored, and 0 clears the flag.
        /// </summary>
        public void SetOption(int iOption)
        {
            _bRestoreWindow = ((iOption & OPTION_RESTORE_WINDOW) != 0);
        }
    }


}
