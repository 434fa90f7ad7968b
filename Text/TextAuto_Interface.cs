/*
 * Declares the COM interface that TextAuto implements, fixing its Guid and a DispId for each of
 * its six members. Late-bound clients call members by these ids, so renumbering them breaks
 * existing callers, and any new member needs an unused id.
 */
using System;
using System.Runtime.InteropServices;

namespace Text
{
    [Guid("B517C5F1-62C4-4476-B5BC-55CB95AB3BEC")]
    public interface TextAuto_Interface
    {
        [DispId(1)]
        string Version();

        [DispId(2)]
        void Click(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null);

        [DispId(3)]
        void Hover(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);

        [DispId(4)]
        object Find(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);

        [DispId(5)]
        bool Exists(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);

        [DispId(6)]
        string Get(string strElementSelector, int iTimeOut = 30000, string strOption = "");
    }
}
