/*
 * Drives a browser-side host over a loopback WebSocket using a JSON request/reply protocol in
 * which every request carries a numeric "uuid" and the reply echoes it back. Each public request
 * method registers a one-shot handler under a fresh uuid, sends its command, then blocks on an
 * AutoResetEvent until the matching reply arrives or the wait times out. The socket's OnMessage
 * callback finds and removes the handler by the reply's uuid and runs it, and that handler writes
 * the parsed result into a local captured by the calling method. OnClose and OnError fire every
 * pending handler at once so blocked callers wake instead of waiting out the timeout. Connect must
 * succeed before any request, since each request returns its default value when the socket is not
 * alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.NetworkInformation;
using JalmeLio;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Holds one WebSocket plus the table of pending reply handlers; uuids come from a static
    /// counter, so they stay distinct across every instance in the process.
    /// </summary>
    class FireFoxMessageClient
    {
        /// <summary>
        /// Last id handed out; only GetMessageId should change it, because it is read and bumped
        /// under _lock.
        /// </summary>
        public static int imessageid = 0;
        public static readonly object _lock = new object();
        /// <summary>
        /// Increment and read happen under one lock so two threads can never get the same id; the
        /// first id issued is 1.
        /// </summary>
        public static int GetMessageId()
        {
            lock(_lock)
            {
                imessageid++;
                return imessageid;
            }
        }
        /// <summary>
        /// Receives the raw JSON text of one reply; request methods use it to copy fields into
        /// their own captured locals.
        /// </summary>
        public delegate void MessageProcess(string message);
        /// <summary>
        /// Reports true when anything on this machine listens on, or holds a connection from, the
        /// local port in NamedSharePort&lt;FirefoxHost&gt;.Port; it does not check which process
        /// owns that port.
        /// </summary>
        public static bool IsFireFoxRunning()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();

            // Listeners are checked first; an established connection whose local end uses the port
            // also counts, as the second loop shows.
            EndPoint[] listenendpoints = properties.GetActiveTcpListeners();
            foreach( var endpoint in listenendpoints)
            {
                if ((endpoint as IPEndPoint).Port == NamedSharePort<FirefoxHost>.Port)
                {
                    return true;
                }
            }

            foreach (TcpConnectionInformation tcp in connections)
            {
                if(tcp.LocalEndPoint.Port == NamedSharePort<FirefoxHost>.Port)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Guarded by lockclient; replaced by each Connect that finds it not alive.
        /// </summary>
        private WebSocket wsclient = null;
        private readonly object lockclient = new object();
        /// <summary>
        /// Guards messageHandlers, which is touched both by caller threads and by the socket's
        /// event callbacks.
        /// </summary>
        private readonly object lockHandlers = new object();
        /// <summary>
        /// Pending replies keyed by uuid string; each entry is removed when its reply arrives, when
        /// the wait ends, or when the socket closes or errors.
        /// </summary>
        private List<Callback> messageHandlers = new List<Callback>();
        public FireFoxMessageClient()
        {
        }
        /// <summary>
        /// Finalizer closes the socket if Connect ever created one.
        /// </summary>
        ~FireFoxMessageClient()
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
        public void AddMessageHandler(string req, EventHandler _handler)
        {
            lock (lockHandlers)
            {
                messageHandlers.Add(new Callback(req, _handler));
            }
        }
        /// <summary>
        /// Removes only the first entry whose key matches and returns its handler, or null when
        /// none matches. A null result is normal after OnMessage has already removed the entry.
        /// </summary>
        public EventHandler RemoveMessageHandler(string req)
        {
            EventHandler ret = null;
            lock (lockHandlers)
            {
                for (int i = 0; i < messageHandlers.Count; i++)
                {
                    if (messageHandlers[i].key == req)
                    {
                        ret = messageHandlers[i].handler;
                        messageHandlers.RemoveAt(i);
                        break;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Runs every pending handler with the close or error args and then empties the table. The
        /// handlers built by PrepareEventHandler skip msgproc for non-message args but still set
        /// their wait handle, so each blocked request returns its default result right away.
        /// </summary>
        public void ClearMessageHandler( Object sender, EventArgs evt)
        {
            lock(lockHandlers)
            {
                foreach(var handler in messageHandlers)
                {
                    handler.handler(sender, evt);
                }
                messageHandlers.Clear();
            }
        }
        /// <summary>
        /// Reads IsAlive under lockclient so it cannot race with Connect swapping the socket.
        /// </summary>
        public bool Alive()
        {
            lock (lockclient)
            {
                if (wsclient != null)
                {
                    return wsclient.IsAlive;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns true only when the text was handed to the socket without throwing; it says
        /// nothing about whether a reply will come.
        /// </summary>
        public bool Send(string msg)
        {
            bool bret = false;
            // Alive() takes and releases lockclient itself, so the socket is checked for null
            // again once the lock below is held.
            if (!Alive()) return bret;
            lock(lockclient)
            {
                if(wsclient != null)
                {
                    try
                    {
                        UdpLog.log(msg);
                        wsclient.Send(msg);
                        bret = true;
                    }
                    catch (Exception )
                    {
                    }
                }
            }
            return bret;
        }
        /// <summary>
        /// Reuses a live socket; otherwise it builds a new one and returns whether OnOpen fired
        /// within iTimeout milliseconds. A negative iTimeout waits 120000 ms, which is two minutes.
        /// </summary>
        public bool Connect(int iTimeout)
        {
            if (Alive()) return true;
            lock (lockclient)
            {
                // A socket that is no longer alive is closed and dropped before its replacement is
                // made, so its events stop feeding this object.
                if(wsclient != null)
                {
                    wsclient.Close();
                    wsclient = null; 
                }
                // Set by OnOpen; Connect blocks on it because opening the socket completes in a
                // callback.
                EventWaitHandle connWait = new AutoResetEvent(false);

                wsclient = new WebSocket("ws://127.0.0.1:"+NamedSharePort<FirefoxHost>.Port);                              
                // The handle is closed in the finally below, so an OnOpen that fires after a
                // timeout would call Set on a closed handle and throw; the catch absorbs that.
                wsclient.OnOpen += (Object sender, EventArgs evt)=> {
                    try
                    {
                        connWait.Set();
                    }
                    catch (Exception )
                    {
                    }
                };
                // Close and error both drain the pending table, waking every caller blocked in
                // SendAndWaitEventHandler.
                wsclient.OnClose += (Object sender, CloseEventArgs evt)=> {
                    ClearMessageHandler(sender, evt);
                };
                wsclient.OnError += (Object sender, ErrorEventArgs evt)=> {
                    ClearMessageHandler(sender, evt);
                };
                // Routes a reply to the handler registered under its "uuid". Removing the entry
                // before calling it means a duplicate reply with the same uuid finds nothing and
                // is dropped.
                wsclient.OnMessage += (Object sender, MessageEventArgs evt) =>
                {
                    JObject jobject = JObject.Parse(evt.Data); 
                    if(jobject != null && jobject.HasValues)
                    {
                        string uuid = jobject.Value<string>("uuid");
                        // A reply with no "uuid" gives a null key, which matches no stored request
                        // key, so nothing runs.
                        var handler = RemoveMessageHandler(uuid);
                        if (handler != null)
                        {
                            handler(sender, evt);
                        }
                    }
                };
                bool bret = false;
                try
                {
                    wsclient.Connect();
                    // Same rule as the request methods: negative means two minutes, 0 checks once
                    // without blocking.
                    if (iTimeout < 0)
                    {
                        bret = connWait.WaitOne(120000);
                    }
                    else
                    {
                        bret = connWait.WaitOne(iTimeout);
                    }
                }
                catch (Exception )
                {
                }
                finally
                {
                    // The handle is closed on every path, including when Connect throws, and then
                    // bret stays false.
                    connWait.Close();
                }
                return bret;
            }
        }
        /// <summary>
        /// Registers the one-shot reply handler for request key req. msgproc runs only for a real
        /// MessageEventArgs; wait is set in every case, so close or error events also release the
        /// waiter.
        /// </summary>
        public void PrepareEventHandler( string req, MessageProcess msgproc, EventWaitHandle wait)
        {
            EventHandler eventHandler = (Object sender, EventArgs evt) =>
            {
                // The args type tells a reply from the close or error args that
                // ClearMessageHandler passes in.
                if(evt is MessageEventArgs)
                {
                    MessageEventArgs mevt = evt as MessageEventArgs;
                    if (mevt != null)
                    {
                        msgproc(mevt.Data);
                    }
                }

                // The wait handle may already be closed by SendAndWaitEventHandler after a
                // timeout, and Set on a closed handle throws, so the exception is swallowed.
                try
                {
                    wait.Set();
                }
                catch (Exception )
                {
                }
            };
            AddMessageHandler(req, eventHandler);
        }
        /// <summary>
        /// Sends msg, then waits on wait for at most iTimeout ms, with a negative value meaning
        /// 120000 ms. On every path it removes the req handler and closes wait, so a late reply
        /// finds no handler and is ignored.
        /// </summary>
        public void SendAndWaitEventHandler(string msg, string req, EventWaitHandle wait, int iTimeout)
        {
            // When the send fails, the handler that PrepareEventHandler already registered must
            // still be removed, or it would stay in the table until the socket closes.
            if (Send(msg))
            {
                try
                {
                    if (iTimeout < 0)
                    {
                        wait.WaitOne(120000);
                    }
                    else
                    {
                        wait.WaitOne(iTimeout);
                    }
                }
                catch (Exception )
                {
                }
                finally
                {
                    // After a normal reply OnMessage has already removed this entry, so the
                    // removal here only matters after a timeout.
                    RemoveMessageHandler(req);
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
        /// Asks the host whether its plugin is ready; returns false when the socket is down, on
        /// timeout, or when retCode is not 1.
        /// </summary>
        public bool PluginReady( int iTimeout)
        {
            if (!Alive()) return false;
            bool ready = false;
            EventWaitHandle connWait = new AutoResetEvent(false);
            // The same string is both the wire "uuid" and the handler key, which is how OnMessage
            // pairs reply with request.
            string uuid = (GetMessageId()).ToString();
            // Runs on the socket's callback thread and writes ready, a local captured by this
            // method, before wait is set; the method reads it only after the wait ends.
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if(retCode == 1)
                    {
                        ready = jobject.Value<bool>("ready");
                    }
                }
            };
            // The handler is registered before sending so a fast reply cannot arrive while no
            // handler exists.
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "IsPluginReady";
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, iTimeout);

            // Still false if the wait timed out or the socket closed, since msgproc then never
            // ran.
            return ready;

        }
        /// <summary>
        /// Looks up a tab by url through GetHtmlElemById with tabId -1, returning the number parsed
        /// from the reply's "customId", or -1 when there is no reply, retCode is not 1, customId is
        /// empty, or it does not parse as an int.
        /// </summary>
        public int GetTabId(string url, int index = 1, int iTimeout = -1)
        {

            if (!Alive()) return -1;
            if (url == null) url = "";
            int tabId = -1;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        // Here customId carries the tab id as text, for example "42" gives 42,
                        // while "abc" makes Convert.ToInt32 throw and the result stays -1.
                        string tabIdstr = jobject.Value<string>("customId");
                        if (tabIdstr != null && tabIdstr.Length > 0)
                        {
                            try
                            {
                                tabId = Convert.ToInt32(tabIdstr);
                            }
                            catch (Exception )
                            {
                                tabId = -1;
                            }
                        }
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "GetHtmlElemById";
            // The braces below only scope attrmap; index and attrMap are always sent.
            obj["tabId"] = -1; //not specified
            {
                obj["index"] = index;
                JObject attrmap = new JObject();
                attrmap["url"] = url;
                obj["attrMap"] = attrmap;
            }
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, iTimeout);
            return tabId;
        }
        /// <summary>
        /// Normalizes a host element id of the "a|b|c" or "a|b" form. Three '|' fields are cut down
        /// by SubArray(1, 2), starting after the first field, and rejoined with '|'; two fields
        /// come back unchanged, for example "5|x" stays "5|x"; null, blank or any other field count
        /// gives an empty string.
        /// </summary>
        private string GetCustomId( string customId)
        {
            if (string.IsNullOrWhiteSpace(customId)) return string.Empty;
            string[] infos = customId.Split('|');
            if(infos.Length == 3)
            {
                return string.Join("|", infos.SubArray(1, 2));
            }
            else if(infos.Length == 2)
            {
                return customId;
            }
            return string.Empty;
        }
        /// <summary>
        /// Finds the index-th element in tab tabid matching tagname and attrmap, optionally inside
        /// parentCustomId, and returns its id. Null means no reply, or the element was not found
        /// with a ready document; an empty string means the host reported a failure state.
        /// </summary>
        public string GetElementId(int tabid, string tagname, JToken attrmap,  int index = 1, int iTimeout = -1, string parentCustomId = "")
        {
            if (!Alive()) return null;
            if (tabid < 0) return null;
            string customId = null;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    // Older hosts, with a version of 3 or less, send an id whose text after the
                    // first '|' is the element id; newer hosts report document readiness and use
                    // the '|' field layout GetCustomId handles.
                    if (FirefoxHost.HostVersion <= 3)
                    {
                        if (retCode == 1)
                        {
                            string _customId = jobject.Value<string>("customId");

                            if (_customId != null && _customId.Length > 0)
                            {
                                // For example "7|12|x" becomes "12|x"; an id without any '|'
                                // leaves customId null.
                                int pos = _customId.IndexOf('|');
                                if (pos >= 0)
                                {
                                    customId = _customId.Substring(pos + 1);
                                    // An id ending at the '|', such as "7|", yields nothing after
                                    // it and is treated as not found.
                                    if (customId.Length == 0)
                                    {
                                        customId = null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Any failing retCode on old hosts maps to an empty string, not null.
                            customId = "";
                        }
                    }
                    else
                    {
                        // On newer hosts a ready document with retCode other than 1 leaves
                        // customId null, while a document that is not ready gives an empty string.
                        int isDocumentReady = jobject.Value<int>("isDocumentReady");
                        if(isDocumentReady == 1)
                        {
                            if (retCode == 1)
                            {
                                string _customId = jobject.Value<string>("customId");
                                customId = GetCustomId(_customId);
                            }
                        }
                        else
                        {
                            //can not find parent dom;
                            customId = "";
                        }
                    }
                    
                    
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "GetHtmlElemById";
            // Only newer hosts receive parentCustomId, so on old hosts a lookup is never scoped to
            // a parent.
            if (FirefoxHost.HostVersion > 3)
            {
                obj["parentCustomId"] = parentCustomId;
            }
            obj["tagName"] = tagname;
            obj["tabId"] = tabid;
            // Index is one-based on the wire; 0 is sent as 1, while other values, negatives
            // included, go out as given.
            obj["index"] = index == 0 ? 1 : index;
            obj["attrMap"] = attrmap;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, iTimeout);
            return customId;
        }
        /// <summary>
        /// Looks up the first HTML element of the tab with no parent and the two-minute wait.
        /// </summary>
        public string GetRootDocment( int tabid)
        {
            JObject jobj = new JObject();
            jobj["tag"] = "HTML";
            return GetElementId(tabid, "HTML", jobj, 1, -1, "");
        }
        /// <summary>
        /// True only when the host answers "checktab" with retCode exactly 1; no reply gives 0,
        /// which is false.
        /// </summary>
        public bool TabExist(int tabid)
        {
            if(Navigation("checktab", tabid) == 1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Asks for the active tab of windowId -1 and returns its tabId, or -1 on failure or
        /// timeout.
        /// </summary>
        public int GetActiveTab(int iTimeout = -1)
        {
            int tabid = -1;
            if (!Alive()) return tabid;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        tabid = jobject.Value<int>("tabId");
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "GetActiveTabId";
            obj["windowId"] = -1;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, iTimeout);
            return tabid;
        }
        /// <summary>
        /// Returns the window holding tabid, or -1 when the socket is down, tabid is negative, or
        /// no reply comes.
        /// </summary>
        public int GetWindowId(int tabid, int iTimeout = -1)
        {
            int winid = -1;
            if (!Alive()) return winid;
            if (tabid < 0) return winid;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    // No retCode check here: any non-empty reply is trusted, and Value<int> then
                    // reads whatever "windowId" holds.
                    winid = jobject.Value<int>("windowId");
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "GetWindowIdForTabId";
            obj["tabId"] = tabid;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, iTimeout);
            return winid;
        }
        /// <summary>
        /// Opens a tab at url, with null sent as an empty string, and returns the new tabId or -1.
        /// Success is read from the boolean "success", not from "retCode".
        /// </summary>
        public int CreateTab(string url, bool active = true, int index = 1, int iTimeout = -1)
        {
            if (!Alive()) return -1;
            if (url == null) url = "";
            int tabid = -1;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    bool success = jobject.Value<bool>("success");
                    if (success)
                    {
                        tabid = jobject.Value<int>("tabId");
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "CreateTab";
            obj["url"] = url;
            obj["active"] = active;
            obj["index"] = index;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, iTimeout);
            return tabid;
        }
        /// <summary>
        /// Always waits up to two minutes for the host's answer; success is only written to the
        /// console, and the caller gets nothing back.
        /// </summary>
        public void CloseTab(int tabid)
        {
            if (!Alive()) return;
            if (tabid < 0) return;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    bool success = jobject.Value<bool>("success");
                    if (success)
                    {
                        Console.WriteLine("closetab " + tabid);
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "CloseTab";
            // A single id goes under the plural key "tabIds".
            obj["tabIds"] = tabid;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, -1);
        }
        /// <summary>
        /// Sends a named navigation command to a tab and returns the host's raw retCode; 0 means a
        /// bad argument, no socket, no reply, or a zero code from the host.
        /// </summary>
        public int Navigation(string command, int tabid)
        {
            if (!Alive()) return 0;
            if (command == null) return 0;
            if (command.Length == 0) return 0;
            if (tabid < 0) return 0;
            int retcode = 0;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    retcode = jobject.Value<int>("retCode");
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "NavigationCommand";
            obj["tabId"] = tabid;
            obj["command"] = command;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, -1);
            return retcode;
        }
        /// <summary>
        /// Loads url in tab tabid and waits up to two minutes; the reply's retCode is parsed but
        /// not returned.
        /// </summary>
        public void Navigation(int tabid, string url)
        {
            if (!Alive()) return;
            if (tabid < 0) return;
            if (url == null) return;
            if (url.Length == 0) return;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retcode = jobject.Value<int>("retCode");
                    
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "Navigate";
            obj["tabId"] = tabid;
            if (!url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("file:"))
            {
                url = "https://" + url;
            }

            obj["url"] = url;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, -1);
        }
        /// <summary>
        /// Reads one attribute of the element customId, returning "attrValue" when retCode is 1 and
        /// null otherwise; an empty customId is still sent, only null is rejected.
        /// </summary>
        public string GetElementAttr(int tabid, string customId, string attr)
        {
            if (!Alive()) return null;
            if (tabid < 0) return null;
            if (customId == null) return null;
            if (attr == null) return null;
            if (attr.Length == 0) return null;
            string attrVal = null;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if(retCode == 1)
                    {
                        attrVal = jobject.Value<string>("attrValue");
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "GetHtmlAttribute";
            obj["tabId"] = tabid;
            obj["customId"] = customId;
            obj["attrName"] = attr;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, -1);
            return attrVal;
        }
        /// <summary>
        /// Writes val, which may be null, to one attribute of an element and returns the host's
        /// retCode, or 0 when guards fail or no reply comes.
        /// </summary>
        public int SetElementAttr(int tabid, string customId, string attr, string val)
        {
            if (!Alive()) return 0;
            if (tabid < 0) return 0;
            if (customId == null) return 0;
            if (attr == null) return 0;
            if (attr.Length == 0) return 0;
            int retcode = 0;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    retcode = jobject.Value<int>("retCode");
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "SetHtmlAttribute";
            obj["tabId"] = tabid;
            obj["customId"] = customId;
            obj["attrName"] = attr;
            obj["attrValue"] = val;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, -1);
            return retcode;
        }
        /// <summary>
        /// Runs script in the tab against element customId with input as its argument; the JSON
        /// "result" is returned only when retCode is 1 and isScriptErr is 0, else null.
        /// </summary>
        public object ExecuteScript(int tabid, string customId, string script, JToken input)
        {
            if (!Alive()) return null;
            if (tabid < 0) return null;
            if (customId == null) return null;
            if (script == null) return null;
            if (script.Length == 0) return null;
            object retVal = null;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    // A reply without "isScriptErr" is read as 0 here, so only retCode then
                    // decides.
                    int isScriptErr = jobject.Value<int>("isScriptErr");
                    if (retCode == 1 && isScriptErr == 0)
                    {
                        retVal = jobject.Value<object>("result");
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "InjectAndRunJs";
            obj["tabId"] = tabid;
            obj["customId"] = customId;
            obj["jsCode"] = script;
            obj["input"] = input;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid, connWait, -1);
            return retVal;
        }
        /// <summary>
        /// Window ids must be positive here, unlike tab ids, which only have to be non-negative;
        /// true only for retCode 1.
        /// </summary>
        public bool SetWindowFocused( int winId, bool focused, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;
            bool bsuc = false;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        bsuc = true;
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "UpdateWindow";
            obj["windowId"] = winId;
            obj["focused"] = focused;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, iTimeout);
            return bsuc;
        }
        /// <summary>
        /// Sends "state" as given with no check of its value; true only for retCode 1.
        /// </summary>
        public bool SetWindowState(int winId, string state, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;
            bool bsuc = false;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        bsuc = true;
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "UpdateWindow";
            obj["windowId"] = winId;
            obj["state"] = state;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, iTimeout);
            return bsuc;
        }
        /// <summary>
        /// Width and height go out unchecked; each of the three window setters sends the same
        /// UpdateWindow command with a different field set.
        /// </summary>
        public bool SetWindowSize(int winId, int width, int height, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;
            bool bsuc = false;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        bsuc = true;
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "UpdateWindow";
            obj["windowId"] = winId;
            obj["width"] = width;
            obj["height"] = height;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, iTimeout);
            return bsuc;
        }
        /// <summary>
        /// Returns the "tabs" array for retCode 1, else null; a null url is sent as an empty
        /// string, while a null title leaves the key out.
        /// </summary>
        public JArray QueryTab(string url, string title)
        {
            if (!Alive()) return null;
            JArray tabarr = null;
            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        tabarr = jobject.Value<JArray>("tabs");
                    }
                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "QueryTab";
            if (url != null)
            {
                obj["url"] = url;
            }
            else
            {
                obj["url"] = "";
            }
            // Leaving "title" out rather than sending it empty lets the host tell "no title
            // filter" from an empty title.
            if (title != null)
            {
                obj["title"] = title;
            }
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, -1);
            return tabarr;
        }
        /// <summary>
        /// Makes tabid the active tab; unlike the other tab methods it sends negative ids too and
        /// ignores the reply.
        /// </summary>
        public void ActiveTab(int tabid)
        {
            if (!Alive()) return;

            EventWaitHandle connWait = new AutoResetEvent(false);
            string uuid = (GetMessageId()).ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jobject = JObject.Parse(message);
                if (jobject != null && jobject.HasValues)
                {
                    int retCode = jobject.Value<int>("retCode");

                }
            };
            PrepareEventHandler(uuid, msgproc, connWait);

            JObject obj = new JObject();
            obj["commandName"] = "UpdateTab";
            obj["tabId"] = tabid;
            obj["active"] = true;
            obj["uuid"] = uuid;
            SendAndWaitEventHandler(obj.ToString(), uuid,  connWait, -1);
        }
        /// <summary>
        /// Resolves the parser's HTML selector to an element id in elementId. An object token is
        /// one lookup, while an array token is a path from outer to inner element, where each step
        /// is searched inside the id the previous step returned.
        /// </summary>
        public void AnalysisJToken(UiElementParser parser, int tabId, ref string elementId)
        {
            JToken token = parser.GetHtmlToken();
            if (token.Type == JTokenType.Object)
            {
                JObject obj = (JObject)token;
                // Only this form passes "tagName" and the whole "attrMap"; the array form below
                // reads "tag" and sends the step's whole object as attributes.
                elementId = GetElementId(tabId, obj["tagName"].ToString(), obj["attrMap"], obj.Value<int>("index"));
            }
            else if (token.Type == JTokenType.Array)
            {
                JArray arr = (JArray)token;

                // The first step has no parent, so the search starts with an empty parentCustomId.
                string parentId = "";
                foreach (JObject obj in arr)
                {
                    string tag = (string)obj["tag"];
                    int _index = 1;
                    if (obj.ContainsKey("idx"))
                    {
                        // "idx" is zero-based while GetElementId's index is one-based, so idx 0
                        // asks for the first match and idx 2 for the third; steps without "idx"
                        // use 1.
                        _index = (int)obj["idx"] + 1;
                    }
                    // "idx" is removed from a copy so it is not sent to the host as an attribute
                    // to match, and a later pass over the same path still finds it.
                    JObject attrs = (JObject)obj.DeepClone();
                    attrs.Remove("idx");
                    parentId = GetElementId(tabId, tag, attrs, _index, -1, parentId);
                    elementId = parentId;
                    // The chain stops at the first step that fails. elementId then holds that step's
                    // null or empty result, not a partial id.
                    if (string.IsNullOrEmpty(parentId)) break;
                }
            }
        }
    }
}
