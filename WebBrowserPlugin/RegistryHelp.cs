using Microsoft.Win32;

namespace WebBrowserPlugin
{
    static class RegistryHelp
    {
        /// <summary>Reads a value of a subkey; false when the subkey or the value is missing.</summary>
        public static bool GetRegQueryValue(RegistryKey root, string subKey, string valueName, ref object value)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                if (key == null)
                    return false;
                value = key.GetValue(valueName);
                return value != null;
            }
        }

        /// <summary>The same read for callers that pass the value as out (C# can't overload on ref and out alone).</summary>
        public static bool GetRegQueryValue<T>(RegistryKey root, string subKey, string valueName, out T value)
        {
            object read = null;
            GetRegQueryValue(root, subKey, valueName, ref read);
            value = read is T found ? found : default(T);
            return read is T;
        }
    }
}
