/*
 * Abstract base for a captured UI element, with static helpers that classify a window into a
 * recording framework and build the matching subclass. GetWindowFramework collects class names
 * from the window, its root owner and up to three parents. It matches them against wildcard class
 * lists in a fixed order (browser, then support modules, then UIA) and falls back to
 * DefaultFramework. Its int result is either a named framework or RecordFramework.Support plus an
 * index into SupportObject.Modules. FromPoint and FromSelector turn that int into a concrete
 * object. Subclasses supply selectors, regions and tree navigation, while Active and ScreenShot
 * are shared defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using EltaRen;

namespace ServerPlugins
{
    public abstract class RecordObject
    {
        const string CLASS_NAME = "RecordObject";
        public const int MAX_TREE_DEEPTH = 50;
        /// <summary>
        /// Reassigned whenever SwitchMode is set, so set the mode rather than this field to keep
        /// the two consistent.
        /// </summary>
        public static RecordFramework DefaultFramework = RecordFramework.Desktop;
        private static FrameworkSwitchMode _switchMode = FrameworkSwitchMode.Efficient;
        /// <summary>
        /// Static initializers run in text order, so _switchMode is already Efficient here and this
        /// starts as Desktop; GetWindowFramework overwrites it with each result it returns.
        /// </summary>
        private static int _lastFramework = (int)(FrameworkSwitchMode.Efficient == SwitchMode ? RecordFramework.Desktop : RecordFramework.DesktopUIA);
        
        /// <summary>
        /// 切换Selector获取策略
        /// </summary>
        public static FrameworkSwitchMode SwitchMode {
            get { return _switchMode; }
            // Efficient and Speed both use Desktop as the default; any other mode uses DesktopUIA.
            set { _switchMode = value; DefaultFramework = (FrameworkSwitchMode.Efficient == SwitchMode || FrameworkSwitchMode.Speed == SwitchMode)
                    ? RecordFramework.Desktop
                    : RecordFramework.DesktopUIA;
            }
        }
        
        /// <summary>
        /// 获取窗体所属框架
        /// </summary>
        /// <param name="hWnd">窗体句柄</param>
        /// <returns></returns>
        public static int GetWindowFramework(IntPtr hWnd)
        {
            // Class-name inspection happens only in Efficient mode; every other mode returns the
            // default directly without touching the window.
            if (FrameworkSwitchMode.Efficient != SwitchMode)
            {
                return (int)DefaultFramework;
            }

            // A 256-character buffer means class names longer than 255 characters are truncated
            // before matching.
            var sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            List<string> owner_classes = new List<string>() { sb.ToString() };
            var hRootWnd = User32.GetAncestor(hWnd, (uint)AncestorFlags.GetRootOwner);
            if (hRootWnd != hWnd)
            {
                var sbRootClass = new StringBuilder(256);
                User32.GetClassName(hRootWnd, sbRootClass, 256);
                owner_classes.Add(sbRootClass.ToString());
                var hTempWnd = User32.GetParent(hWnd);
                // Walks at most three parents up from the window, stopping at a null handle or at
                // the root owner, which is already in the list.
                for (var i = 0; i < 3; i++)
                {
                    if (hTempWnd == IntPtr.Zero || hTempWnd == hRootWnd)
                    {
                        break;
                    }

                    var sbParentClass = new StringBuilder(256);
                    User32.GetClassName(hTempWnd, sbParentClass, 256);
                    owner_classes.Add(sbParentClass.ToString());
                    hTempWnd = User32.GetParent(hTempWnd);
                }
            }

            foreach (var cls in BrowserIEObject.KeyClasses)
            {
                // Turns a wildcard class into a regex anchored only at the start: "Abc*" becomes
                // "^Abc.*" and "?" matches one character. With no end anchor, a plain "Abc" also
                // matches "AbcDef".
                var reg = "^" + Regex.Escape(cls).Replace(@"\*", ".*").Replace(@"\?", ".");
                if (owner_classes.Exists((a) => { return Regex.IsMatch(a, reg); }))
                {
                    // Browser classes are tested first, so they win over support modules and UIA
                    // classes for the same window.
                    return (_lastFramework = (int)RecordFramework.Browser);
                }
            }

            int pid;
            User32.GetWindowThreadProcessId(hWnd, out pid);
            var process_name = DesktopUtils.GetProcessName(pid);
            for (var i = 0; i < SupportObject.Modules.Count; ++i)
            {
                // ProcessFilter is split on commas and compared exactly and case-sensitively; the
                // parts are not trimmed, so a space after a comma stops that name from matching.
                if (SupportObject.Modules[i].ProcessFilter.Split(',').Contains(process_name))
                {
                    foreach (var cls in SupportObject.Modules[i].KeyClasses)
                    {
                        var reg = "^" + Regex.Escape(cls).Replace(@"\*", ".*").Replace(@"\?", ".");
                        if (owner_classes.Exists((a) => { return Regex.IsMatch(a, reg); }))
                        {
                            // Encodes the module index as an offset: the third module (i = 2)
                            // yields Support + 2, which FromPoint and FromSelector decode by
                            // subtracting Support.
                            return (_lastFramework = i + (int)RecordFramework.Support);
                        }
                    }
                }
            }

            foreach (var cls in DesktopUIAObject.KeyClasses)
            {
                var reg = "^" + Regex.Escape(cls).Replace(@"\*", ".*").Replace(@"\?", ".");
                if (owner_classes.Exists((a) => { return Regex.IsMatch(a, reg); }))
                {
                    return (_lastFramework = (int)RecordFramework.DesktopUIA);
                }
            }

            // No list matched, so the mode's default is returned and remembered.
            return (_lastFramework = (int)DefaultFramework);
        }
        
        /// <summary>
        /// 生成窗体Selector
        /// </summary>
        /// <param name="hWnd">窗体句柄</param>
        /// <param name="hMain">主窗体句柄</param>
        /// <returns></returns>
        public static JObject GetWindowSelector(IntPtr hWnd, IntPtr? hMain = null)
        {
            // A null and a zero hMain both lead to deriving the main window from hWnd.
            var hMainWnd = (hMain == null ? IntPtr.Zero : (IntPtr)hMain);
            if (hMainWnd == IntPtr.Zero)
            {
                hMainWnd = User32.GetAncestor(hWnd, (uint)AncestorFlags.GetRootOwner);
                var hRootWnd = User32.GetAncestor(hWnd, (uint)AncestorFlags.GetRoot);
                // The root window replaces the root owner only when it differs and appears among
                // the desktop's children found by FindChildren.
                if ((hRootWnd != hMainWnd) && (DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*").Contains(hRootWnd)))
                {
                    hMainWnd = hRootWnd;
                }
            }
            var jWindowSelector = new JArray();
            var jWindow = new JObject(); // WindowA
            var sbClass = new StringBuilder(256);
            User32.GetClassName(hMainWnd, sbClass, 256);
            var sbTitle = new StringBuilder(256);
            User32.GetWindowText(hMainWnd, sbTitle, 256);
            var cls = sbClass.ToString();
            var title = sbTitle.ToString();
            jWindow["cls"] = cls;
            // An empty title is left out so the selector carries only class and process.
            if (!String.IsNullOrEmpty(title))
            {
                jWindow["title"] = title;
            }
            int processId;
            User32.GetWindowThreadProcessId(hMainWnd, out processId);
            jWindow["app"] = DesktopUtils.GetProcessName(processId);
            jWindowSelector.Add(jWindow);
            // The result has the shape {"wnd":[{"cls":…, "title":…, "app":…}]} with a single
            // window entry.
            var jSelector = new JObject()
            {
                ["wnd"] = jWindowSelector
            };
            return jSelector;
        }
        
        public static RecordObject FromPoint(int X, int Y, int X0, int Y0, int framework = (int)RecordFramework.Desktop)
        {
            switch (framework)
            {
                case (int)RecordFramework.Desktop:
                    return new DesktopObject(X, Y, X0, Y0);
                case (int)RecordFramework.DesktopUIA:
                    return new DesktopUIAObject(X, Y, X0, Y0);
                case (int)RecordFramework.Browser:
                    return new BrowserIEObject(X, Y, X0, Y0);
                default:
                    // Any value other than the three named frameworks is treated as a support
                    // module index; a value outside the module list makes the list indexer throw.
                    return new SupportObject(SupportObject.Modules[framework - (int)RecordFramework.Support], X, Y, X0, Y0);
            }
        }
        
        /// <summary>
        /// 通过Selector捕获对应窗口元素
        /// </summary>
        /// <param name="jSelector">Selector</param>
        /// <returns></returns>
        public static RecordObject FromSelector(JObject jSelector)
        {
            // A selector that matches no window returns null before any framework detection.
            var hWnd = DesktopUtils.MatchWindow(jSelector);
            if (IntPtr.Zero == hWnd)
            {
                return null;
            }
            var framework = GetWindowFramework(hWnd);
            // Exceptions from subclass constructors are logged and turned into a null result.
            try
            {
                switch (framework)
                {
                    case (int)RecordFramework.Desktop:
                        return new DesktopObject(hWnd, jSelector);
                    case (int)RecordFramework.DesktopUIA:
                        return new DesktopUIAObject(hWnd, jSelector);
                    case (int)RecordFramework.Browser:
                        return new BrowserIEObject(hWnd, jSelector);
                    default:
                        return new SupportObject(SupportObject.Modules[framework - (int)RecordFramework.Support], hWnd, jSelector);
                }
            } 
            catch(Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
            }
            return null;
        }
        public abstract JObject Selector {
            get;
        }
        public abstract JObject WindowSelector {
            get;
        }
        public abstract JArray Items {
            get;
        }
        public abstract string Content {
            get;
        }
        public abstract string ApplicationPath {
            get;
        }
        public abstract string ProcessName {
            get;
        }
        public abstract IntPtr WindowHandle {
            get;
        }
        public abstract Rect WindowRegion {
            get;
        }
        public abstract Rect SelectedRegion {
            get;
        }
        public abstract Rect NodeRegion {
            get;
        }
        public abstract IntPtr NodeHandle {
            get;
        }
        public abstract string NodeName {
            get;
        }
        public abstract string NodeType {
            get;
        }
        public abstract List<RecordObject> Children {
            get;
        }
        public abstract List<RecordObject> Ancestors {
            get;
        }
        public abstract JObject GetAttributeMap(bool bGetAll);
        public abstract JObject RebuildSelector(JObject jSelector);
        public abstract bool Validate(JObject jSelector);
        public abstract JObject GetSelectorWithAnchor(RecordObject anchor);
        public virtual void Active()
        {
            // A minimized window is only restored, with a 100 ms pause for it to appear; the
            // z-order step below runs only for a visible window that is not in the foreground.
            if (User32.IsIconic(WindowHandle))
            {
                User32.ShowWindow(WindowHandle, (int)ShowWindowType.SW_RESTORE);
                Thread.Sleep(100);
            }
            else if (User32.GetForegroundWindow() != WindowHandle)
            {
                // -1 and -2 are the Win32 HWND_TOPMOST and HWND_NOTOPMOST insert-after values.
                IntPtr hWndTopMost = new IntPtr(-1);
                IntPtr hWndNoTopMost = new IntPtr(-2);
                long topMostStyle = (long)WindowExStyles.WS_EX_TOPMOST;
                long exStyle = (long)User32.GetWindowLongPtr(WindowHandle, (int)WindowLongIndex.GWL_EXSTYLE);
                User32.SetWindowPos(WindowHandle, hWndTopMost, 0, 0, 0, 0,
                        (uint)SetWindowPosFlags.SWP_NOSIZE | (uint)SetWindowPosFlags.SWP_NOMOVE);
                // Making the window topmost raises it above others. If it was not topmost before,
                // the flag is cleared again, so the window ends on top but keeps its original
                // topmost state. The NOSIZE and NOMOVE flags stop the zero sizes and positions
                // from being applied.
                if ((topMostStyle & exStyle) != topMostStyle)
                {
                    User32.SetWindowPos(WindowHandle, hWndNoTopMost, 0, 0, 0, 0,
                        (uint)SetWindowPosFlags.SWP_NOSIZE | (uint)SetWindowPosFlags.SWP_NOMOVE);
                }
            }
        }
        public virtual bool ScreenShot(string capSavePath, Rect targetRegion)
        {
            try {
                // A missing path or empty region returns false without capturing.
                if(String.IsNullOrEmpty(capSavePath) || targetRegion == Rect.Empty) {
                    return false;
                }
                var path = Path.GetDirectoryName(capSavePath);
                if(!String.IsNullOrEmpty(path) && !Directory.Exists(path)) 
                    Directory.CreateDirectory(path);
                var name = Path.GetFileName(capSavePath);
                // A path that ends in a directory separator has no file name, so the image is
                // saved there as "0.png".
                if(String.IsNullOrEmpty(name)) name = "0.png";
                // Region width and height are truncated to whole pixels for the bitmap size.
                using(var bitmap = new Bitmap((int)targetRegion.Width, (int)targetRegion.Height)) {
                    using(var gBitmap = Graphics.FromImage(bitmap)) {
                        gBitmap.CompositingQuality = CompositingQuality.HighQuality;    
                        // A Graphics from a zero window handle draws on the whole screen;
                        // CaptureBlt also copies layered windows, and the source offset is the
                        // region's top-left screen position.
                        var gScreen = Graphics.FromHwnd(IntPtr.Zero);
                        var hScreenDc = gScreen.GetHdc();
                        Gdi32.BitBlt(gBitmap.GetHdc(), 0, 0, (int)targetRegion.Width, (int)targetRegion.Height, hScreenDc, (int)targetRegion.Left, (int)targetRegion.Top, (int)(System.Drawing.CopyPixelOperation.SourceCopy | System.Drawing.CopyPixelOperation.CaptureBlt));
                        gBitmap.ReleaseHdc();
                        gScreen.ReleaseHdc();
                        gScreen.Dispose();
                    }
                    // The image format follows the file extension, not the bitmap contents.
                    bitmap.Save(Path.Combine(path, name), GuessImageFormat(name));
                }
            } catch(Exception e) {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return false;
            }
            return true;
        }
        public static ImageFormat GuessImageFormat(string name) {
            // Lower-casing makes the match case-insensitive; unrecognized extensions such as
            // ".tif", and names with no extension, fall back to PNG.
            var extension = Path.GetExtension(name).ToLower();
            if(extension == ".bmp") return ImageFormat.Bmp;
            if(extension == ".jpg" || extension == ".jpeg") return ImageFormat.Jpeg;
            if(extension == ".tiff") return ImageFormat.Tiff;
            if(extension == ".gif") return ImageFormat.Gif;
            return ImageFormat.Png;
        }
    }
}
