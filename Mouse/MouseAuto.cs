using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using UIRobotCore;
using static UIRobotCore.UIRobot;
using System.Collections.Concurrent;
using EltaRen;
using System.Timers;

namespace Mouse
{
    /// <summary>
    /// COM-visible class. Callers bind through MouseAuto_Interface, so the DispIds and defaults
    /// declared there are what script hosts see.
    /// </summary>
    [
        Guid("8967D612-B340-4ED1-B87E-7220805DF304"),
        ClassInterface(ClassInterfaceType.None),
        ComSourceInterfaces(typeof(MouseAuto_Interface))
    ]
    public class MouseAuto : MouseAuto_Interface
    {
        public string Version()
        {
            return "1.1.1.1";
        }

        /// <summary>
        /// Finds the element by selector, then performs a button action on it. With
        /// bContinueOnError every failure returns silently instead of throwing, including a bad
        /// selector, bad parameters, a missing element or a failed action.
        /// </summary>
        public void Action(string strElementSelector,
            String sButton = "left",
            String sType = "click",
            int iTimeOut = 10000,
            String option = null)
        {
            string fullpath = "Mouse.Action";
            UIRobotCore.OptionalArgs _options = new UIRobotCore.OptionalArgs(option);
            // A selector made only of whitespace, brackets and braces, such as "[ {} ]", counts as
            // empty here.
            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (_options.bContinueOnError) return;
                throw new ArgumentException("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringSelectorEmpty", "selector empty."));
            }
            // Negative delays or timeout are rejected before any wait or search begins.
            if (_options.iDelayBefore < 0 || _options.iDelayAfter < 0 || iTimeOut < 0)
            {
                if (_options.bContinueOnError) return;
                throw new ArgumentException("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringParamsErr", "params error."));
            }
            // Disposing AutoDelay closes the using block, so the after-delay also applies on the
            // early returns and throws inside it.
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                // The shared lock serializes every robot operation in this process. Only one
                // find-and-act sequence runs at a time.
                lock (UIRobotCore.UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    UIRobotFindOption_Enum option_elm = UIRobotFindOption_Enum.UIRobotFindOption_None;
                    // SetForeground is the only find option driven by the optional arguments.
                    // Otherwise the search runs with no options.
                    if (_options.bSetForeground) option_elm |= UIRobotFindOption_Enum.UIRobotFindOption_SetForeground;
                    uiRobot.SetOption((int)option_elm);

                    // iTimeOut bounds the element search here and is passed again to the action
                    // itself.
                    using (IUIRobotElement element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if (element == null)
                        {
                            if (_options.bContinueOnError) return;
                            throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringElementNotFound", "element not found."));
                        }
                        try
                        {
                            // The raw option string is forwarded unchanged, so the element action
                            // sees the same optional arguments.
                            element.MouseAction(sButton, sType, iTimeOut, option);
                        }
                        catch (UIRobotException ex)
                        {
                            if (_options.bContinueOnError) return;
                            // UIRobotException supplies its own resource key. Its message is the
                            // fallback text when that key has no localized string.
                            throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString(ex.GetErrorKey(), ex.Message));
                        }
                        catch (Exception ex)
                        {
                            if (_options.bContinueOnError) return;
                            // Any other error keeps its original message in parentheses after the
                            // localized prefix.
                            throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringElementOpErr", "unexpected error ") + string.Format("({0})", ex.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same validation, locking and error flow as Action, but it hovers instead of clicking.
        /// </summary>
        public void Hover(string strElementSelector, int iTimeOut, string strOption = "")
        {
            string fullpath = "Mouse.Hover";
            UIRobotCore.OptionalArgs _options = new UIRobotCore.OptionalArgs(strOption);
            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (_options.bContinueOnError) return;
                throw new ArgumentException("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringSelectorEmpty", "selector empty."));
            }
            if (_options.iDelayBefore < 0 || _options.iDelayAfter < 0 || iTimeOut < 0)
            {
                if (_options.bContinueOnError) return;
                throw new ArgumentException("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringParamsErr", "params error."));
            }
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                lock (UIRobotCore.UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    UIRobotFindOption_Enum option = UIRobotFindOption_Enum.UIRobotFindOption_None;
                    if (_options.bSetForeground) option |= UIRobotFindOption_Enum.UIRobotFindOption_SetForeground;
                    uiRobot.SetOption((int)option);

                    using (IUIRobotElement element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if (element == null)
                        {
                            if (_options.bContinueOnError) return;
                            throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringElementNotFound", "element not found."));
                        }
                        try
                        {
                            element.MouseHover(iTimeOut, strOption);
                        }
                        catch (UIRobotException ex)
                        {
                            if (_options.bContinueOnError) return;
                            throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString(ex.GetErrorKey(), ex.Message));
                        }
                        catch (Exception ex)
                        {
                            if (_options.bContinueOnError) return;
                            throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringElementOpExp", "unexpected error ") + string.Format("({0})", ex.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the cursor position without the lock or delays. The returned object's shape comes
        /// from UIRobot.MouseGetPos.
        /// </summary>
        public object GetPos()
        {
            UIRobot uiRobot = new UIRobot();
            return uiRobot.MouseGetPos();
        }

        /// <summary>
        /// Reports the busy-cursor state without locking, validation or delays.
        /// </summary>
        public bool IsBusy()
        {
            UIRobot uiRobot = new UIRobot();
            return uiRobot.MouseIsBusy();
        }
        /// <summary>
        /// This wait does not take the global lock, so other robot calls can proceed while it
        /// blocks. Only UIRobotException is converted. Other exceptions propagate even when
        /// bContinueOnError is set.
        /// </summary>
        public void WaitCursorIdle(int iTimeOut, String strOption = "")
        {
            string fullpath = "Mouse.WaitCursorIdle";
            UIRobotCore.OptionalArgs _options = new UIRobotCore.OptionalArgs(strOption);
            if (_options.iDelayBefore < 0 || _options.iDelayAfter < 0 || iTimeOut < 0)
            {
                if (_options.bContinueOnError) return;
                throw new ArgumentException("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringParamsErr", "params error."));
            }
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                try
                {
                    UIRobot uiRobot = new UIRobot();
                    uiRobot.MouseWaitCursorIdle(iTimeOut, strOption);
                }
                catch (UIRobotException ex)
                {
                    if (_options.bContinueOnError) return;
                    throw new Exception("Exception in " + fullpath + "," + StringResWapper.TryGetString(ex.GetErrorKey(), ex.Message));
                }
            }
        }

        /// <summary>
        /// Move, Click and Drag do not validate the delays or catch errors. Failures from UIRobot
        /// reach the caller regardless of bContinueOnError.
        /// </summary>
        public void Move(int x, int y, bool bRelative = false, String strOption = "")
        {
            OptionalArgs _options = new OptionalArgs(strOption);
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                lock (UIRobotCore.UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    uiRobot.MouseMove(x, y, bRelative, strOption);
                }
            }
        }

        public void Click(String sButton = "left",
            String sAction = "click",
            String sKeyModifiers = null,
            String strOption = "")
        {
            OptionalArgs _options = new OptionalArgs(strOption);
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                lock (UIRobotCore.UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    uiRobot.MouseClick(sButton, sAction, sKeyModifiers, strOption);
                }
            }
        }

        public void Drag(int sx, int sy, int dx, int dy,
            String sButton = "left",
            String sKeyModifiers = null,
            String strOption = "")
        {
            OptionalArgs _options = new OptionalArgs(strOption);
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                lock (UIRobotCore.UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    uiRobot.MouseDrag(sx, sy, dx, dy, sButton, sKeyModifiers, strOption);
                }
            }
            
        }

        /// <summary>
        /// A direction of "down" or "up", in any case, overrides the sign of iCount. Any other
        /// value, or none, passes iCount through as given.
        /// </summary>
        public void Wheel(int iCount, String sDirection = null, String sKeyModifiers = null, String strOption = "")
        {
            string fullpath = "Mouse.Wheel";
            OptionalArgs _options = new OptionalArgs(strOption);
            // Only the delays are checked, because iCount may be negative.
            if (_options.iDelayBefore < 0 || _options.iDelayAfter < 0)
            {
                if (_options.bContinueOnError) return;
                throw new ArgumentException("Exception in " + fullpath + "," + StringResWapper.TryGetString("Mouse/StringParamsErr", "params error."));
            }
            using (new AutoDelay(_options.iDelayBefore, _options.iDelayAfter))
            {
                lock (UIRobotCore.UIRobot._globalLock)
                {
                    if (!String.IsNullOrEmpty(sDirection))
                    {
                        if (sDirection.Equals("down", StringComparison.OrdinalIgnoreCase))
                        {
                            UIRobot uiRobot = new UIRobot();
                            // Forces a negative count, so "down" with -3 or 3 both send -3.
                            uiRobot.MouseWheel(Math.Abs(iCount) * -1, sKeyModifiers, strOption);
                            return;
                        }
                        else if (sDirection.Equals("up", StringComparison.OrdinalIgnoreCase))
                        {
                            UIRobot uiRobot = new UIRobot();
                            // Forces a positive count, so "up" with -3 sends 3.
                            uiRobot.MouseWheel(Math.Abs(iCount), sKeyModifiers, strOption);
                            return;
                        }
                    }
                    // Reached only when no recognized direction was given. The sign of iCount then
                    // decides the scroll direction.
                    UIRobot uiRobot2 = new UIRobot();
                    uiRobot2.MouseWheel(iCount, sKeyModifiers, strOption);
                }
            }
        }
    };
}
