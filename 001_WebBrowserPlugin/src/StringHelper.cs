using System.Text.RegularExpressions;

namespace WebBrowser
{
    static class StringHelper
    {
        /// <summary>
        /// Whether the whole text fits the pattern, in which '*' stands for any run of characters
        /// and '?' for any one character.
        /// </summary>
        public static bool SimpleMatch(string text, string pattern)
        {
            if (text == null || pattern == null)
                return false;
            string expression = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, expression, RegexOptions.Singleline);
        }
    }
}
