/*
 * Looks up message strings by path in the native LuaApi library, falling back to a caller default.
 * It also tests whether a selector string holds anything besides whitespace and brackets.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace EltaRen
{
	public class StringResWapper
	{
        /// <summary>
        /// Returns strDefault both when the native lookup throws and when it yields null or an
        /// empty string, so a missing key gives the caller's fallback text.
        /// </summary>
        public static string TryGetString(string strPath , string strDefault = "")
        {
            try
            {
                string strRes = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(strRes))
                    return strRes;
            }
            catch (Exception)
            {
            }
            return strDefault;
        }

		public static bool IsJsonEmpty(string str)
		{
			if(string.IsNullOrEmpty(str)) return true;
			// Counts runs of characters other than whitespace, square brackets and braces; "[ {}
			// ]" gives 0 matches and counts as empty, while "{"id":1}" gives one and does not.
			MatchCollection matches = Regex.Matches(str, @"[^\s\[\]\{\}]+", RegexOptions.Multiline);
			return matches.Count == 0;
		}

	}

	public class Plugin
	{
		[DllImport("LuaApi.dll",CallingConvention = CallingConvention.Cdecl)]
		internal static extern System.IntPtr GetString(byte[] lpPath);

		public static string GetString(string strPath)
		{
			// The path goes to native code as NUL-terminated ASCII bytes. The returned pointer is
			// scanned up to its zero byte to find the length, and those bytes are copied and
			// decoded as UTF-8.
			byte[] buffer = System.Text.Encoding.ASCII.GetBytes(strPath + "\0");
			System.IntPtr pNative = GetString(buffer);
			int strLen = 0;
			while (System.Runtime.InteropServices.Marshal.ReadByte(pNative + strLen) != 0) strLen++;
			byte[] bytes = new byte[strLen];
			for (--strLen; strLen >= 0; strLen--) bytes[strLen] = System.Runtime.InteropServices.Marshal.ReadByte(pNative + strLen);
			return System.Text.Encoding.UTF8.GetString(bytes);
		}
	}
}
