/*
 * Records and resolves locators for desktop UI elements. GetWindowAttrList and GetControlAttrList
 * climb from a window or accessible element toward its top-level window. They describe each step
 * by class, title, names, role and position among look-alike siblings. MatchWindow walks a JSON
 * "wnd" array back down from the desktop to a window handle. Window searches use Win32 enumeration
 * first and UI Automation where that finds nothing. Accessibility calls go to a native helper
 * library held by one static AANative instance, and several wrappers run a managed MSAA
 * breadth-first search instead when the helper returns a nonzero code.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Accessibility;
using EltaRen;

namespace EltaRen
{
    /// <summary>
    /// Holds no state apart from the shared AA helper instance and two constants, so every public
    /// method is static and none depends on an earlier call.
    /// </summary>
    public class DesktopUtils
    {
        /// <summary>
        /// Loads the native helper DLL that matches the process bitness and binds one export to a
        /// delegate on each call; all stub methods share the handle in _hLib.
        /// </summary>
        private class AANative
        {
            /// <summary>
            /// Module handle from LoadLibrary; stays IntPtr.Zero when loading did not happen or
            /// failed, and the finalizer frees it only when nonzero.
            /// </summary>
            protected IntPtr _hLib;

            /// <summary>
            /// CharSet.Unicode binds the wide-character LoadLibrary entry, so DLL paths are passed
            /// as UTF-16.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            protected static extern IntPtr LoadLibrary(string path);

            [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]  // For GetProcAddress, use Ansi (ANSI)
            protected static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            /// <summary>
            /// Releases the module handle taken in the constructor; its result is ignored.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = false)]
            protected static extern bool FreeLibrary(IntPtr lib);

            /// <summary>
            /// Unmanaged signatures of the helper exports. Parameters typed object marshal as a
            /// 16-byte VARIANT by value when inbound and as a VARIANT pointer when out. The
            /// delegates use the default platform calling convention, which is stdcall on 32-bit
            /// Windows.
            /// </summary>
            private delegate int AAElementAreEqualStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc1,
            object vChild1,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc2,
            object vChild2,
            out int pBEQ
            );

            /// <summary>
            /// The search criteria go in: role, automation id, name, text and a zero-based index.
            /// The matched object, its child id and its bounding box come out.
            /// </summary>
            private delegate int AAElementFindById1StubDelegate(
            IntPtr hWnd,
            IAccessible pParent,
            object vRole,
            [MarshalAs(UnmanagedType.BStr)] string sAutoId,
            [MarshalAs(UnmanagedType.BStr)] string sName,
            [MarshalAs(UnmanagedType.BStr)] string sText,
            int index,
            [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc,
            out object pChild,
            out int pLeft,
            out int pTop,
            out int pWidth,
            out int pHeight
            );

            /// <summary>
            /// Hit-test signature: a screen point and a mode flag go in; the accessible object, its
            /// child id and its bounds come out.
            /// </summary>
            private delegate int AAElementFromPointStubDelegate(
            IntPtr hWnd,
            int x,
            int y,
            int findMode,
            [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc,
            out object pChild,
            out int pLeft,
            out int pTop,
            out int pWidth,
            out int pHeight
            );

            /// <summary>
            /// The item list comes back as one BSTR; the managed path in AAElementGetAllItemsWapper
            /// puts a JSON array string in the same slot.
            /// </summary>
            private delegate int AAElementGetAllItemsStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] out string items
            );

            /// <summary>
            /// calcIndex selects whether pIndex is computed. GetControlAttrList passes 0 for a
            /// quick autoId probe and 1 when it needs the index.
            /// </summary>
            private delegate int AAElementGetIdStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pParent,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            int calcIndex,
            out object pRole,
            [MarshalAs(UnmanagedType.BStr)] out string pAutoId,
            [MarshalAs(UnmanagedType.BStr)] out string pName,
            [MarshalAs(UnmanagedType.BStr)] out string pText,
            out int pIndex
            );

            /// <summary>
            /// Gives the position of pAcc/vChild among the elements under pParent that match the
            /// role and the given strings.
            /// </summary>
            private delegate int AAElementGetIndexStubDelegate(
            IntPtr hWnd,
            IAccessible pParent,
            IAccessible pAcc,
            object vChild,
            object vRole,
            [MarshalAs(UnmanagedType.BStr)] string sAutoId,
            [MarshalAs(UnmanagedType.BStr)] string sName,
            [MarshalAs(UnmanagedType.BStr)] string sText,
            out int pIndex
            );

            private delegate int AAElementGetText2StubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] out string pText2
            );

            /// <summary>
            /// items and iMode arrive unchanged from AAElementSelectItemsWapper.
            /// </summary>
            private delegate int AAElementSelectItemsStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] string items,
            int iMode
            );

            /// <summary>
            /// Supplies the window name used by the aaname comparisons in IsUniqueAAName and
            /// MatchCtrlAndAAName.
            /// </summary>
            private delegate int AAWindowNameStubDelegate(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.BStr)] out string pName
            );

            /// <summary>
            /// Picks the 64-bit or 32-bit helper by IntPtr.Size, which is 8 in a 64-bit process, so
            /// the DLL matches the process; the bare file name is resolved through the normal DLL
            /// search order.
            /// </summary>
            public AANative()
            {
                try
                {
                    if (IntPtr.Size == 8)
                        _hLib = LoadLibrary("IEPort_x64.dll");
                    else
                        _hLib = LoadLibrary("IEPort.dll");
                }
                catch (TypeLoadException)
                {
                    // Off Windows kernel32 has no LoadLibrary: the library stays unloaded, as when it is missing.
                }
            }

            /// <summary>
            /// Runs when the single instance created for AA is collected; the zero check skips a
            /// library that was never loaded.
            /// </summary>
            ~AANative()
            {
                if (_hLib != IntPtr.Zero)
                    FreeLibrary(_hLib);
            }

            /// <summary>
            /// Each stub looks up its export at call time rather than caching the pointer, so every
            /// call pays for a GetProcAddress.
            /// </summary>
            public int AAElementFromPointStub(
            IntPtr hWnd,
            int x,
            int y,
            int findMode,
            [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc,
            out object pChild,
            out int pLeft,
            out int pTop,
            out int pWidth,
            out int pHeight
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 64-bit exports are undecorated, while 32-bit stdcall exports carry a leading
                // underscore and an @ suffix counting argument bytes: here ten 4-byte arguments
                // make 40.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementFromPointStub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementFromPointStub@40");
                // Wraps the raw export in the managed delegate, so marshaling follows the
                // attributes declared on AAElementFromPointStubDelegate.
                AAElementFromPointStubDelegate m = (AAElementFromPointStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementFromPointStubDelegate)));
                return m(hWnd, x, y, findMode, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            }

            public int AAElementGetIdStub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pParent,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            int calcIndex,
            out object pRole,
            [MarshalAs(UnmanagedType.BStr)] out string pAutoId,
            [MarshalAs(UnmanagedType.BStr)] out string pName,
            [MarshalAs(UnmanagedType.BStr)] out string pText,
            out int pIndex
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 52 bytes: nine 4-byte arguments plus the by-value VARIANT vChild, which takes 16
                // bytes on 32-bit Windows.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementGetIdStub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementGetIdStub@52");
                AAElementGetIdStubDelegate m = (AAElementGetIdStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementGetIdStubDelegate)));
                return m(hWnd, pParent, pAcc, vChild, calcIndex, out pRole, out pAutoId, out pName, out pText, out pIndex);
            }
            public int AAElementAreEqualStub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc1,
            object vChild1,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc2,
            object vChild2,
            out int pBEQ
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 48 bytes: four 4-byte arguments plus two by-value VARIANTs of 16 bytes each.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementAreEqualStub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementAreEqualStub@48");
                AAElementAreEqualStubDelegate m = (AAElementAreEqualStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementAreEqualStubDelegate)));
                return m(hWnd, pAcc1, vChild1, pAcc2, vChild2, out pBEQ);
            }
            public int AAElementGetAllItemsStub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] out string items
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 28 bytes: three 4-byte arguments plus one 16-byte VARIANT.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementGetAllItemsStub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementGetAllItemsStub@28");
                AAElementGetAllItemsStubDelegate m = (AAElementGetAllItemsStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementGetAllItemsStubDelegate)));
                return m(hWnd, pAcc, vChild, out items);
            }
            public int AAElementSelectItemsStub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] string items,
            int iMode
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 32 bytes: four 4-byte arguments plus the 16-byte vChild.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementSelectItemsStub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementSelectItemsStub@32");
                AAElementSelectItemsStubDelegate m = (AAElementSelectItemsStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementSelectItemsStubDelegate)));
                return m(hWnd, pAcc, vChild, items, iMode);
            }
            public int AAElementGetText2Stub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            [MarshalAs(UnmanagedType.BStr)] out string pText2
            )
            {
                IntPtr pa = IntPtr.Zero;
                // Same 28-byte layout as AAElementGetAllItemsStub: three pointers and one VARIANT.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementGetText2Stub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementGetText2Stub@28");
                AAElementGetText2StubDelegate m = (AAElementGetText2StubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementGetText2StubDelegate)));
                return m(hWnd, pAcc, vChild, out pText2);
            }
            public int AAElementFindById1Stub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pParent,
            object vRole,    //VARIANT
            [MarshalAs(UnmanagedType.BStr)] string sAutoId,
            [MarshalAs(UnmanagedType.BStr)] string sName,
            [MarshalAs(UnmanagedType.BStr)] string sText,
            int index,
            [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc,
            out object pChild,
            out int pLeft,
            out int pTop,
            out int pWidth,
            out int pHeight
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 64 bytes: twelve 4-byte arguments plus the 16-byte by-value vRole.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementFindById1Stub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementFindById1Stub@64");
                AAElementFindById1StubDelegate m = (AAElementFindById1StubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementFindById1StubDelegate)));
                return m(hWnd, pParent, vRole, sAutoId, sName, sText, index, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            }
            public int AAElementGetIndexStub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pParent,
            [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc,
            object vChild,
            object vRole,
            [MarshalAs(UnmanagedType.BStr)] string sAutoId,
            [MarshalAs(UnmanagedType.BStr)] string sName,
            [MarshalAs(UnmanagedType.BStr)] string sText,
            out int pIndex
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 60 bytes: seven 4-byte arguments plus two by-value VARIANTs, vChild and vRole.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAElementGetIndexStub");
                else
                    pa = GetProcAddress(_hLib, "_AAElementGetIndexStub@60");
                AAElementGetIndexStubDelegate m = (AAElementGetIndexStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAElementGetIndexStubDelegate)));
                return m(hWnd, pParent, pAcc, vChild, vRole, sAutoId, sName, sText, out pIndex);
            }
            /// <summary>
            /// Declared void, so the helper's status is dropped and only pName reaches the caller.
            /// </summary>
            public void AAWindowNameStub(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.BStr)] out string pName
            )
            {
                IntPtr pa = IntPtr.Zero;
                // 8 bytes: the window handle and the out BSTR pointer.
                if (IntPtr.Size == 8)
                    pa = GetProcAddress(_hLib, "AAWindowNameStub");
                else
                    pa = GetProcAddress(_hLib, "_AAWindowNameStub@8");
                AAWindowNameStubDelegate m = (AAWindowNameStubDelegate)(Marshal.GetDelegateForFunctionPointer(pa, typeof(AAWindowNameStubDelegate)));
                m(hWnd, out pName);
            }
        };
        /// <summary>
        /// Created by the static field initializer, so the DLL is loaded before the first wrapper
        /// call and shared by all of them.
        /// </summary>
        private static AANative AA = new AANative();

        /// <summary>
        /// Extended-style bit tested in MatchWindow; windows that carry it are moved behind
        /// visible, non-transparent ones.
        /// </summary>
        private const long WS_EX_TRANSPARENT = 0x20L;
        /// <summary>
        /// GetAncestor flag that MatchWindow uses to accept top-level windows whose root owner is
        /// the current window.
        /// </summary>
        private const uint GA_ROOTOWNER = 3;

        /// <summary>
        /// Climbs from iAcc through MSAA parents inside one window handle and returns descriptions
        /// innermost first. allAccList holds the anchors kept so far, and each step describes
        /// allAccList.Last() relative to the current parent. A parent becomes the next anchor only
        /// when the element has an automation id, or when the parent has a name and the element's
        /// index under it is non-negative. A skipped parent leaves the anchor unchanged, so the
        /// same element is described again against the next ancestor.
        /// </summary>
        public static List<ControlDescription> GetControlAttrList(IntPtr hWnd, SystemAccessibleObject iAcc)
        {
            List<ControlDescription> ctrlList = new List<ControlDescription>();
            List<SystemAccessibleObject> allAccList = new List<SystemAccessibleObject>();
            allAccList.Add(iAcc);

            SystemAccessibleObject accCurrent = iAcc;
            SystemAccessibleObject accParent = null;
            while (accCurrent != null)
            {
                accParent = null;
                try
                {
                    // Reading Parent may throw; the walk then stops, and the closing block still
                    // describes the top anchor.
                    accParent = accCurrent.Parent;
                }
                catch (Exception)
                {
                    break;
                }
                // Stops where the parent belongs to another window handle, keeping the chain
                // inside one window.
                if (accParent == null || accCurrent.Window != accParent.Window)
                {
                    break;
                }
                try
                {
                    // A parent with the window role ends the walk; if reading the role throws, the
                    // message is printed and the parent is still processed.
                    if (accParent.RoleIndex == (int)AccRoles.ROLE_SYSTEM_WINDOW)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                object role;
                string autoId, name, text;
                int index = 0;
                // Passes calcIndex 0 only to learn whether an autoId exists. When the helper
                // fails, AAElementGetIdWapper reports an empty autoId, so in that case this branch
                // is never taken.
                AAElementGetIdWapper(hWnd, accParent.IAccessible, allAccList.Last().IAccessible, allAccList.Last().ChildID, 0, out role, out autoId, out name, out text, out index);
                if (!string.IsNullOrEmpty(autoId))
                {
                    // Repeats the lookup with calcIndex 1 to get the index; the element is
                    // recorded and the parent becomes the new anchor without any check on the
                    // index.
                    AAElementGetIdWapper(hWnd, accParent.IAccessible, allAccList.Last().IAccessible, allAccList.Last().ChildID, 1, out role, out autoId, out name, out text, out index);
                    ControlDescription ctrl = new ControlDescription();
                    ctrl.role = role;
                    ctrl.autoId = autoId;
                    ctrl.name = name;
                    ctrl.text = text;
                    ctrl.index = index;
                    ctrlList.Add(ctrl);
                    allAccList.Add(accParent);
                }
                else
                {
                    // Without an autoId, an unnamed parent cannot anchor; the loop moves on with
                    // the same element.
                    string pName = "";
                    try
                    {
                        pName = accParent.Name;
                    }
                    catch (Exception) { }
                    if (!string.IsNullOrEmpty(pName))
                    {
                        AAElementGetIdWapper(hWnd, accParent.IAccessible, allAccList.Last().IAccessible, allAccList.Last().ChildID, 1, out role, out autoId, out name, out text, out index);
                        // A negative index means the element was not found among the parent's
                        // matches, so nothing is recorded and the next ancestor is tried.
                        if (index >= 0)
                        {
                            ControlDescription ctrl = new ControlDescription();
                            ctrl.role = role;
                            ctrl.autoId = autoId;
                            ctrl.name = name;
                            ctrl.text = text;
                            ctrl.index = index;
                            ctrlList.Add(ctrl);
                            allAccList.Add(accParent);

                            object r;
                            string aId, n, t;
                            int idx = -1;
                            // Probes the new anchor against the whole window by passing a null
                            // parent. If this lookup and the role-only index lookup both give 0,
                            // its description is appended and the list is returned, skipping the
                            // rest of the walk and the closing block.
                            AAElementGetIdWapper(hWnd, null, allAccList.Last().IAccessible, allAccList.Last().ChildID, 1, out r, out aId, out n, out t, out idx);
                            if (idx == 0)
                            {
                                int indexByRole = -1;
                                AAElementGetIndexWapper(hWnd, null, allAccList.Last().IAccessible, allAccList.Last().ChildID, r, null, null, null, out indexByRole);
                                if (indexByRole == 0)
                                {
                                    ctrl = new ControlDescription();
                                    ctrl.role = r;
                                    ctrl.autoId = aId;
                                    ctrl.name = n;
                                    ctrl.text = t;
                                    ctrl.index = idx;
                                    ctrlList.Add(ctrl);
                                    return ctrlList;
                                }
                            }
                        }
                    }
                }
                accCurrent = accParent;
            }
            // Describes the top anchor against the whole window; a negative index here discards
            // every collected description and returns an empty list.
            if (allAccList.Count > 0)
            {
                object role;
                string autoId, name, text;
                int index = 0;
                AAElementGetIdWapper(hWnd, null, allAccList.Last().IAccessible, allAccList.Last().ChildID, 1, out role, out autoId, out name, out text, out index);
                if (index < 0)
                {
                    return new List<ControlDescription>();
                }
                ControlDescription ctrl = new ControlDescription();
                ctrl.role = role;
                ctrl.autoId = autoId;
                ctrl.name = name;
                ctrl.text = text;
                ctrl.index = index;
                ctrlList.Add(ctrl);
            }
            return ctrlList;
        }

        /// <summary>
        /// Counts handles whose helper window name equals aaname exactly and stops at the second
        /// match; no match, one match and an empty list all give true.
        /// </summary>
        public static bool IsUniqueAAName(List<IntPtr> hl, string aaname)
        {
            int count = 0;
            foreach (IntPtr hWnd in hl)
            {
                if (aaname == AAWindowNameWapper(hWnd))
                {
                    count ++;
                    if (count > 1)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts the same way by UI Automation AutomationId; a handle whose element cannot be read
        /// throws inside the loop and is skipped, not counted.
        /// </summary>
        public static bool IsUniqueCtrlName(List<IntPtr> hl, string ctrlname)
        {
            int count = 0;
            foreach (IntPtr hWnd in hl)
            {
                try 
                {
                    if (ctrlname == AutomationElement.FromHandle(hWnd).Current.AutomationId)
                    {
                        count ++;
                        if (count > 1)
                            return false;
                    }
                }
                catch (Exception) {}
            }
            return true;
        }

        /// <summary>
        /// Climbs GetParent from hWnd until it reaches hWndMain or a window with no parent. Each
        /// kept window is described by its position among windows of the same class and title under
        /// its parent. hWndList.Last() is the window being described, and a parent is pushed only
        /// when that window was found under it. Entries come innermost first. Top-level entries
        /// follow for the last kept window, for hWndMain if different, and for any UI Automation
        /// ancestors needed to reach a direct desktop child. When hWnd equals hWndMain only the
        /// top-level entry is produced.
        /// </summary>
        public static List<WindowDescription> GetWindowAttrList(IntPtr hWndMain, IntPtr hWnd)
        {
            List<WindowDescription> wndList = new List<WindowDescription>();
            List<IntPtr> hWndList = new List<IntPtr>();
            hWndList.Add(hWnd);
            IntPtr hCurrent = hWnd;
            IntPtr hParent = IntPtr.Zero;
            while (hCurrent != IntPtr.Zero && hCurrent != hWndMain)
            {
                hParent = User32.GetParent(hCurrent);
                if (hParent != IntPtr.Zero)
                {
                    WindowDescription wnd = new WindowDescription(hWndList.Last(), hWndList.Last() == hWndMain);
                    // Only the starting window keeps its dialog control id; ancestors get 0, so
                    // matching for them does not use the control id.
                    if (hWndList.Last() != hWnd)
                        wnd.ctrlid = 0;
                    // The index is counted in the direct children first and, when the window is
                    // absent there, in the descendants appended after them. MatchWindow rebuilds
                    // the same order when idx is past the child count. For example, three matching
                    // children and the window second among descendants give idx 4.
                    List<IntPtr> children = FindChildren(hParent, wnd.cls, wnd.title);
                    int idx = children.IndexOf(hWndList.Last());
                    if (idx < 0)
                    {
                        children.AddRange(FindDescendants(hParent, wnd.cls, wnd.title));
                        idx = children.IndexOf(hWndList.Last());
                    }
                    // A name that several candidates share cannot single out this window, so it is
                    // cleared.
                    if (!string.IsNullOrEmpty(wnd.aaname) && !IsUniqueAAName(children, wnd.aaname))
                        wnd.aaname = "";
                    if (!string.IsNullOrEmpty(wnd.ctrlname) && !IsUniqueCtrlName(children, wnd.ctrlname))
                        wnd.ctrlname = "";
                    // Assigns and tests in one step: a window missing from its parent's list is
                    // not recorded and the parent is not pushed, so the same window is searched
                    // for under the next ancestor.
                    if ((wnd.index = idx) >= 0)
                    {
                        wndList.Add(wnd);
                        hWndList.Add(hParent);
                    }
                }
                // hCurrent advances even when nothing was recorded; GetParent returning zero ends
                // the walk.
                hCurrent = hParent;
            }
            if (hWndList.Count > 0)
            {
                // Top-level part of the chain: the last kept window, then hWndMain when the walk
                // ended without reaching it.
                List<IntPtr> hl = new List<IntPtr>();
                hl.Add(hWndList.Last());
                if (hWndList.Last()!= hWndMain)
                {
                    Console.WriteLine("....not main");
                    hl.Add(hWndMain);
                }
                try
                {
                    // Some main windows sit under another element in the UI Automation raw tree.
                    // When the main window's UIA parent is not the root and hWndMain is not among
                    // the desktop's direct children, each UIA ancestor's native handle is appended
                    // until one is a direct desktop child. The "*" pattern enumerates all of those
                    // children, and any exception keeps what was added so far.
                    AutomationElement element = AutomationElement.FromHandle(hWndMain);
                    TreeWalker treeWalker = TreeWalker.RawViewWalker;
                    AutomationElement parent = treeWalker.GetParent(element);
                    if (parent != null && parent != AutomationElement.RootElement)
                    {
                        List<IntPtr> desktop_children = FindChildren(User32.GetDesktopWindow(), "*", null);
                        if (desktop_children.IndexOf(hWndMain) < 0)
                        {
                            do
                            {
                                hl.Add((IntPtr)parent.Current.NativeWindowHandle);
                                if (desktop_children.IndexOf((IntPtr)parent.Current.NativeWindowHandle) >= 0)
                                    break;
                                element = parent;
                                parent = treeWalker.GetParent(element);
                            }
                            while (parent != null && parent != AutomationElement.RootElement);
                        }
                    }
                }
                catch (Exception) { }
                // These top-level entries are built with true and get an empty aaname.
                foreach (IntPtr h in hl)
                {
                    WindowDescription wnd = new WindowDescription(h, true);
                    wnd.aaname = "";
                    wndList.Add(wnd);
                }
            }
            return wndList;
        }

        /// <summary>
        /// Returns the direct children of hWnd whose class and title match, preceded by the window
        /// GetWindow reports for GW_ENABLEDPOPUP when that window also matches. A null or empty
        /// Name matches any title, and a null className matches any class.
        /// </summary>
        public static List<IntPtr> FindChildren(IntPtr hWnd, string className, string Name = null)
        {
            List<IntPtr> children = new List<IntPtr>();
            IntPtr first = User32.GetWindow(hWnd, (uint)User32.GW.GW_ENABLEDPOPUP);
            if (first != IntPtr.Zero)
            {
                // Buffers hold 256 characters, so a longer class name or title is cut short before
                // matching.
                StringBuilder sb = new StringBuilder(256);
                User32.GetClassName(first, sb, 256);
                if (string.IsNullOrEmpty(className) || Common.StringWildcardMatch(className, sb.ToString()))
                {
                    StringBuilder sbName = new StringBuilder(256);
                    User32.GetWindowText(first, sbName, 256);
                    if (string.IsNullOrEmpty(Name) || Common.StringWildcardMatch(Name, sbName.ToString()))
                    {
                        children.Add(first);
                    }
                }
            }

            // When neither pattern contains * or ?, FindWindowEx finds exact matches one per call,
            // each call resuming after the previous hit. Otherwise every child along GW_CHILD and
            // GW_HWNDNEXT is read and compared with the wildcard matcher. For example, className
            // "Edit" takes the first path and "Afx*" the second.
            if ((className + Name).IndexOfAny(new char[] { '*', '?' }) == -1)
            {
                // An empty Name becomes null so that FindWindowEx ignores the title.
                string strName = (Name != null && Name.Length > 0) ? Name : null;
                IntPtr after = IntPtr.Zero;
                while (true)
                {
                    IntPtr next = User32.FindWindowEx(hWnd, after, className, strName);
                    if (next == IntPtr.Zero)
                        break;
                    children.Add(next);
                    after = next;
                }
            }
            else
            {
                for (IntPtr after = User32.GetWindow(hWnd, (uint)User32.GW.GW_CHILD); after != IntPtr.Zero; after = User32.GetWindow(after, (uint)User32.GW.GW_HWNDNEXT))
                {
                    StringBuilder sb = new StringBuilder(256);
                    User32.GetClassName(after, sb, 256);
                    if (string.IsNullOrEmpty(className) || Common.StringWildcardMatch(className, sb.ToString()))
                    {
                        StringBuilder sbName = new StringBuilder(256);
                        User32.GetWindowText(after, sbName, 256);
                        if (string.IsNullOrEmpty(Name) || Common.StringWildcardMatch(Name, sbName.ToString()))
                        {
                            children.Add(after);
                        }
                    }
                }
            }
            return children;
        }

        /// <summary>
        /// Walks breadth-first from hWnd over each node's enabled popup and its direct children,
        /// collecting the matching children of every window visited. Matches come from FindChildren
        /// of the nodes below hWnd, not of hWnd itself, so callers append this list after their own
        /// FindChildren result.
        /// </summary>
        public static List<IntPtr> FindDescendants(IntPtr hWnd, string className, string Name = null)
        {
            List<IntPtr> descendants = new List<IntPtr>();
            Queue<IntPtr> que = new Queue<IntPtr>();
            que.Enqueue(hWnd);
            while (que.Any())
            {
                var node = que.Dequeue();
                IntPtr first = User32.GetWindow(node, (uint)User32.GW.GW_ENABLEDPOPUP);
                if (first != IntPtr.Zero)
                {
                    descendants.AddRange(FindChildren(first, className, Name));
                    que.Enqueue(first);
                }

                for (IntPtr after = User32.GetWindow(node, (uint)User32.GW.GW_CHILD); after != IntPtr.Zero; after = User32.GetWindow(after, (uint)User32.GW.GW_HWNDNEXT))
                {
                    descendants.AddRange(FindChildren(after, className, Name));
                    que.Enqueue(after);
                }
            }
            return descendants;
        }

        /// <summary>
        /// Finds UI Automation children of element with control type cid and an optional name. A
        /// non-empty aid narrows the search to the first match, so at most one element is returned.
        /// Otherwise every matching child is returned, and a lone type condition is used directly
        /// because AndCondition needs at least two operands.
        /// </summary>
        public static List<AutomationElement> UIAControlFindChildren(AutomationElement element, int cid, string name, string aid)
        {
            List<AutomationElement> UIAControls = new List<AutomationElement>();
            List<Condition> conditions = new List<Condition>();
            conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(cid)));
            if (name != null && name.Length > 0)
                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            if (aid != null && aid.Length > 0)
            {
                conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, aid));
                AutomationElement AE = element.FindFirst(TreeScope.Children, new AndCondition(conditions.ToArray()));
                if (AE != null)
                {
                    UIAControls.Add(AE);
                }
                return UIAControls;
            }
            Condition condition = conditions.First();
            if (conditions.Count > 1)
                condition = new AndCondition(conditions.ToArray());
            AutomationElementCollection AEs = element.FindAll(TreeScope.Children, condition);
            if (AEs != null && AEs.Count > 0)
            {
                foreach (AutomationElement AE in AEs)
                {
                    UIAControls.Add(AE);
                }
            }
            return UIAControls;
        }

        /// <summary>
        /// Works like UIAControlFindChildren but over TreeScope.Descendants, which excludes element
        /// itself.
        /// </summary>
        public static List<AutomationElement> UIAControlFindDescendants(AutomationElement element, int cid, string name, string aid)
        {
            List<AutomationElement> UIAControls = new List<AutomationElement>();
            List<Condition> conditions = new List<Condition>();
            conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(cid)));
            if (name != null && name.Length > 0)
                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            if (aid != null && aid.Length > 0)
            {
                conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, aid));
                AutomationElement AE = element.FindFirst(TreeScope.Descendants, new AndCondition(conditions.ToArray()));
                if (AE != null)
                {
                    UIAControls.Add(AE);
                }
                return UIAControls;
            }
            Condition condition = conditions.First();
            if (conditions.Count > 1)
                condition = new AndCondition(conditions.ToArray());
            foreach (AutomationElement AE in element.FindAll(TreeScope.Descendants, condition))
            {
                UIAControls.Add(AE);
            }
            return UIAControls;
        }

        /// <summary>
        /// For an element without a native window handle, climbs the raw UI Automation tree to the
        /// nearest ancestor that has one. It returns descriptions innermost first and that
        /// ancestor's handle in hCurrent. An element that already has a handle yields an empty list
        /// and its own handle. UIAControls holds the kept anchors, and, as in GetControlAttrList, a
        /// skipped ancestor leaves the anchor in place.
        /// </summary>
        public static List<OldControlDescription> GetOldControlAttrList(AutomationElement element, out IntPtr hCurrent)
        {
            List<OldControlDescription> ctrlList = new List<OldControlDescription>();
            IntPtr hWndCurrent = (IntPtr)element.Current.NativeWindowHandle;
            if (hWndCurrent == IntPtr.Zero)
            {
                List<AutomationElement> UIAControls = new List<AutomationElement>();
                UIAControls.Add(element);
                // A UIA exception anywhere in the walk is printed; hCurrent then stays zero and
                // the list keeps the descriptions gathered so far.
                try
                {
                    TreeWalker treeWalker = TreeWalker.RawViewWalker;
                    AutomationElement element_current = element;
                    AutomationElement parent = null;
                    while (element_current.Current.NativeWindowHandle == 0)
                    {
                        parent = treeWalker.GetParent(element_current);

                        // Stops at the top of the tree; the closing block then describes the
                        // anchor against the last element reached.
                        if (parent == null || element_current == AutomationElement.RootElement)
                        {
                            break;
                        }
                        // An anchor with an AutomationId is recorded without computing an index,
                        // and the parent becomes the new anchor.
                        if (!string.IsNullOrEmpty(UIAControls.Last().Current.AutomationId))
                        {
                            OldControlDescription ctrl = new OldControlDescription(UIAControls.Last());
                            ctrlList.Add(ctrl);
                            UIAControls.Add(parent);
                        }
                        else if (!string.IsNullOrEmpty(parent.Current.Name))
                        {
                            OldControlDescription ctrl = new OldControlDescription(UIAControls.Last());
                            List<AutomationElement> matchingControls = UIAControlFindChildren(parent, ctrl.cid, ctrl.name, ctrl.autoId);
                            int idx = matchingControls.IndexOf(UIAControls.Last());
                            if (idx < 0)
                            {
                                matchingControls.AddRange(UIAControlFindDescendants(parent, ctrl.cid, ctrl.name, ctrl.autoId));
                                idx = matchingControls.IndexOf(UIAControls.Last());
                            }
                            if ((ctrl.index = idx) >= 0)
                            {
                                ctrlList.Add(ctrl);
                                UIAControls.Add(parent);
                            }
                        }
                        element_current = parent;
                    }
                    if (UIAControls.Count > 0)
                    {
                        // Describes the top anchor against element_current unless the two are the
                        // same; element_current's handle then becomes hCurrent.
                        if (element_current != UIAControls.Last())
                        {
                            OldControlDescription ctrl = new OldControlDescription(UIAControls.Last());
                            List<AutomationElement> matchingControls = UIAControlFindChildren(element_current, ctrl.cid, ctrl.name, ctrl.autoId);
                            int idx = matchingControls.IndexOf(UIAControls.Last());
                            if (idx < 0)
                            {
                                matchingControls.AddRange(UIAControlFindDescendants(element_current, ctrl.cid, ctrl.name, ctrl.autoId));
                                idx = matchingControls.IndexOf(UIAControls.Last());
                            }
                            if ((ctrl.index = idx) >= 0)
                            {
                                ctrlList.Add(ctrl);
                            }
                        }
                        hWndCurrent = (IntPtr)element_current.Current.NativeWindowHandle;
                    }
                }
                catch (Exception ex) { Console.WriteLine("UIA!" + ex); }
            }
            hCurrent = hWndCurrent;
            return ctrlList;
        }

        /// <summary>
        /// Returns the executable's base name without extension, trying three sources in turn. The
        /// first is the image path from QueryFullProcessImageName with limited query rights, the
        /// second is the WMI Win32_Process Name, and the last is Process.ProcessName. For example,
        /// an image path ending in notepad.exe gives "notepad".
        /// </summary>
        public static string GetProcessName(int processId)
        {
            IntPtr procHandle = Kernel32.OpenProcess(Kernel32.ProcessAccessFlags.QueryLimitedInformation, false, processId);
            if (procHandle != IntPtr.Zero)
            {
                StringBuilder fileNameBuilder = new StringBuilder(1024);
                // bufferSize carries the capacity in and the written length out.
                uint bufferSize = (uint)fileNameBuilder.Capacity;
                if (Kernel32.QueryFullProcessImageName(procHandle, 0, fileNameBuilder, ref bufferSize))
                {
                    // The handle is closed on both the success and the failure path.
                    Kernel32.CloseHandle(procHandle);
                    return Path.GetFileNameWithoutExtension(fileNameBuilder.ToString());
                }
                Kernel32.CloseHandle(procHandle);
            }

            try
            {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
                using (ManagementObjectCollection items = search.Get())
                foreach (ManagementObject item in items)
                {
                    if (item["Name"] != null)
                    {
                        try
                        {
                            string p = item["Name"].ToString();
                            if (!string.IsNullOrEmpty(p))
                            {
                                // Drops the extension; a name without a dot makes Substring throw,
                                // and the inner catch swallows that so the next row or source is
                                // tried.
                                return p.Substring(0, p.LastIndexOf('.'));
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
            // Last resort; GetProcessById throws when no process has this id, and that exception
            // reaches the caller.
            return Process.GetProcessById(processId).ProcessName;
        }

        /// <summary>
        /// Uses the same order of sources as GetProcessName but returns the full path, and returns
        /// an empty string instead of throwing when every source fails.
        /// </summary>
        public static string GetProcessExecutablePath(int processId)
        {
            IntPtr procHandle = Kernel32.OpenProcess(Kernel32.ProcessAccessFlags.QueryLimitedInformation, false, processId);
            if (procHandle != IntPtr.Zero)
            {
                StringBuilder fileNameBuilder = new StringBuilder(1024);
                uint bufferSize = (uint)fileNameBuilder.Capacity;
                if (Kernel32.QueryFullProcessImageName(procHandle, 0, fileNameBuilder, ref bufferSize))
                {
                    Kernel32.CloseHandle(procHandle);
                    return fileNameBuilder.ToString();
                }
                Kernel32.CloseHandle(procHandle);
            }

            try
            {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
                using (ManagementObjectCollection items = search.Get())
                foreach (ManagementObject item in items)
                {
                    if (item["ExecutablePath"] != null)
                    {
                        try
                        {
                            string p = item["ExecutablePath"].ToString();
                            if (!string.IsNullOrEmpty(p))
                            {
                                return p;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Reports whether any window under hWnd matches the class and title. It checks hWnd's
        /// direct children first and then walks breadth-first like FindDescendants. The check at
        /// the top of the loop stops the walk before another node is expanded once a match exists.
        /// </summary>
        public static bool MatchDescendants(IntPtr hWnd, string className, string Name)
        {
            List<IntPtr> descendants = new List<IntPtr>();
            Queue<IntPtr> que = new Queue<IntPtr>();

            descendants.AddRange(FindChildren(hWnd, className, Name));
            que.Enqueue(hWnd);
            while (que.Count != 0)
            {
                if (descendants.Count > 0)
                    break;
                var node = que.Dequeue();
                IntPtr first = User32.GetWindow(node, (uint)User32.GW.GW_ENABLEDPOPUP);
                if (first != IntPtr.Zero)
                {
                    descendants.AddRange(FindChildren(first, className, Name));
                    que.Enqueue(first);
                }

                for (IntPtr after = User32.GetWindow(node, (uint)User32.GW.GW_CHILD); after != IntPtr.Zero; after = User32.GetWindow(after, (uint)User32.GW.GW_HWNDNEXT))
                {
                    descendants.AddRange(FindChildren(after, className, Name));
                    que.Enqueue(after);
                }
            }

            return (descendants.Count > 0 ? true : false);
        }

        /// <summary>
        /// Turns a role into a comparable string. An int defined in AccRoles becomes its enum name,
        /// any other int becomes its decimal text, and a non-int is cast to string, which throws
        /// for other types.
        /// </summary>
        public static string Role2String(object role)
        {
            if (role is int)
            {
                if (System.Enum.IsDefined(typeof(AccRoles), (AccRoles)role))
                    return System.Enum.GetName(typeof(AccRoles), (AccRoles)role).ToString();
                else
                    return role.ToString();
            }
            return (string)role;
        }

        /// <summary>
        /// Reverses Role2String: an AccRoles name becomes its int, integer text becomes an int, and
        /// anything else stays a string. Enum.TryParse also accepts plain numbers, so "42" already
        /// returns 42 from the first branch.
        /// </summary>
        public static object String2Role(string str)
        {
            AccRoles r;
            if (System.Enum.TryParse(str, out r))
                return (int)r;
            else if (Regex.IsMatch(str, @"^-?\d+$"))
                return int.Parse(str);
            else
                return str;
        }

        /// <summary>
        /// Resolves a selector whose "wnd" array lists a top-level window first (app, cls, title)
        /// and then one entry per nested window (cls, title, aaname, ctrlname, ctrlid, idx). A
        /// missing key gives zero, and an empty array gives the desktop root's handle. Top-level
        /// candidates are filtered by class, process name and title, and a target is chosen among
        /// them. FindChildren__ then follows the remaining entries down from the target, and a
        /// level that cannot be matched makes the result zero.
        /// </summary>
        public static IntPtr MatchWindow(JObject jSelector, bool bRestoreWindow = false)
        {
            if (!jSelector.ContainsKey("wnd"))
                return IntPtr.Zero;
            JArray wndArr = jSelector.Value<JArray>("wnd");
            if (wndArr.Count == 0)
                return (IntPtr)AutomationElement.RootElement.Current.NativeWindowHandle;
            string app = (string)wndArr[0]["app"];
            string cls = (string)wndArr[0]["cls"];
            string title = (string)wndArr[0]["title"];

            IntPtr hCurrent = User32.GetDesktopWindow();
            // Searches top-level windows by class; only if none exists is the whole desktop tree
            // searched.
            List<IntPtr> children = FindChildren(hCurrent, cls, null);
            if (children.Count == 0)
            {
                children = FindDescendants(hCurrent, cls, null);
            }

            // Iterates backward so that removing an entry does not shift the entries still to
            // visit; each survivor's process name must wildcard-match app.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                int processId;
                User32.GetWindowThreadProcessId(children[i], out processId);

                string strName = GetProcessName(processId);
                if (!Common.StringWildcardMatch(app, strName))
                {
                    children.Remove(children[i]);
                }
            }

            List<IntPtr> hWndDisabledList = new List<IntPtr>();
            // Hidden windows and windows with WS_EX_TRANSPARENT are moved to the end so that
            // visible ones are tried first; the moved ones end up in reverse of their original
            // order.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                long oldStyle = (long)User32.GetWindowLongPtr(children[i], User32.GWL_EXSTYLE);
                if (!User32.IsWindowVisible(children[i]) || (oldStyle & WS_EX_TRANSPARENT) == WS_EX_TRANSPARENT)
                {
                    hWndDisabledList.Add(children[i]);
                    children.Remove(children[i]);
                }
            }
            children.AddRange(hWndDisabledList);

            if (children.Count == 0)
                return IntPtr.Zero;

            int target_idx = -1;
            List<int> candidate_list = new List<int>();
            for (int i = 0; i < children.Count ; i++)
            {
                // With no title or "*", every window is a candidate, and the target is the first
                // one containing a window that matches the second entry's class and title. With a
                // title, the first window whose text matches becomes the target.
                if (string.IsNullOrEmpty(title) || title == "*")
                {
                    candidate_list.Add(i);
                    if (wndArr.Count > 1 && MatchDescendants(children[i], (string)wndArr[1]["cls"], (string)wndArr[1]["title"]) && target_idx < 0)
                    {
                        target_idx = i;
                    }
                }
                else
                {
                    StringBuilder sbName = new StringBuilder(256);
                    User32.GetWindowText(children[i], sbName, 256);
                    if (Common.StringWildcardMatch(title, sbName.ToString()))
                    {
                        candidate_list.Add(i);
                        if (target_idx < 0)
                        {
                            target_idx = i;
                        }
                    }
                }
            }
            if (candidate_list.Count == 0)
                return IntPtr.Zero;
            // Needed when no title was given and no window contains the second entry, or when the
            // selector has only one entry.
            if (target_idx < 0)
                target_idx = candidate_list.First();

            // Walks entries 1..n from hCurrent_, replacing it with the matched child at each
            // level. Candidates are the direct children with the entry's class and title, extended
            // with descendants only when idx points past them, the same order GetWindowAttrList
            // used for the index. MatchCtrlAndAAName then picks one candidate.
            Func<IntPtr, IntPtr> FindChildren__ = (hCurrent_) =>
            {
                for (int i = 1; i < wndArr.Count; i++)
                {
                    string _cls = (string)wndArr[i]["cls"];
                    string _title = (string)wndArr[i]["title"];
                    string _aaname = Common.Decode((string)wndArr[i]["aaname"]);
                    string _ctrlname = Common.Decode((string)wndArr[i]["ctrlname"]);
                    // A missing ctrlid or idx defaults to 0; idx 0 also enables the aaname
                    // comparison in MatchCtrlAndAAName.
                    int _ctrlid = (int)(wndArr[i]["ctrlid"] ?? 0);
                    int _idx = (int)(wndArr[i]["idx"] ?? 0);
                    List<IntPtr> _children = FindChildren(hCurrent_, _cls, _title);
                    if (_idx >= _children.Count)
                    {
                        _children.AddRange(FindDescendants(hCurrent_, _cls, _title));
                    }
                    int j = -1;
                    if (_children != null && _children.Count > 0)
                    {
                        j = MatchCtrlAndAAName(_children, _ctrlname, _ctrlid, _aaname, _idx);
                    }
                    // The UI Automation and owned-window searches run only when Win32 enumeration
                    // produced no candidates; if candidates exist but none matches, the level
                    // fails.
                    if (j < 0 && _children.Count == 0)
                    {
                        {
                            List<Condition> conditions = new List<Condition>();
                            conditions.Add(new PropertyCondition(AutomationElement.ClassNameProperty, _cls));
                            if (_title != null && _title.Length > 0)
                                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, (string.IsNullOrEmpty(_ctrlname) ? _title : _ctrlname)));
                            Condition condition = conditions.First();
                            if (conditions.Count > 1)
                                condition = new AndCondition(conditions.ToArray());
                            try
                            {
                                AutomationElement element = AutomationElement.FromHandle(hCurrent_);
                                // Subtree includes hCurrent_ itself, so the current window can
                                // match its own entry.
                                AutomationElement AE = element.FindFirst(TreeScope.Subtree | TreeScope.Element, condition);
                                if (AE != null)
                                {
                                    _children.Add((IntPtr)AE.Current.NativeWindowHandle);
                                    j = _children.Count - 1;
                                }
                                else
                                {
                                    // Next, top-level windows with that class and title whose root
                                    // owner is hCurrent_ are accepted. These are windows owned by
                                    // the current window, directly or through a chain of owners,
                                    // rather than children of it.
                                    foreach (IntPtr h in FindChildren(User32.GetDesktopWindow(), _cls, _title))
                                    {
                                        if (hCurrent_ != h && hCurrent_ == User32.GetAncestor(h, GA_ROOTOWNER))
                                        {
                                            _children.Add(h);
                                            j = _children.Count - 1;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    if (_children.Count > 0 && j >= 0)
                    {
                        hCurrent_ = _children[j];
                    }
                    else
                    {
                        // No handle for this level ends the whole walk with zero.
                        return IntPtr.Zero;
                    }
                }
                return hCurrent_;
            };

            int dwProcessId;
            User32.GetWindowThreadProcessId(children[target_idx], out dwProcessId);
            // Compares the chosen window with the process's main window. When they are the same,
            // the window is restored first if asked. Otherwise the walk is tried from the chosen
            // window and, if that fails, from the main window.
            IntPtr MainWindowHandle = Process.GetProcessById(dwProcessId).MainWindowHandle;
            if (MainWindowHandle == children[target_idx])
            {
                if (bRestoreWindow)
                {
                    if (User32.IsIconic(MainWindowHandle))
                    {
                        User32.ShowWindow(MainWindowHandle, User32.SW_RESTORE);
                        // Gives the restored window 300 ms before its children are enumerated.
                        Thread.Sleep(300);
                    }
                }
                hCurrent = FindChildren__(children[target_idx]);
            }
            else
            {
                hCurrent = FindChildren__(children[target_idx]);
                if (hCurrent == IntPtr.Zero)
                {
                    hCurrent = FindChildren__(MainWindowHandle);
                }
            }
            return hCurrent;
        }

        /// <summary>
        /// Returns the index in children picked by the first rule that applies, or -1. A non-empty
        /// ctrlname decides alone by AutomationId wildcard match. A nonzero ctrlid returns the last
        /// child with that dialog id and falls through when no child has it. Then, with idx 0 and
        /// an aaname, the first child whose helper window name or MSAA window name matches wins;
        /// otherwise idx is returned when in range. For example, three children with idx 2 give 2,
        /// and idx 3 gives -1.
        /// </summary>
        public static int MatchCtrlAndAAName(List<IntPtr> children, string ctrlname, int ctrlid, string aaname, int idx)
        {
            if (!string.IsNullOrEmpty(ctrlname))
            {
                for (int i = 0; i < children.Count; i++)
                {
                    try 
                    {
                        AutomationElement hE = AutomationElement.FromHandle(children[i]);
                        if (Common.StringWildcardMatch(ctrlname, hE.Current.AutomationId))
                            return i;
                    }
                    catch (Exception) {}
                }
                return -1;
            }
            else if (ctrlid != 0)
            {
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    if (ctrlid == User32.GetDlgCtrlID(children[i]))
                        return i;
                }
            }
            // Window names are fetched for every child up front, one helper call each, even when
            // only idx is used.
            List<string> names = children.Select(item => { return AAWindowNameWapper(item); }).ToList();
            if (idx == 0 && !string.IsNullOrEmpty(aaname))  //idx=0时，要支持输入框窗口名
            {
                for (int i = 0; i < names.Count; i++)
                {
                    if (Common.StringWildcardMatch(aaname, names[i]))
                    {
                        return i;
                    }
                    try
                    {
                        // The MSAA window object is disposed after each comparison; a failure to
                        // create it is printed and the loop continues.
                        using (SystemAccessibleObject acc = SystemAccessibleObject.FromWindow(children[i], AccessibleObjectID.OBJID_WINDOW))
                        {
                            if (Common.StringWildcardMatch(aaname, acc.Name))
                            {
                                return i;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
                // With idx 0 and a name given, no name match means -1 rather than a fallback to
                // the first child.
                return -1;
            }
            else if (idx < children.Count)
            {
                return idx;
            }
            return -1;
        }

        /// <summary>
        /// Roles are compared through Role2String so that an int role and its enum name compare
        /// equal. Every entry of attrMap must wildcard-match, and an empty map matches on role
        /// alone.
        /// </summary>
        private static bool AAElementMatch(SystemAccessibleObject acc, object vRole, Dictionary<string, string> attrMap)
        {
            if (DesktopUtils.Role2String(acc.Role) != DesktopUtils.Role2String(vRole))
            {
                return false;
            }
            foreach (var attr in attrMap)
            {
                if (!Common.StringWildcardMatch(attr.Value, DesktopUtils.AAElementAttribute(acc, attr.Key)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads only "name" and "text", the MSAA value; any other key, or a read that throws,
        /// yields an empty string.
        /// </summary>
        private static string AAElementAttribute(SystemAccessibleObject acc, string attrName)
        {
            try
            {
                if (attrName == "name")
                    return acc.Name;
                else if (attrName == "text")
                    return acc.Value;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Searches breadth-first under pParent, or under the window's MSAA object when pParent is
        /// null. It counts elements that match the role and attrMap until one equals the target by
        /// QuickEquals. Only elements with ChildID 0 are expanded, because a nonzero ChildID marks
        /// a simple child with no children of its own. A target that does not itself match the
        /// criteria is never counted and gives -1.
        /// </summary>
        private static int AAElementGetIndexLocal(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, object vRole, Dictionary<string, string> attrMap)
        {
            // vChild must box an int; unboxing any other type throws.
            SystemAccessibleObject child = new SystemAccessibleObject(pAcc, (int)vChild);
            SystemAccessibleObject parent;
            if (pParent == null)
                parent = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW);
            else
                parent = new SystemAccessibleObject(pParent, 0);

            Queue<SystemAccessibleObject> que = new Queue<SystemAccessibleObject>();
            que.Enqueue(parent);
            List<SystemAccessibleObject> res = new List<SystemAccessibleObject>();
            bool found = false;
            while (que.Any())
            {
                var obj = que.Dequeue();
                var vec = obj.Children;
                foreach (SystemAccessibleObject element in vec)
                {
                    if (AAElementMatch(element, vRole, attrMap))
                    {
                        res.Add(element);
                        if(child.QuickEquals(element))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (element.ChildID == 0)
                    {
                        que.Enqueue(element);
                    }
                }
                if (found)
                    break;
            }
            // The index is the number of matching elements seen before the target, in
            // breadth-first order, and -1 when the target is never reached. For example, three
            // matches with the target third gives 2.
            if (found)
                return res.Count - 1;
            return -1;
        }

        /// <summary>
        /// Accepts the helper's answer only if accLocation can be read from it. A failed check or a
        /// nonzero helper code switches to AccessibleObjectFromPoint at the same screen point,
        /// which ignores hWnd and findMode. A zero return means ppAcc and the bounds come from one
        /// of the two paths; if that call yields no object, the nonzero code is kept.
        /// </summary>
        public static int AAElementFromPointWapper(
            IntPtr hWnd,
            int x,
            int y,
            int findMode,
            out IAccessible ppAcc,
            out object pChild,
            out int pLeft,
            out int pTop,
            out int pWidth,
            out int pHeight
            )
        {
            int iRes = DesktopUtils.AA.AAElementFromPointStub(hWnd, x, y, findMode, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            try 
            {
                int left, top, width, height;
                ppAcc.accLocation(out left, out top, out width, out height, pChild);
            }
            catch
            {
                iRes = 1;
            }
            if (iRes != 0)   //1在Excel单元格中好像会失败，"object does not match target type'	It failed at #2", 更改为AccessibleObjectFromPoint
            {
                Oleacc.AccessibleObjectFromPoint(new User32.POINT(x,y), out ppAcc, out pChild);
                if (ppAcc != null)
                {
                    ppAcc.accLocation(out pLeft, out pTop, out pWidth, out pHeight, pChild);
                    iRes = 0;
                }
            }
            return iRes;
        }

        /// <summary>
        /// When the helper fails, fills role, name and value directly from pAcc, leaves autoId
        /// empty and the index 0, and then reports success. With a nonzero calcIndex it also counts
        /// the element among those sharing its role and name. A property read that throws keeps
        /// whatever the helper wrote there.
        /// </summary>
        public static int AAElementGetIdWapper(
        IntPtr hWnd,
        IAccessible pParent,
        IAccessible pAcc,
        object vChild,
        int calcIndex,
        out object pRole,
        out string pAutoId,
        out string pName,
        out string pText,
        out int pIndex
        )
        {
            int iRes = DesktopUtils.AA.AAElementGetIdStub(hWnd, pParent, pAcc, vChild, calcIndex, out pRole, out pAutoId, out pName, out pText, out pIndex);
            if (iRes != 0)  //不处理FAIL，也是成功
            {
                try
                {
                    pRole = pAcc.get_accRole(vChild);
                }
                catch { }
                pAutoId = "";
                try
                {
                    pName = pAcc.get_accName(vChild);
                }
                catch { }
                try
                {
                    pText = pAcc.get_accValue(vChild);
                }
                catch { }
                pIndex = 0;
                if (calcIndex != 0)
                {
                    Dictionary<string, string> attrMap = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(pName))
                        attrMap.Add("name", pName);
                    // Only role and name feed the local index, and the text value is ignored. This
                    // call is outside any try, so an exception from the search reaches the caller.
                    pIndex = AAElementGetIndexLocal(hWnd, pParent, pAcc, vChild, pRole, attrMap);
                }
                iRes = 0;
            }
            return iRes;
        }

        /// <summary>
        /// When the helper fails, searches breadth-first like AAElementGetIndexLocal for the
        /// zero-based index-th element matching role, name and text; sAutoId plays no part here.
        /// For example, index 2 returns the third match. Fewer matches zero the outputs and keep
        /// the nonzero code, and an exception leaves the helper's outputs and code.
        /// </summary>
        public static int AAElementFindByIdWapper(
        IntPtr hWnd,
        IAccessible pParent,
        object vRole,       //VARIANT
        string sAutoId,
        string sName,
        string sText,
        int index,
        out IAccessible ppAcc,
        out object pChild,
        out int pLeft,
        out int pTop,
        out int pWidth,
        out int pHeight
        )
        {
            int iRes = DesktopUtils.AA.AAElementFindById1Stub(hWnd, pParent, vRole, sAutoId, sName, sText, index, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            if (iRes != 0)
            {
                try
                {
                    Dictionary<string, string> attrMap = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(sName))
                        attrMap.Add("name", sName);
                    if (!string.IsNullOrEmpty(sText))
                        attrMap.Add("text", sText);
                    SystemAccessibleObject parent;
                    if (pParent == null)
                        parent = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW);
                    else
                        parent = new SystemAccessibleObject(pParent, 0);

                    Queue<SystemAccessibleObject> que = new Queue<SystemAccessibleObject>();
                    que.Enqueue(parent);
                    List<SystemAccessibleObject> res = new List<SystemAccessibleObject>();
                    while (que.Any())
                    {
                        var obj = que.Dequeue();
                        var vec = obj.Children;
                        bool found = false;
                        foreach (SystemAccessibleObject element in vec)
                        {
                            if (AAElementMatch(element, vRole, attrMap))
                            {
                                res.Add(element);
                                if (index == res.Count - 1)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (element.ChildID == 0)
                            {
                                que.Enqueue(element);
                            }

                        }
                        // found also stops the outer walk, so res ends at the requested match.
                        if (found)
                            break;
                    }
                    if (res.Count > 0 && index == res.Count - 1)
                    {
                        ppAcc = res[res.Count - 1].IAccessible;
                        pChild = res[res.Count - 1].ChildID;
                        // Bounds come from the Location rectangle, truncated to ints.
                        System.Windows.Rect loc = res[res.Count - 1].Location;
                        pLeft = (int)loc.Left;
                        pTop = (int)loc.Top;
                        pWidth = (int)loc.Width;
                        pHeight = (int)loc.Height;
                        iRes = 0;
                    }
                    else
                    {
                        ppAcc = null;
                        pChild = 0;
                        pLeft = 0;
                        pTop = 0;
                        pWidth = 0;
                        pHeight = 0;
                    }
                }
                catch {}
            }
            return iRes;
        }
        
        /// <summary>
        /// When the helper fails, compares the two elements with QuickEquals and reports success:
        /// pBEQ becomes 1 when they are equal and 0 otherwise. vChild1 and vChild2 must box ints.
        /// </summary>
        public static int AAElementAreEqualWapper(
        IntPtr hWnd,
        IAccessible pAcc1,
        object vChild1,
        IAccessible pAcc2,
        object vChild2,
        out int pBEQ
        )
        {
            int iRes = DesktopUtils.AA.AAElementAreEqualStub(hWnd, pAcc1, vChild1, pAcc2, vChild2, out pBEQ);
            if (iRes != 0)
            {
                try
                {
                    pBEQ = 0;
                    SystemAccessibleObject acc = new SystemAccessibleObject(pAcc1, (int)vChild1);
                    SystemAccessibleObject acc2 = new SystemAccessibleObject(pAcc2, (int)vChild2);
                    if (acc.QuickEquals(acc2))
                        pBEQ = 1;
                    iRes = 0;
                }
                catch { }
            }
            return iRes;
        }
        
        /// <summary>
        /// When the helper fails, lists the item names of a combo box or drop list as a JSON array
        /// string such as ["A","B"]. An element with neither role is replaced by its parent, so a
        /// direct child of the box also works. The box's default action runs first, and then its
        /// subtree is searched breadth-first for list items. If neither element is a box, the
        /// result is "[]" with success.
        /// </summary>
        public static int AAElementGetAllItemsWapper(
        IntPtr hWnd,
        IAccessible pAcc,
        object vChild,
        out string items
        )
        {
            int iRes = DesktopUtils.AA.AAElementGetAllItemsStub(hWnd, pAcc, vChild, out items);
            if (iRes != 0)
            {
                try
                {
                    JArray arr = new JArray();
                    SystemAccessibleObject acc = new SystemAccessibleObject(pAcc, (int)vChild);
                    if (acc.RoleIndex != (int)AccRoles.ROLE_SYSTEM_COMBOBOX && acc.RoleIndex != (int)AccRoles.ROLE_SYSTEM_DROPLIST)
                    {
                        acc = acc.Parent;
                    }
                    if (acc != null && (acc.RoleIndex == (int)AccRoles.ROLE_SYSTEM_COMBOBOX || acc.RoleIndex == (int)AccRoles.ROLE_SYSTEM_DROPLIST))
                    {
                        acc.DoDefaultAction();
                        Queue<SystemAccessibleObject> que = new Queue<SystemAccessibleObject>();
                        que.Enqueue(acc);
                        while (que.Any())
                        {
                            var obj = que.Dequeue();
                            var vec = obj.Children;
                            foreach (SystemAccessibleObject element in vec)
                            {
                                if (element.RoleIndex == (int)AccRoles.ROLE_SYSTEM_LISTITEM)
                                {
                                    arr.Add(element.Name);
                                }
                                if (element.ChildID == 0)
                                {
                                    que.Enqueue(element);
                                }
                            }
                        }
                    }
                    items = JsonConvert.SerializeObject(arr);
                    iRes = 0;
                }
                catch { }
            }
            return iRes;
        }
        
        /// <summary>
        /// Passes straight through to the helper with no managed path; its return code is the
        /// caller's only signal.
        /// </summary>
        public static int AAElementSelectItemsWapper(
        IntPtr hWnd,
        IAccessible pAcc,
        object vChild,
        string items,
        int iMode
        )
        {
            return DesktopUtils.AA.AAElementSelectItemsStub(hWnd, pAcc, vChild, items, iMode);
        }
        
        /// <summary>
        /// Also has no managed path: pText2 and the code come from the helper alone.
        /// </summary>
        public static int AAElementGetText2Wapper(
        IntPtr hWnd,
        IAccessible pAcc,
        object vChild,
        out string pText2
        )
        {
            return DesktopUtils.AA.AAElementGetText2Stub(hWnd, pAcc, vChild, out pText2);
        }
        
        /// <summary>
        /// When the helper fails, counts the element among those matching role, name and text with
        /// AAElementGetIndexLocal; sAutoId is not used there. An exception keeps the helper's code
        /// and index.
        /// </summary>
        public static int AAElementGetIndexWapper(
        IntPtr hWnd,
        IAccessible pParent,
        IAccessible pAcc,
        object vChild,
        object vRole,
        string sAutoId,
        string sName,
        string sText,
        out int pIndex
        )
        {
            int iRes = DesktopUtils.AA.AAElementGetIndexStub(hWnd, pParent, pAcc, vChild, vRole, sAutoId, sName, sText, out pIndex);
            if (iRes != 0)
            {
                try
                {
                    Dictionary<string, string> attrMap = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(sName))
                        attrMap.Add("name", sName);
                    if (!string.IsNullOrEmpty(sText))
                        attrMap.Add("text", sText);
                    pIndex = AAElementGetIndexLocal(hWnd, pParent, pAcc, vChild, vRole, attrMap);
                    iRes = 0;
                }
                catch { }
            }
            return iRes;
        }
        
        /// <summary>
        /// Returns whatever the helper writes to pName; IsUniqueAAName compares it exactly and
        /// MatchCtrlAndAAName by wildcard.
        /// </summary>
        public static string AAWindowNameWapper(IntPtr hWnd)
        {
            string pWindowName = "";
            DesktopUtils.AA.AAWindowNameStub(hWnd, out pWindowName);
            return pWindowName;
        }
    }
}
