using System;

namespace UIRobotCore
{
    /// <summary>
    /// The options of UIRobot.SetOption: SetForeground restores and activates the found window.
    /// </summary>
    [Flags]
    public enum UIRobotFindOption_Enum
    {
        UIRobotFindOption_None = 0,
        UIRobotFindOption_SetForeground = UIRobot.OPTION_RESTORE_WINDOW
    }
}
