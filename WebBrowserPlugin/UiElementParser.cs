using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    /// <summary>
    /// An element's selector (JSON). Its "html" part tells the browser extension which element to
    /// find: an object with tagName, attrMap and index, or an array of steps from the outermost
    /// element inwards, each with its tag, its attributes and an optional 0-based idx.
    /// </summary>
    class UiElementParser
    {
        private readonly JToken _html;

        public UiElementParser(string selectorJson)
        {
            _html = JObject.Parse(selectorJson)["html"];
        }

        /// <summary>The same token on every call, or null when the selector has no "html" part.</summary>
        public JToken GetHtmlToken()
        {
            return _html;
        }
    }
}
