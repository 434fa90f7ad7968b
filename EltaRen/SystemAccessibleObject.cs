using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Accessibility;

namespace EltaRen
{
    public class SystemAccessibleObject : IDisposable
    {
        /// <summary>
        /// These fields are not readonly because they are passed by ref to native calls.
        /// </summary>
        private static Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
        private static Guid IID_IHTMLWindow2 = new Guid("332C4427-26CB-11D0-B483-00C04FD90119");

        public IAccessible IAccessible { get; private set; }
        public int ChildID { get; private set; }

        /// <summary>
        /// ChildID 0 means the object itself. Any other value names a simple child that has no
        /// IAccessible of its own and is reached through this parent.
        /// </summary>
        public SystemAccessibleObject(IAccessible iacc, int childID)
        {
            IAccessible = iacc;
            ChildID = childID;
        }

        public static SystemAccessibleObject FromWindow(IntPtr hWnd, AccessibleObjectID objID)
        {
            object obj;
            // A failing HRESULT throws COMException rather than returning null.
            Marshal.ThrowExceptionForHR(Oleacc.AccessibleObjectFromWindow(hWnd, (uint)objID, ref IID_IAccessible, out obj));
            return new SystemAccessibleObject((IAccessible)obj, 0);
        }

        public static SystemAccessibleObject FromPoint(int x, int y)
        {
            IAccessible acc;
            object child;
            Marshal.ThrowExceptionForHR(Oleacc.AccessibleObjectFromPoint(new User32.POINT(x, y), out acc, out child));
            // Unboxing requires the returned child to be an int; anything else throws
            // InvalidCastException.
            return new SystemAccessibleObject(acc, (int)child);
        }

        public string Name { get { return IAccessible.get_accName(ChildID); } }

        public string Value { get { return IAccessible.get_accValue(ChildID); } }

        public object Role { get { return IAccessible.get_accRole(ChildID); } }

        /// <summary>
        /// Roles that are not integers map to -1, and each access reads the role twice.
        /// </summary>
        public int RoleIndex { get { return Role is int ? (int)Role : -1; } }

        public int State { get { return (int)IAccessible.get_accState(ChildID); } }

        public string StateString
        {
            get
            {
                List<string> names = new List<string>();
                uint state = (uint)State;
                // Walks the bits from low to high. For example, state 0x14 gives the texts for 0x4
                // (focused) and 0x10 (checked), joined by a comma.
                for (int i = 0; i < 32; i++)
                {
                    uint bit = 1u << i;
                    if ((state & bit) == 0)
                        continue;
                    StringBuilder sb = new StringBuilder(128);
                    // Texts longer than 128 characters come back cut short.
                    Oleacc.GetStateText(bit, sb, (uint)sb.Capacity);
                    names.Add(sb.ToString());
                }
                return string.Join(",", names);
            }
        }

        public Rect Location
        {
            get
            {
                int left, top, width, height;
                // accLocation returns left, top, width and height in the same order that Rect
                // takes them.
                IAccessible.accLocation(out left, out top, out width, out height, ChildID);
                return new Rect(left, top, width, height);
            }
        }

        public IntPtr Window
        {
            get
            {
                IntPtr hWnd;
                Oleacc.WindowFromAccessibleObject(IAccessible, out hWnd);
                return hWnd;
            }
        }

        public SystemAccessibleObject Parent
        {
            get
            {
                // The parent of a simple child is the object that holds it, addressed with id 0.
                if (ChildID != 0)
                    return new SystemAccessibleObject(IAccessible, 0);
                // A missing parent, or one that is not IAccessible, gives null.
                IAccessible parent = IAccessible.accParent as IAccessible;
                return parent == null ? null : new SystemAccessibleObject(parent, 0);
            }
        }

        public SystemAccessibleObject[] Children
        {
            get
            {
                if (ChildID != 0)
                    return new SystemAccessibleObject[0];
                // The array is sized from accChildCount, but only the first obtained entries are
                // read.
                object[] children = new object[IAccessible.accChildCount];
                int obtained;
                Oleacc.AccessibleChildren(IAccessible, 0, children.Length, children, out obtained);
                List<SystemAccessibleObject> result = new List<SystemAccessibleObject>();
                for (int i = 0; i < obtained; i++)
                {
                    // Entries are either full objects or int child ids of this object. Any other
                    // entry is skipped.
                    if (children[i] is IAccessible)
                        result.Add(new SystemAccessibleObject((IAccessible)children[i], 0));
                    else if (children[i] is int)
                        result.Add(new SystemAccessibleObject(IAccessible, (int)children[i]));
                }
                return result.ToArray();
            }
        }

        public bool QuickEquals(SystemAccessibleObject other)
        {
            // Compares window, location, role and id rather than COM identity. Two elements with
            // the same place and role compare equal, and each side makes several COM calls.
            return other != null && ChildID == other.ChildID && Window == other.Window
                && Location == other.Location && Equals(Role, other.Role);
        }

        public void DoDefaultAction()
        {
            IAccessible.accDoDefaultAction(ChildID);
        }

        /// <summary>
        /// Runs the script in the page of an "Internet Explorer_Server" window, in the frame that
        /// the frame indexes lead to, then calls the function it defines. Null when any step fails.
        /// </summary>
        public static object InjectAndRunJs(IntPtr hWnd, int[] frames, string script, string function, object[] args)
        {
            try
            {
                object window;
                Guid iid = IID_IHTMLWindow2;
                ((IServiceProvider)FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW).IAccessible).QueryService(ref iid, ref iid, out window);
                foreach (int frame in frames)
                    window = Invoke(Invoke(window, "frames", BindingFlags.GetProperty), "item", BindingFlags.InvokeMethod, frame);
                // execScript defines the function in that window's scope, so the by-name call
                // below can find it.
                Invoke(window, "execScript", BindingFlags.InvokeMethod, script, "JavaScript");
                return Invoke(window, function, BindingFlags.InvokeMethod, args);
            }
            catch (Exception)
            {
                // Any failure, whether a wrong window or a missing function, returns null, just
                // like a function that returns null.
                return null;
            }
        }

        private static object Invoke(object target, string name, BindingFlags flags, params object[] args)
        {
            // Late-bound member calls on a COM object's runtime type go through IDispatch.
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }

        public void Dispose()
        {
        }
    }

    public enum AccessibleObjectID : uint
    {
        OBJID_WINDOW = 0x00000000,
        /// <summary>
        /// This is -4 viewed as unsigned.
        /// </summary>
        OBJID_CLIENT = 0xFFFFFFFC
    }

    public enum SelectionFlags
    {
        SELFLAG_TAKEFOCUS = 0x1
    }

    [Flags]
    public enum StateConstants
    {
        STATE_SELECTED = 0x2,
        STATE_FOCUSED = 0x4,
        STATE_CHECKED = 0x10
    }

    public enum Role
    {
        Window = 9,
        Text = 42
    }

    public enum AccRoles
    {
        ROLE_SYSTEM_TITLEBAR = 1,
        ROLE_SYSTEM_MENUBAR,
        ROLE_SYSTEM_SCROLLBAR,
        ROLE_SYSTEM_GRIP,
        ROLE_SYSTEM_SOUND,
        ROLE_SYSTEM_CURSOR,
        ROLE_SYSTEM_CARET,
        ROLE_SYSTEM_ALERT,
        ROLE_SYSTEM_WINDOW,
        ROLE_SYSTEM_CLIENT,
        ROLE_SYSTEM_MENUPOPUP,
        ROLE_SYSTEM_MENUITEM,
        ROLE_SYSTEM_TOOLTIP,
        ROLE_SYSTEM_APPLICATION,
        ROLE_SYSTEM_DOCUMENT,
        ROLE_SYSTEM_PANE,
        ROLE_SYSTEM_CHART,
        ROLE_SYSTEM_DIALOG,
        ROLE_SYSTEM_BORDER,
        ROLE_SYSTEM_GROUPING,
        ROLE_SYSTEM_SEPARATOR,
        ROLE_SYSTEM_TOOLBAR,
        ROLE_SYSTEM_STATUSBAR,
        ROLE_SYSTEM_TABLE,
        ROLE_SYSTEM_COLUMNHEADER,
        ROLE_SYSTEM_ROWHEADER,
        ROLE_SYSTEM_COLUMN,
        ROLE_SYSTEM_ROW,
        ROLE_SYSTEM_CELL,
        ROLE_SYSTEM_LINK,
        ROLE_SYSTEM_HELPBALLOON,
        ROLE_SYSTEM_CHARACTER,
        ROLE_SYSTEM_LIST,
        ROLE_SYSTEM_LISTITEM,
        ROLE_SYSTEM_OUTLINE,
        ROLE_SYSTEM_OUTLINEITEM,
        ROLE_SYSTEM_PAGETAB,
        ROLE_SYSTEM_PROPERTYPAGE,
        ROLE_SYSTEM_INDICATOR,
        ROLE_SYSTEM_GRAPHIC,
        ROLE_SYSTEM_STATICTEXT,
        ROLE_SYSTEM_TEXT,
        ROLE_SYSTEM_PUSHBUTTON,
        ROLE_SYSTEM_CHECKBUTTON,
        ROLE_SYSTEM_RADIOBUTTON,
        ROLE_SYSTEM_COMBOBOX,
        ROLE_SYSTEM_DROPLIST,
        ROLE_SYSTEM_PROGRESSBAR,
        ROLE_SYSTEM_DIAL,
        ROLE_SYSTEM_HOTKEYFIELD,
        ROLE_SYSTEM_SLIDER,
        ROLE_SYSTEM_SPINBUTTON,
        ROLE_SYSTEM_DIAGRAM,
        ROLE_SYSTEM_ANIMATION,
        ROLE_SYSTEM_EQUATION,
        ROLE_SYSTEM_BUTTONDROPDOWN,
        ROLE_SYSTEM_BUTTONMENU,
        ROLE_SYSTEM_BUTTONDROPDOWNGRID,
        ROLE_SYSTEM_WHITESPACE,
        ROLE_SYSTEM_PAGETABLIST,
        ROLE_SYSTEM_CLOCK,
        ROLE_SYSTEM_SPLITBUTTON,
        ROLE_SYSTEM_IPADDRESS,
        ROLE_SYSTEM_OUTLINEBUTTON
    }
}
