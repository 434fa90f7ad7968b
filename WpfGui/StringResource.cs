/*
 * Looks up localized UI strings by slash-separated paths in a JSON file shared by all instances,
 * falling back to a default given by the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

using Newtonsoft.Json.Linq;

namespace WpfGui
{
    public class StringResource
    {
        /// <summary>
        /// Loaded once at type initialization: zh-cn for a zh-CN installed UI culture, en-us for
        /// any other; the relative path resolves against the current directory, and a missing or
        /// unreadable file gives an empty object.
        /// </summary>
        private static JObject _resurces = LoadLANG(CultureInfo.InstalledUICulture.Name == "zh-CN" ? "zh-cn" : "en-us");

        private static JObject LoadLANG(string lang)
        {
            try
            {
                string path = Path.Combine("lang", lang, "Deputy.json");
                if (File.Exists(path))
                {
                    return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                }
            }
            catch (Exception)
            {
            }
            return new JObject();
        }

        public static void SetLANG(string lang)
        {
            _resurces = LoadLANG(lang);
        }

        public string LoadStringResource(string sKey, string sDefault = "")
        {
            try
            {
                // Walks one segment per level, e.g. display/MousePosition reads the MousePosition
                // member of display; numeric segments index arrays, and an empty segment, a
                // missing member or a non-string result returns sDefault.
                string[] ks = sKey.Split('/');
                var jt = (JToken)_resurces;
                int i;
                for (i = 0; i < ks.Length; i++)
                {
                    string k = ks[i];
                    if (string.IsNullOrEmpty(k))
                    {
                        break;
                    }
                    if (jt.Type == JTokenType.Object)
                        jt = (jt as JObject)[k];
                    else if (jt.Type == JTokenType.Array)
                        jt = (jt as JArray)[int.Parse(k)];
                    else
                        break;
                }
                if (i > 0 && i == ks.Length)
                {
                    string sStr = (String)jt;
                    if (string.IsNullOrEmpty(sStr))
                        return sDefault;
                    else
                        return sStr;
                }
            }
            catch (Exception)
            {
            }
            return sDefault;
        }
    }
}
