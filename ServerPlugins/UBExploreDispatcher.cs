/*
 * Exposes element-exploration operations to a session: one interactive pick of a screen element
 * and a set of queries and edits on elements already picked. NodeSelectByUser starts a Recorder
 * and returns a task that the recorder's callbacks complete. The picked element is registered with
 * the shared Explorer, and the node id it returns is what the other Node* methods take back in to
 * read ancestors, children and attributes, build or check selectors, or highlight the element.
 * Each of those methods forwards to the Explorer and turns any exception into a logged quit
 * message instead of letting it escape to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EltaRen;
using LinCom;

namespace ServerPlugins
{
    using Newtonsoft.Json.Linq;
    using System.IO;
    using WpfGui;

    class UBExploreDispatcher : UBDispatcher
    {
        const string CLASS_NAME = "UBExploreDispatcher";

        /// <summary>
        /// Kept so that every Recorder created per pick runs on the same context that was handed to
        /// the base dispatcher.
        /// </summary>
        SynchronizationContext _synchronizationContext;

        /// <summary>
        /// A single Explorer lives as long as this dispatcher, so node ids from NodeSelectByUser
        /// only work with later calls on this same instance.
        /// </summary>
        Explorer _explorer;

        public UBExploreDispatcher(ISession session, SynchronizationContext synchronizationContext) : base(session, synchronizationContext)
        {
            Logger.Instance.I(CLASS_NAME, "#construct UBExploreDispatcher");
            _synchronizationContext = synchronizationContext;
            _explorer = new Explorer(new ELMGuiWindow());
         }

        /// <summary>
        /// Returns at once with a pending task. The task resolves when the user picks an element or
        /// cancels, or when the recorder reports an error. TrySetResult lets the first callback
        /// decide the result and ignores any later one.
        /// </summary>
        [Paramerters(new[] { "CapSavePath" })]
        public Task<JToken> NodeSelectByUser(string capSavePath)
        {
            TaskCompletionSource<JToken> tcs = new TaskCompletionSource<JToken>();

            // A new recorder is made for each call, so the recorder state is never shared between
            // picks.
            Recorder recorder = new Recorder(_synchronizationContext, new ELMGuiWindow());

            recorder.Preview = (RecordObject recordObject, string action) =>
            {
                // Recording is ended before the reply is built, so it stops as soon as a pick or a
                // cancel arrives.
                recorder.End();
                JObject ret = new JObject();
                if (recordObject != null)
                {
                    // AddNode stores the picked element in the Explorer and yields the id that the
                    // other Node* methods accept.
                    ret["NodeId"] = _explorer.AddNode(recordObject);
                    ret["Selector"] = recordObject.Selector;

                    // img_path
                    JObject ext = new JObject();
                    // The screenshot of the node's region is written to capSavePath. img_path is
                    // set only when ScreenShot returns true, so Ext may be an empty object.
                    if (recordObject.ScreenShot(capSavePath, recordObject.NodeRegion))
                    {
                        ext["img_path"] = Path.GetFullPath(capSavePath);
                    }
                    ret["Ext"] = ext;

                    // 动作类型：鼠标；键盘；
                    ret["Action"] = action;
                    ret["Status"] = (int)Status.Success;
                }
                else
                {
                    // 取消：用户点ESC退出；
                    ret["Status"] = (int)Status.Exit;
                }

                tcs.TrySetResult(ret);

                return true;
            };

            // Errors complete the task with a quit message rather than faulting it, so an awaiting
            // caller always receives a JToken.
            recorder.OnError = (ReportableException ex) =>
            {
                recorder.End();
                tcs.TrySetResult(BuildQuitMessage(ex));
                return;
            };

            // Called last, after both callbacks are assigned, so they are in place before
            // recording starts.
            recorder.Begin(RecordConfig.Element, HighLightLevel.Normal, capSavePath);

            return tcs.Task;
        }

        [Paramerters(new[] { "NodeId" })]
        public JToken NodeGetAncestors(JToken nodeId)
        {
            try
            {
                // The cast needs a string-convertible token. A bad token or an unknown id ends in
                // the catch below, like any Explorer failure.
                return _explorer.NodeGetAncestors((string)nodeId);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                // The exception is logged in full and then wrapped, so the caller gets a quit
                // message as a normal return value. The same pattern repeats in each Node* method
                // below.
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "NodeId" })]
        public JToken NodeGetChildren(JToken nodeId)
        {
            try
            {
                return _explorer.NodeGetChildren((string)nodeId);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "NodeId" })]
        public JToken NodeGetAttributeMap(JToken nodeId)
        {
            try
            {
                return _explorer.NodeGetAttributeMap((string)nodeId);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "NodeId", "AnchorId", "CapSavePath" })]
        public JToken NodeGetSelector(JToken nodeId, JToken anchorId, string capSavePath)
        {
            try
            {
                // anchorId is passed as a second node id next to the target node when the selector
                // is built.
                return _explorer.NodeGetSelector((string)nodeId, (string)anchorId, capSavePath);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "NodeId", "Selector" })]
        public JToken NodeRebuildSelector(JToken nodeId, JObject jSelector)
        {
            try
            {
                return _explorer.NodeRebuildSelector((string)nodeId, jSelector);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "NodeId", "Selector" })]
        public JToken NodeValidateSelector(JToken nodeId, JObject jSelector)
        {
            try
            {
                return _explorer.NodeValidateSelector((string)nodeId, jSelector);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "Selector" })]
        public JToken NodeFromSelector(JObject jSelector)
        {
            try
            {
                return _explorer.NodeFromSelector(jSelector);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }

        [Paramerters(new[] { "NodeId", "HighLight" })]
        public JToken NodeHighLight(JToken nodeId, bool bHighLight)
        {
            try
            {
                // bHighLight chooses whether the node's highlight is switched on or off.
                return _explorer.NodeHighLight((string)nodeId, bHighLight);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.ToString());
                return BuildQuitMessage(new ReportableException("", e));
            }
        }
    }

}
