namespace ServerPlugins
{
    /// <summary>
    /// The kind of RecordObject that a window's elements are recorded with. Support modules follow
    /// from Support upward by their index in SupportObject.Modules.
    /// </summary>
    public enum RecordFramework
    {
        Desktop = 0,
        DesktopUIA = 1,
        Browser = 2,
        Support = 3
    }

    /// <summary>
    /// How RecordObject picks a window's framework: Efficient looks at the window's classes, Speed
    /// always takes Desktop; any other value always takes DesktopUIA.
    /// </summary>
    public enum FrameworkSwitchMode
    {
        Efficient,
        Speed
    }
}
