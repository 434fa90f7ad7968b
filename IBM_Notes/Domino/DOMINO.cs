/*
 * Declares COM interop interfaces and enums for Domino documents, items and streams. Each member
 * is tied to a COM dispatch ID and marshaling rules, and the runtime carries out every call
 * through COM. The interfaces are marked with TypeIdentifier and ComImport, so the runtime can
 * treat them as equivalent to interop types that share their GUID. No code here has a body;
 * callers only reach these members through COM objects obtained elsewhere.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Domino
{
    /// <summary>
    /// The GUID is what ties this interface to the COM type, so it must not change. DefaultMember
    /// and DispId 0 both make UniversalID the default value of a document object. Adding, removing
    /// or reordering members can change the layout the runtime binds to, so member order is best
    /// left alone.
    /// </summary>
    [TypeIdentifier]
    [Guid("29131567-2EED-1069-BF5D-00DD011186B7")]
    [ComImport]
    [DefaultMember("UniversalID")]
    public interface IDocument
    {
        /// <summary>
        /// Dispatch ID 0 is the COM default property, so late-bound reads of the object's value
        /// return this identifier string, marshaled as a BSTR.
        /// </summary>
        [DispId(0)]
        string UniversalID
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Marshaled as a VARIANT (UnmanagedType.Struct), so callers get a plain object and must
        /// cast it to whatever the COM side put in it.
        /// </summary>
        [DispId(1610743827)]
        object Items
        {
            [DispId(1610743827)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }

        [DispId(1610743818)]
        bool HasEmbedded
        {
            [DispId(1610743818)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [DispId(1610743844)]
        int Size
        {
            [DispId(1610743844)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [DispId(1610743838)]
        bool SaveMessageOnSend
        {
            [DispId(1610743838)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
            [DispId(1610743838)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [param: In]
            set;
        }

        [DispId(1610743840)]
        bool SentByAgent
        {
            [DispId(1610743840)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Returns a COM interface pointer wrapped as the declared type; bToall is passed straight
        /// through to COM as a boolean.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743853)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        NotesDocument CreateReplyMessage([In] bool bToall);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743854)]
        NotesRichTextItem CreateRichTextItem([In] [MarshalAs(UnmanagedType.BStr)] string pName);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743856)]
        NotesEmbeddedObject GetAttachment([In] [MarshalAs(UnmanagedType.BStr)] string pFilename);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743857)]
        NotesItem GetFirstItem([In] [MarshalAs(UnmanagedType.BStr)] string pName);

        /// <summary>
        /// Like Items, the value comes back as a VARIANT, so its runtime type depends on the item
        /// and callers must inspect or cast it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(1610743858)]
        object GetItemValue([In] [MarshalAs(UnmanagedType.BStr)] string pName);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743859)]
        bool HasItem([In] [MarshalAs(UnmanagedType.BStr)] string pName);

        /// <summary>
        /// When bCreateonfail is omitted it is passed as true.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743861)]
        void PutInFolder([In] [MarshalAs(UnmanagedType.BStr)] string pName, [In] bool bCreateonfail = true);

        [DispId(1610743862)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        bool Remove([In] bool bForce);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743863)]
        void RemoveFromFolder([In] [MarshalAs(UnmanagedType.BStr)] string pName);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743864)]
        void RemoveItem([In] [MarshalAs(UnmanagedType.BStr)] string pName);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743866)]
        NotesItem ReplaceItemValue([In] [MarshalAs(UnmanagedType.BStr)] string pName, [In] [MarshalAs(UnmanagedType.Struct)] object Value);

        /// <summary>
        /// pRecipients is an optional by-ref VARIANT whose default is an empty string, so callers
        /// that supply it must pass a variable rather than a literal.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743868)]
        void Send([In] bool bAttachform, [Optional] [MarshalAs(UnmanagedType.Struct)] [In] [DefaultParameterValue("")] ref object pRecipients);

        /// <summary>
        /// When pName is omitted the entity is created under the name "Body"; GetMIMEEntity below
        /// uses the same default, so the two pair up without arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1610743871)]
        NotesMIMEEntity CreateMIMEEntity([Optional] [In] [DefaultParameterValue("Body")] [MarshalAs(UnmanagedType.BStr)] string pName);

        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743872)]
        NotesMIMEEntity GetMIMEEntity([Optional] [DefaultParameterValue("Body")] [MarshalAs(UnmanagedType.BStr)] [In] string pName);
    }

    /// <summary>
    /// Only WriteText is declared; its GUID must match the COM stream interface for calls to bind.
    /// </summary>
    [TypeIdentifier]
    [ComImport]
    [Guid("29131580-2EED-1069-BF5D-00DD011186B7")]
    public interface INotesStream
    {
        /// <summary>
        /// lEOL defaults to EOL_NONE, the last member of EOL_TYPE, whose implicit value is 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1610743821)]
        int WriteText([In] [MarshalAs(UnmanagedType.BStr)] string pText, [Optional] [DefaultParameterValue(EOL_TYPE.EOL_NONE)] [In] EOL_TYPE lEOL);
    }

    [TypeIdentifier]
    [Guid("2913156B-2EED-1069-BF5D-00DD011186B7")]
    [ComImport]
    [DefaultMember("Name")]
    public interface IItem
    {
        [DispId(0)]
        string Name
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// The explicit values 1452 to 1454 are the numbers exchanged with COM, so they must match the
    /// type library constants named in the TypeIdentifier attribute.
    /// </summary>
    [TypeIdentifier("29131520-2eed-1069-bf5d-00dd011186b7", "Domino.EMBED_TYPE")]
    public enum EMBED_TYPE
    {
        EMBED_OBJECTLINK = 1452,
        EMBED_OBJECT = 1453,
        EMBED_ATTACHMENT = 1454,
    }

    /// <summary>
    /// Members take the implicit values 0 to 5 in declaration order, so EOL_CRLF is 0 and EOL_NONE
    /// is 5. Reordering them would change the numbers sent to COM.
    /// </summary>
    [TypeIdentifier("29131520-2eed-1069-bf5d-00dd011186b7", "Domino.EOL_TYPE")]
    public enum EOL_TYPE
    {
        EOL_CRLF,
        EOL_LF,
        EOL_CR,
        EOL_PLATFORM,
        EOL_ANY,
        EOL_NONE,
    }
}
