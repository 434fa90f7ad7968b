using System;
using System.Runtime.InteropServices;

namespace Mouse
{
    /// <summary>
    /// The interface GUID and DispIds form the contract with COM callers. Changing or reusing them
    /// breaks existing bindings.
    /// </summary>
    [Guid("4AB2E778-C1FD-4B6B-ADCF-C7D8D51EBCD6")]
    public interface MouseAuto_Interface
    {
        [DispId(1)]
        string Version();
        /// <summary>
        /// The 30000 default here applies to calls made through the interface. The class method's
        /// own 10000 default applies only when it is called through the class type.
        /// </summary>
        [DispId(2)]
        void Action(String strElementSelector,
            String sButton = "left",
            String sType = "click",
            int iTimeOut = 30000,
            String option = null);
        [DispId(3)]
        void Hover(string strElementSelector, int iTimeOut = 30000, string strOption = "");
        [DispId(4)]
        object GetPos();
        [DispId(5)]
        void Move(
            int x, int y,
            bool bRelative = false,
            String strOption = "");
        [DispId(6)]
        void Click(String sButton = "left",
            String sAction = "click",
            String sKeyModifiers = null,
            String strOption = "");
        [DispId(7)]
        void Drag(int sx, int sy, int dx, int dy,
            String sButton = "left",
            String sKeyModifiers = null,
            String strOption = "");
        /// <summary>
        /// sDirection is "up" or "down", in any case. When it is null, the sign of iCount picks the
        /// direction.
        /// </summary>
        [DispId(8)]
        void Wheel(int iCount,
            String sDirection = null,
            String sKeyModifiers = null,
            String strOption = "");
        [DispId(9)]
        bool IsBusy();
        [DispId(10)]
        void WaitCursorIdle(int iTimeOut, String strOption = "");
    }
}
