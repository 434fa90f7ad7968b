/*
 * Wraps one desktop UI element and performs robot actions on it: mouse clicks and hovers, keyboard
 * input, text search, value, check and selection access, geometry, screenshots and selector
 * building. It reaches the element through UI Automation and, when a constructor is given one,
 * through an MSAA accessible object, and most methods take the MSAA branch whenever that object is
 * set. Live UIA bounds are preferred, with the bounds cached at construction as the fallback.
 * Actions that no pattern can do become a screen point handed to UIRobot's simulate-or-message
 * routines with the element's window handle. Selectors are JSON with a "wnd" window chain and an
 * optional "ctrl" control chain.
 */
using Accessibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using EltaRen;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Drawing;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Drawing.Size;
using SystemFonts = System.Drawing.SystemFonts;
using Condition = System.Windows.Automation.Condition;

namespace UIRobotCore
{
    public partial class UIRobotElement : IUIRobotElement, IDisposable
    {
        /// <summary>
        /// Tag passed to every Logger call in this class.
        /// </summary>
        private const string CLASS_NAME = "UIRobotElement";

        /// <summary>
        /// GetAncestor flag that walks the parent chain up to the root window; used for
        /// _mainWindowHandle and as the anchor of a selector.
        /// </summary>
        private const uint GA_ROOT = 2;

        /// <summary>
        /// GetAncestor flag that also follows owner links up to the root owner; only
        /// makeUIASelector uses it, to pick the window a selector starts from.
        /// </summary>
        private const uint GA_ROOTOWNER = 3;

        /// <summary>
        /// Bounds read once in the constructor; later reads use it when BoundingRectangle throws
        /// because the element is gone.
        /// </summary>
        private System.Windows.Rect _uiaLocation;

        /// <summary>
        /// Root window of _currentHandle; UiElementGetRect with "root" measures against its
        /// rectangle.
        /// </summary>
        private IntPtr _mainWindowHandle;

        /// <summary>
        /// Window that receives simulated and message input and whose rectangle turns screen
        /// coordinates into window coordinates for text reads.
        /// </summary>
        private IntPtr _currentHandle;

        /// <summary>
        /// Null for a UIA-only element. Dispose also sets it to null, after which methods take
        /// their UIA branches.
        /// </summary>
        private SystemAccessibleObject _accObject;

        /// <summary>
        /// MSAA bounds as given to the constructor; never refreshed, and used instead of UIA bounds
        /// wherever _accObject is set.
        /// </summary>
        private Rect _accLocation;

        private AutomationElement _uiaElement;

        /// <summary>
        /// The current handle is that of the element or of its nearest ancestor with a window, and
        /// the main window is that window's root. The bounds are kept for when the element can no
        /// longer be read.
        /// </summary>
        public UIRobotElement(AutomationElement ele)
        {
            _uiaElement = ele;
            _uiaLocation = ele.Current.BoundingRectangle;
            // Climbs the raw view until an element reports a nonzero native handle, so a
            // windowless button takes the handle of its nearest windowed ancestor. If no ancestor
            // has one, the loop ends at the tree top with the handle still zero.
            for (AutomationElement e = ele; e != null && _currentHandle == IntPtr.Zero; e = TreeWalker.RawViewWalker.GetParent(e))
                _currentHandle = (IntPtr)e.Current.NativeWindowHandle;
            // Found once here; GetMainHandle and the "root" mode of UiElementGetRect read it
            // later.
            _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOT);
        }

        /// <summary>
        /// Builds the UIA side first through the other constructor, then adds the MSAA object and
        /// its bounds.
        /// </summary>
        public UIRobotElement(AutomationElement ele, Accessibility.IAccessible iAcc, object childId, Rect loc) : this(ele)
        {
            // A null childId becomes 0, which addresses the accessible object itself rather than
            // one of its simple children.
            _accObject = new SystemAccessibleObject(iAcc, (int)(childId ?? 0));
            _accLocation = loc;

            if (_accObject != null)
                do
                {
                    try
                    {
                        // Polls every 500 ms while bit 0x0800 of State is set, which the log below
                        // reports as busy. The loop ends only when that bit is clear or reading
                        // State throws; the exception is printed and construction finishes.
                        if ((_accObject.State & 0x0800) != 0x0800)
                            break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        break;
                    }

                    Logger.Instance.D(CLASS_NAME, "iAcc busy");
                    Thread.Sleep(500);
                }
                while (true);
        }

        /// <summary>
        /// Makes Dispose work run once even if Dispose and the finalizer both reach it.
        /// </summary>
        private bool _isDisposed = false;

        public void Dispose()
        {
            // The finalizer is suppressed after a full dispose, so Dispose(false) never follows
            // it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called with false from the finalizer, where only the flag is set and _accObject is left
        /// alone.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_accObject != null)
                    {
                        _accObject.Dispose();
                    }
                    // Cleared so later calls see no MSAA object and take their UIA branches.
                    _accObject = null;
                }

                _isDisposed = true;
            }
        }

        ~UIRobotElement()
        {
            // Finalizer path: no managed objects are touched.
            Dispose(false);
        }

        /// <summary>
        /// Get Valid(Current) window hwnd.
        /// </summary>
        public int GetValidHandle()
        {
            // Returns the handle found by the constructor, which is zero when no ancestor had a
            // window.
            return (int)_currentHandle;
        }

        /// <summary>
        /// Get window hwnd of root.
        /// </summary>
        public int GetMainHandle()
        {
            return (int)_mainWindowHandle;
        }

        /// <summary>
        /// Builds a selector JSON string. A window chain runs from the chosen anchor window down to
        /// the window holding the element; a control chain comes from the MSAA object if given,
        /// otherwise from the UIA ancestry inside that window. TextFind, UiElementGetChildren and
        /// UiElementGetAncestor also call it with other elements or accessible objects.
        /// </summary>
        private static string makeUIASelector(AutomationElement uiaEle, SystemAccessibleObject accObj = null)
        {
            IntPtr hwnd;
            // Besides the UIA control chain, returns through hwnd the window that holds the
            // element; the window chain and the MSAA control chain are both built from hwnd.
            List<OldControlDescription> oldList = DesktopUtils.GetOldControlAttrList(uiaEle, out hwnd);

            // The root owner is kept only when it is not visible. For example, if a dialog's root
            // owner is a visible main frame, the anchor becomes the dialog's own root window, but
            // a hidden owner stays the anchor.
            IntPtr mainWindow = User32.GetAncestor(hwnd, GA_ROOTOWNER);
            if (User32.IsWindowVisible(mainWindow))
                mainWindow = User32.GetAncestor(hwnd, GA_ROOT);
            int iProcessId;
            // The anchor window's process name becomes the "app" attribute of the first window
            // entry.
            User32.GetWindowThreadProcessId(mainWindow, out iProcessId);
            string procName = DesktopUtils.GetProcessName(iProcessId);

            List<JObject> wndList = new List<JObject>();
            List<JObject> ctrlList = new List<JObject>();
            var nWndList = DesktopUtils.GetWindowAttrList(mainWindow, hwnd);
            // Walked from the end so the array is emitted reversed; the entry taken first, at
            // Count - 1, is the one that carries "app".
            for (int i = nWndList.Count - 1; i >= 0; i--)
            {
                var wnd = nWndList[i];
                var attr = new JObject();
                if (i == nWndList.Count - 1)
                    attr["app"] = procName;
                // Class and title are written as read, while control names and accessible names
                // pass through Common.Encode.
                if (!string.IsNullOrEmpty(wnd.cls))
                    attr["cls"] = wnd.cls;
                if (!string.IsNullOrEmpty(wnd.title))
                    attr["title"] = wnd.title;
                if (!string.IsNullOrEmpty(wnd.ctrlname))
                    attr["ctrlname"] = EltaRen.Common.Encode(wnd.ctrlname);
                if (wnd.ctrlid > 0)
                    attr["ctrlid"] = wnd.ctrlid;
                if (!string.IsNullOrEmpty(wnd.aaname))
                    attr["aaname"] = EltaRen.Common.Encode(wnd.aaname);
                // idx is written only for indexes above 0, so a missing idx means index 0.
                if (wnd.index > 0)
                    attr["idx"] = wnd.index;
                wndList.Add(attr);
            }

            // The MSAA chain identifies each level by "role"; the UIA chain below uses "cid". Both
            // are reversed the same way as the window chain.
            if (accObj != null)
            {
                var nCtrlList = DesktopUtils.GetControlAttrList(hwnd, accObj);
                for (int i = nCtrlList.Count - 1; i >= 0; i--)
                {
                    var attr = new JObject();
                    var ctrl = nCtrlList[i];
                    // role is always written, even when the other attributes are empty.
                    attr["role"] = DesktopUtils.Role2String(ctrl.role);
                    if (!string.IsNullOrEmpty(ctrl.autoId))
                        attr["aid"] = EltaRen.Common.Encode(ctrl.autoId);
                    if (!string.IsNullOrEmpty(ctrl.name))
                        attr["name"] = EltaRen.Common.Encode(ctrl.name);
                    if (ctrl.index > 0)
                        attr["idx"] = ctrl.index;
                    ctrlList.Add(attr);
                }
            }
            else
            {
                for (int i = oldList.Count - 1; i >= 0; i--)
                {
                    var attr = new JObject();
                    var ctrl = oldList[i];
                    // cid is always written; aid, name and idx only when non-empty or above zero.
                    attr["cid"] = ctrl.cid;
                    if (!string.IsNullOrEmpty(ctrl.autoId))
                        attr["aid"] = EltaRen.Common.Encode(ctrl.autoId);
                    if (!string.IsNullOrEmpty(ctrl.name))
                        attr["name"] = EltaRen.Common.Encode(ctrl.name);
                    if (ctrl.index > 0)
                        attr["idx"] = ctrl.index;
                    ctrlList.Add(attr);
                }
            }

            // Result shape: {"wnd":[...], "ctrl":[...]}, where each array keeps the reversed order
            // built above.
            JObject selector = new JObject();
            JArray wndArray = new JArray();
            for (int i = 0; i < wndList.Count; i++)
            {
                wndArray.Add(wndList[i]);
            }
            selector["wnd"] = wndArray;
            // ctrl is omitted when there are no control entries, for example when a UIA element is
            // itself the window hwnd with nothing between.
            if (ctrlList.Count > 0)
            {
                JArray ctrlArray = new JArray();
                for (int i = 0; i < ctrlList.Count; i++)
                {
                    ctrlArray.Add(ctrlList[i]);
                }
                selector["ctrl"] = ctrlArray;
            }
            return JsonConvert.SerializeObject(selector);
        }

        /// <summary>
        /// Get selector uniquely identifies the specified UI element.
        /// </summary>
        public virtual string GetSelector()
        {
            // Uses the MSAA object when present, so the control chain then has role entries;
            // otherwise the UIA chain.
            return makeUIASelector(_uiaElement, _accObject);
        }

        /// <summary>
        /// Finds the point to click or hover. UIA elements use live bounds or the cached ones; MSAA
        /// elements use the cached MSAA bounds and bit 0x0001 of State.
        /// ElementUtils.CalcPointOffset then picks the point inside the rectangle from the options.
        /// </summary>
        private Point CalcClickPoint(OptionalArgs optArgs)
        {
            Rect rect = Rect.Empty;
            bool isVisible = true;

            if (_accObject == null)
            {
                try
                {
                    rect = _uiaElement.Current.BoundingRectangle;
                }
                catch (Exception ex)
                {
                    rect = _uiaLocation;
                }
            }
            else
            {
                rect = _accLocation;
                try
                {
                    // Bit 0x0001 of State marks the MSAA element as not visible, which makes the
                    // check below throw.
                    if ((_accObject.State & 0x0001) == 0x0001)
                    {
                        isVisible = false;
                    }
                }
                catch (Exception ex)
                {
                    // If State cannot be read, isVisible stays true and the cached rectangle is
                    // still used.
                    Logger.Instance.E(CLASS_NAME, ex.ToString());
                }
            }
            // && binds tighter than ||: a rectangle fails only when both width and height are 0,
            // so a 0×20 rectangle passes, but a not-visible MSAA element fails whatever its size.
            if (rect.Width == 0 && rect.Height == 0 || !isVisible)
                throw new UIRobotException("Element invalid.", "Mouse/StringElementInvalid");
            // Point is in screen coordinates, as the bounds are.
            return ElementUtils.CalcPointOffset(rect, optArgs);
        }

        /// <summary>
        /// Converts the Win32 window rectangle, in screen coordinates, to a WPF Rect; callers
        /// subtract its origin to make coordinates window-relative.
        /// </summary>
        private Rect GetWindowRectWapper(IntPtr hWnd)
        {
            User32.RECT rc = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rc);
            return new Rect(rc.left, rc.top, rc.Width, rc.Height);
        }

        /// <summary>
        /// Runs on a thread-pool thread queued by MouseAction. The event is set only on failure, so
        /// a set event tells MouseAction to fall back to a coordinate click. Patterns are tried in
        /// the order Invoke, SelectionItem, ExpandCollapse, Toggle, and only the first one
        /// supported is used.
        /// </summary>
        private void MouseInvoke(object state)
        {
            if (_accObject == null)
            {
                try
                {
                    if (_uiaElement.GetSupportedPatterns().Contains(InvokePattern.Pattern))
                    {
                        InvokePattern ip = _uiaElement.GetCurrentPattern(InvokePattern.Pattern) as InvokePattern;
                        if (ip != null)
                            ip.Invoke();
                    }
                    else if (_uiaElement.GetSupportedPatterns().Contains(SelectionItemPattern.Pattern))
                    {
                        SelectionItemPattern sip = _uiaElement.GetCurrentPattern(SelectionItemPattern.Pattern) as SelectionItemPattern;
                        sip.Select();
                    }
                    else if (_uiaElement.GetSupportedPatterns().Contains(ExpandCollapsePattern.Pattern))
                    {
                        ExpandCollapsePattern eacp = _uiaElement.GetCurrentPattern(ExpandCollapsePattern.Pattern) as ExpandCollapsePattern;
                        // Expands only when not already Expanded; this branch never collapses. Any
                        // exception from Expand reaches the catch and triggers the fallback.
                        if (eacp.Current.ExpandCollapseState != ExpandCollapseState.Expanded)
                            eacp.Expand();
                    }
                    else if (_uiaElement.GetSupportedPatterns().Contains(TogglePattern.Pattern))
                    {
                        TogglePattern tp = _uiaElement.GetCurrentPattern(TogglePattern.Pattern) as TogglePattern;
                        tp.Toggle();
                    }
                    else
                    {
                        // Thrown only so the catch below sets the event and the caller clicks by
                        // coordinates.
                        throw new Exception("no support pattern.");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    ((ManualResetEvent)state).Set();
                }
            }
            else
            {
                try
                {
                    // MSAA elements use their default action; a failure likewise sets the event.
                    _accObject.DoDefaultAction();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    ((ManualResetEvent)state).Set();
                }
            }
        }

        /// <summary>
        /// Mouse operation.
        /// </summary>
        /// <param name="sButton">specify which button of the mouse to use.</param>
        /// <param name="sType">
        /// enumType MouseActionType:
        /// "click", "down", "up", "doubleClick".
        /// </param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = 10000, string option = null)
        {
            // Tries a pattern action first in UIA mode for the left button, otherwise or on
            // failure computes a point and sends a mouse event there through UIRobot.
            Logger.Instance.D(CLASS_NAME, "Enter MouseAction.");

            Common.MouseButtonType sbutton;
            // The TryParse results are not checked; an unrecognized string leaves the enum's zero
            // value.
            Enum.TryParse(sButton, out sbutton);
            Common.MouseActionType stype;
            Enum.TryParse(sType, out stype);

            OptionalArgs optArgs = new OptionalArgs(option);

            Point point;

            int x, y;
            try
            {
                if (optArgs.bSetForeground)
                    SetForeground();

                // The action type is not looked at here, so a left "down", "up" or "doubleClick"
                // in UIA mode also goes through the pattern call first.
                if (sbutton == Common.MouseButtonType.left && optArgs.sSimulate == Common.SimulateModel.UIA)
                {
                    ManualResetEvent step = new ManualResetEvent(false);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(MouseInvoke), step);
                    // If 500 ms pass without the event, the pattern call is taken as done, even if
                    // it is still running, and no mouse event is sent. A set event means it
                    // failed, and execution falls through to the coordinate click.
                    if (!step.WaitOne(500, false))
                        return;
                }
            }
            catch (Exception ex)
            {
                // Failures of SetForeground or queueing are only logged, and the coordinate click
                // still follows.
                Console.WriteLine(ex);
                Logger.Instance.D(CLASS_NAME, ex.Message);
            }

            // Outside the try, so the "Element invalid." exception from CalcClickPoint reaches the
            // caller.
            point = CalcClickPoint(optArgs);
            x = (int)point.X;
            y = (int)point.Y;

            // With key modifiers requested, anything except null, "none" or "[]", the element
            // first gets UIA focus; a failed SetFocus is only logged.
            if (optArgs != null && optArgs.sKeyModifiers != null && optArgs.sKeyModifiers != "none" && optArgs.sKeyModifiers != "[]")
            {
                try
                {
                    _uiaElement.SetFocus();
                }
                catch (Exception ex)
                {
                    Logger.Instance.D(CLASS_NAME, ex.Message);
                }
            }
            UIRobot.MouseSimulateOrMessage(_currentHandle, x, y, sbutton, stype, optArgs);
        }

        /// <summary>
        /// A pause alone not enough, need mouse enter/exit.
        /// </summary>
        public virtual void MouseHover(int iTimeOut, string option = null)
        {
            // Moves the pointer over the element through UIRobot with the chosen simulation mode.
            Logger.Instance.D(CLASS_NAME, "Enter MouseHover.");

            OptionalArgs optArgs = new OptionalArgs(option);

            // Computed before the try, so an invalid element throws to the caller, while failures
            // of the hover itself are only logged.
            Point point = CalcClickPoint(optArgs);

            try
            {
                if (optArgs.bSetForeground)
                    SetForeground();

                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)point.X, (int)point.Y, optArgs);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Instance.D(CLASS_NAME, ex.Message);
            }
        }

        /// <summary>
        /// Keyboard operation.
        /// </summary>
        /// <param name="sText">Specifies data to be sent.</param>
        /// <param name="bEmptyField">Specifies whether or not to empty the target element before we begin sending data.</param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string option = null)
        {
            // Types text into the element. In UIA mode it first tries writing through
            // ValuePattern; otherwise or on failure it focuses the element, clicking first if
            // needed, and sends keystrokes. It can optionally check the resulting value.
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardInputText.");

            OptionalArgs optArgs = new OptionalArgs(option);

            if (optArgs.bSetForeground)
                SetForeground();

            // Expected final value for validation. Example: the field holds "ab", sText is "cd"
            // and bEmptyField is false, so the expected value is "abcd". When the field is emptied
            // it is just sText.
            string helthcheckValue = sText;
            if (optArgs.bValidate && !bEmptyField)
            {
                // The current value is read with no delays, before anything is typed.
                helthcheckValue = UiElementGetValue("{\"iDelayBefore\":0,\"iDelayAfter\":0}") + sText;
            }

            // Direct write path: only for a UIA-only element in UIA simulation mode that exposes
            // ValuePattern. Elements without the pattern go on to keystrokes.
            if (_accObject == null && optArgs.sSimulate == Common.SimulateModel.UIA)
            {
                try
                {
                    object curPattern = null;
                    if (_uiaElement.TryGetCurrentPattern(ValuePattern.Pattern, out curPattern))
                    {
                        _uiaElement.SetFocus();

                        if (bEmptyField)
                        {
                            ((ValuePattern)curPattern).SetValue(Regex.Replace(sText, "(?<!\r)\n", "\r\n"));
                        }
                        else
                        {
                            // Appending is done by writing the old value plus sText, not by moving
                            // a caret.
                            var value = ((ValuePattern)curPattern).Current.Value + sText;
                            ((ValuePattern)curPattern).SetValue(Regex.Replace(value, "(?<!\r)\n", "\r\n"));
                        }

                        if (optArgs.bValidate)
                        {
                            string sCurValue = ((ValuePattern)curPattern).Current.Value;
                            // All \r and \n are stripped from both sides, so line-ending
                            // differences never fail validation.
                            if (sCurValue.Replace("\r", "").Replace("\n", "") != helthcheckValue.Replace("\r", "").Replace("\n", ""))
                                throw new UIRobotException("Validate error.", "Keyboard/StringValidateError");
                        }

                        // A successful write ends here with no keystrokes; a validation failure
                        // above propagates to the caller.
                        return;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    Logger.Instance.E(CLASS_NAME, ex.Message);
                }
                catch (ElementNotAvailableException ex)
                {
                    Logger.Instance.E(CLASS_NAME, ex.Message);
                }
            }

            // Starts from the option, but any failure to focus below forces a click before typing.
            bool clickBeforeInput = optArgs.bClickBeforeInput;

            try
            {
                if (_accObject == null)
                {
                    _uiaElement.SetFocus();
                }
                else
                {
                    // MSAA focus: select with the take-focus flag, then check that STATE_FOCUSED
                    // is set; if it is not, the throw sends control to the fallback click.
                    _accObject.IAccessible.accSelect((int)SelectionFlags.SELFLAG_TAKEFOCUS, _accObject.ChildID);
                    if ((_accObject.State&(int)StateConstants.STATE_FOCUSED) != (int)StateConstants.STATE_FOCUSED){
                        throw new InvalidOperationException();
                    }
                }
                // Short pause after focusing, before input is prepared.
                UIRobot.InterruptibleDelay(150);
            }
            catch (Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, ex.Message);
                clickBeforeInput = true;
            }

            if (clickBeforeInput)
            {
                // The click uses CalcClickPoint, so a zero-size or not-visible element throws
                // here.
                ElementUtils.ClickBeforeInput(_currentHandle, CalcClickPoint(optArgs));
            }

            // bEmptyField is handed to UIRobot.PrepareInput before the text is sent.
            UIRobot.PrepareInput(_currentHandle, bEmptyField, optArgs);
            UIRobot.KeyboardSimulateOrMessageString(_currentHandle, sText, iDelayBetweenKeys, optArgs);

            // Re-reads the value with a 300 ms delay before the read, then compares with line
            // breaks stripped, as in the direct path.
            if (optArgs.bValidate 
                && helthcheckValue.Replace("\r", "").Replace("\n", "") != UiElementGetValue("{\"iDelayBefore\":300,\"iDelayAfter\":0}").Replace("\r", "").Replace("\n", "") )
                throw new UIRobotException("Validate error.", "Keyboard/StringValidateError");
        }

        /// <summary>
        /// Keyboard operation.
        /// </summary>
        /// <param name="iKeyCode">Specifies keyCode to be sent. e.g: Interaction.KeyCode.Tab = 9;</param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string option = null)
        {
            // Sends one key code as a "press" after the same focus and click-before-input steps as
            // KeyboardInputText; there is no pattern path and no validation.
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardPressKey.");

            OptionalArgs optArgs = new OptionalArgs(option);

            if (optArgs.bSetForeground)
                SetForeground();

            bool clickBeforeInput = optArgs.bClickBeforeInput;

            try
            {
                if (_accObject == null)
                {
                    _uiaElement.SetFocus();
                }
                else
                {
                    _accObject.IAccessible.accSelect((int)SelectionFlags.SELFLAG_TAKEFOCUS, _accObject.ChildID);
                    if ((_accObject.State & (int)StateConstants.STATE_FOCUSED) != (int)StateConstants.STATE_FOCUSED)
                    {
                        throw new InvalidOperationException();
                    }
                }
                UIRobot.InterruptibleDelay(150);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Any focus failure, including the MSAA focused-state check, makes the element be
                // clicked first.
                clickBeforeInput = true;
            }

            if (clickBeforeInput)
            {
                ElementUtils.ClickBeforeInput(_currentHandle, CalcClickPoint(optArgs));
            }

            UIRobot.KeyboardSimulateOrMessageKeyCode(_currentHandle, iKeyCode, "press", optArgs);
        }

        /// <summary>
        /// Mouse operation based on text.
        /// </summary>
        /// <param name="sRule">instr|regex</param>
        /// <param name="iOccurrence">The occurrence number. Default value is 1.</param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual void TextClick(string sText, string sRule = "instr", int iOccurrence = 1,
            string sButton = "left", string sType = "click", int iTimeOut = 10000, string option = null)
        {
            // Finds the requested occurrence of the text inside the element and clicks a point
            // within the rectangle of that match.
            Logger.Instance.D(CLASS_NAME, "Enter TextClick.");

            Common.TextMatchRule srule;
            Enum.TryParse(sRule, out srule);
            Common.MouseButtonType sbutton;
            Enum.TryParse(sButton, out sbutton);
            Common.MouseActionType stype;
            Enum.TryParse(sType, out stype);

            OptionalArgs optArgs = new OptionalArgs(option);

            if (optArgs.bSetForeground)
                SetForeground();

            var clickRect = Rect.Empty;
            // TextRectResult fills clickRect only when it returns true.
            if (TextRectResult(sText, srule, iOccurrence, ref clickRect))
            {
                // The click position inside the match rectangle follows the same offset options as
                // element clicks.
                Point pt = ElementUtils.CalcPointOffset(clickRect, optArgs);
                UIRobot.MouseSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, sbutton, stype, optArgs);
                return;
            }

            throw new UIRobotException("Text not found", "Text/StringTextNotFound");
        }

        /// <summary>
        /// Estimates the horizontal span of sAll[pos..pos+len) within a one-line rectangle. It
        /// measures the text before, inside and after the match in a font sized from the rectangle
        /// height, then scales those widths to the rectangle width; top and height are kept.
        /// </summary>
        protected Rect CalcStringLocation(Rect rect, string sAll, int pos, int len)
        {
            int x = 0, y = 0, w = 0, h = 0;

            try
            {
                //1in=72pt, DPI=96
                double fontSize = (rect.Height*0.75 / 96 * 72);
                using (var font = new System.Drawing.Font(SystemFonts.DefaultFont.Name, (int)(fontSize+0.5)))
                using (var bitmap = new Bitmap((int)rect.Width, (int)rect.Height))
                using (var g = Graphics.FromImage(bitmap))
                {
                    Size beforeSize = TextRenderer.MeasureText(g, sAll.Substring(0, pos), font, new Size(0, 0), TextFormatFlags.NoPadding);
                    Size matchSize = TextRenderer.MeasureText(g, sAll.Substring(pos, len), font, new Size(0, 0), TextFormatFlags.NoPadding);
                    Size afterSize = TextRenderer.MeasureText(g, sAll.Substring(pos + len), font, new Size(0, 0), TextFormatFlags.NoPadding);

                    double totalWidth = beforeSize.Width + matchSize.Width + afterSize.Width;
                    // Example: widths 30, 20 and 50 give a total of 100; with Left 100 and Width
                    // 400, x = 100 + 400 * 0.3 = 220 and w = 400 * 0.2 = 80.
                    x = (int)(rect.Left + rect.Width * (beforeSize.Width / totalWidth));
                    y = (int)(rect.Top);
                    w = (int)(rect.Width * (matchSize.Width / totalWidth));
                    h = (int)(rect.Height);
                }
            }
            catch (Exception ex)
            {
                // Any failure returns Rect.Empty, as no match does. That includes pos or len out
                // of range for sAll, and a zero width or height that Bitmap rejects.
                Console.WriteLine(ex);
                return Rect.Empty;
            }
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Each entry of contents is one line of text fragments with screen locations. Each line is
        /// joined, searched, and the match is mapped back to the fragments it covers; the rectangle
        /// of those fragments is then narrowed to the match by CalcStringLocation.
        /// </summary>
        protected Rect TextRectExactly(List<StringWithLocation[]> contents, string sText, Common.TextMatchRule iRule, int iOccurrence = 1)
        {
            // Passed by ref and carried from line to line, so the occurrence count spans all
            // lines: with iOccurrence 2, a match on an earlier line counts as the first.
            int matchOccurrence = 0;
            foreach (StringWithLocation[] text in contents)
            {
                var allstr = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    allstr.Append(text[i].str);
                }

                Range range = ElementUtils.TextMatchPosition(allstr.ToString(), sText, iRule, ref matchOccurrence, iOccurrence);
                if (range.pos >= 0 && matchOccurrence >= iOccurrence)
                {
                    int offset = 0;
                    int start = 0;
                    // Finds the first fragment whose end passes range.pos. Example: fragments
                    // "ab", "cde", "f" with a match at pos 3 and len 2 ("de"): "ab" ends at 2, so
                    // blockStart is 1 and offsetStart is 2.
                    for (; start < text.Length; start++)
                    {
                        if (offset + text[start].str.Length > range.pos)
                        {
                            break;
                        }
                        offset += text[start].str.Length;
                    }
                    int blockStart = start;
                    int offsetStart = offset;
                    // Continues from blockStart to the fragment holding the match end. In the
                    // example, 2 + 3 >= 5 at fragment 1, so blockEnd is also 1.
                    for (; start < text.Length; start++)
                    {
                        if (offset + text[start].str.Length >= range.pos + range.len)
                        {
                            break;
                        }
                        offset += text[start].str.Length;
                    }
                    int blockEnd = start;

                    StringBuilder matchText = new StringBuilder();
                    for (start = blockStart; start <= blockEnd; start++)
                    {
                        matchText.Append(text[start].str);
                    }

                    // Spans from the first fragment's top-left to the last one's bottom-right,
                    // treating the covered fragments as a single line.
                    Rect loc = new Rect(new Point(text[blockStart].loc.X, text[blockStart].loc.Y), new Point(text[blockEnd].loc.Right, text[blockEnd].loc.Bottom));
                    // The position is made relative to matchText. In the example, "cde" with pos 3
                    // - 2 = 1 and len 2 measures "de".
                    return CalcStringLocation(loc, matchText.ToString(), range.pos - offsetStart, range.len);
                }
            }
            // Also returned when the last line matched but the occurrence count was not reached.
            return Rect.Empty;
        }

        /// <summary>
        /// Finds the screen rectangle of the requested occurrence. With TextPattern, a UIA-only
        /// element answers from its own text ranges and returns false on a miss without trying
        /// anything else. Other elements read the text under their bounds from the window and
        /// search that.
        /// </summary>
        private bool TextRectResult(string sText, Common.TextMatchRule iRule, int iOccurrence, ref Rect subRect)
        {
            int matchOccurrence = 0;

            Rect rect = Rect.Empty;
            try
            {
                rect = _uiaElement.Current.BoundingRectangle;
            }
            catch (Exception ex)
            {
                rect = _uiaLocation;
            }
            int x = (int)rect.X;
            int y = (int)rect.Y;
            int width = (int)rect.Width;
            int height = (int)rect.Height;

            // MSAA elements search inside their cached MSAA bounds instead of the UIA rectangle
            // read above.
            if (_accObject != null)
            {
                Rect loc = _accLocation;
                x = (int)loc.X;
                y = (int)loc.Y;
                width = (int)loc.Width;
                height = (int)loc.Height;
            }
            else
            {
                object curPattern = null;
                if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out curPattern))
                {
                    TextPattern textPattern = (TextPattern)curPattern;
                    string allText = textPattern.DocumentRange.GetText(-1);
                    Range range = ElementUtils.TextMatchPosition(allText, sText, iRule, ref matchOccurrence, iOccurrence);
                    if (range.pos >= 0 && matchOccurrence >= iOccurrence)
                    {
                        var find_range = textPattern.DocumentRange.Clone();
                        // Moves the start forward by pos characters and the end by pos + len -
                        // length, which is never positive. Example: length 10, pos 3, len 4 moves
                        // the end by -3, leaving characters 3 to 6.
                        find_range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, range.pos);
                        find_range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, range.pos + range.len - allText.Length);
                        Rect[] rects = find_range.GetBoundingRectangles();
                        if (rects.Length > 0)
                        {
                            // Spans from the first line rectangle's top-left to the last one's
                            // bottom-right, so a match over two lines gives a box covering both.
                            subRect = new Rect(rects[0].TopLeft, rects[rects.Length - 1].BottomRight);
                            return true;
                        }
                    }
                    return false;
                }
            }

            // GetRectStringLocation takes the region relative to the window's top-left, so the
            // screen origin of _currentHandle is subtracted.
            Rect winrect = GetWindowRectWapper(_currentHandle);
            x = x - (int)(winrect.X);
            y = y - (int)(winrect.Y);
            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, x, y, width, height);

            Rect result = TextRectExactly(contents, sText, iRule, iOccurrence);
            if (!result.Equals(Rect.Empty))
            {
                subRect = result;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mouse operation based on text.
        /// </summary>
        /// <param name="sRule">instr|regex</param>
        /// <param name="iOccurrence">The occurrence number. Default value is 1.</param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, string option = null)
        {
            // Like TextClick but moves the pointer over the found text instead of clicking.
            Logger.Instance.D(CLASS_NAME, "Enter TextHover.");

            Common.TextMatchRule srule;
            Enum.TryParse(sRule, out srule);

            OptionalArgs optArgs = new OptionalArgs(option);

            if (optArgs.bSetForeground)
                SetForeground();

            var clickRect = Rect.Empty;
            if (TextRectResult(sText, srule, iOccurrence, ref clickRect))
            {
                // Brings the window forward again just before hovering, after the text search.
                if (optArgs.bSetForeground)
                    SetForeground();

                Point pt = ElementUtils.CalcPointOffset(clickRect, optArgs);
                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, optArgs);

                return;
            }

            throw new UIRobotException("Text not found", "Text/StringTextNotFound");
        }

        /// <param name="sRule">instr|regex|bmatch</param>
        /// <param name="iOccurrence">The occurrence number. Default value is 1.</param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, string option = null)
        {
            // Returns the selector of the element found 1 pixel inside the top-left corner of the
            // matched text, or "{}" when the text is not found.
            Common.TextMatchRule srule;
            Enum.TryParse(sRule, out srule);

            OptionalArgs optArgs = new OptionalArgs(option);

            var clickRect = Rect.Empty;
            if (TextRectResult(sText, srule, iOccurrence, ref clickRect))
            {
                if (!clickRect.Equals(Rect.Empty))
                {
                    if (_accObject == null)
                    {
                        // UIA elements pick whatever element is under that point on the desktop,
                        // and its selector has no MSAA part.
                        var findElement = AutomationElement.FromPoint(new Point(clickRect.X + 1, clickRect.Y + 1));
                        return makeUIASelector(findElement);
                    }
                    else
                    {
                        var targetAcc = SystemAccessibleObject.FromPoint((int)clickRect.X + 1, (int)clickRect.Y + 1);
                        // MSAA elements take the accessible object at that point and pair it with
                        // this element's UIA element for the window part.
                        return makeUIASelector(_uiaElement, targetAcc);
                    }
                }
            }
            return "{}";
        }

        /// <param name="sRule">instr|regex|bmatch</param>
        /// <param name="iOccurrence">The occurrence number. Default value is 1.</param>
        /// <param name="iTimeOut">Time (in milliseconds) to wait for target to be active.</param>
        public virtual bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, string option = null)
        {
            // Searches the texts from GetElementTextArray instead of text rectangles, so values
            // and MSAA text count too; the occurrence count carries across entries.
            Common.TextMatchRule srule;
            Enum.TryParse(sRule, out srule);

            OptionalArgs optArgs = new OptionalArgs(option);

            int matchOccurrence = 0;

            string[] texts = GetElementTextArray();

            foreach (string text in texts)
            {
                Range range = ElementUtils.TextMatchPosition(text, sText, srule, ref matchOccurrence, iOccurrence);
                if (range.pos >= 0 && matchOccurrence >= iOccurrence)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A single entry is returned as is; several are joined with \r\n, and an empty array gives
        /// "".
        /// </summary>
        public virtual string TextGet(int iTimeOut = 10000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            string[] textArray = GetElementTextArray();

            if (textArray.Length == 1)
            {
                return textArray[0];
            }
            else
            {
                return string.Join("\r\n", textArray);
            }
        }

        /// <summary>
        /// Gathers the element's text as lines. UIA-only elements try TextPattern lines first, then
        /// a non-empty ValuePattern value. Otherwise the text under the element's bounds is read
        /// from the window. MSAA elements use their Value lines only when that read finds nothing.
        /// </summary>
        private string[] GetElementTextArray()
        {
            int x, y, width, height;
            Rect rect = Rect.Empty;
            try
            {
                rect = _uiaElement.Current.BoundingRectangle;
            }
            catch (Exception ex)
            {
                rect = _uiaLocation;
            }
            x = (int)rect.X;
            y = (int)rect.Y;
            width = (int)rect.Width;
            height = (int)rect.Height;

            if (_accObject != null)
            {
                Rect location = _accLocation;
                x = (int)location.X;
                y = (int)location.Y;
                width = (int)location.Width;
                height = (int)location.Height;
            }
            else
            {
                object curPattern = null;
                if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out curPattern))
                {
                    TextPattern textPattern = (TextPattern)curPattern;
                    string allText = textPattern.DocumentRange.GetText(-1);
                    // The three separators make mixed line endings split alike, and "\r\n" is
                    // listed first so it counts as one break. Example: "a\r\nb\nc" gives ["a",
                    // "b", "c"].
                    return allText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }
                else if (_uiaElement.TryGetCurrentPattern(ValuePattern.Pattern, out curPattern))
                {
                    ValuePattern valuePattern = (ValuePattern)curPattern;
                    // An empty value falls through to the on-screen read instead of returning an
                    // empty entry.
                    if (!string.IsNullOrEmpty(valuePattern.Current.Value))
                    {
                        return new string[] { valuePattern.Current.Value };
                    }
                }
            }

            Rect winrect = GetWindowRectWapper(_currentHandle);
            // Converted to window-relative coordinates, as in TextRectResult.
            x = x - (int)(winrect.X);
            y = y - (int)(winrect.Y);

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, x, y, width, height);
            List<string> result = new List<string>();
            foreach (StringWithLocation[] text in contents)
            {
                StringBuilder content = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    Logger.Instance.D(CLASS_NAME, "###" + text[i].str);
                    content.Append(text[i].str);
                    // Fragments of one line are separated by tabs, with none after the last.
                    // Example: "Name", "Age" gives "Name\tAge".
                    if (i != text.Length - 1)
                        content.Append('\t');
                }
                result.Add(content.ToString());
            }
            // Only reached for MSAA elements whose on-screen read found no lines; errors reading
            // Value leave the empty result.
            if (_accObject != null && !result.Any())
            {
                try
                {
                    if (!string.IsNullOrEmpty(_accObject.Value))
                        return _accObject.Value.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }
                catch (Exception)
                {
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// All on-screen text reads go through this one call.
        /// </summary>
        private List<StringWithLocation[]> GetRectStringLocation(IntPtr hWnd, int x, int y, int w, int h)
        {
            return GetWordObject.Instance.GetRectStringLocationRemote(hWnd, x, y, w, h);
        }

        /// <summary>
        /// Returns the first of ValuePattern value, TextPattern document text, or Name that the
        /// element supports; any exception gives "".
        /// </summary>
        private string GetElementText(AutomationElement e)
        {
            try
            {
                object curPattern = null;
                if (e.TryGetCurrentPattern(ValuePattern.Pattern, out curPattern))
                {
                    ValuePattern.ValuePatternInformation valuePattern = ((ValuePattern)curPattern).Current;
                    return valuePattern.Value;
                }
                else if (e.TryGetCurrentPattern(TextPattern.Pattern, out curPattern))
                {
                    TextPattern textPattern = (TextPattern)e.GetCurrentPattern(TextPattern.Pattern);
                    return textPattern.DocumentRange.GetText(-1);
                }
                else
                {
                    return e.Current.Name;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Get all child element.
        /// Element.UiElementGetChildren().Length is UiElementGetProperty("childElementCount").
        /// </summary>
        public virtual string UiElementGetChildren(string option = null)
        {
            // Returns a JSON array of selector strings, one per direct child. For UIA, this
            // element's selector is cloned per child and extended by one entry: a "wnd" entry if
            // the child has its own window, otherwise a "ctrl" entry. For MSAA, each accessible
            // child gets its own selector.
            OptionalArgs optArgs = new OptionalArgs(option);

            StringBuilder children = new StringBuilder("[");

            if (_accObject == null)
            {
                try
                {
                    List<String> childrenList = new List<String>();
                    // Built once and deep-cloned per child, so the added entries never leak
                    // between children.
                    JObject selector = JObject.Parse(makeUIASelector(_uiaElement));
                    var childElements = _uiaElement.FindAll(TreeScope.Children, Condition.TrueCondition);
                    foreach (AutomationElement el in childElements)
                    {
                        JObject jo = (JObject)selector.DeepClone();
                        IntPtr hwnd = (IntPtr)el.Current.NativeWindowHandle;

                        if (hwnd != IntPtr.Zero)
                        {
                            WindowDescription wnd = new WindowDescription(hwnd, false);

                            // Sibling windows under this element's window with the same class and
                            // title; the child's position among them becomes idx, and aaname is
                            // written only when it is unique among them.
                            List<IntPtr> lstWindow = DesktopUtils.FindChildren((IntPtr)_uiaElement.Current.NativeWindowHandle, wnd.cls, wnd.title);

                            var attr = new JObject();
                            if (!string.IsNullOrEmpty(wnd.cls))
                                attr["cls"] = wnd.cls;
                            if (!string.IsNullOrEmpty(wnd.title))
                                attr["title"] = wnd.title;
                            if (!string.IsNullOrEmpty(wnd.aaname) && DesktopUtils.IsUniqueAAName(lstWindow, wnd.aaname))
                                attr["aaname"] = wnd.aaname;
                            if (!string.IsNullOrEmpty(wnd.ctrlname))
                                attr["ctrlname"] = wnd.ctrlname;
                            if (wnd.ctrlid > 0)
                                attr["ctrlid"] = wnd.ctrlid;
                            // IndexOf gives -1 when the child is not in the list, and the check
                            // below leaves out both that and index 0.
                            wnd.index = lstWindow.IndexOf(hwnd);
                            if (wnd.index > 0)
                                attr["idx"] = wnd.index;
                            ((JArray)jo["wnd"]).Add(attr);
                        }
                        else
                        {
                            var elmBase = new OldControlDescription(el);
                            var attr = new JObject();
                            attr["cid"] = elmBase.cid;
                            if (!string.IsNullOrEmpty(elmBase.name))
                                attr["name"] = elmBase.name;
                            if (!string.IsNullOrEmpty(elmBase.autoId))
                                attr["aid"] = elmBase.autoId;
                            else
                            {
                                // idx is worked out only when there is no automation id, as the
                                // child's position among the children matching its cid and name.
                                elmBase.index = DesktopUtils.UIAControlFindChildren(_uiaElement, elmBase.cid, elmBase.name, elmBase.autoId).IndexOf(el);
                                if (elmBase.index > 0)
                                    attr["idx"] = elmBase.index;
                            }
                            // The parent selector may have no "ctrl" array, for example when this
                            // element is itself a window, so one is created for the first control
                            // entry.
                            if (jo["ctrl"] == null)
                                jo["ctrl"] = new JArray() { attr };
                            else
                                ((JArray)jo["ctrl"]).Add(attr);
                        }
                        childrenList.Add(JsonConvert.SerializeObject(jo));
                    }
                    children.Append(string.Join(",", childrenList));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // Rethrown after printing, so the caller gets the exception rather than a
                    // partial array.
                    throw;
                }
            }
            else
            {
                try
                {
                    List<String> childrenList = new List<string>();
                    // The MSAA branch uses only direct accessible children; each pairs with this
                    // element's UIA element for the window chain.
                    foreach (SystemAccessibleObject child in _accObject.Children)
                    {
                        childrenList.Add(makeUIASelector(_uiaElement, child));
                    }
                    children.Append(string.Join(",", childrenList));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }

            // With no children the result is "[]".
            children.Append("]");
            return children.ToString();
        }

        /// <summary>
        /// Toggle state On counts as checked, and any other state, Indeterminate included, as
        /// unchecked. Without TogglePattern, SelectionItemPattern decides. MSAA elements use the
        /// STATE_CHECKED bit; a UIA element with neither pattern throws InvalidOperationException.
        /// </summary>
        public virtual bool UiElementGetCheck(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            if (_accObject == null)
            {
                object o;
                if (_uiaElement.TryGetCurrentPattern(TogglePattern.Pattern, out o))
                    return ((TogglePattern)o).Current.ToggleState == ToggleState.On;
                else if (_uiaElement.TryGetCurrentPattern(SelectionItemPattern.Pattern, out o))
                    return ((SelectionItemPattern)o).Current.IsSelected;
                else
                    throw new System.InvalidOperationException();
            }
            else
            {
                int st = _accObject.State;
                return (st & (int)StateConstants.STATE_CHECKED) == (int)StateConstants.STATE_CHECKED;
            }
        }

        /// <summary>
        /// Only effective for checkbox and radio button.
        /// </summary>
        public virtual void UiElementSetCheck(bool bCheck = true, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            if (_accObject == null)
            {
                object o;
                if (_uiaElement.TryGetCurrentPattern(TogglePattern.Pattern, out o))
                {
                    TogglePattern tp = (TogglePattern)o;
                    if (bCheck)
                    {
                        if (tp.Current.ToggleState != ToggleState.On)
                        {
                            // Toggled once, so the state reached is whatever the control's toggle
                            // order gives next.
                            tp.Toggle();
                            return;
                        }
                    }
                    else
                    {
                        if (tp.Current.ToggleState == ToggleState.On)
                        {
                            tp.Toggle();
                            return;
                        }
                    }
                }
                else if (_uiaElement.TryGetCurrentPattern(SelectionItemPattern.Pattern, out o))
                {
                    SelectionItemPattern sip = (SelectionItemPattern)o;
                    if (bCheck)
                    {
                        if (!sip.Current.IsSelected)
                        {
                            sip.Select();
                            return;
                        }
                    }
                    else
                    {
                        if (sip.Current.IsSelected)
                        {
                            sip.RemoveFromSelection();
                            return;
                        }
                    }
                }
                else
                {
                    // Neither pattern is supported, so the element cannot be checked through UIA.
                    throw new System.InvalidOperationException();
                }
            }
            else
            {
                int st = _accObject.State;
                if (bCheck != ((st & (int)StateConstants.STATE_CHECKED) == (int)StateConstants.STATE_CHECKED))
                {
                    // A default left click through MouseAction, with default options, to flip the
                    // MSAA checked state.
                    MouseAction();
                }
            }
        }

        /// <summary>
        /// The selected items as names, or as indexes among the selectable items with sMode
        /// "index". The items are the descendants with SelectionItemPattern, or for MSAA the list
        /// items below the object.
        /// </summary>
        public virtual string UiElementGetSelect(string sMode = "text", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            // A mode that fails to parse leaves the enum's zero value.
            Enum.TryParse(sMode, out Common.SelectionModel mode);

            // Items are listed as name and selected flag in search order, so "index" means
            // position in this list, not among all children. Example: items A, B, C with B
            // selected give ["B"] in text mode and [1] in index mode.
            List<KeyValuePair<string, bool>> items = _accObject == null
                ? SelectionItems().Select(e => new KeyValuePair<string, bool>(e.Current.Name, ((SelectionItemPattern)e.GetCurrentPattern(SelectionItemPattern.Pattern)).Current.IsSelected)).ToList()
                : AccListItems().Select(a => new KeyValuePair<string, bool>(a.Name, (a.State & (int)StateConstants.STATE_SELECTED) != 0)).ToList();
            JArray selected = new JArray();
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Value)
                    selected.Add(mode == Common.SelectionModel.index ? (JToken)i : items[i].Key);
            }
            return JsonConvert.SerializeObject(selected);
        }

        /// <summary>
        /// Selects the items that the JSON array arrItem names (wildcards allowed), or those at its
        /// indexes with sMode "index": the first replaces the selection, the others are added to
        /// it. An MSAA element hands the items to the native helper.
        /// </summary>
        public virtual void UiElementSetSelect(string arrItem, string sMode = "text", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            Enum.TryParse(sMode, out Common.SelectionModel mode);

            if (_accObject != null)
            {
                // MSAA elements pass the raw JSON and the mode number to the native helper and
                // skip the logic below.
                DesktopUtils.AAElementSelectItemsWapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, arrItem, (int)mode);
                return;
            }

            // arrItem must parse as a JSON array; anything else throws here.
            JArray wanted = JArray.Parse(arrItem);
            List<AutomationElement> items = SelectionItems();
            bool first = true;
            for (int i = 0; i < items.Count; i++)
            {
                // Copied for the lambda below.
                int index = i;
                string name = items[i].Current.Name;
                // In index mode each wanted entry is read as an int and compared with the
                // position; otherwise as a string matched with wildcards against the item's name.
                if (!wanted.Any(w => mode == Common.SelectionModel.index ? (int)w == index : Common.StringWildcardMatch((string)w, name)))
                    continue;
                SelectionItemPattern sip = (SelectionItemPattern)items[i].GetCurrentPattern(SelectionItemPattern.Pattern);
                // The first match replaces the selection and later matches are added to it; with
                // no match the selection is unchanged.
                if (first)
                    sip.Select();
                else
                    sip.AddToSelection();
                first = false;
            }
        }

        /// <summary>
        /// All descendants at any depth whose SelectionItemPattern is available, not only direct
        /// children.
        /// </summary>
        private List<AutomationElement> SelectionItems()
        {
            return _uiaElement.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.IsSelectionItemPatternAvailableProperty, true)).Cast<AutomationElement>().ToList();
        }

        /// <summary>
        /// Breadth-first walk below the MSAA object collecting list items at any depth. Only
        /// entries with ChildID 0 are queued to be walked further.
        /// </summary>
        private List<SystemAccessibleObject> AccListItems()
        {
            List<SystemAccessibleObject> items = new List<SystemAccessibleObject>();
            Queue<SystemAccessibleObject> que = new Queue<SystemAccessibleObject>();
            que.Enqueue(_accObject);
            while (que.Any())
            {
                foreach (SystemAccessibleObject child in que.Dequeue().Children)
                {
                    if (child.RoleIndex == (int)AccRoles.ROLE_SYSTEM_LISTITEM)
                        items.Add(child);
                    if (child.ChildID == 0)
                        que.Enqueue(child);
                }
            }
            return items;
        }

        /// <summary>
        /// Get Element Attribute.
        /// </summary>
        public virtual string UiElementGetAttribute(string sAttribute, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            return "";
        }

        public virtual void UiElementSetAttribute(string sAttribute, string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
        }

        /// <summary>
        /// UIA-only elements use GetElementText. MSAA elements return Value when their role is Text
        /// or Value is non-empty. Otherwise they use the native helper's text, or Name when that
        /// text is empty. Errors on either step leave the value from before that step.
        /// </summary>
        public virtual string UiElementGetValue(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            string value = "";

            if (_accObject == null)
            {
                value = GetElementText(_uiaElement);
            }
            else
            {
                try
                {
                    if (_accObject.RoleIndex == (int)Role.Text || !string.IsNullOrEmpty(_accObject.Value))
                    {
                        value = _accObject.Value;
                        return value;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    string content;
                    DesktopUtils.AAElementGetText2Wapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out content);
                    if (!string.IsNullOrEmpty(content))
                    {
                        value = content;
                    }
                    else
                    {
                        value = _accObject.Name;
                    }
                }
                catch (Exception)
                {
                }
            }

            return value;
        }

        public virtual void UiElementSetValue(string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            // Always types the value with the field emptied first, in message mode with 20 ms
            // between keys; the option argument is not passed on.
            KeyboardInputText(sValue, true, 20, 1000, "{\"sSimulate\":\"message\"}");
        }

        /// <summary>
        /// Returns x, y, width and height as JSON. "parent" subtracts the parent's top-left, and
        /// "root" subtracts the main window's top-left. Any other value, "screen" for example,
        /// leaves screen coordinates. Example: an element at (300, 200) in a root window at (100,
        /// 50) gives x 200 and y 150 with "root". Width and height never change.
        /// </summary>
        public virtual string UiElementGetRect(string sRelative = "parent", string option = null)
        {
            //"x" | "y" | "width" | "height"
            //relative=<parent|screen|root|desktop>
            OptionalArgs optArgs = new OptionalArgs(option);
            int x, y, width, height;

            if (_accObject == null)
            {
                Rect rect = Rect.Empty;
                try
                {
                    rect = _uiaElement.Current.BoundingRectangle;
                }
                catch (Exception ex)
                {
                    rect = _uiaLocation;
                }
                x = (int)rect.X;
                y = (int)rect.Y;
                width = (int)rect.Width;
                height = (int)rect.Height;

                if (sRelative == "parent")
                {
                    // The parent is found in the control view, so raw-view-only containers are
                    // skipped.
                    var e = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                    if (e != null)
                    {
                        Rect prect = new Rect(e.Current.BoundingRectangle.Left, e.Current.BoundingRectangle.Top, e.Current.BoundingRectangle.Width, e.Current.BoundingRectangle.Height);
                        x = x - (int)(prect.X);
                        y = y - (int)(prect.Y);
                    }
                }
            }
            else
            {
                Rect rect = _accLocation;
                x = (int)rect.X;
                y = (int)rect.Y;
                width = (int)rect.Width;
                height = (int)rect.Height;

                if (sRelative == "parent")
                {
                    try
                    {
                        // A failure to read the MSAA parent leaves screen coordinates.
                        Rect prect = _accObject.Parent.Location;
                        x = x - (int)(prect.X);
                        y = y - (int)(prect.Y);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (sRelative == "root")
            {
                Rect wrect = GetWindowRectWapper(_mainWindowHandle);
                x = x - (int)(wrect.X);
                y = y - (int)(wrect.Y);
            }

            return JsonConvert.SerializeObject(new JObject() { ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = height });
        }

        public virtual void UiElementScreenShot(string sFile, string sMode = "content", string option = null)
        {
            //"content" | "region"
            OptionalArgs optArgs = new OptionalArgs(option);

            // The window is brought forward first so the captured screen region shows the element.
            SetForeground();

            if (_accObject == null)
            {
                Rect rect = Rect.Empty;
                try
                {
                    rect = _uiaElement.Current.BoundingRectangle;
                }
                catch (Exception ex)
                {
                    rect = _uiaLocation;
                }
                // Captures the live UIA bounds, or the cached bounds if the element can no longer
                // be read.
                ElementUtils.ShotRegion(sFile, rect);
            }
            else
            {
                Rect rect = _accLocation;
                ElementUtils.ShotRegion(sFile, rect);
            }
        }

        /// <summary>
        /// Returns the selector of the ancestor upLevels above. The MSAA object is climbed first,
        /// but only within its own window and never onto a Window-role parent. If levels remain
        /// after that, the MSAA part is dropped and the remaining count is climbed from this
        /// element's UIA element.
        /// </summary>
        public virtual string UiElementGetAncestor(int upLevels, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            AutomationElement _uiaEle = _uiaElement;
            SystemAccessibleObject _accEle = _accObject;

            if (_accObject != null)
            {
                try
                {
                    while (_accEle != null && upLevels > 0)
                    {
                        SystemAccessibleObject parent = null;
                        try
                        {
                            parent = _accEle.Parent;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        if (parent == null
                            || _accEle.Window != parent.Window
                            || parent.RoleIndex == (int)Role.Window)
                            break;
                        _accEle = parent;
                        upLevels--;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Example: upLevels 3, the MSAA climb takes 1 then stops at the window boundary, so 2
            // remain; the selector then drops the MSAA part and comes from the UIA element 2
            // levels above _uiaElement.
            if (upLevels > 0)
            {
                _accEle = null;
            }

            try
            {
                var walker = TreeWalker.ContentViewWalker;
                // Stops at the desktop root or when there is no parent; an exception keeps the
                // element reached so far.
                while (upLevels-- > 0)
                {
                    if (_uiaEle == AutomationElement.RootElement)
                    {
                        break;
                    }
                    var parent = walker.GetParent(_uiaEle);
                    if (parent == null)
                    {
                        break;
                    }
                    _uiaEle = parent;
                }
            }
            catch (Exception)
            {
            }
            // upLevels 0 gives this element's own selector.
            return makeUIASelector(_uiaEle, _accEle);
        }

        /// <summary>
        /// The rows of the table that this element is, or of the first table below it: each row
        /// the texts of its cells. The extraction metadata is not used for desktop tables.
        /// </summary>
        public virtual string UiElementDataScrap(string objExtractMetaData, string option = null)
        {
            // Scrapes table text into a JSON array of rows, each an array of cell texts from
            // GetElementText. Example: [["a","b"],["c","d"]]; with no table the result is "[]".
            OptionalArgs optArgs = new OptionalArgs(option);
            // Uses this element if it is a Table, otherwise the first Table descendant in search
            // order.
            AutomationElement table = _uiaElement.Current.ControlType == ControlType.Table ? _uiaElement
                : _uiaElement.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table));

            JArray rows = new JArray();
            if (table != null)
            {
                // Rows are the table's direct children and cells are each row's direct children,
                // so header elements that are children of the table also become rows.
                foreach (AutomationElement row in table.FindAll(TreeScope.Children, Condition.TrueCondition))
                    rows.Add(new JArray(row.FindAll(TreeScope.Children, Condition.TrueCondition).Cast<AutomationElement>().Select(GetElementText)));
            }
            return JsonConvert.SerializeObject(rows);
        }

        /// <summary>
        /// Captures a region given relative to the element's bounds.
        /// </summary>
        public void Shot(int iTop, int iLeft, int iWidth, int iHeight, string imagePath)
        {
            Rect rect = Rect.Empty;
            try
            {
                rect = _uiaElement.Current.BoundingRectangle;
            }
            catch (Exception ex)
            {
                rect = _uiaLocation;
            }
            // MSAA elements always use their cached MSAA bounds, overriding the UIA bounds just
            // read.
            if (_accObject != null)
                rect = _accLocation;
            ElementUtils.ShotRegion(imagePath, new Rect(rect.Left + iLeft, rect.Top + iTop, iWidth, iHeight));
        }

        /// <summary>
        /// Acts on _currentHandle, the element's own or nearest ancestor window.
        /// </summary>
        public void SetForeground()
        {
            ElementUtils.SetForeground(_currentHandle);
        }

        /// <summary>
        /// Reads the live UIA value with no MSAA path, so it reflects the UIA element even when an
        /// MSAA object is set.
        /// </summary>
        public object GetProperty(AutomationProperty property)
        {
            return _uiaElement.GetCurrentPropertyValue(property);
        }
    }
}
