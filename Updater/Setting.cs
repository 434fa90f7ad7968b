namespace Updater
{
    /// <summary>
    /// One entry of the updater's settings list, as Sets.Init reads it.
    /// </summary>
    public class Setting
    {
        public string ParentKey { get; set; }
        public string DictType { get; set; }
        public string Value { get; set; }
    }
}
