/*
 * Moves a separate parent control by changing its Top as this vertical bar's value changes. Each
 * ValueChanged event and each positive ItemCount assignment run vScrollBar1_Scroll. That handler
 * turns the change since the last applied value into pixels. ParentControl must be set before the
 * value changes, because the handler reads it without a check.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace updater.MyControl
{
    public class MyScrollBar : VScrollBar
    {
        /// <summary>
        /// Holds the value already applied to ParentControl. Only the difference from it becomes
        /// movement, so repeated events for the same value move nothing.
        /// </summary>
        private int oldValue = 0;
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public MyScrollBar()
        {
            InitializeComponent();
        }

        private int _itemCount = 0;

        public int ItemCount
        {
            get
            {
                return _itemCount;
            }
            set
            {
                _itemCount = value;
                // A positive count reapplies the current value at once. Zero or a negative count
                // is only stored.
                if (value > 0)
                {
                    vScrollBar1_Scroll(null, null);
                }
            }
        }

        public Control ParentControl
        {
            get;
            set;
        }

        private void vScrollBar1_Scroll(object sender, ScrollEventArgs e)
        {
            float delta = Math.Abs(this.Value - this.oldValue);
            // Adds 50 pixels to the parent's height, then removes the bar's own height and divides
            // by ItemCount. Example: parent 450, bar 200 and ItemCount 10 give (500 − 200) / 10 =
            // 30 pixels per unit. Moving from 0 to 3 then raises Top by 90.
            float pixelsPerUnit = ScrollBarPercentage(this.ParentControl.Height + 50);
            if (this.Value > this.oldValue)
            {
                this.ParentControl.Top -= (int)(pixelsPerUnit * delta);
            }
            else if (this.Value < this.oldValue)
            {
                this.ParentControl.Top += (int)(pixelsPerUnit * delta);
            }
            this.oldValue = this.Value;
        }
        private float ScrollBarPercentage(float height)
        {
            float fc = ItemCount;
            float h = height - this.Height;
            return h / fc;

        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ValueChanged += (sender, e) => this.vScrollBar1_Scroll(sender, null);
        }

        #endregion
    }
}
