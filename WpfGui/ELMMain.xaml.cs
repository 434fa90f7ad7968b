/*
 * Draws an overlay that highlights a rectangle, labels it with the owner's Info text and an
 * optional Warn bubble, and can show a magnifier with live cursor coordinates. Once the window
 * handle exists it gets the transparent extended style. In the zoom variant, a 100 ms timer copies
 * the screen around the cursor into a WriteableBitmap and keeps the zoom panel away from the
 * cursor. Cancel hides the window, so it can be reused.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using EltaRen;
using Common = EltaRen.Common;
using Brush = System.Windows.Media.Brush;
using Size = System.Windows.Size;

namespace WpfGui
{
    public partial class ELMMain : Window
    {
        /// <summary>
        /// Side of the square screen area, in pixels, copied around the cursor on each tick;
        /// StretchBlt scales it to the zoom image's width, so an image 200 wide gives a 2x view.
        /// </summary>
        private const int ORIGIN_SIZE = 100;
        private WriteableBitmap _wBitmap;
        /// <summary>
        /// Corner the zoom panel sits in: 0 for the top-left, 1 for the bottom-right of the primary
        /// screen; kept so the panel only moves when the corner changes.
        /// </summary>
        private int _zoomWindowPos = 0;
        private DispatcherTimer _timer;
        private ELMGuiWindow _caller;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int GWL_EXSTYLE = (-20);

        [DllImport("user32", EntryPoint = "SetWindowLong")]
        private static extern uint SetWindowLong(IntPtr hwnd, int nIndex, uint dwNewLong);

        [DllImport("user32", EntryPoint = "GetWindowLong")]
        private static extern uint GetWindowLong(IntPtr hwnd, int nIndex);

        public ELMMain(ELMGuiWindow caller, bool createZoom)
        {
            InitializeComponent();
            // The native handle exists only once the source is initialized, so the extended style
            // is changed here rather than right after InitializeComponent; the flag is ORed in so
            // existing bits are kept.
            this.SourceInitialized += new System.EventHandler((b, e) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT);
            });
            _caller = caller;

            if (createZoom)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromMilliseconds(100);
                _timer.Tick += new EventHandler(Timer_Tick);
                _timer.Start();

                StringResource s = new StringResource();
                _mousePosistion.Text = s.LoadStringResource("display/MousePosition", "鼠标位置");
                _hotKey.Text = s.LoadStringResource("display/HotkeyTips", "热键：");
                _delaySelectTarget.Text = s.LoadStringResource("display/DelayTips", "延时3秒后抓取");
                _quit.Text = s.LoadStringResource("display/QuitTips", "退出");
            }
            else
            {
                _zoomWindow.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Runs on the dispatcher thread every 100 ms: shows the physical cursor position,
        /// refreshes the magnified view, then picks the zoom panel's corner.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            User32.POINT point = new User32.POINT();
            User32.GetPhysicalCursorPos(ref point);
            _mousePosistionValue.Text = $"X:{point.x} Y:{point.y}";
            int size = (int)_zoomImage.Width;
            if (_wBitmap == null)
            {
                _wBitmap = new WriteableBitmap(size, size, Common.dpiX, Common.dpiY, PixelFormats.Pbgra32, null);
                _zoomImage.Source = _wBitmap;
            }
            // The GDI+ Bitmap wraps the WriteableBitmap's back buffer with the same stride, so
            // drawing into it writes the pixels directly; the buffer stays locked until
            // AddDirtyRect and Unlock.
            _wBitmap.Lock();
            Bitmap screen = new Bitmap(size, size, _wBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, _wBitmap.BackBuffer);
            try
            {
                // The source square starts 50 pixels left of and above the cursor so the cursor
                // sits at its centre; only the left and top are clamped, e.g. a cursor at (20,
                // 300) with the virtual screen starting at 0 gives the origin (0, 250).
                int x = point.x - 50;
                int y = point.y - 50;
                var sc = System.Windows.Forms.SystemInformation.VirtualScreen;
                if (x < sc.Left)
                    x = sc.Left;
                if (y < sc.Top)
                    y = sc.Top;
                using (Graphics g = Graphics.FromImage(screen))
                {
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    using Graphics screenGraphic = Graphics.FromHwnd(IntPtr.Zero);
                    IntPtr hdcSrc = screenGraphic.GetHdc();
                    Gdi32.StretchBlt(g.GetHdc(), 0, 0, screen.Width, screen.Height, hdcSrc, x, y, ORIGIN_SIZE, ORIGIN_SIZE, (int)TernaryRasterOperations.SRCCOPY);
                    g.ReleaseHdc();
                    screenGraphic.ReleaseHdc();
                }
            }
            catch (Exception)
            {
            }
            _wBitmap.AddDirtyRect(new Int32Rect(0, 0, size, size));
            _wBitmap.Unlock();
            screen.Dispose();
            double x1 = Canvas.GetLeft(_textInfo);
            double y1 = Canvas.GetTop(_textInfo);
            // If the cursor, or the info label's top-left point, lies within the zoom panel's size
            // measured from the screen origin, the panel moves to the bottom-right corner, 60
            // pixels above the bottom; otherwise it returns to the origin.
            if (point.x >= 0 && point.x <= (int)_zoomWindow.Width && point.y >= 0 && point.y <= (int)_zoomWindow.Height)
            {
                if (_zoomWindowPos != 1)
                {
                    Canvas.SetLeft(_zoomWindow, SystemParameters.PrimaryScreenWidth - _zoomWindow.Width);
                    Canvas.SetTop(_zoomWindow, SystemParameters.PrimaryScreenHeight - _zoomWindow.Height - 60);
                    _zoomWindowPos = 1;
                }
            }
            else if (x1 >= 0 && x1 <= _zoomWindow.Width && y1 >= 0 && y1 <= _zoomWindow.Height)
            {
                if (_zoomWindowPos != 1)
                {
                    Canvas.SetLeft(_zoomWindow, SystemParameters.PrimaryScreenWidth - _zoomWindow.Width);
                    Canvas.SetTop(_zoomWindow, SystemParameters.PrimaryScreenHeight - _zoomWindow.Height - 60);
                    _zoomWindowPos = 1;
                }
            }
            else
            {
                if (_zoomWindowPos != 0)
                {
                    Canvas.SetLeft(_zoomWindow, 0);
                    Canvas.SetTop(_zoomWindow, 0);
                    _zoomWindowPos = 0;
                }
            }
        }
        /// <summary>
        /// Lays out a throwaway TextBlock with unlimited room and returns its desired size; null or
        /// empty text gives 0 by 0.
        /// </summary>
        public Size MeasureString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new Size(0, 0);
            var tb = new TextBlock() { Text = s };
            tb.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return new Size(tb.DesiredSize.Width, tb.DesiredSize.Height);
        }
        public void HightLight(Rect regionHighlight, Rect regionSelected)
        {
            _regionHighlight.Data = new RectangleGeometry(regionHighlight);

            // Rect.Empty leaves the previous selection geometry in place; a selection reaching
            // outside the highlight is cut down to the overlap.
            if (regionSelected != Rect.Empty)
            {
                if (!regionHighlight.Contains(regionSelected))
                    regionSelected.Intersect(regionHighlight);
                _regionSelected.Data = new RectangleGeometry(regionSelected);
            }

            
            // info
            var sc = System.Windows.Forms.SystemInformation.VirtualScreen;
            // By default the label sits 1 pixel left of the highlight, with its bottom 4 pixels
            // above it.
            double x = regionHighlight.Left - 1;
            double y = regionHighlight.Top - _textInfo.Height - 4;
            int textPadding = 16;
            if (!string.IsNullOrEmpty(_caller.Info))
            {
                _textInfo.Text = _caller.Info;
                _textInfo.Visibility = Visibility.Visible;
                // A label pushed above the screen top moves below the region instead: with top 10,
                // label height 20 and bottom 110 on a screen starting at 0, y goes from -14 to 0
                // and then to 110.
                if (y < sc.Top)
                    y = sc.Top;
                if (y == sc.Top)
                    y = y + regionHighlight.Bottom;
                if (x < sc.Left)
                    x = sc.Left;
                if (x + _textInfo.ActualWidth > sc.Right)
                {
                    x = sc.Right - _textInfo.ActualWidth;
                    if (y == sc.Top)
                        y = y + regionHighlight.Height;
                }
                // A highlight as wide and as tall as the virtual screen's right and bottom puts
                // the label inside its lower edge, e.g. 1080 high with a 20 high label gives y
                // 1056.
                if (regionHighlight.Width == sc.Right && regionHighlight.Height == sc.Bottom)
                    y = regionHighlight.Height - _textInfo.Height - 4;
                Canvas.SetLeft(_textInfo, x);
                Canvas.SetTop(_textInfo, y);
            }
            else
            {
                _textInfo.Text = "";
                _textInfo.Visibility = Visibility.Hidden;
            }
            // warn
            Size textSize = this.MeasureString(_textInfo.Text);
            // Narrow text gets a 40 pixel minimum: empty text gives 16, below 24, so 40 is used;
            // text 30 wide gives 46.
            int infoWidth = (int)textSize.Width + textPadding;
            if (infoWidth < 24) infoWidth = 24 + textPadding;
            double xW = x + infoWidth;
            double yW = y - 1;
            // The bubble sits right of the info label and 1 pixel higher, using LeftBubblePanel;
            // if it would pass the right edge, it moves 5 pixels left of the label and switches to
            // RightBubblePanel.
            if (!string.IsNullOrEmpty(_caller.Warn))
            {
                _textWarn.Text = _caller.Warn;
                _textWarnContainer.Visibility = Visibility.Visible;
                _textWarnContainer.Style = this.FindResource("LeftBubblePanel") as Style;
                if (xW + _textWarnContainer.ActualWidth > sc.Right)
                {
                    xW = x - _textWarnContainer.ActualWidth - 5;
                    _textWarnContainer.Style = this.FindResource("RightBubblePanel") as Style;
                }
                Canvas.SetLeft(_textWarnContainer, xW);
                Canvas.SetTop(_textWarnContainer, yW);
                _regionHighlight.Stroke = this.FindResource("_regionHighlightStoreBrush") as SolidColorBrush;
                _regionHighlight.Fill = this.FindResource("_highlightWarnFillBrush") as Brush;
            }
            else
            {
                _textWarn.Text = "";
                _textWarnContainer.Visibility = Visibility.Hidden;
                _regionHighlight.Fill = this.FindResource("_highlightFillBrush") as Brush;
            }
        }
        public void SwitchMode(string fwName)
        {
            this._switchDefaultFramework.Text = new StringResource().LoadStringResource("display/SwitchFramework", "框架切换模式：") + fwName;
        }
        /// <summary>
        /// Clears both geometries and hides rather than closes, so the same window can be shown and
        /// highlighted again.
        /// </summary>
        public void Cancel()
        {
            _regionHighlight.Data = Geometry.Empty;
            _regionSelected.Data = Geometry.Empty;
            this.Hide();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _timer?.Stop();
        }
    }
}
