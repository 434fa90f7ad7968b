using System.Runtime.InteropServices;

namespace UiDetection
{
    /// <summary>
    /// COM interface of UiDetection: scripts bind to this GUID and these DispIds.
    /// </summary>
    [Guid("0CDC1A49-A419-4038-AE27-F66B3E61F21A")]
    public interface UiDetection_Interface
    {
        /// <summary>
        /// Late-bound scripts call members by these DispIds, so renumbering or reusing one breaks
        /// existing callers.
        /// </summary>
        [DispId(1)]
        string Version();

        [DispId(2)]
        void Scope(string sContext, string sContext1, string sTargetSelector, string sTargetRect, int iTimeOut = 10000, string sOption = "");

        [DispId(3)]
        void Click(string sContext, string sElementSelector, string sButton = "left", string sType = "click", int iTimeOut = 10000, string sOption = "");

        [DispId(4)]
        string Get(string sContext, string sElementSelector, string sType = "OCR", int iTimeOut = 10000, string sOption = "");

        [DispId(5)]
        void InputText(string sContext, string sElementSelector, string sText, bool bEmptyField = false, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string sOption = "");

        [DispId(6)]
        void Hover(string sContext, string sElementSelector, int iTimeOut = 10000, string sOption = "");

        /// <summary>
        /// Unlike the other lookups, Exists takes no timeout parameter.
        /// </summary>
        [DispId(7)]
        bool Exists(string sContext, string sElementSelector, string sOption = "");
    }
}
