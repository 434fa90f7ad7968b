using System;
using System.CodeDom.Compiler;
using System.IO;
using EltaRen;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Recording
{
    /// <summary>
    /// A support module loaded as configured ones are, through 006's SupportDotNetModule, over a
    /// page held in memory: html(1) > body(2) > ul(3) > li(4), li(5). Its selector field "page"
    /// holds an element's number, which is also its cache id.
    /// </summary>
    internal static class PageModule
    {
        private const string Source = @"
using System;
using System.Text.RegularExpressions;
namespace EltaRen
{
    interface IEltaRenSupport { }
}
namespace Page
{
    public class Support : EltaRen.IEltaRenSupport
    {
        private static readonly string[] Parents = { """", """", ""1"", ""2"", ""3"", ""3"" };
        private static readonly string[] Tags = { """", ""html"", ""body"", ""ul"", ""li"", ""li"" };

        public string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector)
        {
            string id = Regex.Match(szSelector, @""""""page"""":""""(\d)"""""").Groups[1].Value;
            return id != """" && int.Parse(id) < Tags.Length ? id : null;
        }
        public string GetElementSelector(IntPtr hWnd, string szCacheId) { return ""{\""page\"":\"""" + szCacheId + ""\""}""; }
        public string GetElementParentId(IntPtr hWnd, string szCacheId) { return Parents[int.Parse(szCacheId)]; }
        public string GetElementChildren(IntPtr hWnd, string szCacheId)
        {
            string ids = """";
            for (int i = 1; i < Parents.Length; i++)
                if (Parents[i] == szCacheId) ids += (ids == """" ? """" : "","") + ""\"""" + i + ""\"""";
            return ""{\""children\"":["" + ids + ""]}"";
        }
        public string GetElementNodeName(IntPtr hWnd, string szCacheId) { return ""{\""name\"":\"""" + Tags[int.Parse(szCacheId)] + ""\""}""; }
        public string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll) { return ""{\""tag\"":\"""" + Tags[int.Parse(szCacheId)] + ""\""}""; }
        public bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2) { return szCacheId1 == szCacheId2; }
    }
}";

        private static readonly Lazy<SupportModule> Module = new Lazy<SupportModule>(() =>
        {
            string dll = Path.Combine(Path.GetTempPath(), "page-" + Guid.NewGuid() + ".dll");
            var parameters = new CompilerParameters { OutputAssembly = dll };
            parameters.ReferencedAssemblies.Add("System.dll");
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, Source);
            Assert.False(built.Errors.HasErrors);
            return new SupportDotNetModule(new[] { "PageWindow" }, new string[0], "page", "page", "page", dll);
        });

        /// <summary>The element of that number, found by its selector.</summary>
        public static ServerPlugins.SupportObject Element(int number)
        {
            return new ServerPlugins.SupportObject(Module.Value, IntPtr.Zero, Selector(number));
        }

        public static JObject Selector(int number)
        {
            return new JObject { ["page"] = number.ToString() };
        }
    }
}
