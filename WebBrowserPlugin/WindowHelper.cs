using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using EltaRen;

namespace WebBrowserPlugin
{
    static class WindowHelper
    {
        /// <summary>
        /// Puts into a new list the top-level windows of the given class that belong to a process
        /// of the given name (without ".exe").
        /// </summary>
        public static void FindProcessWindow(string processName, string className, ref List<IntPtr> windows)
        {
            var found = new List<IntPtr>();
            User32.EnumDesktopWindows(IntPtr.Zero, (hWnd, lParam) =>
            {
                var windowClass = new StringBuilder(512);
                User32.GetClassName(hWnd, windowClass, windowClass.Capacity);
                if (windowClass.ToString() == className)
                {
                    User32.GetWindowThreadProcessId(hWnd, out int processId);
                    try
                    {
                        if (Process.GetProcessById(processId).ProcessName == processName)
                            found.Add(hWnd);
                    }
                    catch (ArgumentException)
                    {
                        // The process ended while the windows were enumerated.
                    }
                }
                return true;
            }, IntPtr.Zero);
            windows = found;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            return User32.SetForegroundWindow(hWnd);
        }
    }
}
