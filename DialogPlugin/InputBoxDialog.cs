/*
 * A modal input form with a read-only prompt box above a single-line entry box, confirm and cancel
 * buttons and an optional number-only mode. ShowInputBox builds the form, sets title, prompt, mode
 * and default text, then runs its own message loop until the form closes. Confirm and Enter store
 * the typed text in Result and close with OK. Cancel and Escape clear the text and close with
 * Cancel. The caller therefore receives either the text or null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DialogPlugin
{
    /// <summary>
    /// 输入对话框，自定义大小（这个名字只是原来的名字，不要在意，做这个名字是希望随时可以换）
    /// </summary>
    public class InputBoxDialog : Form
    {
        /// <summary>
        /// 创建的form的组建
        /// </summary>
        private Container components = null;
        /// <summary>
        /// 输入结果的data的输入框
        /// </summary>
        private TextBox txtData;
        /// <summary>
        /// 输入对话文本框
        /// </summary>
        private TextBox txtContent;
        /// <summary>
        /// 确认按钮
        /// </summary>
        private Button btnConfirm;
        /// <summary>
        /// 只能输入数字
        /// </summary>
        private Label lblNumbersOnly;
        /// <summary>
        /// 取消按钮
        /// </summary>
        private Button btnCancel;
        /// <summary>
        /// This is the backing field for OnlyNumbers; the KeyPress filter reads it on every
        /// keystroke.
        /// </summary>
        private bool onlyNumbers;


        /// <summary>
        /// Only confirm or Enter sets this; otherwise it stays null.
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// Setting the flag also shows or hides the number-only label.
        /// </summary>
        public bool OnlyNumbers
        {
            get { return onlyNumbers; }
            set {
                onlyNumbers = value;
                lblNumbersOnly.Visible = value;
            }
        }
        /// <summary>
        /// 输入的对话框上的Prompt
        /// </summary>
        public string Prompt
        {
            get
            {
                return txtContent.Text;
            }
            set
            {

                // Estimates how many lines the prompt needs by treating every character as wide as
                // "s" in the form font. A new line starts at '\n', at '\r', or when the next
                // character would reach the box width. Counting stops at 5 lines and turns on a
                // vertical scrollbar. For example, "ab\ncd" counts the newline as one line and the
                // final 'd' as a second, so the box is two line heights tall. A blank value leaves
                // the default prompt and sizes unchanged.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    double strCharWidth = 0d;
                    int count = 0;
                    SizeF sizef;
                    using (Graphics graphics = this.txtContent.CreateGraphics())
                        sizef = graphics.MeasureString("s", this.Font);
                    float fht = sizef.Height;
                    float fwd = sizef.Width;
                    for (int i = 0; i < value.Length; i++)
                    {
                        if (count == 5)
                        {
                            count = 5;
                            this.txtContent.ScrollBars = ScrollBars.Vertical;
                            break;
                        }
                        // A tab counts as three widths in total: two here and one more in the else
                        // branch below.
                        if (value[i] == '\t')
                            strCharWidth += 2 * fwd;
                        // A "\r\n" pair counts as two line breaks.
                        if ((value[i] == '\n') || (value[i] == '\r') || (strCharWidth + fwd >= this.txtContent.Width))
                        {
                            count++;
                            strCharWidth = 0d;
                        }
                        else
                        {
                            strCharWidth += fwd;
                            if (i + 1 == value.Length)
                                count++;
                        }
                    }
                    // \n is expanded to Environment.NewLine for the multiline box, tabs become two
                    // spaces, and \0, \a and \b are dropped.
                    this.txtContent.Text = value.Replace("\n", Environment.NewLine).Replace("\t", "  ").Replace("\0", "").Replace("\a", "").Replace("\b", "");
                    this.txtContent.Height = Convert.ToInt32(fht * (count));
                    // The form grows by the prompt's height plus 15 pixels.
                    this.Height += this.txtContent.Height + 15;
                    this.Invalidate();
                }
            }
        }

        public InputBoxDialog()
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();
            // KeyPress is attached here rather than in InitializeComponent, and it filters input
            // only while OnlyNumbers is set.
            txtData.KeyPress += TxtData_KeyPress;
            txtContent.ReadOnly = true;
            txtContent.Multiline = true;
            // Read-only, borderless and colored like the form, the prompt box looks like a label
            // but can still scroll.
            txtContent.BackColor = this.BackColor;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// 初始化这个输入框
        /// </summary>
        private void InitializeComponent()
        {

            this.txtData = new System.Windows.Forms.TextBox();
            this.txtContent = new System.Windows.Forms.TextBox();
            this.btnConfirm = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblNumbersOnly = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtData
            // 
            this.txtData.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.txtData.Font = new System.Drawing.Font("宋体", 10.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.txtData.Location = new System.Drawing.Point(12, 42);
            this.txtData.Name = "txtData";
            this.txtData.Size = new System.Drawing.Size(358, 23);
            this.txtData.TabIndex = 0;
            this.txtData.KeyDown += new KeyEventHandler(this.txtData_KeyDown);
            // 
            // txtContent
            // 
            this.txtContent.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.txtContent.BackColor = System.Drawing.SystemColors.Control;
            this.txtContent.BorderStyle = BorderStyle.None;
            this.txtContent.Font = new System.Drawing.Font("宋体", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.txtContent.ForeColor = System.Drawing.SystemColors.ControlText;
            this.txtContent.Location = new System.Drawing.Point(12, 16);
            this.txtContent.Multiline = true;
            this.txtContent.Name = "txtContent";
            this.txtContent.Size = new System.Drawing.Size(350, 0);
            this.txtContent.TabIndex = 2;
            this.txtContent.Text = EltaRen.API.GetString("Dialog/Message/InputPrompt");
            // 
            // btnConfirm
            // 
            this.btnConfirm.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.btnConfirm.Font = new System.Drawing.Font("宋体", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.btnConfirm.Location = new System.Drawing.Point(214, 79);
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.Text = EltaRen.API.GetString("Dialog/Button/Confirm");
            this.btnConfirm.Size = new System.Drawing.Size(75, 23);
            this.btnConfirm.TabIndex = 3;
            this.btnConfirm.Click += new System.EventHandler(this.BtnConfirm_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(295, 79);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = EltaRen.API.GetString("Dialog/Button/Cancel");
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // lblNumbersOnly
            // 
            this.lblNumbersOnly.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.lblNumbersOnly.AutoSize = true;
            this.lblNumbersOnly.BackColor = System.Drawing.SystemColors.Control;
            this.lblNumbersOnly.FlatStyle = FlatStyle.System;
            this.lblNumbersOnly.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblNumbersOnly.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblNumbersOnly.Location = new System.Drawing.Point(12, 74);
            this.lblNumbersOnly.Name = "lblNumbersOnly";
            this.lblNumbersOnly.Size = new System.Drawing.Size(0, 12);
            this.lblNumbersOnly.TabIndex = 5;
            // 
            // InputBoxDialog
            // 
            this.AcceptButton = this.btnConfirm;
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(382, 114);
            this.ControlBox = false;
            this.Controls.Add(this.lblNumbersOnly);
            this.Controls.Add(this.txtContent);
            this.Controls.Add(this.txtData);
            this.Controls.Add(this.btnConfirm);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "InputBoxDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "InputBox";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The form is made top-most and activated when first shown, so it comes to the front
            // and typing goes straight to the entry box.
            this.TopMost = true;
            this.Activate();
            txtData.Focus();
        }

        /// <summary>
        /// In number-only mode, lets through control characters such as backspace, digits and a
        /// decimal point. A second point is rejected once the text already holds one: with "3.1"
        /// typed, another '.' is swallowed. A minus sign is always blocked in this mode.
        /// </summary>
        private void TxtData_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (OnlyNumbers)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                {
                    if (e.KeyChar != '.')
                    {
                        e.Handled = true;
                    }
                }

                // 只允许一个小数点
                if (e.KeyChar == '.' && (sender as TextBox).Text.IndexOf('.') > -1)
                {
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// 输入对话块上的取消事件
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            txtData.Text = string.Empty;
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
        /// <summary>
        /// 输入对话块上的确认事件
        /// </summary>
        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Result = txtData.Text;
            this.Close();
        }
        /// <summary>
        /// 检测是不是按下了ENTER或者esc键
        /// </summary>
        private void txtData_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                this.DialogResult = DialogResult.OK;
                this.Result = txtData.Text;
                this.Close();

            }
            else if (e.KeyCode == Keys.Escape)
            {
                txtData.Text = string.Empty;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            }
        }

        /// <summary>
        /// Application.Run starts a message loop, so call this on a thread that is not already
        /// running one. Returns null on cancel. A blank title becomes "EltaRen", and a blank
        /// default leaves the box empty.
        /// </summary>
        public static string ShowInputBox(string strText, string strTitle, string strDefault, bool bNumberOnly)
        {
            InputBoxDialog input = new InputBoxDialog();
            if (string.IsNullOrWhiteSpace(strTitle))
            {
                input.Text = "EltaRen";
            }
            else
            {
                input.Text = strTitle;
            }

            input.Prompt = strText;
            input.OnlyNumbers = bNumberOnly;

            if (!string.IsNullOrWhiteSpace(strDefault))
            {
                input.txtData.Text = strDefault;
            }
            input.StartPosition = FormStartPosition.CenterScreen;
            input.TopMost = true;
            input.Visible = true;
            // Blocks until the form closes; DialogResult is read only after that.
            Application.Run(input);
            if (input.DialogResult == DialogResult.OK)
            {
                return input.Result;
            }
            else
            {
                return null;
            }
        }
    }
}
