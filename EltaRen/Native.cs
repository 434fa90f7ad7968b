namespace EltaRen
{
    public static class Native
    {
        /// <summary>
        /// Negative indexes select window styles rather than extra window bytes.
        /// </summary>
        public enum GETWINDOWLONG
        {
            GWL_STYLE = -16,
            GWL_EXSTYLE = -20
        }
    }
}
