/*
 * Drives a Notes mail database through the Domino COM API to send, list, move, delete and reply to
 * mail, save attachments and list folders, passing mails in and out as Newtonsoft JSON. A mail
 * operation checks its arguments and the stop callback, sleeps for m_nDelayTime, then opens a
 * session and the user's mail database with the given password. All but GetMailList do this
 * through InitData, which keeps both in fields. Session, database and document objects are
 * released through DisposeWithReleaseComObject in nested using blocks. Messages come from the
 * string table in m_jObject, which is adopted from errJObject, and Notes-side failures are
 * rethrown through the Error entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Domino;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM_Notes
{
    /// <summary>
    /// The session and database fields are overwritten by every call that goes through InitData, so
    /// two overlapping calls on one instance would share them. The stop callback and the adopted
    /// string table stay set across calls. Every public method except SetEltaRenStop sleeps for
    /// m_nDelayTime before it opens Notes.
    /// </summary>
    public class IBM_Notes : IBMNotes_Interface
    {
        //接口延时时间 防止速度太快 单位：毫秒
        private int m_nDelayTime = 100;

        /// <summary>
        /// Set by InitData at the start of each operation that uses it, and released by that
        /// operation's outermost using block. Reply also drops the reference afterwards through
        /// Release.
        /// </summary>
        private NotesSession m_NotesSession;
        /// <summary>
        /// Mail database that InitData opens from m_NotesSession. Each operation releases it in a
        /// using block nested inside the session's block, so the database is released before the
        /// session.
        /// </summary>
        private NotesDatabase m_NotesDB;
        /// <summary>
        /// Key-to-text table read by EltaRenGetString. It is assigned only in SetErrJObjectFor_x32,
        /// so until a caller passes a non-empty errJObject every looked-up message is an empty
        /// string.
        /// </summary>
        JObject m_jObject;
        /// <summary>
        /// Stop callback stored by SetEltaRenStop. IsEltaRenStop polls its handler before Notes
        /// work starts and again inside loops over documents, attachments and items.
        /// </summary>
        Callback m_callTemp;

        /// <summary>
        /// 获取邮箱
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private NotesDatabase GetDatabase(NotesSession session)
        {
            // Opens the current user's mail database through the session's database directory. The
            // directory wrapper is released as soon as OpenMailDatabase returns, but the database
            // is handed to the caller, which owns its release. A database that comes back closed
            // is opened here, so callers can use it directly. A null session yields null, which
            // InitData and GetMailList report as InitDatabaseError.
            NotesDatabase database = null;

            /// 有期望获得Disposable对象的构造，则放到using()括号里面申明且实例化，Using结束时将自动释放
            /// GetDbDirectory 方法的返回值未进行引用，强制释放对象资源
            /// OpenMailDatabse()方法返回的资源正常使用完毕后强制释放
            /// 通过ReleaseComObject完全释放com对象Notes，所有Notes对象存在互相引用的情况，需要清理所有对象，不推荐引用计数法，我们控制范围清理即可
            if (session != null)
            {
                if (null == database)
                {
                    var tmp_NotesDirectory = session.GetDbDirectory("");
                    using (tmp_NotesDirectory.DisposeWithReleaseComObject())
                    {
                        database = tmp_NotesDirectory.OpenMailDatabase();
                    }

                    if (!database.IsOpen)
                    {
                        database.Open();
                    }
                }
                else
                {
                    if (!database.IsOpen)
                    {
                        database.Open();
                    }
                }
            }

            return database;
        }

        /// <summary>
        /// 把邮件地址字符串转换成字符串数组
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private string[] GetStringArray(string source)
        {
            // Turns an address argument into an array. A JSON array string gives one entry per
            // element, and any other text is taken as one address. Example: ["x","y"] gives
            // {"x","y"}, while x;y fails to parse, leaves isJson false and gives {"x;y"}. An empty
            // JSON array gives an empty array, and null or empty input gives null. Send writes CC
            // and BCC only when their strings are non-empty, so those null arrays are never
            // written.
            if (!string.IsNullOrEmpty(source))
            {
                List<string> list = new List<string>();

                bool isJson = false;

                try
                {
                    JArray jarry = JArray.Parse(source);
                    // Set only after a successful parse. This lets the catch tell text that is not
                    // JSON, which is used as a plain address, from a failure while reading the
                    // elements, which is reported as an error.
                    isJson = true;

                    if (jarry != null && jarry.Count != 0)
                    {
                        for (int i = 0; i < jarry.Count; i++)
                        {
                            list.Add(jarry[i].ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!isJson)
                    {
                        list.Add(source);
                    }
                    else
                    {
                        throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
                    }
                }

                return list.ToArray();
            }

            return null;
        }

        /// <summary>
        /// 把对象数组转换成字符串数组
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private string[] GetStringArray(object[] source)
        {
            // Calls ToString on each element, so a null element throws. An empty array returns
            // null rather than an empty array.
            if (source.Length != 0)
            {
                List<string> list = new List<string>();

                for (int i = 0; i < source.Length; i++)
                {
                    list.Add(source[i].ToString());
                }

                return list.ToArray();
            }

            return null;
        }

        /// <summary>
        /// 生成邮件地址字符串
        /// </summary>
        /// <param name="sMail"></param>
        /// <param name="sDisplayName"></param>
        /// <returns></returns>
        private string MakeMailAddressString(string sMail, string sDisplayName)
        {
            // Formats as "name"<address> with no space between the two parts. A null name or
            // address formats as empty text; for example, a null name gives ""<address>.
            return string.Format("\"{0}\"<{1}>", sDisplayName, sMail);
        }

        /// <summary>
        /// 初始化所有部件
        /// </summary>
        /// <param name="strPwd"></param>
        private void InitData(string strPwd)
        {
            // 实例化NotesSession
            m_NotesSession = (NotesSession)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")));
            // The session is created from the COM class registered under the given class ID and
            // must be non-null before Initialize logs in with the password. Both fields have to be
            // set before the caller's using blocks can wrap them.
            if (null == m_NotesSession)
            {
                throw new Exception(EltaRenGetString("IBMNotes/InitSessionError"));
            }

            // The callers' using blocks start only after this returns, so the session is released
            // here when the password or the mail database fails.
            try
            {
                // 初始化环境 
                m_NotesSession.Initialize(strPwd);
                // False keeps MIME items as MIME instead of converting them to rich text when
                // documents are opened. GetMailList depends on this when it reads Body through
                // GetMIMEEntity.
                m_NotesSession.ConvertMime = false;

                // GetDatabase needs the session that was just initialized. If it returns null or
                // throws, the catch below releases the session before the exception leaves.
                m_NotesDB = GetDatabase(m_NotesSession);
                if (null == m_NotesDB)
                {
                    throw new Exception(EltaRenGetString("IBMNotes/InitDatabaseError"));
                }
            }
            catch
            {
                m_NotesSession.DisposeWithReleaseComObject().Dispose();
                throw;
            }
        }

        /// <summary>
        /// 使用递归算法获取文件的文本
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private string GetMimeEntityText(NotesMIMEEntity entity)
        {
            // Depth-first search for the first text part that is not HTML, trying the next sibling
            // before the first child at each step. For a multipart body whose children are
            // text/html and then text/plain, the root is not text and has no sibling, so its first
            // child is visited, and that child's sibling text/plain is returned. Returns null when
            // no such part exists, and GetMailList then stores an empty Body.
            if (entity == null)
            {
                return null;
            }

            // Any text subtype other than html matches, so text/plain and text/enriched are both
            // returned as found. Type and subtype are compared as exact lower-case strings.
            if (entity.ContentType == "text" && entity.ContentSubType != "html")
            {
                return entity.ContentAsText;
            }

            return GetMimeEntityText(entity.GetNextSibling()) ?? GetMimeEntityText(entity.GetFirstChildEntity());
        }

        /// <summary>
        /// 检查外部是否点击了停止按钮
        /// 返回值:
        /// true:点击了停止按钮
        /// false:没有点击停止按钮
        /// </summary>
        /// <returns></returns>
        private bool IsEltaRenStop()
        {
            // Returns true only when a callback with a handler is set and that handler returns
            // true. The handler is called again on every check, so a stop request takes effect at
            // the next check point.
            if (null == m_callTemp || null == m_callTemp.handler)
            {
                return false;
            }

            if (m_callTemp.handler())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces any earlier callback. Passing null turns stop checks off, because IsEltaRenStop
        /// then returns false.
        /// </summary>
        public void SetEltaRenStop(Callback callback)
        {
            m_callTemp = callback;
        }

        /// <summary>
        /// 获取资源文件的string值
        /// </summary>
        /// <param name="sKey"></param>
        /// <returns></returns>
        private string EltaRenGetString(string sKey)
        {
            // Looks the key up in m_jObject. With no table, or an empty one, the result is an
            // empty string. With a table, a missing or empty entry falls back to the key itself;
            // for example, a table without "IBMNotes/Re" yields "IBMNotes/Re". Entries used with
            // string.Format, such as "IBMNotes/Error", receive the inner message as argument {0}.
            string sResult = "";

            if (null != m_jObject && m_jObject.HasValues)
            {
                sResult = String.IsNullOrEmpty(m_jObject[sKey]?.ToString()) ? sKey : m_jObject[sKey].ToString();
            }

            return sResult;
        }

        /// <summary>
        /// 判断邮箱地址合法性的方法
        /// </summary>
        /// <param name="email"></param>
        private static bool IsValidEmailAddress(string email)
        {
            // Uses MailAddress parsing as the test. Any exception from the constructor counts as
            // invalid, including the one for null or empty text.
            try
            {
                MailAddress _ = new MailAddress(email);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the INet* item values. Each entry that MailAddress cannot parse, such as a Notes
        /// name without an @, becomes the placeholder "." at the same position. This keeps the
        /// array index-aligned with the Notes-name array stored beside it. Null input gives an
        /// empty array.
        /// </summary>
        private static string[] ReplaceNonINetAddressesWithPlaceholder(string[] emails)
        {
            return (emails ?? Enumerable.Empty<string>()).Select(e => !IsValidEmailAddress(e) ? "." : e).ToArray();
        }

        /// <summary>
        /// Treats the "." placeholder written by ReplaceNonINetAddressesWithPlaceholder like a
        /// missing value when items are read back.
        /// </summary>
        private static bool IsPHOrEmpty(string value)
        {
            return value == "." || string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Joins the item's non-null values with ", "; for example, {"A","B"} gives "A, B". If
        /// GetItemValue does not return a sequence of objects, the result is null.
        /// </summary>
        private static string GetItemValueAsStr(NotesDocument document, string itemName)
        {
            var values = document.GetItemValue(itemName) as IEnumerable<object>;
            if (values == null)
            {
                return null;
            }
            return string.Join(", ", values.Where(i => i != null).Select(i => i.ToString()));
        }

        /// <summary>
        /// Tries the names in order and returns the joined text of the first item that is neither
        /// empty nor the placeholder. Returns null when all of them fail. For the sender, INetFrom
        /// "." with From set yields From's text.
        /// </summary>
        private static string GetItemValueAsStringIgnorePH(NotesDocument document, params string[] itemNames)
        {
            foreach (var itemName in itemNames)
            {
                var result = GetItemValueAsStr(document, itemName);
                if (!IsPHOrEmpty(result))
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the raw value array of the first named item that is not a lone placeholder. Only
        /// one-element arrays are tested: ["."], [""] or a single non-string value is skipped, but
        /// [".", x] is returned as it is, placeholder included. Returns null when no name
        /// qualifies.
        /// </summary>
        private static object[] GetItemValueAsArrayIgnorePH(NotesDocument document, params string[] itemNames)
        {
            foreach (var itemName in itemNames)
            {
                var values = document.GetItemValue(itemName) as object[];
                if (values != null && (values.Length != 1 || !IsPHOrEmpty(values[0] as string)))
                {
                    return values;
                }
            }

            return null;
        }

        /// <summary>
        /// Only drops the field references after Reply. The COM objects themselves have already
        /// been released by the using blocks.
        /// </summary>
        private void Release()
        {
            m_NotesDB = null;
            m_NotesSession = null;
        }

        /// <summary>
        /// 生成附件在保存目录中的文件路径（只取附件的文件名部分，且必须位于保存目录内）
        /// </summary>
        /// <param name="sSavePath"></param>
        /// <param name="sAttachmentName"></param>
        /// <returns></returns>
        private string GetAttachmentSavePath(string sSavePath, string sAttachmentName)
        {
            // Keeps only the file-name part of the attachment name, so directory parts in it are
            // ignored; for example, sub\..\a.txt resolves to a.txt inside sSavePath.
            string sName = System.IO.Path.GetFileName(sAttachmentName);
            // If GetFileName returns null, it is replaced by an empty string, which the check
            // below rejects as an empty name.
            string sResult = System.IO.Path.Combine(sSavePath, sName ?? string.Empty);
            string sBase = System.IO.Path.GetFullPath(sSavePath);
            // The base gets a trailing separator before the prefix test. Without it, a base of
            // C:\out would also accept C:\outer\a.txt.
            if (!sBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                sBase += System.IO.Path.DirectorySeparatorChar;
            }

            // Rejects an empty file name, such as an attachment name ending in a separator. Also
            // rejects any combined path that does not resolve inside the base, comparing the paths
            // without regard to case.
            if (string.IsNullOrEmpty(sName)
                || !System.IO.Path.GetFullPath(sResult).StartsWith(sBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(EltaRenGetString("Mail/ParamCheck/InvalidPath"));
            }

            return sResult;
        }

        /// <summary>
        /// Returns the adopted string table only when it has entries; otherwise returns null.
        /// </summary>
        private JObject GetErrJObject()
        {
            if (m_jObject != null && m_jObject.HasValues)
            {
                return m_jObject;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adopts the caller's table only when no table with entries is held yet. The first
        /// non-empty errJObject therefore stays in use for the life of the instance, and later ones
        /// are ignored.
        /// </summary>
        private void SetErrJObjectFor_x32(JObject jObject)
        {
            if (jObject != null && jObject.HasValues)//当调用x32返回给x64一个包含具体信息的jObject
            {
                if (m_jObject == null || !m_jObject.HasValues)//判断是否有保存c#中返回的信息
                {
                    m_jObject = jObject;
                }
            }
        }

        /// <summary>
        /// 发送邮件 
        /// </summary>
        /// <param name="strPwd">Notes登录密码</param>
        /// <param name="strTo">主收件人Email地址</param>
        /// <param name="strSubject">邮件主题</param>
        /// <param name="strCc">抄送地址</param>
        /// <param name="strBcc">密送地址</param>
        /// <param name="sHtmlType">文本格式类型:html、text</param>
        /// <param name="strContent">邮件正文</param>
        /// <param name="strAttr">附件的绝对路径</param>
        /// <param name="errJObject"></param>
        /// <returns></returns>
        public Boolean Send(string strPwd, string strTo, string strSubject, string strCc, string strBcc, string sHtmlType, string strContent, string strAttr = "", JObject errJObject = null)
        {
            // Subject, recipient and body type are validated before any Notes work, and these
            // exceptions carry the plain looked-up text. Failures inside the try below are
            // rewrapped with the Error format. Returns false without sending when a stop is
            // requested, either here or while attachments are embedded. Returns true once
            // document.Send returns.
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            Boolean bRet = false;

            if (String.IsNullOrEmpty(strSubject))
            {
                throw new Exception(EltaRenGetString("IBMNotes/SubjectEmpty"));
            }
            if (String.IsNullOrEmpty(strTo))
            {
                throw new Exception(EltaRenGetString("IBMNotes/SendToEmpty"));
            }
            if (String.IsNullOrEmpty(sHtmlType))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailTextTypeEmpty"));
            }

            // 转换邮件地址为数组
            string[] arrTo = GetStringArray(strTo);
            // CC and BCC may be empty, in which case they yield null. The arrays are written below
            // only when the original strings are non-empty.
            string[] arrCc = GetStringArray(strCc);
            string[] arrBcc = GetStringArray(strBcc);

            // 中断检查
            if (IsEltaRenStop())
            {
                return bRet;
            }

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            NotesDocument document = null;
            try
            {
                // 初始化Notes包
                InitData(strPwd);

                // 分配资源的时候使用DisposeWithReleaseComObject()保持资源的正确释放状态
                using (this.m_NotesSession.DisposeWithReleaseComObject())
                {
                    // The database is released before the session, in reverse order of opening, on
                    // both success and exception.
                    using (this.m_NotesDB.DisposeWithReleaseComObject())
                    {
                        // Domino Designer 位置邮箱位置 Inbox\4. Create Message\New Memo
                        // 创建新的新邮件
                        document = m_NotesDB.CreateDocument();
                        if (null == document)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                        }

                        // document用完以后释放对象资源
                        using (document.DisposeWithReleaseComObject())
                        {
                            // From is the session's common name. The null-conditional fallback
                            // writes an empty string if the session reference is gone.
                            document.ReplaceItemValue("From", m_NotesSession?.CommonUserName ?? string.Empty);
                            // Each recipient list is written three times. SendTo and EnterSendTo
                            // take the entries as given, and INetSendTo takes the index-aligned
                            // copy in which non-Internet entries are ".". GetMailList later pairs
                            // these items back up by index.
                            document.ReplaceItemValue("SendTo", arrTo);
                            document.ReplaceItemValue("EnterSendTo", arrTo);
                            document.ReplaceItemValue("INetSendTo", ReplaceNonINetAddressesWithPlaceholder(arrTo));

                            if (!string.IsNullOrEmpty(strCc))
                            {
                                // CC and BCC items are written only when given, so a mail without
                                // them carries no CopyTo or BlindCopyTo items at all.
                                document.ReplaceItemValue("CopyTo", arrCc);
                                document.ReplaceItemValue("EnterCopyTo", arrCc);
                                document.ReplaceItemValue("INetCopyTo", ReplaceNonINetAddressesWithPlaceholder(arrCc));
                            }

                            if (!string.IsNullOrEmpty(strBcc))
                            {
                                document.ReplaceItemValue("BlindCopyTo", arrBcc);
                                document.ReplaceItemValue("EnterBlindCopyTo", arrBcc);
                                document.ReplaceItemValue("INetBlindCopyTo", ReplaceNonINetAddressesWithPlaceholder(arrBcc));
                            }

                            document.ReplaceItemValue("Subject", strSubject);

                            // SendTo is read back as the object that Send takes for its recipients
                            // argument. It is captured before the body and attachments are added,
                            // and passed by ref further down.
                            object sendto = document.GetItemValue("SendTo");
                            // 设置文档保存方式为HTML，需要重新生成Body
                            if (string.Equals(sHtmlType, "html", StringComparison.OrdinalIgnoreCase))
                            {
                                // HTML body path: the text goes into a NotesStream first. The
                                // stream is then set as the content of a MIME Body entity typed
                                // text/html with UTF-8 charset and no transfer encoding. Any other
                                // body type becomes a plain rich-text Body.
                                NotesStream stream = m_NotesSession.CreateStream();
                                if (null == stream)
                                {
                                    throw new Exception(EltaRenGetString("IBMNotes/InitStreamError"));
                                }

                                // 正确释放stream
                                using (stream.DisposeWithReleaseComObject())
                                {
                                    // 设置邮件主体的文本
                                    stream.WriteText(strContent, EOL_TYPE.EOL_NONE);
                                    NotesMIMEEntity mIMEEntiy = document.CreateMIMEEntity("Body");
                                    if (mIMEEntiy == null)
                                    {
                                        throw new Exception(EltaRenGetString("IBMNotes/InitMimeError"));
                                    }

                                    // 从stream中得到邮件主体的文本，有BUG：邮件主体会被自动换行：https://www-01.ibm.com/support/docview.wss?uid=swg21528350
                                    mIMEEntiy.SetContentFromText(stream, "text/html;charset=UTF-8", MIME_ENCODING.ENC_NONE);
                                }

                                stream = null;
                            }
                            else
                            {
                                // 设置邮件主体的文本
                                document.CreateRichTextItem("Body").AppendText(strContent);
                            }

                            // 添加附件
                            if (!string.IsNullOrEmpty(strAttr))
                            {
                                // 创建富文本项
                                NotesRichTextItem rtitem = document.CreateRichTextItem("attachment");

                                // Attachment paths follow the same rule as addresses: a JSON array
                                // of paths embeds each path, and any other text is embedded as one
                                // path. After a parse failure, strAttr is embedded directly inside
                                // the catch, so an error from that embed goes to the outer catch.
                                // An error while embedding array entries is formatted with the
                                // Error entry here.
                                bool isJson = false;
                                try
                                {
                                    JArray jarry = JArray.Parse(strAttr);
                                    isJson = true;

                                    if (jarry != null && jarry.Count != 0)
                                    {
                                        for (int i = 0; i < jarry.Count; i++)
                                        {
                                            // 质检检查
                                            if (IsEltaRenStop())
                                            {
                                                // Stopping here leaves every using block, so the
                                                // unsent document, database and session are released
                                                // and Send returns false.
                                                return bRet;
                                            }

                                            // 构建附件
                                            rtitem.EmbedObject(EMBED_TYPE.EMBED_ATTACHMENT, "", jarry[i].ToString(), "attachment");
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (!isJson)
                                    {
                                        // 构建附件
                                        rtitem.EmbedObject(EMBED_TYPE.EMBED_ATTACHMENT, "", strAttr, "attachment");
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
                                    }
                                }
                            }

                            // 强制设置发件箱保存此新邮件
                            document.SaveMessageOnSend = true;
                            // 发送邮件
                            document.Send(false, ref sendto);

                            // Set only after document.Send has returned without throwing.
                            // SaveMessageOnSend is set just before the send, so a copy of the
                            // message is kept in the database.
                            bRet = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure inside the Notes work becomes a plain Exception whose text is the
                // Error entry formatted with the inner message. This includes the looked-up
                // messages thrown above. The original exception is not kept as InnerException.
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }

            return bRet;
        }

        /// <summary>
        /// 从邮箱中获取邮件列表
        /// </summary>
        /// <param name="strPwd">域登录密码</param>
        /// <param name="strMailFolderName">邮件文件夹名称</param>
        /// <param name="iCount">邮件数量</param>
        /// <param name="errJObject"></param>
        /// <returns></returns>
        public JArray GetMailList(string strPwd, string strMailFolderName = "$inbox", int iCount = 0, JObject errJObject = null)
        {
            // Reads up to iCount mails from the named folder view, starting at the view's last
            // document and moving backwards, and returns one JSON object per mail. iCount 0 means
            // no limit, and a negative value is rejected. Unlike the other operations, it opens
            // its own local session and database instead of going through InitData, so the fields
            // are left untouched.
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            if (iCount < 0)
            {
                throw new Exception(EltaRenGetString("IBMNotes/InvalidParam"));
            }
            if (String.IsNullOrEmpty(strMailFolderName))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailFolderEmpty"));
            }

            // These are locals rather than the fields; each is released by its own using block
            // below.
            NotesSession session = null;
            NotesDatabase database = null;
            NotesView view = null;
            NotesDocument document = null;

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            try
            {
                // 返回的数组对象
                JArray jArray = new JArray();

                // 实例化NotesSession
                session = (NotesSession)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("29131539-2EED-1069-BF5D-00DD011186B7")));
                if (null == session)
                {
                    throw new Exception(EltaRenGetString("IBMNotes/InitSessionError"));
                }

                // The session's using block encloses all later work, so the session is released
                // last, after the view and the documents.
                using (session.DisposeWithReleaseComObject())
                {
                    // 初始化环境 
                    session.Initialize(strPwd);
                    session.ConvertMime = false;

                    // 获取邮件数据库
                    database = GetDatabase(session);
                    if (null == database)
                    {
                        throw new Exception(EltaRenGetString("IBMNotes/InitDatabaseError"));
                    }

                    // database用完以后释放对象资源
                    using (database.DisposeWithReleaseComObject())
                    {
                        // 获取指定邮件文件夹目录（Inbox=$inbox、Drafts=$Drafts、Sent=$Sent、Deleted=$Trash、Drafts=$Drafts、其他已删除$All）
                        view = database.GetView(strMailFolderName);
                        // A folder name that matches no view makes GetView return null, which is
                        // reported as InitViewError.
                        if (null == view)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/InitViewError"));
                        }
                    }

                    // Releases the view when the reading loop finishes, stops early or throws.
                    using (view.DisposeWithReleaseComObject())
                    {
                        // 检查外部是否终止执行
                        if (IsEltaRenStop())
                        {
                            // A stop request before the first document returns the empty array.
                            return jArray;
                        }

                        // Counts the objects already added. It also tells the loop whether the
                        // current document is the first one, which the outer using block owns.
                        int nMailCount = 0;
                        /// 邮件列表遍历需要从最后一个向前遍历，不然指定条数邮件的查询很慢
                        /// GetLastDocument()方法返回的资源正常使用完毕后强制释放
                        document = view.GetLastDocument();
                        using (document.DisposeWithReleaseComObject())
                        {
                            // The loop ends when GetPrevDocument runs past the first entry of the
                            // view and returns null.
                            while (null != document)
                            {
                                // The first document is released by the block above; each later
                                // one when its round ends.
                                using var release = nMailCount == 0 ? null : document.DisposeWithReleaseComObject();
                                // 检查外部是否终止执行
                                if (IsEltaRenStop())
                                {
                                    // A stop request midway returns the mails collected so far.
                                    return jArray;
                                }

                                JObject jObject = new JObject();

                                // The id is the document's universal ID. Move, Delete,
                                // DownloadAttachments and Reply read it back from the id property
                                // of the JSON they receive and pass it to GetDocumentByUNID.
                                if (!string.IsNullOrEmpty(document.UniversalID))
                                {
                                    jObject.Add("id", document.UniversalID);
                                }

                                // Subject, Body and PostedDate take element 0 of each item's value
                                // array, so each item must hold at least one value. Body here is
                                // the item's text form and may be empty; that case is handled
                                // further down.
                                jObject.Add("Subject", ((object[])document.GetItemValue("Subject"))[0].ToString());
                                // The address prefers the internet form and the display name
                                // prefers the Notes form, with each falling back to the other.
                                string mailAddress = GetItemValueAsStringIgnorePH(document, "INetFrom", "From");
                                string displayName = GetItemValueAsStringIgnorePH(document, "From", "INetFrom");
                                jObject.Add("From", MakeMailAddressString(mailAddress, displayName));
                                jObject.Add("Body", ((object[])document.GetItemValue("Body"))[0].ToString());
                                jObject.Add("Date", ((object[])document.GetItemValue("PostedDate"))[0].ToString());
                                // The document size as Notes reports it, converted to text.
                                jObject.Add("Size", document.Size.ToString());

                                // Recipients are paired by index: the address list prefers
                                // INetSendTo and the name list prefers SendTo. Both lists must
                                // exist and have the same length, otherwise To stays empty.
                                // Placeholders are kept; for example, INetSendTo {".", A} with
                                // SendTo {N, A} gives "N"<.> and "A"<A>. Only blank addresses are
                                // skipped.
                                JArray toMails = new JArray();
                                object[] sendsTo = GetItemValueAsArrayIgnorePH(document, "INetSendTo", "SendTo", "EnterSendTo");
                                object[] names = GetItemValueAsArrayIgnorePH(document, "SendTo", "EnterSendTo", "INetSendTo");
                                if (sendsTo != null && names != null && sendsTo.Length == names.Length)
                                {
                                    for (int i = 0; i < sendsTo.Length; i++)
                                    {
                                        if (!string.IsNullOrWhiteSpace(sendsTo[i].ToString()))
                                        {
                                            toMails.Add(MakeMailAddressString(sendsTo[i].ToString(), names[i].ToString()));
                                        }
                                    }
                                }
                                jObject.Add("To", toMails);

                                // CC uses the same index pairing, taking addresses from INetCopyTo
                                // first and names from CopyTo first.
                                JArray ccMails = new JArray();
                                object[] ccTo = GetItemValueAsArrayIgnorePH(document, "INetCopyTo", "CopyTo", "EnterCopyTo");
                                object[] ccNames = GetItemValueAsArrayIgnorePH(document, "CopyTo", "EnterCopyTo", "INetCopyTo");
                                if (ccTo != null && ccNames != null && ccTo.Length == ccNames.Length)
                                {
                                    for (int i = 0; i < ccTo.Length; i++)
                                    {
                                        if (!string.IsNullOrWhiteSpace(ccTo[i].ToString()))
                                        {
                                            ccMails.Add(MakeMailAddressString(ccTo[i].ToString(), ccNames[i].ToString()));
                                        }
                                    }
                                }
                                jObject.Add("CC", ccMails);

                                // BCC uses the same index pairing over the BlindCopyTo item
                                // family.
                                JArray bccMails = new JArray();
                                object[] bccTo = GetItemValueAsArrayIgnorePH(document, "INetBlindCopyTo", "BlindCopyTo", "EnterBlindCopyTo");
                                object[] bccNames = GetItemValueAsArrayIgnorePH(document, "BlindCopyTo", "EnterBlindCopyTo", "INetBlindCopyTo");
                                if (bccTo != null && bccNames != null && bccTo.Length == bccNames.Length)
                                {
                                    for (int i = 0; i < bccTo.Length; i++)
                                    {
                                        if (!string.IsNullOrWhiteSpace(bccTo[i].ToString()))
                                        {
                                            bccMails.Add(MakeMailAddressString(bccTo[i].ToString(), bccNames[i].ToString()));
                                        }
                                    }
                                }
                                jObject.Add("Bcc", bccMails);

                                // 处理邮件主体的文本格式
                                string sBodySubType = document.GetMIMEEntity("Body")?.ContentSubType;
                                // IsBodyHtml defaults to false and changes only when Body is a
                                // MIME entity. The entity's own subtype decides, so a
                                // multipart/alternative body reports false even when it contains
                                // an HTML part.
                                jObject.Add("IsBodyHtml", false);
                                // 如果是html类型（一封邮件时）
                                if (!string.IsNullOrEmpty(sBodySubType))
                                {
                                    jObject["IsBodyHtml"] = sBodySubType == "html" ? true : false;

                                    // 如果Body中的文本内容为空，以附件形式（多封邮件时）保存的文本
                                    if (jObject.Value<string>("Body") == string.Empty)
                                    {
                                        /// 如果是附件形式（多封时）保存的文本内容走递归逻辑查找内嵌sibling邮件内容
                                        NotesMIMEEntity mailEnty = document.GetMIMEEntity("Body");
                                        // A multipart body is searched recursively for its first
                                        // non-HTML text part. A single-part body is read directly,
                                        // which gives HTML source when that part is HTML.
                                        if (mailEnty != null)
                                        {
                                            try
                                            {
                                                if (mailEnty.ContentType == "multipart")
                                                {
                                                    jObject["Body"] = GetMimeEntityText(mailEnty) ?? string.Empty;
                                                }
                                                else
                                                {
                                                    jObject["Body"] = mailEnty.ContentAsText;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // Only the message text is carried on, and the outer
                                                // catch then formats it with the Error entry.
                                                throw new Exception(e.Message);
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception(EltaRenGetString("IBMNotes/InitMimeError"));
                                        }
                                    }
                                }

                                // 判断是否有附件
                                if (document.HasEmbedded && document.HasItem("$File"))
                                {
                                    // Attachments is added only when the document has embedded
                                    // objects and a $File item. Each ATTACHMENT item named $FILE
                                    // contributes its first value, which is the attachment's file
                                    // name.
                                    JArray attsArry = new JArray();
                                    foreach (NotesItem item in (object[])document.Items)
                                    {
                                        if (IT_TYPE.ATTACHMENT == item.type && item.Name == "$FILE")
                                        {
                                            attsArry.Add(((object[])item.Values)[0].ToString());
                                        }
                                    }

                                    jObject.Add("Attachments", attsArry);
                                }

                                jArray.Add(jObject);

                                // The limit is checked after adding, so iCount 3 stops right after
                                // the third mail. With 0 the test never matches and the whole view
                                // is read.
                                nMailCount++;
                                // 指定获取邮件数量
                                if (iCount != 0 && iCount == nMailCount)
                                {
                                    break;
                                }

                                // The previous document is fetched while the current one is still
                                // alive. The current one is released when this round's using
                                // declaration ends just afterwards.
                                document = view.GetPrevDocument(document);
                            }

                            // Reached when the view is exhausted or the limit has been hit. The
                            // first mail's document wrapper is released as this return leaves its
                            // block.
                            return jArray;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error from any document aborts the whole listing, and none of the mails
                // collected so far are returned.
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }
        }

        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="strPwd"></param>
        /// <param name="strJsonObject"></param>
        /// <param name="strSourcePath"></param>
        /// <param name="strDestPath"></param>
        /// <param name="errJObject"></param>
        public void Move(string strPwd, string strJsonObject, string strSourcePath, string strDestPath, JObject errJObject = null)
        {
            // Files the mail with the given id into strDestPath and takes it out of strSourcePath.
            // $Drafts, $Sent and $All are refused at either end, compared without case. The source
            // must already exist as a folder in the database, while PutInFolder is told to create
            // the destination if it is missing.
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            if (String.IsNullOrEmpty(strJsonObject))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailObjectEmpty"));
            }
            if (String.IsNullOrEmpty(strSourcePath))
            {
                throw new Exception(EltaRenGetString("IBMNotes/SMailFolderEmpty"));
            }
            if (String.IsNullOrEmpty(strDestPath))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailFolderEmpty"));
            }
            if (String.Compare(strSourcePath, "$Drafts", true) == 0 || String.Compare(strSourcePath, "$Sent", true) == 0 || String.Compare(strSourcePath, "$All", true) == 0)
            {
                throw new Exception(EltaRenGetString("IBMNotes/SpecialFolderCanNotMove"));
            }
            if (String.Compare(strDestPath, "$Drafts", true) == 0 || String.Compare(strDestPath, "$Sent", true) == 0 || String.Compare(strDestPath, "$All", true) == 0)
            {
                throw new Exception(EltaRenGetString("IBMNotes/ViewOrFolderExists"));
            }

            // 解析邮件对象
            JObject jdata = JObject.Parse(strJsonObject);
            // JObject.Parse throws on text that is not a JSON object. Because this happens before
            // the try, that exception is not reformatted.
            if (null == jdata || !jdata.HasValues)
            {
                throw new Exception(EltaRenGetString("Mail/ParamCheck/InvalidJsonObject"));
            }

            // 从转对象数组中得到邮件主键
            String id = jdata["id"].ToString();
            if (String.IsNullOrEmpty(id))
            {
                throw new Exception(EltaRenGetString("IBMNotes/InvalidParam"));
            }

            // 中断检查
            if (IsEltaRenStop())
            {
                return;
            }

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            NotesDocument document = null;
            try
            {
                // 初始化Notes包
                InitData(strPwd);

                // 分配资源的时候使用DisposeWithReleaseComObject()保持资源的正确释放状态
                using (this.m_NotesSession.DisposeWithReleaseComObject())
                {
                    using (this.m_NotesDB.DisposeWithReleaseComObject())
                    {
                        // 检查文件夹是否存在
                        bool bExist = false;
                        // Scans every view for a folder named like the source, without stopping at
                        // the first match. A $-prefixed name also matches its parenthesised form;
                        // for example, $Inbox matches a folder named ($Inbox). The views are read
                        // through dynamic binding.
                        foreach (dynamic item in m_NotesDB.Views)
                        {
                            if (item.isFolder() == true)
                            {
                                if (String.Compare(strSourcePath, item.Name, true) == 0)
                                {
                                    bExist = true;
                                }
                                else if (strSourcePath.StartsWith("$") && String.Compare("(" + strSourcePath + ")", item.Name, true) == 0)
                                {
                                    bExist = true;
                                }
                            }
                        }

                        if (bExist == false)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/SMailFolderNotExist"));
                        }

                        // 取文档
                        document = m_NotesDB.GetDocumentByUNID(id);
                        if (null == document)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                        }

                        // 正确释放document
                        using (document.DisposeWithReleaseComObject())
                        {
                            // 邮件分类到指定文件夹
                            document.PutInFolder(strDestPath, true);
                            // 从旧文件夹中移出
                            if (!string.IsNullOrEmpty(strSourcePath) && String.Compare(strDestPath, strSourcePath, true) != 0)
                            {
                                // Removal is skipped when source and destination name the same
                                // folder, ignoring case. Otherwise the mail would leave the folder
                                // it was just put into.
                                document.RemoveFromFolder(strSourcePath);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }
        }

        /// <summary>
        /// 保存附件
        /// </summary>
        /// <param name="strPwd"></param>
        /// <param name="strJsonObject"></param>
        /// <param name="sSavePath">保存的目录地址</param>
        /// <param name="errJObject"></param>
        public JArray DownloadAttachments(string strPwd, string strJsonObject, string sSavePath, JObject errJObject = null)
        {
            // Extracts every attachment item of the mail with the given id into sSavePath,
            // creating the directory first when needed. Returns the full paths of the files that
            // exist after extraction. A stop request returns the paths collected so far, and a
            // mail without attachments returns an empty array.
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            if (String.IsNullOrEmpty(strJsonObject))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailObjectEmpty"));
            }
            // Only the empty string is rejected here. Other unusable paths fail later, either when
            // the directory is created or in GetAttachmentSavePath.
            if (sSavePath == "")
            {
                throw new Exception(EltaRenGetString("Mail/ParamCheck/InvalidPath"));
            }
            // 解析邮件对象
            JObject jdata = JObject.Parse(strJsonObject);
            if (null == jdata || !jdata.HasValues)
            {
                throw new Exception(EltaRenGetString("Mail/ParamCheck/InvalidJsonObject"));
            }

            // 从转对象数组中得到邮件主键
            String id = jdata["id"].ToString();
            if (String.IsNullOrEmpty(id))
            {
                throw new Exception(EltaRenGetString("IBMNotes/InvalidParam"));
            }
            // The directory is created before any Notes work, so it exists even if opening the
            // mail fails afterwards.
            if (!System.IO.Directory.Exists(sSavePath))
            {
                System.IO.Directory.CreateDirectory(sSavePath);
            }

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            NotesDocument document = null;
            try
            {
                // 返回的数组对象
                JArray jArray = new JArray();

                // 中断检查
                if (IsEltaRenStop())
                {
                    return jArray;
                }

                // 初始化Notes包
                InitData(strPwd);

                // 分配资源的时候使用DisposeWithReleaseComObject()保持资源的正确释放状态
                using (this.m_NotesSession.DisposeWithReleaseComObject())
                {
                    using (this.m_NotesDB.DisposeWithReleaseComObject())
                    {
                        // 取文档
                        document = m_NotesDB.GetDocumentByUNID(id);
                        if (null == document)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                        }

                        // document用完以后释放对象资源
                        using (document.DisposeWithReleaseComObject())
                        {
                            // The document was already checked for null above, so only HasEmbedded
                            // and the $File item decide whether anything is extracted.
                            if (document != null && document.HasEmbedded && document.HasItem("$File"))
                            {
                                // 附件
                                foreach (NotesItem item in (object[])document.Items)
                                {
                                    // 质检检查
                                    if (IsEltaRenStop())
                                    {
                                        return jArray;
                                    }

                                    // Unlike GetMailList, this takes every ATTACHMENT item,
                                    // whatever its name.
                                    if (IT_TYPE.ATTACHMENT == item.type)
                                    {
                                        String sFileName = "";
                                        string sAttachmentName = ((object[])item.Values)[0].ToString();
                                        // A bare drive such as C: gets a backslash, so
                                        // Path.Combine gives C:\file rather than the
                                        // drive-relative C:file. sSavePath keeps the added
                                        // backslash, so later attachments take the else branch
                                        // with the same result.
                                        if (sSavePath.EndsWith(":"))
                                        {
                                            sSavePath += "\\";
                                            sFileName = GetAttachmentSavePath(sSavePath, sAttachmentName);
                                        }
                                        else
                                        {
                                            sFileName = GetAttachmentSavePath(sSavePath, sAttachmentName);
                                        }

                                        // The attachment is looked up again by its name and
                                        // extracted to the path that GetAttachmentSavePath
                                        // approved.
                                        document.GetAttachment(sAttachmentName).ExtractFile(sFileName);

                                        // A path is reported only when the file is present after
                                        // extraction, so an extraction that leaves no file is not
                                        // listed.
                                        if (!string.IsNullOrEmpty(sFileName)
                                            && System.IO.File.Exists(sFileName))
                                        {
                                            jArray.Add(sFileName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return jArray;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }


        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="strPwd"></param>
        /// <param name="strJsonObject"></param>
        /// <param name="errJObject"></param>
        public void Delete(string strPwd, string strJsonObject, JObject errJObject = null)
        {
            // Deletes the mail with the given id from the database after the same JSON and id
            // checks as Move. A stop request returns before the session is opened. Remove is
            // called with force true, which deletes the document even if it was changed by someone
            // else after it was opened.
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            if (String.IsNullOrEmpty(strJsonObject))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailObjectEmpty"));
            }

            // 解析邮件对象
            JObject jdata = JObject.Parse(strJsonObject);
            if (null == jdata || !jdata.HasValues)
            {
                throw new Exception(EltaRenGetString("Mail/ParamCheck/InvalidJsonObject"));
            }

            String id = jdata["id"].ToString();
            if (String.IsNullOrEmpty(id))
            {
                throw new Exception(EltaRenGetString("IBMNotes/InvalidParam"));
            }

            // 中断检查
            if (IsEltaRenStop())
            {
                return;
            }

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            NotesDocument document = null;
            try
            {
                // 初始化Notes包
                InitData(strPwd);

                // 分配资源的时候使用DisposeWithReleaseComObject()保持资源的正确释放状态
                using (this.m_NotesSession.DisposeWithReleaseComObject())
                {
                    using (this.m_NotesDB.DisposeWithReleaseComObject())
                    {
                        // 取文档
                        document = m_NotesDB.GetDocumentByUNID(id);
                        // A universal ID that matches no document is reported as InitDocumentError
                        // rather than ignored.
                        if (null == document)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                        }

                        // document用完以后释放对象资源
                        using (document.DisposeWithReleaseComObject())
                        {
                            // 删除目标文档
                            document?.Remove(true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }
        }

        /// <summary>
        /// 回复邮件
        /// </summary>
        /// <param name="strPwd"></param>
        /// <param name="strJsonObject"></param>
        /// <param name="strContent"></param>
        /// <param name="strAttach"></param>
        /// <param name="bReplyall"></param>
        /// <param name="errJObject"></param>
        public void Reply(string strPwd, string strJsonObject, string strContent, string strAttach, Boolean bReplyall = false, JObject errJObject = null)
        {
            // Sends a reply to the mail with the given id. It builds a reply document from the
            // parent, prefixes the subject, copies the other recipients into CopyTo for reply-all,
            // strips attachments carried over from the parent, and puts the new text above a
            // separator and the parent's body. It then adds any new attachments and sends. The
            // fields are cleared through Release on both success and failure.
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            // 是否需要叠加回复消息
            bool bAppend = true;

            if (String.IsNullOrEmpty(strJsonObject))
            {
                throw new Exception(EltaRenGetString("IBMNotes/MailObjectEmpty"));
            }

            // 解析邮件对象
            JObject jdata = JObject.Parse(strJsonObject);
            if (null == jdata || !jdata.HasValues)
            {
                throw new Exception(EltaRenGetString("Mail/ParamCheck/InvalidJsonObject"));
            }

            // 从转对象数组中得到邮件主键
            String id = jdata["id"].ToString();
            if (String.IsNullOrEmpty(id))
            {
                throw new Exception(EltaRenGetString("IBMNotes/InvalidParam"));
            }

            // 中断检查
            if (IsEltaRenStop())
            {
                return;
            }

            // The separator between the new text and the quoted body is the looked-up
            // OriginalMessage text between two runs of dashes. It is preceded by two tab-CRLF
            // lines and followed by one.
            String sReplyToString = EltaRenGetString("IBMNotes/OriginalMessage");
            string customSign = "\t"+"\r"+"\n"+"\t"+"\r"+"\n" + "--------------------------" + sReplyToString + "--------------------------" + "\t" + "\r" + "\n";

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            NotesDocument replyDoc = null;
            NotesDocument parentDoc = null;
            try
            {
                // 初始化Notes包
                InitData(strPwd);

                // 分配资源的时候使用DisposeWithReleaseComObject()保持资源的正确释放状态
                using (this.m_NotesSession.DisposeWithReleaseComObject())
                {
                    using (this.m_NotesDB.DisposeWithReleaseComObject())
                    {
                        // 父文档
                        parentDoc = m_NotesDB.GetDocumentByUNID(id);
                        if (null == parentDoc)
                        {
                            throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                        }

                        using (parentDoc.DisposeWithReleaseComObject())
                        {
                            // 当此选项为FALSE时，Reply方法通过使用收件人和抄送者的姓名在父文档中查找，创建一个到响应文档的答复链接 
                            // 当此选项为TRUE时，Reply方法通过使用父文件的Principal项中存储的NoteID，创建一个到响应文档的答复链接
                            replyDoc = parentDoc.CreateReplyMessage(false);
                            if (null == replyDoc)
                            {
                                throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                            }

                            // document用完以后释放对象资源
                            using (replyDoc.DisposeWithReleaseComObject())
                            {
                                // replyDoc was checked above, so SentByAgent alone decides the
                                // outcome. When it is true, the method ends without sending and
                                // without raising an error.
                                if (replyDoc != null && !replyDoc.SentByAgent)
                                {
                                    // The subject becomes the looked-up Re prefix followed by the
                                    // parent's first Subject value, with nothing added in between.
                                    // For example, a prefix of "Re: " and a subject of "Plan" give
                                    // "Re: Plan".
                                    string strRe = EltaRenGetString("IBMNotes/Re");
                                    string strSubject = strRe + ((object[])parentDoc.GetItemValue("Subject"))[0].ToString();
                                    replyDoc.ReplaceItemValue("Subject", strSubject); // 此操作也可覆盖“答复”标记

                                    // 回复全部，需要指定收件人
                                    if (bReplyall)
                                    {
                                        // 取得收件人
                                        object[] remail = GetItemValueAsArrayIgnorePH(parentDoc, "SendTo", "EnterSendTo", "INetSendTo");

                                        // 取得抄送人
                                        object[] cc_mail = GetItemValueAsArrayIgnorePH(parentDoc, "CopyTo", "EnterCopyTo", "INetCopyTo");
                                        // Reply-all puts the parent's recipients and CC into the
                                        // reply's CopyTo. Entries starting with the session's
                                        // UserName are dropped: with user Me/Org, SendTo {Me/Org,
                                        // Other/Org} and CopyTo {Third/Org} give {Other/Org,
                                        // Third/Org}. CC entries are not filtered, and nothing is
                                        // copied when the parent has no usable SendTo values.
                                        if (remail != null && remail.Length != 0)
                                        {
                                            List<string> remails = new List<string>();

                                            string userName = m_NotesSession.UserName;

                                            //过滤掉自己的名字!!!!!不支持用户名全拼 
                                            foreach (var item in remail)
                                            {
                                                // StartsWith is case-sensitive, so a recipient
                                                // written with different casing from UserName is
                                                // kept.
                                                if (!item.ToString().StartsWith(userName))
                                                {
                                                    remails.Add(item.ToString());
                                                }
                                            }

                                            //抄送的人也加入到邮件回复中
                                            if (cc_mail != null && cc_mail.Length != 0)
                                            {
                                                foreach (var item in cc_mail)
                                                {
                                                    remails.Add(item.ToString());
                                                }
                                            }
                                            string[] aryrecipients = remails.ToArray();
                                            if (aryrecipients != null && aryrecipients.Length != 0)
                                            {
                                                // Uses the same three-item pattern as Send, with the
                                                // INet copy index-aligned and filled with
                                                // placeholders.
                                                replyDoc.ReplaceItemValue("CopyTo", aryrecipients);
                                                replyDoc.ReplaceItemValue("EnterCopyTo", aryrecipients);
                                                replyDoc.ReplaceItemValue("INetCopyTo", ReplaceNonINetAddressesWithPlaceholder(aryrecipients));
                                            }
                                        }
                                    }

                                    // 获取“原邮件”富文本中的附件
                                    NotesRichTextItem parentMailContent = (NotesRichTextItem)replyDoc.GetFirstItem("Body");

                                    // 删除复制过来的原邮件的附件，否则回复邮件时会附带被回复邮件的附件
                                    bool IsEmbedded = (replyDoc.HasEmbedded && replyDoc.HasItem("$File"));
                                    // Only attachment-type objects in the reply's Body are
                                    // removed; other embedded objects stay. parentMailContent is
                                    // the reply's own Body item, read before Body is replaced
                                    // below, and it is needed again by AppendRTItem.
                                    if ((IsEmbedded && null != parentMailContent.EmbeddedObjects))
                                    {
                                        foreach (dynamic item in parentMailContent.EmbeddedObjects)
                                        {
                                            NotesEmbeddedObject embeddedObject = (NotesEmbeddedObject)item;
                                            if (Domino.EMBED_TYPE.EMBED_ATTACHMENT == embeddedObject.type)
                                            {
                                                embeddedObject.Remove();
                                            }
                                        }
                                    }

                                    // 需要叠加回复消息并获取原消息
                                    if (bAppend)
                                    {
                                        // 拼接邮件即将返回时的自定义字符串
                                        strContent = strContent + customSign;
                                        // Documet要保持作用域，所以这里的创建的document会在整个方法的使用结束时，通过下面的dispose方法释放
                                        NotesDocument bodyDoc = m_NotesDB.CreateDocument();
                                        // bodyDoc is a scratch document that is never saved. It
                                        // only hosts the rich-text item that assembles the new
                                        // body before that item is copied to the reply.
                                        if (bodyDoc == null)
                                        {
                                            throw new Exception(EltaRenGetString("IBMNotes/InitDocumentError"));
                                        }
                                        else
                                        {
                                            // 先把自定义字符串保存到新的邮件文档
                                            using (bodyDoc.DisposeWithReleaseComObject())
                                            {
                                                // Dispaset操作中间过程可能释放了parentMailContent的内存引用，导致 Error : Bad collection pointer.
                                                // 所以我们通过中间变量存储转换后的IRichTextItem的值
                                                IRichTextItem ifaceRichText = bodyDoc.CreateRichTextItem("Body");

                                                // Order matters here: first a leading new line, then
                                                // the reply text with the separator, then the
                                                // parent's body. Body is removed from the reply only
                                                // after AppendRTItem has copied from it, because
                                                // parentMailContent is that same item.
                                                ifaceRichText.AddNewLine(1, true);
                                                ifaceRichText.AppendText(strContent);
                                                // 加载原邮件内容
                                                ifaceRichText.AppendRTItem(parentMailContent);

                                                // 先把答复邮件的body项删除
                                                replyDoc.RemoveItem("Body");

                                                // 复制到答复邮件文档的body项
                                                ifaceRichText.CopyItemToDocument(replyDoc, "Body");

                                                // 释放ifaceRichText
                                                ifaceRichText.Remove();
                                            }
                                        }

                                        // 释放对象资源
                                        bodyDoc = null;
                                    }
                                    else
                                    {
                                        // 直接覆盖原邮件内容
                                        replyDoc.ReplaceItemValue("Body", strContent);
                                    }

                                    // 附加附件
                                    if (!string.IsNullOrEmpty(strAttach))
                                    {
                                        // Follows the same path rule as Send: a JSON array embeds
                                        // each listed path, and other text is embedded as one
                                        // path. Here, an error after a successful parse is
                                        // rethrown with only its message.
                                        NotesRichTextItem rtitem = replyDoc.CreateRichTextItem("attachment");

                                        bool isJson = false;
                                        try
                                        {
                                            JArray jarry = JArray.Parse(strAttach);
                                            isJson = true;

                                            if (jarry != null && jarry.Count != 0)
                                            {
                                                for (int i = 0; i < jarry.Count; i++)
                                                {
                                                    rtitem.EmbedObject(Domino.EMBED_TYPE.EMBED_ATTACHMENT, "", jarry[i].ToString(), "attachment");
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (!isJson)
                                            {
                                                rtitem.EmbedObject(Domino.EMBED_TYPE.EMBED_ATTACHMENT, "", strAttach, "attachment");
                                            }
                                            else
                                            {
                                                throw new Exception(e.Message);
                                            }
                                        }
                                    }

                                    // 强制设置发件箱保存此新邮件
                                    replyDoc.SaveMessageOnSend = true;

                                    // 发送邮件
                                    object sendto = "";
                                    // The recipients argument is empty, so the reply goes to the
                                    // addresses already on replyDoc from CreateReplyMessage, plus
                                    // the CopyTo items set above.
                                    replyDoc.Send(false, ref sendto);
                                }
                            }
                        }
                    }
                }

                // Reached after a normal send, or when SentByAgent skipped sending. The using
                // blocks have already released the COM objects, so only the references are
                // dropped.
                replyDoc = null;
                parentDoc = null;

                Release();
            }
            catch (Exception e)
            {
                // Clears the same references before rethrowing, so the instance keeps no stale
                // session after a failure.
                replyDoc = null;
                parentDoc = null;

                Release();
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }
        }

        /// <summary>
        /// 获取文件夹列表
        /// </summary>
        /// <param name="strPwd"></param>
        /// <param name="nFiltType">过滤类型(0:全部、1:107是文件夹、2:107不是文件夹)</param>
        /// <param name="errJObject"></param>
        public JArray GetFolderList(string strPwd, int nFiltType, JObject errJObject = null)
        {
            // Returns the names of the database's views filtered by nFiltType: 0 lists all, 1 only
            // folders, and any other value only non-folders. For example, 5 casts to an undefined
            // EnumFiltType, fails both tests and lands in the non-folder branch. A stop request
            // returns an empty array before any Notes work, and there are no argument checks.
            JArray jArray = new JArray();
            if (null != errJObject && errJObject.HasValues)//当调用x32时，若出现异常保存已经被Newtonsoft装箱过的jObject
            {
                SetErrJObjectFor_x32(errJObject);
            }
            // 中断检查
            if (IsEltaRenStop())
            {
                return jArray;
            }

            // 暂停一段时间
            System.Threading.Thread.Sleep(m_nDelayTime);

            try
            {
                // 初始化Notes包
                InitData(strPwd);
                // 分配资源的时候使用DisposeWithReleaseComObject()保持资源的正确释放状态
                using (this.m_NotesSession.DisposeWithReleaseComObject())
                {
                    using (this.m_NotesDB.DisposeWithReleaseComObject())
                    {
                        // 获取存在的文件夹
                        EnumFiltType enumfilt = (EnumFiltType)nFiltType;
                        // isFolder and Name are resolved at run time on each COM view object,
                        // because the views are read through dynamic binding.
                        foreach (dynamic item in m_NotesDB.Views)
                        {
                            // 指定筛选app列表
                            if (enumfilt == EnumFiltType.FiltType_All)
                            {
                                jArray.Add(item.Name);
                                continue;
                            }

                            // 筛选缓存区之外的107文件夹的app列表
                            if (enumfilt == EnumFiltType.FiltType_Folder ? item.isFolder() == true : item.isFolder() == false)
                            {
                                jArray.Add(item.Name);
                                continue;
                            }
                        }

                        return jArray;
                    }
                }

            }
            catch (Exception e)
            {
                throw new Exception(string.Format(EltaRenGetString("IBMNotes/Error"), e.Message));
            }
        }

        //过滤类型（分为全部、107文件夹app）
        private enum EnumFiltType
        {
            /// <summary>
            /// The values mirror the integers callers pass as nFiltType. GetFolderList casts to
            /// this enum without any range check.
            /// </summary>
            FiltType_All = 0,
            FiltType_Folder = 1,
            FiltType_NotFolder = 2
        }

    }
}
