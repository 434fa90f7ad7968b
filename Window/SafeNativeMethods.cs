using System;
using System.Runtime.InteropServices;
using System.Text;
using EltaRen;

namespace Window
{
    /// <summary>
    /// The user32 calls of Window, in the forms that Window makes them.
    /// </summary>
    internal static class SafeNativeMethods
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

        /// <summary>
        /// hWndInsertAfter is a handle, so the special values (-1, -2) are widened to the pointer's
        /// size with their sign.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags)
        {
            return User32.SetWindowPos(hWnd, new IntPtr(hWndInsertAfter), X, Y, cx, cy, (uint)uFlags);
        }

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// wParam goes as a 32-bit int, so larger values cannot be passed through this signature.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, IntPtr lParam);

        /// <summary>
        /// Screen coordinates. Right and Bottom lie just past the window, so Width is Right - Left.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, ref int lpdwProcessId);
    }

    /// <summary>
    /// Sequential layout keeps the four ints in the order GetWindowRect writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int X { get { return Left; } }
        public int Y { get { return Top; } }
        /// <summary>
        /// Example: Left 10 and Right 110 give Width 100. Nothing keeps it from going negative.
        /// </summary>
        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }
    }

    public enum ShowWindowCommands
    {
        SW_HIDE = 0,
        SW_SHOWMINIMIZED = 2,
        SW_SHOWMAXIMIZED = 3,
        SW_SHOW = 5,
        SW_RESTORE = 9
    }

    public enum WindowMessage : uint
    {
        WM_CLOSE = 0x0010
    }
}
