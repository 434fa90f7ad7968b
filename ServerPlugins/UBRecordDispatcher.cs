using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EltaRen;
using LinCom;
using Newtonsoft.Json.Linq;
using WpfGui;

namespace ServerPlugins
{
    /// <summary>
    /// The recording route: element recording (Recorder), the CV wizard and detection
    /// (CVRecorder) and data scraping (DataScrap).
    /// </summary>
    class UBRecordDispatcher : UBDispatcher
    {
        const string CLASS_NAME = "UBRecordDispatcher";

        SynchronizationContext _synchronizationContext;

        public UBRecordDispatcher(ISession session, SynchronizationContext synchronizationContext) : base(session, synchronizationContext)
        {
            Logger.Instance.I(CLASS_NAME, "#construct UBRecordDispatcher");
            _synchronizationContext = synchronizationContext;
        }

        [Paramerters(new[] { "CapSavePath" })]
        public Task<JToken> RecordElement(string capSavePath)
        {
            TaskCompletionSource<JToken> tcs = new TaskCompletionSource<JToken>();

            Recorder recorder = new Recorder(_synchronizationContext, new ELMGuiWindow());

            recorder.Preview = (RecordObject recordObject, string action) =>
            {
                // Ended before resolving, on both the pick and the Esc path, so the recorder isn't
                // left running once the caller has its answer.
                recorder.End();
                // No element: the user quit with Esc.
                tcs.TrySetResult(recordObject == null ? new JObject { ["Status"] = (int)Status.Exit } : new JObject
                {
                    ["Selector"] = recordObject.Selector,
                    ["Ext"] = recordObject.ScreenShot(capSavePath, recordObject.NodeRegion)
                            ? new JObject { ["img_path"] = Path.GetFullPath(capSavePath) } : new JObject(),
                    ["Action"] = action,
                    ["Status"] = (int)Status.Success
                });
                return true;
            };

            recorder.OnError = (ReportableException ex) =>
            {
                recorder.End();
                tcs.TrySetResult(BuildQuitMessage(ex));
            };

            recorder.Begin(RecordConfig.Element, HighLightLevel.Normal, capSavePath);

            return tcs.Task;
        }

        /// <summary>Param as CVGuiWindow.Show takes it: the handle, the window's selector, the region.</summary>
        [Paramerters(new[] { "Param", "CapSavePath" })]
        public Task<JToken> RecordCV(JArray param, string capSavePath)
        {
            // Resolves with the descriptor OnGenerate delivers, passed on as is, or with a quit
            // message on error.
            TaskCompletionSource<JToken> tcs = new TaskCompletionSource<JToken>();

            CVRecorder recorder = new CVRecorder(_synchronizationContext, param);

            recorder.OnGenerate = (JObject descriptor) =>
            {
                recorder.End();
                tcs.TrySetResult(descriptor);
            };

            recorder.OnError = (ReportableException ex) =>
            {
                recorder.End();
                tcs.TrySetResult(BuildQuitMessage(ex));
            };

            // Started with the same element config and highlight level as RecordElement.
            recorder.Begin(RecordConfig.Element, HighLightLevel.Normal, capSavePath);

            return tcs.Task;
        }

        [Paramerters(new[] { "Param" })]
        public JToken CVInitEnv(JArray param)
        {
            // Status 0 only means CVInitEnv returned. Unlike the explore calls, exceptions here
            // and in the calls below propagate to the caller instead of becoming quit messages.
            CVRecorder.CVInitEnv(param);
            return new JObject { ["Status"] = 0 };
        }

        [Paramerters(new[] { "Param" })]
        public JToken CVDetect(JArray param)
        {
            return CVRecorder.Detect(param);
        }

        [Paramerters(new[] { "Sample1", "Sample2" })]
        public JToken FindExtractPattern(JObject sample1, JObject sample2)
        {
            return DataScrap.FindExtractPattern(sample1, sample2);
        }

        [Paramerters(new[] { "Element" })]
        public JToken GetHtmlTableInfo(JObject tableElement)
        {
            return DataScrap.GetHtmlTableInfo(tableElement);
        }

        [Paramerters(new[] { "Element", "ExtractTable", "Columns" })]
        public JToken ExtractDataByPattern(JObject rootElement, int extractTable, JArray columns)
        {
            return DataScrap.ExtractDataByPattern(rootElement, extractTable, columns);
        }
    }
}
