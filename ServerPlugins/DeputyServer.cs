/*
 * Keeps one dispatcher per open session, chosen by the session's name and built with the session
 * and a shared synchronization context. The dispatchers sit in a list, where they are looked up by
 * session id to send output, shut a session down or tear it down on close. The constructor records
 * the instance as TheServer, picks the UI language and logs unhandled exceptions. StartScheduler
 * then runs a Windows Forms message loop on the calling thread. Any exception in the session
 * handlers is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EltaRen;
using LinCom;
using System.Threading;
using System.Globalization;

namespace ServerPlugins
{
    public class DeputyServer : IServer, IMessageFilter
    {
        const string CLASS_NAME = "DeputyServer";

        private SynchronizationContext _synchronizationContext;
        private List<UBDispatcher> _dispatchers;
        private static DeputyServer _theServer;
        public static DeputyServer TheServer {
            get {
                return _theServer;
            }
        }
        public DeputyServer()
        {
            // Falls back to a new WindowsFormsSynchronizationContext when the constructing thread
            // has none, so every dispatcher receives a non-null context.
            _synchronizationContext = SynchronizationContext.Current
                    ?? new WindowsFormsSynchronizationContext();
            _dispatchers = new List<UBDispatcher>();
            // The most recently constructed instance replaces any earlier one as TheServer.
            _theServer = this;
            // 配置中文
            Common.Language = (CultureInfo.InstalledUICulture.Name == "zh-CN") ? "zh-cn" : "en-us";
            // 配置全局异常捕获
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Logger.Instance.F(CLASS_NAME, e.ExceptionObject.ToString());
        }

        public void StartScheduler()
        {
            Application.AddMessageFilter(this);
            // Run without a form blocks the calling thread until the message loop is exited, so
            // the filter must be added before it.
            Application.Run();
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Returning false lets every message continue to normal dispatch.
            return false;
        }

        public void OnSessionOpen(ISession session)
        {
            Logger.Instance.D(CLASS_NAME, string.Format("sessionid={0}", session.Sid));
            var dispatcherFactories = new Dictionary<string, Func<UBDispatcher>>
            {
                { "/Recorder", 
                        () => { return new UBRecordDispatcher(session, _synchronizationContext); } },
                { "/Explorer",
                        () => { return new UBExploreDispatcher(session, _synchronizationContext); } },
                { "/Engine",
                        () => { return new UBEngineDispatcher(session, _synchronizationContext); } },
                { "/Utils",
                        () => { return new UBUtilsDispatcher(session, _synchronizationContext); } },
            };
            try {
                // Only one "/Engine" session is kept: an existing dispatcher with that name has
                // its session closed before the new one is added.
                if(session.Name == "/Engine") {
                    var oldDispatcher = _dispatchers.Find((a) => { return a.Session.Name == session.Name; });
                    if(oldDispatcher != null) oldDispatcher.Session.DoClose();
                }
                // A session name missing from the factory table makes the indexer throw, which the
                // empty catch swallows, so no dispatcher is created for that session.
                _dispatchers.Add(dispatcherFactories[session.Name].Invoke());
            } catch(Exception) {

            }
        }

        public void OnSessionClose(ISession session)
        {
            try {
                // When no dispatcher has this id, Find returns null and the OnClose call throws
                // into the empty catch, so closing an unknown session does nothing.
                var dispatcher = _dispatchers.Find((a) => { return a.Session.Sid == session.Sid; });
                dispatcher.OnClose();
                _dispatchers.Remove(dispatcher);
            } catch(Exception) {

            }
        }

        public void SessionDirectOutput(uint sid, string rawString)
        {
            try {
                _dispatchers.Find((a) => { return a.Session.Sid == sid; }).Session.DoSend(rawString);
            } catch(Exception) { 

            }
        }

        public void SessionShutdown(uint sid)
        {
            try {
                _dispatchers.Find((a) => { return a.Session.Sid == sid; }).Session.DoClose();
            } catch(Exception) {

            }
        }
    }

}
