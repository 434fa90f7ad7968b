using System;

namespace WebBrowserPlugin
{
    static class HtmlElementHelper
    {
        // Fields, not constants: IServiceProvider.QueryService takes them by ref.
        public static Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
        public static Guid IID_IWebBrowser2 = new Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E");
    }
}
