using System;
using System.Runtime.InteropServices;
using System.Text;
using EltaRen;

namespace WebBrowserPlugin
{
    /// <summary>
    /// The engine's stop flag and the user32 and kernel32 calls of the browser controls.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// Reads the engine's stop flag afresh on every call; nothing is cached here.
        /// </summary>
        public const int WS_VISIBLE = 0x10000000;
        public const int SW_SHOWNORMAL = 1;
        public const int SW_MINIMIZE = 6;

        public enum GWL
        {
            GWL_STYLE = -16
        }

        public enum GetWindowCmds : uint
        {
            GW_HWNDNEXT = 2
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOMOVE = 0x0002,
            SWP_NOOWNERZORDER = 0x0200
        }

        public static bool IsStop()
        {
            return API.IsStop();
        }

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, GWL nIndex);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// CharSet.Auto binds to GetClassNameW on current Windows. lpClassName needs a capacity of
        /// at least nMaxCount, and the result is the number of characters copied.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, GetWindowCmds uCmd);

        /// <summary>
        /// The process id is written to lpdwProcessId; the return value is the thread id, or 0 for
        /// an invalid handle.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, ref int lpdwProcessId);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string lpOutputString);

        /// <summary>hWndInsertAfter is a handle such as 0 (HWND_TOP), widened to the pointer size.</summary>
        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags)
        {
            return User32.SetWindowPos(hWnd, new IntPtr(hWndInsertAfter), X, Y, cx, cy, (uint)uFlags);
        }
    }
}
