using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EltaRen
{
    public static class User32
    {
        /// <summary>
        /// Two sequential ints match the native POINT, so it can be passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }

            public T Conv<T>()
            {
                // T needs a public constructor taking the two values, x first.
                return (T)Activator.CreateInstance(typeof(T), x, y);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            /// <summary>
            /// The result is zero or negative for empty or inverted rectangles.
            /// </summary>
            public int Width { get { return right - left; } }
            public int Height { get { return bottom - top; } }

            public bool Contains(int x, int y)
            {
                // Right and bottom edges are exclusive: with left 0 and right 10, x = 10 is
                // outside.
                return x >= left && x < right && y >= top && y < bottom;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// cbSize must be set to Marshal.SizeOf of the struct before GetCursorInfo, or the call
            /// fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            /// <summary>
            /// cbSize must be set to Marshal.SizeOf of the struct before GetGUIThreadInfo, or the
            /// call fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            /// <summary>
            /// IntPtr follows the pointer size, so the layout matches on both 32-bit and 64-bit.
            /// </summary>
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            /// <summary>
            /// 16-bit fields, matching the native WORDs.
            /// </summary>
            public short wVk;
            public short wScan;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// Both members start at offset 0, and the larger one, MOUSEINPUT, sets the size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct INPUTUNION
        {
            [FieldOffset(0)]
            public MOUSEINPUT mi;
            [FieldOffset(0)]
            public KEYBDINPUT ki;
        }

        /// <summary>
        /// Marshal.SizeOf(INPUT) is 28 bytes on 32-bit and 40 on 64-bit. That is the cbSize
        /// SendInput expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            public int type;
            public INPUTUNION ui;
        }

        public enum GW : uint
        {
            GW_HWNDNEXT = 2,
            GW_CHILD = 5,
            GW_ENABLEDPOPUP = 6
        }

        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            /// <summary>
            /// With SMTO_ABORTIFHUNG the call returns at once for a hung window instead of waiting
            /// out the timeout.
            /// </summary>
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2
        }

        public enum KeyCode : uint
        {
            VK_ENTER = 0x0D,
            VK_ESCAPE = 0x1B,
            VK_F3 = 0x72,
            VK_F4 = 0x73,
            VK_F5 = 0x74
        }

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        public const int INPUT_MOUSE = 0;
        public const int INPUT_KEYBOARD = 1;

        public const int MOUSEEVENTF_MOVE = 0x0001;
        public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const int MOUSEEVENTF_LEFTUP = 0x0004;
        public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const int MOUSEEVENTF_RIGHTUP = 0x0010;
        public const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        public const int MOUSEEVENTF_MIDDLEUP = 0x0040;
        public const int MOUSEEVENTF_WHEEL = 0x0800;
        /// <summary>
        /// With ABSOLUTE, dx and dy are normalized to 0..65535 across the primary screen.
        /// </summary>
        public const int MOUSEEVENTF_ABSOLUTE = 0x8000;
        /// <summary>
        /// One wheel notch. Wheel data is a multiple of this, positive away from the user.
        /// </summary>
        public const int WHEEL_DELTA = 120;

        public const int KEYEVENTF_EXTENDEDKEY = 0x0001;
        public const int KEYEVENTF_KEYUP = 0x0002;
        /// <summary>
        /// With UNICODE, wScan carries the character and wVk must be 0.
        /// </summary>
        public const int KEYEVENTF_UNICODE = 0x0004;

        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_CAPITAL = 0x14;
        public const int VK_END = 0x23;
        public const int VK_HOME = 0x24;
        public const int VK_LWIN = 0x5B;
        public const int VK_RWIN = 0x5C;
        /// <summary>
        /// The right-hand codes tell the sides apart; the plain codes cover both.
        /// </summary>
        public const int VK_RSHIFT = 0xA1;
        public const int VK_RCONTROL = 0xA3;
        public const int VK_RMENU = 0xA5;

        /// <summary>
        /// WM_NULL does nothing, so sending it with a timeout only tests whether the window's
        /// thread answers.
        /// </summary>
        public const uint WM_NULL = 0x0000;
        public const uint WM_NCHITTEST = 0x0084;
        public const uint WM_NCLBUTTONDOWN = 0x00A1;
        public const uint WM_NCLBUTTONUP = 0x00A2;
        public const uint WM_NCLBUTTONDBLCLK = 0x00A3;
        public const uint WM_NCRBUTTONDOWN = 0x00A4;
        public const uint WM_NCRBUTTONUP = 0x00A5;
        public const uint WM_NCRBUTTONDBLCLK = 0x00A6;
        public const uint WM_NCMBUTTONDOWN = 0x00A7;
        public const uint WM_NCMBUTTONUP = 0x00A8;
        public const uint WM_KEYDOWN = 0x0100;
        public const uint WM_KEYUP = 0x0101;
        public const uint WM_SYSKEYDOWN = 0x0104;
        public const uint WM_SYSKEYUP = 0x0105;
        public const uint WM_SYSCOMMAND = 0x0112;
        public const uint WM_MOUSEMOVE = 0x0200;
        public const uint WM_LBUTTONDOWN = 0x0201;
        public const uint WM_LBUTTONUP = 0x0202;
        public const uint WM_LBUTTONDBLCLK = 0x0203;
        public const uint WM_RBUTTONDOWN = 0x0204;
        public const uint WM_RBUTTONUP = 0x0205;
        public const uint WM_RBUTTONDBLCLK = 0x0206;
        public const uint WM_MBUTTONDOWN = 0x0207;
        public const uint WM_MBUTTONUP = 0x0208;

        /// <summary>
        /// Button-state bits for the wParam of mouse messages.
        /// </summary>
        public const int MK_LBUTTON = 0x0001;
        public const int MK_RBUTTON = 0x0002;

        /// <summary>
        /// wParam values for WM_SYSCOMMAND.
        /// </summary>
        public const int SC_MINIMIZE = 0xF020;
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_RESTORE = 0xF120;

        /// <summary>
        /// Results of WM_NCHITTEST.
        /// </summary>
        public const int HTCLIENT = 1;
        public const int HTMINBUTTON = 8;
        public const int HTMAXBUTTON = 9;

        public const int SW_RESTORE = 9;
        public const int GWL_EXSTYLE = -20;
        public const int ERROR_ACCESS_DENIED = 5;

        public const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
        /// <summary>
        /// These flags persist a SystemParametersInfo change and broadcast it to other windows.
        /// </summary>
        public const uint SPIF_UPDATEINIFILE = 0x01;
        public const uint SPIF_SENDWININICHANGE = 0x02;

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, int fAttach);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc lpfn, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(out CURSORINFO pci);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern int GetDlgCtrlID(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool GetGUIThreadInfo(int idThread, ref GUITHREADINFO lpgui);

        /// <summary>
        /// The high bit is set while the key is down, and the low bit is set while a toggle key
        /// such as Caps Lock is on.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetKeyState(int nVirtKey);

        /// <summary>
        /// The buffer must hold 256 bytes, one per virtual key.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetPhysicalCursorPos(ref POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            // 32-bit user32 exports only GetWindowLong, while 64-bit needs GetWindowLongPtr.
            // IntPtr.Size picks the matching export.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        /// <summary>
        /// Use uMapType 0 to turn a virtual key into a scan code.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(int uCode, int uMapType);

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, KeyCode vk);

        [DllImport("user32.dll")]
        public static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        public static int SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, UIntPtr lParam, int fuFlags, int uTimeout, ref int lpdwResult)
        {
            IntPtr result = (IntPtr)lpdwResult;
            int rc = SendMessageTimeout(hWnd, Msg, wParam, lParam, fuFlags, uTimeout, ref result);
            // The cast goes through long, keeping only the low 32 bits of a wider result.
            lpdwResult = (int)(long)result;
            // A return of 0 means the call failed or timed out, and lpdwResult is then not
            // meaningful.
            return rc;
        }

        [DllImport("user32.dll")]
        private static extern int SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, UIntPtr lParam, int fuFlags, int uTimeout, ref IntPtr lpdwResult);

        public static int SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, int uTimeout, ref int lpdwResult)
        {
            IntPtr result = (IntPtr)lpdwResult;
            int rc = SendMessageTimeout(hWnd, Msg, wParam, lParam, fuFlags, uTimeout, ref result);
            lpdwResult = (int)(long)result;
            return rc;
        }

        [DllImport("user32.dll")]
        private static extern int SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, int uTimeout, ref IntPtr lpdwResult);

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// There are two aliases because getters take pvParam as a pointer while setters take the
        /// value itself. For example, SPI_SETFOREGROUNDLOCKTIMEOUT passes the timeout as pvParam.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        public static extern bool SystemParametersInfoGet(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        public static extern bool SystemParametersInfoSet(uint uiAction, uint uiParam, uint pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// The low byte is the virtual key and the high byte the shift state. The result is -1 when
        /// no key yields the character.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern short VkKeyScan(char ch);

        /// <summary>
        /// Takes physical pixels, unaffected by DPI scaling.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPhysicalPoint(POINT Point);
    }

    /// <summary>
    /// Values for GetAncestor's gaFlags: 2 is GA_ROOT and 3 is GA_ROOTOWNER.
    /// </summary>
    public enum GetAncestorFlags : uint
    {
        GetRoot = 2,
        GetRootOwner = 3
    }

    public enum AncestorFlags : uint
    {
        GetRoot = 2,
        GetRootOwner = 3
    }

    public enum GetWindowLongFlags
    {
        GWLP_EXSTYLE = -20
    }

    public enum WindowLongIndex
    {
        GWL_EXSTYLE = -20
    }

    public enum EnumWindowStyle
    {
        GWL_EXSTYLE = -20
    }

    [Flags]
    public enum SetWindowPosFlags : uint
    {
        SWP_NOSIZE = 0x0001,
        SWP_NOMOVE = 0x0002,
        NOSIZE = SWP_NOSIZE,
        NOMOVE = SWP_NOMOVE,
        NOOWNERZORDER = 0x0200
    }

    public enum ShowWindowType
    {
        SW_RESTORE = 9
    }

    /// <summary>
    /// Backed by long, so the GetWindowLongPtr result must be cast to long before the bit test.
    /// </summary>
    [Flags]
    public enum WindowExStyles : long
    {
        WS_EX_TOPMOST = 0x00000008
    }
}
