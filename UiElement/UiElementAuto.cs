/*
 * Exposes UI element automation to COM clients: each element call takes a selector string plus an
 * option string and answers with strings or variants, using "{}", "[]", "" or false as its empty
 * results. Most methods follow one path: parse option into OptionalArgs, validate the selector and
 * delays, enter an AutoDelay, lock the static UIRobot._globalLock, look the element up once
 * through a new UIRobot, call one element method and dispose the element. bContinueOnError turns
 * most failures on that path into the empty result instead of an exception. Error texts come from
 * StringResWapper.TryGetString, so each has a fallback text when the resource lookup yields
 * nothing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using UIRobotCore;
using EltaRen;

namespace UiElement
{
    /// <summary>
    /// Dispatch contract seen by COM clients; the DispId numbers identify each member for dispatch
    /// calls, so changing a number changes which member a client bound to that number reaches.
    /// </summary>
    [Guid("A6343BC8-FFD0-455A-B3B1-423BA7A0CF62")]
    public interface UiElementAuto_Interface
    {
        [DispId(1)]
        string Version();

        /// <summary>
        /// Declared as a variant result; the class fills it with the found element's selector
        /// string, or "{}" on a miss.
        /// </summary>
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object Find(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// Variant result holding a bracketed, comma-joined list of selector strings.
        /// </summary>
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object FindAll(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(4)]
        bool Exists(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(5)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetChildren(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(6)]
        bool GetCheck(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// bCheck defaults to true for COM callers that omit it, so omitting it passes true on to
        /// UiElementSetCheck.
        /// </summary>
        [DispId(7)]
        void SetCheck(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][Optional][DefaultParameterValue(true)] bool bCheck,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// Declared as object yet marshalled as a BSTR, whereas Find, FindAll and GetRect marshal
        /// their object results as variants.
        /// </summary>
        [DispId(8)]
        [return: MarshalAs(UnmanagedType.BStr)]
        object GetSelect(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][Optional][DefaultParameterValue("text")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(9)]
        void SetSelect(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string arrItem,
            [In][Optional][DefaultParameterValue("text")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(10)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetAttribute(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string sAttribute,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(11)]
        void SetAttribute(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string sAttribute,
            [In][MarshalAs(UnmanagedType.BStr)] string sValue,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(12)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetValue(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(13)]
        void SetValue(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string sValue,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// sRelative defaults to "parent" for callers that omit it; the class forwards it
        /// unchanged.
        /// </summary>
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetRect(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][Optional][DefaultParameterValue("parent")][MarshalAs(UnmanagedType.BStr)] string sRelative,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// sMode defaults to "content" for callers that omit it; sFile is checked against a path
        /// pattern in the class.
        /// </summary>
        [DispId(15)]
        void ScreenShot(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string sFile,
            [In][Optional][DefaultParameterValue("content")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        [DispId(16)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object DataScrap(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.BStr)] string objExtractMetaData,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// sMode defaults to "show" and timeOut to 1000; the class rejects a negative timeOut but
        /// accepts zero.
        /// </summary>
        [DispId(17)]
        void Wait(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][Optional][DefaultParameterValue("show")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [In][Optional][DefaultParameterValue(1000)] int timeOut,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);

        /// <summary>
        /// upLevels is marshalled as a 32-bit integer and passed on by the class without a range
        /// check.
        /// </summary>
        [DispId(18)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetAncestor(
            [In][MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [In][MarshalAs(UnmanagedType.I4)] int upLevels,
            [In][MarshalAs(UnmanagedType.BStr)] string option = null);
    }

    /// <summary>
    /// ClassInterfaceType.None means COM sees only the members of UiElementAuto_Interface rather
    /// than a generated class interface; the Guid is the class identity clients create it by.
    /// </summary>
    [Guid("B06A1E9E-735B-4F72-B65B-A110A3563F48")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(UiElementAuto_Interface))]
    public class UiElementAuto : UiElementAuto_Interface
    {
        public string Version()
        {
            // Fixed literal returned to callers; it is not read from the assembly metadata.
            return "1.1.1.1";
        }

        public object Find(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // Find and FindAll skip OptionalArgs and all input checks, handing selector and option
            // straight to UIRobot; a fresh UIRobot is built per call while the shared static lock
            // serialises the element calls of every instance.
            lock (UIRobot._globalLock)
            {
                using (var element = (new UIRobot()).UiElementFind(strElementSelector, option))
                {
                    // The selector string is read before the using block disposes the element; a
                    // null lookup result yields "{}".
                    return element == null ? "{}" : element.GetSelector();
                }
            }
        }

        public object FindAll(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            lock (UIRobot._globalLock)
            {
                // A null result becomes an empty array so the join and the dispose loop need no
                // null checks; zero elements give "[]".
                IUIRobotElement[] elements = (new UIRobot()).UiElementFindAll(strElementSelector, option) ?? new IUIRobotElement[0];
                try
                {
                    // Null entries are dropped before joining, e.g. selectors s1, null, s2 give
                    // "[s1,s2]"; the selector strings are inserted as they come, with no added
                    // quoting.
                    return "[" + string.Join(",", elements.Where(e => e != null).Select(e => e.GetSelector())) + "]";
                }
                finally
                {
                    // Disposal runs in finally, so every returned element is released even if
                    // GetSelector throws part way through the join.
                    foreach (var element in elements)
                        element?.Dispose();
                }
            }
        }

        public bool Exists(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // OptionalArgs is parsed before any check so bContinueOnError can decide whether bad
            // input returns false or throws.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            // IsJsonEmpty treats null, "", "{}" and "[ ]" alike as no selector.
            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return false;
                }

                // If the resource key yields nothing or the native lookup throws, the English
                // fallback becomes the exception message.
                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            // Negative delays are rejected here even though Exists runs without an AutoDelay;
            // option still reaches UiElementExists whole.
            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return false;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            lock (UIRobot._globalLock)
            {
                // The lookup result is returned directly; exceptions from UiElementExists are not
                // caught, so they reach the caller even with bContinueOnError set.
                return ((new UIRobot()).UiElementExists(strElementSelector, option));
            }
        }
        
        public object GetChildren(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // GetChildren answers bad input with "[]", matching the list shape of a children
            // result.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "[]";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "[]";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            // AutoDelay is constructed before the lock is taken and disposed after it is released,
            // so whatever it does with the two delays happens outside the lock, and it is never
            // built when validation exits early.
            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    // FindElementOnce receives only the selector, while option goes to the element
                    // call below; the using disposes the element on every exit path, including the
                    // returns and throws inside it.
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                // A missing element yields "{}" here, whereas the input checks
                                // above yield "[]".
                                return "{}";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        // No try/catch surrounds this call, so its exceptions escape unwrapped
                        // regardless of bContinueOnError, after the element, lock and AutoDelay
                        // are released.
                        return element.UiElementGetChildren(option);
                    }
                }
            }
        }

        public bool GetCheck(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return false;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return false;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return false;
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        // Failures inside the element call are wrapped as a localized prefix plus
                        // the inner message in parentheses, e.g. inner "timeout" becomes
                        // "unexpected error (timeout)" when no resource text exists.
                        try
                        {
                            return element.UiElementGetCheck(option);
                        }
                        catch (Exception e)
                        {
                            // With bContinueOnError set the exception is swallowed and control
                            // falls out of the using, lock and AutoDelay blocks to the false
                            // below.
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringGetCheckExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }

            // Reached only after a swallowed failure of UiElementGetCheck; every other path has
            // already returned or thrown.
            return false;
        }

        public void SetCheck(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [Optional][DefaultParameterValue(true)][In] bool bCheck,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // SetCheck has no result, so each bContinueOnError exit below is a bare return and
            // callers cannot tell a skipped call from a successful one.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return;
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            element.UiElementSetCheck(bCheck, option);
                            // Returning here skips the catch; the using blocks still unwind in
                            // reverse order: element disposal, then lock release, then AutoDelay
                            // disposal.
                            return;
                        }
                        catch (Exception e)
                        {
                            // When continuing on error the failure is dropped and the method ends
                            // without a sign of it.
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringSetCheckExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
        }

        public object GetSelect(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [Optional][DefaultParameterValue("text")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // GetSelect uses "" as its empty result for every early exit and for a swallowed
            // failure.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return "";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // sMode, "text" unless the caller passes another value, is forwarded
                            // unchanged; the element's result goes back as the BSTR-marshalled
                            // object.
                            return element.UiElementGetSelect(sMode, option);
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringGetSelectExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
            // Reached only when bContinueOnError swallowed an exception from UiElementGetSelect.
            return "";
        }

        public void SetSelect(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string arrItem,
            [Optional][DefaultParameterValue("text")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            // arrItem is checked only for null or zero length, so even "[]" or " " passes; because
            // this check precedes the delay check, input with both faults reports the items error.
            if (arrItem == null || arrItem.Length == 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringItemsEmpty", "arrItem empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return;
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // arrItem and sMode are forwarded unchanged, ahead of option.
                            element.UiElementSetSelect(arrItem, sMode, option);
                            return;
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                // Wrapped as prefix plus "(message)", the same shape as the other
                                // setters, with its own resource key.
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringSetSelectExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
        }

        public string GetAttribute(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string sAttribute,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // GetAttribute returns "" for every soft failure, including a missing attribute.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            // An empty attribute name is rejected before delays are checked, so a request with
            // both faults reports the name error.
            if (sAttribute == null || sAttribute.Length == 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringAttrNameEmpty", "sAttribute empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return "";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        String strAttr = null;

                        // Any exception from the lookup is folded into null, so a failing call and
                        // a missing attribute both end in the same "attribute not exist" error and
                        // the original message is lost.
                        try
                        {
                            strAttr = element.UiElementGetAttribute(sAttribute, option);
                        }
                        catch (Exception)
                        {
                            strAttr = null;
                        }

                        // Only null counts as missing; an empty string from the element is a valid
                        // value and is returned as is.
                        if (strAttr == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return "";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringAttrNotExist", "attribute not exist."));
                        }

                        return strAttr;
                    }
                }
            }
        }

        public void SetAttribute(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string sAttribute,
            [MarshalAs(UnmanagedType.BStr)] string sValue,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // SetAttribute validates the selector, then the attribute name, then the delays,
            // returning silently on each when bContinueOnError is set.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (sAttribute == null || sAttribute.Length == 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringAttrNameEmpty", "sAttribute empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return;
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // sValue is not validated, so null or empty values are passed through
                            // to the element.
                            element.UiElementSetAttribute(sAttribute, sValue, option);
                            return;
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringSetAttrExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
        }

        public string GetValue(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // GetValue follows the GetSelect pattern with "" as its empty result for input errors,
            // a missing element and swallowed failures.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return "";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // The element's string is returned unchanged; only exceptions are
                            // wrapped below.
                            return element.UiElementGetValue(option);
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringGetValExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
            // Reached only when bContinueOnError swallowed an exception from UiElementGetValue.
            return "";
        }

        public void SetValue(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string sValue,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // SetValue checks only the selector and delays; the value itself is never checked.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return;
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // sValue has no emptiness check, so an empty string reaches
                            // UiElementSetValue, unlike sAttribute in SetAttribute.
                            element.UiElementSetValue(sValue, option);
                            return;
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringSetValExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
        }

        public object GetRect(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [Optional][DefaultParameterValue("parent")][MarshalAs(UnmanagedType.BStr)] string sRelative,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // The empty result here is "{}", used for every early exit and for a swallowed
            // failure.
            OptionalArgs optionalArgs = new OptionalArgs(option);
            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "{}";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "{}";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return "{}";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // sRelative is forwarded unchanged and the element's result object is
                            // returned as the variant.
                            return element.UiElementGetRect(sRelative, option);
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringGetRectExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
            // Reached only when bContinueOnError swallowed an exception from UiElementGetRect.
            return "{}";
        }

        public void ScreenShot(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string sFile,
            [Optional][DefaultParameterValue("content")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            // File checks come after the delay check, so a negative delay is reported before a
            // missing file name.
            if (sFile == null || sFile.Length == 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringImagePathErr", "sFile empty."));
            }

            // Allows an optional drive prefix such as "C:\" followed by text without / : * ? " < >
            // | or comma; "C:\img\a.png" and "shots\a.png" pass, while "C:/a.png", "D:a.png"
            // (colon without backslash) and "a,b.png" fail.
            Regex rx = new Regex(@"^([a-zA-Z]:\\)?[^\/\:\*\?\""\<\>\|\,]*$");
            if (!rx.Match(sFile).Success)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringImagePathErr", "file path error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return;
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // sMode defaults to "content"; file and mode are forwarded unchanged
                            // ahead of option.
                            element.UiElementScreenShot(sFile, sMode, option);
                            return;
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                // Unlike the other wrappers the fallback prefix ends in a period
                                // with no space, so inner "x" reads "image save error.(x)".
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringImageSaveExp", "image save error.")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
        }

        public object DataScrap(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [MarshalAs(UnmanagedType.BStr)] string objExtractMetaData,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // DataScrap uses "[]" as its empty result for early exits and a swallowed failure.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "[]";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "[]";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    // No element is looked up first; selector and objExtractMetaData go straight
                    // to UIRobot.UiElementDataScrap, so a missing element surfaces as whatever
                    // that method throws or returns.
                    try
                    {
                        return (new UIRobot()).UiElementDataScrap(strElementSelector, objExtractMetaData, option);
                    }
                    catch (Exception e)
                    {
                        if (!optionalArgs.bContinueOnError)
                        {
                            // The fallback prefix has no trailing space, so inner "x" reads
                            // "unexpected error(x)".
                            throw new Exception(StringResWapper.TryGetString("UiElement/StringDataScrapExp", "unexpected error")
                                + string.Format("({0})", e.Message));
                        }
                    }
                }
            }
            // Reached only when bContinueOnError swallowed an exception from UiElementDataScrap.
            return "[]";
        }

        public void Wait(
            [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
            [Optional][DefaultParameterValue("show")][MarshalAs(UnmanagedType.BStr)] string sMode,
            [Optional][DefaultParameterValue(1000)] int timeOut,
            [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            // A timeOut of zero is accepted; only negative values, like negative delays, count as
            // a parameter error.
            if (timeOut < 0 || optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return;
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    // The wait runs while holding the shared static lock, so element calls through
                    // any instance block until it returns or throws.
                    try
                    {
                        (new UIRobot()).UiElementWait(strElementSelector, sMode, timeOut, option);
                        return;
                    }
                    catch (UIRobotException e)
                    {
                        // A UIRobotException supplies its own resource key; that key is looked up,
                        // with e.Message as the fallback when the lookup yields nothing.
                        if (!optionalArgs.bContinueOnError)
                        {
                            throw new Exception(StringResWapper.TryGetString(e.GetErrorKey(), e.Message));
                        }
                    }
                    catch (Exception)
                    {
                        // Any other exception is reported with the wait-timeout text, dropping its
                        // own message whatever its cause.
                        if (!optionalArgs.bContinueOnError)
                        {
                            throw new Exception(StringResWapper.TryGetString("UiElement/StringWaitTimeout", "wait timeout"));
                        }
                    }
                }
            }
        }

        public object GetAncestor(
           [MarshalAs(UnmanagedType.BStr)] string strElementSelector,
           [MarshalAs(UnmanagedType.I4)] int upLevels,
           [MarshalAs(UnmanagedType.BStr)] string option = null)
        {
            // GetAncestor returns "{}" for each soft failure, matching the object shape of a found
            // element.
            OptionalArgs optionalArgs = new OptionalArgs(option);

            if (StringResWapper.IsJsonEmpty(strElementSelector))
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "{}";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "selector empty."));
            }

            if (optionalArgs.iDelayBefore < 0 || optionalArgs.iDelayAfter < 0)
            {
                if (optionalArgs.bContinueOnError)
                {
                    return "{}";
                }

                throw new ArgumentException(StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            using (AutoDelay autoDelay = new AutoDelay(optionalArgs.iDelayBefore, optionalArgs.iDelayAfter))
            {
                lock (UIRobot._globalLock)
                {
                    using (var element = (new UIRobot()).FindElementOnce(strElementSelector))
                    {
                        if (element == null)
                        {
                            if (optionalArgs.bContinueOnError)
                            {
                                return "{}";
                            }

                            throw new Exception(StringResWapper.TryGetString("UiElement/StringElementNotFound", "element not found."));
                        }

                        try
                        {
                            // upLevels goes through unchecked; zero or negative values are left to
                            // UiElementGetAncestor.
                            return element.UiElementGetAncestor(upLevels, option);
                        }
                        catch (UIRobotException e)
                        {
                            // Keyed errors are translated through the resource table as in Wait,
                            // while other exceptions fall to the generic prefix wrapping below.
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString(e.GetErrorKey(), e.Message));
                            }
                        }
                        catch (Exception e)
                        {
                            if (!optionalArgs.bContinueOnError)
                            {
                                throw new Exception(StringResWapper.TryGetString("UiElement/StringGetAncestorExp", "unexpected error ")
                                    + string.Format("({0})", e.Message));
                            }
                        }
                    }
                }
            }
            // Reached only when bContinueOnError swallowed an exception from UiElementGetAncestor.
            return "{}";
        }
    }
}
