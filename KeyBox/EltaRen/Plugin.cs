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
            // The path is sent as ASCII bytes; the returned text is read up to the first zero byte
            // and decoded as UTF-8.
            var pStr = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int len = 0;
            // Counts bytes up to the zero terminator; a zero pointer throws here, which the caller
            // catches.
            while (Marshal.ReadByte(pStr + len) != 0)
            {
                len++;
            }
            byte[] buffer = new byte[len];
            --len;
            while (len >= 0)
            {
                buffer[len] = Marshal.ReadByte(pStr + len);
                --len;
            }
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
