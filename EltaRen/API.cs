using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EltaRen
{
    /// <summary>
    /// Binding to the automation engine's native libraries: message strings and runtime facts
    /// from LuaApi.dll, the stop flag and script statements from BotScript.dll.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// Strings cross as null-terminated UTF-8 buffers both ways. Keys and statements are built
        /// by ToNative, and replies are read by ReadUtf8.
        /// </summary>
        [DllImport("LuaApi.dll", EntryPoint = "GetString", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NativeGetString(byte[] lpPath);

        [DllImport("LuaApi.dll", EntryPoint = "GetRuntimeInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NativeGetRuntimeInfo(byte[] lpKey);

        [DllImport("BotScript.dll", EntryPoint = "ExecuteStatement", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeExecuteStatement(byte[] lpStatement);

        [DllImport("BotScript.dll", EntryPoint = "IsStop")]
        private static extern bool NativeIsStop();

        public static string GetString(string key)
        {
            return ReadUtf8(NativeGetString(ToNative(key)));
        }

        public static string GetRuntimeInfo(string key)
        {
            return ReadUtf8(NativeGetRuntimeInfo(ToNative(key)));
        }

        public static int ExecuteStatement(string statement)
        {
            return NativeExecuteStatement(ToNative(statement));
        }

        public static bool IsStop()
        {
            return NativeIsStop();
        }

        private static byte[] ToNative(string s)
        {
            // The terminator is appended before encoding, and UTF-8 encodes "\0" as a single zero
            // byte. This gives the native side a zero-ended buffer.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        private static string ReadUtf8(IntPtr p)
        {
            // A null reply reads as an empty string, so callers never get null.
            if (p == IntPtr.Zero) return "";
            // Scans to the first zero byte. The native buffer is only read here, never released.
            int len = 0;
            while (Marshal.ReadByte(p + len) != 0) len++;
            byte[] bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
