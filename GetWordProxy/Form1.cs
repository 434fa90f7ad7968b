/*
 * Runs GetWord.dll text capture inside a WinForms window that can stay hidden and answer requests
 * over a pipe. On load it sets the license ID and a 300 ms delay, then registers three native
 * callbacks. It then reads the arguments and, if both pipe IDs are given, starts a worker thread
 * that runs SimplePipeRpc.ServerForever with this form. Requests arrive through
 * ProcessGetRectStringLocation, which runs GetRectStringLocation on the UI thread and returns JSON
 * lines of words with rectangles. The checkboxes switch the DLL's capture modes, and the callbacks
 * fill the text boxes. On closing, the form sets bGetWordUnloaded before removing the callbacks,
 * then stops the pipe server and joins its thread while pumping messages.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CSharp
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Passed to SetLicenseID in Form1_Load, before the delay and the callbacks are set.
        /// </summary>
        private const string LICENSEID = "{LICENSE-ID-PLACEHOLDER}";

        /// <summary>
        /// Explicit layout with four ints at offsets 0, 4, 8 and 12, so it can be passed by ref to
        /// GetWindowRect and GetClientRect.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct RECT
        {
            [FieldOffset(0)]
            public int left;

            [FieldOffset(4)]
            public int top;
            
            [FieldOffset(8)]
            public int right;

            [FieldOffset(12)]
            public int bottom;

            public RECT(int l, int t, int r, int b)
            {
                left = l; top = t; right = r; bottom = b;
            }

            public int Width
            {
                get { return right - left;  }
            }

            public int Height
            {
                get { return bottom - top; }
            }

            /// <summary>
            /// Half-open test: left and top are inside, right and bottom are not. For example,
            /// RECT(0,0,10,10) contains (9,9) but not (10,5).
            /// </summary>
            public bool Contains(int x, int y)
            {
                return (x >= left && x < right && y >= top && y < bottom);
            }

            public override string ToString()
            {
                return "left:" + left + ", " + "top:" + top + "right:" + right + ", " + "bottom:" + bottom;
            }

        };

        /// <summary>
        /// Bit flags that are OR'd together for EnableHotkeyCapture; checkHotkey uses MOD_CONTROL |
        /// MOD_ALT, which is 0x0003.
        /// </summary>
        const int MOD_ALT = 0x0001;
        const int MOD_CONTROL = 0x0002;
        const int MOD_SHIFT = 0x0004;
        const int MOD_WIN = 0x0008;

        const int VK_LBUTTON = 0x01;
        const int VK_RBUTTON = 0x02;
        const int VK_MBUTTON = 0x04;

        /// <summary>
        /// Compared against the wParam that the DLL passes to OnMouseMonitor; only this message is
        /// forwarded to the highlight handler.
        /// </summary>
        const int WM_LBUTTONDBLCLK = 0x0203;

        /// <summary>
        /// Fills in the cursor position in screen coordinates; OnCaptureReady passes it to
        /// GetString.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out System.Drawing.Point lpPoint);

        /// <summary>
        /// Used by buttonCapture_Click to hide the form before a rectangle capture and show it
        /// again afterwards.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int ShowWindow(IntPtr hwnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr WindowFromPoint(Point point);

        [DllImport("kernel32.dll", EntryPoint = "Sleep")]
        public static extern void Sleep(int uMilliSec); //延时一定的时间
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern int FreeLibrary(int hLibModule);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle")]
        public static extern int GetModuleHandle(string lpModuleName);

        /// <summary>
        /// The license string is marshalled as a BSTR.
        /// </summary>
        [DllImport("GetWord.dll")]
        public static extern void SetLicenseID([MarshalAs(UnmanagedType.BStr)] string szLicense);

        [DllImport("GetWord.dll")]
        public static extern void SetNotifyWnd(Int32 hWndNotify);
        [DllImport("GetWord.dll")]
        public static extern void UnSetNotifyWnd(Int32 hWndNotify);

        [DllImport("GetWord.dll")]
        public static extern void SetDelay(int uMilliSec); //延时一定的时间，便于返回正确的结果

        /// <summary>
        /// Tag passed to Logger.Instance.D by the GetRectString fallback in GetRectStringLocation.
        /// </summary>
        const string CLASS_NAME = "Form1";

        [DllImport("GetWord.dll")]
        public static extern Boolean EnableCursorCapture(bool bEnable);

        [DllImport("GetWord.dll")]
        public static extern Boolean EnableHotkeyCapture(bool bEnable, int fsModifiers, int vKey);

        [DllImport("GetWord.dll")]
        public static extern Boolean EnableHighlightCapture(bool bEnable);

        /// <summary>
        /// Returns the text under a screen point as a BSTR, plus the index of the character under
        /// the point; OnCaptureReady releases it with FreeString.
        /// </summary>
        [DllImport("GetWord.dll")]
        public static extern Boolean GetString(int x, int y, [MarshalAs(UnmanagedType.BStr)] out string str, out int nCursorPos);

        [DllImport("GetWord.dll")]
        public static extern Boolean GetString2(int x, int y, [MarshalAs(UnmanagedType.BStr)] out string str, out int nCursorPos,
                                         out int left, out int top, out int right, out int bottom);

        [DllImport("GetWord.dll")]
        public static extern Boolean FreeString([MarshalAs(UnmanagedType.BStr)] out string str);

        /// <summary>
        /// Returns the whole text inside a rectangle of hWnd as one string; used only as the last
        /// fallback in GetRectStringLocation.
        /// </summary>
        [DllImport("GetWord.dll")]
        public static extern Boolean GetRectString(int hWnd, int left, int top, int right, int bottom, [MarshalAs(UnmanagedType.BStr)] out string str);

        /// <summary>
        /// Returns the number of items found. str holds all item texts joined together. rectList
        /// packs five UTF-16 chars per item: the text length in the low byte, then left, top, right
        /// and bottom.
        /// </summary>
        [DllImport("GetWord.dll", CharSet = CharSet.Unicode)]
        public static extern Int32 GetRectStringPairs(int hWnd, int left, int top, int right, int bottom, [MarshalAs(UnmanagedType.BStr)] out string str,[MarshalAs(UnmanagedType.BStr)] out string rectList);

        [DllImport("GetWord.dll", CharSet = CharSet.Unicode)]
        public static extern Int32 GetPointStringPairs(int x, int y, [MarshalAs(UnmanagedType.BStr)] out string str,[MarshalAs(UnmanagedType.BStr)] out string rectList);

        /// <summary>
        /// Called after the packed records have been decoded, to release both BSTRs returned by
        /// GetRectStringPairs.
        /// </summary>
        [DllImport("GetWord.dll")]
        public static extern Boolean FreePairs([MarshalAs(UnmanagedType.BStr)] out string str, [MarshalAs(UnmanagedType.BStr)] out string rectList);

        [DllImport("GetWord.dll")]
        public static extern Boolean GetPairItem(int totalCount, [MarshalAs(UnmanagedType.BStr)] out string str, [MarshalAs(UnmanagedType.BStr)] out string rectList, int index,
                                            [MarshalAs(UnmanagedType.BStr)] out string substr, out int substrLen, out int substrLeft, out int substrTop, out int substrRight, out int substrBottom);

        //高亮选取文本
        [DllImport("GetWord.dll")]
        public static extern Boolean GetHighlightText(int hWnd, [MarshalAs(UnmanagedType.BStr)] out string str);
        /// <summary>
        /// Takes a screen point; OnHighlightReady unpacks it from the wParam that the DLL hands
        /// over.
        /// </summary>
        [DllImport("GetWord.dll")]
        public static extern Boolean GetHighlightText2(int x, int y, [MarshalAs(UnmanagedType.BStr)] out string str);

        /// <summary>
        /// Signature of all three callbacks. A return of 0 lets the notification continue, and 1
        /// marks it as ignored.
        /// </summary>
        public delegate Int32 NotifyCallBack(Int32 wParam, Int32 lParam);

        [DllImport("GetWord.dll")]
        public static extern Boolean SetCaptureReadyCallback(NotifyCallBack callback);
        [DllImport("GetWord.dll")]
        public static extern Boolean RemoveCaptureReadyCallback(NotifyCallBack callback);

        [DllImport("GetWord.dll")]
        public static extern Boolean SetHighlightReadyCallback(NotifyCallBack callback);
        [DllImport("GetWord.dll")]
        public static extern Boolean RemoveHighlightReadyCallback(NotifyCallBack callback);

        [DllImport("GetWord.dll")]
        public static extern Boolean SetMouseMonitorCallback(NotifyCallBack callback);
        [DllImport("GetWord.dll")]
        public static extern Boolean RemoveMouseMonitorCallback(NotifyCallBack callback);

        /// <summary>
        /// Set to true first in Form1_FormClosing. Each callback and buttonCapture_Click check it
        /// and return at once.
        /// </summary>
        private Boolean bGetWordUnloaded = false;

        /// <summary>
        /// Kept in fields so that each delegate handed to the DLL stays referenced until the
        /// matching Remove call in Form1_FormClosing; a delegate held only by native code can be
        /// garbage collected.
        /// </summary>
        NotifyCallBack callbackCaptureReady;
        NotifyCallBack callbackHighlightReady;
        NotifyCallBack callbackMouseMonitor;

        /// <summary>
        /// Gives the window rectangle in screen coordinates; GetRectStringLocation uses its
        /// top-left corner to offset x and y.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowRect(IntPtr hWnd, ref RECT rect);

        /// <summary>
        /// Gives the client area relative to the window itself, so left and top are 0; this is the
        /// area handed to GetRectString.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetClientRect(IntPtr hWnd, ref RECT rect);

        /// <summary>
        /// Indexes 0 and 1 return the width and height of the primary screen.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int smIndex);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        public static extern int SetCursorPos(int x, int y);
        /// <summary>
        /// Pairs a captured text item with its rectangle; sorting these gives reading order for the
        /// JSON output.
        /// </summary>
        struct StringWithLocation : IComparable
        {
            public string str;

            public Rectangle loc;

            public StringWithLocation(string s, Rectangle r)
            {
                str = s;
                loc = r;
            }


            /// <summary>
            /// Orders items by Bottom first, treating bottoms within 2 px of each other as the same
            /// row, then by Left. For example, A (bottom 100, left 50) and B (bottom 102, left 10)
            /// differ by only 2, so B comes first; with B's bottom at 103, A comes first.
            /// </summary>
            public int CompareTo(object o)
            {
                StringWithLocation other = (StringWithLocation)o;


                if (Math.Abs(loc.Bottom - other.loc.Bottom) > 2)
                    return loc.Bottom - other.loc.Bottom;

                return loc.Left - other.loc.Left;
            }
        };

        /// <summary>
        /// Command-line arguments, read in Form1_Load; they stay null when the parameterless
        /// constructor is used.
        /// </summary>
        string[] _args = null;

        /// <summary>
        /// The pipe server thread. It is created at most once in Form1_Load, then joined and
        /// cleared in Form1_FormClosing.
        /// </summary>
        private Thread _workThread = null;

        public Form1()
        {
            _args = null;

            InitializeComponent();
        }

        public Form1(string[] args)
        {
            _args = args;
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            SetLicenseID(LICENSEID);
            SetDelay(300); //300ms

            // The delegates are created and stored before they are registered, so the fields hold
            // the same instances that the Remove calls use later.
            callbackCaptureReady = new NotifyCallBack(OnCaptureReady);
            callbackHighlightReady = new NotifyCallBack(OnHighlightReady);
            callbackMouseMonitor = new NotifyCallBack(OnMouseMonitor);
            SetCaptureReadyCallback(callbackCaptureReady);
            SetHighlightReadyCallback(callbackHighlightReady);
            SetMouseMonitorCallback(callbackMouseMonitor);

            bool bShow = false;
            string parentSenderID = "";
            string parentReceiverID= "";

            if( _args != null)
            {
                // "-show" anywhere sets bShow. Other arguments count only at index 0 (sender ID)
                // or index 1 (receiver ID). ["a","b","-show"] gives a and b and shows the form.
                // ["-show","a","b"] leaves the sender empty and the receiver "a", so no server
                // starts.
                for( int i = 0; i < _args.Length;)
                {
                    if ( _args[i] == "-show")
                    {
                        bShow = true;
                        ++i;
                    }
                    else
                    {
                        if (i == 0)
                            parentSenderID = _args[i];
                        else if (i == 1)
                            parentReceiverID = _args[i];
                       
                        ++i;
                    }
                }
            }

            // The designer sets Opacity to 0. In the hidden case, BeginInvoke defers Hide until
            // after Load returns, then restores the opacity so that a later Show is visible.
            if (!bShow )
            {
                // to fix a bug that is caused by ui displaying and exit problem
                this.BeginInvoke(new Action(() =>
                {
                    this.Hide();
                    this.Opacity = 1;
                }));
            }
            else
                this.Opacity = 1;

            // The server starts only when both IDs are non-empty and no thread exists yet.
            if (!String.IsNullOrEmpty(parentSenderID) && !String.IsNullOrEmpty(parentReceiverID) && _workThread == null)
            {
                // ServerForever blocks for the life of the server; once it returns,
                // Environment.Exit ends the whole process, form included.
                _workThread = new Thread(() =>
                {
                    //带参数的线程
                    SimplePipeRpc.ServerForever<Form1>(this, parentSenderID, parentReceiverID);

                    // End the process.
                    Environment.Exit(0);
                     
                });
                _workThread.Start();
            }
            Logger.Instance.D("", "Load over");
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Prevent form closing (get valid handle) while the callback not removed.
            bGetWordUnloaded = true;
            // These take the same delegate instances that were registered in Form1_Load.
            RemoveCaptureReadyCallback(callbackCaptureReady);
            RemoveHighlightReadyCallback(callbackHighlightReady);
            RemoveMouseMonitorCallback(callbackMouseMonitor);

            if (_workThread != null)
            {
                // Tells the server loop to stop, so that the Join below can finish.
                SimplePipeRpc.ShutDown();
                // A request in flight waits in Invoke on this thread, so messages are pumped
                // while joining.
                while (!_workThread.Join(100))
                    Application.DoEvents();
                _workThread = null;
            }
        }

        /// <summary>
        /// Called from the pipe worker thread. Invoke blocks until the UI thread has run the
        /// capture, which is why Form1_FormClosing pumps messages while it joins.
        /// </summary>
        public string ProcessGetRectStringLocation(IntPtr hWnd, int x, int y, int w, int h)
        {
            string sTextRects = "";
            this.Invoke(new MethodInvoker(() =>
            {
                sTextRects = GetRectStringLocation(hWnd, x, y, w, h);
            }));

            return sTextRects;
        }
        /// <summary>
        /// Captures words in an area given as x, y, w, h and returns them as JSON. It tries three
        /// sources in turn: item pairs for hWnd; if there are none, pairs for the whole primary
        /// screen filtered to the area; if there are still no words, or their text is empty,
        /// GetRectString on hWnd's client area as a single item. The result is sorted, split into
        /// lines and serialized.
        /// </summary>
        public string GetRectStringLocation(IntPtr hWnd, int x, int y, int w, int h)
        {
            List<StringWithLocation> words = new List<StringWithLocation>();
            StringBuilder sb = new StringBuilder();

            string sText = "";
            string sPairs = "";
            // Here the area is passed to the DLL as left, top, right, bottom relative to hWnd.
            int nPairsLenth = GetRectStringPairs((int)hWnd, x, y, x + w, y + h, out sText, out sPairs);
            if (nPairsLenth > 0)
            {
                int offset = 0;

                
                char[] ipairs = sPairs.ToCharArray();

                // Record i occupies ipairs[i*5] to ipairs[i*5+4]. Each text is cut from sText in
                // sequence with a running offset: for sText "Hello world" with lengths 5 and 6,
                // the items are "Hello" and " world".
                for (int i = 0; i < nPairsLenth; ++i)
                {
                    int item_len = ((int)ipairs[i * 5]) & 0xff;

                    string text_item = sText.Substring(offset, item_len);
                    offset += item_len;

                    
                    int left  = (int)ipairs[i * 5 + 1];
                    int top   = (int)ipairs[i * 5 + 2];
                    int right = (int)ipairs[i * 5 + 3];
                    int bottom = (int)ipairs[i * 5 + 4];

                    // Math.Abs keeps width and height non-negative even if right < left, while X
                    // and Y still come from left and top.
                    Rectangle location = new Rectangle(left, top, Math.Abs(right - left), Math.Abs(bottom - top));
                    words.Add(new StringWithLocation(text_item, location));
                    sb.Append( text_item );
                }
                FreePairs(out sText, out sPairs);
            }
            else
            {
                RECT hwndRect = new RECT();
                GetWindowRect(hWnd, ref hwndRect);

                // Screen rectangle of the requested area. A window at (100,200) with x=10, y=20,
                // w=300, h=50 gives (110,220) with size 300×50.
                Rectangle clipRect = new Rectangle(hwndRect.left + x, hwndRect.top + y, w, h);
                
                int nScreenWidth = GetSystemMetrics(0); // width of screen.
                int nScreenHeight = GetSystemMetrics(1);    // height of screen.

                // Handle 0 with the full primary screen, so the results are in screen coordinates
                // and can be compared with clipRect.
                nPairsLenth = GetRectStringPairs(0, 0, 0, nScreenWidth, nScreenHeight, out sText, out sPairs);

                if(nPairsLenth > 0)
                {
                    int offset = 0;


                    char[] ipairs = sPairs.ToCharArray();

                    for (int i = 0; i < nPairsLenth; ++i)
                    {
                        int item_len = ((int)ipairs[i * 5]) & 0xff;

                        string text_item = sText.Substring(offset, item_len);
                        offset += item_len;


                        int left = (int)ipairs[i * 5 + 1];
                        int top = (int)ipairs[i * 5 + 2];
                        int right = (int)ipairs[i * 5 + 3];
                        int bottom = (int)ipairs[i * 5 + 4];

                        Rectangle location = new Rectangle(left, top, Math.Abs(right - left), Math.Abs(bottom - top));

                        
                        // Rectangle.Contains keeps only items lying wholly inside clipRect; items
                        // that cross its edge are dropped.
                        if (clipRect.Contains(location))
                        {
                            words.Add(new StringWithLocation(text_item, location));
                            sb.Append(text_item);
                        }
                    }
                    FreePairs(out sText, out sPairs);
                }
            }
            if ( (words.Count == 0 || sb.ToString().Length == 0 ))
            {
                RECT hwndRect = new RECT();
                GetWindowRect(hWnd, ref hwndRect);

                Rectangle clipRect = new Rectangle(hwndRect.left + x, hwndRect.top + y, w, h);
                
                string fullText = "";

                RECT clientRect = new RECT();  
                GetClientRect(hWnd, ref clientRect);

                // Up to three tries, 500 ms apart, but only after a failed call. A success with an
                // empty string stops at once, leaving fullText as "".
                for (int k = 0; k < 3; k++)
                {
                    string s = "";
                    bool br = GetRectString((int)hWnd, clientRect.left, clientRect.top, clientRect.right, clientRect.bottom, out s);
                    if (br == true)
                    {
                        Logger.Instance.D(CLASS_NAME, string.Format("GetRectString len{0},{1}", s != null ? s.Length : 0, k));
                        if (string.IsNullOrEmpty(s) == true)
                            break;

                        // fullText takes the text before FreeString is called on s.
                        fullText = s.Clone() as string;
                        Logger.Instance.D(CLASS_NAME, fullText);
                        FreeString(out s);
                        break;
                    }
                    else
                    {
                        Logger.Instance.D(CLASS_NAME, "GetRectString failed");
                    }
                    Thread.Sleep(500);
                }

                // Added even when fullText is empty, so this branch always yields one line with
                // one item located at clipRect.
                words.Add(new StringWithLocation(fullText, clipRect));
            }

            //统一文本排
            words.Sort();

            // After sorting, a new line starts whenever an item's bottom differs by more than 3 px
            // from the previous item's bottom. Bottoms 20, 21, 40 give [20,21] and [40]. A lastLoc
            // of 0 means there is no previous item, so an item with bottom 0 never starts a new
            // line.
            List<StringWithLocation[]> lines = new List<StringWithLocation[]>();
             List<StringWithLocation> sArry = new List<StringWithLocation>();

            int lastLoc = 0;
            foreach (StringWithLocation s in words)
            {
                if (lastLoc != 0 && Math.Abs(s.loc.Bottom - lastLoc) > 3)
                {
                    lines.Add(sArry.ToArray());
                    sArry.Clear();
                }

                lastLoc = s.loc.Bottom;
                sArry.Add(s);
            }

            if (sArry.Count > 0)
                lines.Add(sArry.ToArray());

            // Output shape: an array of lines, each an array of {"word": text, "rect":
            // {"x","y","w","h"}} in sorted order.
            JArray lineArrays = new JArray();
            foreach( StringWithLocation[] line in lines)
            {
                JArray wordArray = new JArray();
                foreach(StringWithLocation s in line)
                {
                    JObject wordItem = new JObject();
                    wordItem.Add("word", s.str);

                    JObject loc = new JObject();
                    loc.Add("x", s.loc.X);
                    loc.Add("y", s.loc.Y);
                    loc.Add("w", s.loc.Width);
                    loc.Add("h", s.loc.Height);
                    wordItem.Add("rect", loc);
                    wordArray.Add(wordItem);
                }
                lineArrays.Add(wordArray);
            }

            return  JsonConvert.SerializeObject(lineArrays);
        }
 
        /// <summary>
        /// Passes the new checkbox state to the DLL.
        /// </summary>
        private void checkCursor_CheckedChanged(object sender, EventArgs e)
        {
            if (checkCursor.Checked == true)
                EnableCursorCapture(true);
            else
                EnableCursorCapture(false);
        }

        private void checkHotkey_CheckedChanged(object sender, EventArgs e)
        {
            // 0x4B is the virtual-key code for K, so the hotkey is Ctrl+Alt+K; disabling passes
            // the same combination.
            if (checkHotkey.Checked == true)
                EnableHotkeyCapture(true, MOD_CONTROL | MOD_ALT, 0x4B /* 'k' */);
            else
                EnableHotkeyCapture(false, MOD_CONTROL | MOD_ALT, 0x4B);
        }

        private void checkHighlight_CheckedChanged(object sender, EventArgs e)
        {
            if (checkHighlight.Checked == true)
                EnableHighlightCapture(true);
            else
                EnableHighlightCapture(false);
        }

        /// <summary>
        /// Called by the DLL when cursor text is ready. It reads the current cursor position,
        /// fetches the text there and fills the three point-capture boxes.
        /// </summary>
        private Int32 OnCaptureReady(Int32 wParam, Int32 lParam)
        {
            if (bGetWordUnloaded)
                return 1; /* Ignored */

            Int32 result = 0; /* Allow the message processed further down the notify list */

            if (bGetWordUnloaded)
                return result; /* Make sure the form is not being destroyed */

            Point cursorPos;
            GetCursorPos(out cursorPos);

            int nCursorPos = -1;
            string str = "";

            if (GetString(cursorPos.X, cursorPos.Y, out str, out nCursorPos) == true)
            {
                textBoxAll.Text = str;
                textBoxCursorPos.Text = nCursorPos.ToString();

                // A negative index means no character lies under the cursor. Otherwise the text
                // from the cursor onward is shown with leading whitespace removed; for "foo bar"
                // at index 3 this gives " bar", shown as "bar".
                if (nCursorPos >= 0)
                {
                    string s = str.Substring(nCursorPos);
                    s = s.TrimStart();
                    textBoxCursor.Text = s;
                }
                else
                {
                    textBoxCursor.Text = "";
                }
                // Released only after str has been copied into the text boxes.
                FreeString(out str);
                result = 0; /* Allow the message processed further down the notify list */
            }
            else
            {
                result = 1; /* Ignored */
            }

            return result;
        }

        /// <summary>
        /// Called by the DLL with a point packed in wParam; shows the highlighted text there, or
        /// clears the box when there is none.
        /// </summary>
        private Int32 OnHighlightReady(Int32 wParam, Int32 lParam)
        {
            if (bGetWordUnloaded)
                return 1; /* Ignored */

            Int32 result = 0; /* Allow the message processed further down the notify list */

            if (bGetWordUnloaded)
                return result; /* Make sure the form is not being destroyed */


            // wParam packs x in the low 16 bits and y in the high 16 bits: 0x00C80064 gives x 100
            // and y 200. Both come out in the range 0 to 65535.
            int x = wParam & 0xFFFF;
            int y = ((Int32)((wParam & 0xFFFF0000L) >> 16));

            string str = "";

            if (GetHighlightText2(x, y, out str) == true)
            {
                textHighlight.Text = str;
                FreeString(out str);
                result = 0; /* Allow the message processed further down the notify list */
            }
            else
            {
                textHighlight.Text = "";
                
                result = 1; /* Ignored */
            }

            return result;
        }

        /// <summary>
        /// Only a left double-click is handled. The arguments are swapped, so lParam, which carries
        /// the packed point, reaches OnHighlightReady as its wParam. Any other message returns 0.
        /// </summary>
        private Int32 OnMouseMonitor(Int32 wParam, Int32 lParam)
        {
            if (bGetWordUnloaded)
                return 1; /* Ignored */

            Int32 result = 0; /* Allow the message processed further down the notify list */

            if (bGetWordUnloaded)
                return result; /* Make sure the form is not being destroyed */


            if (wParam == WM_LBUTTONDBLCLK)
            {
                result = OnHighlightReady(lParam, wParam);
            }
  

            return result;
        }

        /// <summary>
        /// Reads the four boxes as a screen rectangle and lists every item found with its left and
        /// top corner.
        /// </summary>
        private void buttonCapture_Click(object sender, EventArgs e)
        {
            if (bGetWordUnloaded)
                return; /* Make sure the form is not being destroyed */

            // Empty or non-numeric input captures nothing. These are screen coordinates, since
            // handle 0 is passed below.
            int left, top, right, bottom;
            if (!int.TryParse(textBoxLeft.Text, out left) || !int.TryParse(textBoxTop.Text, out top)
                || !int.TryParse(textBoxRight.Text, out right) || !int.TryParse(textBoxBottom.Text, out bottom))
                return;

            // The form is TopMost, so it is hidden and given 100 ms to disappear before the
            // capture; otherwise the capture could read the form instead of what lies beneath it.
            ShowWindow(this.Handle, SW_HIDE);
            Sleep(100);

            textBoxRect.Text = "";

            string sText = "";
            string sPairs = "";
            int nRetLength = GetRectStringPairs(0, left, top, right,  bottom, out sText, out sPairs);
            if( nRetLength > 0)
            {
                // The first line holds the full text, then one line per item as "text,left,top",
                // for example "Hi,12,30".
                StringBuilder sb = new StringBuilder(sText);
                sb.Append("\r\n");

                int offset = 0;


                char[] ipairs = sPairs.ToCharArray();

                for (int i = 0; i < nRetLength; ++i)
                {
                    int item_len = ((int)ipairs[i * 5]) & 0xff;

                    string text_item = sText.Substring(offset, item_len);
                    offset += item_len;


                    int pl = (int)ipairs[i * 5 + 1];
                    int pt = (int)ipairs[i * 5 + 2];

                    sb.Append(text_item);
                    sb.Append(",");
                    sb.Append(pl);
                    sb.Append(",");
                    sb.Append(pt);
                    sb.Append("\r\n");
                }

                textBoxRect.Text = sb.ToString();
                FreePairs(out sText, out sPairs);
            }
            else
            {
                textBoxRect.Text = "";
            }

            // Reached on both branches, so the form is shown again whether or not anything was
            // captured.
            ShowWindow(this.Handle, SW_SHOW);
        }
    }
}
