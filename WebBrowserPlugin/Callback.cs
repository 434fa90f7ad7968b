using System;

namespace WebBrowserPlugin
{
    /// <summary>A pending request's handler, kept under the request's uuid.</summary>
    class Callback
    {
        public string key;
        public EventHandler handler;

        public Callback(string key, EventHandler handler)
        {
            this.key = key;
            this.handler = handler;
        }
    }
}
