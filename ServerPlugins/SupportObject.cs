using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using EltaRen;
using UIRobotCore;

namespace ServerPlugins
{
    /// <summary>
    /// An element that a support module serves inside one window, named by that window and the
    /// module's cache id, as BrowserIEObject is for IEPort. Every query goes to the module.
    /// </summary>
    public class SupportObject : RecordObject
    {
        const string CLASS_NAME = "SupportObject";

        /// <summary>
        /// The modules configured in support\&lt;name&gt;\config.json below the working directory, as
        /// UIRobotCore loads them; RecordFramework.Support + i stands for Modules[i].
        /// </summary>
        public static List<SupportModule> Modules = UIRobotPluginTemplateElement._pluginModules;

        private SupportModule _module;
        private IntPtr _currentHandle;
        private string _customId;
        private Rect _regionRect = Rect.Empty;

        /// <summary>
        /// The element at (X, Y); a move of more than 3 pixels from (X0, Y0) also records the
        /// dragged region.
        /// </summary>
        public SupportObject(SupportModule module, int X, int Y, int X0, int Y0)
        {
            if (Math.Abs(X - X0) > 3 || Math.Abs(Y - Y0) > 3)
            {
                _regionRect = new Rect(new Point(X0, Y0), new Point(X, Y));
            }
            _module = module;
            _currentHandle = User32.WindowFromPhysicalPoint(new User32.POINT(X, Y));
            _customId = module.ElementCacheIdFromPoint(_currentHandle, X, Y, X0, Y0);
        }

        /// <summary>
        /// The element that the selector names in the window hWnd; none throws.
        /// </summary>
        public SupportObject(SupportModule module, IntPtr hWnd, JObject jSelector)
            : this(module, hWnd, module.ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(jSelector)))
        {
            if (string.IsNullOrEmpty(_customId))
            {
                throw new ReportableException("Element not found", ErrorCode.ITEM_NOT_FOUND);
            }
        }

        private SupportObject(SupportModule module, IntPtr hWnd, string customId)
        {
            _module = module;
            _currentHandle = hWnd;
            _customId = customId;
        }

        public override JObject Selector
        {
            get { return WithWindow(Parse(_module.GetElementSelector(_currentHandle, _customId)) ?? new JObject()); }
        }

        /// <summary>
        /// A module's selector names the element within the window only: the window's part is
        /// added for finding it again from the desktop.
        /// </summary>
        private JObject WithWindow(JObject selector)
        {
            if (selector != null && selector["wnd"] == null)
            {
                selector["wnd"] = WindowSelector["wnd"];
            }
            return selector;
        }

        public override JObject WindowSelector
        {
            get { return GetWindowSelector(_currentHandle); }
        }

        public override JArray Items
        {
            get { return Parse(_module.GetElementItems(_currentHandle, _customId))?["items"] as JArray; }
        }

        public override string Content
        {
            get { return (string)Parse(_module.GetElementValue(_currentHandle, _customId))?["value"]; }
        }

        public override string ApplicationPath
        {
            get
            {
                User32.GetWindowThreadProcessId(WindowHandle, out int processId);
                return DesktopUtils.GetProcessExecutablePath(processId);
            }
        }

        public override string ProcessName
        {
            get
            {
                User32.GetWindowThreadProcessId(WindowHandle, out int processId);
                return DesktopUtils.GetProcessName(processId);
            }
        }

        public override IntPtr WindowHandle
        {
            get { return User32.GetAncestor(_currentHandle, (uint)AncestorFlags.GetRootOwner); }
        }

        public override Rect WindowRegion
        {
            get { return WindowRect(WindowHandle); }
        }

        private static Rect WindowRect(IntPtr hWnd)
        {
            User32.RECT rect = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rect);
            return new Rect(rect.left, rect.top, rect.Width, rect.Height);
        }

        public override Rect SelectedRegion
        {
            get { return _regionRect; }
        }

        /// <summary>
        /// The module's rectangle {x, y, width, height}, else the whole window's.
        /// </summary>
        public override Rect NodeRegion
        {
            get
            {
                JObject rect = Parse(_module.GetRectangleFromElem(_currentHandle, _customId));
                if (rect != null && rect["width"] != null)
                {
                    return new Rect((int)rect["x"], (int)rect["y"], (int)rect["width"], (int)rect["height"]);
                }
                return WindowRect(_currentHandle);
            }
        }

        public override IntPtr NodeHandle
        {
            get { return _currentHandle; }
        }

        public override string NodeName
        {
            get { return (string)Parse(_module.GetElementNodeName(_currentHandle, _customId))?["name"] ?? _module.Name; }
        }

        public override string NodeType
        {
            get { return _module.Name; }
        }

        public override List<RecordObject> Children
        {
            get
            {
                var children = new List<RecordObject>();
                if (Parse(_module.GetElementChildren(_currentHandle, _customId))?["children"] is JArray ids)
                {
                    foreach (string id in ids)
                    {
                        children.Add(new SupportObject(_module, _currentHandle, id));
                    }
                }
                return children;
            }
        }

        /// <summary>
        /// This element first, then its parents as the module gives them, nearest first.
        /// </summary>
        public override List<RecordObject> Ancestors
        {
            get
            {
                var ancestors = new List<RecordObject>();
                for (string id = _customId; !string.IsNullOrEmpty(id) && ancestors.Count < MAX_TREE_DEEPTH; id = _module.GetElementParentId(_currentHandle, id))
                {
                    ancestors.Add(new SupportObject(_module, _currentHandle, id));
                }
                return ancestors;
            }
        }

        public override JObject GetAttributeMap(bool bGetAll)
        {
            return Parse(_module.GetElementAttributeMap(_currentHandle, _customId, bGetAll)) ?? new JObject();
        }

        public override JObject RebuildSelector(JObject jSelector)
        {
            return WithWindow(Parse(_module.RebuildSelector(_currentHandle, _customId, JsonConvert.SerializeObject(jSelector))));
        }

        /// <summary>
        /// The module must find this same element by the selector, in this element's window; a
        /// window part, when the selector has one, must lead to that window.
        /// </summary>
        public override bool Validate(JObject jSelector)
        {
            if (jSelector["wnd"] != null && DesktopUtils.MatchWindow(jSelector) != _currentHandle)
                return false;
            string customId = _module.ElementCacheIdFromSelector(_currentHandle, JsonConvert.SerializeObject(jSelector));
            return !string.IsNullOrEmpty(customId) && _module.IsSameElement(_currentHandle, _customId, customId);
        }

        public override JObject GetSelectorWithAnchor(RecordObject anchor)
        {
            if (anchor is SupportObject other && other._module == _module)
            {
                JObject selector = WithWindow(Parse(_module.GetElementSelectorWithAnchor(_currentHandle, _customId, other._customId)));
                if (selector != null)
                    return selector;
            }
            return Selector;
        }

        public override bool Equals(object obj)
        {
            return obj is SupportObject other && other._module == _module && other._currentHandle == _currentHandle
                && (other._customId == _customId || _module.IsSameElement(_currentHandle, _customId, other._customId));
        }

        public override int GetHashCode()
        {
            return _currentHandle.GetHashCode();
        }

        /// <summary>
        /// A module's answer as JSON; null when it gave none or no object.
        /// </summary>
        private static JObject Parse(string answer)
        {
            try
            {
                return string.IsNullOrEmpty(answer) ? null : JObject.Parse(answer);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return null;
            }
        }
    }
}
