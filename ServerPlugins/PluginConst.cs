namespace ServerPlugins
{
    /// <summary>The routes that Deputy serves; DeputyServer picks a session's dispatcher by them.</summary>
    public static class PluginConst
    {
        public const string WSNAME_RECORDER = "/Recorder";
        public const string WSNAME_EXPLORER = "/Explorer";
        public const string WSNAME_ENGINE = "/Engine";
        public const string WSNAME_UTILS = "/Utils";
        public const string WSNAME_ENCRYPTOR = "/Encryptor";
    }
}
