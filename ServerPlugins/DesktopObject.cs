/*
 * Represents one target on the Windows desktop: a native window, optionally narrowed to an MSAA
 * accessible element inside it. The constructors resolve that target in one of three ways: from a
 * clicked or dragged screen point (or the focused window), from a handle plus an optional
 * accessible object, or by replaying the "ctrl" part of a JSON selector. They fill the node
 * handle, main window handle, accessible object, bounds and process fields. The RecordObject
 * overrides only read those fields, to build selectors, attribute maps, item lists, content text,
 * and child and ancestor lists. When no accessible object is held, the node is the window itself,
 * and several members fall back to UI Automation or plain window calls. Selectors made by Selector
 * are read back by the JObject constructor, RebuildSelector and Validate. Each of these walks the
 * "ctrl" entries in order and starts every search from the previous match.
 */
using Accessibility;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using EltaRen;
using AccessibleRole = System.Windows.Forms.AccessibleRole;

namespace ServerPlugins
{
    /// <summary>
    /// RecordObject for native desktop UI. It is IDisposable because Dispose releases the held
    /// SystemAccessibleObject.
    /// </summary>
    internal class DesktopObject : RecordObject, IDisposable
    {
        /// <summary>
        /// Tag passed to every Logger call in this class.
        /// </summary>
        private const string CLASS_NAME = "DesktopObject";
        /// <summary>
        /// Accessible element the node stands for. Null means the node is the window in
        /// _currentHandle itself, and Equals, GetHashCode, NodeName, Children, Items, Content and
        /// GetAttributeMap all branch on this.
        /// </summary>
        private SystemAccessibleObject _accObject;
        /// <summary>
        /// Bounds returned by NodeRegion. They come from an element search, an accessible Location,
        /// or a window rectangle, depending on how the node was resolved.
        /// </summary>
        private Rect _accLocation;
        /// <summary>
        /// Window that holds the node; NodeHandle returns it, and every accessible search starts
        /// here.
        /// </summary>
        private IntPtr _currentHandle;
        /// <summary>
        /// Root owner window, or the top-level window when that is itself a desktop child. The
        /// process id, WindowRegion and ApplicationPath are all taken from it.
        /// </summary>
        private IntPtr _mainWindowHandle;
        private string _processName;
        private int _processId;

        /// <summary>
        /// Screen point given to the point constructor; it is not read again after construction.
        /// </summary>
        private int _X;
        private int _Y;
        /// <summary>
        /// Drag rectangle between the start and end points, or Rect.Empty for a plain click;
        /// SelectedRegion returns it.
        /// </summary>
        private Rect _regionRect;
        /// <summary>
        /// Makes Dispose(bool) run its body once; it is set on both the Dispose and the finalizer
        /// path.
        /// </summary>
        private bool _isDisposed;

        #region Constructor
        /// <summary>
        /// Resolves a node from a screen point. X0 and Y0 are the drag start point, and X = Y = -1
        /// means use the keyboard focus instead of a point. iSearchMode is passed unchanged to
        /// AAElementFromPointWapper.
        /// </summary>
        public DesktopObject(int X, int Y, int X0, int Y0, int iSearchMode = 3)
        {
            _X = X;
            _Y = Y;

            // Moving more than 3 pixels on either axis counts as a drag. For example, (10,10) to
            // (15,11) gives a region, while (10,10) to (12,12) leaves it Empty. Rect normalises
            // the two corners, so the drag direction does not matter.
            _regionRect = Rect.Empty;
            if (Math.Abs(_X - X0) > 3 || Math.Abs(_Y - Y0) > 3)
                _regionRect = new Rect(new Point(X0, Y0), new Point(_X, _Y));

            SystemAccessibleObject acc = null;
            Accessibility.IAccessible ac = null;
            object child = null;
            User32.POINT ptScreen = new User32.POINT(_X, _Y);

            int x = 0, y = 0, w = 0, h = 0;

            // Best candidate window and its rectangle. The enumeration below narrows them to the
            // smallest visible window under the point.
            User32.RECT rectBest = new User32.RECT();
            IntPtr hWndBest;

            // Focus mode: the foreground window becomes the main window directly, with no ancestor
            // lookup, and the focused window of its GUI thread becomes the node.
            if (X == -1 && Y == -1)
            {
                _mainWindowHandle = User32.GetForegroundWindow();
                User32.GUITHREADINFO gti = new User32.GUITHREADINFO();
                // GetGUIThreadInfo needs cbSize set to the structure size before the call.
                gti.cbSize = Marshal.SizeOf(gti);
                // The thread id returned by GetWindowThreadProcessId selects whose GUI thread info
                // is read.
                User32.GetGUIThreadInfo(User32.GetWindowThreadProcessId(_mainWindowHandle, out int proc_id), ref gti);
                // A thread with no focused window leaves hwndFocus zero, so the foreground window
                // itself is used.
                IntPtr hWndFocus = gti.hwndFocus == IntPtr.Zero ? _mainWindowHandle : gti.hwndFocus;
                hWndBest = hWndFocus;
                User32.GetWindowRect(hWndFocus, ref rectBest);
                _currentHandle = hWndBest;
            }
            else
            {
                //GetWindowFromPoint
                IntPtr hWnd = User32.WindowFromPhysicalPoint(ptScreen);
                // The window at the physical point seeds the search, so its rectangle is the first
                // size to beat.
                hWndBest = hWnd;
                User32.GetWindowRect(hWndBest, ref rectBest);

                //Get top level window.
                User32.EnumChildWindows(User32.GetAncestor(hWnd, (uint)AncestorFlags.GetRoot), (hChild, lParam) =>
                {
                    if (User32.IsWindowVisible(hChild))
                    {
                        User32.RECT rectCurr = new User32.RECT();
                        User32.GetWindowRect(hChild, ref rectCurr);
                        if (rectCurr.Contains(ptScreen.x, ptScreen.y) &&
                            rectCurr.Width <= rectBest.Width && rectCurr.Height <= rectBest.Height)
                        {
                            hWndBest = hChild;
                            rectBest = rectCurr;
                        }
                    }

                    // Returning true keeps the enumeration going through all descendants.
                    return true;
                }, IntPtr.Zero);

                // When style bit 0x08000000 is set on a window of class "Intermediate D3D Window",
                // the node moves to the window that GetWindow returns for command 3, as long as
                // that is non-zero.
                if ((((int)User32.GetWindowLongPtr(hWndBest, (int)Native.GETWINDOWLONG.GWL_STYLE)) & 0x08000000) == 0x08000000)
                {
                    StringBuilder className = new StringBuilder(256);
                    User32.GetClassName(hWndBest, className, 256);
                    if (className.ToString() == "Intermediate D3D Window")
                    {
                        IntPtr hPrevWnd = User32.GetWindow(hWndBest, 3);
                        if (hPrevWnd != IntPtr.Zero)
                            hWndBest = hPrevWnd;
                    }
                }

                _currentHandle = hWndBest;
                // The main window defaults to the root owner, which follows owner links past the
                // parent chain.
                _mainWindowHandle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner);

                // When the root and the root owner differ, the root is used instead, but only if
                // FindChildren lists it under the desktop window with the "*" pattern. This same
                // rule is repeated in the other two constructors.
                IntPtr toplevel_handle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRoot);
                if (toplevel_handle != _mainWindowHandle)
                {
                    var lstWindows = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                    if (lstWindows.Contains(toplevel_handle))
                        _mainWindowHandle = toplevel_handle;
                }
            }

            // Get IAccessible object
            DesktopUtils.AAElementFromPointWapper(_currentHandle, ptScreen.x, ptScreen.y, iSearchMode, out ac, out child, out x, out y, out w, out h);
            // A negative height is clamped because the WPF Rect constructor throws on negative
            // sizes.
            if (h < 0)
                h = 0;

            _accLocation = new Rect(x, y, w, h);
            if (ac != null)
            {
                try
                {
                    // A null child id becomes 0, which in MSAA means the object itself. If
                    // wrapping fails, the error is logged and acc stays null.
                    acc = new SystemAccessibleObject(ac, (int)(child ?? 0));
                }
                catch (Exception ex)
                {
                    Logger.Instance.E(CLASS_NAME, ex.ToString());
                }
            }

            // If the element bounds differ from the chosen window's rectangle, the element is a
            // part inside the window and is kept. If they match exactly, the else branch treats
            // the window itself as the node.
            if (!_accLocation.Equals(new Rect(rectBest.left, rectBest.top, rectBest.Width, rectBest.Height)))
            {
                bool parentReplaced = false;
                var acc_succ = acc;
                // For a drag, the walk climbs from the hit element through its parents and stops
                // at the first element whose Location contains the drag start (X0, Y0). It also
                // stops at an element with no parent, or on any exception, and keeps the current
                // element in those cases.
                if (_regionRect != Rect.Empty)
                {
                    while (acc_succ != null)
                    {
                        SystemAccessibleObject acc_parent = null;
                        try
                        {
                            acc_parent = acc_succ.Parent;
                            if (acc_parent == null)
                                break;

                            if (acc_succ.Location.Contains(X0, Y0))
                                break;
                        }
                        catch (Exception)
                        {
                            break;
                        }

                        acc_succ = acc_parent;
                        // This is set only when at least one step up was taken, so a plain click
                        // never reaches the client-object check below.
                        parentReplaced = true;
                    }
                }

                _accObject = acc_succ;

                // If the climb ended on the window's own client object (QuickEquals), or the check
                // throws, the accessible object is dropped and the node becomes the window.
                // Otherwise the bounds are refreshed to the climbed element; a failed refresh is
                // logged and the point-search bounds are kept.
                if (parentReplaced)
                {
                    if (_accObject != null)
                    {
                        try
                        {
                            SystemAccessibleObject acc_window = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT);
                            if (acc_window.QuickEquals(_accObject))
                                _accObject = null;
                        }
                        catch (Exception)
                        {
                            _accObject = null;
                        }

                        if (_accObject != null)
                        {
                            try
                            {
                                _accLocation = _accObject.Location;
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.E(CLASS_NAME, ex.ToString());
                            }
                        }
                    }
                }

                // The node handle follows the element's own window, which can differ from the
                // window chosen by the point search.
                if (_accObject != null)
                    _currentHandle = _accObject.Window;
            }
            else
            {
                // Window-only node. For a drag, parents are walked up from the node window until
                // the main window, a window with no parent, or a window whose rectangle contains
                // the drag start. Only that last case replaces the bounds. The node handle becomes
                // wherever the walk stopped.
                _accObject = null;
                IntPtr handle = _currentHandle;
                if (_regionRect != Rect.Empty)
                {
                    while (handle != IntPtr.Zero && handle != _mainWindowHandle)
                    {
                        IntPtr parent = User32.GetParent(handle);
                        if (parent == IntPtr.Zero)
                            break;

                        User32.RECT rectCurr = new User32.RECT();
                        User32.GetWindowRect(handle, ref rectCurr);
                        if (rectCurr.Contains(X0, Y0))
                        {
                            _accLocation = new Rect(rectCurr.left, rectCurr.top, rectCurr.Width, rectCurr.Height);
                            break;
                        }
                        handle = parent;
                    }
                }

                _currentHandle = handle;
            }

            // Process name and id come from the process that owns the main window, not the node
            // window.
            int proccessID;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out proccessID);
            _processName = DesktopUtils.GetProcessName(proccessID);
            _processId = proccessID;
        }

        /// <summary>
        /// Resolves a node from a handle and an optional accessible element; Children and Ancestors
        /// build their results this way. A zero handle with no element gives the desktop window.
        /// That early return leaves the process fields and bounds at their defaults.
        /// </summary>
        public DesktopObject(IntPtr hWnd, SystemAccessibleObject acc = null)
        {
            if (hWnd == IntPtr.Zero && acc == null)
            {
                _regionRect = Rect.Empty;
                _currentHandle = User32.GetDesktopWindow();
                _mainWindowHandle = _currentHandle;
                _accObject = null;
                return;
            }

            _regionRect = Rect.Empty;
            _currentHandle = hWnd;
            // Same main-window rule as the point constructor: root owner, replaced by the root
            // when the root is a listed desktop child.
            _mainWindowHandle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner);

            IntPtr toplevel_handle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRoot);
            if (toplevel_handle != _mainWindowHandle)
            {
                var lstWindows = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                if (lstWindows.Contains(toplevel_handle))
                    _mainWindowHandle = toplevel_handle;
            }
            // Without an element, or when Location throws, _accLocation stays at the struct
            // default of a zero rectangle.
            _accObject = acc;
            if (_accObject != null)
            {
                try
                {
                    _accLocation = _accObject.Location;
                }
                catch (Exception)
                { }
            }

            int proccessID;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out proccessID);
            _processName = DesktopUtils.GetProcessName(proccessID);
            _processId = proccessID;
        }

        /// <summary>
        /// Rebuilds a node from a selector's "ctrl" array under the given window. Each entry is
        /// searched starting from the previous match; the first entry starts from the window, since
        /// acc0 is null. Any entry that is not found throws "Not found". With no "ctrl" key or an
        /// empty array, the node stays window-only with zero bounds.
        /// </summary>
        public DesktopObject(IntPtr hWnd, JObject jSelector)
        {
            _regionRect = Rect.Empty;
            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner);

            IntPtr toplevel_handle = User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRoot);
            if (toplevel_handle != _mainWindowHandle)
            {
                var lstWindows = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                if (lstWindows.Contains(toplevel_handle))
                    _mainWindowHandle = toplevel_handle;
            }
            
            int x = 0, y = 0, w = 0, h = 0;
            if (jSelector["ctrl"] != null)
            {
                var jObjControl = jSelector.Value<JArray>("ctrl");
                Accessibility.IAccessible acc0 = null;
                object child0 = null;
                Rect rect0 = Rect.Empty;

                for (int i = 0; i < jObjControl.Count; i++)
                {
                    // role, aid and name are decoded the same way Selector encodes them. text is
                    // taken as is, and a missing idx counts as 0, matching Selector omitting idx
                    // when it is 0.
                    var role = DesktopUtils.String2Role((string)jObjControl[i]["role"]);
                    var aid = Common.Decode((string)jObjControl[i]["aid"]);
                    var name = Common.Decode((string)jObjControl[i]["name"]);
                    var text = (string)jObjControl[i]["text"];
                    var idx = (int)(jObjControl[i]["idx"] ?? 0);
                    Accessibility.IAccessible ac = null;
                    object ch = null;

                    DesktopUtils.AAElementFindByIdWapper(_currentHandle, acc0, role, aid, name, text, idx, out ac, out ch, out x, out y, out w, out h);

                    if (ac != null)
                    {
                        // Only the last match is kept. Its bounds become the node bounds, so
                        // NodeRegion reflects the innermost control.
                        acc0 = ac;
                        child0 = ch;
                        rect0 = new Rect(x, y, w, h);
                    }
                    else
                        throw new Exception("Not found");
                }

                if (acc0 != null)
                {
                    _accObject = new SystemAccessibleObject(acc0, (int)(child0 ?? 0));
                    _accLocation = rect0;
                }
            }

            int proccessID;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out proccessID);
            _processName = DesktopUtils.GetProcessName(proccessID);
            _processId = proccessID;
        }
        #endregion

        #region Dispose objects that have been created
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called. 
            if (!_isDisposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources. 
                if (disposing)
                {
                    // Dispose all children first
                    if (_accObject != null)
                        _accObject.Dispose();

                    // Indicate that the instance has been disposed.
                    _accObject = null;
                }
                _isDisposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, which only sets _isDisposed and leaves the accessible object
        /// alone.
        /// </summary>
        ~DesktopObject()
        {
            Dispose(false);
        }
        #endregion

        #region implementation of abstract members
        /// <summary>
        /// Builds {"wnd":[...], "ctrl":[...]} for this node. Both attribute lists are emitted in
        /// reverse order, so for a window list [A, B] the output is [B, A]. Only B, the list's last
        /// item, carries "app" with the process name. Empty strings and zero or negative numbers
        /// are left out. ctrlname, aaname, aid and name are passed through Common.Encode, while cls
        /// and title are written raw.
        /// </summary>
        public override JObject Selector
        {
            get
            {
                // Get window chain
                List<JObject> lstWndSelector = new List<JObject>();
                // Get Control Attribute
                List<JObject> lstCtrlSelector = new List<JObject>();

                var lstWndAttr = DesktopUtils.GetWindowAttrList(_mainWindowHandle, _currentHandle);
                for (int i = lstWndAttr.Count - 1; i >= 0; i--)
                {
                    var window = lstWndAttr[i];

                    var jObj = new JObject();
                    if (i == lstWndAttr.Count - 1)
                        jObj["app"] = _processName;
                    if (!string.IsNullOrEmpty(window.cls))
                        jObj["cls"] = window.cls;

                    if (!string.IsNullOrEmpty(window.title))
                        jObj["title"] = window.title;
                    if (!string.IsNullOrEmpty(window.ctrlname))
                        jObj["ctrlname"] = Common.Encode(window.ctrlname);
                    if (window.ctrlid > 0)
                        jObj["ctrlid"] = window.ctrlid;
                    if (!string.IsNullOrEmpty(window.aaname))
                        jObj["aaname"] = Common.Encode(window.aaname);
                    if (window.index > 0)
                        jObj["idx"] = window.index;

                    lstWndSelector.Add(jObj);
                }

                // Control entries exist only for accessible nodes. Each entry always carries
                // "role", and this getter never writes "text".
                if (_accObject != null)
                {
                    var lstCtrlAttr = DesktopUtils.GetControlAttrList(_currentHandle, _accObject);
                    for (int i = lstCtrlAttr.Count - 1; i >= 0; i--)
                    {
                        var jObj = new JObject();

                        var ctrl = lstCtrlAttr[i];
                        jObj["role"] = DesktopUtils.Role2String(ctrl.role);
                        if (!string.IsNullOrEmpty(ctrl.autoId))
                            jObj["aid"] = Common.Encode(ctrl.autoId);
                        if (!string.IsNullOrEmpty(ctrl.name))
                            jObj["name"] = Common.Encode(ctrl.name);
                        if (ctrl.index > 0)
                            jObj["idx"] = ctrl.index;

                        lstCtrlSelector.Add(jObj);
                    }
                }

                // Window selector
                var jWindow = new JObject();
                var jArrayWnd = new JArray();
                for (int i = 0; i < lstWndSelector.Count; i++)
                    jArrayWnd.Add(lstWndSelector[i]);

                jWindow["wnd"] = jArrayWnd;

                // The "ctrl" key is added only when at least one control entry was produced.
                // Consumers check for the key's presence, so an empty array is never written.
                if (lstCtrlSelector.Count > 0)
                {
                    var jArrayCtrl = new JArray();
                    for (int i = 0; i < lstCtrlSelector.Count; i++)
                        jArrayCtrl.Add(lstCtrlSelector[i]);

                    jWindow["ctrl"] = jArrayCtrl;
                }

                Logger.Instance.I(CLASS_NAME, jWindow.ToString());
                return jWindow;
            }
        }

        public override JObject WindowSelector
        {
            get
            {
                // Window-only selector, built by the base class from the node and main windows.
                return RecordObject.GetWindowSelector(_currentHandle, _mainWindowHandle);
            }
        }

        /// <summary>
        /// List item texts for the node, or null when none are found or anything throws. Accessible
        /// nodes ask the native helper for a JSON array string. Window-only nodes use UI Automation
        /// on the node window.
        /// </summary>
        public override JArray Items
        {
            get
            {
                try
                {
                    JArray itemArray = new JArray();

                    if (_accObject != null)
                    {
                        string itemArrayStr = null;
                        DesktopUtils.AAElementGetAllItemsWapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out itemArrayStr);
                        // Strings of 2 characters or fewer, such as "[]", are not parsed, so the
                        // result stays an empty array and the getter returns null.
                        if (!string.IsNullOrEmpty(itemArrayStr) && itemArrayStr.Length > 2)
                        {
                            itemArray = JArray.Parse(itemArrayStr);
                        }
                    }
                    else    // UIAutomation
                    {
                        AutomationElement element = AutomationElement.FromHandle(_currentHandle);

                        var listItemCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
                        object patternObj;
                        // If the element supports ExpandCollapse, it is expanded and collapsed
                        // before its whole subtree is searched for ListItem elements.
                        if (element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out patternObj))
                        {
                            ExpandCollapsePattern epPattern = (ExpandCollapsePattern)patternObj;
                            epPattern.Expand();
                            epPattern.Collapse();

                            AutomationElementCollection aae_items = element.FindAll(TreeScope.Subtree, listItemCondition);
                            for (int i = 0; i < aae_items.Count; i++)
                                itemArray.Add(aae_items[i].Current.Name);
                        }

                        // Fallback when nothing was found. If the element itself is a List, its
                        // direct ListItem children are used. Otherwise, if the parent is a List or
                        // ComboBox, the container's children are used, where a ComboBox's
                        // container is its first List child. If FindFirst finds no List child, the
                        // resulting exception is caught and the getter returns null.
                        if (itemArray.Count == 0)
                        {
                            AutomationElement element_parent = TreeWalker.ControlViewWalker.GetParent(element);
                            if (element.Current.ControlType == ControlType.List)
                            {
                                AutomationElementCollection aae_items_direct_children = element.FindAll(TreeScope.Children, listItemCondition);
                                for (int i = 0; i < aae_items_direct_children.Count; i++)
                                    itemArray.Add(aae_items_direct_children[i].Current.Name);
                            }
                            else if (element_parent != null)
                            {
                                if (element_parent.Current.ControlType == ControlType.List ||
                                    element_parent.Current.ControlType == ControlType.ComboBox)
                                {
                                    AutomationElement element_container = element_parent;
                                    if (element_parent.Current.ControlType == ControlType.ComboBox)
                                    {
                                        var tmp_cond = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List);
                                        element_container = element_parent.FindFirst(TreeScope.Children, tmp_cond);
                                    }

                                    AutomationElementCollection aae_items_parent_children = element_container.FindAll(TreeScope.Children, listItemCondition);
                                    for (int i = 0; i < aae_items_parent_children.Count; i++)
                                        itemArray.Add(aae_items_parent_children[i].Current.Name);
                                }
                            }
                        }
                    }

                    if (itemArray.Count > 0)
                        return itemArray;
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        /// <summary>
        /// Text content of the node. Accessible nodes give their Value, or their Name when Value is
        /// empty. Window nodes give, in order of preference, the UI Automation value, the full
        /// document text (GetText(-1) sets no length limit), or the element name. Any exception
        /// gives "".
        /// </summary>
        public override string Content
        {
            get
            {
                try
                {
                    if (_accObject != null)
                    {
                        var strVal = _accObject.Value;
                        if (!string.IsNullOrEmpty(strVal))
                            return strVal;
                        return _accObject.Name;
                    }
                    AutomationElement element = AutomationElement.FromHandle(_currentHandle);

                    object patternObj;
                    if (element.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                    {
                        ValuePattern vp = (ValuePattern)patternObj;
                        return vp.Current.Value;
                    }

                    if (element.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                    {
                        TextPattern tp = (TextPattern)patternObj;
                        return tp.DocumentRange.GetText(-1);
                    }

                    return element.Current.Name;
                }
                catch (ArgumentNullException ex)
                {
                    // ArgumentNullException is written to the console, while every other exception
                    // goes to the info log; both then fall through to return "".
                    Console.WriteLine(ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Instance.I(CLASS_NAME, ex.ToString());
                }
                return "";
            }
        }

        /// <summary>
        /// Executable path of the target app. For the "explorer" process, a CabinetWClass main
        /// window tries the selected file, and a Progman or WorkerW main window tries the desktop
        /// icon. If those find nothing, it falls back to "explorer.exe". Any other process reports
        /// its own executable.
        /// </summary>
        public override string ApplicationPath
        {
            get
            {
                var className = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, className, 256);
                string cls = className.ToString();
                string filename = "";
                if (_processName == "explorer")
                {
                    if (cls == "CabinetWClass")
                        filename = ExeFileFromExplorer();
                    if (cls == "Progman" || cls == "WorkerW")
                        filename = ExeFileFromDesktop();
                    if (string.IsNullOrEmpty(filename))
                        filename = "explorer.exe";
                }
                else
                    filename = DesktopUtils.GetProcessExecutablePath(_processId);

                return filename;
            }
        }

        public override string ProcessName
        {
            get
            {
                return _processName;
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
        /// Outer rectangle of the main window, with right and bottom converted to sizes. For
        /// example, left 100 and right 900 give width 800.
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

        public override Rect NodeRegion
        {
            get
            {
                return _accLocation;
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
        /// Two nodes are equal when they share the node window and either both have no accessible
        /// element or their elements QuickEquals each other.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var desktopObject = obj as DesktopObject;
            if (desktopObject == null)
                return false;

            if (_currentHandle != desktopObject._currentHandle)
                return false;

            if (_accObject == null)
            {
                if (desktopObject._accObject == null)
                    return true;
                return false;
            }

            return _accObject.QuickEquals(desktopObject._accObject);
        }

        /// <summary>
        /// Window-only nodes hash to the handle value; otherwise the handle is XORed with the
        /// accessible object's hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (_accObject == null)
                return (int)_currentHandle;

            return (int)_currentHandle ^ _accObject.GetHashCode();
        }

        /// <summary>
        /// Display name of the node. The desktop window gives "Desktop". An accessible node gives
        /// its role string, a space, and its name, and either part is skipped if reading it throws.
        /// A window gives the process name or its class, followed by its title. The 256-character
        /// buffers cut longer names short.
        /// </summary>
        public override string NodeName
        {
            get
            {
                if (_currentHandle == User32.GetDesktopWindow())
                    return "Desktop";

                if (_accObject != null)
                {
                    string desc = "";
                    try
                    {
                        desc = DesktopUtils.Role2String(_accObject.Role) + " ";
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        desc += _accObject.Name;
                    }
                    catch (Exception)
                    {
                    }

                    return desc;
                }

                StringBuilder className = new StringBuilder(256);
                User32.GetClassName(_currentHandle, className, 256);
                StringBuilder windowText = new StringBuilder(256);
                User32.GetWindowText(_currentHandle, windowText, 256);

                // The main window is named by process and title, any other window by its own class
                // and title.
                if (_currentHandle == _mainWindowHandle)
                    return _processName + " " + windowText.ToString();
                return className.ToString() + " " + windowText.ToString();
            }
        }

        public override string NodeType
        {
            get
            {
                return "desktop";
            }
        }

        /// <summary>
        /// Raw role of the accessible element. A window-only node reports the Window role as an
        /// int.
        /// </summary>
        public object Role
        {
            get
            {
                if (_accObject != null)
                    return _accObject.Role;

                return (int)AccessibleRole.Window;
            }
        }

        /// <summary>
        /// Child nodes. An accessible node wraps each accessible child on the same window. A
        /// window-only node first lists windows: the visible top-level windows for the desktop, or
        /// FindChildren "*" for any other window. Only when none are found does it fall back to the
        /// accessible children of the window's OBJID_WINDOW object.
        /// </summary>
        public override List<RecordObject> Children
        {
            get
            {
                List<RecordObject> lstObjs = new List<RecordObject>();

                if (_accObject == null)
                {
                    // Desktop Window
                    List<IntPtr> hWnds = new List<IntPtr>();
                    if (_currentHandle == User32.GetDesktopWindow())
                    {
                        // EnumDesktopWindows with a zero desktop handle enumerates the current
                        // desktop's top-level windows; the callback returns true so every one is
                        // visited.
                        User32.EnumDesktopWindows(IntPtr.Zero, (hWndDesk, lParam) =>
                        {
                            if (User32.IsWindowVisible(hWndDesk))
                            {
                                hWnds.Add(hWndDesk);
                            }
                            return true;
                        }, IntPtr.Zero);
                    }
                    else
                    {
                        hWnds.AddRange(DesktopUtils.FindChildren(_currentHandle, "*", null));
                    }
                    if (hWnds.Count > 0)
                    {
                        foreach (var hwnd in hWnds)
                            lstObjs.Add(new DesktopObject(hwnd));
                        return lstObjs;
                    }

                    var accParent = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_WINDOW);
                    foreach (SystemAccessibleObject acc in accParent.Children)
                        lstObjs.Add(new DesktopObject(_currentHandle, acc));
                }
                else
                {
                    foreach (SystemAccessibleObject item in _accObject.Children)
                        lstObjs.Add(new DesktopObject(_currentHandle, item));
                }

                return lstObjs;
            }
        }

        /// <summary>
        /// Nearest-first chain. For an accessible node, it starts with this node, then adds
        /// accessible parents while they stay in the same window and are not Window-role. Next it
        /// adds a window-only node for _currentHandle, then parent windows up to the main window.
        /// Both loops share one depth budget, which is decremented on every check.
        /// </summary>
        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> lstAncestors = new List<RecordObject>();
                int max_depth = MAX_TREE_DEEPTH;

                // Add Ancestors for current ctrl
                SystemAccessibleObject acc = _accObject;
                if (_accObject != null)
                {
                    try
                    {
                        lstAncestors.Add(this);

                        // Budget trace: with MAX_TREE_DEEPTH 5, two parents are added and the
                        // third pass breaks on a Window-role parent. That leaves max_depth at 2,
                        // so the window loop below can add at most two parents.
                        while (acc != null && max_depth-- > 0)
                        {
                            SystemAccessibleObject acc_parent = null;
                            try
                            {
                                acc_parent = acc.Parent;
                            }
                            catch (Exception)
                            {
                                break;
                            }

                            // If we are at the root of an accessibility tree, accessibleParent
                            // will be null.
                            if (acc_parent == null)
                                break;

                            // Crossing into another window ends the accessible part, because the
                            // window walk below covers window levels.
                            if (acc.Window != acc_parent.Window)
                                break;

                            int role = acc_parent.RoleIndex;
                            if (role == (int)AccessibleRole.Window)
                                break;

                            lstAncestors.Add(new DesktopObject(_currentHandle, acc_parent));
                            acc = acc_parent;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Get control or window
                try
                {
                    // For a window-only node this entry is the first in the list, and Equals
                    // treats it as equal to this.
                    lstAncestors.Add(new DesktopObject(_currentHandle));

                    IntPtr handle = _currentHandle;
                    while (max_depth-- > 0)
                    {
                        IntPtr parent = User32.GetParent(handle);
                        if (parent == IntPtr.Zero || parent == User32.GetDesktopWindow())
                            break;

                        // The main window is checked before its parent is added, so it is the last
                        // window in the chain. A parent that is zero or the desktop window ends
                        // the chain earlier.
                        if (handle == _mainWindowHandle)
                            break;

                        lstAncestors.Add(new DesktopObject(parent));

                        handle = parent;
                    }
                }
                catch (Exception)
                {
                }

                return lstAncestors;
            }
        }

        /// <summary>
        /// Identifying attributes of the node. An accessible node returns role, aid, name and text
        /// from the native helper straight away, with role always present, so bGetAll has no effect
        /// for it. A window node gives the UI Automation class, name and automation id, plus the
        /// dialog id when it is positive and the client accessible name.
        /// </summary>
        public override JObject GetAttributeMap(bool bGetAll)
        {
            JObject jObj = new JObject();
            if (_accObject != null)
            {
                int depth = 0;
                object role = null;
                string aid = null;
                string name = null;
                string text = null;
                DesktopUtils.AAElementGetIdWapper(
                    _currentHandle,
                    null,
                    _accObject.IAccessible,
                    _accObject.ChildID,
                    0,
                    out role,
                    out aid,
                    out name,
                    out text,
                    out depth);
                jObj.Add("role", DesktopUtils.Role2String(role));
                if (!string.IsNullOrEmpty(aid))
                    jObj.Add("aid", aid);
                if (!string.IsNullOrEmpty(name))
                    jObj.Add("name", name);
                if (!string.IsNullOrEmpty(text))
                    jObj.Add("text", text);

                return jObj;
            }

            // Context contents
            AutomationElement element = AutomationElement.FromHandle(_currentHandle);
            jObj.Add("cls", element.Current.ClassName);
            if (!string.IsNullOrEmpty(element.Current.Name))
                jObj.Add("title", element.Current.Name);
            if (!string.IsNullOrEmpty(element.Current.AutomationId))
                jObj.Add("ctrlname", element.Current.AutomationId);
            int nId = User32.GetDlgCtrlID(_currentHandle);
            if (nId > 0)
                jObj.Add("ctrlid", nId);

            try
            {
                // The client accessible object is created only to read its name and is disposed by
                // the using block; a failure only leaves out "aaname".
                using (SystemAccessibleObject acce = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT))
                {
                    if (acce != null && !string.IsNullOrEmpty(acce.Name))
                        jObj.Add("aaname", acce.Name);
                }
            }
            catch (Exception)
            { }
 
            // Extra detail for window nodes. Numbers are rendered as "0x" plus lowercase hex
            // without padding; for example, handle 6699 becomes "0x1a2b".
            if (bGetAll)
            {
                jObj.Add("handle", "0x" + Convert.ToString((int)_currentHandle, 16));
                jObj.Add("app", _processName);
                jObj.Add("app_path", ApplicationPath);
                jObj.Add("style", "0x" + Convert.ToString((long)User32.GetWindowLongPtr(_currentHandle, (int)Native.GETWINDOWLONG.GWL_STYLE), 16));
                jObj.Add("exstyle", "0x" + Convert.ToString((long)User32.GetWindowLongPtr(_currentHandle, (int)Native.GETWINDOWLONG.GWL_EXSTYLE), 16));
                jObj.Add("pid", _processId);
                if (_accObject != null)
                {
                    try
                    {
                        jObj.Add("aastate", _accObject.StateString);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return jObj;
        }

        /// <summary>
        /// Recomputes the "idx" of the last selector entry so it picks out this node. It writes
        /// into the given jSelector in place and returns it, or returns null when this node cannot
        /// be located again.
        /// </summary>
        public override JObject RebuildSelector(JObject jSelector)
        {
            JObject jSelectorNew = new JObject();
            IntPtr parentWnd = IntPtr.Zero;
            //Window selector
            JArray wndArr = (JArray)jSelector["wnd"];

            if (_accObject == null)
            {
                //There is no HWND or Control Selector,match directly
                if (wndArr.Count <= 1)
                    return jSelector;

                jSelectorNew["wnd"] = new JArray(wndArr.TakeWhile((n, index) => index < wndArr.Count - 1));
                parentWnd = DesktopUtils.MatchWindow(jSelectorNew);
                var cls = (string)wndArr[wndArr.Count - 1]["cls"];
                var title = (string)wndArr[wndArr.Count - 1]["title"];

                // If the node is not among the direct children, descendants are appended and the
                // position is taken in the combined list. For example, children [h1, h2] followed
                // by descendants [h3, h4, h5] put h4 at idx 3.
                List<IntPtr> children = DesktopUtils.FindChildren(parentWnd, cls, title);
                var pos = children.IndexOf(_currentHandle);
                if (pos < 0)
                    children.AddRange(DesktopUtils.FindDescendants(parentWnd, cls, title));

                pos = children.IndexOf(_currentHandle);
                if (pos >= 0)
                {
                    ((JObject)((JArray)jSelector["wnd"])[wndArr.Count - 1])["idx"] = pos;
                    return jSelector;
                }
            }
            else
            {
                //Container selector
                jSelectorNew["wnd"] = wndArr;
                parentWnd = DesktopUtils.MatchWindow(jSelectorNew);

                JArray jArray = (JArray)jSelector["ctrl"];

                Accessibility.IAccessible acc0 = null;
                Rect rect0 = Rect.Empty;

                if (jArray.Count > 1)
                {
                    for (int i = 0; i < jArray.Count - 1; i++)
                    {
                        var role = DesktopUtils.String2Role((string)jArray[i]["role"]);
                        var aid = Common.Decode((string)jArray[i]["aid"]);
                        var name = Common.Decode((string)jArray[i]["name"]);
                        var text = (string)jArray[i]["text"];
                        var idx = (int)(jArray[i]["idx"] ?? 0);
                        Accessibility.IAccessible ac = null;
                        object child = null;
                        int x, y, w, h;
                        x = y = w = h = 0;

                        DesktopUtils.AAElementFindByIdWapper(parentWnd, acc0, role, aid, name, text, idx, out ac, out child, out x, out y, out w, out h);

                        if (ac != null)
                        {
                            acc0 = ac;
                            rect0 = new Rect(x, y, w, h);
                        }
                        else
                            return null;
                    }
                }
                //save accessible id
                object accRole = DesktopUtils.String2Role((string)jArray[jArray.Count - 1]["role"]);
                string accAid = Common.Decode((string)jArray[jArray.Count - 1]["aid"]);
                string accName = Common.Decode((string)jArray[jArray.Count - 1]["name"]);
                string accText = (string)jArray[jArray.Count - 1]["text"];
                int accIndex = -1;
                // The native helper gives the position of this node among the elements that match
                // the last entry under acc0. With a single ctrl entry, acc0 is null and the search
                // starts from the window. A negative result leads to return null.
                DesktopUtils.AAElementGetIndexWapper(parentWnd, acc0, _accObject.IAccessible, _accObject.ChildID, accRole, accAid, accName, accText, out accIndex);

                if (accIndex >= 0)
                {
                    ((JObject)((JArray)jSelector["ctrl"])[jArray.Count - 1])["idx"] = accIndex;
                    return jSelector;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the selector still resolves to this node. The matched window must be the node
        /// window. If ctrl entries carry roles, they are replayed from that window, and the final
        /// bounds must equal NodeRegion. A selector with no "ctrl", or whose first entry has no
        /// role, passes on the window match alone.
        /// </summary>
        public override bool Validate(JObject jSelector)
        {
            var currWindow = DesktopUtils.MatchWindow(jSelector);
            if ((currWindow == IntPtr.Zero) || (currWindow != _currentHandle))
                return false;

            if (jSelector["ctrl"] != null)
            {
                var container = jSelector.Value<JArray>("ctrl");
                if (container[0]["role"] != null)
                {
                    Accessibility.IAccessible acc0 = null;
                    Rect rect0 = Rect.Empty;

                    for (int i = 0; i < container.Count; i++)
                    {
                        var role = DesktopUtils.String2Role((string)container[i]["role"]);
                        var aid = Common.Decode((string)container[i]["aid"]);
                        var name = Common.Decode((string)container[i]["name"]);
                        var text = (string)container[i]["text"];
                        var idx = (int)(container[i]["idx"] ?? 0);
                        Accessibility.IAccessible ac = null;
                        object child = null;
                        int x, y, w, h;
                        x = y = w = h = 0;
                        DesktopUtils.AAElementFindByIdWapper(currWindow, acc0, role, aid, name, text, idx, out ac, out child, out x, out y, out w, out h);

                        if (ac != null)
                        {
                            acc0 = ac;
                            rect0 = new Rect(x, y, w, h);
                        }
                        else
                            return false;
                    }

                    if (acc0 != null)
                    {
                        return NodeRegion.Equals(new Rect(rect0.Left, rect0.Top, rect0.Width, rect0.Height));
                    }

                    return false;
                }
            }

            return true;
        }

        public override JObject GetSelectorWithAnchor(RecordObject anchor)
        {
            // The anchor is not used; the plain selector is returned.
            return Selector;
        }

        /// <summary>
        /// After base activation, the bounds are re-read from the accessible element so NodeRegion
        /// follows any movement. A read failure keeps the old bounds.
        /// </summary>
        public override void Active()
        {
            base.Active();

            if (_accObject != null)
            {
                try
                {
                    _accLocation = _accObject.Location;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Finds the first descendant of class "Breadcrumb Parent" under the main window and takes
        /// its ToolbarWindow32 child; returning false stops the enumeration at that point. The
        /// toolbar's text supplies the folder, and the selected item supplies the file name.
        /// </summary>
        private string ExeFileFromExplorer()
        {
            IntPtr hToolbar = IntPtr.Zero;
            User32.EnumChildWindows(_mainWindowHandle, (hChild, lParam) =>
            {
                StringBuilder className = new StringBuilder(256);
                User32.GetClassName(hChild, className, 256);
                if (className.ToString() == "Breadcrumb Parent")
                {
                    hToolbar = User32.FindWindowEx(hChild, IntPtr.Zero, "ToolbarWindow32", null);
                    return false;
                }
                return true;
            }, IntPtr.Zero);

            if (hToolbar != IntPtr.Zero
                && _accObject != null)
            {
                StringBuilder sbText = new StringBuilder(256);
                User32.GetWindowText(hToolbar, sbText, 256);

                object role = null;
                string aid = null;
                string name = null;
                string text = null;
                int depth = 0;
                DesktopUtils.AAElementGetIdWapper(
                    _currentHandle,
                    null,
                    _accObject.IAccessible,
                    _accObject.ChildID,
                    0,
                    out role,
                    out aid,
                    out name,
                    out text,
                    out depth);

                // An aid that is one of the four column property names means a cell was hit, so
                // its parent row is used instead.
                SystemAccessibleObject acc = _accObject;
                if (new[] 
                { 
                    "System.ItemNameDisplay", 
                    "System.DateModified", 
                    "System.ItemTypeText", 
                    "System.Size" }.Contains(aid))
                {
                    acc = _accObject.Parent;
                }

                // Only a list item whose name ends with ".exe" (case-sensitive) gives a path. It
                // is the toolbar text, minus its first four characters, combined with the item
                // name. Everything else returns "".
                if (acc.RoleIndex == (int)AccessibleRole.ListItem)
                {
                    string currPath = sbText.ToString();
                    string exeName = acc.Name;
                    if (!string.IsNullOrEmpty(exeName) && exeName.EndsWith(".exe"))
                        return Path.Combine(currPath.Substring(4), exeName);
                }
            }

            return "";
        }

        /// <summary>
        /// Maps a desktop icon to a file. It checks the user desktop, then the common desktop, for
        /// the icon name plus ".lnk", or the name as is when it already ends in ".lnk". The first
        /// shortcut that exists is loaded and its target Path returned. For example, "Editor"
        /// checks Desktop\Editor.lnk and then the common Desktop\Editor.lnk.
        /// </summary>
        private string ExeFileFromDesktop()
        {
            if (_accObject != null && _accObject.RoleIndex == (int)AccessibleRole.ListItem)
            {
                string lnkName = _accObject.Name;
                string pathUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), lnkName);
                string pathPublic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), lnkName);
                foreach (var path in new[] { pathUser, pathPublic })
                {
                    StringBuilder sbPath = new StringBuilder(path);
                    if (!lnkName.EndsWith(".lnk"))
                        sbPath.Append(".lnk");
                    if (File.Exists(sbPath.ToString()))
                    {
                        WindowsShortcut windowsShortcut = new WindowsShortcut();
                        windowsShortcut.Load(sbPath.ToString());
                        return windowsShortcut.Path;
                    }
                }

                // With no shortcut found, a name ending in ".exe" is returned as a direct path
                // when that file exists on either desktop, user first. Otherwise the result is "".
                if (lnkName.EndsWith(".exe"))
                {
                    if (File.Exists(pathUser))
                        return pathUser;
                    if (File.Exists(pathPublic))
                        return pathPublic;
                }
            }
            return "";
        }
        #endregion
    }
}
