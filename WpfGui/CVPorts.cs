using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WpfGui
{
    /// <summary>
    /// The native CV engine AiElementDet.dll (not in this repository), as UiDetection imports
    /// it too: strings come back as BSTR, handles and options go in as UTF-8.
    /// </summary>
    public static class CVPorts
    {
        /// <summary>The cls_type codes in the order of CVGuiWindow._typesMap.</summary>
        public static readonly List<int> ClassTypes = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 100, 101, 200, 201 };

        /// <summary>
        /// pResFolderPath goes as UTF-16 under CharSet.Unicode; mCode goes as UTF-8.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitUiElementsCache(string pResFolderPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string mCode);

        /// <summary>
        /// The marshaller copies the returned BSTR into a string and frees it. pImageBuffer is
        /// pinned only for the call, and dElapsed is written back through ref.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string DetectUiElemByAi(int iWidth, int iHeight, [MarshalAs(UnmanagedType.LPArray)] byte[] pImageBuffer,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string pCvHandle, [MarshalAs(UnmanagedType.LPUTF8Str)] string pOptionParams,
            [MarshalAs(UnmanagedType.Bool)] bool bIsRun, int iVersion, int iTimeOut, ref double dElapsed);

        /// <summary>
        /// The handle is the same UTF-8 string that DetectUiElemByAi takes.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetCvUiElements([MarshalAs(UnmanagedType.LPUTF8Str)] string pCvHandle);

        [DllImport("AiElementDet.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string QueryErrorString(int iErrorCode);

        /// <summary>
        /// The pattern goes in as a BSTR, not as UTF-8 like the handles.
        /// </summary>
        [DllImport("AiElementDet.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string JudgePatternIsValid([MarshalAs(UnmanagedType.BStr)] string pPattern);

        [DllImport("AiElementDet.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GenerateCvDescriptor([MarshalAs(UnmanagedType.BStr)] string pPattern);
    }
}
