using System;
using System.Runtime.InteropServices;
using System.Text;
using Accessibility;

namespace EltaRen
{
    public static class Oleacc
    {
        /// <summary>
        /// The POINT goes by value, as in the native signature. pvarChild returns a child id, where
        /// 0 means the object itself.
        /// </summary>
        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromPoint(User32.POINT pt, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppacc, out object pvarChild);

        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwId, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        [DllImport("oleacc.dll")]
        public static extern int AccessibleChildren(IAccessible paccContainer, int iChildStart, int cChildren, [Out] object[] rgvarChildren, out int pcObtained);

        /// <summary>
        /// cchStateBitMax counts characters, so pass the StringBuilder capacity.
        /// </summary>
        [DllImport("oleacc.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetStateText(uint lStateBit, StringBuilder lpszStateBit, uint cchStateBitMax);

        [DllImport("oleacc.dll")]
        public static extern int WindowFromAccessibleObject(IAccessible pacc, out IntPtr phwnd);
    }
}
