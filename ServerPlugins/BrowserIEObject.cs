/*
 * Represents one HTML element inside an embedded browser host window as a RecordObject, identified
 * by the host window handle plus a cache id string issued by a native module. The constructors
 * reach that pair in one of three ways: from a screen point, from a known id (or the document
 * root), or from a JSON selector. Each then asks the module for the node name. The properties and
 * methods pass the pair back to the shared static Module, which answers with JSON text that is
 * parsed with Newtonsoft.Json. Empty or unparsable replies become null, an empty object or a
 * placeholder, and Selector and NodeRegion fall back to window-level data from User32. The
 * IENative wrappers resolve their native exports by name on every call rather than caching the
 * function pointers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using EltaRen;

namespace ServerPlugins
{
    class BrowserIEObject : RecordObject
    {
        const string CLASS_NAME = "BrowserIEObject";

        /// <summary>
        /// Window class names that mark a host window for this module; the same literal is also
        /// used directly by the point constructor's child search and by Selector's window step.
        /// </summary>
        public static String[] KeyClasses = new String[] { "Internet Explorer_Server" };

        /// <summary>
        /// One native module instance shared by every object of this type, built from KeyClasses,
        /// an empty mixed-mode list and an empty process filter; all instance members route their
        /// native calls through it.
        /// </summary>
        public static IENative Module = new IENative(KeyClasses, new String[0]{}, "", "html", "ie", "IEPort.dll");

        /// <summary>
        /// Adds three native exports to those the SupportSTDCModule base wraps; each wrapper looks
        /// up its export in _hLib at call time and marshals every string as a BSTR in both
        /// directions.
        /// </summary>
        public class IENative : SupportSTDCModule
        {
            public IENative(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string name, string dllPath) : base(keyClasses, mixedModeClasses, processFilter, selectorField, name, dllPath) { }
            /// <summary>
            /// This two-argument override always answers with an empty string; only the
            /// five-argument overload below reaches the native library.
            /// </summary>
            public override string GetElementTextInfo(IntPtr hWnd, string szCacheId)
            {
                return "";
            }

            public string GetElementTextInfo(IntPtr hWnd, string szCacheId, string sText, int iRule, int iOcc)
            {
                try
                {
                    IntPtr pFunction = IntPtr.Zero;
                    // Export names depend on pointer size: 64-bit uses the plain name, while
                    // 32-bit uses the stdcall-decorated name whose suffix is the argument byte
                    // count, here five 4-byte arguments giving @20.
                    if (IntPtr.Size == 8)
                    {
                        pFunction = GetProcAddress(_hLib, "GetElementTextInfo");
                    }
                    else
                    {
                        pFunction = GetProcAddress(_hLib, "_GetElementTextInfo@20");
                    }
                    // If the export is not found the code falls through to return null, and any
                    // exception from lookup, marshalling or the native call is swallowed and ends
                    // the same way.
                    if (pFunction != IntPtr.Zero)
                    {
                        GetElementTextInfoDelegate fDelegate = (GetElementTextInfoDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(GetElementTextInfoDelegate));
                        return fDelegate(hWnd, szCacheId, sText, iRule, iOcc);
                    }
                }
                catch (Exception)
                { }
                return null;
            }

            /// <summary>
            /// The delegate must match the native signature exactly, with BSTR for both strings in
            /// and for the return value, and the two ints passed by value, or the call corrupts the
            /// stack.
            /// </summary>
            [return: MarshalAs(UnmanagedType.BStr)]
            private delegate string GetElementTextInfoDelegate(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.BStr)]string sText, int iRule, int iOcc);

            public string InjectAndRunJs(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.BStr)] string jsCode, [MarshalAs(UnmanagedType.BStr)] string input)
            {
                try
                {
                    IntPtr pFunction = IntPtr.Zero;
                    // Same lookup rule as GetElementTextInfo; on 32-bit, four 4-byte arguments
                    // give the @16 suffix.
                    if (IntPtr.Size == 8)
                    {
                        pFunction = GetProcAddress(_hLib, "InjectAndRunJs");
                    }
                    else
                    {
                        pFunction = GetProcAddress(_hLib, "_InjectAndRunJs@16");
                    }
                    // As in the other wrappers, a missing export or any exception yields null.
                    if (pFunction != IntPtr.Zero)
                    {
                        InjectAndRunJsDelegate fDelegate = (InjectAndRunJsDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(InjectAndRunJsDelegate));
                        return fDelegate(hWnd, szCacheId, jsCode, input);
                    }
                }
                catch (Exception)
                { }
                return null;
            }
            [return: MarshalAs(UnmanagedType.BStr)]
            private delegate string InjectAndRunJsDelegate(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.BStr)]string jsCode, [MarshalAs(UnmanagedType.BStr)]string input);

            public string GetElementDocumentInfo(IntPtr hWnd, string szCacheId)
            {
                try
                {
                    IntPtr pFunction = IntPtr.Zero;
                    if (IntPtr.Size == 8)
                    {
                        pFunction = GetProcAddress(_hLib, "GetElementDocumentInfo");
                    }
                    else
                    {
                        // On 32-bit, two 4-byte arguments give "@8".
                        pFunction = GetProcAddress(_hLib, "_GetElementDocumentInfo@8");
                    }
                    if (pFunction != IntPtr.Zero)
                    {
                        GetElementDocumentInfoDelegate fDelegate = (GetElementDocumentInfoDelegate)Marshal.GetDelegateForFunctionPointer(pFunction, typeof(GetElementDocumentInfoDelegate));
                        return fDelegate(hWnd, szCacheId);
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }

            /// <summary>
            /// The delegate takes a handle and one BSTR and returns a BSTR, matching the
            /// two-argument export.
            /// </summary>
            [return: MarshalAs(UnmanagedType.BStr)]
            private delegate string GetElementDocumentInfoDelegate(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);
        }
        /// <summary>
        /// The point passed to the first constructor; -1,-1 there means search the foreground
        /// window instead of hit-testing, and the other constructors leave these at zero.
        /// </summary>
        private int _X;
        private int _Y;
        /// <summary>
        /// Empty unless the first constructor received two corners more than 3 pixels apart on
        /// either axis.
        /// </summary>
        private Rect _regionRect;
        /// <summary>
        /// The host window containing the element; together with _customId it keys every Module
        /// call, and Equals and GetHashCode use only these two fields.
        /// </summary>
        private IntPtr _currentHandle;
        /// <summary>
        /// Root owner of the host, or the foreground window in the -1,-1 case; used for
        /// WindowRegion, the process properties and the Selector fallback.
        /// </summary>
        private IntPtr _mainWindowHandle;
        /// <summary>
        /// Opaque cache id string issued by Module for the element.
        /// </summary>
        private string _customId;
        /// <summary>
        /// Starts as a fixed placeholder and is replaced by the module's name field when that reply
        /// parses.
        /// </summary>
        private string _nodeName;

        /// <summary>
        /// Builds the element under a screen point, with (X0,Y0) as the other corner of a
        /// selection. For example, X=100, Y=50, X0=102, Y0=50 gives no region, while X0=90 gives a
        /// rectangle 10 wide spanning the two points.
        /// </summary>
        public BrowserIEObject(int X, int Y, int X0, int Y0)
        {
            _X = X;
            _Y = Y;
            _regionRect = Rect.Empty;
            if (Math.Abs(_X - X0) > 3 || Math.Abs(_Y - Y0) > 3)
            {
                _regionRect = new Rect(new Point(X0, Y0), new Point(_X, _Y));
            }

            // With no point, enumerate the foreground window's children and take the first whose
            // class name matches. Returning false stops EnumChildWindows at that match; if none
            // matches, _currentHandle stays zero.
            if (_X == -1 && _Y == -1)
            {
                _mainWindowHandle = User32.GetForegroundWindow();
                User32.EnumChildWindows(_mainWindowHandle, (IntPtr hChild, IntPtr lParam) =>
                {
                    var sb = new StringBuilder(256);
                    User32.GetClassName(hChild, sb, 256);
                    if (sb.ToString() == "Internet Explorer_Server")
                    {
                        _currentHandle = hChild;
                        return false;
                    }

                    return true;

                }, IntPtr.Zero);
            }
            else
            {
                // The point is hit-tested in physical pixels, so DPI virtualization does not shift
                // which window is found.
                var point = new User32.POINT(_X, _Y);
                _currentHandle = User32.WindowFromPhysicalPoint(point);
                // The main window is the root owner of the hit window.
                _mainWindowHandle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner);
            }
            // Both corners go to the module; the cache id it returns keys every later query on
            // this object.
            _customId = Module.ElementCacheIdFromPoint(_currentHandle, _X, _Y, X0, Y0);
            _nodeName = "html node";
            // The node name arrives as JSON with a name field; an empty reply or a parse failure
            // keeps the placeholder.
            string strNodeInfo = Module.GetElementNodeName(_currentHandle, _customId);
            if (!string.IsNullOrEmpty(strNodeInfo))
            {
                try
                {
                    var jElem = JObject.Parse(strNodeInfo);
                    _nodeName = (string)jElem["name"];
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Wraps an existing id within hWnd. A null or empty custId means the document root, whose
        /// name is set directly instead of queried. Children and Ancestors create their objects
        /// through this constructor, so each one triggers a node-name query.
        /// </summary>
        public BrowserIEObject(IntPtr hWnd, string custId = "")
        {
            _regionRect = Rect.Empty;
            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner);
            if (string.IsNullOrEmpty(custId))
            {
                _customId = Module.GetRootElementId(hWnd);
                _nodeName = "HTML";
            }
            else
            {
                _customId = custId;
                _nodeName = "html node";
                string strNodeInfo = Module.GetElementNodeName(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(strNodeInfo))
                {
                    try
                    {
                        var jElem = JObject.Parse(strNodeInfo);
                        _nodeName = (string)jElem["name"];
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// Resolves a JSON selector within hWnd. Unlike the other constructors it throws
        /// ITEM_NOT_FOUND when the module returns no id, so no object is ever built with an empty
        /// id this way.
        /// </summary>
        public BrowserIEObject(IntPtr hWnd, JObject jSelector)
        {
            _regionRect = Rect.Empty;
            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner);

            _customId = Module.ElementCacheIdFromSelector(_currentHandle, JsonConvert.SerializeObject(jSelector));
            if (string.IsNullOrEmpty(_customId))
            {
                throw new ReportableException("Element not found", ErrorCode.ITEM_NOT_FOUND);
            }
            else
            {
                _nodeName = "html node";
                string strNodeInfo = Module.GetElementNodeName(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(strNodeInfo))
                {
                    try
                    {
                        var jElem = JObject.Parse(strNodeInfo);
                        _nodeName = (string)jElem["name"];
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /// <summary>
        /// Prefers the selector the module builds for the element. If that is empty or not valid
        /// JSON, it returns the window selector, and when the element's host is a child of the main
        /// window it appends a step naming the key class.
        /// </summary>
        public override JObject Selector
        {
            get
            {
                string jSel = Module.GetElementSelector(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(jSel))
                {
                    try
                    {
                        return JObject.Parse(jSel);
                    }
                    catch (Exception)
                    {
                    }
                }

                var jSelector = this.WindowSelector;
                if (_currentHandle != _mainWindowHandle)
                {
                    var wnd = new JObject();
                    wnd["cls"] = "Internet Explorer_Server";
                    // idx is this host's position among all key-class descendants of the main
                    // window. It is written only when above 0, so the first host (0) and a host
                    // not found (-1) both give a step without idx.
                    var idx = DesktopUtils.FindDescendants(_mainWindowHandle, "Internet Explorer_Server").IndexOf(_currentHandle);
                    if (idx > 0)
                    {
                        wnd["idx"] = idx;
                    }
                    ((JArray)jSelector["wnd"]).Add(wnd);
                }
                return jSelector;
            }
        }

        public override JObject WindowSelector
        {
            get
            {
                return GetWindowSelector(_currentHandle, _mainWindowHandle);
            }
        }

        /// <summary>
        /// Takes the items array from the module's JSON, or null on an empty reply, a parse failure
        /// or a failed cast.
        /// </summary>
        public override JArray Items
        {
            get
            {
                string strItems = Module.GetElementItems(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(strItems))
                {
                    try
                    {
                        return (JArray)(JObject.Parse(strItems)["items"]);
                    }
                    catch (Exception)
                    {
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Takes the value field from the module's JSON, or null on an empty reply or a parse
        /// failure.
        /// </summary>
        public override string Content
        {
            get
            {
                string strValue = Module.GetElementValue(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(strValue))
                {
                    try
                    {
                        return (string)(JObject.Parse(strValue)["value"]);
                    }
                    catch (Exception)
                    {
                    }
                }
                return null;
            }
        }

        public override IntPtr WindowHandle
        {
            get
            {
                return _mainWindowHandle;
            }
        }

        /// <summary>
        /// Converts the Win32 edge coordinates of the main window to x, y, width and height; for
        /// example, left 10 and right 110 give width 100.
        /// </summary>
        public override Rect WindowRegion
        {
            get
            {
                User32.RECT rect = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref rect);
                return new Rect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
            }
        }
        
        public override Rect SelectedRegion
        {
            get
            {
                return _regionRect;
            }
        }

        /// <summary>
        /// Uses the module's element rectangle when there is an id and the reply parses with x, y,
        /// width and height. Otherwise, after logging any exception, it returns the host window's
        /// rectangle.
        /// </summary>
        public override System.Windows.Rect NodeRegion
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_customId))
                    {
                        var recElem = Module.GetRectangleFromElem(_currentHandle, _customId);
                        if (!string.IsNullOrEmpty(recElem))
                        {
                            var jsonRect = JObject.Parse(recElem);
                            return new Rect((int)jsonRect["x"], (int)jsonRect["y"], (int)jsonRect["width"], (int)jsonRect["height"]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.E(CLASS_NAME, ex.Message);
                }

                User32.RECT rect = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref rect);
                return new Rect(rect.left, rect.top, rect.Width, rect.Height);
            }
        }

        public override IntPtr NodeHandle
        {
            get
            {
                return _currentHandle;
            }
        }

        /// <summary>
        /// Both process properties resolve the process id from the main window handle, not the host
        /// handle, and then look up the executable path or name through DesktopUtils.
        /// </summary>
        public override String ApplicationPath
        {
            get
            {
                int processId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);

                return DesktopUtils.GetProcessExecutablePath(processId);
            }
        }

        public override String ProcessName
        {
            get
            {
                int processId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);

                return DesktopUtils.GetProcessName(processId);
            }
        }

        /// <summary>
        /// Objects are equal only when both the host handle and the cache id match; the node name
        /// and regions play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as BrowserIEObject;
            if (other == null)
            {
                return false;
            }

            if (other._currentHandle != _currentHandle)
            {
                return false;
            }

            return (other._customId == _customId);
        }

        /// <summary>
        /// Uses the same two fields as Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)_currentHandle ^ (_customId?.GetHashCode() ?? 0);
        }

        public override string NodeName
        {
            get { return _nodeName; }
        }

        public override string NodeType
        {
            get { return "html"; }
        }

        /// <summary>
        /// Each id in the module's children array becomes a new object in the same host. An empty
        /// or bad reply yields an empty list, and a failure partway through keeps the children
        /// already added.
        /// </summary>
        public override List<RecordObject> Children
        {
            get
            {
                var result = new List<RecordObject>();

                string strChildrenInfo = Module.GetElementChildren(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(strChildrenInfo))
                {
                    try
                    {
                        var jChilds = (JArray)(JObject.Parse(strChildrenInfo)["children"]);
                        foreach (String strChild in jChilds)
                        {
                            result.Add(new BrowserIEObject(_currentHandle, strChild));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lists this element first, then each parent id up to where the module returns none, then
        /// desktop windows from the host upward.
        /// </summary>
        public override List<RecordObject> Ancestors
        {
            get
            {
                var list = new List<RecordObject>();
                // One MAX_TREE_DEEPTH counter is shared by both loops, so a deep element chain
                // leaves fewer steps for the window chain, and if the element loop uses them all,
                // no window is added.
                var failsafe = MAX_TREE_DEEPTH;
                var currentCustomId = _customId;
                while (failsafe-- > 0)
                {
                    list.Add(new BrowserIEObject(_currentHandle, currentCustomId));
                    var strParentId = Module.GetElementParentId(_currentHandle, currentCustomId);
                    if (string.IsNullOrEmpty(strParentId))
                    {
                        break;
                    }

                    currentCustomId = strParentId;
                }

                try
                {
                    var currHwnd = _currentHandle;
                    while (failsafe-- > 0)
                    {
                        list.Add(new DesktopObject(currHwnd));
                        var hPar = User32.GetParent(currHwnd);
                        // The current window is added before this check, so when the walk reaches
                        // the main window it is the last entry in the list.
                        if (hPar == IntPtr.Zero || hPar == User32.GetDesktopWindow() || currHwnd == _mainWindowHandle)
                        {
                            break;
                        }

                        currHwnd = hPar;
                    }
                }
                catch (Exception)
                { }

                return list;
            }
        }

        /// <summary>
        /// Returns the attrs object from the module's JSON, or a new empty JObject when the reply
        /// is empty or parsing throws.
        /// </summary>
        public override JObject GetAttributeMap(bool bGetAll)
        {
            try
            {
                string strAttrs = Module.GetElementAttributeMap(_currentHandle, _customId, bGetAll);
                if (!string.IsNullOrEmpty(strAttrs))
                {
                    return (JObject)(JObject.Parse(strAttrs)["attrs"]);
                }
            }
            catch (Exception)
            {
            }

            return new JObject();
        }

        /// <summary>
        /// Sends the given selector to the module as JSON text along with this element's id;
        /// returns null when the reply is empty or unparsable.
        /// </summary>
        public override JObject RebuildSelector(JObject jSelector)
        {
            string jSel = Module.RebuildSelector(_currentHandle, _customId, JsonConvert.SerializeObject(jSelector));
            if (!string.IsNullOrEmpty(jSel))
            {
                try
                {
                    return JObject.Parse(jSel);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// A selector passes only if it matches this exact host window and the id it resolves to
        /// names the same element as this object. The module judges that match, rather than
        /// comparing the two ids as strings.
        /// </summary>
        public override bool Validate(JObject jSelector)
        {
            var hWnd = DesktopUtils.MatchWindow(jSelector);
            if (hWnd == IntPtr.Zero) 
                return false;
            if (hWnd != _currentHandle)
                return false;
            string newCacheid = Module.ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(jSelector));
            return Module.IsSameElement(hWnd, _customId, newCacheid);
        }

        /// <summary>
        /// With an anchor of this same type, asks the module for a selector relative to the
        /// anchor's id; any other anchor, or an empty reply, falls back to the plain Selector.
        /// </summary>
        public override JObject GetSelectorWithAnchor(RecordObject anchor)
        {
            var anchorClinet = anchor as BrowserIEObject;
            if (anchorClinet != null)
            {
                var anchorCustId = anchorClinet._customId;
                var jsonAnchorSel = Module.GetElementSelectorWithAnchor(_currentHandle, _customId, anchorCustId);
                if (!string.IsNullOrEmpty(jsonAnchorSel))
                {
                    return JObject.Parse(jsonAnchorSel);
                }
            }
            return this.Selector;
        }
    }
}
