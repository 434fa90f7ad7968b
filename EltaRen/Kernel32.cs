using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EltaRen
{
    public static class Kernel32
    {
        [Flags]
        public enum ProcessAccessFlags : uint
        {
            /// <summary>
            /// This limited right is enough for QueryFullProcessImageName.
            /// </summary>
            QueryLimitedInformation = 0x1000
        }

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        /// <summary>
        /// lpdwSize counts characters. Pass the buffer capacity in; it returns the length written,
        /// without the terminator.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref uint lpdwSize);
    }
}
