/*
 * Exposes text-based UI actions to COM clients: click, hover, find, existence check and reading an
 * element's text. Each action parses the option string into OptionalArgs, then checks the
 * selector, the text and the numeric arguments. It then opens an AutoDelay scope built from the
 * before and after delay values, finds the element under UIRobot._globalLock and hands the work to
 * the element's matching text method. Failures throw with a message looked up by key, with an
 * English fallback. When the options set bContinueOnError, the method returns a neutral value
 * instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using UIRobotCore;
using EltaRen;

namespace Text
{
    /// <summary>
    /// The Guid and ComSourceInterfaces attributes tie this class to TextAuto_Interface for COM.
    /// With ClassInterfaceType.None, COM clients see only that interface's members, so a new public
    /// method must also be declared there with its own DispId.
    /// </summary>
    [Guid("8EA2CC2D-7D37-4D78-A856-FBCBF83E015E"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(TextAuto_Interface))]
    public class TextAuto : TextAuto_Interface
    {
        /// <summary>
        /// Fixed version string reported to COM clients.
        /// </summary>
        public string Version()
        {
            return "1.1.1.1";
        }

        /// <summary>
        /// Checks run in a fixed order: selector, then text, then negative delays, occurrence or
        /// timeout. Each failure either returns silently when bContinueOnError is set or throws
        /// ArgumentException with a localized message. An iOccurrence or iTimeOut of 0 passes; only
        /// negative values are rejected.
        /// </summary>
        public void Click(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);

            // A selector made only of brackets, braces and whitespace, such as "{}", is treated as
            // missing.
            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if(opt.bContinueOnError)
                    return;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringSelectorEmpty", "selector empty.")); ;
            }

            // Null and zero-length text are rejected, but text made only of spaces passes.
            if (null == sText || sText.Length == 0)
            {
                if(opt.bContinueOnError)
                    return;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringTextEmpty", "text empty."));
            }

            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut  < 0)
            {
                if(opt.bContinueOnError)
                    return;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringParamsErr", "params error."));
            }

            // The delay values were already checked above, so AutoDelay is only ever built with
            // non-negative values.
            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                // FindElement and the text action both run while UIRobot._globalLock is held, so
                // other calls locking the same object cannot run between them. The lock stays held
                // across the FindElement call, which receives iTimeOut.
                lock (UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    // The element is disposed when this block exits, including on the early
                    // returns and throws inside it.
                    using (var element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if(null == element)
                        {
                            if(opt.bContinueOnError)
                                return;
                            throw new Exception(StringResWapper.TryGetString("Text/StringElementNotFound", "element not found."));
                        }
                        // Only UIRobotException is translated here: its error key selects a
                        // localized message, and its own Message is the fallback. Other exception
                        // types pass through unchanged, whatever bContinueOnError says. The raw
                        // option string is also handed to TextClick.
                        try
                        {
                            element.TextClick(sText, sRule, iOccurrence, sButton, sType, iTimeOut, option);
                        }
                        catch (UIRobotException e)
                        {
                            if(opt.bContinueOnError)
                                return;
                            throw new Exception(StringResWapper.TryGetString(e.GetErrorKey(), e.Message));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same checks, locking and error handling as Click, but it calls TextHover, which takes no
        /// button or click type.
        /// </summary>
        public void Hover(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if(opt.bContinueOnError)
                    return;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringSelectorEmpty", "selector empty.")); ;
            }

            if (null == sText || sText.Length == 0)
            {
                if(opt.bContinueOnError)
                    return;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringTextEmpty", "text empty."));
            }

            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut  < 0)
            {
                if(opt.bContinueOnError)
                    return;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringParamsErr", "params error."));
            }

            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    using (var element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if(null == element)
                        {
                            if(opt.bContinueOnError)
                                return;
                            throw new Exception(StringResWapper.TryGetString("Text/StringElementNotFound", "element not found."));
                        }
                        try
                        {
                            element.TextHover(sText, sRule, iOccurrence, iTimeOut, option);
                        }
                        catch (UIRobotException e)
                        {
                            if(opt.bContinueOnError)
                                return;
                            throw new Exception(StringResWapper.TryGetString(e.GetErrorKey(), e.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On any failure handled here with bContinueOnError set, returns the empty JSON object
        /// string "{}"; otherwise it returns the TextFind result as is. Unlike Click and Hover,
        /// exceptions from TextFind are not caught, so they reach the caller even when
        /// bContinueOnError is set.
        /// </summary>
        public object Find(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if(opt.bContinueOnError)
                    return "{}";
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringSelectorEmpty", "selector empty.")); ;
            }

            if (null == sText || sText.Length == 0)
            {
                if(opt.bContinueOnError)
                    return "{}";
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringTextEmpty", "text empty."));
            }

            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut  < 0)
            {
                if(opt.bContinueOnError)
                    return "{}";
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringParamsErr", "params error."));
            }

            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    using (var element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if(null == element)
                        {
                            if(opt.bContinueOnError)
                                return "{}";
                            throw new Exception(StringResWapper.TryGetString("Text/StringElementNotFound", "element not found."));
                        }
                        return element.TextFind(sText, sRule, iOccurrence, iTimeOut, option);
                    }
                }
            }
        }

        /// <summary>
        /// Invalid input returns false only when bContinueOnError is set, but a missing element
        /// returns false whatever that flag says. The TextExists result is returned unchanged.
        /// </summary>
        public bool Exists(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if(opt.bContinueOnError)
                    return false;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringSelectorEmpty", "selector empty."));
            }

            if (null == sText || sText.Length == 0)
            {
                if(opt.bContinueOnError)
                    return false;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringTextEmpty", "text empty."));
            }

            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut  < 0)
            {
                if(opt.bContinueOnError)
                    return false;
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringParamsErr", "params error."));
            }

            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    using (var element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if(null == element)
                        {
                            return false;
                        }
                        return element.TextExists(sText, sRule, iOccurrence, iTimeOut, option);
                    }
                }
            }
        }
        /// <summary>
        /// Reads an element's text without a search string, so only the selector, delays and
        /// timeout are checked. Failures under bContinueOnError give an empty string. The option
        /// string defaults to empty rather than null and is passed unparsed to TextGet.
        /// </summary>
        public string Get(string strElementSelector, int iTimeOut = 30000, string strOption = "")
        {
            var opt = new OptionalArgs(strOption);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if(opt.bContinueOnError)
                    return "";
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringSelectorEmpty", "selector empty.")); ;
            }

            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0)
            {
                if(opt.bContinueOnError)
                    return "";
                throw new ArgumentException(StringResWapper.TryGetString("Text/StringParamsErr", "params error."));
            }

            using (new AutoDelay(opt.iDelayBefore, opt.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    UIRobot uiRobot = new UIRobot();
                    using (var element = uiRobot.FindElement(strElementSelector, iTimeOut))
                    {
                        if(null == element)
                        {
                            if(opt.bContinueOnError)
                                return "";
                            throw new Exception(StringResWapper.TryGetString("Text/StringElementNotFound", "element not found."));
                        }
                        return element.TextGet(iTimeOut, strOption);
                    }
                }
            }
        }
    }
}
