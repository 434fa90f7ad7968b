/*
 * Declares the helper's seven operations. Their names and parameter order match the parameters
 * arrays the plugin's wrappers send by method name, with the error-text table last.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IBM_Notes
{
    /// <summary>
    /// The helper's side of the plugin's commands: the same arguments, with the table of
    /// localized texts last.
    /// </summary>
    public interface IBMNotes_Interface
    {
        /// <summary>
        /// The wrapper casts this Boolean result directly.
        /// </summary>
        Boolean Send(string strPwd, string strTo, string strSubject, string strCc, string strBcc, string sHtmlType, string strContent, string strAttr, JObject errJObject);

        JArray GetMailList(string strPwd, string strMailFolderName, int iCount, JObject errJObject);

        /// <summary>
        /// Void methods put no result field in the reply.
        /// </summary>
        void Move(string strPwd, string strJsonObject, string strSourcePath, string strDestPath, JObject errJObject);

        JArray DownloadAttachments(string strPwd, string strJsonObject, string sSavePath, JObject errJObject);

        void Delete(string strPwd, string strJsonObject, JObject errJObject);

        void Reply(string strPwd, string strJsonObject, string strContent, string strAttach, Boolean bReplyall, JObject errJObject);

        JArray GetFolderList(string strPwd, int nFiltType, JObject errJObject);
    }
}
