namespace CSharp
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBoxCursorPos = new System.Windows.Forms.TextBox();
            this.textBoxCursor = new System.Windows.Forms.TextBox();
            this.textBoxAll = new System.Windows.Forms.TextBox();
            this.labelCursorPos = new System.Windows.Forms.Label();
            this.labelCursorText = new System.Windows.Forms.Label();
            this.labelAllText = new System.Windows.Forms.Label();
            this.checkHotkey = new System.Windows.Forms.CheckBox();
            this.checkCursor = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBoxRect = new System.Windows.Forms.TextBox();
            this.buttonCapture = new System.Windows.Forms.Button();
            this.textBoxBottom = new System.Windows.Forms.TextBox();
            this.labelBottom = new System.Windows.Forms.Label();
            this.textBoxRight = new System.Windows.Forms.TextBox();
            this.labelRight = new System.Windows.Forms.Label();
            this.textBoxTop = new System.Windows.Forms.TextBox();
            this.labelTop = new System.Windows.Forms.Label();
            this.textBoxLeft = new System.Windows.Forms.TextBox();
            this.labelLeft = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.textHighlight = new System.Windows.Forms.TextBox();
            this.checkHighlight = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBoxCursorPos);
            this.groupBox1.Controls.Add(this.textBoxCursor);
            this.groupBox1.Controls.Add(this.textBoxAll);
            this.groupBox1.Controls.Add(this.labelCursorPos);
            this.groupBox1.Controls.Add(this.labelCursorText);
            this.groupBox1.Controls.Add(this.labelAllText);
            this.groupBox1.Controls.Add(this.checkHotkey);
            this.groupBox1.Controls.Add(this.checkCursor);
            this.groupBox1.Location = new System.Drawing.Point(10, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(456, 168);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Point Text Capturing";
            // 
            // textBoxCursorPos
            // 
            this.textBoxCursorPos.Location = new System.Drawing.Point(92, 138);
            this.textBoxCursorPos.Name = "textBoxCursorPos";
            this.textBoxCursorPos.ReadOnly = true;
            this.textBoxCursorPos.Size = new System.Drawing.Size(350, 21);
            this.textBoxCursorPos.TabIndex = 3;
            // 
            // textBoxCursor
            // 
            this.textBoxCursor.Location = new System.Drawing.Point(92, 107);
            this.textBoxCursor.Name = "textBoxCursor";
            this.textBoxCursor.ReadOnly = true;
            this.textBoxCursor.Size = new System.Drawing.Size(350, 21);
            this.textBoxCursor.TabIndex = 3;
            // 
            // textBoxAll
            // 
            this.textBoxAll.Location = new System.Drawing.Point(92, 76);
            this.textBoxAll.Name = "textBoxAll";
            this.textBoxAll.ReadOnly = true;
            this.textBoxAll.Size = new System.Drawing.Size(350, 21);
            this.textBoxAll.TabIndex = 3;
            // 
            // labelCursorPos
            // 
            this.labelCursorPos.AutoSize = true;
            this.labelCursorPos.Location = new System.Drawing.Point(15, 138);
            this.labelCursorPos.Name = "labelCursorPos";
            this.labelCursorPos.Size = new System.Drawing.Size(71, 12);
            this.labelCursorPos.TabIndex = 2;
            this.labelCursorPos.Text = "Cursor Pos:";
            // 
            // labelCursorText
            // 
            this.labelCursorText.AutoSize = true;
            this.labelCursorText.Location = new System.Drawing.Point(15, 110);
            this.labelCursorText.Name = "labelCursorText";
            this.labelCursorText.Size = new System.Drawing.Size(77, 12);
            this.labelCursorText.TabIndex = 2;
            this.labelCursorText.Text = "Cursor Text:";
            // 
            // labelAllText
            // 
            this.labelAllText.AutoSize = true;
            this.labelAllText.Location = new System.Drawing.Point(15, 79);
            this.labelAllText.Name = "labelAllText";
            this.labelAllText.Size = new System.Drawing.Size(59, 12);
            this.labelAllText.TabIndex = 2;
            this.labelAllText.Text = "All Text:";
            // 
            // checkHotkey
            // 
            this.checkHotkey.AutoSize = true;
            this.checkHotkey.Location = new System.Drawing.Point(15, 44);
            this.checkHotkey.Name = "checkHotkey";
            this.checkHotkey.Size = new System.Drawing.Size(294, 16);
            this.checkHotkey.TabIndex = 1;
            this.checkHotkey.Text = "Enable text-capturing with hotkey(Ctrl+Alt+K)";
            this.checkHotkey.UseVisualStyleBackColor = true;
            this.checkHotkey.CheckedChanged += new System.EventHandler(this.checkHotkey_CheckedChanged);
            // 
            // checkCursor
            // 
            this.checkCursor.AutoSize = true;
            this.checkCursor.Location = new System.Drawing.Point(15, 21);
            this.checkCursor.Name = "checkCursor";
            this.checkCursor.Size = new System.Drawing.Size(258, 16);
            this.checkCursor.TabIndex = 0;
            this.checkCursor.Text = "Enable text-capturing with mouse cursor";
            this.checkCursor.UseVisualStyleBackColor = true;
            this.checkCursor.CheckedChanged += new System.EventHandler(this.checkCursor_CheckedChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxRect);
            this.groupBox2.Controls.Add(this.buttonCapture);
            this.groupBox2.Controls.Add(this.textBoxBottom);
            this.groupBox2.Controls.Add(this.labelBottom);
            this.groupBox2.Controls.Add(this.textBoxRight);
            this.groupBox2.Controls.Add(this.labelRight);
            this.groupBox2.Controls.Add(this.textBoxTop);
            this.groupBox2.Controls.Add(this.labelTop);
            this.groupBox2.Controls.Add(this.textBoxLeft);
            this.groupBox2.Controls.Add(this.labelLeft);
            this.groupBox2.Location = new System.Drawing.Point(9, 192);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(457, 145);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Rectangle Text Capturing";
            // 
            // textBoxRect
            // 
            this.textBoxRect.AcceptsReturn = true;
            this.textBoxRect.Location = new System.Drawing.Point(21, 53);
            this.textBoxRect.Multiline = true;
            this.textBoxRect.Name = "textBoxRect";
            this.textBoxRect.ReadOnly = true;
            this.textBoxRect.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxRect.Size = new System.Drawing.Size(420, 76);
            this.textBoxRect.TabIndex = 3;
            this.textBoxRect.WordWrap = false;
            // 
            // buttonCapture
            // 
            this.buttonCapture.Location = new System.Drawing.Point(379, 19);
            this.buttonCapture.Name = "buttonCapture";
            this.buttonCapture.Size = new System.Drawing.Size(63, 25);
            this.buttonCapture.TabIndex = 2;
            this.buttonCapture.Text = "Capture";
            this.buttonCapture.UseVisualStyleBackColor = true;
            this.buttonCapture.Click += new System.EventHandler(this.buttonCapture_Click);
            // 
            // textBoxBottom
            // 
            this.textBoxBottom.Location = new System.Drawing.Point(325, 21);
            this.textBoxBottom.Name = "textBoxBottom";
            this.textBoxBottom.Size = new System.Drawing.Size(47, 21);
            this.textBoxBottom.TabIndex = 1;
            this.textBoxBottom.Text = "700";
            // 
            // labelBottom
            // 
            this.labelBottom.AutoSize = true;
            this.labelBottom.Location = new System.Drawing.Point(280, 25);
            this.labelBottom.Name = "labelBottom";
            this.labelBottom.Size = new System.Drawing.Size(47, 12);
            this.labelBottom.TabIndex = 0;
            this.labelBottom.Text = "Bottom:";
            // 
            // textBoxRight
            // 
            this.textBoxRight.Location = new System.Drawing.Point(227, 21);
            this.textBoxRight.Name = "textBoxRight";
            this.textBoxRight.Size = new System.Drawing.Size(47, 21);
            this.textBoxRight.TabIndex = 1;
            this.textBoxRight.Text = "900";
            // 
            // labelRight
            // 
            this.labelRight.AutoSize = true;
            this.labelRight.Location = new System.Drawing.Point(189, 25);
            this.labelRight.Name = "labelRight";
            this.labelRight.Size = new System.Drawing.Size(41, 12);
            this.labelRight.TabIndex = 0;
            this.labelRight.Text = "Right:";
            // 
            // textBoxTop
            // 
            this.textBoxTop.Location = new System.Drawing.Point(133, 21);
            this.textBoxTop.Name = "textBoxTop";
            this.textBoxTop.Size = new System.Drawing.Size(47, 21);
            this.textBoxTop.TabIndex = 1;
            this.textBoxTop.Text = "0";
            // 
            // labelTop
            // 
            this.labelTop.AutoSize = true;
            this.labelTop.Location = new System.Drawing.Point(103, 25);
            this.labelTop.Name = "labelTop";
            this.labelTop.Size = new System.Drawing.Size(29, 12);
            this.labelTop.TabIndex = 0;
            this.labelTop.Text = "Top:";
            // 
            // textBoxLeft
            // 
            this.textBoxLeft.Location = new System.Drawing.Point(48, 21);
            this.textBoxLeft.Name = "textBoxLeft";
            this.textBoxLeft.Size = new System.Drawing.Size(47, 21);
            this.textBoxLeft.TabIndex = 1;
            this.textBoxLeft.Text = "0";
            // 
            // labelLeft
            // 
            this.labelLeft.AutoSize = true;
            this.labelLeft.Location = new System.Drawing.Point(15, 25);
            this.labelLeft.Name = "labelLeft";
            this.labelLeft.Size = new System.Drawing.Size(35, 12);
            this.labelLeft.TabIndex = 0;
            this.labelLeft.Text = "Left:";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.textHighlight);
            this.groupBox3.Controls.Add(this.checkHighlight);
            this.groupBox3.Location = new System.Drawing.Point(11, 350);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(454, 130);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Highlighted (Selected) Text Capturing";
            // 
            // textHighlight
            // 
            this.textHighlight.AcceptsReturn = true;
            this.textHighlight.Location = new System.Drawing.Point(18, 45);
            this.textHighlight.Multiline = true;
            this.textHighlight.Name = "textHighlight";
            this.textHighlight.ReadOnly = true;
            this.textHighlight.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textHighlight.Size = new System.Drawing.Size(420, 71);
            this.textHighlight.TabIndex = 1;
            this.textHighlight.WordWrap = false;
            // 
            // checkHighlight
            // 
            this.checkHighlight.AutoSize = true;
            this.checkHighlight.Location = new System.Drawing.Point(14, 19);
            this.checkHighlight.Name = "checkHighlight";
            this.checkHighlight.Size = new System.Drawing.Size(414, 16);
            this.checkHighlight.TabIndex = 0;
            this.checkHighlight.Text = "Enable highlighted (selected) text capturing with mouse selection";
            this.checkHighlight.UseVisualStyleBackColor = true;
            this.checkHighlight.CheckedChanged += new System.EventHandler(this.checkHighlight_CheckedChanged);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(477, 503);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "Form1";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GetWordDemo - http://www.vendor.example/";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkCursor;
        private System.Windows.Forms.Label labelCursorPos;
        private System.Windows.Forms.Label labelCursorText;
        private System.Windows.Forms.Label labelAllText;
        private System.Windows.Forms.CheckBox checkHotkey;
        private System.Windows.Forms.TextBox textBoxCursorPos;
        private System.Windows.Forms.TextBox textBoxCursor;
        private System.Windows.Forms.TextBox textBoxAll;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox textBoxLeft;
        private System.Windows.Forms.Label labelLeft;
        private System.Windows.Forms.TextBox textBoxBottom;
        private System.Windows.Forms.Label labelBottom;
        private System.Windows.Forms.TextBox textBoxRight;
        private System.Windows.Forms.Label labelRight;
        private System.Windows.Forms.TextBox textBoxTop;
        private System.Windows.Forms.Label labelTop;
        private System.Windows.Forms.TextBox textBoxRect;
        private System.Windows.Forms.Button buttonCapture;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.TextBox textHighlight;
        private System.Windows.Forms.CheckBox checkHighlight;
    }
}
