using System.Diagnostics;

namespace WebBrowserPlugin
{
    /// <summary>
    /// The client of the bundled browser (browser\eltarenBrowser.exe, not in this repository),
    /// whose windows are Chromium's: it is driven with Chrome's commands through Chrome's message
    /// host, and counts as running while its process runs and that host's port is in use.
    /// </summary>
    class InternalBrowserMessageClient : ChromeMessageClient
    {
        public bool IsBrowserRunning()
        {
            return Process.GetProcessesByName("eltarenBrowser").Length > 0 && IsChromeRunning();
        }
    }
}
