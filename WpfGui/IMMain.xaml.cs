/*
 * Shows a full-screen window whose background is a snapshot of the whole virtual screen, taken at
 * construction, and lets the user drag a rectangle on it. On release it passes the snapshot and
 * the dragged rectangle, in physical cursor coordinates, to IMGGuiWindow.OnRegionSelected. Two
 * system hotkeys are registered against the window handle and dispatched through a window hook to
 * the actions in _hotkeyActions. Their ids are unregistered when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using EltaRen;
using Point = System.Windows.Point;

namespace WpfGui
{
    public partial class IMMain : Window
    {
        private const string CLASS_NAME = nameof(IMMain);
        private IMGGuiWindow _dataCtrl;
        private Bitmap _screenSnapshot;
        private IntPtr _handle;
        private bool _isdown = false;
        private Point _start = new Point();
        private Point _cursorStart = new Point();

        private Dictionary<int, Action> _hotkeyActions = new Dictionary<int, Action>();

        public IMMain(IMGGuiWindow dataCtrl)
        {
            InitializeComponent();
            // Runs when the window is first shown, after the constructor has set _dataCtrl, so the
            // actions can read it; OnEscape's value is taken at this moment, so a later change to
            // it is not seen.
            this.SourceInitialized += new System.EventHandler((b, e) =>
            {
                var hwnd = _handle = new WindowInteropHelper(this).Handle;

                var source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
                if (source != null)
                    source.AddHook(new HwndSourceHook(WindowProc));

                _hotkeyActions.Add(270, _dataCtrl.OnEscape);
                User32.RegisterHotKey(hwnd, 270, 0, User32.KeyCode.VK_ESCAPE);

                // Closes this window, which unregisters both hotkeys, and after 3000 ms calls Show
                // again, which takes a fresh snapshot.
                _hotkeyActions.Add(1130, () =>
                {
                    this.Close();
                    _dataCtrl.ShowTimer(3000, _dataCtrl.Show);
                });     
                User32.RegisterHotKey(hwnd, 1130, 0, 0x71);
            });
            _dataCtrl = dataCtrl;
            // Failures here are only logged; the window then shows without whatever had not yet
            // been set, the snapshot background or the custom cursor.
            try
            {
                _screenSnapshot = GetScreenSnapshot();
                BitmapSource bs = ToBitmapSource(_screenSnapshot);
                bs.Freeze();
                _xgrid.Background = new ImageBrush(bs);
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WpfGui.res.Image.cur"))
                {
                    this.Cursor = new Cursor(stream);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
            }
        }
        /// <summary>
        /// Goes through a GDI bitmap handle, which is deleted once the BitmapSource has been built
        /// from it.
        /// </summary>
        private static BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            Gdi32.DeleteObject(hBitmap);
            return bs;
        }

        private static Bitmap GetScreenSnapshot()
        {
            try
            {
                var sc = System.Windows.Forms.SystemInformation.VirtualScreen;
                Bitmap snapshot = new Bitmap(sc.Width, sc.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(snapshot))
                {
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    using Graphics screenGraphic = Graphics.FromHwnd(IntPtr.Zero);
                    IntPtr hdcSrc = screenGraphic.GetHdc();
                    // CAPTUREBLT includes layered windows in the copy; the source starts at the
                    // virtual screen's left and top, which are negative when monitors lie left of
                    // or above the primary one.
                    Gdi32.BitBlt(g.GetHdc(), 0, 0, sc.Width, sc.Height, hdcSrc, sc.Left, sc.Top, TernaryRasterOperations.SRCCOPY | TernaryRasterOperations.CAPTUREBLT);
                    g.ReleaseHdc();
                    screenGraphic.ReleaseHdc();
                }
                return snapshot;
            }
            catch (Exception)
            {
            }
            return null;
        }

        private void _xgrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isdown = true;
            // Two start points are kept: the window-relative one draws the rubber band, and the
            // physical cursor one builds the reported rectangle.
            _start = e.GetPosition(_xgrid);
            var pt = new User32.POINT();
            User32.GetPhysicalCursorPos(ref pt);
            _cursorStart = new Point(pt.x, pt.y);
        }

        private void _xgrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isdown = false;
            var pt = new User32.POINT();
            User32.GetPhysicalCursorPos(ref pt);
            // Rect normalizes the two corners, so a drag in any direction yields a positive size,
            // e.g. from (300, 200) to (100, 50) gives X 100, Y 50, width 200, height 150.
            _dataCtrl.OnRegionSelected?.Invoke(_screenSnapshot, new Rect(_cursorStart, new Point(pt.x, pt.y)));
        }

        private void _xgrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isdown)
            {
                Point pos = e.GetPosition(_xgrid);
                var rect = new Rect(_start, pos);
                _rectangle.Margin = new Thickness(rect.Left, rect.Top, 0, 0);
                _rectangle.Width = rect.Width;
                _rectangle.Height = rect.Height;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            foreach (var item in _hotkeyActions.Keys)
            {
                User32.UnregisterHotKey(_handle, item);
            }
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // When msg is 0x0312, wParam is compared with each registered id and the first match
            // runs; the message is marked handled even when no id matches.
            if (msg == 0x0312)
            {
                foreach (var item in _hotkeyActions)
                {
                    if (wParam.ToInt32() == item.Key)
                    {
                        item.Value();
                        break;
                    }
                }
                handled = true;
            }

            return IntPtr.Zero;
        }
    }
}
