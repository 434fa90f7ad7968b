using System;

namespace WebBrowserPlugin
{
    static class ArrayExtensions
    {
        /// <summary>
        /// Array.Copy throws unless index plus length fits within data.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var part = new T[length];
            Array.Copy(data, index, part, 0, length);
            return part;
        }
    }
}
