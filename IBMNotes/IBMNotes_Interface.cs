/*
 * Declares the seven mail commands that IBMNotes implements by forwarding each one through
 * SimplePipeRpc.
 */
using System;
using System.Security.AccessControl;
using Newtonsoft.Json;


using Newtonsoft.Json.Linq;

namespace IBMNotes
{
   public interface IBMNotes_Interface
   {
      Boolean Send(string strPwd, string strTo, string strSubject, string strCc, string strBcc,
         string sHtmlType, string strContent, string strAttr, int nTimeOut);

      JArray GetMailList(string strPwd, string strMailFolderName, int iCount, int nTimeOut);

      /// <summary>
      /// Move and Delete take no timeout here, so the implementation supplies its fixed
      /// nCmdTimeOut, as it also does for GetFolderList.
      /// </summary>
      void Move(string strPwd, string strJsonObject, string strSourcePath, string strDestPath);

      JArray DownloadAttachments(string strPwd, string strJsonObject, string sSavePath, int nTimeOut);

      void Delete(string strPwd, string strJsonObject);

      void Reply(string strPwd, string strJsonObject, string strContent, string strAttach, Boolean bReplyall, int nTimeOut);

      JArray GetFolderList(string strPwd, int nFiltType);
   }


}
