/*
 * Sends mail through MailKit SMTP and reads a mailbox through OpenPop POP3, with open POP3
 * sessions identified by plain integers. Send and SendEx build a MimeMessage from recipient and
 * attachment strings, each of which may be a single value or a JSON array, and deliver it over an
 * SMTP connection that is opened for the call and disposed after it. Connect authenticates a
 * Pop3Client, stores it in m_listPop3Client and returns its hash code; every reading, deleting and
 * saving method takes that code back and resolves it through GetCurPop3Client, and Disconnect
 * removes it. The getters that take a number count 1 as the highest message number, while Delete
 * and DownloadAttachment find a message by the "id" field of an entry produced by GetMailList.
 * Attachment files are written only to paths checked by GetAttachmentFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OpenPop.Pop3;
using Newtonsoft.Json.Linq;
using OpenPop.Mime;
using MailKit.Net.Smtp;
using MimeKit;
using System.IO;

namespace Mail
{
    public class MailAuto : MailAuto_Interface
    {
        /// <summary>
        /// Registry of open POP3 sessions. The int handle returned by Connect is a client's
        /// GetHashCode, and lookups scan this list in insertion order. A client stays here from a
        /// successful Connect until Disconnect removes it.
        /// </summary>
        private List<Pop3Client> m_listPop3Client = new List<Pop3Client> ();

        /// <summary>
        /// Checks that the client exists and that the number lies in 1..message count.
        /// </summary>
        private void CheckParam(Pop3Client client, int iMessageNumber)
        {
            if (client == null)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidClient"));
            }
            // The range is 1..server message count. The single-message getters check the caller's
            // newest-first number before converting it, and both numberings cover the same range,
            // so the check is valid for either. With 5 messages, 0 and 6 throw and 1..5 pass. Each
            // check asks the client for the count again.
            if (iMessageNumber < 1 || iMessageNumber > client.GetMessageCount())
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidMessageId"));
            }
        }

        //取附件在保存目录下的文件, 文件名只取名称部分且不得离开保存目录
        private static FileInfo GetAttachmentFile(string strFolder, string strFileName)
        {
            // Normalises the folder to its full path with exactly one trailing separator, so
            // "C:\mail" and "C:\mail\" both give "C:\mail\". The prefix test below then cannot
            // accept a sibling folder such as "C:\mail2\a.txt".
            string strBase = Path.GetFullPath(strFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.GetFileName keeps only the text after the last separator, so a part named
            // "..\..\a.txt" becomes "a.txt" and lands directly inside the folder.
            string strFull = Path.GetFullPath(strFolder + @"\" + Path.GetFileName(strFileName));
            // A name that reduces to ".." resolves to the parent folder and fails the prefix test.
            // A name that reduces to an empty string resolves to the folder itself, so its length
            // equals strBase and it is rejected as well.
            if (!strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase) || strFull.Length == strBase.Length)
            {
                // The rejected name is appended as given, before it was reduced.
                throw new ArgumentException(EltaRen.API.GetString("Mail/SaveAttachmentError") + strFileName);
            }
            return new FileInfo(strFull);
        }

        //通过转入的对象获取 对象数据存储的数组中是否存在
        private Pop3Client GetCurPop3Client(int objPop3Client)
        {
            // An empty list gives null at once. Otherwise the scan below returns the first client
            // whose hash code equals the handle.
            if (m_listPop3Client != null && m_listPop3Client.Count == 0)
            {
                return null;
            }
            Pop3Client pop3 = null;
            foreach (Pop3Client client in m_listPop3Client)
            {
                if (objPop3Client == client.GetHashCode())
                {
                    pop3 = client;
                    break;
                }
            }
            // Null when nothing matched. Callers either throw InvalidClient themselves or pass
            // null to CheckParam, which throws the same message.
            return pop3;
        }

        //连接pop3
        private int RecvPop3(
            string strServer,
            int iPort,
            string strUid,
            string strPwd,
            bool useSsl)
        {
            Pop3Client client = new Pop3Client();
            // The client is registered before connecting, and dropped and disposed again if
            // Connect or Authenticate throws.
            m_listPop3Client.Add(client);
            try
            {
                client.Connect(strServer, iPort, useSsl);
                client.Authenticate(strUid, strPwd);
            }
            catch
            {
                m_listPop3Client.Remove(client);
                client.Dispose();
                throw;
            }
            // The hash code becomes the handle that callers keep and pass to every other POP3
            // method.
            return client.GetHashCode();
        }

        #region 邮件发送函数
        /// <summary>
        /// 邮件发送函数
        /// </summary>
        /// <param name="strServer">服务器(smtp)</param>
        /// <param name="strUid">账号</param>
        /// <param name="strPwd">密码</param>
        /// <param name="strTo">收件人邮箱/收件人邮箱json数组</param>
        /// <param name="strTitle">邮件标题</param>
        /// <param name="strContent">邮件内容</param>
        /// <param name="strAttr">附件路径/附件路径json数组</param>
        /// <param name="iPort">发送端口</param>
        /// <param name="useSsl">是否使用SSL发送</param>
        /// <param name="strCc">抄送人邮箱json数组</param>
        /// <returns></returns>
        public bool Send(
            string strServer,
            string strUid,
            string strPwd,
            string strTo,
            string strTitle,
            string strContent,
            string strAttr = "",
            int iPort = 25,
            bool useSsl = false,
            string strCc = "")
        {

            // Only empty strings are rejected here. strTitle and strContent are not checked, and
            // strAttr and strCc have their own empty-string tests further down.
            if (strServer == "" || strUid == "" || strPwd == "" || strTo == "")
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/SendParam"));
            }
            MimeMessage oMessage = new MimeMessage();

            // The login account doubles as the From address. SendEx lets the caller give a
            // separate sender instead.
            oMessage.From.Add(new MailboxAddress("", strUid));
            try
            {
                // strTo is first read as a JSON array of addresses. If parsing throws, the catch
                // uses the whole string as one address. For example, ["a@host","b@host"] gives two
                // recipients, and a@host fails to parse and gives one.
                var arrJsonTo = JArray.Parse(strTo);
                foreach (var js in arrJsonTo)
                    oMessage.To.Add(new MailboxAddress("", (string)js));
            }
            catch (Exception)
            {
                oMessage.To.Add(new MailboxAddress("", strTo));
            }
            // Cc is optional and follows the same array-or-single rule as To.
            if (!string.IsNullOrEmpty(strCc))
            {
                try
                {
                    var arrJsonCc = JArray.Parse(strCc);
                    foreach (var js in arrJsonCc)
                        oMessage.Cc.Add(new MailboxAddress("", (string)js));
                }
                catch (Exception)
                {
                    oMessage.Cc.Add(new MailboxAddress("", strCc));
                }
            }
            oMessage.Subject = strTitle;
            var builder = new BodyBuilder();

            // The content is sent as HTML when it contains a bare <html>, <body>, <div> or <p> tag
            // anywhere, ignoring case. "<P>hi" becomes an HTML body, while "<p class='x'>hi" does
            // not match because '>' must follow the tag name directly, so it is sent as plain
            // text.
            if (Regex.IsMatch(strContent, "<((html)|(body)|(div)|(p))>.*", RegexOptions.IgnoreCase))
            {
                builder.HtmlBody = strContent;
            }
            else
            {
                builder.TextBody = strContent;
            }
            if (strAttr != "")
            {
                var listAttr = new List<string>();
                // A value starting with '[' is parsed as a JSON array of file paths, and anything
                // else is taken as one path. Malformed JSON here throws before any connection is
                // made.
                if (!strAttr.StartsWith("["))
                {
                    listAttr.Add(strAttr);
                }
                else
                {
                    listAttr = JArray.Parse(strAttr).ToObject<List<string>>();
                }
                foreach (string sAttr in listAttr)
                {
                    // MimeKit reads each file from disk at this point, so a missing path fails
                    // before the SMTP connection is opened.
                    builder.Attachments.Add(sAttr);
                }
            }
            // Every attachment's filename parameter is switched to RFC 2047 encoded-word form, so
            // non-ASCII names are written that way rather than in the RFC 2231 style.
            for (int i = 0; i < builder.Attachments.Count; i++)
            {
                MimeKit.Parameter param;
                if (builder.Attachments[i].ContentDisposition.Parameters.TryGetValue("filename", out param))
                {
                    param.EncodingMethod = ParameterEncodingMethod.Rfc2047;
                }
            }
            oMessage.Body = builder.ToMessageBody();
            // The using block disposes the SMTP client whether sending succeeds or throws.
            using (var client = new SmtpClient())
            {
                try
                {
                    // The server certificate is accepted only when the platform reports no SSL
                    // policy errors.
                    client.ServerCertificateValidationCallback = (sender, cert, chain, error) => error == System.Net.Security.SslPolicyErrors.None;
                    client.Connect(strServer, iPort, useSsl);
                    client.Authenticate(strUid, strPwd);
                    client.Send(oMessage);
                    client.Disconnect(true);
                    return true;
                }
                catch (Exception ex)
                {
                    // Failures from connecting, authenticating or sending are rethrown as
                    // ArgumentException whose message is the looked-up text plus the inner
                    // message. The original exception is not attached.
                    throw new ArgumentException(EltaRen.API.GetString("Mail/SendError") + ex.Message);
                }
            }
        }
        #endregion

        #region 邮件扩展发送函数
        /// <summary>
        /// 邮件扩展发送函数
        /// </summary>
        /// <param name="strServer">服务器(SMTP)</param>
        /// <param name="strUid">账号</param>
        /// <param name="strPwd">密码</param>
        /// <param name="strSender">发件人邮箱</param>
        /// <param name="strTo">收件人邮箱(json数组)</param>
        /// <param name="strCc">抄送人邮箱(json数组)</param>
        /// <param name="strTitle">邮件标题</param>
        /// <param name="strContent">邮件内容</param>
        /// <param name="strAttr">附件路径(多个时为json数组)</param>
        /// <param name="iPort">发送端口</param>
        /// <param name="useSsl">是否使用SSL发送</param>
        /// <returns></returns>
        public bool SendEx(
            string strServer,
            int iPort,
            bool useSsl,
            string strUid,
            string strPwd,
            string strSender,
            string strTo,
            string strCc,
            string strTitle,
            string strContent,
            string strAttr = "")
        {

            // Same checks as Send, plus a required sender address, because From no longer comes
            // from the login.
            if (strServer == "" || strUid == "" || strPwd == "" || strTo == "" || strSender == "")
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/SendParam"));
            }
            MimeMessage oMessage = new MimeMessage();
            // From is strSender, while authentication below still uses strUid and strPwd.
            oMessage.From.Add(new MailboxAddress("", strSender));
            try
            {
                // To, Cc, body type and attachments are built exactly as in Send, including the
                // fallback from a failed JSON parse to a single address.
                var arrJsonTo = JArray.Parse(strTo);
                foreach (var js in arrJsonTo)
                    oMessage.To.Add(new MailboxAddress("", (string)js));
            }
            catch (Exception)
            {
                oMessage.To.Add(new MailboxAddress("", strTo));
            }
            if (!string.IsNullOrEmpty(strCc))
            {
                try
                {
                    var arrJsonCc = JArray.Parse(strCc);
                    foreach (var js in arrJsonCc)
                        oMessage.Cc.Add(new MailboxAddress("", (string)js));
                }
                catch (Exception)
                {
                    oMessage.Cc.Add(new MailboxAddress("", strCc));
                }
            }
            oMessage.Subject = strTitle;
            var builder=new BodyBuilder();

            if (Regex.IsMatch(strContent, "<((html)|(body)|(div)|(p))>.*", RegexOptions.IgnoreCase))
            {
                builder.HtmlBody = strContent;
            }
            else
            {
                builder.TextBody = strContent;
            }
            if (strAttr != "")
            {
                var listAttr = new List<string> ();
                if (!strAttr.StartsWith("["))
                {
                    listAttr.Add(strAttr);
                }
                else
                {
                    listAttr = JArray.Parse(strAttr).ToObject<List<string>>();
                }
                foreach (string sAttr in listAttr)
                {
                    builder.Attachments.Add(sAttr);
                }
            }
            // Attachment file names get RFC 2047 encoding, as in Send.
            for (int i = 0; i < builder.Attachments.Count; i++)
            {
                Parameter param;
                if (builder.Attachments[i].ContentDisposition.Parameters.TryGetValue("filename", out param))
                {
                    param.EncodingMethod = ParameterEncodingMethod.Rfc2047;
                }
            }
            oMessage.Body = builder.ToMessageBody();
            using (var client = new SmtpClient())
            {
                try
                {
                    // Certificate and error handling match Send. The method returns true only
                    // after Disconnect(true) completes.
                    client.ServerCertificateValidationCallback = (sender, cert, chain, error) => error == System.Net.Security.SslPolicyErrors.None;
                    client.Connect(strServer, iPort, useSsl);
                    client.Authenticate(strUid, strPwd);
                    client.Send(oMessage);
                    client.Disconnect(true);
                    return true;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(EltaRen.API.GetString("Mail/SendError") + ex.Message);
                }
            }
        }
        #endregion

        #region "邮箱连接"
        /// <summary>
        /// 连接邮箱
        /// </summary>
        /// <param name="strServer">服务器</param>
        /// <param name="strUid">账号</param>
        /// <param name="strPwd">密码</param>
        /// <param name="strType">连接方式(pop3)</param>
        /// <param name="iPort">端口</param>
        /// <param name="useSsl">是否使用</param>
        /// <returns>返回对象标识</returns>
        public int Connect(
            string strServer,
            string strUid,
            string strPwd,
            string strType = "pop3",
            int iPort = 110,
            bool useSsl = false)
        {
            int iPop3Client = 0;
            // The type is lower-cased, so "POP3" works. "imap" and any other value skip connecting
            // and return 0 without registering anything.
            switch (strType.ToLower())
            {
                case "pop3":
                    // RecvPop3 throws when connecting or authenticating fails, so no handle is
                    // returned for a failed login.
                    iPop3Client = RecvPop3(strServer, iPort, strUid, strPwd, useSsl);
                    break;
                case "imap":
                    break;
                default:
                    break;
            }
            return iPop3Client;
        }

        /// <summary>
        /// 断开POP3服务器的连接
        /// </summary>
        /// <param name="objPop3Client">连接对象(返回)</param>
        public void Disconnect(int iObjMail)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            if (client == null)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidClient"));
            }
            // The client is removed from the registry only after its Disconnect returns. If that
            // call throws, the handle stays registered.
            client.Disconnect();
            m_listPop3Client.Remove(client);
        }
        #endregion

        #region "邮件获取"
        /// <summary>
        /// 获取邮件集合,获取的是收件箱中的邮件列表
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iCount">获取邮件数量，0为全部</param>
        /// <returns>[{"id":,"BodyEncoding":,"Date":,"From":,"IsBodyHtml":,"Subject"},...]</returns>
        public JArray GetMailList(int iObjMail, int iCount, string sDateFormat = "%Y-%m-%d %H:%M:%S")
        {
            // iCount 0 means no limit, because iListed reaches 1 before the first comparison and
            // never equals 0. With 5 messages, iCount 2 gives the two highest-numbered entries.
            if (iCount < 0)
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidArgument"));

            Pop3Client client = GetCurPop3Client(iObjMail);
            if (client == null)
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidClient"));

            int iListed = 0;
            JArray arrayMails = new JArray();
            List<MessageInfo> MesList = client.GetMessageInfos();
            // Reversing puts the highest message numbers first, which matches the 1-is-highest
            // numbering used by GetTitle and the other getters.
            MesList.Reverse();
            foreach (MessageInfo infoModel in MesList)
            {
                JObject jsonMail = new JObject();
                jsonMail.Add("id", infoModel.Identifier);
                // Each entry re-checks its number against the live message count before
                // downloading.
                CheckParam(client, infoModel.Number);
                // The full message is downloaded for every listed entry, so a long listing fetches
                // every body and attachment.
                Message message = client.GetMessage(infoModel.Number, null);
                jsonMail.Add("BodyEncoding", message.MessagePart.BodyEncoding.BodyName);
                // The raw From header is preferred, and the bare address is used only when the raw
                // text is empty.
                jsonMail.Add("From", string.IsNullOrEmpty(message.Headers.From.Raw) ? message.Headers.From.Address : message.Headers.From.Raw);
                jsonMail.Add("Subject", message.Headers.Subject);
                jsonMail.Add("IsBodyHtml", message.FindFirstHtmlVersion() != null);
                // The sent date is first written in the fixed pattern yyyy.MM.dd.HH.mm.ss and then
                // handed with sDateFormat to EltaRen.ConsistencyHelper.DateTimeFormat for the
                // returned text.
                jsonMail.Add("Date", EltaRen.ConsistencyHelper.DateTimeFormat(message.Headers.DateSent.ToString("yyyy.MM.dd.HH.mm.ss"), sDateFormat));

                jsonMail.Add("size", infoModel.Size);
                JArray arrayBcc = new JArray();
                foreach (var item in message.Headers.Bcc)
                {
                    arrayBcc.Add(item.ToString());
                }
                jsonMail.Add("Bcc", arrayBcc);
                JArray arrayCc = new JArray();
                foreach (var item in message.Headers.Cc)
                {
                    arrayCc.Add(item.ToString());
                }
                jsonMail.Add("CC", arrayCc);
                JArray arrayTo = new JArray();
                foreach (var item in message.Headers.To)
                {
                    arrayTo.Add(item.ToString());
                }
                jsonMail.Add("To", arrayTo);
                JArray arrayRep = new JArray();
                // Reply-To holds at most one address, so this array has zero or one item.
                if (message.Headers.ReplyTo != null)
                {
                    arrayRep.Add(message.Headers.ReplyTo.ToString());
                }
                jsonMail.Add("ReplyToList", arrayRep);
                JArray arrayAttachments = new JArray();
                foreach (var item in message.FindAllAttachments())
                {
                    try
                    {
                        // Only parts whose content disposition text contains "attachment" are
                        // listed, so inline parts are left out. SaveAttachment and
                        // DownloadAttachment apply the same test.
                        if (item.IsAttachment && item.ContentDisposition != null && item.ContentDisposition.ToString().IndexOf("attachment") != -1)
                        {
                            arrayAttachments.Add(item.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException(EltaRen.API.GetString("Mail/GetAttachmentError") + ex.Message);
                    }
                }
                jsonMail.Add("Attachments", arrayAttachments);
               
                // 获取内容
                String sBody = "";
                OpenPop.Mime.MessagePart plainText = message.FindFirstPlainTextVersion();
                if (plainText != null)
                {
                    sBody = plainText.GetBodyAsText();
                } 
                // When both versions exist, the HTML body replaces the plain text here. GetContent
                // prefers plain text instead.
                OpenPop.Mime.MessagePart html = message.FindFirstHtmlVersion();
                if (html != null)
                {
                    sBody = html.GetBodyAsText();
                }          
                jsonMail.Add("Body", sBody);
                
                arrayMails.Add(jsonMail);
                iListed++;
                if (iListed == iCount)
                {
                    break;
                }
            }
            return arrayMails;
        }

        /// <summary>
        /// 删除邮件列表中指定邮件 注意：硬删除！
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="strJsonObject">邮件对象,通过GetMailList获取的</param>
        public void Delete(int iObjMail, string sJSONObject)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            if (client == null)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidClient"));
            }

            // Invalid JSON throws from Parse itself. An empty object such as {} gets past Parse
            // and fails the HasValues check.
            JObject json = JObject.Parse(sJSONObject);
            if (json == null || !json.HasValues)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidJsonObject"));
            }
            int mesNumber = 0;
            List<MessageInfo> MesList = client.GetMessageInfos();
            foreach (MessageInfo infoModel in MesList)
            {
                // Messages are matched by their server identifier, the "id" written by
                // GetMailList, not by position.
                if (infoModel.Identifier == json["id"].ToString())
                {
                    mesNumber = infoModel.Number;
                    break;
                }
            }
            if (client == null)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidClient"));
            }
            // mesNumber stays 0 when no identifier matched, so an unknown id ends in
            // MailNotExists.
            if (mesNumber < 1 || mesNumber > client.GetMessageCount())
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/MailNotExists"));
            }
            // This issues POP3 DELE, which only marks the message. Under POP3 the deletion takes
            // effect when the session ends normally.
            client.DeleteMessage(mesNumber);
        }


        /// <summary>
        /// 获取邮件标题
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns>返回邮件标题</returns>
        public string GetTitle(int iObjMail, int iMessageNumber = 1)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            CheckParam(client, iMessageNumber);
            // Converts newest-first numbering to a server number. With 10 messages, 1 maps to 10
            // and 10 maps to 1.
            iMessageNumber = client.GetMessageCount() - iMessageNumber + 1;
            return client.GetMessage(iMessageNumber, null).Headers.Subject;
        }

        /// <summary>
        /// 获取发件人昵称
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        public string GetName(int iObjMail, int iMessageNumber = 1)
        {
            var client = GetCurPop3Client(iObjMail);
            CheckParam(client, iMessageNumber);
            iMessageNumber = client.GetMessageCount() - iMessageNumber + 1;
            var message = client.GetMessage(iMessageNumber, null);
            var strName = "";
            // Falls back to the local part of the address when there is no display name; for
            // bob@host this returns "bob".
            if (message.Headers.From.DisplayName != "")
            {
                strName = message.Headers.From.DisplayName;
            }
            else
            {
                strName = message.Headers.From.MailAddress.User;
            }
            return strName;
        }

        /// <summary>
        /// 获取发件人地址
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        public string GetAddress(int iObjMail, int iMessageNumber = 1)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            CheckParam(client, iMessageNumber);
            iMessageNumber = client.GetMessageCount() - iMessageNumber + 1;
            // Returns the bare address, with any display name left out.
            return client.GetMessage(iMessageNumber, null).Headers.From.Address;
        }

        /// <summary>
        /// 获取接收时间
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        public string GetDate(int iObjMail, int iMessageNumber = 1)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            CheckParam(client, iMessageNumber);
            iMessageNumber = client.GetMessageCount() - iMessageNumber + 1;
            // Returns the Date header text as received, unlike GetMailList, which reformats the
            // sent date.
            return client.GetMessage(iMessageNumber, null).Headers.Date;
        }

        /// <summary>
        /// 获取邮件内容 优先返回纯文本
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        public string GetContent(int iObjMail, int iMessageNumber = 1)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            CheckParam(client, iMessageNumber);
            iMessageNumber = client.GetMessageCount() - iMessageNumber + 1;
            Message message = client.GetMessage(iMessageNumber, null);
            string body = "";
            // Plain text is tried first, then HTML. A message with neither gives an empty string.
            OpenPop.Mime.MessagePart plainText = message.FindFirstPlainTextVersion();
            if (plainText != null)
            {
                body = plainText.GetBodyAsText();
                return body;
            }

            OpenPop.Mime.MessagePart html = message.FindFirstHtmlVersion();
            if (html != null)
            {
                body = html.GetBodyAsText();
                return body;
            }
            return body;
        }

        /// <summary>
        /// 保存邮件附件
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="strAttPath">附件路径</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        public bool SaveAttachment(int iObjMail, string strAttPath, int iMessageNumber = 1)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            // The path is checked before the client, so an empty path throws InvalidPath even when
            // the handle is also invalid.
            if (strAttPath == "")
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidPath"));
            }
            CheckParam(client, iMessageNumber);
            iMessageNumber = client.GetMessageCount() - iMessageNumber + 1;
            Message message = client.GetMessage(iMessageNumber, null);
            // The folder is created on demand, including any missing parent folders.
            if (!Directory.Exists(strAttPath))
            {
                Directory.CreateDirectory(strAttPath);
            }
            foreach (var item in message.FindAllAttachments())
            {
                // The target file is computed for every part, but an existing file is deleted only
                // for a part that is then saved, so inline parts leave it in place.
                FileInfo file = GetAttachmentFile(strAttPath, item.FileName);
                try
                {
                    if (item.IsAttachment && item.ContentDisposition != null && item.ContentDisposition.ToString().IndexOf("attachment") != -1)
                    {
                        if (file.Exists)
                        {
                            file.Delete();
                        }
                        // Any existing file with the same name is replaced, so the last attachment
                        // with a given name is the one kept.
                        item.Save(file);
                    }
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(EltaRen.API.GetString("Mail/SaveAttachmentError") + ex.Message);
                }
            }
            // Returns true whenever no exception was thrown, including when the message has no
            // attachments.
            return true;
        }

        /// <summary>
        /// 保存邮件附件
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="strJsonObject">邮件对象</param>
        /// <param name="strSavePath">保存路径</param>
        /// <returns></returns>
        public JArray DownloadAttachment(int iObjMail, string sJSONObject, string sSavePath)
        {
            Pop3Client client = GetCurPop3Client(iObjMail);
            if (client == null)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidClient"));
            }
            if (sSavePath == "")
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidPath"));
            }
            // Null and empty are both rejected before parsing.
            if (sJSONObject == null || string.IsNullOrEmpty(sJSONObject))
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidArgument"));
            }
            JObject json = JObject.Parse(sJSONObject);
            if (json == null || !json.HasValues)
            {
                throw new ArgumentException(EltaRen.API.GetString("Mail/ParamCheck/InvalidJsonObject"));
            }
            int mesNumber = 0;
            List<MessageInfo> MesList = client.GetMessageInfos();
            foreach (MessageInfo infoModel in MesList)
            {
                if (infoModel.Identifier == json["id"].ToString())
                {
                    mesNumber = infoModel.Number;
                    break;
                }
            }
            // An id that matched no message leaves mesNumber at 0, which CheckParam rejects as an
            // invalid message id.
            CheckParam(client, mesNumber);
            // mesNumber is already a server number from GetMessageInfos, so unlike SaveAttachment
            // it is not converted.
            Message message = client.GetMessage(mesNumber, null);
            if (!Directory.Exists(sSavePath))
            {
                Directory.CreateDirectory(sSavePath);
            }
            JArray arrayPaths = new JArray();
            foreach (var item in message.FindAllAttachments())
            {
                FileInfo file = GetAttachmentFile(sSavePath, item.FileName);
                try
                {
                    if (item.IsAttachment && item.ContentDisposition != null && item.ContentDisposition.ToString().IndexOf("attachment") != -1)
                    {
                        if (file.Exists)
                        {
                            file.Delete();
                        }
                        item.Save(file);
                        // Records the full path of each saved file. If two attachments share a
                        // name, the second overwrites the first and the same path appears twice.
                        arrayPaths.Add(file.FullName);
                    }
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(EltaRen.API.GetString("Mail/SaveAttachmentError") + ex.Message);
                }
            }
            return arrayPaths;
        }

        #endregion
    }
}
