using System;
using EltaRen;

namespace ServerPlugins
{
    /// <summary>
    /// A recording session that the user drives on screen: Begin shows its windows, End closes
    /// them; what the user picked goes to the recorder's own callback, a failure to OnError.
    /// </summary>
    public interface IRecorder
    {
        Action<ReportableException> OnError { get; set; }
        void Begin(RecordConfig recordConfig, HighLightLevel hLevel, string capSavePath);
        void End();
    }

    /// <summary>What is recorded; its name is also the cursor shown meanwhile (WpfGui.res.&lt;name&gt;.cur).</summary>
    public enum RecordConfig
    {
        Element
    }

    public enum HighLightLevel
    {
        Normal
    }

    /// <summary>The Status of a recording's answer.</summary>
    public enum Status
    {
        Success = 0,
        Exit = 1
    }
}
