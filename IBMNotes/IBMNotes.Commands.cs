/*
 * Forwards seven mail commands through SimplePipeRpc.RemoteInstance to IBM_Notes.IBM_Notes. Each
 * wrapper packs its arguments into an object array in the remote method's parameter order and
 * appends the localized text table from GetErrJObject as the last element. It then invokes the
 * remote method that has the same name as the wrapper. Every call also passes a callback built on
 * IsEltaRenStop. Send, GetMailList, DownloadAttachments and Reply forward the caller's timeout,
 * while Move, Delete and GetFolderList use the fixed nCmdTimeOut. Exceptions from the call
 * propagate to the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using EltaRen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IBM_Notes;

namespace IBMNotes
{
    public partial class IBMNotes
    {
        /// <summary>
        /// The slots in the array below are passed positionally, so their order must match the
        /// remote Send's parameters one for one. If the helper returns null, unboxing to Boolean
        /// throws NullReferenceException rather than the InvalidCastException noted below.
        /// </summary>
        public Boolean Send(string strPwd, string strTo, string strSubject, string strCc, string strBcc,
            string sHtmlType, string strContent, string strAttr, int nTimeOut)
        {
            try
            {
                Object[] parameters = new Object[9]
                {
                    strPwd,
                    strTo,
                    strSubject,
                    strCc,
                    strBcc,
                    sHtmlType,
                    strContent,
                    strAttr,
                    GetErrJObject(),
                };

                // The remote method name comes from the current method's name, trimmed after the
                // last '.', so renaming a wrapper breaks the call unless the helper method is
                // renamed with it.
                // The helper's result is cast directly; a result of another type throws
                // InvalidCastException here.
                return (Boolean)SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nTimeOut, parameters);
            }
            catch (Exception e)
            {
                // Exceptions, including a failed cast of the result, reach the caller; nothing
                // here retries or turns them into a false return.
                throw e;
            }
        }

        public JArray GetMailList(string strPwd, string strMailFolderName, int iCount, int nTimeOut)
        {
            try
            {
                Object[] parameters = new Object[4]
                {
                    strPwd,
                    strMailFolderName,
                    iCount,
                    GetErrJObject(),
                };

                // Casting to JArray lets a null reply through as null instead of throwing, so
                // callers can receive null; any other non-JArray reply throws
                // InvalidCastException.
                return (JArray)SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nTimeOut, parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void Move(string strPwd, string strJsonObject, string strSourcePath, string strDestPath)
        {
            try
            {
                Object[] parameters = new Object[5]
                {
                    strPwd,
                    strJsonObject,
                    strSourcePath,
                    strDestPath,
                    GetErrJObject(),
                };

                // Move takes no timeout from its caller, so the fixed nCmdTimeOut is used, and any
                // value the helper returns is ignored.
                SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nCmdTimeOut, parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public JArray DownloadAttachments(string strPwd, string strJsonObject, string sSavePath, int nTimeOut)
        {
            try
            {
                Object[] parameters = new Object[4]
                {
                    strPwd,
                    strJsonObject,
                    sSavePath,
                    GetErrJObject(),
                };

                // The same cast rule applies as in GetMailList: null passes through, and other
                // non-JArray types throw.
                return (JArray)SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nTimeOut, parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void Delete(string strPwd, string strJsonObject)
        {
            try
            {
                Object[] parameters = new Object[3]
                {
                    strPwd,
                    strJsonObject,
                    GetErrJObject(),
                };

                // Like Move, Delete uses nCmdTimeOut and discards the remote result.
                SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nCmdTimeOut, parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void Reply(string strPwd, string strJsonObject, string strContent, string strAttach, Boolean bReplyall, int nTimeOut)
        {
            try
            {
                // bReplyall travels boxed in the fifth slot, just before the text table, so its
                // position must match the remote Reply signature.
                Object[] parameters = new Object[6]
                {
                    strPwd,
                    strJsonObject,
                    strContent,
                    strAttach,
                    bReplyall,
                    GetErrJObject(),
                };

                SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nTimeOut, parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public JArray GetFolderList(string strPwd, int nFiltType)
        {
            try
            {
                Object[] parameters = new Object[3]
                {
                    strPwd,
                    nFiltType,
                    GetErrJObject(),
                };

                // GetFolderList also falls back to nCmdTimeOut; nFiltType is passed through
                // unchanged for the helper to interpret.
                return (JArray)SimplePipeRpc.RemoteInstance.Invoke<IBM_Notes.IBM_Notes>(MethodBase.GetCurrentMethod().Name.Split('.').Last(), new IBM_Notes.Callback(new IBM_Notes.EltaRenStopState(IsEltaRenStop)), nCmdTimeOut, parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
