/*
 * Wraps one UI Automation element on the desktop, chosen by a screen point or drag, by an existing
 * element, by a window handle, or by replaying a JSON selector, and records its native handle,
 * top-level window, process name and process id. Each constructor first settles the element, then
 * finds the nearest native window handle, then the top-level window through GetAncestor, and
 * finally the process that owns that window. Selector turns the element into a JSON object with a
 * "wnd" array and an optional "ctrl" array. The constructor taking a selector and Validate walk
 * such a "ctrl" array back to an element. The remaining properties read text, list items, bounds
 * and related elements from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Automation;

using Newtonsoft.Json.Linq;

using EltaRen;

using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Runtime.Remoting.Messaging;

using static EltaRen.User32;
using static EltaRen.Native;

namespace ServerPlugins
{
    /// <summary>
    /// Recordable object backed by an AutomationElement; every instance holds the element plus the
    /// handles and process data derived from it at construction.
    /// </summary>
    class DesktopUIAObject : RecordObject
    {
        /// <summary>
        /// Tag passed to the logger by Selector and Content.
        /// </summary>
        private const string CLASS_NAME = "DesktopUIAObject";

        /// <summary>
        /// Top-level window used for the process lookup, WindowHandle, WindowRegion and NodeName;
        /// starts as the root owner and may be replaced by the root window.
        /// </summary>
        private IntPtr _mainWindowHandle = System.IntPtr.Zero;
        /// <summary>
        /// Native handle of the element, or of its nearest ancestor that has one; Equals and
        /// Validate compare against it.
        /// </summary>
        private IntPtr _currentHandle = System.IntPtr.Zero;
        private string _processName = "";
        private Int32 _processId = 0;
        /// <summary>
        /// The element every property reads; it is replaced step by step while the constructors
        /// resolve a point or a selector.
        /// </summary>
        private AutomationElement _element;

        /// <summary>
        /// Set only by the point constructor; no other member reads them.
        /// </summary>
        private int _X = 0;
        private int _Y = 0;
        /// <summary>
        /// Loaded once, when the type is first initialized; it stays an empty array if the file
        /// cannot be read or parsed.
        /// </summary>
        public static string[] KeyClasses = LoadUIAClasses();
        /// <summary>
        /// Stays Empty unless the point constructor sees a drag longer than 3 pixels on either
        /// axis.
        /// </summary>
        private System.Windows.Rect _regionRect = System.Windows.Rect.Empty;

        static private string[] LoadUIAClasses()
        {
            try
            {
                // Relative path, so it resolves against the process's current directory, not the
                // executable's folder.
                string strNode = File.ReadAllText(@".\support\uia.json", System.Text.Encoding.UTF8);
                JObject jdatas = JObject.Parse(strNode);
                // Expects a "key_classes" array of strings; a missing key or a bad value throws,
                // and the catch below falls through to the empty array.
                return jdatas["key_classes"].ToObject<List<string>>().ToArray();
            }
            catch (Exception ex) { }
            // Empty result when loading failed, so callers never get null.
            return new string[] { };
        }

        /// <summary>
        /// (X, Y) is the point where the pick ends and (X0, Y0) is where it started; (-1, -1) as
        /// the end point selects the keyboard-focused element instead of hit testing.
        /// </summary>
        public DesktopUIAObject(int X, int Y, int X0, int Y0)
        {
            _X = X;
            _Y = Y;

            _regionRect = System.Windows.Rect.Empty;
            // A drag counts only beyond 3 pixels: start (100,100) and end (102,103) give no
            // region, while end (110,103) gives the rect from (100,100) to (110,103). Rect(Point,
            // Point) spans both points, so the drag direction does not matter.
            if (Math.Abs(_X - X0) > 3 || Math.Abs(_Y - Y0) > 3)
            {
                Point p1 = new Point(X0, Y0), p2 = new Point(_X, _Y);
                _regionRect = new System.Windows.Rect(p1, p2);
            }

            POINT origin = new POINT(_X, _Y);
            if (_X == -1 && _Y == -1)
            {
                _element = AutomationElement.FocusedElement;
            }
            else
            {
                // Window under the point in physical coordinates, used as the search root if the
                // hit test below is not trusted.
                var hWnd = WindowFromPhysicalPoint(origin);
                // Runs on that window before FromPoint, so the hit test sees the window after this
                // call.
                ChromiumAccessibility.TriggerAccessibility(hWnd);
                _element = AutomationElement.FromPoint(origin.Conv<Point>());

                // The hit test result is rejected when its bounds are empty or do not contain the
                // point; the manual search below then picks an element under the point.
                bool bFindInRect = _element.Current.BoundingRectangle == Rect.Empty;
                if (!bFindInRect)
                {
                    bFindInRect = !_element.Current.BoundingRectangle.Contains(X, Y);
                }
                // 계산기 - 창의 최소화 버튼에서 AutomationElement.FromPoint 호출 시 제대로 된 UWP APP을 얻을 수 없음
                if (bFindInRect)
                {
                    AutomationElement rootElement = null;
                    try
                    {
                        // FromHandle can throw for this window, so the fallback scans the whole
                        // desktop tree for an element whose NativeWindowHandle equals hWnd.
                        rootElement = AutomationElement.FromHandle(hWnd);
                    }
                    catch (System.Exception ex0)
                    {
                        rootElement = AutomationElement.RootElement.FindFirst(
                            TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.NativeWindowHandleProperty, (int)hWnd)
                            );
                    }
                    // Get the element that is at the X,Y coordinates.
                     List<AutomationElement> eles = rootElement.FindAll(
                     TreeScope.Subtree, new PropertyCondition(AutomationElement.IsOffscreenProperty, false)
                     )
                      .OfType<AutomationElement>()
                      .Where((e) => e.Current.BoundingRectangle.Contains(X, Y))
                      .ToList();

                    // Start values larger than any expected control size, so the first element
                    // with real bounds is taken.
                    int minWidth = 9999, minHeight = 9999;

                    // The root stays the result when no on-screen element under the point has
                    // non-empty bounds.
                    _element = rootElement;
                    foreach (var ele in eles)
                    {
                        try
                        {
                            Rect rcBounds = ele.Current.BoundingRectangle;
                            if (rcBounds != Rect.Empty)
                            {
                                // Takes an element only when both width and height are no larger
                                // than the current best. Example: 200x50 is taken, 100x80 is
                                // skipped because 80 > 50, and 30x20 is taken. With <= a later
                                // element of equal size wins.
                                if ((int)rcBounds.Width <= minWidth && (int)rcBounds.Height <= minHeight)
                                { 
                                    minWidth = (int)rcBounds.Width;
                                    minHeight = (int)rcBounds.Height;
                                    _element = ele;
                                }
                            }
                        } catch {
                            // Elements whose properties cannot be read are skipped instead of
                            // ending the search.
                            continue;
                        }
                    }
                }
            }

            // C# 에서 peek element
            if (_regionRect != Rect.Empty)
            {
                try
                {
                    // Climbs the raw view until the element's bounds contain the drag start (X0,
                    // Y0), so a drag selects the smallest ancestor that also covers its start
                    // point.
                    TreeWalker walker = TreeWalker.RawViewWalker;

                    // 현재 요소가 영역보다 크다면 부모 요소를 확인
                    while (_element != null && _element != AutomationElement.RootElement)
                    {
                        AutomationElement parent = walker.GetParent(_element);
                        // Stops just below the desktop root, so this loop never climbs up to the
                        // root itself.
                        if (parent == null || parent == AutomationElement.RootElement)
                            break;

                        Rect rcBounds = _element.Current.BoundingRectangle;
                        // Example: a button at (50,50,20,10) with the drag starting at (40,40)
                        // does not contain the start, so its parent is tried next.
                        if (rcBounds.Contains(X0, Y0))
                            break;

                        _element = parent;  // 부모로 조상 요소 변경
                    }
                }
                catch { }
            }

            // Elements without their own window report handle 0, which triggers the search below.
            _currentHandle = (IntPtr)_element.Current.NativeWindowHandle;
            if (_currentHandle == IntPtr.Zero)
            {
                try {
                    // Normalize with "handle is not 0" yields the element itself or its nearest
                    // ancestor that has a native window.
                    AutomationElement nativehandled = new TreeWalker(
                        new NotCondition(new PropertyCondition(AutomationElement.NativeWindowHandleProperty, 0))
                    ).Normalize(_element);
                    _currentHandle = (IntPtr)nativehandled.Current.NativeWindowHandle;
                }
                catch {
                    // If that walk throws, the handle comes from the window under the pick point
                    // instead.
                    _currentHandle = WindowFromPhysicalPoint(origin);
                }
            }

            // GA_ROOTOWNER follows both parents and owners, while GA_ROOT follows only parents;
            // the two differ for owned or hosted windows.
            _mainWindowHandle = GetAncestor(_currentHandle, (uint)GetAncestorFlags.GetRootOwner);
            var hAncestorWnd = GetAncestor(_currentHandle, (uint)GetAncestorFlags.GetRoot);
            // 계산기 GA_ROOTOWNER - ApplicationFrameHost(UWP - contained window)
            if (hAncestorWnd != _mainWindowHandle && DesktopUtils.FindChildren(GetDesktopWindow(), $"*") is List<IntPtr> hWnd_childList)
            {
                // The root window replaces the root owner only when it appears in the list
                // DesktopUtils.FindChildren returns for the desktop window.
                if (hWnd_childList.Contains(hAncestorWnd))
                    _mainWindowHandle = hAncestorWnd;
            }
            // The process comes from the top-level window, not from the element's own handle.
            GetWindowThreadProcessId(_mainWindowHandle, out int processID);
            _processName = DesktopUtils.GetProcessName(processID);
            _processId = processID;
        }

        /// <summary>
        /// Wraps an existing element; unlike the point constructor, a failure in the Normalize walk
        /// is not caught and reaches the caller.
        /// </summary>
        public DesktopUIAObject(AutomationElement ele)
        {
            _element = ele;
            _regionRect = System.Windows.Rect.Empty;

            _currentHandle = (IntPtr)_element.Current.NativeWindowHandle;
            if (_currentHandle == IntPtr.Zero)
            {
                AutomationElement nativehandled = new TreeWalker(
                    new NotCondition(new PropertyCondition(AutomationElement.NativeWindowHandleProperty, 0))
                ).Normalize(_element);
                _currentHandle = (IntPtr)nativehandled.Current.NativeWindowHandle;
            }
            _mainWindowHandle = GetAncestor(_currentHandle, (uint)GetAncestorFlags.GetRootOwner);
            var hAncestorWnd = GetAncestor(_currentHandle, (uint)GetAncestorFlags.GetRoot);
	        // 계산기 GA_ROOTOWNER - ApplicationFrameHost(UWP - contained window)
            if (hAncestorWnd != _mainWindowHandle && DesktopUtils.FindChildren(GetDesktopWindow(), $"*") is List<IntPtr> hWnd_childList)
            {
                if (hWnd_childList.Contains(hAncestorWnd))
                    _mainWindowHandle = hAncestorWnd;
            }

            GetWindowThreadProcessId(_mainWindowHandle, out int processID);
            _processName = DesktopUtils.GetProcessName(processID);
            _processId = processID;
        }

        /// <summary>
        /// FromHandle runs before the delegated constructor, so an exception it throws for the
        /// handle reaches the caller.
        /// </summary>
        public DesktopUIAObject(IntPtr hWnd) : this(AutomationElement.FromHandle(hWnd))
        {
        }

        /// <summary>
        /// Replays the "ctrl" part of a selector below an already matched window; each entry
        /// narrows the search from the element the previous entry matched.
        /// </summary>
        public DesktopUIAObject(IntPtr hWnd, JObject jSelector)
        {
            _regionRect = System.Windows.Rect.Empty;

            _currentHandle = hWnd;
            _mainWindowHandle = GetAncestor(_currentHandle, (uint)GetAncestorFlags.GetRootOwner);
            var hAncestorWnd = GetAncestor(_currentHandle, (uint)GetAncestorFlags.GetRoot);
            // 계산기 GA_ROOTOWNER - ApplicationFrameHost(UWP - contained window)
            if (hAncestorWnd != _mainWindowHandle && DesktopUtils.FindChildren(GetDesktopWindow(), $"*") is List<IntPtr> hWnd_childList)
            {
                if (hWnd_childList.Contains(hAncestorWnd))
                    _mainWindowHandle = hAncestorWnd;
            }

            // Starting element for the walk; with no "ctrl" key the object wraps the window
            // itself.
            _element = AutomationElement.FromHandle(_currentHandle);

            if (jSelector["ctrl"] is JToken jtoken)
            {
                JArray ctrls = (JArray)jtoken;

                for (int i = 0; i < ctrls.Count; ++i)
                {
                    // Entries without "cid" or "idx" use 0, which matches Selector leaving out a
                    // zero "idx".
                    int cid = (int?)ctrls[i]["cid"] ?? 0;
                    // Decode reverses the Encode that Selector applies to "aid" and "name".
                    string aid = Common.Decode((string)ctrls[i]["aid"]);
                    string name = Common.Decode((string)ctrls[i]["name"]);
                    string itemText = (string)ctrls[i]["text"];

                    int idx = (int?)ctrls[i]["idx"] ?? 0;

                    // Direct children are searched first; descendants are appended only when idx
                    // is past the children found. Example: idx 2 with one matching child indexes
                    // the combined list, so it lands on a descendant.
                    List<AutomationElement> childNodes = DesktopUtils.UIAControlFindChildren(_element, cid, name, aid);
                    if (idx >= childNodes.Count)
                        childNodes.AddRange(DesktopUtils.UIAControlFindDescendants(_element, cid, name, aid));

                    // Any entry without a match at its index ends construction with an exception.
                    if (childNodes.Count > 0 && idx < childNodes.Count)
                        _element = childNodes[idx];
                    else
                        throw new Exception("Not found");
                }
            }

            GetWindowThreadProcessId(_mainWindowHandle, out int processID);
            _processName = DesktopUtils.GetProcessName(processID);
            _processId = processID;
        }

        //JSelector(Object Tree) 얻기
        public override JObject Selector
        {
            // Builds {"wnd": [...], "ctrl": [...]}, with each array in reverse order of the lists
            // DesktopUtils returns; empty or zero attributes are left out.
            get
            {
                //자기 윈도우
                List<JObject> wndlist = new List<JObject>();
                //컨트롤(UIA-only)리스트
                List<JObject> ctrllist = new List<JObject>();
                //윈도우리스트
                //////////////////////////////////////////////////////////////////////////
                List<WindowDescription> wnds = DesktopUtils.GetWindowAttrList(_mainWindowHandle, _currentHandle);
                // Reverse walk; the last list entry becomes the first array item.
                for (int i = wnds.Count - 1; i >= 0; i--)
                {
                    WindowDescription wnd = wnds[i];

                    JObject jItem = new JObject();
                    // Only the first output item, the last list entry, carries the process name
                    // under "app".
                    if (i == wnds.Count - 1)
                        jItem["app"] = _processName;

                    if (!String.IsNullOrEmpty(wnd.cls))
                        jItem["cls"] = wnd.cls;

                    if (!String.IsNullOrEmpty(wnd.title))
                        jItem["title"] = wnd.title;

                    if (!String.IsNullOrEmpty(wnd.ctrlname))
                        jItem["ctrlname"] = Common.Encode(wnd.ctrlname);

                    // A control id of 0 or less is left out.
                    if (wnd.ctrlid > 0)
                        jItem["ctrlid"] = wnd.ctrlid;

                    if (!String.IsNullOrEmpty(wnd.aaname))
                        jItem["aaname"] = Common.Encode(wnd.aaname);

                    if (wnd.index > 0)
                        jItem["idx"] = wnd.index;

                    wndlist.Add(jItem);
                }
                //////////////////////////////////////////////////////////////////////////
                //컨트롤(UIA-only)리스트
                IntPtr currentWindow = IntPtr.Zero;
                // The window reported through the out parameter is not used.
                var ctrls = DesktopUtils.GetOldControlAttrList(_element, out currentWindow);
                for (int i = ctrls.Count - 1; i >= 0; i--)
                {
                    JObject jItem = new JObject();

                    OldControlDescription ctrl = ctrls[i];

                    // "cid" is always written, even when it is 0.
                    jItem["cid"] = ctrl.cid;

                    if (!String.IsNullOrEmpty(ctrl.autoId))
                        jItem["aid"] = Common.Encode(ctrl.autoId);

                    if (!String.IsNullOrEmpty(ctrl.name))
                        jItem["name"] = Common.Encode(ctrl.name);

                    // Index 0 is omitted because replay treats a missing "idx" as 0.
                    if (ctrl.index > 0)
                        jItem["idx"] = ctrl.index;

                    ctrllist.Add(jItem);
                }

                JObject selector = new JObject();

                JArray wndarray = new JArray();
                for (int i = 0; i < wndlist.Count; ++i)
                    wndarray.Add(wndlist[i]);
                selector["wnd"] = wndarray;

                // "ctrl" appears only when there is at least one control, so replay then stops at
                // the window.
                if (ctrllist.Count > 0)
                {
                    JArray ctrlarray = new JArray();
                    for (int i = 0; i < ctrllist.Count; ++i)
                        ctrlarray.Add(ctrllist[i]);
                    selector["ctrl"] = ctrlarray;
                }

                // Each computed selector is logged at info level.
                Logger.Instance.I(CLASS_NAME, selector.ToString());

                return selector;
            }
        }

        //JSelector(Object Tree) 중 앞에 2개만 얻기
        public override JObject WindowSelector
        {
            get
            {
                // Built by the base class from the element's handle and the top-level window.
                return GetWindowSelector(_currentHandle, _mainWindowHandle);
            }
        }

        /// <summary>
        /// List entries as names, or null when none are found or any lookup throws.
        /// </summary>
        public override JArray Items
        {
            get
            {
                JArray jresult = new JArray();

                try
                {
                    //List
                    PropertyCondition condition_listitem = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);

                    // An element that includes the expand/collapse pattern
                    Object patternObj = null;
                    // Expandable elements are opened and closed once before the ListItem search,
                    // which covers the element and all its descendants.
                    if (_element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out patternObj))
                    {
                        ExpandCollapsePattern expandCollapse = (patternObj as ExpandCollapsePattern);

                        expandCollapse.Expand();
                        expandCollapse.Collapse();

                        AutomationElementCollection items = _element.FindAll(TreeScope.Subtree, condition_listitem);
                        for (int i = 0; i < items.Count; i++)
                        {
                            jresult.Add(items[i].Current.Name);
                        }
                    }

                    // Second try when the first gave nothing: items of the element itself if it is
                    // a List, otherwise items next to it inside a List or ComboBox parent.
                    if (jresult.Count == 0)
                    {
                        //Combobox
                        AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(_element);

                        // A List element lists only its direct ListItem children.
                        if (_element.Current.ControlType == ControlType.List)
                        {
                            AutomationElementCollection items = _element.FindAll(TreeScope.Children, condition_listitem);
                            for (int i = 0; i < items.Count; i++)
                            {
                                jresult.Add(items[i].Current.Name);
                            }
                        }
                        else if (parent != null)
                        {
                            if (parent.Current.ControlType == ControlType.List || parent.Current.ControlType == ControlType.ComboBox)
                            {
                                AutomationElement container = parent;

                                // For a ComboBox parent the items are read from its List child; if
                                // it has none, FindFirst yields null and the exception is
                                // swallowed, so the result is null.
                                if (parent.Current.ControlType == ControlType.ComboBox)
                                {
                                    PropertyCondition condition_list = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List);
                                    container = parent.FindFirst(TreeScope.Children, condition_list);
                                }

                                AutomationElementCollection items = container.FindAll(TreeScope.Children, condition_listitem);

                                for (int i = 0; i < items.Count; i++)
                                {
                                    jresult.Add(items[i].Current.Name);
                                }
                            }
                        }
                    }

                    // An empty result becomes null rather than an empty array.
                    if (jresult.Count > 0)
                        return jresult;
                }
                catch (Exception ex)
                {
                }

                return null;
            }
        }

        public override string Content
        {
            get
            {
                try
                {
                    // An element that includes the Value pattern
                    Object patternObj = null;
                    // Order of preference: Value pattern, then Text pattern, then the element's
                    // Name.
                    if (_element.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                    {
                        ValuePattern valPattern = (patternObj as ValuePattern);
                        ValuePattern.ValuePatternInformation valInfo = valPattern.Current;

                        return valInfo.Value;
                    }
                    else if (_element.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                    {
                        TextPattern textPattern = (patternObj as TextPattern);

                        // A length of -1 returns the whole document text with no limit.
                        return textPattern.DocumentRange.GetText(-1);
                    }
                    else
                    {
                        return _element.Current.Name;
                    }
                }
                catch (ArgumentNullException ex)
                {
                    Console.WriteLine(ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Instance.I(CLASS_NAME, ex.ToString());
                }

                // Any failure yields an empty string; the error is printed or logged first.
                return "";
            }
        }

        public override string ApplicationPath
        {
            get
            {
                // Looked up from the stored process id on every read.
                return DesktopUtils.GetProcessExecutablePath(_processId);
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

        public override Rect WindowRegion
        {
            get
            {
                RECT rc = new RECT();
                GetWindowRect(_mainWindowHandle, ref rc);

                // Converts edge coordinates to position and size: left 10, top 20, right 110,
                // bottom 70 gives Rect(10, 20, 100, 50).
                return new Rect(rc.left, rc.top, rc.right - rc.left, rc.bottom - rc.top);
            }
        }

        public override Rect SelectedRegion
        {
            get
            {
                // Empty except for a drag pick with the point constructor.
                return _regionRect;
            }
        }

        public override Rect NodeRegion
        {
            get
            {
                // Queried live on each read, so it follows the element if it moves.
                return _element.Current.BoundingRectangle;
            }
        }

        public override IntPtr NodeHandle
        {
            get
            {
                return _currentHandle;
            }
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Only another DesktopUIAObject can be equal.
            if (!(obj is DesktopUIAObject)) //연산자는 비교불가
            {
                return false;
            }

            DesktopUIAObject other = obj as DesktopUIAObject;

            //UIA(hWnd + parser)
            if (_currentHandle != other._currentHandle)
            {
                return false;
            }

            // Equal when both wrap the same UIA element under the same native handle.
            return _element.Equals(other._element);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields that Equals compares.
            return _currentHandle.GetHashCode() ^ _element.GetHashCode();
        }

        //디버그 정보(클래스명 + 타이틀)
        public override string NodeName
        {
            get
            {
                // Class and title buffers hold 256 characters; longer values come back cut short.
                StringBuilder cls = new StringBuilder(256);
                GetClassName(_mainWindowHandle, cls, cls.Capacity);
                StringBuilder title = new StringBuilder(256);
                GetWindowText(_mainWindowHandle, title, title.Capacity);

                // For a top-level element the name is process plus title; otherwise it is the
                // top-level window's class plus title.
                if (_currentHandle == _mainWindowHandle)
                    return _processName + " " + title.ToString();

                return cls.ToString() + " " + title.ToString();
            }
        }

        //WPF등의 형태를 판별함
        public override string NodeType
        {
            get
            {
                // Every instance reports the same type.
                return "desktop";
            }
        }

        public ControlType Role
        {
            get
            {
                // Falls back to Window when no element is held.
                if (_element != null)
                    return _element.Current.ControlType;
                return ControlType.Window;
            }
        }
        public override List<RecordObject> Children
        {
            get
            {
                List<RecordObject> children = new List<RecordObject>();

                // 자식 직계 요소를 모두 찾아서 children에 추가합니다.
                foreach (AutomationElement child in _element.FindAll(TreeScope.Children, Condition.TrueCondition))
                {
                    // Each child goes through the element constructor, which also looks up its
                    // handles and process.
                    children.Add(new DesktopUIAObject(child));
                }

                return children;
            }
        }
        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> parents = new List<RecordObject>();

                // 자기 자신 + 조상 요소들을 찾아서 parents에 추가합니다.
                parents.Add(this);
                // The parents up to the desktop root, so the last entry wraps the root element.
                for (AutomationElement parent = TreeWalker.RawViewWalker.GetParent(_element); parent != null; parent = TreeWalker.RawViewWalker.GetParent(parent))
                {
                    parents.Add(new DesktopUIAObject(parent));
                }

                return parents;
            }
        }

        public override JObject GetAttributeMap(bool bGetAll)
        {
            JObject attrs = new JObject();
            // "cid" is the numeric ControlType id, the same value the selector replay matches on.
            attrs.Add("cid", _element.Current.ControlType.Id);
            if (!String.IsNullOrEmpty(_element.Current.AutomationId))
                attrs.Add("aid", _element.Current.AutomationId);
            if (!String.IsNullOrEmpty(_element.Current.Name))
                attrs.Add("name", _element.Current.Name);

            if (bGetAll)
            {
                // Handle as lowercase hex from its 32-bit value, for example "0x1a2b".
                attrs.Add("handle", "0x" + Convert.ToString((Int32)_currentHandle, 16));
                attrs.Add("app", _processName);
                attrs.Add("app_path", ApplicationPath);

                // Window style bits of the element's own handle, not of the top-level window.
                attrs.Add("style", "0x" + Convert.ToString((long)User32.GetWindowLongPtr(_currentHandle, (int)GETWINDOWLONG.GWL_STYLE), 16));
                attrs.Add("exstyle", "0x" + Convert.ToString((long)User32.GetWindowLongPtr(_currentHandle, (int)GETWINDOWLONG.GWL_EXSTYLE), 16));
                attrs.Add("pid", _processId);
            }

            return attrs;
        }

        //jSelector 재실행
        public override JObject RebuildSelector(JObject jSelector)
        {
            //////////////////////////////////////////////
            //Window
            //////////////////////////////////////////////
            return jSelector;
        }

        //연관성이 존재하는지 판별
        public override bool Validate(JObject jSelector)
        {
            //////////////////////////////////////////////
            //Window
            //////////////////////////////////////////////
            IntPtr hFindWnd = DesktopUtils.MatchWindow(jSelector);
            //자기 윈도우와 틀림
            if (hFindWnd == IntPtr.Zero || hFindWnd != _currentHandle)
                return false;

            //////////////////////////////////////////////
            //Control
            //////////////////////////////////////////////
            if (jSelector["ctrl"] is JToken jtoken)
            {
                // The control walk runs only when the first entry has no "role"; otherwise the
                // window check alone decides.
                JArray ctrls = (JArray)jtoken;

                if (ctrls[0]["role"] == null)
                {
                    AutomationElement rootElement = null;
                    try
                    {
                        // Same root lookup and fallback as the point constructor.
                        rootElement = AutomationElement.FromHandle(hFindWnd);
                    }
                    catch (System.Exception ex0)
                    {
                        rootElement = AutomationElement.RootElement.FindFirst(
                            TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.NativeWindowHandleProperty, (int)hFindWnd)
                            );
                    }

                    // Same walk as the selector constructor, but a miss returns false instead of
                    // throwing.
                    for (int i = 0; i < ctrls.Count; ++i)
                    {
                        int cid = (int?)ctrls[i]["cid"] ?? 0;
                        string aid = Common.Decode((string)ctrls[i]["aid"]);
                        string name = Common.Decode((string)ctrls[i]["name"]);
                        string itemText = (string)ctrls[i]["text"];

                        int idx = (int?)ctrls[i]["idx"] ?? 0;

                        List<AutomationElement> childNodes = DesktopUtils.UIAControlFindChildren(rootElement, cid, name, aid);
                        if (idx >= childNodes.Count)
                            childNodes.AddRange(DesktopUtils.UIAControlFindDescendants(rootElement, cid, name, aid));

                        if (childNodes.Count > 0 && idx < childNodes.Count)
                            rootElement = childNodes[idx];
                        else
                            return false;
                    }

                    // The walked path must end on this very element.
                    return _element.Equals(rootElement);
                }
            }

            // Reached when there is no "ctrl" array or its first entry has a "role".
            return true;
        }

        public override JObject GetSelectorWithAnchor(RecordObject anchor)
        {
            // The anchor is ignored; the full selector is returned.
            return Selector;
        }
    }
}
