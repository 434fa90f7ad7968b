using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EltaRen
{
    public class Plugin
    {
        [DllImport("LuaApi.dll", EntryPoint = "GetString", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetString(Byte[] lpPath);

        /// <summary>
        /// The path is sent as ASCII bytes, but the returned native string is read as UTF-8. The
        /// result is the bytes up to the first NUL, without the NUL itself.
        /// </summary>
        public static string GetString(string strPath)
        {
            IntPtr pStr = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int count = 0;
            while (Marshal.ReadByte(pStr + count) != 0) count++;
            Byte[] bytes = new Byte[count];
            // Turns the length into the last index so the copy loop can run from the end down to
            // 0.
            count--;
            for (; count >= 0; count--)
                bytes[count] = Marshal.ReadByte(pStr + count);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
