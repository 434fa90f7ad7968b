using System;
using System.Runtime.InteropServices;

namespace EltaRen
{
    /// <summary>
    /// The native twin of SupportDotNetModule: every member calls the export of the same name in a
    /// DLL loaded by path, strings crossing as BSTR. 64-bit builds export plain names; 32-bit
    /// stdcall exports are decorated as "_" + name + "@" + the argument bytes, four per argument.
    /// A missing library or export gives null, or nothing done.
    /// </summary>
    public class SupportSTDCModule : SupportModule
    {
        /// <summary>
        /// Zero when LoadLibrary failed or was never reached. Nothing in this class frees the
        /// library.
        /// </summary>
        protected IntPtr _hLib;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        protected static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// Ansi, because export names are single-byte strings and GetProcAddress has no wide form.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        protected static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// dllPath goes to LoadLibrary unchanged, so a relative path follows the normal DLL search
        /// order.
        /// </summary>
        public SupportSTDCModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string name, string dllPath)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField, name)
        {
            try
            {
                _hLib = LoadLibrary(dllPath);
            }
            catch (TypeLoadException)
            {
                // Off Windows kernel32 has no LoadLibrary: the module stays unloaded, as when it fails.
            }
        }

        /// <summary>
        /// Each delegate mirrors one export's signature, with the window handle first. Without an
        /// UnmanagedFunctionPointer attribute the platform default convention applies, which is
        /// stdcall on 32-bit Windows and matches the decorated names. Returned BSTRs are freed by
        /// the marshaler, so the native side must allocate them as BSTRs.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string Call0(IntPtr hWnd);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string CallPoint(IntPtr hWnd, int x, int y);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string CallPoint2(IntPtr hWnd, int x, int y, int x0, int y0);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string Call1(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string Call1I(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s, int i);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string Call1B(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s, bool b);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string Call2(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s1, [MarshalAs(UnmanagedType.BStr)] string s2);
        [return: MarshalAs(UnmanagedType.BStr)]
        private delegate string Call1B1(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s1, bool b, [MarshalAs(UnmanagedType.BStr)] string s2);
        /// <summary>
        /// Without return marshaling, the bool is read as a four-byte Win32 BOOL.
        /// </summary>
        private delegate bool Test2(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s1, [MarshalAs(UnmanagedType.BStr)] string s2);
        private delegate void Do1(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s);
        private delegate void Do1B(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s, bool b);
        private delegate void Do1BB(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s, bool b1, bool b2);
        private delegate void Do2I(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s1, [MarshalAs(UnmanagedType.BStr)] string s2, int i);
        private delegate void Do2B(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s1, [MarshalAs(UnmanagedType.BStr)] string s2, bool b);
        private delegate void Do3(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string s1, [MarshalAs(UnmanagedType.BStr)] string s2, [MarshalAs(UnmanagedType.BStr)] string s3);

        /// <summary>
        /// Resolves the export and builds a new delegate on every call, with no caching. Any
        /// failure is logged under the export's name and gives default(TResult).
        /// </summary>
        private TResult Call<T, TResult>(string name, Func<T, TResult> call) where T : class
        {
            try
            {
                // Counts four bytes per parameter, the window handle included. For example, the
                // delegate for OnExtractDataByPattern has four parameters, so its 32-bit name is
                // "_OnExtractDataByPattern@16". This only holds while every parameter is four
                // bytes wide on 32-bit.
                int argBytes = 4 * typeof(T).GetMethod("Invoke").GetParameters().Length;
                // 64-bit code has a single calling convention and no name decoration, so the plain
                // name is looked up.
                IntPtr pFunction = GetProcAddress(_hLib, IntPtr.Size == 8 ? name : "_" + name + "@" + argBytes);
                if (pFunction != IntPtr.Zero)
                    return call((T)(object)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(T)));
            }
            catch (Exception ex)
            {
                Logger.Instance.E("SupportSTDCModule", name + ": " + ex.Message);
            }
            // Reached when the export is missing or the call threw. This is null for strings and
            // for bool?.
            return default(TResult);
        }

        /// <summary>
        /// Every override passes its arguments in order to the export named by its string. A typo
        /// in that string only shows up at run time, as a default result.
        /// </summary>
        public override string ElementRectFromPoint(IntPtr hWnd, int x, int y)
        {
            return Call<CallPoint, string>("ElementRectFromPoint", f => f(hWnd, x, y));
        }

        public override string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0)
        {
            return Call<CallPoint2, string>("ElementCacheIdFromPoint", f => f(hWnd, x, y, x0, y0));
        }

        public override string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector)
        {
            return Call<Call1, string>("ElementCacheIdFromSelector", f => f(hWnd, szSelector));
        }

        public override string GetElementSelector(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementSelector", f => f(hWnd, szCacheId));
        }

        public override string GetElementParentId(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementParentId", f => f(hWnd, szCacheId));
        }

        public override string GetElementItems(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementItems", f => f(hWnd, szCacheId));
        }

        public override string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode)
        {
            return Call<Call1I, string>("GetElementSelectedItems", f => f(hWnd, szCacheId, iMode));
        }

        public override string GetElementTextInfo(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementTextInfo", f => f(hWnd, szCacheId));
        }

        public override string GetElementValue(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementValue", f => f(hWnd, szCacheId));
        }

        public override string GetElementChildren(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementChildren", f => f(hWnd, szCacheId));
        }

        public override string GetElementChecked(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementChecked", f => f(hWnd, szCacheId));
        }

        public override string GetRectangleFromElem(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetRectangleFromElem", f => f(hWnd, szCacheId));
        }

        public override string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName)
        {
            return Call<Call2, string>("GetElementAttribute", f => f(hWnd, szCacheId, attrName));
        }

        public override void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync)
        {
            // Void exports are wrapped in a lambda returning null, so they share Call's lookup and
            // error handling.
            Call<Do1B, object>("ClickElement", f => { f(hWnd, szCacheId, bAsync); return null; });
        }

        public override void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync)
        {
            Call<Do1BB, object>("SetElementChecked", f => { f(hWnd, szCacheId, bChecked, bAsync); return null; });
        }

        public override void SetElementFocus(IntPtr hWnd, string szCacheId)
        {
            Call<Do1, object>("SetElementFocus", f => { f(hWnd, szCacheId); return null; });
        }

        public override void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode)
        {
            Call<Do2I, object>("SetElementSelectedItems", f => { f(hWnd, szCacheId, szItemText, iMode); return null; });
        }

        public override void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend)
        {
            Call<Do2B, object>("SetElementValue", f => { f(hWnd, szCacheId, value, bAppend); return null; });
        }

        public override void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue)
        {
            Call<Do3, object>("SetElementAttribute", f => { f(hWnd, szCacheId, attrName, attrValue); return null; });
        }

        public override void ScrollIntoView(IntPtr hWnd, string szCacheId)
        {
            Call<Do1, object>("ScrollIntoView", f => { f(hWnd, szCacheId); return null; });
        }

        public override string GetElementCss(IntPtr hWnd, string szCacheId, string cssName)
        {
            return Call<Call2, string>("GetElementCss", f => f(hWnd, szCacheId, cssName));
        }

        public override string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2)
        {
            return Call<Call2, string>("OnFindExtractPattern", f => f(hWnd, szCacheId1, szCacheId2));
        }

        public override string OnGetTableInfo(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("OnGetTableInfo", f => f(hWnd, szCacheId));
        }

        public override string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns)
        {
            return Call<Call1B1, string>("OnExtractDataByPattern", f => f(hWnd, rootCacheId, isTable, sColumns));
        }

        public override string GetRootElementId(IntPtr hWnd)
        {
            return Call<Call0, string>("GetRootElementId", f => f(hWnd));
        }

        public override string GetElementNodeName(IntPtr hWnd, string szCacheId)
        {
            return Call<Call1, string>("GetElementNodeName", f => f(hWnd, szCacheId));
        }

        public override string GetAncestryInfo(IntPtr hWnd, string szCacheId, int iGetFlags)
        {
            return Call<Call1I, string>("GetAncestryInfo", f => f(hWnd, szCacheId, iGetFlags));
        }

        public override string GetElementSelectorWithAnchor(IntPtr hWnd, string szCacheId, string szAnchorId)
        {
            return Call<Call2, string>("GetElementSelectorWithAnchor", f => f(hWnd, szCacheId, szAnchorId));
        }

        public override string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll)
        {
            return Call<Call1B, string>("GetElementAttributeMap", f => f(hWnd, szCacheId, bGetAll));
        }

        public override bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2)
        {
            // Using bool? keeps a missing export or a failure (null) apart from a real false. Only
            // then are the two cache ids compared as strings.
            return Call<Test2, bool?>("IsSameElement", f => f(hWnd, szCacheId1, szCacheId2)) ?? szCacheId1 == szCacheId2;
        }

        public override string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector)
        {
            return Call<Call2, string>("RebuildSelector", f => f(hWnd, szCacheId, szSelector));
        }

        public override void ReleaseElement(IntPtr hWnd, string szCacheId)
        {
            Call<Do1, object>("ReleaseElement", f => { f(hWnd, szCacheId); return null; });
        }
    }
}
