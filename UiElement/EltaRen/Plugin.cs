/*
 * Asks the native LuaApi library for the text stored under a path, sending the path as
 * null-terminated ASCII and decoding the returned null-terminated bytes as UTF-8.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace EltaRen
{
    public class Plugin
    {
        [DllImport("LuaApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetString(byte[] lpPath);
        public static string GetString(string strPath)
        {

            IntPtr p = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int nLen = 0;
            // Measures up to the terminator; "ab\0" gives length 2.
            while (Marshal.ReadByte(p + nLen) != 0)
            {
                nLen++;
            }
            byte[] rbyte = new byte[nLen];
            nLen -= 1;
            for (int i = nLen; i >= 0; i--)
            {
                rbyte[i] = Marshal.ReadByte(p + i);
            }
            return Encoding.UTF8.GetString(rbyte);
        }
    }
}
