using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EltaRen
{
    public static class ConsistencyHelper
    {
        /// <summary>
        /// Maps strftime letters to .NET custom patterns, for example 'I' to the 12-hour "hh" and
        /// 'p' to "tt". Invariant culture gives English day and month names.
        /// </summary>
        private static readonly Dictionary<char, string> Directives = new Dictionary<char, string>
        {
            { 'Y', "yyyy" }, { 'y', "yy" }, { 'm', "MM" }, { 'd', "dd" }, { 'H', "HH" }, { 'I', "hh" }, { 'M', "mm" },
            { 'S', "ss" }, { 'p', "tt" }, { 'a', "ddd" }, { 'A', "dddd" }, { 'b', "MMM" }, { 'B', "MMMM" },
        };

        /// <summary>
        /// Renders a date given as "yyyy.MM.dd.HH.mm.ss" with a strftime-style format, e.g.
        /// "%Y-%m-%d %H:%M:%S". Unknown directives are kept as they are.
        /// </summary>
        public static string DateTimeFormat(string date, string format)
        {
            // The input must match the pattern exactly, or ParseExact throws FormatException.
            DateTime dt = DateTime.ParseExact(date, "yyyy.MM.dd.HH.mm.ss", CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                // A '%' that ends the format has no directive letter, so it is copied as it is.
                if (format[i] != '%' || i + 1 == format.Length)
                {
                    sb.Append(format[i]);
                    continue;
                }
                // Examples: "%j" gives the day of the year padded to three digits, "%%" gives one
                // '%', and "%q" stays "%q".
                char c = format[++i];
                if (Directives.TryGetValue(c, out string pattern))
                    sb.Append(dt.ToString(pattern, CultureInfo.InvariantCulture));
                else if (c == 'j')
                    sb.Append(dt.DayOfYear.ToString("000"));
                else if (c == '%')
                    sb.Append('%');
                else
                    sb.Append('%').Append(c);
            }
            return sb.ToString();
        }
    }
}
