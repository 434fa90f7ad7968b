using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using System.IO.Ports;

namespace KeyBox
{
    [Guid("3B87CCBA-0E07-4B16-BE4D-F93F0E6B8D13")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(KeyBoxAuto_Interface))]
    public class KeyBoxAuto : KeyBoxAuto_Interface
    {
        private const int BOX_VID = 0x1205;
        private const int BOX_PID = 0x1015;

        private const int CURRENT_VERSION = 12;

        private const UInt32 KEYEVENTF_EXTENDEDKEY = 0x0001;   // Key down flag
        private const UInt32 KEYEVENTF_KEYUP = 0x0002; //Key up flag

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern short GetKeyState(int keyCode);

        [DllImport("user32.dll", EntryPoint = "SetKeyboardState")]
        private static extern bool SetKeyboardState(byte[] lpKeyState);

        [DllImport("user32", EntryPoint = "keybd_event")]
        private static extern void keybd_event(
            byte bVk, //虚拟键值  
            byte bScan,// 一般为0  
            uint dwFlags,  //这里是整数类型  0 为按下，2为释放  
            uint dwExtraInfo //这里是整数类型 一般情况下设成为 0  
           );
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(int hTreadID, ref GUITHREADINFO lpgui);

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int procId);

        private static List<string> GetSerialPorts(int VendorID, int ProductID)
        {
            List<string> portList = new List<string>();
            // WMI LIKE pattern: "[_]" matches a literal underscore, and IDs are four upper-case
            // hex digits, so 0x1205 becomes "VID_1205".
            string deviceId = "'%VID[_]" + VendorID.ToString("X4") + "&PID[_]" + ProductID.ToString("X4") + "%'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort WHERE PNPDeviceID LIKE " + deviceId))
            {
                ManagementObjectCollection collections = searcher.Get();
                if (collections != null)
                {
                    foreach (ManagementBaseObject device in collections)
                    {
                        // Takes the last "COMn" in the friendly name; a name without one adds an
                        // empty string to the list.
                        string result = System.Text.RegularExpressions.Regex.Match((device as ManagementObject)["Name"] as string, @".*(COM\d+)").Groups[1].Value;
                        portList.Add(result);
                    }
                }
                searcher.Dispose();
            }
            return portList;
        }

        /// <summary>
        /// Opens each matching port in turn and runs act on the first whose reported uuid equals
        /// the argument; returns false when no port matches or opens.
        /// </summary>
        private static bool KeyBoxInput(string uuid, Action<SerialPort, int> act)
        {
            foreach (var port in GetSerialPorts(BOX_VID, BOX_PID))
            {
                using (SerialPort comm = new SerialPort())
                {
                    comm.NewLine = "\r\n";
                    comm.RtsEnable = true;
                    comm.PortName = port;
                    comm.BaudRate = 9600;
                    comm.ReadTimeout = 1000;

                    // A port that is busy or gone is skipped so the next candidate can still be
                    // tried.
                    try { comm.Open(); }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        continue;
                    }

                    // Short pause after opening before the first command is sent.
                    Thread.Sleep(100);

                    // verify uuid of device
                    comm.Write(new byte[] { 0x01 }, 0, 1);
                    var sb = new StringBuilder();
                    // Reads at most 36 characters, stopping early on a zero byte or a read
                    // timeout; a timeout yields a shorter string that will not match.
                    for (int i = 0; i < 36; i++)
                    {
                        try
                        {
                            int b = comm.ReadByte();
                            if (b == 0)
                                break;
                            sb.Append((char)b);
                        }
                        catch (System.Exception)
                        {
                            break;
                        }
                    }
                    // Exact, case-sensitive comparison; a null uuid never matches.
                    if (uuid == sb.ToString())
                    {
                        // request firmware version
                        comm.Write(new byte[] { 0x08 }, 0, 1);
                        byte[] bytes = new byte[2];
                        int offset = 0;
                        // Loops until both version bytes arrive; a timeout leaves unread bytes as
                        // zero, so the version reads as 0.
                        while (offset < 2)
                        {
                            try
                            {
                                int length = comm.Read(bytes, offset, 2 - offset);
                                if (length > 0)
                                {
                                    offset += length;
                                }
                            }
                            catch (Exception)
                            {
                                break;
                            }
                        }
                        Console.WriteLine((int)bytes[1]);
                        // Only the second byte is passed on as the version, for example 0x00 0x0C
                        // gives 12.
                        act(comm, (int)bytes[1]);
                        comm.Close();
                        return true;
                    }

                    comm.Close();
                }
            }
            return false;
        }

        // Input a string
        public void Input(string uuid, string sText, int iDelayBetweenKeys = 120)
        {
            // Throws only when no device with this uuid was found; write errors inside the
            // callback propagate from here.
            if (!KeyBoxInput(uuid, (comm, version) =>
            {
                bool origin_capslock_status = CapsLockStatus;

                bool capslock_status = origin_capslock_status;
                foreach (char char_at in sText)
                {

                    // The character is cast straight to a byte, so anything above 0xFF keeps only
                    // its low byte.
                    byte vkey = (byte)char_at;
                    // While unlocked, Caps Lock is toggled on for upper-case letters and off for
                    // everything else, and the lower-case letter is sent.
                    if (!ScreenStatus.IsLock)
                    {
                        bool changed = false;

                        // Example: 'C' (67) becomes 97 + 2 = 99, which is 'c'.
                        if (char_at >= 'A' && char_at <= 'Z')
                        {
                            changed = true;
                            vkey = (byte)(97 + (char_at - 65));
                        }

                        if (capslock_status != changed)
                        {
                            SetCapsLock(changed, false);
                            capslock_status = changed;
                        }
                    }
                    else
                    {
                        // While locked, Caps Lock cannot be changed here, so the letter case is
                        // swapped to cancel an active Caps Lock.
                        if (CapsLockStatus)
                        {
                            if (char_at >= 'A' && char_at <= 'Z')
                            {
                                vkey = (byte)(97 + (char_at - 65));
                            }
                            else if (char_at >= 'a' && char_at <= 'z')
                            {
                                vkey = (byte)(65 + (char_at - 97));
                            }
                        }
                    }

                    byte[] buffer = new byte[] { 0x07, vkey, 0x00 };
                    comm.Write(buffer, 0, buffer.Length);
                    // Delays below 50 ms are raised to 50.
                    Thread.Sleep(iDelayBetweenKeys > 50 ? iDelayBetweenKeys : 50);
                }
                // Restores the Caps Lock state found before typing began.
                if (capslock_status != origin_capslock_status)
                {
                    SetCapsLock(origin_capslock_status, false);
                }

            }))
            {
                throw new System.Exception(EltaRen.StringResWapper.TryGetString("KeyBox/NoDevice", "no device."));
            }
        }

        // Input password
        // section: 1~30
        public void InputPassword(string uuid, int section, int iDelayBetweenKeys = 120)
        {
            // Sections are 1-based here and sent 0-based, so 1 goes out as 0 and 30 as 29.
            if (section < 1 || section > 30)
                throw new System.Exception(EltaRen.StringResWapper.TryGetString("KeyBox/InvalidArgs", "invalid args."));

            if (!KeyBoxInput(uuid, (comm, version) =>
            {
                // Longer timeout because the box now drives the exchange and may wait between
                // keys.
                comm.ReadTimeout = 10000;

                comm.Write(new byte[] { 0x03 }, 0, 1);
                // Waits for the box to acknowledge before sending the section.
                comm.ReadByte();
                comm.Write(new byte[] { (byte)(section - 1) }, 0, 1);

                // Boxes at version 5 or above expect the delay as four bytes in machine byte
                // order, which is little-endian on Windows.
                if (version >= 5)                           // version 5 above, write 4 bytes timeout
                {
                    byte[] timeout_bytes = BitConverter.GetBytes(iDelayBetweenKeys);
                    comm.Write(timeout_bytes, 0, timeout_bytes.Length);
                }

                bool origin_capslock_status = CapsLockStatus;

                bool capslock_status = origin_capslock_status;
                try
                {
                    // The box sends requests until 0x04 ends the exchange or no byte arrives
                    // within the timeout.
                    while (true)
                    {
                        int cmd = 0;
                        try
                        {
                            byte[] _byte = new byte[1];
                            comm.Read(_byte, 0, 1);
                            cmd = _byte[0];
                            if (cmd == 0x04)
                                break;
                        }
                        catch (TimeoutException)
                        {
                            break;
                        }
                        if (!ScreenStatus.IsLock)
                        {
                            if (cmd == 0x0A || cmd == 0x09)     // set CapsLock on | off
                            {
                                bool changed = false;
                                if (cmd == 0x0A)
                                {
                                    changed = true;
                                }
                                if (capslock_status != changed)
                                {
                                    SetCapsLock(changed, false);
                                    capslock_status = changed;
                                }

                                // Echoes the command back as an acknowledgement.
                                comm.Write(new byte[] { (byte)(cmd) }, 0, 1);
                            }
                            else if (cmd == 0x0b)               // ask if capslock is on
                            {
                                byte status = 0x00;
                                if (CapsLockStatus)
                                {
                                    status = 0x01;
                                }
                                comm.Write(new byte[] { status }, 0, 1);
                            }
                            else if (cmd == 0x0d)               // ask version
                            {
                                comm.Write(new byte[] { CURRENT_VERSION }, 0, 1);
                            }
                        }
                        else
                        {
                            if (cmd == 0x0B)            // 0x0b means ask if capslock is on
                            {
                                // Boxes older than CURRENT_VERSION always get "off" while the
                                // screen is locked.
                                if (version >= CURRENT_VERSION)
                                {
                                    comm.Write(new byte[] { CapsLockStatus ? (byte)0x0A : (byte)0x09 }, 0, 1);
                                }
                                else
                                {
                                    comm.Write(new byte[] { 0x09 }, 0, 1);
                                }
                            }
                            else if (cmd == 0x0d)               // ask version
                            {
                                    comm.Write(new byte[] { CURRENT_VERSION }, 0, 1);
                            }
                        }
                    }
                }
                finally
                {
                    // Also restored when an error leaves the loop; the error then reaches the
                    // caller.
                    if (capslock_status != origin_capslock_status)
                        SetCapsLock(origin_capslock_status, false);
                }

            }))
            {
                throw new System.Exception(EltaRen.StringResWapper.TryGetString("KeyBox/NoDevice", "no device."));
            }
        }

        /// <summary>
        /// With check false the key is toggled unconditionally, so the caller must already know the
        /// current state.
        /// </summary>
        public static void SetCapsLock(bool status, bool check = true)
        {
            if (check && CapsLockStatus == status) return;

            // 0x14 is the Caps Lock virtual key; the press and release are sent as a pair.
            keybd_event(EltaRen.User32.VK_CAPITAL, 0x45, KEYEVENTF_EXTENDEDKEY, 0);
            Thread.Sleep(5);
            keybd_event(EltaRen.User32.VK_CAPITAL, 0x45, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0);
            // Long pause so the new lock state is visible before the next key is sent.
            Thread.Sleep(500);
        }


        private static bool CapsLockStatus
        {
            get
            {
                var state = GetKeyState(EltaRen.User32.VK_CAPITAL);
                // GetKeyState sets bit 0 when the toggle is on; here any set bit, including the
                // high pressed bit, counts as on.
                return ((UInt16)state & 0xffff) != 0;
            }
        }

        // Input password
        // section: 1~30
        public void InputPasswordWithCheck(string uuid, int section, string target, int iDelayBetweenKeys = 25)
        {
            // Waits up to 10000 for the target; if it is absent or not in the foreground, nothing
            // is typed and no error is raised.
            using (var ele = (new UIRobotCore.UIRobot()).FindElement(target, 10000))
            {
                if (ele != null)
                {
                    var hForeground = GetForegroundWindow();
                    if ((int)hForeground == ele.GetValidHandle() || (int)hForeground == ele.GetMainHandle())
                    {
                        InputPassword(uuid, section, iDelayBetweenKeys);
                    }
                }
            }
        }


        /// <summary>
        /// Lookup is by the upper-cased name; these codes are those of the box, not Windows virtual
        /// keys.
        /// </summary>
        static Dictionary<string, int> _keys = new Dictionary<string, int>(){
            {"F1",0xC2},
            {"F2",0xC3},
            {"F3",0xC4},
            {"F4",0xC5},
            {"F5",0xC6},
            {"F6",0xC7},
            {"F7",0xC8},
            {"F8",0xC9},
            {"F9",0xCA},
            {"F10",0xCB},
            {"F11",0xCC},
            {"F12",0xCD},
            {"BACKSPACE",0xB2},
            {"TAB",0xB3},
            {"ENTER",0xB0},
            {"CAPSLOCK",0xC1},
            {"ESC",0xB1},
            {"SPACE",0x20},
            {"PAGEUP",0xD3},
            {"PAGEDOWN",0xD6},
            {"END",0xD5},
            {"HOME",0xD2},
            {"LEFT",0xD8},
            {"UP",0xDA},
            {"RIGHT",0xD7},
            {"DOWN",0xD9},
            {"INSERT",0xD1},
            {"DELETE",0xD4},
            {"SHIFT",0x81},
            {"CTRL",0x80},
            {"ALT",0x82},
            {"WIN",0x83},
            {"LEFT SHIFT",0x81},
            {"LEFT CTRL",0x80},
            {"LEFT ALT",0x82},
            {"LEFT WIN",0x83},
            {"RIGHT CTRL",0x84},
            {"RIGHT SHIFT",0x85},
            {"RIGHT ALT",0x86},
            {"RIGHT WIN",0x87},
        };

        enum ActionTypes
        {
            press = 1,
            down,
            up
        }

        /// <summary>
        /// Unknown names send the first ASCII byte of the lower-cased string; an empty string
        /// throws.
        /// </summary>
        static byte String2Key(string s)
        {
            if (_keys.ContainsKey(s.ToUpper()))
            {
                return (byte)_keys[s.ToUpper()];
            }
            else
            {
                return System.Text.Encoding.ASCII.GetBytes(s.ToLower())[0];
            }
        }

        public void Press(string uuid, string sKeyCode, string sAction = "press", string sKeyModifiers = "[]")
        {
            // Boxes older than CURRENT_VERSION still pass the uuid check, but nothing is sent and
            // no error is raised.
            if (!KeyBoxInput(uuid, (comm, version) =>
            {
                if (version >= CURRENT_VERSION)
                {
                    List<byte> bytes = new List<byte>();
                    // Frame: 0x10, then tag/value pairs (0x01 key, 0x02 action, 0x03 each
                    // modifier), then a closing 0x10.
                    bytes.Add(0x10);

                    bytes.Add(0x01);
                    bytes.Add(String2Key(sKeyCode));

                    bytes.Add(0x02);
                    if (sAction == "down")
                    {
                        bytes.Add(0x02);
                    }
                    else if (sAction == "up")
                    {
                        bytes.Add(0x03);
                    }
                    else
                    {
                        // Anything but "down" or "up" counts as a press.
                        bytes.Add(0x01);
                    }

                    if (!string.IsNullOrEmpty(sKeyModifiers) && sKeyModifiers != "none" && sKeyModifiers != "[]")
                    {
                        var s = sKeyModifiers;

                        // Matching is by case-sensitive substring, so "Right Alt" also matches
                        // "Alt" and sends only the right-hand code.
                        if (s.IndexOf("Alt") != -1)
                        {
                            bytes.Add(0x03);
                            if (s.IndexOf("Right Alt") != -1)
                            {
                                bytes.Add(0x86);
                            }
                            else
                            {
                                bytes.Add(0x82);
                            }
                        }
                        if (s.IndexOf("Ctrl") != -1)
                        {
                            bytes.Add(0x03);
                            if (s.IndexOf("Right Ctrl") != -1)
                            {
                                bytes.Add(0x84);
                            }
                            else
                            {
                                bytes.Add(0x80);
                            }
                        }
                        if (s.IndexOf("Shift") != -1)
                        {
                            bytes.Add(0x03);
                            if (s.IndexOf("Right Shift") != -1)
                            {
                                bytes.Add(0x85);
                            }
                            else
                            {
                                bytes.Add(0x81);
                            }
                        }
                        if (s.IndexOf("Win") != -1)
                        {
                            bytes.Add(0x03);
                            if (s.IndexOf("Right Win") != -1)
                            {
                                bytes.Add(0x87);
                            }
                            else
                            {
                                bytes.Add(0x83);
                            }
                        }
                    }
                    bytes.Add(0x10);

                    var buffer = bytes.ToArray();

                    comm.Write(buffer, 0, buffer.Length);
                    // Blocks for the box's reply so the port is not closed while the frame is
                    // still being handled.
                    comm.ReadByte();

                }

            }))
            {
                throw new System.Exception(EltaRen.StringResWapper.TryGetString("KeyBox/NoDevice", "no device."));
            }
        }

        #region UIA 用获取电脑安全控件数据的结构体
        // 基础结构体
        [StructLayout(LayoutKind.Explicit)]
        public struct RECT
        {
            [FieldOffset(0)]
            public int left;
            [FieldOffset(4)]
            public int top;
            [FieldOffset(8)]
            public int right;
            [FieldOffset(12)]
            public int bottom;

            public RECT(int l, int t, int r, int b)
            {
                left = l;
                top = t;
                right = r;
                bottom = b;
            }
            public int Width { get { return right - left; } }
            public int Height { get { return bottom - top; } }
            public bool Contains(int x, int y)
            {
                return (x >= left && x < right &&
                        y >= top && y < bottom);
            }
            public override string ToString()
            {
                return "left:" + left + ", top:" + top + "right:" + right + ", bottom:" + bottom;
            }
        }
        /// <summary>
        /// Field order and types follow the Win32 structure and must not change; cbSize has to be
        /// set before the call.
        /// </summary>
        public struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rectCaret;
        }
        #endregion

    }
}
