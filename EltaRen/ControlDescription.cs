using System;
using System.Text;
using System.Windows.Automation;

namespace EltaRen
{
    public class ControlDescription
    {
        public object role;
        public string autoId;
        public string name;
        public string text;
        public int index;
    }

    public class OldControlDescription
    {
        public int cid;
        public string autoId;
        public string name;
        public int index;

        /// <summary>
        /// Only the control type id, automation id and name are read. The index keeps its default
        /// of 0.
        /// </summary>
        public OldControlDescription(AutomationElement element)
        {
            cid = element.Current.ControlType.Id;
            autoId = element.Current.AutomationId;
            name = element.Current.Name;
        }
    }

    /// <summary>
    /// A main window carries no control id, as GetDlgCtrlID gives a top-level window's menu handle.
    /// </summary>
    public class WindowDescription
    {
        public string cls;
        public string title;
        public string aaname = "";
        public string ctrlname = "";
        public int ctrlid;
        public int index;

        public WindowDescription(IntPtr hWnd, bool mainWindow)
        {
            // Buffers hold 256 characters, so longer class names or titles come back cut short.
            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            cls = sb.ToString();
            sb.Clear();
            User32.GetWindowText(hWnd, sb, 256);
            title = sb.ToString();
            ctrlid = mainWindow ? 0 : User32.GetDlgCtrlID(hWnd);
            // Either lookup may throw. A failure leaves the field as the empty string set at its
            // declaration.
            try
            {
                aaname = DesktopUtils.AAWindowNameWapper(hWnd);
            }
            catch (Exception) { }
            try
            {
                ctrlname = AutomationElement.FromHandle(hWnd).Current.AutomationId;
            }
            catch (Exception) { }
        }
    }
}
