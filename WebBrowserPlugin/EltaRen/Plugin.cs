namespace EltaRen
{
    /// <summary>
    /// The engine's string table as this plugin looks it up: a key under a prefix such as
    /// "WebBrowser/EltaRen/", through EltaRen's API binding to LuaApi.dll.
    /// </summary>
    public class Plugin
    {
        public static string GetString(string prefix, string key)
        {
            return API.GetString(prefix + key);
        }
    }
}
