// Stand-in, off Windows only, for the Notes client's COM type library (namespace Domino), which
// comes with IBM Notes and is not in this repository. IBM Notes is a host program and is not
// rebuilt: these are plain declarations of the members that IBM_Notes.cs calls, compiled into
// IBM_Notes.dll beside Domino/DOMINO.cs when the build is not on Windows, so the helper builds
// and its jobs can be followed through the code. They carry none of the type library's GUIDs,
// dispatch ids or constant values: on Windows the build references the registered type library
// (Lotus Domino Objects) instead.
namespace Domino
{
    public interface NotesSession
    {
        string CommonUserName { get; }

        bool ConvertMime { set; }

        string UserName { get; }

        NotesStream CreateStream();

        NotesDbDirectory GetDbDirectory(string server);

        void Initialize(string password);
    }

    public interface NotesDbDirectory
    {
        NotesDatabase OpenMailDatabase();
    }

    public interface NotesDatabase
    {
        bool IsOpen { get; }

        object[] Views { get; }

        NotesDocument CreateDocument();

        NotesDocument GetDocumentByUNID(string unid);

        NotesView GetView(string name);

        void Open();
    }

    public interface NotesView
    {
        NotesDocument GetLastDocument();

        NotesDocument GetPrevDocument(NotesDocument document);
    }

    public interface NotesDocument : IDocument
    {
    }

    public interface NotesItem : IItem
    {
        IT_TYPE type { get; }

        object Values { get; }
    }

    public interface IRichTextItem
    {
        object[] EmbeddedObjects { get; }

        void AddNewLine(int count, bool newParagraph);

        void AppendRTItem(NotesRichTextItem item);

        void AppendText(string text);

        void CopyItemToDocument(NotesDocument document, string name);

        NotesEmbeddedObject EmbedObject(EMBED_TYPE type, string className, string source, string name);

        void Remove();
    }

    public interface NotesRichTextItem : IRichTextItem
    {
    }

    public interface NotesEmbeddedObject
    {
        EMBED_TYPE type { get; }

        void ExtractFile(string path);

        void Remove();
    }

    public interface NotesMIMEEntity
    {
        string ContentAsText { get; }

        string ContentSubType { get; }

        string ContentType { get; }

        NotesMIMEEntity GetFirstChildEntity();

        NotesMIMEEntity GetNextSibling();

        void SetContentFromText(NotesStream stream, string contentType, MIME_ENCODING encoding);
    }

    public interface NotesStream : INotesStream
    {
    }

    public enum IT_TYPE
    {
        ATTACHMENT,
    }

    public enum MIME_ENCODING
    {
        ENC_NONE,
    }
}
