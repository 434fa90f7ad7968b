/*
 * Shows a small countdown window near the bottom-right of the primary screen and runs a callback
 * when the count reaches zero. Each second the timer's tick is posted to the dispatcher, which
 * decrements and shows the count; at zero it stops the timer, closes the window, then invokes the
 * callback.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WpfGui
{
    /// <summary>
    /// CapTimer.xaml 的交互逻辑
    /// </summary>
    public partial class CapTimer : Window
    {
        private System.Timers.Timer _timer;
        private int _cnt;
        private Action _callback;

        public CapTimer(int ms, Action callback)
        {
            InitializeComponent();

            Left = SystemParameters.PrimaryScreenWidth - this.Width - 20;
            Top = SystemParameters.PrimaryScreenHeight - this.Height - 60;

            _timer = new System.Timers.Timer();
            _timer.Elapsed += new ElapsedEventHandler(timer_Tick);
            _timer.Interval = 1000;
            _timer.Enabled = true;

            // Counts whole seconds: ms below 1000 gives 0, so the first tick shows -1 and
            // finishes.
            _cnt = ms / 1000;
            _callback = callback;
        }

        private void timer_Tick(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _cnt--;
                textBlock.Text = _cnt.ToString();

                if (_cnt <= 0)
                {
                    _timer.Enabled = false;
                    Close();
                    _callback?.Invoke();
                }
            }));
        }
    }
}
