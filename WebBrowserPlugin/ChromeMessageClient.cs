using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using JalmeLio;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Each instance holds one socket and one table of pending replies, while the id counter is
    /// static and shared by all instances, so uuids stay distinct across them.
    /// </summary>
    class ChromeMessageClient
    {
        /// <summary>
        /// Guards wsclient. Connect holds it for the whole connect-and-wait, so Alive and Send on
        /// other threads block until Connect returns.
        /// </summary>
        private readonly object lockclient = new object();
        /// <summary>
        /// Guards messageHandlers, which is touched both from callers' threads and from the
        /// socket's event callbacks.
        /// </summary>
        private readonly object lockHandlers = new object();

        /// <summary>
        /// Replaced each time Connect finds no live socket.
        /// </summary>
        private WebSocket wsclient = null;
        /// <summary>
        /// Pending replies keyed by uuid string. An entry is added before its request is sent. It
        /// is removed when its reply arrives, when the socket closes or errors, or when sending
        /// fails.
        /// </summary>
        private List<Callback> messageHandlers = new List<Callback>();


        public static int imessageid = 0;
        public static readonly object _lock = new object();
        /// <summary>
        /// Increments under _lock so concurrent callers never get the same value: the first call
        /// returns 1, the next 2, and so on. The number, as a string, becomes the uuid of one
        /// request.
        /// </summary>
        public static int GetMessageId()
        {
            lock (_lock)
            {
                imessageid++;
                return imessageid;
            }
        }

        /// <summary>
        /// Returns true when any active TCP listener, or any active TCP connection on this machine,
        /// uses the NamedSharePort&lt;ChromeHost&gt; port as its local port. It only reads the port
        /// tables and opens no connection.
        /// </summary>
        public static bool IsChromeRunning()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] oList = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint item in oList)
            {
                if (item.Port == NamedSharePort<ChromeHost>.Port)
                {
                    return true;
                }
            }
            TcpConnectionInformation[] oConnList = ipGlobalProperties.GetActiveTcpConnections();
            foreach (TcpConnectionInformation item in oConnList)
            {
                if (item.LocalEndPoint.Port == NamedSharePort<ChromeHost>.Port)
                {
                    return true;
                }
            }
            return false;
        }

        public ChromeMessageClient()
        {
        }
        /// <summary>
        /// Closes the socket when the object is finalized. It takes no lock and only clears the
        /// reference.
        /// </summary>
        ~ChromeMessageClient()
        {
            if (wsclient != null)
            {
                try
                {
                    wsclient.Close();
                }
                catch (Exception)
                {
                    // At process exit the socket, the console or the random source may be gone already.
                }
                wsclient = null;
            }
        }

        /// <summary>
        /// Appends without checking for duplicates. If two entries share a key, a reply removes
        /// only the first of them.
        /// </summary>
        public void AddMessageHandler(string req, EventHandler _handler)
        {

            lock (this.lockHandlers)
            {
                messageHandlers.Add(new Callback(req, _handler));
            }
        }

        /// <summary>
        /// Removes and returns the first handler whose key equals req, or null when none matches.
        /// The OnMessage callback relies on the removal so each handler fires at most once.
        /// </summary>
        public EventHandler RemoveMessageHandler(string req)
        {
            EventHandler handler = null;
            lock (this.lockHandlers)
            {
                for (int i = 0; i < messageHandlers.Count; ++i)
                {
                    if (messageHandlers[i].key == req)
                    {
                        handler = messageHandlers[i].handler;
                        messageHandlers.RemoveAt(i);
                        break;
                    }
                }
            }
            return handler;
        }

        /// <summary>
        /// Fires every pending handler with the close or error arguments, then empties the list.
        /// Handlers built by PrepareEventHandler skip their parser for such arguments but still set
        /// their wait handle. Callers blocked in SendAndWaitEventHandler therefore wake at once
        /// with their default results.
        /// </summary>
        public void ClearMessageHandler(object sender, EventArgs evt)
        {
            lock (this.lockHandlers)
            {
                for (int i = 0; i < messageHandlers.Count; ++i)
                {
                    messageHandlers[i].handler(sender, evt);
                }
                messageHandlers.Clear();
            }
        }


        /// <summary>
        /// True only when a socket exists and WebSocketSharp reports it alive.
        /// </summary>
        public bool Alive()
        {
            lock (lockclient)
            {
                if (wsclient != null)
                    return wsclient.IsAlive;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the socket accepted the text. An exception from the send is
        /// swallowed and reported as false, and SendAndWaitEventHandler then drops the pending
        /// handler.
        /// </summary>
        public bool Send(string msg)
        {
            bool havesent = false;
            // Checked before taking the lock; wsclient is then checked again inside it, because
            // Connect on another thread may replace it in between.
            if (!Alive()) return false;
            lock (lockclient)
            {
                if (wsclient != null)
                {
                    try
                    {
                        wsclient.Send(msg);
                        havesent = true;
                    }
                    catch (Exception e2)
                    {
                    }
                }
            }
            return havesent;
        }

        /// <summary>
        /// Returns true at once when already alive. Otherwise it drops any old socket, builds a new
        /// one and waits for OnOpen. A negative iTimeout means 2 * 60 * 1000 = 120000 ms, so
        /// Connect(-1) blocks up to two minutes and Connect(500) up to half a second. It returns
        /// false on timeout or when connecting throws.
        /// </summary>
        public bool Connect(int iTimeout)
        {
            if (Alive()) return true;


            lock (lockclient)
            {
                if (wsclient != null)
                {
                    wsclient.Close();
                    wsclient = null;
                }

                // Signaled by the OnOpen callback, which can run on another thread than the one
                // waiting here.
                EventWaitHandle connWait = new AutoResetEvent(false);


                wsclient = new WebSocket(@"ws://127.0.0.1:" + NamedSharePort<ChromeHost>.Port);
                wsclient.OnOpen += (sender, evt) =>
                {
                    try {
                        // Set throws once the finally below has closed the handle, as when the
                        // open event arrives after a timeout; the catch absorbs that.
                        connWait.Set();
                    }
                    catch (Exception e2) { }
                };
                // Close and error both flush pending handlers, so no caller keeps waiting for a
                // reply that cannot arrive.
                wsclient.OnClose += (sender, evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };
                wsclient.OnError += (sender, evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };

                // A reply is routed by its uuid field. The matching handler is removed before it
                // runs, so a second reply with the same uuid finds nothing and is ignored. Replies
                // whose uuid has no pending entry are dropped.
                wsclient.OnMessage += (sender, evt) =>
               {
                   {
                       JObject jobj = JObject.Parse(evt.Data);
                       if (jobj != null && jobj.HasValues)
                       {
                           string uuid = jobj.Value<string>("uuid");
                           var handler = RemoveMessageHandler(uuid);
                           if (handler != null)
                               handler(sender, evt);
                       }
                   }
               };

                bool bRet = false;

                try
                {
                    wsclient.Connect();
                    if (iTimeout < 0)
                        bRet = connWait.WaitOne(2 * 60 * 1000);
                    else
                        bRet = connWait.WaitOne(iTimeout);
                }
                catch (Exception e)
                {
                }
                finally
                {
                    // The handle is closed on every path, which is why the OnOpen callback guards
                    // its Set.
                    connWait.Close();
                }
                return bRet;
            }
        }

        /// <summary>
        /// Receives the raw Data text of one reply.
        /// </summary>
        public delegate void MessageProcess(string message);

        /// <summary>
        /// Wraps msgproc in a handler that runs it only for real message arguments, sets wait in
        /// every case, and registers it under req. Callers do this before sending, so a fast reply
        /// always finds its handler already in place.
        /// </summary>
        public void PrepareEventHandler(string req, MessageProcess msgproc, EventWaitHandle wait)
        {
            EventHandler handler = new EventHandler((sender, evt) => {
                if (evt is MessageEventArgs)
                {
                    MessageEventArgs me = evt as MessageEventArgs;
                    if (me != null)
                    {
                        msgproc(me.Data);
                    }
                }

                try
                {
                    // After SendAndWaitEventHandler has closed wait on a timeout, a late reply
                    // makes Set throw; the catch absorbs it.
                    wait.Set();
                }
                catch (Exception ye) { }
            });

            AddMessageHandler(req, handler);
        }

        /// <summary>
        /// Sends msg and blocks on wait for up to iTimeout ms, or 120000 ms when iTimeout is
        /// negative. If the send fails, it removes the handler registered under req, since no reply
        /// will come. wait is closed on both paths, so one handle serves exactly one call.
        /// </summary>
        public void SendAndWaitEventHandler(string msg, string req, EventWaitHandle wait, int iTimeout)
        {
            if (Send(msg))
            {
                try
                {
                    if (iTimeout < 0)
                        wait.WaitOne(2 * 60 * 1000);
                    else
                        wait.WaitOne(iTimeout);
                }
                catch (Exception e)
                {
                }
                finally
                {
                    wait.Close();
                }
            }
            else
            {
                RemoveMessageHandler(req);
                wait.Close();
            }
        }

        /// <summary>
        /// True only when the reply has retCode 1 and ready set to true. Timeouts, other codes and
        /// a missing connection all give false.
        /// </summary>
        public bool PluginReady(int iTimeout)
        {
            if (!Alive()) return false;

            bool ready = false;

            EventWaitHandle wait = new AutoResetEvent(false);
            // The same string is the handler key and the request's uuid field; OnMessage matches
            // the two.
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj = JObject.Parse(message);
                if (jobj != null && jobj.HasValues)
                {
                    var retcode = jobj.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        ready = jobj.Value<bool>("ready");
                    }
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "IsPluginReady";
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);

            return ready;
        }

        /// <summary>
        /// Finds a tab by URL by sending GetHtmlElemById with tabId -1 and only url in attrMap. The
        /// reply's customId is read as the tab number, so "15" gives 15. An empty, missing or
        /// non-numeric customId leaves -1. A null url is sent as an empty string.
        /// </summary>
        public int GetTabId(string url, int index = 1, int iTimeout = -1)
        {
            if (!Alive()) return -1;

            int tabId = -1;

            if (url == null) url = "";
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj = JObject.Parse(message);
                if (jobj != null && jobj.HasValues)
                {
                    var retcode = jobj.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        var customId = jobj.Value<string>("customId");
                        if (customId != null && customId.Length > 0)
                        {
                            try
                            {
                                tabId = Convert.ToInt32(customId);
                            }
                            catch (Exception ie) { tabId = -1; }
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "GetHtmlElemById";
            jobj_req["tabId"] = -1;
            jobj_req["index"] = index;

            var jobj_attr = new JObject();
            jobj_attr["url"] = url;
            jobj_req["attrMap"] = jobj_attr;

            jobj_req["uuid"] = uuid;



            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);


            return tabId;
        }

        /// <summary>
        /// Normalises an element id to its two-part form. "7|12" is returned unchanged. A
        /// three-part value is cut with SubArray(1, 2) and rejoined with '|'. Blank input, or any
        /// other part count, gives an empty string.
        /// </summary>
        private string GetCustomId(string customId)
        {
            if (string.IsNullOrWhiteSpace(customId))
            {
                return string.Empty;
            }
            string[] sarr = customId.Split('|');
            if (sarr.Length == 3)//windowid|tabid|eleid
            {
                return string.Join("|", sarr.SubArray(1, 2));
            }
            else if (sarr.Length == 2)//tabid|eleid
            {
                return customId;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks up one element in a tab and returns its id string. Null means no connection, a
        /// negative tabid, or no usable id. An empty string is set when the lookup fails outright:
        /// on hosts of version 3 or lower when retCode is not 1, and on later hosts when the
        /// document is not ready. GetCustomId can also yield it. Any other value is the id.
        /// </summary>
        public string GetElementId(int tabid, string tagname, JToken attrmap, int index = 1, int iTimeout = -1, string parentCustomId = "")
        {
            if (!Alive()) return null;

            if (tabid < 0) return null;

            string _id = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj = JObject.Parse(message);
                if (jobj != null && jobj.HasValues)
                {
                    int retCode = jobj.Value<int>("retCode");
                    // Older hosts send customId with a leading part before '|'. Everything after
                    // the first '|' is kept, so "7|12|3" gives "12|3" and "7|" gives null.
                    if (ChromeHost.HostVersion <= 3)
                    {
                        if (retCode == 1)
                        {
                            var customId = jobj.Value<string>("customId");
                            if (customId != null && customId.Length > 0)
                            {
                                int pos = customId.IndexOf('|');
                                if (pos >= 0)
                                {
                                    _id = customId.Substring(pos + 1);
                                    if (_id.Length == 0)
                                    {
                                        _id = null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _id = "";
                        }
                    }
                    else
                    {
                        // Newer hosts also report document readiness. Only a ready document with
                        // retCode 1 yields an id, which GetCustomId then normalises.
                        int isDocumentReady = jobj.Value<int>("isDocumentReady");
                        if (isDocumentReady == 1)
                        {
                            if (retCode == 1)
                            {
                                var customId = jobj.Value<string>("customId");
                                _id = GetCustomId(customId);
                            }
                        }
                        else
                        {
                            _id = "";
                        }
                    }
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);


            var jobj_req = new JObject();
            jobj_req["commandName"] = "GetHtmlElemById";
            if (ChromeHost.HostVersion > 3)
            {
                // Scopes the search under an earlier element; only hosts above version 3 receive
                // the field.
                jobj_req["parentCustomId"] = parentCustomId;
            }
            jobj_req["tagName"] = tagname;
            jobj_req["tabId"] = tabid;
            // Index 0 is sent as 1. Other values, negatives included, go out unchanged.
            jobj_req["index"] = index == 0 ? 1 : index;
            jobj_req["attrMap"] = attrmap;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);
            return _id;
        }

        /// <summary>
        /// Looks up the page's HTML element at index 1, with the default 120000 ms wait.
        /// </summary>
        public string GetRootDocment(int tabid)
        {
            var attrMap = new JObject();
            attrMap["tag"] = "HTML";

            return GetElementId(tabid, "HTML", attrMap, 1, -1);
        }

        /// <summary>
        /// Sends the checktab navigation command and returns true only when the retCode is 1. False
        /// also covers no connection, a negative id and no reply.
        /// </summary>
        public bool TabExist(int tabid)
        {
            if (Navigation("checktab", tabid) == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends windowId -1 and returns the reply's tabId only when retCode is 1, else -1.
        /// </summary>
        public int GetActiveTab(int iTimeout = -1)
        {
            if (!Alive()) return -1;

            int tabid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    var retcode = jobj_rep.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        tabid = jobj_rep.Value<int>("tabId");
                    }
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "GetActiveTabId";
            jobj_req["windowId"] = -1;
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);


            return tabid;
        }

        /// <summary>
        /// Negative tab ids return -1 without sending. For any non-empty reply object the windowId
        /// field is taken as is, with no retCode check.
        /// </summary>
        public int GetWindowId(int tabid, int iTimeout = -1)
        {
            if (!Alive()) return -1;

            if (tabid < 0) return -1;

            int windowid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    windowid = jobj_rep.Value<int>("windowId");
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "GetWindowIdForTabId";
            jobj_req["tabId"] = tabid;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);


            return windowid;
        }

        /// <summary>
        /// Success is judged by the reply's success flag rather than retCode, and tabId is read
        /// only when that flag is true. A null url is sent as an empty string.
        /// </summary>
        public int CreateTab(string url, bool active=true, int index = 1, int iTimeout=-1)
        {
            if (!Alive()) return -1;

            if (url == null) url = "";
            int tabid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    if (jobj_rep.Value<bool>("success"))
                    {
                        tabid = jobj_rep.Value<int>("tabId");
                    }
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "CreateTab";
            jobj_req["url"] = url;
            jobj_req["active"] = active;
            jobj_req["index"] = index;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);


            return tabid;
        }

        /// <summary>
        /// Always waits with the default 120000 ms. The id goes out in the tabIds field as a single
        /// number, and on success it is written to the console.
        /// </summary>
        public void CloseTab(int tabid)
        {
            if (!Alive()) return;

            if (tabid < 0) return;

            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();

            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    if (jobj_rep.Value<bool>("success"))
                    {
                        Console.WriteLine("closetab "+tabid);
                    }
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);



            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "CloseTab";
            jobj_req["tabIds"] = tabid;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

        }

        /// <summary>
        /// Returns the reply's retCode unchanged. It returns 0 when not connected, when the command
        /// is null or empty, when the tab id is negative, or when no reply comes in time.
        /// </summary>
        public int Navigation(string command, int tabid)
        {
            if (!Alive()) return 0;

            if (command == null) return 0;
            if (command.Length == 0) return 0;

            if (tabid < 0) return 0;
            int retcode = 0;

            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();

            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    retcode = jobj_rep.Value<int>("retCode");
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "NavigationCommand";
            jobj_req["tabId"] = tabid;
            jobj_req["command"] = command;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

            return retcode;

        }


        /// <summary>
        /// Loads url in the tab and waits up to the default 120000 ms. The reply is parsed, but
        /// nothing from it is returned.
        /// </summary>
        public void Navigation(int tabid, string url)
        {
            if (!Alive()) return;
            if (tabid < 0) return;
            if (url == null) return;
            if (url.Length == 0) return;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();



            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    var retcode = jobj_rep.Value<int>("retCode");
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "Navigate";
            jobj_req["tabId"] = tabid;
            if (!url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("file:"))
            {
                url = "https://" + url;
            }
            jobj_req["url"] = url;
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

        }


        /// <summary>
        /// Returns attrValue only when retCode is 1, otherwise null. An empty customId is still
        /// sent; only null is rejected.
        /// </summary>
        public string GetElementAttr(int tabid, string customId, string attr)
        {
            if (!Alive()) return null;

            if (tabid < 0) return null;
            if (customId == null) return null;
            if (attr == null) return null;
            if (attr.Length == 0) return null;
            string attrVal = null;

            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj = JObject.Parse(message);
                if (jobj != null && jobj.HasValues)
                {
                    var retcode = jobj.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        attrVal = jobj.Value<string>("attrValue");
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);


            var jobj_req = new JObject();


            jobj_req["commandName"] = "GetHtmlAttribute";
            jobj_req["tabId"] = tabid;
            jobj_req["customId"] = customId;
            jobj_req["attrName"] = attr;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

            return attrVal;
        }

        /// <summary>
        /// Returns the raw retCode, or 0 when an argument check fails. val may be null and is sent
        /// as given.
        /// </summary>
        public int SetElementAttr(int tabid, string customId, string attr, string val)
        {
            if (!Alive()) return 0;

            if (tabid < 0) return 0;
            if (customId == null) return 0;
            if (attr == null) return 0;
            if (attr.Length == 0) return 0;

            int retcode = 0;

            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();


            MessageProcess msgproc = message =>
            {
                JObject jobj = JObject.Parse(message);
                if (jobj != null && jobj.HasValues)
                {
                    retcode = jobj.Value<int>("retCode");
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject jobj_req = new JObject();


            jobj_req["commandName"] = "SetHtmlAttribute";
            jobj_req["tabId"] = tabid;
            jobj_req["customId"] = customId;
            jobj_req["attrName"] = attr;
            jobj_req["attrValue"] = val;
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

            return retcode;
        }
        /// <summary>
        /// Runs script in the tab and passes input through as JSON. The result is kept only when
        /// retCode is 1 and isScriptErr is 0; otherwise null is returned. A script result of null
        /// therefore looks the same as a failure.
        /// </summary>
        public object ExecuteScript(int tabid, string customId, string script, JToken input)
        {
            if (!Alive()) return null;

            if (tabid < 0) return null;
            if (customId == null) return null;
            if (script == null) return null;
            if (script.Length == 0) return null;

            var runRet = (object)null;

            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();




            MessageProcess msgproc = message =>
            {
                JObject jobj = JObject.Parse(message);
                if (jobj != null && jobj.HasValues)
                {
                    var retCode = jobj.Value<int>("retCode");
                    var isScriptErr = jobj.Value<int>("isScriptErr");
                    if (retCode == 1 && isScriptErr == 0)
                    {
                        runRet = jobj.Value<object>("result");
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();


            jobj_req["commandName"] = "InjectAndRunJs";
            jobj_req["tabId"] = tabid;
            jobj_req["customId"] = customId;
            jobj_req["jsCode"] = script;
            jobj_req["input"] = input;
            jobj_req["uuid"] = uuid;



            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);


            return runRet;
        }

        /// <summary>
        /// Window ids must be positive; zero and negatives return false without sending. This
        /// method and the two below all send UpdateWindow and differ only in which fields they set,
        /// and each returns true only on retCode 1.
        /// </summary>
        public bool SetWindowFocused(int winId, bool focused, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;

            bool bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();



            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    int retcode = jobj_rep.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        bsuc = true;
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "UpdateWindow";
            jobj_req["windowId"] = winId;
            jobj_req["focused"] = focused;
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);

            return bsuc;
        }

        /// <summary>
        /// state is forwarded as given, with no check of its value.
        /// </summary>
        public bool SetWindowState(int winId, string state, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;

            bool bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();



            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    int retcode = jobj_rep.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        bsuc = true;
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);


            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "UpdateWindow";
            jobj_req["windowId"] = winId;
            jobj_req["state"] = state;
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);

            return bsuc;
        }

        /// <summary>
        /// width and height are sent as given, with no range check.
        /// </summary>
        public bool SetWindowSize(int winId, int width, int height, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;

            bool bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            


            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    int retcode = jobj_rep.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        bsuc = true;
                    }
                }
            };



            PrepareEventHandler(uuid, msgproc, wait);



            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "UpdateWindow";
            jobj_req["windowId"] = winId;
            jobj_req["width"] = width;
            jobj_req["height"] = height;
            jobj_req["uuid"] = uuid;




            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, iTimeout);

            return bsuc;
        }

        /// <summary>
        /// A null url goes out as an empty string, while a null title leaves the field out
        /// entirely. Returns the tabs array when retCode is 1, else null.
        /// </summary>
        public JArray QueryTab(string url, string title)
        {
            if (!Alive()) return null;

            JArray jarrRet = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
           


            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    var retcode = jobj_rep.Value<int>("retCode");
                    if (retcode == 1)
                    {
                        jarrRet = jobj_rep.Value<JArray>("tabs");
                    }
                }
            };


            PrepareEventHandler(uuid, msgproc, wait);



            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "QueryTab";
            if (url != null)
                jobj_req["url"] = url;
            else
                jobj_req["url"] = "";
            if (title != null)
                jobj_req["title"] = title;
            jobj_req["uuid"] = uuid;


            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

            return jarrRet;
        }

        /// <summary>
        /// Makes the tab active through UpdateTab. There is no tabid check and no result, so a
        /// failure goes unreported.
        /// </summary>
        public void ActiveTab(int tabid)
        {
            if (!Alive()) return;

            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
           


            MessageProcess msgproc = message =>
            {
                JObject jobj_rep = JObject.Parse(message);
                if (jobj_rep != null && jobj_rep.HasValues)
                {
                    int retcode = jobj_rep.Value<int>("retCode");
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);



            JObject jobj_req = new JObject();

            jobj_req["commandName"] = "UpdateTab";
            jobj_req["tabId"] = tabid;
            jobj_req["active"] = true;
            jobj_req["uuid"] = uuid;

            SendAndWaitEventHandler(jobj_req.ToString(), uuid, wait, -1);

        }


        /// <summary>
        /// An object token causes a single lookup. An array is walked as a chain in which each
        /// element is looked up inside the one found before it, and the walk stops at the first
        /// null or empty id. elementId ends up holding the last id found, or that empty result.
        /// </summary>
        public void AnalysisJToken(UiElementParser parser, int tabId, ref string elementId)
        {
            var _curToken = parser.GetHtmlToken();
            if (_curToken.Type == JTokenType.Object)
            {
                var _curDic = (JObject)_curToken;
                // A single object supplies the tagName, attrMap and index keys and uses the
                // default 120000 ms wait. An index of 0 is sent as 1 by GetElementId.
                elementId = GetElementId(tabId, _curDic["tagName"].ToString(), _curDic["attrMap"], _curDic.Value<int>("index"), -1);
            }
            else if (_curToken.Type == JTokenType.Array)
            {
                var _curList = (JArray)_curToken;
                // Starts empty so the first lookup has no parent; each id found then becomes the
                // parent of the next lookup.
                string parentId = "";
                foreach (JObject _curItem in _curList)
                {
                    string tag = (string)_curItem["tag"];
                    int index = 1;
                    if (_curItem.ContainsKey("idx"))
                    {
                        // idx counts from 0 while GetElementId counts from 1, so idx 0 becomes
                        // index 1 and idx 2 becomes 3.
                        index = (int)_curItem["idx"] + 1;
                    }
                    // The whole item, tag included, becomes the attribute map once idx is removed.
                    // Working on a deep clone leaves the parser's token unchanged.
                    JObject attrs = (JObject)_curItem.DeepClone();
                    attrs.Remove("idx");
                    parentId = GetElementId(tabId, tag, attrs, index, -1, parentId);
                    elementId = parentId;
                    // A null or empty id breaks the chain, so the remaining elements are not
                    // looked up.
                    if (string.IsNullOrEmpty(elementId))
                    {
                        break;
                    }
                }
            }
        }
    }
}
