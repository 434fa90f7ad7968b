/*
 * Lets the user pick a target box and anchor boxes over a background image, starting from the
 * boxes a CV step detected, and turns that pick into a JSON pattern. Mouse events on the canvas
 * either drag out a new rectangle or click to take the smallest box under the cursor. The first
 * picked box becomes entry 0 of m_listUiBoxes (the target), and later picks are appended as
 * anchors. That list is the shared state that link drawing, pattern generation, class-type display
 * and conflict checks all read. Every change is reported to the CVGuiWindow agent, and hotkeys
 * registered once the window handle exists dispatch to that agent until OnClosed unregisters them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Newtonsoft.Json.Linq;
using EltaRen;

namespace WpfGui
{
    public partial class CVMain : Window
    {
        /// <summary>
        /// Tag passed to Logger for the errors caught in ShowHistory and in the canvas mouse
        /// handlers.
        /// </summary>
        private const string CLASS_NAME = "CVMain";

        private List<CVObject> m_listOriBoxes;      //原始cv的识别框，主框
        /// <summary>
        /// Index 0 is the target and every later entry is an anchor; GeneratePatternForCheck,
        /// DrawBinds, ClearBind and SetCurSelectedStatus all rely on that order.
        /// </summary>
        private List<UIBox> m_listUiBoxes;      //过滤和调整后的cv的识别框，包含了主框和锚点框
        private bool m_bShowAll;       //是否显示全部，开启会导致当前界面比较卡顿，主要测试用
        private bool m_bLeftButtonDown;    //鼠标左键是否按下
        /// <summary>
        /// Canvas position of the last mouse press; MouseMove and MouseUp measure against it to
        /// tell a drag from a click.
        /// </summary>
        private Point m_ptStart = new Point(0, 0);
        /// <summary>
        /// -1 means nothing is selected; only SetCurSelectedStatus assigns it.
        /// </summary>
        private int m_iCurSelectedUiBoxIdx = -1;
        /// <summary>
        /// Receives every selection, class-type, conflict and overload update, and runs the hotkey
        /// actions.
        /// </summary>
        CVGuiWindow m_logicAgent;

        /// <summary>
        /// Written unchanged into the "cv_handle" field of the generated pattern.
        /// </summary>
        string m_szCvHandle;
        /// <summary>
        /// Box shown while dragging: created as a 2x2 box at the origin, resized by MouseMove, and
        /// reset by GetBox when a drag ends.
        /// </summary>
        UIBox m_uiboxMove;

        /// <summary>
        /// Captured in SourceInitialized so that OnClosed can unregister the hotkeys against the
        /// same handle.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// Maps a hotkey id to its action; WindowProc matches the WM_HOTKEY wParam against these
        /// keys, and OnClosed unregisters each key.
        /// </summary>
        private Dictionary<int, Action> _hotkeyActions = new Dictionary<int, Action>();

        /// <summary>
        /// Written as "confidence" in the pattern; replaced by ShowHistory and SetConfidence.
        /// </summary>
        double m_fConfidence = 0.8f;
        /// <summary>
        /// Held by GeneratePatternForCheck while it walks m_listUiBoxes.
        /// </summary>
        object m_objLock = new object();

        /// <summary>
        /// Once the list holds this many boxes, MouseUp refuses further new boxes and reports
        /// overload to the agent.
        /// </summary>
        int m_iMaxTargetAndAnchorNum = 16;  // 主框+锚点最大数量

        /// <summary>
        /// Conflict entries kept by the last ShowConflict; HoverConflict searches only these.
        /// </summary>
        JArray m_jarrConflicts = new JArray();

        /// <summary>
        /// boxes are the raw CV detections in the space Phy2Logic converts from. Hotkeys need a
        /// window handle, so their registration waits for SourceInitialized.
        /// </summary>
        public CVMain(CVGuiWindow _logicAgent, List<CVObject> boxes,string szCvHandle)
        {
            this.InitializeComponent();
            m_listOriBoxes = boxes;
            m_listUiBoxes = new List<UIBox>();
            this.m_logicAgent = _logicAgent;
            this.m_szCvHandle = szCvHandle;

           
            // Rubber-band box for dragging, made once here and reused for every drag.
            m_uiboxMove = new UIBox(this, 0, 0, 2, 2, 0, "");
            m_uiboxMove.Reset();

            this.SourceInitialized += (b, e) =>
            {
                // The handle is stored in _handle for OnClosed and hooked so that WM_HOTKEY
                // messages reach WindowProc.
                var hwnd = this._handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
                if (source != null)
                {
                    source.AddHook(WindowProc);
                }
                {
                    // Each block below stores the action under an id and then registers the key
                    // with that same id and no modifier, so WindowProc can find the action from
                    // wParam.
                    var ID_esc = 540;
                    _hotkeyActions.Add(ID_esc, () =>
                    {
                        // Escape cancels through the agent's OnCancel with a new
                        // ReportableException; the ?. skips the call when no handler is set.
                        this.m_logicAgent.OnCancel?.Invoke(new ReportableException());
                    });
                    User32.RegisterHotKey(hwnd, ID_esc, 0, User32.KeyCode.VK_ESCAPE);
                }

                {
                    var ID_F3 = 2280;
                    _hotkeyActions.Add(ID_F3, () =>
                    {
                        this.m_logicAgent.ClearAllSelectedBoxes(CVGuiWindow.DirectType.CV_ALL);
                    });
                    User32.RegisterHotKey(hwnd, ID_F3, 0, User32.KeyCode.VK_F3);
                }

                {
                    var ID_F4 = 2300;
                    _hotkeyActions.Add(ID_F4, () =>
                    {
                        this.m_logicAgent.ShowAllCandidateBoxes(CVGuiWindow.DirectType.CV_MAIN);
                    });
                    User32.RegisterHotKey(hwnd, ID_F4, 0, User32.KeyCode.VK_F4);
                }


                {
                    var ID_F5 = 2320;
                    _hotkeyActions.Add(ID_F5, () =>
                    {
                        this.m_logicAgent.ClearAllBindBoxes(CVGuiWindow.DirectType.CV_MAIN);
                    });
                    User32.RegisterHotKey(hwnd, ID_F5, 0, User32.KeyCode.VK_F5);
                }

                {
                    var id_enter = 260;
                    _hotkeyActions.Add(id_enter, () =>
                    {
                        this.m_logicAgent.OnOk();
                    });
                    User32.RegisterHotKey(hwnd, id_enter, 0, User32.KeyCode.VK_ENTER);
                }
            };
        }

        /// <summary>
        /// Unregisters every id that was stored in _hotkeyActions, using the handle captured at
        /// SourceInitialized.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            foreach(var item in this._hotkeyActions.Keys)
            {
                User32.UnregisterHotKey(this._handle, item);
            }
        }

        /// <summary>
        /// For WM_HOTKEY, wParam holds the registered id; the first matching action runs. handled
        /// is set for every WM_HOTKEY, even an id with no action, and zero is always returned.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            if (msg == WM_HOTKEY)
            {
                foreach (var item in this._hotkeyActions)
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

        /// <summary>
        /// winRect is converted with Phy2Logic before it sizes and places _display on the canvas.
        /// The background is set only when the file exists; otherwise the canvas keeps its current
        /// background. The box list is emptied so the pick starts fresh.
        /// </summary>
        public void Init(string bgImg, Rect winRect)
        {
            CVGuiWindow.Phy2Logic(ref winRect);

            this._display.Width = winRect.Width;
            this._display.Height = winRect.Height;

            Canvas.SetLeft(_display, winRect.X);
            Canvas.SetTop(_display, winRect.Y);

            if (System.IO.File.Exists(bgImg))
            {
                // GetFullPath makes the path absolute, because the Uri constructor rejects a bare
                // relative path.
                _canvasShow.Background = new ImageBrush { ImageSource = new BitmapImage(new Uri(System.IO.Path.GetFullPath(bgImg))) };
            }

            this.m_listUiBoxes.Clear();
        }

        /// <summary>
        /// Builds { cv_handle, confidence, target, anchors } from entry 0 and the entries after it.
        /// For example, 3 boxes give a target from entry 0 and 2 anchors. With an empty list it
        /// returns null.
        /// </summary>
        public JObject GeneratePatternForCheck()
        {
            JObject objResult = null;

            lock (m_objLock)
            {
                UIBox uiTarget = null;
                UIBox uiAnchor = null;
                JArray anchorArray = new JArray();
                for (int i = 0; i < this.m_listUiBoxes.Count; ++i)
                {
                    if (i == 0)
                    {
                        uiTarget = this.m_listUiBoxes[i];
                        continue;
                    }

                    //anchor
                    uiAnchor = this.m_listUiBoxes[i];
                    // Anchors keep their list order in the array.
                    anchorArray.Add(uiAnchor.AsJObject());
                }

                if (this.m_listUiBoxes.Count > 0)
                {
                    objResult = new JObject();

                    objResult["cv_handle"] = this.m_szCvHandle;
                    objResult["confidence"] = this.m_fConfidence;
                    // uiTarget is set whenever Count > 0, because the loop assigns it at i == 0.
                    objResult["target"] = uiTarget.AsJObject();
                    objResult["anchors"] = anchorArray;   
                }              
            }

            return objResult;
        }

        /// <summary>
        /// Same pattern as GeneratePatternForCheck.
        /// </summary>
        public JObject GeneratePatternForCvDescriptor()
        {
            return GeneratePatternForCheck();
        }

        /// <summary>
        /// Rebuilds the pick from a saved descriptor whose rectangles are in raw CV coordinates.
        /// Anchors are read only when a target exists, while confidence is read either way and also
        /// pushed to the agent. Any exception is logged and leaves the list with whatever boxes
        /// were added before it.
        /// </summary>
        public void ShowHistory(JObject descriptor)
        {
            try
            {
                this.m_listUiBoxes.Clear();

                if (descriptor.ContainsKey("target"))
                {
                    var objTarget = (JObject)descriptor["target"];
                    int iX = (int)objTarget["x"];
                    int iY = (int)objTarget["y"];
                    int iWidth = (int)objTarget["width"];
                    int iHeight = (int)objTarget["height"];
                    int iClsType = (int)objTarget["cls_type"];
                    string text = "";
                    if (objTarget.ContainsKey("text"))
                    {
                        text = (string)objTarget["text"];
                    }

                    // The rectangle stays unconverted here so that SearchCvBox can compare it
                    // exactly with the raw CV boxes; Phy2Logic runs only after that lookup.
                    var uiDrawRect = new Rect(iX, iY, iWidth, iHeight);
                    var cvObjOfTarget = SearchCvBox(uiDrawRect);
                    // Stored text wins; the matching CV box's text is used only when the
                    // descriptor has no text or an empty one.
                    if (cvObjOfTarget != null && text == "")
                    {
                        text = cvObjOfTarget.text;
                    }


                    CVGuiWindow.Phy2Logic(ref uiDrawRect);

                    UIBox uiTarget = new UIBox(this, uiDrawRect.X, uiDrawRect.Y, uiDrawRect.Width, uiDrawRect.Height, iClsType, text);
                    uiTarget.ShowAsTarget();
                    this.m_listUiBoxes.Add(uiTarget);

                    if (descriptor.ContainsKey("anchors"))
                    {
                        foreach (JObject anchor in (JArray)descriptor["anchors"])
                        {
                            iX = (int)anchor["x"];
                            iY = (int)anchor["y"];
                            iWidth = (int)anchor["width"];
                            iHeight = (int)anchor["height"];
                            iClsType = (int)anchor["cls_type"];
                            text = "";
                            if (anchor.ContainsKey("text"))
                            {
                                text = (string)anchor["text"];
                            }

                            uiDrawRect = new Rect(iX, iY, iWidth, iHeight);
                            cvObjOfTarget = SearchCvBox(uiDrawRect);
                            if (cvObjOfTarget != null && text == "")
                            {
                                text = cvObjOfTarget.text;
                            }

                            CVGuiWindow.Phy2Logic(ref uiDrawRect);

                            UIBox uiAnchor = new UIBox(this, uiDrawRect.X, uiDrawRect.Y, uiDrawRect.Width, uiDrawRect.Height, iClsType, text);
                            uiAnchor.ShowAsAnchor();
                            this.m_listUiBoxes.Add(uiAnchor);
                        }
                    }                  
                }

                // The confidence is stored locally and then pushed to the agent's tips view.
                if (descriptor.ContainsKey("confidence"))
                {
                    this.m_fConfidence = (double)descriptor["confidence"];
                    this.m_logicAgent.UpdateConfidence(this.m_fConfidence, CVGuiWindow.DirectType.CV_TIPS);
                }

                //显示当前的状态
                SetCurSelectedStatus(0);

                //重画，目前只有0和1索引的时候才需要重画
                DrawBinds();

                //检查冲突
                CheckConflict();
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, $"##Exception:{e.ToString()}");
            }            
        }

        /// <summary>
        /// Every list or confidence change ends here, so the agent can recompute its conflict
        /// state.
        /// </summary>
        private void CheckConflict()
        {
            this.m_logicAgent.UpdateConflictStatus();
        }

        /*
         * 目标框、锚点框绘制明显的视觉效果，并且将相关框关联起来
         *      （1）原始Cv的框，鼠标选中后，对应的框置顶显示，并且有视觉动画效果
         *      （2）最终选定的目标框，进入一个面板后，显示效果和选中效果存在差异，因为不同的色表征不同的含义
         */
        private void DrawBinds()
        {
            // With no anchors there is nothing to link, so any lines drawn earlier are replaced
            // before returning.
            if (this.m_listUiBoxes.Count <= 1)
            {
                _linkLine.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom("");
                return;
            }

            // Each line runs from the target's centre to an anchor's centre. For example, a target
            // at (10,20) sized 40x20 has centre (30,30), and an anchor at (100,0) sized 20x10 has
            // centre (110,5).
            Rect rcMain = this.m_listUiBoxes[0].Rect;

            PathGeometry pg = new PathGeometry();
            for (int i = 1; i < this.m_listUiBoxes.Count; ++i)
            {
                Rect rcAnchor = this.m_listUiBoxes[i].Rect;

                double x1 = rcMain.X + rcMain.Width / 2;
                double y1 = rcMain.Y + rcMain.Height / 2;
                double x2 = rcAnchor.X + rcAnchor.Width / 2;
                double y2 = rcAnchor.Y + rcAnchor.Height / 2;
                LineGeometry lg = new LineGeometry(new Point(x1, y1), new Point(x2, y2));
                pg.AddGeometry(lg);
            }

            _linkLine.Data = pg;
        }

        /// <summary>
        /// Returns the first raw CV box whose Rect equals rc exactly, or null. rc must be in the
        /// raw CV space, because no conversion happens here.
        /// </summary>
        private CVObject SearchCvBox(Rect rc)
        {
            foreach (var item in this.m_listOriBoxes)
            {
                var rect = item.Rect;
                if (rc.Equals(rect))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Clamps an index past the end down to the last entry, stores it, and reports the box's
        /// stored class type plus a resolved type to the agent. Only index 0 counts as the
        /// candidate (target) box.
        /// </summary>
        private void SetCurSelectedStatus(int iIdx)//The represented UiBox will be focused.
        {
            // Example: with 3 boxes, 5 becomes 2; with an empty list, 0 becomes -1, and the
            // undefined branch is taken.
            if (iIdx >= this.m_listUiBoxes.Count)
            {
                iIdx = this.m_listUiBoxes.Count - 1;
            }

            this.m_iCurSelectedUiBoxIdx = iIdx;



            bool bIsCandidateBox = (this.m_iCurSelectedUiBoxIdx == 0? true : false);

            if (this.m_iCurSelectedUiBoxIdx >= 0)
            {
                int iClsType = (int)CVGuiWindow.ClsType.generic;
                // Resolved type: a matching CV box's cls_type first; otherwise generic when the
                // stored type is target; otherwise the stored type.
                var objCvBox = SearchCvBox(this.m_listUiBoxes[this.m_iCurSelectedUiBoxIdx].Rect);
                if (objCvBox != null)
                {
                    iClsType = objCvBox.cls_type;
                }
                else if (this.m_listUiBoxes[this.m_iCurSelectedUiBoxIdx].ClsType == (int)CVGuiWindow.ClsType.target)
                {
                    iClsType = (int)CVGuiWindow.ClsType.generic;
                }
                else
                {
                    iClsType = this.m_listUiBoxes[this.m_iCurSelectedUiBoxIdx].ClsType;
                }

                this.m_logicAgent.UpdateClsTypeToCVTips(this.m_listUiBoxes[this.m_iCurSelectedUiBoxIdx].ClsType, iClsType, bIsCandidateBox);

            }
            else
            {
                this.m_logicAgent.UpdateClsTypeToCVTips((int)CVGuiWindow.ClsType.undefined, (int)CVGuiWindow.ClsType.undefined, bIsCandidateBox);
            }

        }

        /// <summary>
        /// Ignored when nothing is selected or the index is out of range; otherwise it overwrites
        /// the selected box's type and rechecks conflicts.
        /// </summary>
        public void SetCurSelectedBoxClsType(int iClsType)
        {
            if (this.m_iCurSelectedUiBoxIdx >= 0 && this.m_iCurSelectedUiBoxIdx < this.m_listUiBoxes.Count)
            {
                this.m_listUiBoxes[this.m_iCurSelectedUiBoxIdx].ClsType = iClsType;

                CheckConflict();
            }
        }

        /// <summary>
        /// Each call flips the mode; turning it on redraws an outline for every raw CV box,
        /// converted with Phy2Logic.
        /// </summary>
        public void ShowAll()
        {
            this.m_bShowAll = !this.m_bShowAll;
            if (this.m_bShowAll)
            {
                PathGeometry pg = new PathGeometry();
                foreach (var cvBox in this.m_listOriBoxes)
                {
                    Rect rect = new Rect(cvBox.x, cvBox.y, cvBox.width, cvBox.height);
                    CVGuiWindow.Phy2Logic(ref rect);
                    pg.AddGeometry(new RectangleGeometry(new Rect(rect.X, rect.Y, rect.Width, rect.Height)));
                }
                _targets.Data = pg;
            }
            else
            {
                _targets.Data = Geometry.Empty;
            }
        }

        public void SetConfidence(double dConfidence)
        {
            this.m_fConfidence = dConfidence;
            CheckConflict();
        }

        /// <summary>
        /// pt is a canvas point. The first pass converts it and returns the smallest raw CV box
        /// containing it. The second pass runs only when none matches and searches the picked UI
        /// boxes in canvas space. A UI box hit comes back as a new CVObject converted to raw space,
        /// with each value cast to int.
        /// </summary>
        private CVObject FindBestUIBox(Point pt)
        {
            Func<Rect, Rect, int> funcSmaller = (rc1, rc2) =>
            {
                // Negative when rc1 has the smaller area. Example: 10x10 against 5x30 gives 100 -
                // 150 = -50, so the 10x10 box wins. On a tie the earlier box stays, because the
                // test needs a strictly negative result.
                return (int)(rc1.Width * rc1.Height) - (int)(rc2.Width * rc2.Height);
            };

            var logicPoint = pt;
            // Logic2Phy rewrites pt through ref, so the canvas value is kept in logicPoint for the
            // second pass.
            CVGuiWindow.Logic2Phy(ref pt);

            Rect rcFind = Rect.Empty;
            int iFindPos = -1;
            for (int i = 0; i < this.m_listOriBoxes.Count; ++i)
            {
                Rect bnds = this.m_listOriBoxes[i].Rect;
                if (bnds.Contains(pt.X, pt.Y))
                {
                    // Rect.Empty marks that no candidate has been found yet.
                    if (rcFind == Rect.Empty || funcSmaller(bnds, rcFind) < 0)
                    {
                        rcFind = bnds;
                        iFindPos = i;
                    }
                }
            }

            //在原始目标框中找到了
            if (iFindPos != -1)
            {
                return this.m_listOriBoxes[iFindPos];
            }

            //重置
            pt = logicPoint;
            rcFind = Rect.Empty;
            iFindPos = -1;
            //是否在已选中的框中
            for (int i = 0; i < this.m_listUiBoxes.Count; ++i)
            {
                Rect bnds = this.m_listUiBoxes[i].Rect;
                if (bnds.Contains(pt.X, pt.Y))
                {
                    if (rcFind == Rect.Empty || funcSmaller(bnds, rcFind) < 0)
                    {
                        rcFind = bnds;
                        iFindPos = i;
                    }
                }
            }

            //在已被选中框内
            if (iFindPos != -1)
            {
                var objViewer = this.m_listUiBoxes[iFindPos];
                var rcUiBox = objViewer.Rect;

                CVGuiWindow.Logic2Phy(ref rcUiBox);

                return new CVObject(objViewer.ClsType, objViewer.TextContent, (int)rcUiBox.X, (int)rcUiBox.Y, (int)rcUiBox.Width, (int)rcUiBox.Height);
            }

            return null;
        }

        /*
         * 鼠标在uibox上悬浮效果，主要目的是显示当前所在框对应的类型提示
         */
        private void Hover(Point pt)
        {
            // The focus outline is cleared on every move and redrawn only when a box is under the
            // cursor.
            _focused.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom("");
            var box = FindBestUIBox(pt);
            if (box != null)
            {
                var rect = box.Rect;
                // FindBestUIBox returns raw coordinates, so the rectangle is converted back before
                // drawing.
                CVGuiWindow.Phy2Logic(ref rect);

                _focused.Data = new RectangleGeometry(rect);


                var window = Window.GetWindow(_canvasShow);

                // The box's top-left in window coordinates decides whether the label fits above
                // the box.
                Point gotoTopLeft = _canvasShow.TransformToAncestor(window).Transform(new Point(rect.X, rect.Y));

                //显示box的类型，和位置
                double dXOfTips = rect.X + 12;  //12是经验常数，突出一定该框的x坐标
                // Example: a box at canvas Y 50 whose window Y is 60 gets its label at 34; if its
                // window Y is 10, the label goes to canvas Y 0.
                double dYOfTips = gotoTopLeft.Y >= 16 ? (rect.Y - 16) : 0;    //16是经验偏移量,和显示的字号有偏差
                Canvas.SetLeft(_targetTipsText, dXOfTips);
                Canvas.SetTop(_targetTipsText, dYOfTips);
                // The label text is looked up in CVGuiWindow._typesMap by the box's cls_type.
                _targetTipsText.Text = CVGuiWindow._typesMap[box.cls_type];
                _targetTipsText.Visibility = Visibility.Visible;
            }
            else
            {
                //鼠标不在box上，不显示
                _targetTipsText.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 显示冲突
        /// </summary>
        /// <param name="boxes"></param>
        public void ShowConflict(JArray boxes)
        {
            m_jarrConflicts.Clear();
            Rect rect = new Rect(0, 0, _display.Width, _display.Height);

            //目标框相关的冲突                     
            PathGeometry pg = new PathGeometry();
            foreach (JObject box in boxes)
            {
                JObject rectObjInConift = (JObject)box["conflict_target"];
                Rect rectInConflict = new Rect((int)rectObjInConift["x"], (int)rectObjInConift["y"], (int)rectObjInConift["width"], (int)rectObjInConift["height"]);

                CVGuiWindow.Phy2Logic(ref rectInConflict);

                //限制冲突区域虚线
                if (rect.Contains(new Point(rectInConflict.X, rectInConflict.Y)))
                {
                    pg.AddGeometry(new RectangleGeometry(rectInConflict));
                    m_jarrConflicts.Add(box);
                }

            }
            this._conflictTargets.Data = pg;


            foreach (var item in this.m_listUiBoxes)
            {
                item.Error();
            }

        }

        /// <summary>
        /// Empties the kept conflicts, blanks all three conflict layers, and lifts the error state
        /// from every picked box.
        /// </summary>
        public void ClearConflict()
        {
            m_jarrConflicts.Clear();
            _conflictTargets.Data = Geometry.Empty;
            _conflictLinks.Data = Geometry.Empty;
            _conflictLine.Data = Geometry.Empty;

            foreach (var item in this.m_listUiBoxes)
            {
                item.ClearError();
            }
        }

        /// <summary>
        /// The cursor is converted to raw space to test the kept conflict targets, and the first
        /// one containing it is used. Its canvas centre is the start of a line to the centre of
        /// each of its "conflict_anchors". The anchor outlines go to _conflictLinks and the lines
        /// to _conflictLine, and both are blanked when no target is hit.
        /// </summary>
        private void HoverConflict(Point pt)
        {
            JObject jobjSel = null;
            // pt is a local copy, so this conversion does not affect the caller's point.
            CVGuiWindow.Logic2Phy(ref pt);

            double xMain = 0, yMain = 0;

            foreach (JObject box in m_jarrConflicts)
            {
                JObject rectObj = (JObject)box["conflict_target"];

                //检索区域，显示已有的相关连线
                Rect rect = new Rect((int)rectObj["x"], (int)rectObj["y"], (int)rectObj["width"], (int)rectObj["height"]);
                if (rect.Contains(pt))
                {
                    jobjSel = box;

                    CVGuiWindow.Phy2Logic(ref rect);

                    xMain = rect.X + rect.Width / 2;
                    yMain = rect.Y + rect.Height / 2;
                    break;
                }
            }

            if (jobjSel != null)
            {
                //遍历锚点，画出线段
                var conflictAnchorRects = (JArray)jobjSel["conflict_anchors"];

                PathGeometry pgRects = new PathGeometry();
                PathGeometry pgLines = new PathGeometry();
                foreach (JObject rectObj in conflictAnchorRects)
                {
                    Rect rect = new Rect((int)rectObj["x"], (int)rectObj["y"], (int)rectObj["width"], (int)rectObj["height"]);

                    CVGuiWindow.Phy2Logic(ref rect);

                    pgRects.AddGeometry(new RectangleGeometry(rect));

                    double xAnchor = rect.X + rect.Width / 2;
                    double yAnchor = rect.Y + rect.Height / 2;
                    pgLines.AddGeometry(new LineGeometry(new Point(xMain, yMain), new Point(xAnchor, yAnchor)));
                }
                _conflictLinks.Data = (Geometry)pgRects;
                _conflictLine.Data = (Geometry)pgLines;
            }
            else
            {
                _conflictLinks.Data = Geometry.Empty;
                _conflictLine.Data = Geometry.Empty;
            }
        }

        /// <summary>
        /// A drag counts only when both axes moved more than 2 units; otherwise the point is
        /// treated as a click. Example: from (10,10) to (50,12) the Y change is 2, so it is a click
        /// at (50,12). A drag returns a generic CVObject with empty text, in raw coordinates.
        /// </summary>
        private CVObject GetBox(Point pt,Point pt0)
        {
            _focused.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom("");

            //大于阈值，认为operator-選択，否则认为operator-単击（含双击单击情况）
            if (Math.Abs(pt.X - pt0.X) > 2 && Math.Abs(pt.Y - pt0.Y) > 2)
            {
                // 清理临时框，预防新老环境的差异
                this.m_uiboxMove.Reset();

                double x = Math.Min(pt.X, pt0.X);
                double y = Math.Min(pt.Y, pt0.Y);
                double width = Math.Abs(pt.X - pt0.X);
                double height = Math.Abs(pt.Y - pt0.Y);

                Rect rcBox = new Rect(x, y, width, height);

                CVGuiWindow.Logic2Phy(ref rcBox);
                return new CVObject((int)CVGuiWindow.ClsType.generic, "", (int)rcBox.X, (int)rcBox.Y, (int)rcBox.Width, (int)rcBox.Height);              
            }
            else
            {
                return FindBestUIBox(pt);
            }
        }

        /// <summary>
        /// Converts the CV box to canvas space and looks for an exact Rect match among the picked
        /// boxes. iIdx gets the first match, or -1 when there is none.
        /// </summary>
        private bool IsBoxExistInUiBoxList(CVObject cvBox, ref int iIdx)
        {
            iIdx = -1;

            Rect rcCv = cvBox.Rect;

            CVGuiWindow.Phy2Logic(ref rcCv);
            for (int i = 0; i < this.m_listUiBoxes.Count; ++i)
            {
                var uiBox = this.m_listUiBoxes[i];
                if (rcCv == uiBox.Rect)
                {
                    iIdx = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With an empty list the box becomes the target, and every raw box named in its link_index
        /// is added right after it as an anchor. Indices at or past the end of the raw list are
        /// skipped. With a non-empty list the box is only appended as an anchor, and link_index is
        /// ignored.
        /// </summary>
        private void AddCvBoxToUiBoxList(CVObject cvBox)
        {
            //操作的流程是：先创建主框，然后创建锚点
            Rect rcCv = cvBox.Rect;
            CVGuiWindow.Phy2Logic(ref rcCv);

            if (this.m_listUiBoxes.Count <= 0)
            {
                UIBox uiMain = new UIBox(this, rcCv.X, rcCv.Y, rcCv.Width, rcCv.Height, cvBox.cls_type, cvBox.text);
                uiMain.ShowAsTarget();
                this.m_listUiBoxes.Add(uiMain);
            
                //创建锚点框
                foreach (int index in cvBox.link_index)
                {
                    if (index >= this.m_listOriBoxes.Count)
                    {
                        continue;
                    }

                    CVObject cvAnchorBox = this.m_listOriBoxes[index];

                    Rect rcAnchor = cvAnchorBox.Rect;
                    CVGuiWindow.Phy2Logic(ref rcAnchor);
                    UIBox uiAnchor = new UIBox(this, rcAnchor.X, rcAnchor.Y, rcAnchor.Width, rcAnchor.Height, cvAnchorBox.cls_type, cvAnchorBox.text);
                        uiAnchor.ShowAsAnchor();

                    this.m_listUiBoxes.Add(uiAnchor);
                }
            }
            else
            {
                //直接创建锚点框
                UIBox uiAnchor = new UIBox(this, rcCv.X, rcCv.Y, rcCv.Width, rcCv.Height, cvBox.cls_type, cvBox.text);
                uiAnchor.ShowAsAnchor();
                this.m_listUiBoxes.Add(uiAnchor);
            }

        }


        /// <summary>
        /// Walks from the end down to index 1 clearing anchors, then drops them in one RemoveRange,
        /// keeping the target. SetCurSelectedStatus(0) selects the target, or clamps to -1 when the
        /// list is empty.
        /// </summary>
        public void ClearBind()
        {
            for (int i = this.m_listUiBoxes.Count - 1; i > 0; --i)
            {
                this.m_listUiBoxes[i].Clear();
            }

            if (this.m_listUiBoxes.Count > 1)
            {
                this.m_listUiBoxes.RemoveRange(1, this.m_listUiBoxes.Count - 1);
            }

            DrawBinds();

            SetCurSelectedStatus(0);

            CheckConflict();
        }

        /// <summary>
        /// Clears every box, target included, and sets the selection to -1.
        /// </summary>
        public void ClearSelected()
        {
            foreach (var uiBox in this.m_listUiBoxes)
            {
                uiBox.Clear();
            }

            this.m_listUiBoxes.Clear();

            DrawBinds();

            SetCurSelectedStatus(-1);

            CheckConflict();
        }

        public void CloseButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops the routed event from bubbling further up the
            // element tree.
            e.Handled = true;
        }

        public void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The index of the box whose CloseBtn was clicked. Any exception from the search is
            // swallowed and leaves -1, so nothing is removed.
            int iIdx = -1;
            try
            {
                iIdx = this.m_listUiBoxes.FindIndex((UIBox b) => sender.Equals(b.CloseBtn));
            }
            catch (Exception)
            {
            }

            if (iIdx >= 0)
            {
                // Closing the target drops the whole pick, because anchors have no meaning without
                // it.
                if (iIdx == 0)
                {
                    foreach (var item in this.m_listUiBoxes)
                    {
                        item.Clear();
                    }
                    this.m_listUiBoxes.Clear();

                    DrawBinds();

                    SetCurSelectedStatus(-1);
                }
                else
                {
                    this.m_listUiBoxes[iIdx].Clear();
                    this.m_listUiBoxes.RemoveAt(iIdx);

                    DrawBinds();

                    // Keeps the selection on the same box after the shift. For example, with entry
                    // 3 selected and entry 2 removed, the selection becomes 2. Removing the
                    // selected entry itself moves the selection to the entry before it.
                    if (this.m_iCurSelectedUiBoxIdx >= iIdx)
                    {
                        SetCurSelectedStatus(this.m_iCurSelectedUiBoxIdx - 1);
                    }
                }

                CheckConflict();
            }

            e.Handled = true;
        }

        private void _canvasShow_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {

                Point pt = e.GetPosition(_canvasShow);

                // With no press active, moving only updates the hover label and the conflict
                // links.
                if (!m_bLeftButtonDown)
                {
                    Hover(pt);
                    HoverConflict(pt);
                }
                else
                {
                    //视为拖动
                    if (Math.Abs(pt.X - m_ptStart.X) > 2 && Math.Abs(pt.Y - m_ptStart.Y) > 2)
                    {
                        double x = Math.Min(pt.X, m_ptStart.X);
                        double y = Math.Min(pt.Y, m_ptStart.Y);
                        double width = Math.Abs(pt.X - m_ptStart.X);
                        double height = Math.Abs(pt.Y - m_ptStart.Y);

                        m_uiboxMove.Move(x, y, width, height);
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, $"##Exception:{ex.ToString()}");
            }
        }

        private void _canvasShow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // MouseDown fires for any button; the position becomes the start point of drag
            // detection.
            this.m_bLeftButtonDown = true;
            this.m_ptStart = e.GetPosition(_canvasShow);
        }

        private void _canvasShow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.m_bLeftButtonDown = false;

                Point ptEnd = e.GetPosition(_canvasShow);
                // GetBox returns null when a click hits no box, and then nothing changes.
                var cvBoxSel = GetBox(ptEnd, this.m_ptStart);
                if (cvBoxSel == null)
                    return;

                int iFindIdx = -1;
                // Picking a box that is already in the list only moves the selection to it.
                if (IsBoxExistInUiBoxList(cvBoxSel, ref iFindIdx))
                {
                    SetCurSelectedStatus(iFindIdx);
                }
                else
                {
                    //检查是否溢出
                    if ((this.m_listUiBoxes.Count >= this.m_iMaxTargetAndAnchorNum))
                    {
                        this.m_logicAgent.UpdateAnchorOverloadStatus();
                        return;
                    }

                    AddCvBoxToUiBoxList(cvBoxSel);

                    // Selects the last entry, which is the last linked anchor when the first pick
                    // brought anchors with it.
                    SetCurSelectedStatus(this.m_listUiBoxes.Count - 1);

                    DrawBinds();

                    CheckConflict();
                }
            }       
            catch(Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, $"##Exception:{ex.ToString()}");
            }
        }

        public bool IsContainAnchor()
        {
            // True when at least one anchor follows the target.
            return (this.m_listUiBoxes.Count > 1 ? true : false);
        }

        public bool IsSelectAnyBox()
        {
            // True when anything, even a lone target, is picked.
            return (this.m_listUiBoxes.Count > 0 ? true : false);
        }
    }
}
