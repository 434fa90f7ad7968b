using System;
using System.Runtime.InteropServices;

namespace KeyBox
{
    /// <summary>
    /// COM clients bind to this GUID and the DispIds below; changing either breaks existing
    /// callers.
    /// </summary>
    [Guid("70CA6331-1F15-4DDF-8A23-DCCFBD081904")]
    public interface KeyBoxAuto_Interface
    {
        [DispId(1)]
        void Input(string uuid, string sText, int iDelayBetweenKeys);

        [DispId(2)]
        void InputPassword(string uuid, int section, int iDelayBetweenKeys);

        [DispId(3)]
        void InputPasswordWithCheck(string uuid, int section, string target, int iDelayBetweenKeys);

        /// <summary>
        /// Only this member declares defaults on the interface; the others must be called with
        /// every argument.
        /// </summary>
        [DispId(4)]
        void Press(string uuid, string sKeyCode, string sAction = "press", string sKeyModifiers = "[]");
    }

}
