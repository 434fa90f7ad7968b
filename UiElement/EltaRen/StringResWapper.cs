/*
 * Resource-string lookup with a fallback, plus a test for selector text that holds nothing but
 * whitespace and brackets.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace EltaRen
{
    public class StringResWapper
    {
        /// <summary>
        /// Any exception or empty result gives strDefault.
        /// </summary>
        public static string TryGetString(string strPath, string strDefault = "")
        {
            try
            {
                var strVal = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(strVal))
                {
                    return strVal;
                }
            }
            catch (Exception)
            {

            }
            return strDefault;
        }
        public static bool IsJsonEmpty(string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return true;
            }

            // True when no other character appears, e.g. "[ {} ]", but "[1]" is false.
            return !Regex.IsMatch(str, @"[^\s\[\]\{\}]+",
                              RegexOptions.Multiline);
        }
    }
}
