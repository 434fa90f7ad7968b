using System;

namespace UIRobotCore
{
    /// <summary>
    /// An element found by UIRobot: UIRobotElement for UI Automation and MSAA, or
    /// UIRobotPluginTemplateElement for a support module's selector.
    /// </summary>
    public interface IUIRobotElement : IDisposable
    {
        /// <summary>
        /// Callers own each element and dispose it. UIRobot wraps the ones it finds in using
        /// blocks.
        /// </summary>
        int GetValidHandle();
        int GetMainHandle();
        string GetSelector();
        /// <summary>
        /// Every option parameter here is OptionalArgs JSON, and null keeps the defaults.
        /// UIRobot.UiElementDataScrap calls this with its own fixed option string.
        /// </summary>
        void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = 10000, string option = null);
        void MouseHover(int iTimeOut, string option = null);
        void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 10000, string option = null);
        void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, string option = null);
        string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, string option = null);
        bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, string option = null);
        string TextGet(int iTimeOut = 10000, string option = null);
        string UiElementGetChildren(string option = null);
        bool UiElementGetCheck(string option = null);
        void UiElementSetCheck(bool bCheck = true, string option = null);
        string UiElementGetSelect(string sMode = "text", string option = null);
        void UiElementSetSelect(string arrItem, string sMode = "text", string option = null);
        string UiElementGetAttribute(string sAttribute, string option = null);
        void UiElementSetAttribute(string sAttribute, string sValue, string option = null);
        string UiElementGetValue(string option = null);
        void UiElementSetValue(string sValue, string option = null);
        string UiElementGetRect(string sRelative = "parent", string option = null);
        void UiElementScreenShot(string sFile, string sMode = "content", string option = null);
        string UiElementGetAncestor(int upLevels, string option = null);
        /// <summary>
        /// Must return JSON array text, because UIRobot.UiElementDataScrap parses each page's
        /// result with JArray.Parse.
        /// </summary>
        string UiElementDataScrap(string objExtractMetaData, string option = null);
    }
}
