using System;
using System.Runtime.InteropServices;

namespace EltaRen
{
    public static class Gdi32
    {
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, TernaryRasterOperations rop);

        /// <summary>
        /// The int overload accepts raster codes that the enum does not list.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, int rop);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr ho);

        [DllImport("gdi32.dll")]
        public static extern bool StretchBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest, IntPtr hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, int rop);
    }

    /// <summary>
    /// These are flags so that CAPTUREBLT can be OR'd with SRCCOPY, which also copies layered
    /// windows.
    /// </summary>
    [Flags]
    public enum TernaryRasterOperations : uint
    {
        SRCCOPY = 0x00CC0020,
        CAPTUREBLT = 0x40000000
    }
}
