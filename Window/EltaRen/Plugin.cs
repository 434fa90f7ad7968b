/*
 * Fetches a string from the native LuaApi library by path, then copies the zero-terminated bytes
 * it points at into a managed UTF-8 string.
 */
using System;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace EltaRen
{
    /// <summary>
    /// Plugin based on LuaApi.dll
    /// </summary>
    public class Plugin
    {
        #region Plugin defined at C/C++
        /// <summary>
        /// Cdecl import that takes the path as a pointer to bytes and returns a pointer to bytes
        /// ending in zero.
        /// </summary>
        [DllImport("LuaApi.dll", EntryPoint = "GetString", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetString([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] byte[] lpPath);
        #endregion


        #region Plugin functions
        public static string GetString(string strPath)
        {
            // The appended "\0" terminates the path for native code; ASCII encoding turns each
            // non-ASCII character into '?'.
            IntPtr pstr = GetString(System.Text.Encoding.ASCII.GetBytes(strPath + "\0"));
            // calc length of pointer
            int length = 0;
            while (Marshal.ReadByte(pstr + length) != 0) ++length;

            byte[] arrayByte = new byte[length];
            // get string back
            --length;
            // Copies from the last index down to 0; for "ab", length is 2 and offsets 1 then 0 are
            // read.
            while (length >= 0)
            {
                arrayByte[length] = Marshal.ReadByte(pstr + length);
                --length;
            }


            return System.Text.Encoding.UTF8.GetString(arrayByte);
        }
        #endregion // plugin functions
    }
}
