// Stand-in, off Windows only, for Internet Explorer's HTML document COM types (mshtml), which come
// with Windows' Internet Explorer and no package serves: plain declarations of the members that
// IExplorerControl.cs calls, compiled into WebBrowserPlugin.dll when the build is not on Windows
// (there the build references the registered Microsoft HTML Object Library), with none of the type
// library's GUIDs or dispatch ids.
namespace mshtml
{
    public interface IHTMLWindow2
    {
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }

        string cookie { get; set; }

        string title { get; }

        IHTMLElement createElement(string eTag);
    }

    public interface IHTMLElement
    {
        string id { set; }

        string outerHTML { get; }

        IHTMLElement parentElement { get; }

        void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
    }

    public interface IHTMLElement2
    {
        int scrollLeft { get; set; }

        int scrollTop { get; set; }
    }

    public interface IHTMLScriptElement
    {
        string text { set; }

        string type { set; }
    }

    public interface IHTMLInputElement
    {
        string value { get; }
    }

    public interface IHTMLDOMNode
    {
        IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
    }
}
