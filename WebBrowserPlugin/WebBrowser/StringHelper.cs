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
            return EltaRen.Common.StringWildcardMatch(pattern, text);
        }
    }
}
