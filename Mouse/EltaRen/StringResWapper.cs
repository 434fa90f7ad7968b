using System;
using System.Text.RegularExpressions;

namespace EltaRen
{
    public class StringResWapper
    {
        /// <summary>
        /// Returns strDefault when the lookup throws or yields null or empty, so callers always get
        /// usable message text.
        /// </summary>
        public static string TryGetString(string strPath, string strDefault = "")
        {
            try
            {
                string ret = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(ret)) return ret;
            }
            catch (Exception)
            {
            }
            return strDefault;
        }

        /// <summary>
        /// True for null, empty, or text containing nothing but whitespace, [ ] { }.
        /// </summary>
        public static bool IsJsonEmpty(string str)
        {
            if (string.IsNullOrEmpty(str)) return true;
            string pattern = @"[^\s\[\]\{\}]+";
            return !Regex.IsMatch(str, pattern, RegexOptions.Multiline);
        }
    }
}
