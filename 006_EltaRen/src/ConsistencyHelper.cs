using System;
using System.Globalization;
using System.Text;

namespace EltaRen
{
    public static class ConsistencyHelper
    {
        /// <summary>
        /// Renders a date given as "yyyy.MM.dd.HH.mm.ss" with a strftime-style format, e.g.
        /// "%Y-%m-%d %H:%M:%S". Unknown directives are kept as they are.
        /// </summary>
        public static string DateTimeFormat(string date, string format)
        {
            DateTime dt = DateTime.ParseExact(date, "yyyy.MM.dd.HH.mm.ss", CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                if (format[i] != '%' || i + 1 == format.Length)
                {
                    sb.Append(format[i]);
                    continue;
                }
                char c = format[++i];
                switch (c)
                {
                    case 'Y': sb.Append(dt.ToString("yyyy", CultureInfo.InvariantCulture)); break;
                    case 'y': sb.Append(dt.ToString("yy", CultureInfo.InvariantCulture)); break;
                    case 'm': sb.Append(dt.ToString("MM", CultureInfo.InvariantCulture)); break;
                    case 'd': sb.Append(dt.ToString("dd", CultureInfo.InvariantCulture)); break;
                    case 'H': sb.Append(dt.ToString("HH", CultureInfo.InvariantCulture)); break;
                    case 'I': sb.Append(dt.ToString("hh", CultureInfo.InvariantCulture)); break;
                    case 'M': sb.Append(dt.ToString("mm", CultureInfo.InvariantCulture)); break;
                    case 'S': sb.Append(dt.ToString("ss", CultureInfo.InvariantCulture)); break;
                    case 'p': sb.Append(dt.ToString("tt", CultureInfo.InvariantCulture)); break;
                    case 'a': sb.Append(dt.ToString("ddd", CultureInfo.InvariantCulture)); break;
                    case 'A': sb.Append(dt.ToString("dddd", CultureInfo.InvariantCulture)); break;
                    case 'b': sb.Append(dt.ToString("MMM", CultureInfo.InvariantCulture)); break;
                    case 'B': sb.Append(dt.ToString("MMMM", CultureInfo.InvariantCulture)); break;
                    case 'j': sb.Append(dt.DayOfYear.ToString("000")); break;
                    case '%': sb.Append('%'); break;
                    default: sb.Append('%').Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
