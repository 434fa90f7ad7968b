/*
 * Drives a computer-vision element picker over a window capture. Show checks the handle and
 * selector it is given, then PrepareCVGuiEnv restores the matched window if it is minimized and
 * loads the detected boxes and screenshot path from CVPorts. GetCurrentRegion then places a CVMain
 * and a CVTips window over the captured area. While the user edits, both windows call back into
 * this class, which relays confidence, type and clear requests between them and runs pattern
 * conflict checks on a worker task whose result is applied on CVMain's dispatcher. OnOk turns the
 * selection into a descriptor, saves an annotated crop and hands both to OnGenerateDescriptor,
 * while failures go to OnCancel.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EltaRen;
using static EltaRen.User32;

namespace WpfGui
{
    public class CVGuiWindow
    {
        /// <summary>
        /// Names which companion window an update is aimed at. UpdateConfidence acts on CV_MAIN and
        /// CV_TIPS only, so passing CV_ALL there updates neither window.
        /// </summary>
        public enum DirectType
        {
            CV_MAIN = 0,
            CV_TIPS = 1,
            CV_ALL = 2
        };

        /// <summary>
        /// cls_type values beside the detected kinds of _typesMap: a box still marked as the target,
        /// a region of any kind, and no type at all (nothing selected).
        /// </summary>
        public enum ClsType
        {
            target = 0,
            /// <summary>
            /// Shares the value 200 with the image entry of _typesMap.
            /// </summary>
            generic = 200,
            undefined = 202
        };

        private const string CLASS_NAME = "CVGuiWindow";

        /// <summary>
        /// Receives the failure reported by CheckParam and every failure caught in OnOk. Exceptions
        /// thrown from PrepareCVGuiEnv or GetCurrentRegion do not come here; they propagate out of
        /// Show.
        /// </summary>
        public Action<ReportableException> OnCancel { get; set; }
        /// <summary>
        /// Receives the finished action object built in OnOk, which has the keys Selector, Ext,
        /// Action and Status.
        /// </summary>
        public Action<JObject> OnGenerateDescriptor { get; set; }

        private CVMain _main;
        private CVTips _tips;
        /// <summary>
        /// Taken from param[0]. It is passed to GetCvUiElements and to CVMain, and CheckParam
        /// rejects it when it is null or empty.
        /// </summary>
        private string _szCvHandle;
        /// <summary>
        /// Window selector from param[1]. It is used to find the target window and, after cloning,
        /// as the base of the selector that OnOk returns.
        /// </summary>
        private JObject _jSelector;
        /// <summary>
        /// Region from param[2]. GetCurrentRegion adds its x and y to the matched window's top-left
        /// corner, and OnOk stores it unchanged as cv_region.
        /// </summary>
        private JObject _jRegion;
        /// <summary>
        /// Optional param[3]. When it holds a cv_descriptor, Show passes that earlier selection to
        /// CVMain.ShowHistory.
        /// </summary>
        private JObject _jCvHistorySelector;
        /// <summary>
        /// Destination of the saved crop. OnOk creates its directory when needed and uses 0.png
        /// when it has no file name.
        /// </summary>
        private string _capSavePath;
        /// <summary>
        /// Path of the screenshot, combined from ResDir and the image_path returned by
        /// GetCvUiElements. It stays null when that call returns nothing.
        /// </summary>
        private string _szImagePath;
        private static string _szResDir;
        /// <summary>
        /// Window matched from the selector, or IntPtr.Zero when nothing matched; in that case
        /// GetCurrentRegion centers the view on the desktop.
        /// </summary>
        private IntPtr _curHandle;
        public static string ResDir { get => _szResDir; set => _szResDir = value; }

        /// <summary>
        /// Display names for detected cls_type values, each loaded from string resources with a
        /// built-in fallback. The field is static, so the resources are loaded once, when the class
        /// is first used.
        /// </summary>
        public static Dictionary<int, string> _typesMap = new Dictionary<int, string> {
            { 1, new StringResource().LoadStringResource("wpfgui/Edit", "编辑框") },
            { 2, new StringResource().LoadStringResource("wpfgui/Button", "按钮") },
            { 3, new StringResource().LoadStringResource("wpfgui/CheckBox", "勾选框") },
            { 4, new StringResource().LoadStringResource("wpfgui/ComboBox", "组合框") },
            { 5, new StringResource().LoadStringResource("wpfgui/Arrow", "箭头") },
            { 6, new StringResource().LoadStringResource("wpfgui/Maximum", "最大化") },
            { 7, new StringResource().LoadStringResource("wpfgui/Minimum", "最小化") },
            { 8, new StringResource().LoadStringResource("wpfgui/Close", "关闭") },
            { 100, new StringResource().LoadStringResource("wpfgui/Text", "文本") },
            { 101, new StringResource().LoadStringResource("wpfgui/TextAny", "任意文本") },
            { 200, new StringResource().LoadStringResource("wpfgui/Image", "图片") },
            { 201, new StringResource().LoadStringResource("wpfgui/ImageAny", "任意区域") }
        };

        /// <summary>
        /// Serializes the GetCvUiElements, JudgePatternIsValid and GenerateCvDescriptor calls.
        /// JudgePatternIsValid runs on a worker task while the other calls run on the caller's
        /// thread.
        /// </summary>
        private object _apiLock = new object();

        /// <summary>
        /// Detected boxes that PrepareCVGuiEnv fills and that CVMain receives by reference.
        /// PrepareCVGuiEnv only appends, so calling Show again on the same instance keeps the
        /// earlier boxes.
        /// </summary>
        private List<CVObject> _listElementsBoxes = new List<CVObject>();

        public CVGuiWindow()
        {
        }

        /// <summary>
        /// The order of steps matters: PrepareCVGuiEnv must set _szImagePath before
        /// GetCurrentRegion reads it, and CVMain must exist before CVTips.Init and ShowHistory use
        /// it. param needs at least three items; a fourth item that is not an object is treated as
        /// absent.
        /// </summary>
        public void Show(JArray param, string capSavePath)
        {
            _capSavePath = capSavePath;

            _szCvHandle = (string)param[0];
            _jSelector = (JObject)param[1];
            _jRegion = (JObject)param[2];
            _jCvHistorySelector = param.Count > 3 ? param[3] as JObject : null;

            // OnCancel is reported there, and setup stops.
            if (!CheckParam())
                return;

            // Throws ReportableException when the vision call reports a nonzero result_code,
            // leaving Show before any window is created.
            PrepareCVGuiEnv(_szCvHandle, _jSelector, _jRegion);

            int x = 0, y = 0, width = 0, height = 0;
            // Width and height come from the screenshot itself; x and y give the on-screen
            // position where both windows are placed.
            GetCurrentRegion(ref x, ref y, ref width, ref height);

            _main = new CVMain(this, _listElementsBoxes, _szCvHandle);
            _main.Init(_szImagePath, new Rect(x, y, width, height));
            _main?.Show();

            _tips = new CVTips(this);
            _tips.Init(_main, x, y, width, height);
            _tips?.Show();

            if (_jCvHistorySelector != null && _jCvHistorySelector.ContainsKey("cv_descriptor"))
            {
                _main.ShowHistory((JObject)_jCvHistorySelector["cv_descriptor"]);
            }
        }

        /// <summary>
        /// The null-conditional calls let this run even when Show stopped before creating the
        /// windows.
        /// </summary>
        public void Destory()
        {
            _main?.Close();
            _tips?.Close();
        }

        /// <summary>
        /// A selector that serializes to an empty object counts as missing, the same as a null or
        /// empty handle. _jSelector itself must not be null, since ToString is called on it.
        /// </summary>
        private bool CheckParam()
        {
            if (string.IsNullOrEmpty(_szCvHandle) || _jSelector.ToString() == "{}")
            {
                OnCancel?.Invoke(new ReportableException("cv,SelectorEmpty", ErrorCode.CBP_Cv_Element_Selector_Empty));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restores a minimized matched window and pauses 100 ms, then asks CVPorts for the
        /// detected elements as JSON. A nonzero result_code is thrown as ReportableException. An
        /// empty reply sets nothing, so GetCurrentRegion finds no image and throws next.
        /// </summary>
        public void PrepareCVGuiEnv(string pCvHandle, JObject jSelector, JObject jRegion)
        {
            int code = 0;
            _curHandle = DesktopUtils.MatchWindow(jSelector, false);
            if (_curHandle != IntPtr.Zero && User32.IsIconic(_curHandle))
            {
                User32.ShowWindow(_curHandle, User32.SW_RESTORE);
                System.Threading.Thread.Sleep(100);
            }
            string szJSON = "";
            lock (_apiLock)
            {
                szJSON = CVPorts.GetCvUiElements(pCvHandle);
            }

            code = 100;

            if (!string.IsNullOrEmpty(szJSON))
            {
                JObject jResult = JObject.Parse(szJSON);
                code = (int)jResult["result_code"];

                if (code != 0)
                {
                    throw new ReportableException(CVPorts.QueryErrorString(code), (ErrorCode)code);
                }

                // image_path in the reply is resolved against ResDir.
                _szImagePath = Path.Combine(_szResDir, (string)jResult["image_path"]);
                // A missing or non-array boxes entry leaves the list empty without error. Each
                // element must carry every field read below, and link_index must be an array of
                // integers, or the cast throws.
                if (jResult["boxes"] != null && jResult["boxes"].Type == JTokenType.Array)
                {
                    foreach (var element in (JArray)jResult["boxes"])
                    {
                        CVObject box = new CVObject();
                        box.cls_id = (int)element["cls_id"];
                        box.cls_type = (int)element["cls_type"];
                        box.link_index = element["link_index"].ToObject<List<int>>();
                        box.text = (string)element["text"];
                        box.x = (int)element["x"];
                        box.y = (int)element["y"];
                        box.width = (int)element["width"];
                        box.height = (int)element["height"];

                        _listElementsBoxes.Add(box);
                    }
                }
            }
        }

        /// <summary>
        /// The size always comes from the screenshot file, and a missing file throws
        /// ReportableException with code 100. With a matched window, a window at (300, 200) and a
        /// region offset of (10, 40) put the view at (310, 240). Without a matched window the view
        /// is centered: on a 1920-wide desktop an 800-wide image gets x = 560.
        /// </summary>
        private void GetCurrentRegion(ref int x, ref int y, ref int width, ref int height)
        {
            if (File.Exists(_szImagePath))
            {
                // Disposing the Bitmap right after reading its size releases the lock that
                // Bitmap.FromFile holds on the file.
                using (var original = (Bitmap)Bitmap.FromFile(Path.GetFullPath(_szImagePath)))
                {
                    width = original.Width;
                    height = original.Height;
                }
            }
            else
            {
                throw new ReportableException(CVPorts.QueryErrorString(100), (ErrorCode)100);
            }

            if (_curHandle != IntPtr.Zero)
            {
                RECT rc = new RECT();
                GetWindowRect(_curHandle, ref rc);
                x = rc.left + (int)_jRegion["x"];
                y = rc.top + (int)_jRegion["y"];
            }
            else
            {
                RECT rc = new RECT();
                GetWindowRect(GetDesktopWindow(), ref rc);
                x = (rc.Width - width) / 2;
                y = (rc.Height - height) / 2;
            }
        }

        /// <summary>
        /// WPF measures in units of 1/96 inch, so physical pixels are scaled by 96/dpi: at 144 dpi
        /// a 300-pixel width becomes 200 units. Logic2Phy applies the inverse factor.
        /// </summary>
        public static void Phy2Logic(ref Rect rc)
        {
            rc.Scale(96.0 / Common.dpiX, 96.0 / Common.dpiY);
        }
        public static void Logic2Phy(ref Rect rc)
        {
            rc.Scale(Common.dpiX / 96.0, Common.dpiY / 96.0);
        }

        public static void Phy2Logic(ref System.Windows.Point pt)
        {
            pt.X = pt.X * (96.0 / Common.dpiX);
            pt.Y = pt.Y * (96.0 / Common.dpiY);
        }
        public static void Logic2Phy(ref System.Windows.Point pt)
        {
            pt.X = pt.X * (Common.dpiX / 96.0);
            pt.Y = pt.Y * (Common.dpiY / 96.0);
        }

        /// <summary>
        /// The single-value forms scale by the horizontal DPI only, whatever dimension the value
        /// represents.
        /// </summary>
        public static void Phy2Logic(ref double x)
        {
            x = x * (96.0 / Common.dpiX);
        }
        public static void Logic2Phy(ref double x)
        {
            x = x * (Common.dpiX / 96.0);
        }

        /// <summary>
        /// Returns the validity JSON from CVPorts for the pattern. A null pattern returns an empty
        /// string, and UpdateConflictStatus then applies nothing.
        /// </summary>
        public string DoCheckConflict(JObject jPattern)
        {
            string szCheckResult;
            if (jPattern != null)
            {
                lock (_apiLock)
                {
                    szCheckResult = CVPorts.JudgePatternIsValid(JsonConvert.SerializeObject(jPattern));
                }
            }
            else
            {
                return "";
            }

            return szCheckResult;
        }

        /// <summary>
        /// A null pattern means nothing is selected, so conflicts and tip status are cleared at
        /// once on the calling thread. Otherwise the check runs on a separate task. The result is
        /// posted back to CVMain's dispatcher because DoUpdateConflictStatus touches WPF objects,
        /// which only their owning thread may change.
        /// </summary>
        public void UpdateConflictStatus()
        {
            JObject jPattern = _main.GeneratePatternForCheck();
            if (jPattern == null)
            {
                _main.ClearConflict();
                _tips.SetClearAllSelectedStatus();
                return;
            }

            Task t = new Task(() =>
            {
                string szCheckResult = DoCheckConflict(jPattern);
                if (!string.IsNullOrEmpty(szCheckResult))
                {
                    _main.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateUIThreadInvoke(DoUpdateConflictStatus), szCheckResult);
                }
            });
            t.Start();
        }

        delegate void DelegateUIThreadInvoke(string args);

        /// <summary>
        /// A missing valid_state counts as invalid, and a missing conflict_boxes entry sends an
        /// empty array to ShowConflict. Parse and cast errors are logged and not rethrown, so this
        /// dispatcher callback never throws.
        /// </summary>
        private void DoUpdateConflictStatus(string checkResult)
        {
            try
            {
                JObject jResult = JObject.Parse(checkResult);
                bool bValid = false;
                if (jResult.ContainsKey("valid_state"))
                {
                    bValid = (bool)jResult["valid_state"];
                }

                if (bValid)
                {
                    _tips.SetValidStatus();
                    _main.ClearConflict();
                }
                else
                {
                    // The tips status is given whether CVMain reports an anchor among the
                    // selection.
                    _tips.SetConflictStatus(_main.IsContainAnchor());
                    JArray jBoxes = new JArray();
                    if (jResult.ContainsKey("conflict_boxes"))
                    {
                        jBoxes = (JArray)jResult["conflict_boxes"];
                    }
                    _main.ShowConflict(jBoxes);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, string.Format("##Exception:{0}", ex.ToString()));
            }
        }

        public void UpdateAnchorOverloadStatus()
        {
            _tips.SetAnchorOverloadStatus();
        }

        /// <summary>
        /// 把当前置信度应用到组件上
        /// </summary>
        /// <param name="dConfidence"></param>
        /// <param name="directType"></param>
        public void UpdateConfidence(double dConfidence, DirectType directType)
        {
            if (directType == DirectType.CV_MAIN)
            {
                _main.SetConfidence(dConfidence);
            }
            else if (directType == DirectType.CV_TIPS)
            {
                _tips.SetConfidence(dConfidence);
            }
        }
        /// <summary>
        /// 把当前类型值应用到组件上
        /// </summary>
        /// <param name="iClsType"></param>
        public void UpdateClsTypeToCVMain(int iClsType)
        {
            _main.SetCurSelectedBoxClsType(iClsType);
        }
        /// <summary>
        /// Passes the chosen type, the box's original type and whether it is the target to CVTips.
        /// </summary>
        public void UpdateClsTypeToCVTips(int iClsType, int iOriClsType, bool bIsTarget)
        {
            _tips.SetCombTypeStatus(iClsType, iOriClsType, bIsTarget);
        }
        /// <summary>
        /// Clears the selection in both windows whatever directType is passed.
        /// </summary>
        public void ClearAllSelectedBoxes(DirectType directType = DirectType.CV_ALL)
        {
            _tips.SetClearAllSelectedStatus();
            _main.ClearSelected();
        }
        public void ClearAllBindBoxes(DirectType directType = DirectType.CV_MAIN)
        {
            _main.ClearBind();
        }
        /// <summary>
        /// 显示全部后选框
        /// </summary>
        public void ShowAllCandidateBoxes(DirectType directType = DirectType.CV_MAIN)
        {
            _main.ShowAll();
        }

        /// <summary>
        /// Picks the save format from the file extension, ignoring case. .tif and any other or
        /// missing extension fall back to PNG, which covers the 0.png default.
        /// </summary>
        private ImageFormat GuessImageFormat(string imageName)
        {
            string extName = Path.GetExtension(imageName).ToLower();
            if (extName == ".bmp")
                return ImageFormat.Bmp;
            else if (extName == ".jpg" || extName == ".jpeg")
                return ImageFormat.Jpeg;
            else if (extName == ".tiff")
                return ImageFormat.Tiff;
            else if (extName == ".gif")
                return ImageFormat.Gif;
            else
                return ImageFormat.Png;
        }

        /// <summary>
        /// Requires at least one selected box, generates the cv descriptor from the current
        /// pattern, then saves a crop of the screenshot with the target and anchors outlined in two
        /// colors. The built action goes to OnGenerateDescriptor. Any exception goes to OnCancel,
        /// including the bare ReportableException thrown when nothing is selected or the descriptor
        /// is empty.
        /// </summary>
        public void OnOk()
        {
            try
            {
                if (!_main.IsSelectAnyBox())
                {
                    throw new ReportableException();
                }

                JObject jPattern = _main.GeneratePatternForCvDescriptor();
                // The deep clone keeps _jSelector unchanged when cv_region and cv_descriptor are
                // added.
                JObject jSelector = ((JToken)_jSelector).DeepClone() as JObject;
                jSelector["cv_region"] = _jRegion;

                string szDescriptor = "";
                lock (_apiLock)
                {
                    szDescriptor = CVPorts.GenerateCvDescriptor(JsonConvert.SerializeObject(jPattern));
                    if (string.IsNullOrEmpty(szDescriptor))
                    {
                        throw new ReportableException();
                    }
                }
                jSelector["cv_descriptor"] = JObject.Parse(szDescriptor);

                // Path.GetDirectoryName returns an empty string for a bare file name; directory
                // creation is then skipped and the crop is saved relative to the working
                // directory.
                string dirPath = Path.GetDirectoryName(_capSavePath);
                if (dirPath.Length > 0 && !Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                string fileName = Path.GetFileName(_capSavePath);
                if (fileName == null || fileName.Length == 0)
                {
                    fileName = "0.png";
                }

                // Outlines are drawn on the in-memory bitmap only; the screenshot file on disk is
                // not rewritten.
                using (var original = (Bitmap)Bitmap.FromFile(_szImagePath, false))
                {
                    // The cap values track the inclusive bounding box of the target and all
                    // anchors, in image pixels: a target at x 50 that is 30 wide gives cap_x2 =
                    // 79.
                    JObject jContext = (JObject)jPattern["target"];
                    int x = (int)jContext["x"];
                    int y = (int)jContext["y"];
                    int width = (int)jContext["width"];
                    int height = (int)jContext["height"];
                    int cap_x1 = x;
                    int cap_y1 = y;
                    int cap_x2 = cap_x1 + width - 1;
                    int cap_y2 = cap_y1 + height - 1;

                    using (Graphics gc = Graphics.FromImage(original))
                    {
                        using (var pen = new Pen(Color.FromArgb(81, 119, 199), 2))
                            gc.DrawRectangle(pen, new Rectangle(x, y, width, height));
                        if (jPattern.ContainsKey("anchors"))
                        {
                            foreach (JObject jBox in (JArray)jPattern["anchors"])
                            {
                                x = (int)jBox["x"];
                                y = (int)jBox["y"];
                                width = (int)jBox["width"];
                                height = (int)jBox["height"];

                                // Grows the bounding box to include this anchor.
                                cap_x1 = x < cap_x1 ? x : cap_x1;
                                cap_y1 = y < cap_y1 ? y : cap_y1;
                                cap_x2 = x + width - 1 > cap_x2 ? x + width - 1 : cap_x2;
                                cap_y2 = y + height - 1 > cap_y2 ? y + height - 1 : cap_y2;

                                using (var pen = new Pen(Color.FromArgb(252, 138, 0), 2))
                                    gc.DrawRectangle(pen, new Rectangle(x, y, width, height));
                            }
                        }
                    }

                    // Pads the union of target and anchors by 100 px sideways and 25 px
                    // vertically, clamped to the image. The bounds are inclusive, so the crop is
                    // x2 - x1 + 1 wide and y2 - y1 + 1 high.
                    cap_x1 = cap_x1 - 100 > 0 ? cap_x1 - 100 : 0;
                    // With an image 1000 wide and cap_x2 at 880, 999 - 980 = 19 > 0, so cap_x2
                    // becomes 980. With cap_x2 at 910 the test is negative and cap_x2 clamps to
                    // 999.
                    cap_x2 = original.Width - 1 - (cap_x2 + 100) > 0 ? cap_x2 + 100 : original.Width - 1;
                    cap_y1 = cap_y1 - 25 > 0 ? cap_y1 - 25 : 0;
                    cap_y2 = original.Height - 1 - (cap_y2 + 25) > 0 ? cap_y2 + 25 : original.Height - 1;

                    // The crop includes the outlines drawn above and keeps the source pixel
                    // format.
                    using (var clone = original.Clone(new Rectangle(cap_x1, cap_y1, cap_x2 - cap_x1 + 1, cap_y2 - cap_y1 + 1), original.PixelFormat))
                    {
                        clone.Save(Path.Combine(dirPath, fileName), GuessImageFormat(fileName));
                    }
                }

                // The selector carries cv_region and cv_descriptor, and Ext carries the absolute
                // path of the saved crop.
                JObject jActionForLua = new JObject();
                JObject jExt = new JObject();
                jExt["img_path"] = Path.GetFullPath(Path.Combine(dirPath, fileName));
                jActionForLua["Selector"] = jSelector;
                jActionForLua["Ext"] = jExt;
                jActionForLua["Action"] = "cv";
                jActionForLua["Status"] = 0;
                OnGenerateDescriptor?.Invoke(jActionForLua);
            }
            catch (ReportableException ex)
            {
                OnCancel?.Invoke(ex);
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped with Common_Exception, so OnCancel always receives
                // a ReportableException.
                OnCancel?.Invoke(new ReportableException(ex.Message, ex, ErrorCode.Common_Exception));
            }
        }
    }
}
