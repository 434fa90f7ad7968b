using System;
using System.Text.RegularExpressions;
using System.Text;

namespace EltaRen
{
    public class StringResWapper
    {
        //获取本地化文字并做安全处理, 如果获取为空, 则返回 strDefault
        //strPath 文字所在路径, 以 / 分割, 如 xxx/xxx/xxx
        public static string TryGetString(string strPath, string strDefault = "")
        {
            try
            {
                // Any exception or empty result falls back to strDefault.
                var ret = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(ret))
                    return ret;
            }
            catch (Exception)
            {
            }
            return strDefault;
        }

        public static bool IsJsonEmpty(string str)
        {
            if (string.IsNullOrEmpty(str))
                return true;
            // True when the text holds only whitespace and brackets, so "[]" or "{ }" count as
            // empty.
            return !Regex.IsMatch(str, @"[^\s\[\]\{\}]+", RegexOptions.Multiline);
        }
    }
}
