/*
 * Exposes window control to COM callers. Most public methods first resolve a string to a handle
 * through GetWindow and throw a localized "not found" message when that fails. GetWindow accepts
 * either the number of a live window handle or a selector passed to UIRobot's FindElement. The
 * private SetActive restores a window and raises it, and GetSize and Move call it before they read
 * the rectangle. Error texts are resource paths resolved through Plugin.GetString.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Management;
using Newtonsoft.Json.Linq;
using UIRobotCore;
using EltaRen;

namespace Window
{
    /// <summary>
    /// ClassInterfaceType.None suppresses the generated class interface, so COM callers see the
    /// members through Window_Interface.
    /// </summary>
    [Guid("BE7E2327-1FB9-43B2-B190-B1FEB93D335C")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(Window_Interface))]
    public class Window : Window_Interface
    {
        /// <summary>
        /// Resource paths, not messages; Plugin.GetString turns them into the exception text.
        /// </summary>
        private static string windowNotFound = "Window/WindowNotFound";
        private static string invalidWidthHeight = "Window/InvalidWidthHeight";

        private void SetActive(IntPtr hwnd)
        {
            // Returns at once when the window is already in front or the handle no longer names a
            // window.
            if (SafeNativeMethods.GetForegroundWindow() == hwnd) return;
            if (!SafeNativeMethods.IsWindow(hwnd)) return;

            // if window is minimized, we need to restore it
            if (SafeNativeMethods.IsIconic(hwnd))
            {
                SafeNativeMethods.ShowWindow(hwnd, ShowWindowCommands.SW_RESTORE);
                // Waits 600 ms for the restore to finish before raising the window.
                Thread.Sleep(600);
            }

            //  PInvoke to move the window front
            SafeNativeMethods.SetForegroundWindow(hwnd);
            // hWndInsertAfter 0 (HWND_TOP) puts the window at the top of the z-order, and NOSIZE
            // and NOMOVE keep its rectangle as it is.
            SafeNativeMethods.SetWindowPos(hwnd, 0, 0, 0, 0, 0, SetWindowPosFlags.NOSIZE | SetWindowPosFlags.NOMOVE);
            Thread.Sleep(600);
        }

        private int GetWindow(string ele)
        {
            int iEle = 0;
            // A numeric string is used as a handle only if IsWindow accepts it; otherwise the same
            // text is tried as a selector.
            if (int.TryParse(ele, out iEle))
            {
                if (SafeNativeMethods.IsWindow(new IntPtr(iEle))) return iEle;
            }

            // 10000 is passed as FindElement's second argument; a null element gives -1, which
            // callers treat as "not found" through their handle <= 0 checks.
            var element = ((IUIRobot)new UIRobot()).FindElement(ele, 10000);
            if (element != null) return element.GetValidHandle();
            return -1;
        }

        #region InterFace for window
        public void Close(string ele)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            // SendMessage waits until the target's window procedure has handled WM_CLOSE, so the
            // call blocks until the window responds.
            SafeNativeMethods.SendMessage(new IntPtr(handle), (uint)WindowMessage.WM_CLOSE, 0, IntPtr.Zero);
        }

        public int GetActive()
        {
            // Needs no lookup: this returns the current foreground window handle as an int, which
            // GetWindow accepts back as a numeric string.
            return SafeNativeMethods.GetForegroundWindow().ToInt32();
        }

        public void SetActive(string ele)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            SetActive(new IntPtr(handle));
        }

        public void Show(string ele, string cmd)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            // cmd is compared in lower case, so "SHOW" and "show" match; a value outside
            // show/hide/min/max/restore does nothing and raises no error.
            if (cmd.ToLower() == "show")
            {
                var hWnd = new IntPtr(handle);
                // A minimized window is restored first, with a 600 ms wait, so that SW_SHOW leaves
                // it visible rather than still minimized.
                if (SafeNativeMethods.IsIconic(hWnd))
                {
                    SafeNativeMethods.ShowWindow(hWnd, ShowWindowCommands.SW_RESTORE);
                    Thread.Sleep(600);
                }
                SafeNativeMethods.ShowWindow(hWnd, ShowWindowCommands.SW_SHOW);
            }
            else if (cmd.ToLower() == "hide")
            {
                SafeNativeMethods.ShowWindow(new IntPtr(handle), ShowWindowCommands.SW_HIDE);
            }
            else if (cmd.ToLower() == "min")
            {
                SafeNativeMethods.ShowWindow(new IntPtr(handle), ShowWindowCommands.SW_SHOWMINIMIZED);
            }
            else if (cmd.ToLower() == "max")
            {
                SafeNativeMethods.ShowWindow(new IntPtr(handle), ShowWindowCommands.SW_SHOWMAXIMIZED);
            }
            else if (cmd.ToLower() == "restore")
            {
                SafeNativeMethods.ShowWindow(new IntPtr(handle), ShowWindowCommands.SW_RESTORE);
            }
        }

        public object GetSize(string ele, string option = null)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            // Activating the window first means a minimized window is restored before its
            // rectangle is read.
            SetActive(new IntPtr(handle));
            RECT rect;
            SafeNativeMethods.GetWindowRect(new IntPtr(handle), out rect);

            // Produces a JSON string such as {"x":10,"y":20,"width":800,"height":600}; option is
            // not used.
            JObject result = new JObject();
            result["x"] = rect.X;
            result["y"] = rect.Y;
            result["width"] = rect.Width;
            result["height"] = rect.Height;


            return result.ToString();
        }

        public void SetSize(string ele, int width, int height, string option = null)
        {
            // Sizes are checked before the window lookup, so a width of 0 fails without calling
            // FindElement.
            if (width <= 0 || height <= 0)
            {
                throw new System.Exception(Plugin.GetString(invalidWidthHeight));
            }
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            // NOMOVE makes SetWindowPos ignore the 0,0 position, so only width and height change.
            SafeNativeMethods.SetWindowPos(new IntPtr(handle), 0, 0, 0, width, height,
                SetWindowPosFlags.NOMOVE | SetWindowPosFlags.NOOWNERZORDER);
        }

        public void Move(string ele, int x, int y, string option = null)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            SetActive(new IntPtr(handle));
            RECT rect;
            // The current width and height are read so that MoveWindow changes only the position;
            // true asks for a repaint.
            SafeNativeMethods.GetWindowRect(new IntPtr(handle), out rect);
            SafeNativeMethods.MoveWindow(new IntPtr(handle), x, y, rect.Width, rect.Height, true);
        }

        public void TopMost(string ele, bool bTopMost = true, string option = null)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            if (bTopMost)
            {
                // HWND_TOPMOST (-1) and HWND_NOTOPMOST (-2) go in as hWndInsertAfter, while NOSIZE
                // and NOMOVE keep the rectangle.
                SafeNativeMethods.SetWindowPos(new IntPtr(handle), (int)SpecialWindowHandles.HWND_TOPMOST, 0, 0, 0, 0,
                    SetWindowPosFlags.NOSIZE | SetWindowPosFlags.NOMOVE);
            }
            else
            {
                SafeNativeMethods.SetWindowPos(new IntPtr(handle), (int)SpecialWindowHandles.HWND_NOTOPMOST, 0, 0, 0, 0,
                    SetWindowPosFlags.NOSIZE | SetWindowPosFlags.NOMOVE);
            }
        }

        public string GetClass(string ele, string option = null)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            // Holds 1024 characters, the same count passed to GetClassName, so a longer class name
            // comes back shortened.
            StringBuilder className = new StringBuilder(1024);
            SafeNativeMethods.GetClassName(new IntPtr(handle), className, 1024);
            return className.ToString();
        }

        public string GetPath(string ele, string option = null)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            int ProcessID = 0;
            SafeNativeMethods.GetWindowThreadProcessId(new IntPtr(handle), ref ProcessID);
            // Looks up the owning process through WMI by PID and returns the first row's
            // ExecutablePath; the result is null when that value is not a string, and "" when no
            // row matches.
            using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher($"SELECT ExecutablePath FROM Win32_Process WHERE ProcessID = {ProcessID}"))
            using (ManagementObjectCollection Processes = Searcher.Get())
            foreach (ManagementObject Process in Processes)
            {
                return Process["ExecutablePath"] as String;
            }
            return "";
        }

        public int GetPID(string ele, string option = null)
        {
            int handle = GetWindow(ele);
            if (handle <= 0)
            {
                throw new System.Exception(Plugin.GetString(windowNotFound));
            }
            int ProcessID = 0;
            // The process id is written back through the ref argument.
            SafeNativeMethods.GetWindowThreadProcessId(new IntPtr(handle), ref ProcessID);
            return ProcessID;
        }

        public bool Exists(string ele, string option = null)
        {
            try
            {
                int handle = GetWindow(ele);
                // Only -1 is rejected here; a handle of 0 fails IsWindow instead.
                if (handle == -1) return false;
                // The window must be valid, visible and enabled, and any exception during lookup
                // counts as "does not exist" rather than being rethrown.
                return SafeNativeMethods.IsWindow(new IntPtr(handle))
                    && SafeNativeMethods.IsWindowVisible(new IntPtr(handle))
                    && SafeNativeMethods.IsWindowEnabled(new IntPtr(handle));
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion interface for window
    }
    #region enum of window
    /// <summary>
    /// hWndInsertAfter values for SetWindowPos; TopMost casts the -1 and -2 entries to int.
    /// </summary>
    public enum SpecialWindowHandles
    { // some special values for hWndInsertAfter 
        HWND_TOP = 0,
        HWND_BOTTOM = 1,
        HWND_TOPMOST = -1,
        HWND_NOTOPMOST = -2,
    }
    #endregion enum of window
}
