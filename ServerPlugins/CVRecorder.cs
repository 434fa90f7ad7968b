/*
 * Provides image-based element recognition. A recorder instance opens a CVGuiWindow and forwards
 * its generate and cancel callbacks to OnGenerate and OnError. The static methods prepare the
 * recognition cache and run detection on a saved image file. A static busy flag, raised around
 * Detect's native call, makes Begin report RECOGNIZE_BUSY instead of opening the window.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using EltaRen;
using WpfGui;

namespace ServerPlugins {
    public class CVRecorder : IRecorder {
        const string CLASS_NAME = "CVRecorder";

        public Action<JObject> OnGenerate { get; set; }
        public Action<ReportableException> OnError { get; set; }

        private CVGuiWindow _gui;
        private JArray _param;
        /// <summary>
        /// Shared by all instances; true from just before Detect's native call until its finally
        /// block runs.
        /// </summary>
        private static bool _bDetectState = false;

        /// <summary>
        /// param is kept and handed to the window on each Begin.
        /// </summary>
        public CVRecorder(SynchronizationContext synchronizationContext, JArray param) {
            _param = param;
        }

        /// <summary>
        /// No exception escapes Begin. A ReportableException is passed on unchanged, any other
        /// exception is wrapped with RECORD_CV_INIT_FAILED, and both go to OnError only if a
        /// handler is set.
        /// </summary>
        public void Begin(RecordConfig recordConfig, HighLightLevel hLevel, string capSavePath) {
            try {
                if (_bDetectState == true) {
                    throw new ReportableException(CVPorts.QueryErrorString((int)ErrorCode.RECOGNIZE_BUSY), ErrorCode.RECOGNIZE_BUSY);
                }
                _gui = new CVGuiWindow();
                _gui.OnCancel = this.OnCancel;
                _gui.OnGenerateDescriptor = this.OnGenerateDescriptor;
                _gui.Show(_param, capSavePath);
            } catch (ReportableException ex) {
                OnError?.Invoke(ex);
            } catch (Exception ex) {
                OnError?.Invoke(new ReportableException(ex.Message, ex, ErrorCode.RECORD_CV_INIT_FAILED));
            }
        }

        public void End() {
            _gui.Destory();
        }

        private void OnCancel(ReportableException ex) {
            OnError?.Invoke(ex);
        }

        private void OnGenerateDescriptor(JObject resDescriptor) {
            OnGenerate?.Invoke(resDescriptor);
        }

        /// <summary>
        /// Expects param[0] as the resource directory and param[1] as a code string; the directory
        /// goes both to the native cache and to CVGuiWindow.ResDir.
        /// </summary>
        public static void CVInitEnv(JArray param) {
            var resDir = (string)param[0];
            var mCode = (string)param[1];
            CVPorts.InitUiElementsCache(resDir, mCode);
            CVGuiWindow.ResDir = resDir;
            Logger.Instance.D(CLASS_NAME, $"##call InitUiElementsCache resDir={resDir} mCode={mCode}");
        }

        /// <summary>
        /// jParam holds the object name, selector, rect, image path and an optional options object
        /// at index 4. The result starts as Status Exit with Action cv and becomes Success,
        /// carrying the selector and an Ext of rect and path, only when the native result_code is
        /// 0.
        /// </summary>
        public static JObject Detect(JArray jParam) {
            Bitmap unlockBitmap = null;
            BitmapData bitmapData = null;
            var retObj = new JObject();
            retObj["Status"] = (int)Status.Exit;
            retObj["Action"] = "cv";
            try {
                var objectName = (string)jParam[0];
                var selector = (JObject)jParam[1];
                var rect = (JObject)jParam[2];
                var path = (string)jParam[3];
                // Without a fifth element, the options sent to the engine are an empty JSON
                // object.
                var sOption = "{}";
                if (jParam.Count > 4) {
                    sOption = JsonConvert.SerializeObject((JObject)jParam[4]);
                }
                Logger.Instance.D(CLASS_NAME, $"##CVDetect--->imagePath:{path}");
                // A missing file leaves the initial Exit result unchanged.
                if (File.Exists(path)) {
                    unlockBitmap = Image.FromFile(Path.GetFullPath(path)) as Bitmap;
                    // Locking as 32-bit ARGB makes each pixel 4 bytes, so Stride / 4 is the width
                    // in pixels; a 100 by 50 image gives a stride of 400 and a 20000-byte buffer.
                    bitmapData = unlockBitmap.LockBits(new Rectangle(0, 0, unlockBitmap.Width, unlockBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    int length = (bitmapData.Stride * unlockBitmap.Height);
                    byte[] bytes = new byte[length];
                    Marshal.Copy(bitmapData.Scan0, bytes, 0, length);

                    int resultCode = 100;
                    double elapsed = 0d;
                    string detectAns = "";
                    _bDetectState = true;

                    detectAns = CVPorts.DetectUiElemByAi(bitmapData.Stride / 4, unlockBitmap.Height, bytes, objectName, sOption,
                        false, -1, 10000, ref elapsed);
                    // An empty answer keeps the initial result, while a non-zero result_code turns
                    // it into an exit carrying the engine's error text.
                    if (!string.IsNullOrEmpty(detectAns)) {
                        var jResult = JObject.Parse(detectAns);
                        resultCode = (int)jResult["result_code"];
                        if (resultCode == 0) {
                            // The engine version is written into the selector taken from jParam,
                            // so the caller's array sees it as well.
                            selector["cv_engine_version"] = (int)jResult["version"];
                            retObj["Selector"] = selector;
                            retObj["Ext"] = new JObject {
                                ["rect"] = rect,
                                ["img_path"] = path
                            };
                            retObj["Status"] = (int)Status.Success;
                        } else {
                            retObj["Status"] = (int)Status.Exit;
                            retObj["Action"] = "exit";
                            retObj["ErrorString"] = CVPorts.QueryErrorString(resultCode);
                        }
                    }
                }
            } catch (Exception ex) {
                // Any exception, including a failed parameter cast, gives Action error with no
                // error string.
                retObj["Status"] = (int)Status.Exit;
                retObj["Action"] = "error";
                Logger.Instance.E(CLASS_NAME, $"##CVDetect--->Exception:{ex.Message}");
            } finally {
                // Bits are unlocked before the bitmap is disposed, and the busy flag is cleared
                // whatever happened.
                if (bitmapData != null && unlockBitmap != null) {
                    unlockBitmap.UnlockBits(bitmapData);
                }
                if (unlockBitmap != null) {
                    unlockBitmap.Dispose();
                }
                _bDetectState = false;
            }

            return retObj;
        }
    }
}
