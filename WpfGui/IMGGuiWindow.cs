/*
 * Owns the frozen-screen selection window IMMain and holds the callbacks it raises on a finished
 * drag or on escape; it can also show a CapTimer that calls back after a delay.
 */
using System;
using System.Drawing;
using System.Windows;

namespace WpfGui
{
    public class IMGGuiWindow
    {
        private IMMain _main;
        private CapTimer _timer;

        /// <summary>
        /// Every Show builds a new frozen-screen window; any earlier _main is closed first.
        /// </summary>
        public void Show()
        {
            _main?.Close();
            _main = new IMMain(this);
            _main.Show();
        }
        /// <summary>
        /// Hides without closing, so the next Show still closes this window before replacing it.
        /// </summary>
        public void Cancel()
        {
            _main?.Hide();
        }
        public void Destory()
        {
            _main?.Close();
            _main = null;
        }
        public Action<Bitmap, Rect> OnRegionSelected { get; set; }
        public Action OnEscape { get; set; }
        public void ShowTimer(int ms, Action callback)
        {
            _timer = new CapTimer(ms, callback);
            _timer.Show();
        }
    }
}
