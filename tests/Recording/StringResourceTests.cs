using WpfGui;
using Xunit;

namespace Tests.Recording
{
    public class StringResourceTests
    {
        [Fact]
        public void StringsComeFromTheLanguagesFileElseFromTheDefault()
        {
            var strings = new StringResource();
            try
            {
                // SetLANG is static and shared by every instance, so the finally block puts
                // "en-us" back for other tests.
                StringResource.SetLANG("en-us");
                Assert.Equal("Esc Quit", strings.LoadStringResource("display/QuitTips", "退出"));
                Assert.Equal("Any region", strings.LoadStringResource("wpfgui/ImageAny", "任意区域"));
                Assert.Equal("none", strings.LoadStringResource("display/Missing", "none"));
                // A key with no section part finds nothing and answers the default.
                Assert.Equal("none", strings.LoadStringResource("display", "none"));
                StringResource.SetLANG("zh-cn");
                Assert.Equal("Esc 退出", strings.LoadStringResource("display/QuitTips", "退出"));
                StringResource.SetLANG("fr-fr");
                // An unknown language answers the given default.
                Assert.Equal("退出", strings.LoadStringResource("display/QuitTips", "退出"));
            }
            finally
            {
                StringResource.SetLANG("en-us");
            }
        }
    }
}
