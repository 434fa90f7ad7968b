/*
 * A floating guide window for a capture flow. Init places it beside a screen region, given in
 * physical units, and fills its labels from string resources. The Set*Status methods redraw the
 * status and operation lines as runs of text, with red for problems and blue for highlighted
 * words. User actions go back through the CVGuiWindow agent passed to the constructor: confirm,
 * cancel, type choice, the similarity slider and the three clickable texts. The slider and the
 * confidence are linked by value = (confidence - 0.5) * 20, so 0.8 maps to 6.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaRen;

namespace WpfGui
{
	public partial class CVTips : System.Windows.Window
	{
		
		/// <summary>
		/// Receives every user action this window raises; the constructor sets it and it is never
		/// replaced.
		/// </summary>
		private CVGuiWindow m_logicAgent;
		/// <summary>
		/// Tick count of the last slider change that was accepted. Zero means none has been
		/// accepted yet, which lets the first change skip the update to CVMain.
		/// </summary>
		private long _lastChangeTime;
		
		public CVTips(CVGuiWindow _logicAgent)
		{			
			this.InitializeComponent();
			this.m_logicAgent = _logicAgent;
		}

		public void Init(CVMain cvMain, double x, double y, double width, double height)
		{
			// Converts all four region values to logical units before they are compared with this
			// window's Width, Height and screen size.
			CVGuiWindow.Phy2Logic(ref x);
			CVGuiWindow.Phy2Logic(ref y);
			CVGuiWindow.Phy2Logic(ref width);
			CVGuiWindow.Phy2Logic(ref height);
			
			// Places the window to the left of the region when there is room. For example, with
			// Width 300 and x 500, left becomes 200 and the top matches the region's top, both
			// clamped at 0.
			if (x > base.Width)
			{
				double left = x - base.Width;
				double top = y;
				
				if (left <= 0.0)
				{
					left = 0.0;
				}
				
				if (top <= 0.0)
				{
					top = 0.0;
				}
				base.Left = left;
				base.Top = top;
			}
			else
			{
				// Otherwise places the window to the right of the region, with its bottom edge
				// level with the region's bottom edge.
				double left = x + width;
				double top = y + height - base.Height;
				
				// If that position would run past the right or bottom of the virtual screen, or
				// above its top, the window falls back to the screen's top-left corner.
				if ((left > System.Windows.SystemParameters.VirtualScreenWidth - base.Width) || (top <= 0.0) || (top > (System.Windows.SystemParameters.VirtualScreenHeight - base.Height)))
				{
					left = 0.0;
					top = 0.0;
				}
				base.Left = left;
				base.Top = top;
			}
			this.Owner = cvMain;

			_textTitle.Text = new StringResource().LoadStringResource("wpfgui/CapGuide", "抓取向导");
			_textStatusLabel.Content = new StringResource().LoadStringResource("wpfgui/Status", "状态：");
			_textOperationLabel.Content = new StringResource().LoadStringResource("wpfgui/Operation", "操作：");
			_textTypeLabel.Content = new StringResource().LoadStringResource("wpfgui/Type", "类型：");
			_textShowValidRegion.Text = new StringResource().LoadStringResource("wpfgui/ShowValidRegion", "显示元素");
			_textReLink.Text = new StringResource().LoadStringResource("wpfgui/ReLink", "移除锚点");
			_textReset.Text = new StringResource().LoadStringResource("wpfgui/Reset", "重置选择");
			_buttonOk.Content = new StringResource().LoadStringResource("wpfgui/Confirm", "确认");
			_buttonCancel.Content = new StringResource().LoadStringResource("wpfgui/Cancel", "取消");
			_textSimilarToolTip.Text = new StringResource().LoadStringResource("wpfgui/SimilarToolTip", "相似度高，精准度越高，冲突项越少，相似度低则精准度低，冲突项越高。");
			_textTypeToolTip.Text = new StringResource().LoadStringResource("wpfgui/TypeToolTip", "可调整识别类型，以匹配更合适的算法模型。");
			_textShowToolTip.Text = new StringResource().LoadStringResource("wpfgui/ShowToolTip", "显示已识别的元素。");
			_textReLinkToolTip.Text = new StringResource().LoadStringResource("wpfgui/ReLinkToolTip", "移除已选择的锚点。");
			_textResetToolTip.Text = new StringResource().LoadStringResource("wpfgui/ResetToolTip", "重新选择目标和锚点。");

            // Sets the default similarity of 0.8 (bar value 6, text "0.80"). Any ValueChanged this
            // causes arrives while _lastChangeTime is still 0, so CVMain is not notified.
            SetConfidence(0.8);
		}

		public void SetConfidence(double _confidence)
		{
			// Maps confidence onto the bar. Confidence 0.5 gives 0 and each 0.05 above it adds one
			// unit.
			this._similarBar.Value = (_confidence - 0.5) * 20.0;
			this._similarText.Text = _confidence.ToString("f2");
		}

		public void SetClearAllSelectedStatus()
		{
			this._textStatus.Inlines.Clear();
			this._textStatus.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/NoTargetElement", "当前未选择目标元素")));
			
			this._textOperation.Inlines.Clear();
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Select", "选择")));
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Target", "目标"))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(81, 119, 199))
			});
			// Clears the type choice and disables the combo until a target exists.
			this._combType.SelectedIndex = -1;
			this._combType.IsEnabled = false;
		}

		public void SetConflictStatus(bool bIsContainAnchor)
		{
			this._textStatus.Inlines.Clear();
			// Without an anchor, the target itself is reported as conflicting and adding an anchor
			// is suggested. With an anchor, a structure conflict is reported and adding another
			// anchor is suggested.
			if (!bIsContainAnchor)
			{
				this._textStatus.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/TargetConflict", "目标包含冲突元素"))
				{
					Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 0, 0))
				});
			}
			else
			{
				this._textStatus.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/MatchConflict", "匹配结构冲突"))
				{
					Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 0, 0))
				});
			}
			this._textOperation.Inlines.Clear();
			if (!bIsContainAnchor)
			{
				this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/TryAppendAnchor", "尝试添加锚点"))
				{
					Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 0, 0))
				});
			}
			else
			{
				this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/TryAppendMoreAnchor", "尝试添加另一个锚点"))
				{
					Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 0, 0))
				});
			}
		}

		public void SetValidStatus()
		{
			this._textStatus.Inlines.Clear();
			this._textStatus.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/SelectTarget", "选择目标")));
			this._textStatus.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Normal", "正常"))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(81, 119, 199))
			});
			
			this._textOperation.Inlines.Clear();
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Click", "点击")));
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Confirm", "确认"))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(81, 119, 199))
			});
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Or", "或")));
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/Enter", "回车"))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(81, 119, 199))
			});
		}

		public void SetAnchorOverloadStatus()
		{
			this._textStatus.Inlines.Clear();
			this._textStatus.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/TooManyAnchors", "锚点选择过多"))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 0, 0))
			});
			this._textOperation.Inlines.Clear();
			this._textOperation.Inlines.Add(new System.Windows.Documents.Run(new StringResource().LoadStringResource("wpfgui/RemoveAnchor", "减少或重新选择锚点"))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 0, 0))
			});
		}

		public void SetCombTypeStatus(int iClsType, int iOriClsType, bool bIsTarget)
		{
			// Detaching first keeps the ItemsSource and SelectedIndex changes below from being
			// sent to CVMain as a user choice. Only the target branch reattaches the handler, so
			// after the other branches the combo sends nothing until a later target call.
			this._combType.SelectionChanged -= this._combType_SelectionChanged;
			
			// An undefined type leaves the combo empty and disabled.
			if (iClsType == (int)CVGuiWindow.ClsType.undefined)
			{
				this._combType.SelectedIndex = -1;
				this._combType.IsEnabled = false;
				return;
			}
			
			if (bIsTarget)
			{
				int selectedIndex = 0;
				
				// Text types offer only the pair 100 and 101, and 101 selects the second entry.
				// Any other target type offers its original type plus 201, and 201 selects the
				// second entry.
				if ((iClsType == 100) || (iClsType == 101))
				{
					if (iClsType == 101)
					{
						selectedIndex = 1;
					}
					this._combType.ItemsSource = new Dictionary<int, string>
					{
						{
							100,
							new StringResource().LoadStringResource("wpfgui/Text", "文本")
						},
						{
							101,
							new StringResource().LoadStringResource("wpfgui/TextAny", "任意文本")
						}
					};
				}
				else
				{
					if (iClsType == 201)
					{
						selectedIndex = 1;
					}
					this._combType.ItemsSource = new Dictionary<int, string>
					{
						{
							iOriClsType,
							CVGuiWindow._typesMap[iOriClsType]
						},
						{
							201,
							new StringResource().LoadStringResource("wpfgui/ImageAny", "任意区域")
						}
					};
				}
				this._combType.Items.Refresh();
				// Entries are key/value pairs: the key is the type number returned as
				// SelectedValue, and the value is the display text.
				this._combType.SelectedValuePath = "Key";
				this._combType.DisplayMemberPath = "Value";
				this._combType.SelectedIndex = selectedIndex;
				this._combType.IsEnabled = true;
				this._combType.SelectionChanged += this._combType_SelectionChanged;
				return;
			}

			// Non-targets show the full type map read-only. The selected row is the position of
			// iClsType in CVPorts.ClassTypes.
			this._combType.ItemsSource = CVGuiWindow._typesMap;
			this._combType.Items.Refresh();
			
			this._combType.SelectedValuePath = "Key";
			this._combType.DisplayMemberPath = "Value";
			this._combType.SelectedIndex = CVPorts.ClassTypes.IndexOf(iClsType);
			this._combType.IsEnabled = false;
		}

		private void _combType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A negative index means the selection was cleared, not chosen, so nothing is sent.
			if (_combType.SelectedIndex < 0)
			{
				return;
			}
			
			this.m_logicAgent.UpdateClsTypeToCVMain((int)_combType.SelectedValue);
		}

		private void _buttonOk_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.m_logicAgent.OnOk();
		}

		private void _buttonCancel_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Cancel is reported as a ReportableException passed to OnCancel, and only if a
			// handler is set.
			this.m_logicAgent.OnCancel?.Invoke(new ReportableException());
		}

		private void textF4_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.m_logicAgent.ShowAllCandidateBoxes(CVGuiWindow.DirectType.CV_MAIN);
		}

		private void textF5_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.m_logicAgent.ClearAllBindBoxes(CVGuiWindow.DirectType.CV_MAIN);
		}

		private void textF3_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.m_logicAgent.ClearAllSelectedBoxes(CVGuiWindow.DirectType.CV_ALL);
		}

		private void _titleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				// DragMove throws unless the left button is down, so the state is checked first.
				base.DragMove();
			}
		}

		private void _similarBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			long now = DateTime.Now.Ticks;
			// 200000 ticks is 20 ms. Changes arriving sooner than that after the last accepted one
			// are dropped entirely, and DragCompleted sends the final value.
			if (now - this._lastChangeTime > 200000L) {
                // Inverse of the mapping in SetConfidence. For example, value 6 gives 0.5 + 0.3 =
                // 0.80.
                double confidence = 0.5 + _similarBar.Value / 20.0;
				_similarText.Text = confidence.ToString("f2");
				if (this._lastChangeTime != 0)
				{
                    this.m_logicAgent.UpdateConfidence(confidence, CVGuiWindow.DirectType.CV_MAIN);
				}
				this._lastChangeTime = now;
			}
		}

		private void _similarBar_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
		{
		}

		private void _similarBar_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
            // Sends the value where the drag ended without any throttling, so the last position is
            // never lost.
            double confidence = 0.5 + _similarBar.Value / 20.0;
            _similarText.Text = confidence.ToString("f2");
            this.m_logicAgent.UpdateConfidence(confidence, CVGuiWindow.DirectType.CV_MAIN);
		}
	}
}
