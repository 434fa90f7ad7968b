/*
 * Finds the render-widget window of a Chromium-style browser window and prods it until its
 * accessibility tree exposes content. TriggerAccessibility is the only public entry point. It maps
 * the given handle to a render window through GetChromeWindow. Then, for up to two rounds, it
 * reads the client object's child count, and if the count is not above one it sends a message to
 * the window, waits briefly and calls GetIAccessible2. GetIAccessible2 fetches the window's
 * accessible object and asks its service provider for IAccessible2. No state is kept between
 * calls.
 */
using System;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Text;
using Accessibility;
using System.Runtime.InteropServices;
using System.Threading;

namespace EltaRen
{
    public static class ChromiumAccessibility
    {
        /// <summary>
        /// The suffix is tested with IndexOf, so a class name containing it anywhere counts as a
        /// render window, not only one ending with it.
        /// </summary>
        const String CHROME_CLASS_POSTFIX = "_RenderWidgetHostHWND";
        [DllImport("oleacc.dll")]
        static extern IntPtr AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectID, byte[] riid, out IntPtr ptr);

        /// <summary>
        /// Resolves hWnd in tiers. If its own class holds the suffix, it returns hWnd. For an
        /// "Intermediate D3D Window" class, it returns the next sibling when that sibling's class
        /// matches. Otherwise, when the last class read holds "Chrome_WidgetWin_", it returns the
        /// first matching window under hWnd's parent, or hWnd itself if none matches. Any other
        /// class yields IntPtr.Zero.
        /// </summary>
        private static IntPtr GetChromeWindow(IntPtr hWnd)
        {
            StringBuilder ClassName = new StringBuilder(256);
            User32.GetClassName(hWnd, ClassName, 256);
            String s = ClassName.ToString();
            if (s.IndexOf(CHROME_CLASS_POSTFIX) >= 0)
            {
                return hWnd;
            }
            else if (s.IndexOf("Intermediate D3D Window") >= 0)// 注意：由于Chrome等级差异和弄不清楚chrome内部机制而提取的特征码，可能不适用于所有情景。
            {
                // A zero handle means there is no next sibling, and s then keeps hWnd's own class
                // for the widget test below.
                IntPtr hSibling = User32.GetWindow(hWnd, /*W_NEXT*/3);
                if (hSibling != IntPtr.Zero)
                {
                    ClassName.Clear();
                    User32.GetClassName(hSibling, ClassName, 256);
                    s = ClassName.ToString();
                    if (s.IndexOf(CHROME_CLASS_POSTFIX) >= 0)
                    {
                        return hSibling;
                    }
                }
            }
            // s may hold the sibling's class here rather than hWnd's, so the widget test can also
            // pass through a non-matching sibling.
            if (s.IndexOf("Chrome_WidgetWin_") >= 0)
            {
                IntPtr hTarget = IntPtr.Zero;
                // EnumChildWindows visits descendants of the parent, not only its direct children.
                // The callback stores the first match in the captured hTarget and returns false to
                // stop the walk, or true to go on.
                User32.EnumChildWindows(User32.GetAncestor(hWnd,/*GA_PARENT*/2), (hChild, lParam) =>
                {
                    StringBuilder sbChild = new StringBuilder(256);
                    User32.GetClassName(hChild, sbChild, 256);
                    if (sbChild.ToString().IndexOf(CHROME_CLASS_POSTFIX) >= 0)
                    {
                        hTarget = hChild;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }, IntPtr.Zero);
                if (hTarget != IntPtr.Zero)
                {
                    return hTarget;
                }
                // No render window was found below the parent, so the widget window itself is
                // returned as the target.
                return hWnd;
            }
            return IntPtr.Zero;
        }
        // 直接运行需要的代码，用于启动ChromeAccessibility
        private static void GetIAccessible2(IntPtr hWnd)
        {
            // The steps run in this order: get the window's object as a raw pointer, query it for
            // the service-provider interface, wrap that pointer as a managed IAccessible, read
            // accName, then request the IAccessible2 service. The returned obj is never read, so
            // callers get no result back.
            try
            {
                // Try to find the Iaccessible object for the given window handle
                // Specify 'OBJID_WINDOW=0' in dwObjectID to get the root/main Iaccessible object that would return by this API
                object obj;
                // The IID goes in as raw bytes from ToByteArray because the P/Invoke signature
                // declares riid as byte[].
                Guid iidAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
                IntPtr pAccessible;
                IntPtr result = AccessibleObjectFromWindow(hWnd, 0, iidAccessible.ToByteArray(), out pAccessible);
                Marshal.ReadIntPtr(pAccessible);
                // Query the IServiceProvider interface of the accessible object
                IntPtr pServiceProvider;
                Guid iidServiceProvider = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");
                // QueryInterface adds a reference to pServiceProvider, and the Release calls below
                // balance it and the reference from AccessibleObjectFromWindow.
                Marshal.QueryInterface(pAccessible, ref iidServiceProvider, out pServiceProvider);
 
                IAccessible ia2 = (IAccessible)Marshal.GetTypedObjectForIUnknown(pServiceProvider, typeof(IAccessible));
                // Releasing here is fine because GetTypedObjectForIUnknown holds its own reference
                // through the runtime callable wrapper, so ia2 stays usable.
                Marshal.Release(pServiceProvider);
                Marshal.Release(pAccessible);
                ia2.get_accName(Type.Missing); //just an arbitrary call to accName property to excite iaccessible2 api bind
 
 
                // Initiating IServiceProvider based off on the IAccessible object to get the IAccessible2 Interface
                IServiceProvider serv = (IServiceProvider)ia2;
                Guid iidAccessible2 = new Guid(0xE89F726E, 0xC4F4, 0x4c19, 0xBB, 0x19, 0xB6, 0x47, 0xD7, 0xFA, 0x84, 0x78); // IAccessible2 interface
                // The same GUID serves as both the service id and the interface id.
                serv.QueryService(ref iidAccessible2, ref iidAccessible2, out obj);
            }
            catch (Exception ex)
            {
                // Failures are only printed and then swallowed, so TriggerAccessibility goes on to
                // its next round.
                Console.WriteLine(ex.Message);
            }
        }

        // 本方法需要向Chrome的Api询问（因为Chrome会临时无法获取窗口其他申请，）
        public static void TriggerAccessibility(IntPtr hWnd)
        {
            // 找到chrome窗口
            IntPtr hChromeWindow = GetChromeWindow(hWnd);
            // Zero means GetChromeWindow recognised no Chromium window class, so nothing is sent.
            if (hChromeWindow != IntPtr.Zero)
            {
                // At most two rounds. Each round checks first and breaks if the object already has
                // more than one child, so the second prod is never followed by a check.
                for (int i = 0;i < 2; ++i)
                {
                    // 测试功能
                    try
                    {
                        // 窗口能够输出的元素大于1时，表示获取到元素。可能因为功能机制的多进程原因。
                        var childCount = SystemAccessibleObject.FromWindow(hChromeWindow, AccessibleObjectID.OBJID_CLIENT).IAccessible.accChildCount;
                        if (childCount > 1)
                        {
                            break;
                        }
                    }
                    catch
                    {

                    }

                    // 发送win7以上才生效的消息通知，让Chrome的内容输出。AccessibleObjectFromWindow能获取正确，
                    int lr = 0;
                    // The 3000 ms timeout bounds how long an unresponsive window can stall each
                    // round. The value in lr is not read.
                    User32.SendMessageTimeout(hChromeWindow, 61, (UIntPtr)0, (UIntPtr)1, 0x20, 3000, ref lr);
                    Thread.Sleep(30);
                    GetIAccessible2(hChromeWindow);
                }
            }
        }
    }
}
