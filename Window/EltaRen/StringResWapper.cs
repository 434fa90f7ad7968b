/*
 * Wraps the native string lookup so that failures fall back to a default, and checks whether JSON
 * text holds anything besides brackets, braces and whitespace.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace EltaRen
{
    public class StringResWapper
    {
        public static string TryGetString(string strPath, string strDefault = "")
        {
            // Any exception from the native call, or an empty result, yields strDefault.
            try
            {
                string str = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(str))
                {
                    return str;
                }
            }
            catch (Exception)
            {
            }
            return strDefault;
        }

        public static bool IsJsonEmpty(string str)
        {
            if (string.IsNullOrEmpty(str)) return true;

            // Counts as empty when no character other than whitespace, [ ] { } appears, so "[ {}
            // ]" is empty and "[1]" is not.
            return !Regex.IsMatch(str, @"[^\s\[\]\{\}]+", RegexOptions.Multiline);
        }
    }
}
