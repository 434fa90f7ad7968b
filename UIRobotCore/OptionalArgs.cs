using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaRen;

namespace UIRobotCore
{
    /// <summary>
    /// The optional arguments of a plugin call, read from its option JSON (null or "" gives the
    /// defaults). A missing key keeps its default; sKeyModifiers keeps a list as its JSON text,
    /// e.g. ["Ctrl","Shift"].
    /// </summary>
    public class OptionalArgs
    {
        /// <summary>
        /// The default for sSimulate, and the value the SimulateOrMessage methods test to choose
        /// real input over posted messages.
        /// </summary>
        public static class SimulateOption
        {
            public const Common.SimulateModel simulate = Common.SimulateModel.Simulate;
        }

        public bool bContinueOnError;
        public int iDelayBefore;
        public int iDelayAfter;
        public bool bSetForeground;
        public Common.SimulateModel sSimulate = SimulateOption.simulate;
        public string sKeyModifiers;
        public Common.MouseCursorPosition sCursorPosition = Common.MouseCursorPosition.Center;
        public int iCursorOffsetX;
        public int iCursorOffsetY;
        public bool bValidate;
        public bool bClickBeforeInput;
        public bool bMoveSmoothly;
        /// <summary>
        /// Zero still lets UiElementDataScrap read one page, since the page cap is checked only
        /// after a page.
        /// </summary>
        public int iMaxNumberOfPage;
        /// <summary>
        /// -1 means no limit; UIRobot.UiElementDataScrap turns it into int.MaxValue.
        /// </summary>
        public int iMaxNumberOfResult = -1;
        public JObject objNextLinkElement;
        public int iDelayBetweenMS;

        public OptionalArgs(string option)
        {
            if (string.IsNullOrEmpty(option))
                return;

            // Malformed JSON throws here. A value of the wrong type throws in its cast below.
            JObject json = JObject.Parse(option);
            bContinueOnError = (bool?)json["bContinueOnError"] ?? bContinueOnError;
            iDelayBefore = (int?)json["iDelayBefore"] ?? iDelayBefore;
            iDelayAfter = (int?)json["iDelayAfter"] ?? iDelayAfter;
            bSetForeground = (bool?)json["bSetForeground"] ?? bSetForeground;
            // Names match case-insensitively. A failed parse sets the enum's zero value, not the
            // previous default; the same applies to sCursorPosition.
            Enum.TryParse((string)json["sSimulate"] ?? sSimulate.ToString(), true, out sSimulate);
            JToken keys = json["sKeyModifiers"];
            if (keys != null && keys.Type != JTokenType.Null)
                sKeyModifiers = keys.Type == JTokenType.String ? (string)keys : keys.ToString(Formatting.None);
            Enum.TryParse((string)json["sCursorPosition"] ?? sCursorPosition.ToString(), true, out sCursorPosition);
            iCursorOffsetX = (int?)json["iCursorOffsetX"] ?? iCursorOffsetX;
            iCursorOffsetY = (int?)json["iCursorOffsetY"] ?? iCursorOffsetY;
            bValidate = (bool?)json["bValidate"] ?? bValidate;
            bClickBeforeInput = (bool?)json["bClickBeforeInput"] ?? bClickBeforeInput;
            bMoveSmoothly = (bool?)json["bMoveSmoothly"] ?? bMoveSmoothly;
            iMaxNumberOfPage = (int?)json["iMaxNumberOfPage"] ?? iMaxNumberOfPage;
            iMaxNumberOfResult = (int?)json["iMaxNumberOfResult"] ?? iMaxNumberOfResult;
            // Anything but a JSON object, an array included, leaves this null.
            objNextLinkElement = json["objNextLinkElement"] as JObject;
            iDelayBetweenMS = (int?)json["iDelayBetweenMS"] ?? iDelayBetweenMS;
        }
    }
}
