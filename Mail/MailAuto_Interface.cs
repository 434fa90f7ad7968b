using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

namespace Mail
{
    /// <summary>
    /// The fixed GUID gives the interface a stable COM identity. Changing it breaks callers bound
    /// to it.
    /// </summary>
    [GuidAttribute("B622998C-4667-405A-8E9E-5AD5302B1471")]
    public interface MailAuto_Interface
    {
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
        bool Send(
            string strServer,
            string strUid,
            string strPwd,
            string strTo,
            string strTitle,
            string strContent,
            string strAttr = "",
            int iPort = 25,
            bool useSsl = false,
            string strCc = "");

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
        bool SendEx(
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
            string strAttr = "");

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
        int Connect(
            string strServer,
            string strUid,
            string strPwd,
            string strType = "pop3",
            int iPort = 110,
            bool useSsl = false);

        /// <summary>
        /// 断开POP3服务器的连接
        /// </summary>
        /// <param name="objPop3Client">连接对象(返回)</param>
        void Disconnect(int iObjMail);

        /// <summary>
        /// 获取邮件集合,获取的是收件箱中的邮件列表
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iCount">获取邮件数量，0为全部</param>
        /// <returns>[{"id":,"BodyEncoding":,"Date":,"From":,"IsBodyHtml":,"Subject"},...]</returns>
        JArray GetMailList(int iObjMail, int iCount, string sDateFormat = "%Y-%m-%d %H:%M:%S");

        /// <summary>
        /// 删除邮件列表中指定邮件 注意：硬删除！
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="strJsonObject">邮件对象,通过GetMailList获取的</param>
        void Delete(int iObjMail, string sJSONObject);

        /// <summary>
        /// 获取邮件标题
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns>返回邮件标题</returns>
        string GetTitle(int objMail, int iMessageNumber = 1);

        /// <summary>
        /// 获取发件人昵称
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        string GetName( int iObjMail, int iMessageNumber = 1);

        /// <summary>
        /// 获取发件人地址
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        string GetAddress(int iObjMail, int iMessageNumber = 1);

        /// <summary>
        /// 获取接收时间
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        string GetDate(int iObjMail, int iMessageNumber = 1);

        /// <summary>
        /// 获取邮件内容 优先返回纯文本
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        string GetContent(int iObjMail, int iMessageNumber = 1);

        /// <summary>
        /// 保存邮件附件
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="strAttPath">附件路径</param>
        /// <param name="iMessageNumber">1为最新</param>
        /// <returns></returns>
        bool SaveAttachment(int iObjMail, string strAttPath, int iMessageNumber = 1);

        /// <summary>
        /// 保存邮件附件
        /// </summary>
        /// <param name="objMail">连接对象(返回的)</param>
        /// <param name="strJsonObject">邮件对象</param>
        /// <param name="strSavePath">保存路径</param>
        /// <returns></returns>
        JArray DownloadAttachment(int iObjMail, string sJSONObject, string sSavePath);
    }
}
