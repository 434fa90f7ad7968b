using System;
using System.CodeDom.Compiler;
using System.IO;
using EltaRen;
using Microsoft.CSharp;
using Xunit;

namespace Tests.EltaRen
{
    public class SupportDotNetModuleTests
    {
        /// <summary>
        /// A support module as the browser parts ship one: its own assembly, declaring the interface
        /// IEltaRenSupport itself, with one public class implementing it.
        /// </summary>
        private const string ModuleSource = @"
using System;
namespace EltaRen
{
    interface IEltaRenSupport { string GetElementSelector(IntPtr hWnd, string szCacheId); }
}
namespace Sample
{
    public class Helper { }
    public class Support : EltaRen.IEltaRenSupport
    {
        public string GetElementSelector(IntPtr hWnd, string szCacheId) { return hWnd + ""/"" + szCacheId; }
    }
}";

        [Fact]
        public void FindsTheModuleByItsInterfaceNameAndHandsCallsOnToIt()
        {
            string dll = Path.Combine(Path.GetTempPath(), "support-" + Guid.NewGuid() + ".dll");
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = dll }, ModuleSource);
            Assert.False(built.Errors.HasErrors);

            SupportDotNetModule module = new SupportDotNetModule(new[] { "MozillaWindowClass" }, new string[0], "firefox", "web", "sample", dll);
            Assert.Equal("42/7", module.GetElementSelector(new IntPtr(42), "7"));
            Assert.True(module.IsSameElement(new IntPtr(42), "7", "7"));
        }
    }
}
