using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Reflection;
using Newtonsoft.Json;

namespace EltaRen
{
    public static class Common
    {
        public enum SimulateModel { Simulate, UIA, Message }
        public enum TextMatchRule { equal, instr, regex }
        public enum SelectionModel { text, index, value }

        public enum MouseActionType { click, dbclick, down, up }
        public enum MouseButtonType { left, right, middle }
        public enum MouseCursorPosition { Center, TopLeft, TopRight, BottomLeft, BottomRight }

        public static String Encode(String s)
        {
            if (String.IsNullOrEmpty(s))
                return s;
            // replace all non-printable chars and '%' to %0000 for encode
            Regex r = new Regex(@"[%\p{C}]", RegexOptions.Compiled);
            // Example: a tab (0x09) becomes %0009, and '%' (0x25) becomes %0025.
            return r.Replace(s, m => String.Format(@"%{0:x4}", (Int16)m.Value[0]));
        }
        public static String Decode(String s)
        {
            if (String.IsNullOrEmpty(s))
                return s;
            // decode % to \u0000
            return Regex.Unescape(s.Replace(@"\", @"\\").Replace("%", @"\u"));
        }
        
        public static String Language { get; set; }

        /// <summary>
        /// Gets the screen resolution.
        /// </summary>
        /// <remarks>Not work with the WPF program that Performed DPI Awareness.</remarks>
        static public double dpiX
        {
            get
            {
                // Reads the non-public static DpiX of SystemParameters by reflection. The boxed
                // value is unboxed as int before it widens to double.
                return (int)typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);
            }
        }

        /// <summary>
        /// Gets the screen resolution.
        /// </summary>
        static public double dpiY
        {
            // Reads the non-public static property named Dpi by reflection, unboxed as int.
            get { return (int)typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null); }
        }

        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_WIN_L = 0x5B;
        public const int VK_WIN_R = 0x5C;
        public const int VK_CAPITAL = 0x14;

        /// <summary>
        /// Returns true only for the listed codes. VK_WIN_L and VK_WIN_R are in the list, while the
        /// Shift, Control, Menu and Capital constants are not.
        /// </summary>
        public static Boolean IsVkExtended(int vKey)
        {
            // Determines whether a buffer contains the specified value
            return new int[] {0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28,
                              0x2D, 0x2E,
                              0x5B, 0x5C, 0x5D, 0x5F,
                              0x6F,
                              0xA3, 0xA5}.Contains(vKey);
        }

        /// <summary>
        /// Returns false if either argument is null. An empty pattern matches only empty text.
        /// </summary>
        public static Boolean StringWildcardMatch(String sPattern_, String sText_)
        {
            if (sPattern_ == null || sText_ == null) return false;
            // 如果模式串为空，则文本串也要为空，才能匹配。
            if (sPattern_.Length == 0) return sText_.Length == 0;

            // i, j分别标识两个字符串的起始比较位置，
            // m_, p_, k_一类的表示结尾处标记。
            Int32 i = 0, j = 0, m_ = sPattern_.Length - 1, p_ = sText_.Length - 1;
            // Each array has one extra trailing '\0' slot, so the loops can read pattern[i] or
            // text[j] one past the end before their bound checks run.
            Char[] pattern = new Char[sPattern_.Length + 1];
            Char[] text = new Char[sText_.Length + 1];
            Array.Copy(sPattern_.ToCharArray(), pattern, sPattern_.Length);
            Array.Copy(sText_.ToCharArray(), text, sText_.Length);

            // 单个字符匹配，模式中的?匹配任意字符。
            Func<Char, Char, Boolean> MatchChars = (Char c1, Char c2) => { return c1 == '?' || c1 == c2; };
            // 计算前缀表时使用，任一边为?都视为匹配。
            Func<Char, Char, Boolean> MatchCharsPrefix = (Char c1, Char c2) => { return c1 == '?' || c2 == '?' || c1 == c2; };

            // 计算模式串中两个*之间片段的前缀表（next数组）。
            Func<Char[], Int32, Int32, Int32[]> PatternPrefixFunction = (chars, begin, patternLen) =>
            {
                // prefix[pos] holds the end index of the longest proper prefix of the segment that
                // also ends at pos, or -1 if there is none, and '?' on either side counts as
                // equal. Example: "abab" gives -1, -1, 0, 1.
                Int32 matched = -1; // 当前已匹配的前缀末尾位置
                Int32[] prefix = new Int32[patternLen];
                prefix[0] = matched;
                for (Int32 pos = 1; pos < patternLen; ++pos)
                {
                    // 往回找可能的后缀
                    while (matched > -1 && !MatchCharsPrefix(chars[begin + matched + 1], chars[begin + pos]))
                        matched = prefix[matched];

                    if (MatchCharsPrefix(chars[begin + pos], chars[begin + matched + 1])) // 往前面走。
                        ++matched;

                    prefix[pos] = matched;
                }
                return prefix;
            };

            // 从前往后匹配，直到遇到*
            if (pattern[i] != '*')
            {
                // 找到一个*，中止。
                while (pattern[i] != '*' && (i <= m_ && j <= p_))
                {
                    // Head pass: the fixed chars before the first '*' are matched forward, and any
                    // mismatch fails at once.
                    if (!MatchChars(pattern[i], text[j])) return false;
                    ++i; ++j;
                }
            }

            if (pattern[m_] != '*')
            {
                // 往回匹配
                while (pattern[m_] != '*' && (i <= m_ && j <= p_))
                {
                    // Tail pass: the fixed chars after the last '*' are matched backward,
                    // shrinking m_ and p_.
                    if (!MatchChars(pattern[m_], text[p_])) return false;
                    --m_; --p_;
                }
            }

            // Example: "a?c" against "abc" ends the head pass with i=3 and j=3, so m_=2 < i and j
            // > p_=2 gives true.
            if (i > m_) // 当循环结束pattern都没有遇到*的话。
                return j > p_;

            // A pass that stopped short of a '*' ran out of text while fixed chars remained, so
            // there is no match. Example: "ab*" against "a".
            if (pattern[i] != '*' || pattern[m_] != '*')
                return false;

            // Example: "a*b?d" against "axxbcd" leaves only the '*' at i=m_=1 after both end
            // passes, so skipping it returns true.
            while (i <= m_)
            {
                // 跳过连续的*。
                for (; pattern[i] == '*' && i <= m_; ++i) ;

                // 如果选择过程中，没有更多字符，那么表示已经匹配成功。
                if (i > m_) return true;

                // 找下一个“*”出现的位置
                Int32 k_;
                // The check above ensures pattern[m_] is '*', so this scan always stops inside the
                // pattern.
                for (k_ = 0; pattern[i + k_] != '*'; ++k_) ;

                // 获取next数组
                Int32[] next = PatternPrefixFunction(pattern, i/*开始地方*/, k_/*范围*/);

                // 在文本中查找该片段。
                Boolean found = false;
                Int32 t = -1;
                // j stays at or below p_, so a segment can't take text already matched by the tail
                // pass. The earliest hit is enough, because later '*' can absorb any gap.
                for (; j <= p_; ++j)
                {
                    // The table may only be followed while the matched part holds no ?: a ? took
                    // any char, so the search starts again one char after this try's start.
                    while (t > -1 && !MatchChars(pattern[i + t + 1], text[j]))
                        if (Array.IndexOf(pattern, '?', i, t + 1) < 0) t = next[t];
                        else { j -= t; t = -1; }

                    if (MatchChars(pattern[i + t + 1], text[j]))
                        ++t;

                    // t reaching k_-1 means the whole segment matched, ending at text[j].
                    if (t == k_ - 1) // 如果到了最后的位置，则认为找到了
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) return false;
                i += k_;
                // j still points at the segment's last matched char, so it is moved one further
                // before the next segment is searched.
                ++j;
            }

            return true;
        }
    }

}
