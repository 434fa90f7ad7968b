using EltaRen;

namespace WebBrowserPlugin
{
    static class ScreenDPI
    {
        public static int DpiX
        {
            // The cast drops any fraction of Common.dpiX: 96.7 gives 96.
            get { return (int)Common.dpiX; }
        }
    }
}
