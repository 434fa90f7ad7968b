// Stand-in, off Windows only, for Internet Explorer's browser COM types (SHDocVw), which come with
// Windows' Internet Explorer and no package serves. Internet Explorer is a host program and is not
// rebuilt: these are plain declarations of the members that IExplorerControl.cs calls, compiled
// into WebBrowserPlugin.dll when the build is not on Windows (there the build references the
// registered Microsoft Internet Controls). They carry none of the type library's GUIDs, dispatch
// ids or constant values; creating InternetExplorerClass fails as COM fails for a class that is
// not registered.
using System.Runtime.InteropServices;

namespace SHDocVw
{
    public enum tagREADYSTATE
    {
        READYSTATE_INTERACTIVE,
        READYSTATE_COMPLETE
    }

    public enum BrowserNavConstants
    {
        navBrowserBar
    }

    public interface IWebBrowser2
    {
        bool Busy { get; }

        object Document { get; }

        int HWND { get; }

        string LocationName { get; }

        string LocationURL { get; }

        tagREADYSTATE ReadyState { get; }

        void GoBack();

        void GoForward();

        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);

        void Quit();

        void Refresh();

        void Stop();
    }

    public interface InternetExplorer
    {
        bool Visible { get; set; }

        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
    }

    public class InternetExplorerClass : InternetExplorer
    {
        public InternetExplorerClass()
        {
            throw new COMException("Class not registered: Internet Explorer is not on this machine", unchecked((int)0x80040154));
        }

        public bool Visible { get; set; }

        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
        }
    }
}
