/*
 * Supplies the shared pieces the command wrappers in this partial class use. These are a fixed
 * timeout for commands that take none, and a stop check bound to EltaRen.API.IsStop. They also
 * include a table of localized texts from EltaRen.API.GetString, which every remote call carries
 * as its last argument.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IBM_Notes;

namespace IBMNotes
{
    public partial class IBMNotes : IBMNotes_Interface
    {
        /// <summary>
        /// Move, Delete and GetFolderList pass this as the timeout, because their signatures have
        /// no timeout parameter; Program passes the same 20000 explicitly to the other commands.
        /// </summary>
        const int nCmdTimeOut = 20000;
        /// <summary>
        /// Each remote call wraps this method in a new IBM_Notes.EltaRenStopState delegate, so
        /// every invocation of that delegate reads EltaRen's stop state at that moment.
        /// </summary>
        Boolean IsEltaRenStop() { return EltaRen.API.IsStop(); }
        static string EltaRenGetString(string sKey) { return EltaRen.API.GetString(sKey); }

        /// <summary>
        /// Builds a fresh table of localized texts, keyed by resource name, on every call, so the
        /// helper process can report errors and build reply text in the robot's current language
        /// without reading EltaRen resources itself. Every command appends it as its last parameter.
        /// </summary>
        JObject GetErrJObject()
        {
            JObject jo = new JObject();
            // Each key equals the resource name it is fetched with; a key not listed here is
            // simply absent from the table sent with every call.
            jo.Add("IBMNotes/Error", EltaRenGetString("IBMNotes/Error"));
            jo.Add("IBMNotes/InitSessionError", EltaRenGetString("IBMNotes/InitSessionError"));
            jo.Add("IBMNotes/InitDatabaseError", EltaRenGetString("IBMNotes/InitDatabaseError"));
            jo.Add("IBMNotes/InitDocumentError", EltaRenGetString("IBMNotes/InitDocumentError"));
            jo.Add("IBMNotes/InvalidParam", EltaRenGetString("IBMNotes/InvalidParam"));
            jo.Add("IBMNotes/InitStreamError", EltaRenGetString("IBMNotes/InitStreamError"));
            jo.Add("IBMNotes/InitMimeError", EltaRenGetString("IBMNotes/InitMimeError"));
            jo.Add("IBMNotes/InitViewError", EltaRenGetString("IBMNotes/InitViewError"));
            jo.Add("IBMNotes/Re", EltaRenGetString("IBMNotes/Re"));
            jo.Add("IBMNotes/SubjectEmpty", EltaRenGetString("IBMNotes/SubjectEmpty"));
            jo.Add("IBMNotes/SendToEmpty", EltaRenGetString("IBMNotes/SendToEmpty"));
            jo.Add("IBMNotes/MailFolderEmpty", EltaRenGetString("IBMNotes/MailFolderEmpty"));
            jo.Add("IBMNotes/MailObjectEmpty", EltaRenGetString("IBMNotes/MailObjectEmpty"));
            jo.Add("IBMNotes/MailTextTypeEmpty", EltaRenGetString("IBMNotes/MailTextTypeEmpty"));
            jo.Add("IBMNotes/SpecialFolderCanNotMove", EltaRenGetString("IBMNotes/SpecialFolderCanNotMove"));
            jo.Add("IBMNotes/ViewOrFolderExists", EltaRenGetString("IBMNotes/ViewOrFolderExists"));
            jo.Add("IBMNotes/OriginalMessage", EltaRenGetString("IBMNotes/OriginalMessage"));
            jo.Add("IBMNotes/SMailFolderEmpty", EltaRenGetString("IBMNotes/SMailFolderEmpty"));
            jo.Add("IBMNotes/SMailFolderNotExist", EltaRenGetString("IBMNotes/SMailFolderNotExist"));
            jo.Add("Mail/ParamCheck/InvalidJsonObject", EltaRenGetString("Mail/ParamCheck/InvalidJsonObject"));
            jo.Add("Mail/ParamCheck/InvalidPath", EltaRenGetString("Mail/ParamCheck/InvalidPath"));
            return jo;
        }
    }
}
