/*
 * Wraps one UI element that an external plugin module locates and drives, and carries out robot
 * actions on it by forwarding each request to that module. The module calls take the window handle
 * and a cache id string, and most of them return JSON text that is parsed here. The modules are
 * loaded once into a static list from the subfolders of .\support, chosen by each folder's
 * config.json. The constructor turns a selector into a cache id and confirms that the element has
 * a rectangle, and later operations reuse that handle and id. Pointer and key input either uses
 * the module's own click or value setter in UIA mode, or falls back to a screen point built from
 * the element's rectangle and the UIRobot simulate-or-message helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaRen;
using static EltaRen.Common;

namespace UIRobotCore {
    /// <summary>
    /// An instance exists only after the module has confirmed the element, and it stays bound to
    /// one handle and cache id. It never resolves the selector again, so if the element later
    /// vanishes, each call hits whatever the module reports for a stale id.
    /// </summary>
    public class UIRobotPluginTemplateElement : IUIRobotElement, IDisposable
    {
        /// <summary>
        /// Tag passed with each Logger call made from this class.
        /// </summary>
        const string CLASS_NAME = "UIRobotPluginTemplateElement";
        /// <summary>
        /// Win32 GetAncestor flag that walks the parent chain up to the root window; MainHandle
        /// uses it.
        /// </summary>
        const uint GA_ROOT = 2;
        #region Members
        /// <summary>
        /// Plugin that found the element; every element query and action below goes through it.
        /// </summary>
        private SupportModule _module;
        /// <summary>
        /// Opaque cache id from the module, checked non-empty in the constructor and passed back
        /// with each module call.
        /// </summary>
        private string _eleIdInfo;
        /// <summary>
        /// Parsed form of the selector, kept for GetSelector and for the "html" lookup in
        /// UiElementDataScrap.
        /// </summary>
        private JObject _eleSelector;
        /// <summary>
        /// Window handle sent with every module call, used as the target of UIRobot input and as
        /// the start for GetAncestor.
        /// </summary>
        private IntPtr _currentHandle;
        /// <summary>
        /// Set once by Dispose(bool) so that repeat calls return at once.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Filled by a static initializer the first time the type is used, so the folder scan runs
        /// once per process; it is an empty list if no plugin qualifies.
        /// </summary>
        public static List<SupportModule> _pluginModules = LoadPluginModules();
        #endregion
        #region Special
        /// <summary>
        /// Resolves sel through the module before parsing it, so an invalid JSON string still costs
        /// one module call before JObject.Parse throws. Any of the three checks below throws a
        /// plain Exception, so a caller gets no instance for an element the module can't confirm.
        /// </summary>
        public UIRobotPluginTemplateElement(SupportModule mod, IntPtr hCurrent, string sel)
        {
            _currentHandle = hCurrent;
            _module = mod;
            // An empty or null cache id means the module matched nothing for this selector under
            // hCurrent.
            _eleIdInfo = _module.ElementCacheIdFromSelector(_currentHandle, sel);
            _eleSelector = JObject.Parse(sel);
            if (string.IsNullOrEmpty(_eleIdInfo))
            {
                throw new Exception("Plugin element not found,cachedId empty.");
            }
            // Only used as a probe here; BoundingRectangleOfScreen reads the rectangle again each
            // time it is needed.
            string eleRectInfo = _module.GetRectangleFromElem(_currentHandle, _eleIdInfo);
            if (string.IsNullOrEmpty(eleRectInfo))
            {
                throw new Exception("Plugin element not found,rect empty.");
            }
            // retCode 0 is the only value taken as success; if the key is missing, the int cast of
            // the null token throws instead.
            if ((int)JObject.Parse(eleRectInfo)["retCode"] != 0)
            {
                throw new Exception("Plugin element not found,rect code failed.");
            }
        }

        /// <summary>
        /// Standard dispose pattern; SuppressFinalize stops the finalizer from running for an
        /// instance already disposed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only flips the flag; the shared module is not released, since other instances and the
        /// static list still use it.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
        }
        /// <summary>
        /// Finalizer path with disposing false; it does the same flag-only work.
        /// </summary>
        ~UIRobotPluginTemplateElement()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Re-serializes the parsed selector, so the text comes back compact and may differ in
        /// whitespace from the string given to the constructor.
        /// </summary>
        public string GetSelector()
        {
            return JsonConvert.SerializeObject(_eleSelector);
        }

        /// <summary>
        /// ".\\support" is relative, so it resolves against the current working directory. Each
        /// subfolder needs a config.json naming the module file and giving key_classes,
        /// process_filter, selector_field and mod_lang, plus a non-zero on_off. Folders that fail a
        /// check are skipped, and an exception in one folder is logged without stopping the scan of
        /// the others.
        /// </summary>
        private static List<SupportModule> LoadPluginModules()
        {
            List<SupportModule> mods = new List<SupportModule>();
            if (Directory.Exists(".\\support"))
            {
                DirectoryInfo folder = new DirectoryInfo(".\\support");
                DirectoryInfo[] pluginFolders = folder.GetDirectories();
                foreach (DirectoryInfo pFolder in pluginFolders)
                {
                    // Paths are joined with a backslash by concatenation, so the scan assumes
                    // Windows path syntax.
                    string pFileConfig = pFolder.FullName + "\\config.json";
                    if (File.Exists(pFileConfig))
                    {
                        try
                        {
                            // Config files are read as UTF-8; a parse error goes to the catch
                            // below and only this folder is skipped.
                            JObject pCfg = JObject.Parse(File.ReadAllText(pFileConfig, Encoding.UTF8));
                            // mod_filename is relative to the plugin folder; if the key is missing
                            // the cast yields null, the path becomes the folder plus a backslash,
                            // and the File.Exists check below skips it.
                            string pFileMod = pFolder.FullName + "\\" + (string)pCfg["mod_filename"];
                            if (!File.Exists(pFileMod))
                            {
                                Console.WriteLine((pFileMod + "not exist."));
                                continue;
                            }
                            // Checks only that the keys are present, not their types; a
                            // key_classes that is not an array fails later in the cast at the next
                            // step and lands in the catch.
                            if (null == pCfg.Property("key_classes") ||
                                null == pCfg.Property("process_filter") ||
                                null == pCfg.Property("selector_field") ||
                                null == pCfg.Property("mod_lang"))
                            {
                                Console.WriteLine(("Plugin config error."));
                                continue;
                            }
                            // A missing on_off counts as off, so a plugin must enable itself
                            // explicitly; skipped folders write nothing to the console.
                            if (null == pCfg.Property("on_off") ||
                                0 == (int)pCfg["on_off"])
                            {
                                continue;
                            }
                            JArray keyClses = (JArray)pCfg["key_classes"];
                            // mixed_mode_classes is optional; the empty default turns into an
                            // empty string array below.
                            JArray mixedModeClses = new JArray();
                            if (null != pCfg.Property("mixed_mode_classes"))
                            {
                                mixedModeClses = (JArray)pCfg["mixed_mode_classes"];
                            }
                            string proFilter = (string)pCfg["process_filter"];
                            string propSelField = (string)pCfg["selector_field"];
                            string modLang = (string)pCfg["mod_lang"];
                            // mod_lang picks the module implementation, and both receive the same
                            // arguments, including the folder name. Any other value adds nothing
                            // and logs nothing.
                            if ("stdc" == modLang)
                            {
                                mods.Add(new SupportSTDCModule(keyClses.ToObject<List<string>>().ToArray(),
                                mixedModeClses.ToObject<List<string>>().ToArray(),
                                proFilter, propSelField, pFolder.Name, pFileMod));
                            }
                            else if ("dotnet" == modLang)
                            {
                                mods.Add(new SupportDotNetModule(keyClses.ToObject<List<string>>().ToArray(),
                                mixedModeClses.ToObject<List<string>>().ToArray(),
                                proFilter, propSelField, pFolder.Name, pFileMod));
                            }
                        }
                        catch (Exception e)
                        {
                            // Swallowed after printing, so one broken plugin doesn't stop the
                            // static initializer or leave the list unset.
                            Console.WriteLine(e);
                        }
                    }
                }
            }
            return mods;
        }

        /// <summary>
        /// Scrolls first so that the rectangle read next reflects the element's on-screen position
        /// after scrolling. If the rectangle can't be read, Rect.Empty is passed on to
        /// CalcPointOffset.
        /// </summary>
        private Point CalcClickPoint(OptionalArgs optArgs)
        {
            _module.ScrollIntoView(_currentHandle, _eleIdInfo);
            return ElementUtils.CalcPointOffset(BoundingRectangleOfScreen, optArgs);
        }

        #endregion

        #region CONTROL
        /// <summary>
        /// Enum.TryParse is case-sensitive and also accepts numeric strings; on failure it writes
        /// the enum's zero value into the out variable, overwriting the initializer. iTimeOut is
        /// not consulted.
        /// </summary>
        public void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            MouseButtonType button = MouseButtonType.left;
            _= Enum.TryParse(sButton, out button);
            MouseActionType type = MouseActionType.click;
            _= Enum.TryParse(sType, out type);

            OptionalArgs optArgs = new OptionalArgs(option);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            // The plugin's own click is used only for the left button in UIA mode. A double click
            // is two plugin clicks, and any other action type becomes a single click. A failed
            // click is logged and rethrown.
            if (MouseButtonType.left == button && SimulateModel.UIA == optArgs.sSimulate)
            {
                try
                {
                    _module.ClickElement(_currentHandle, _eleIdInfo, true);
                    if (MouseActionType.dbclick == type)
                    {
                        _module.ClickElement(_currentHandle, _eleIdInfo, true);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }
            else
            {
                // Simulated or message-based path for every other button or simulate mode; the
                // (int) casts truncate, so 100.7 becomes 100.
                Point pointClk = CalcClickPoint(optArgs);
                int x = (int)pointClk.X;
                int y = (int)pointClk.Y;
                // The full action type is passed through here, so a double click or other type is
                // handled by the helper rather than mapped as in the plugin branch.
                UIRobot.MouseSimulateOrMessage(_currentHandle, x, y, button, type, optArgs);
            }
        }

        /// <summary>
        /// Computes the point before the try, so ScrollIntoView or rectangle failures reach the
        /// caller, while errors from the hover itself are only logged.
        /// </summary>
        public void MouseHover(int iTimeOut, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            Point pointClk = CalcClickPoint(optArgs);
            try
            {
                System.Drawing.Point ptCursor = System.Windows.Forms.Control.MousePosition;
                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pointClk.X, (int)pointClk.Y, optArgs);

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.Instance.D(CLASS_NAME, e.Message);
            }
        }
        /// <summary>
        /// Tries the module's value setter first in UIA mode. If that throws anything other than
        /// UIRobotException, it falls back to focusing, optionally clicking, clearing and typing
        /// keystrokes. Validation compares the final value with the expected one and throws
        /// UIRobotException on a mismatch.
        /// </summary>
        public void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardInputText.");
            
            OptionalArgs optArgs = new OptionalArgs(option);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            string sValueExpected = sText;
            // The expected value must be captured before anything changes the field. For example,
            // a field holding "ab" with sText "cd" and bEmptyField false gives "abcd"; with
            // bEmptyField true it is just "cd".
            if (optArgs.bValidate && !bEmptyField)
            {
                // Zero delays make this read immediate.
                sValueExpected = this.UiElementGetValue("{\"iDelayBefore\":0,\"iDelayAfter\":0}") + sText;
            }
            
            try
            {
                if (SimulateModel.UIA == optArgs.sSimulate)
                {
                    // Passes the negation of bEmptyField as the last argument; the expected value
                    // built above assumes that in this case the result is the old value followed
                    // by sText.
                    _module.SetElementValue(_currentHandle, _eleIdInfo, sText, !bEmptyField);

                    if (optArgs.bValidate)
                    {
                        string sValueNew = UiElementGetValue("{\"iDelayBefore\":0,\"iDelayAfter\":0}");
                        if (sValueExpected != sValueNew)
                        {

                            throw new UIRobotException("Validate error.", "Keyboard/StringValidateError");
                        }
                    }
                    // Success here skips the keystroke fallback entirely.
                    return;
                }
            }
            catch (UIRobotException)
            {
                // Validation failures are rethrown so they are not mistaken for a setter failure
                // and retyped.
                throw;
            }
            catch (Exception e)
            {
                // Other failures drop through to the keystroke path, with the same sText and
                // sValueExpected.
                Console.WriteLine(e);
            }
            // A failed focus forces the click-before-input step even when the options didn't ask
            // for it.
            bool bNeedClickBeforeInput = optArgs.bClickBeforeInput;
            try
            {
                // still do clear when fail.
                _module.SetElementFocus(_currentHandle, _eleIdInfo);
                // Short wait so that focus has settled before any click or keys are sent.
                UIRobot.InterruptibleDelay(150);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.Message);
                bNeedClickBeforeInput = true;
                
            }
            if (bNeedClickBeforeInput)
            {

                // The click point comes from CalcClickPoint, so the element is scrolled into view
                // first.
                ElementUtils.ClickBeforeInput(_currentHandle, CalcClickPoint(optArgs));
            }
            if (bEmptyField)
            {
                // First tries a plain module clear. Keystroke deletion below runs only if a value
                // is still read back.
                _module.SetElementValue(_currentHandle, _eleIdInfo, "", false);
                
                string sValue = this.UiElementGetValue();
                if (sValue.Length > 0)
                {
                    // Called once before the backspace loop starts.
                    UIRobot.PrepareInput(_currentHandle, true, optArgs);
                    // 0xFFFF (65535) is a sentinel larger than any realistic length, so the first
                    // pass always presses. For "abc": lengths 3, 2 and 1 each get a backspace, and
                    // the read of "" ends the loop. If a backspace removes nothing, the length
                    // stays 3, which is not below 3, and the loop stops.
                    int keyPressCount = 0xFFFF;
                    while (true)
                    {
                        sValue = this.UiElementGetValue();
                        // set to 0 to abort.
                        if (0 == sValue.Length)
                        {
                            keyPressCount = 0;
                            break;
                        }
                        // if no change after key VK_BACK, clear end.
                        if (sValue.Length >= keyPressCount)
                        {
                            break;
                        }
                        // Key code 8 is sent in message mode whatever simulate mode the options
                        // chose.
                        UIRobot.KeyboardSimulateOrMessageKeyCode(_currentHandle, 8, "press", new OptionalArgs("{\"sSimulate\":\"message\"}"));
                        keyPressCount = sValue.Length;
                    }
                }
                
            }
            // Types the text with iDelayBetweenKeys between keys, after any clearing above.
            UIRobot.KeyboardSimulateOrMessageString(_currentHandle, sText, iDelayBetweenKeys, optArgs);
            if (optArgs.bValidate)
            {                
                // Waits 300 ms before reading, where the UIA check read at once, so that
                // keystrokes have time to land.
                string sValueNew = UiElementGetValue("{\"iDelayBefore\":300,\"iDelayAfter\":0}");
                if (sValueExpected != sValueNew)
                {
                    throw new UIRobotException("Validate error.", "Keyboard/StringValidateError");
                }
            }            
        }
        /// <summary>
        /// The whole body is inside one try, so failures in foreground, focus fallback, click or
        /// key press are logged and swallowed; the caller gets no signal that the key was not sent.
        /// </summary>
        public void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardPressKey.");
            OptionalArgs optArgs = new OptionalArgs(option);
            try
            {
                if (optArgs.bSetForeground)
                {
                    SetForeground();
                }
                // Same focus-then-click fallback as in KeyboardInputText: a failed focus forces a
                // click.
                bool bNeedClickBeforeInput = optArgs.bClickBeforeInput;                
                try
                {
                    _module.SetElementFocus(_currentHandle, _eleIdInfo);
                    UIRobot.InterruptibleDelay(150);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    bNeedClickBeforeInput = true;
                }
                if (bNeedClickBeforeInput)
                {
                    ElementUtils.ClickBeforeInput(_currentHandle, CalcClickPoint(optArgs));
                }
                UIRobot.KeyboardSimulateOrMessageKeyCode(_currentHandle, iKeyCode, "press", optArgs);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.Instance.D(CLASS_NAME, e.Message);
            }
            
        }
        #endregion

        #region COMMON
        /// <summary>
        /// The module returns a "texts" array whose entries each have "text" and "rect". hit is
        /// passed by ref, so the occurrence count carries from one entry to the next instead of
        /// resetting. With iOccurrence 2, an entry whose match leaves hit at 1 is passed over and
        /// the scan goes on. The first entry that meets both conditions is clicked.
        /// </summary>
        public void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            TextMatchRule _sRule = TextMatchRule.instr;
            _= Enum.TryParse(sRule, out _sRule);
            MouseButtonType button = MouseButtonType.left;
            _=Enum.TryParse(sButton, out button);
            MouseActionType type = MouseActionType.click;
            _=Enum.TryParse(sType, out type);
            OptionalArgs optArgs = new OptionalArgs(option);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            int hit = 0;
            try
            {
                string textInfo = _module.GetElementTextInfo(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(textInfo))
                {
                    JObject retInfo = JObject.Parse(textInfo);
                    JArray arrText = (JArray)retInfo["texts"];
                    foreach (JObject ele in arrText)
                    {
                        if (ElementUtils.TextMatchPosition((string)ele["text"], sText, _sRule, ref hit, iOccurrence).pos >= 0 && hit >= iOccurrence)
                        {
                            JObject rect = (JObject)ele["rect"];        // absloute relative to root.
                            // Clicks within the matched text's own rectangle, not the element's,
                            // and without the ScrollIntoView that CalcClickPoint does.
                            Point pointClk = ElementUtils.CalcPointOffset(new Rect((int)rect["x"], (int)rect["y"], (int)rect["width"], (int)rect["height"]), optArgs);
                            UIRobot.MouseSimulateOrMessage(_currentHandle, (int)pointClk.X, (int)pointClk.Y, button, type, optArgs);
                            return;
                        }
                    }
                }
                // Reached both when the module returns no text info and when no entry matches, so
                // the caller can't tell the two apart.
                throw new UIRobotException("Text not found", "Text/StringTextNotFound");
            }
            catch (UIRobotException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Parse or plugin errors are logged and rethrown, so the caller learns that
                // nothing was clicked.
                Logger.Instance.E(CLASS_NAME, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Same matching and occurrence rules as TextClick, but hovers over the matched text's
        /// rectangle; errors are rethrown the same way.
        /// </summary>
        public void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            TextMatchRule _sRule = TextMatchRule.instr;
            _ = Enum.TryParse(sRule, out _sRule);
            OptionalArgs optArgs = new OptionalArgs(option);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            int hit = 0;
            try
            {
                string textInfo = _module.GetElementTextInfo(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(textInfo))
                {
                    JObject retInfo = JObject.Parse(textInfo);
                    JArray arrText = (JArray)retInfo["texts"];
                    foreach (JObject ele in arrText)
                    {
                        if (ElementUtils.TextMatchPosition((string)ele["text"], sText, _sRule, ref hit, iOccurrence).pos >= 0 && hit >= iOccurrence)
                        {
                            JObject rect = (JObject)ele["rect"];        // absloute relative to root.
                            Point pointClk = ElementUtils.CalcPointOffset(new Rect((int)rect["x"], (int)rect["y"], (int)rect["width"], (int)rect["height"]), optArgs);
                            UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pointClk.X, (int)pointClk.Y, optArgs);
                            return;
                        }
                    }
                }
                throw new UIRobotException("Text not found", "Text/StringTextNotFound");
            }
            catch (UIRobotException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Same occurrence scan. On a match it asks the module for the element one pixel inside the
        /// text rectangle's top-left corner, passing that point as both coordinate pairs, and
        /// returns that element's selector. Any failure, including a bad point lookup, returns
        /// "{}", the same as no match.
        /// </summary>
        public string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut=30000, string option = null)
        {
            TextMatchRule _sRule = TextMatchRule.instr;
            _ = Enum.TryParse(sRule, out _sRule);
            OptionalArgs optArgs = new OptionalArgs(option);
            int hit = 0;
            try
            {
                string textInfo = _module.GetElementTextInfo(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(textInfo))
                {
                    JObject retInfo = JObject.Parse(textInfo);
                    JArray arrText = (JArray)retInfo["texts"];
                    foreach (JObject ele in arrText)
                    {
                        if (ElementUtils.TextMatchPosition((string)ele["text"], sText, _sRule, ref hit, iOccurrence).pos >= 0 && hit >= iOccurrence)
                        {
                            JObject rect = (JObject)ele["rect"];        // absloute relative to root.
                            // The +1 offset keeps the probe point inside the rectangle rather than
                            // on its edge.
                            string sFindId = _module.ElementCacheIdFromPoint(_currentHandle,
                                (int)rect["x"] + 1, (int)rect["y"] + 1,
                                (int)rect["x"] + 1, (int)rect["y"] + 1);
                            return _module.GetElementSelector(_currentHandle, sFindId);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return "{}";
        }
        /// <summary>
        /// Returns true on the first qualifying match. Because exceptions are swallowed, a plugin
        /// failure gives false, just as absent text does.
        /// </summary>
        public bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut=30000, string option = null)
        {
            TextMatchRule _sRule = TextMatchRule.instr;
            _ = Enum.TryParse(sRule, out _sRule);
            OptionalArgs optArgs = new OptionalArgs(option);
            int hit = 0;
            try
            {
                string textInfo = _module.GetElementTextInfo(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(textInfo))
                {
                    JObject retInfo = JObject.Parse(textInfo);
                    JArray arrText = (JArray)retInfo["texts"];
                    foreach (JObject ele in arrText)
                    {
                        if (ElementUtils.TextMatchPosition((string)ele["text"], sText, _sRule, ref hit, iOccurrence).pos >= 0 && hit >= iOccurrence)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Concatenates every entry's text with no separator, so "Hello" and "World" give
        /// "HelloWorld". If that is empty it falls back to the element value, and on any exception
        /// it returns "".
        /// </summary>
        public string TextGet(int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            try
            {
                StringBuilder sbAll = new StringBuilder();
                string textInfo = _module.GetElementTextInfo(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(textInfo))
                {
                    JObject retInfo = JObject.Parse(textInfo);
                    JArray arrText = (JArray)retInfo["texts"];
                    foreach (JObject ele in arrText)
                    {
                        string subStr = (string)ele["text"];
                        sbAll.Append(subStr);
                    }
                }
                if (string.IsNullOrEmpty(sbAll.ToString()))
                {
                    sbAll.Append(this.UiElementGetValue());
                }
                return sbAll.ToString();
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// A child may come back as a string cache id or as a JSON object; an object is serialized
        /// compactly and that text is used as its id. Each child's selector is parsed and
        /// collected. Exceptions are not caught, so one bad child aborts the whole call, and empty
        /// info gives "[]".
        /// </summary>
        public string UiElementGetChildren(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            JArray childEles = new JArray();
            string childrenInfo = _module.GetElementChildren(_currentHandle, _eleIdInfo);
            if (!string.IsNullOrEmpty(childrenInfo))
            {
                JObject childrenJson = JObject.Parse(childrenInfo);
                JArray childrenArr = (JArray)childrenJson["children"];

                foreach (JToken child in childrenArr)
                {
                    string childCacheId;
                    if (JTokenType.String==child.Type)
                    {
                        childCacheId = (string)child;
                    }
                    else
                    {
                        childCacheId = JsonConvert.SerializeObject(child);
                    }
                    childEles.Add(JObject.Parse(_module.GetElementSelector(_currentHandle, childCacheId)));
                    GC.Collect();
                }
            }
            return JsonConvert.SerializeObject(childEles);
        }

        /// <summary>
        /// True only when "checked" equals 1. Any other value, empty info, a missing key or an
        /// exception gives false.
        /// </summary>
        public bool UiElementGetCheck(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);            
            try
            {
                string eleStateInfo = _module.GetElementChecked(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(eleStateInfo))
                {
                    JObject statusInfo = JObject.Parse(eleStateInfo);
                    if (1==(int)statusInfo["checked"])
                    {
                        return true;
                    }
                }                
            }
            catch (Exception)
            {                
            }
            return false;
        }
        /// <summary>
        /// Failures are swallowed silently, so a caller can't tell whether the state changed.
        /// </summary>
        public void UiElementSetCheck(bool bCheck = true, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            try
            {
                _module.SetElementChecked(_currentHandle, _eleIdInfo, bCheck, true);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The parsed mode is sent to the module as its integer value. Empty info or an exception
        /// gives "[]"; otherwise the call returns the "selectedItems" value serialized.
        /// </summary>
        public string UiElementGetSelect(string sMode = "text", string option = null)
        {
            SelectionModel mode = SelectionModel.text;
            _ = Enum.TryParse(sMode, out mode);
            OptionalArgs optArgs = new OptionalArgs(option);
            try
            {
                JArray arrSelected = new JArray();
                string elesInfo = _module.GetElementSelectedItems(_currentHandle, _eleIdInfo, (int)mode);
                if (!string.IsNullOrEmpty(elesInfo))
                {
                    JObject selsInfo = JObject.Parse(elesInfo);
                    arrSelected = (JArray)selsInfo["selectedItems"];
                }
                return JsonConvert.SerializeObject(arrSelected);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return "[]";
        }
        /// <summary>
        /// arrItem is passed through unparsed in whatever format the module expects; failures are
        /// only printed.
        /// </summary>
        public void UiElementSetSelect(string arrItem, string sMode = "text", string option = null)
        {
            SelectionModel mode = SelectionModel.text;
            _ = Enum.TryParse(sMode, out mode);
            OptionalArgs optArgs = new OptionalArgs(option);
            try
            {
                _module.SetElementSelectedItems(_currentHandle, _eleIdInfo, arrItem, (int)mode);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// The module call sits outside the try, so its exceptions reach the caller; only parsing
        /// the reply is guarded. Empty info or a parse failure gives "".
        /// </summary>
        public string UiElementGetAttribute(string sAttribute, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            string attrInfo = _module.GetElementAttribute(_currentHandle, _eleIdInfo, sAttribute);
            try
            {
                if (!string.IsNullOrEmpty(attrInfo))
                {
                    JObject attrJson = JObject.Parse(attrInfo);
                    return (string)(attrJson["attr"]);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }            
            return "";
        }
        /// <summary>
        /// No guard: module exceptions propagate directly.
        /// </summary>
        public void UiElementSetAttribute(string sAttribute, string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            _module.SetElementAttribute(_currentHandle, _eleIdInfo, sAttribute, sValue);
        }

        /// <summary>
        /// Returns "" for empty info, a missing or null "value", or any exception.
        /// KeyboardInputText and TextGet therefore treat a read failure as an empty field.
        /// </summary>
        public string UiElementGetValue(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            string valInfo = "";
            try
            {
                string eleValInfo = _module.GetElementValue(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(eleValInfo))
                {
                    JObject eleVal = JObject.Parse(eleValInfo);
                    valInfo = (string)eleVal["value"] ?? "";
                }
            }
            catch (Exception)
            {
            }
            return valInfo;
        }
        /// <summary>
        /// Unlike the other setters, failures are printed and then rethrown.
        /// </summary>
        public void UiElementSetValue(string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            try
            {
                _module.SetElementValue(_currentHandle, _eleIdInfo, sValue, false);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
        /// <summary>
        /// Starts from screen coordinates. "root" subtracts the top-left of the top-level window,
        /// found through UI Automation; "parent" subtracts the parent's rectangle from the module.
        /// Any other value leaves screen coordinates. Width and height are never adjusted. For
        /// example, an element at (500,300) with a parent at (450,280) gives x 50 and y 20.
        /// </summary>
        public string UiElementGetRect(string sRelative = "parent", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            Rect eleRect = BoundingRectangleOfScreen;
            int x = (int)eleRect.Left;
            int y = (int)eleRect.Top;
            int w = (int)eleRect.Width;
            int h = (int)eleRect.Height;
            if ("root" == sRelative)
            {
                Rect mRect = AutomationElement.FromHandle(MainHandle).Current.BoundingRectangle;
                x -= (int)mRect.Left;
                y -= (int)mRect.Top;
            }
            if ("parent" == sRelative)
            {
                // The parent's rectangle is parsed outside any try, so a malformed reply throws;
                // if there is no parent id, the screen coordinates are returned.
                string parentId = _module.GetElementParentId(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(parentId))
                {
                    string prantRectInfo = _module.GetRectangleFromElem(_currentHandle, parentId);
                    if (!string.IsNullOrEmpty(prantRectInfo))
                    {
                        JObject pRectInfo = JObject.Parse(prantRectInfo);
                        Rect pRect = new Rect((int)pRectInfo["x"], (int)pRectInfo["y"], (int)pRectInfo["width"], (int)pRectInfo["height"]);
                        x -= (int)pRect.Left;
                        y -= (int)pRect.Top;
                    }
                }
            }
            JObject retRect = new JObject();
            retRect["x"] = x;
            retRect["y"] = y;
            retRect["width"] = w;
            retRect["height"] = h;
            return JsonConvert.SerializeObject(retRect);
        }
        /// <summary>
        /// Asks the module on every read, so it follows the element if it moves; it gives
        /// Rect.Empty on empty info or any error.
        /// </summary>
        private Rect BoundingRectangleOfScreen
        {
            get
            {
                try
                {
                    string eleRectInfo = _module.GetRectangleFromElem(_currentHandle, _eleIdInfo);
                    if (!string.IsNullOrEmpty(eleRectInfo))
                    {
                        JObject eleRect = JObject.Parse(eleRectInfo);
                        return new Rect((int)eleRect["x"], (int)eleRect["y"], (int)eleRect["width"], (int)eleRect["height"]);
                    }
                }
                catch (Exception)
                {
                }                
                return System.Windows.Rect.Empty;
            }
        }
        /// <summary>
        /// Accepts only integer pixel values: "12px" gives 12, while "1.5px", "auto" or any failure
        /// give 0, so a missing value counts as no offset.
        /// </summary>
        private int GetCssAsInt(string cssName)
        {
            try
            {
                string cssValInfo = _module.GetElementCss(_currentHandle, _eleIdInfo, cssName);
                if (!string.IsNullOrEmpty(cssValInfo))
                {
                    string valStr = (string)JObject.Parse(cssValInfo)["css"];
                    if (valStr.EndsWith("px"))
                    {
                        int val = 0;
                        if (int.TryParse(valStr.Substring(0, valStr.Length - 2), out val))
                        {
                            return val;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Box-model crop around the element's rectangle. "margin" grows it outward by the margins;
        /// "padding" shrinks it by the border widths; "content" shrinks it by borders and then
        /// padding. Any other mode keeps the rectangle as is. For example, left 100 and right 300
        /// with 2px borders and 10px padding on each side give content edges at 112 and 288, a
        /// width of 176.
        /// </summary>
        public void UiElementScreenShot(string sFile, string sMode = "content", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            Rect eleShotRect = BoundingRectangleOfScreen;
            int sLeft = (int)eleShotRect.Left;
            int sTop = (int)eleShotRect.Top;
            int sRight = (int)eleShotRect.Right;
            int sBottom = (int)eleShotRect.Bottom;
            if ("margin" == sMode)
            {
                sLeft -= GetCssAsInt("margin-left");
                sTop -= GetCssAsInt("margin-top");
                sRight += GetCssAsInt("margin-right");
                sBottom += GetCssAsInt("margin-bottom");
            }
            else
            {
                if ("padding" == sMode ||
                    "content" == sMode)
                {
                    sLeft += GetCssAsInt("border-left-width");
                    sTop += GetCssAsInt("border-top-width");
                    sRight -= GetCssAsInt("border-right-width");
                    sBottom -= GetCssAsInt("border-bottom-width");
                }
                if ("content" == sMode)
                {
                    sLeft += GetCssAsInt("padding-left");
                    sTop += GetCssAsInt("padding-top");
                    sRight -= GetCssAsInt("padding-right");
                    sBottom -= GetCssAsInt("padding-bottom");
                }
            }
            Rect crop = new Rect(sLeft, sTop, sRight - sLeft, sBottom - sTop);
            ElementUtils.ShotRegion(sFile, crop);
        }

        
        /// <summary>
        /// Reads ExtractTable and Columns from the metadata, picks a start element, lets the module
        /// extract data from it, and returns the "grid" array, or "[]" if the reply is empty or its
        /// retCode is non-zero.
        /// </summary>
        public string UiElementDataScrap(string objExtractMetaData, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            JObject jsonMeta = JObject.Parse(objExtractMetaData);
            int extractTable = (int)jsonMeta["ExtractTable"];
            string strColumns = jsonMeta["Columns"].ToString();
            JArray extractColumnsMeta = new JArray();
            // Compares against the text length because an empty array serializes as "[]", length
            // 2, and so keeps the empty default.
            if (!string.IsNullOrEmpty(strColumns) && strColumns.Length > 2)
            {
                extractColumnsMeta = (JArray)jsonMeta["Columns"];
            }
            JArray extractElements = new JArray();
            string startEleId = _eleIdInfo;
            // The selector's "html" part gives the starting tag: an object supplies tagName, and
            // an array supplies the tag of its last entry.
            if (_eleSelector.ContainsKey("html"))
            {
                string html = "";
                if (_eleSelector["html"].Type==JTokenType.Object)
                {
                    html = (string)((JObject)_eleSelector["html"])["tagName"];
                }
                else if (_eleSelector["html"].Type == JTokenType.Array)
                {
                    JArray arrHtml = (JArray)_eleSelector["html"];
                    html = (string)((JObject)arrHtml[arrHtml.Count - 1])["tag"];
                }
                if (extractTable != 0 && !string.IsNullOrEmpty(html))
                {
                    // find the table upwards.
                    html = html.ToUpper();
                    int upLevelCt = 0;
                    // Climbs at most three parents looking for a TABLE, stopping early at BODY, at
                    // a missing parent or at an unreadable tag. For TD, then TR, TBODY and TABLE,
                    // the start moves three times and lands on the table. A TABLE found fourth is
                    // not used, because the counter check breaks before the move.
                    while (html != "TABLE")
                    {
                        string parentId = _module.GetElementParentId(_currentHandle, startEleId);
                        if(string.IsNullOrEmpty(parentId))
                        {
                            break;
                        }
                        string parentEleTag = _module.GetElementAttribute(_currentHandle, parentId, "tag");
                        try
                        {
                            html = ((string)JObject.Parse(parentEleTag)["attr"]).ToUpper();
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        // Breaks before moving, so the start stays below BODY and never becomes
                        // the body element.
                        if (html == "BODY")
                        {
                            break;
                        }
                        if (upLevelCt++>=3)
                        {
                            break;
                        }
                        startEleId = parentId;
                    }
                }
            }

            // Table mode is on for any non-zero ExtractTable, and the column metadata is sent as
            // JSON text.
            string extractedInfo = _module.OnExtractDataByPattern(_currentHandle, startEleId,
                Convert.ToBoolean(extractTable),
                JsonConvert.SerializeObject(extractColumnsMeta));

            if (!string.IsNullOrEmpty(extractedInfo))
            {
                JObject extracted = JObject.Parse(extractedInfo);
                
                if (null != extracted)
                {
                    // retCode 0 is the only success; other codes leave the empty result.
                    if (0 == (int)extracted["retCode"])
                    {
                        JObject extractedData = (JObject)extracted["data"];
                        JArray headers = (JArray)extractedData["headers"];
                        extractElements= (JArray)extractedData["grid"];
                    }
                }
            }
            
            return JsonConvert.SerializeObject(extractElements);
        }


        /// <summary>
        /// Walks up at most upLevels parents, stopping early at a missing parent or one that
        /// returns the same id. A zero or negative count returns this element's own selector.
        /// </summary>
        public string UiElementGetAncestor(int upLevels, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            string startEleId = _eleIdInfo;
            while (upLevels-- > 0)
            {
                string parentId = _module.GetElementParentId(_currentHandle, startEleId);
                if (string.IsNullOrEmpty(parentId) || parentId==startEleId)
                {
                    break;
                }
                startEleId = parentId;
            }
            if (string.IsNullOrEmpty(startEleId))
            {
                throw new UIRobotException("No parent", "UiElement/StringNoParent");
            }
            return _module.GetElementSelector(_currentHandle, startEleId);
        }
        #endregion

        #region BASE
        /// <summary>
        /// Acts on this element's window handle, not on the root window.
        /// </summary>
        public void SetForeground()
        {
            ElementUtils.SetForeground(_currentHandle);
        }

        /// <summary>
        /// Plugin elements expose no UI Automation properties, so this returns null for any
        /// property.
        /// </summary>
        public object GetProperty(System.Windows.Automation.AutomationProperty property)
        {
            return null;
        }

        public int GetValidHandle()
        {
            // The explicit IntPtr-to-int conversion throws OverflowException if the handle value
            // does not fit in an Int32.
            return (int)_currentHandle;
        }

        /// <summary>
        /// Looked up on each read through User32.GetAncestor with GA_ROOT; UiElementGetRect "root"
        /// and GetMainHandle use it.
        /// </summary>
        private IntPtr MainHandle
        {
            get
            {
                return User32.GetAncestor(_currentHandle, GA_ROOT);
            }
        }

        public int GetMainHandle()
        {
            return (int)MainHandle;
        }

        /// <summary>
        /// The offsets are relative to the element's on-screen top-left, while width and height are
        /// absolute; an element at (200,100) with iLeft 10 and iTop 5 gives a region starting at
        /// (210,105).
        /// </summary>
        public void Shot(int iTop, int iLeft, int iWidth, int iHeight, string imagePath)
        {
            Rect rectEle = BoundingRectangleOfScreen;
            ElementUtils.ShotRegion(imagePath, new Rect(rectEle.Left + iLeft, rectEle.Top + iTop, iWidth, iHeight));
        }
        #endregion

    }
    /// <summary>
    /// Pairs a start position with a length, set from p and l.
    /// </summary>
    struct Range { public int pos, len; public Range(int p, int l) { pos = p; len = l; } }
}
