using EltaRen;
using Xunit;

namespace Tests.EltaRen
{
    public class DesktopUtilsTests
    {
        [Fact]
        public void RolesTravelThroughSelectorsAsNamesAndComeBack()
        {
            Assert.Equal("ROLE_SYSTEM_TABLE", DesktopUtils.Role2String((int)AccRoles.ROLE_SYSTEM_TABLE));
            Assert.Equal((int)AccRoles.ROLE_SYSTEM_TABLE, DesktopUtils.String2Role("ROLE_SYSTEM_TABLE"));
            // Numbers with no role name pass through as digits both ways; unknown names pass
            // through unchanged.
            Assert.Equal("999", DesktopUtils.Role2String(999));
            Assert.Equal(999, DesktopUtils.String2Role("999"));
            Assert.Equal("custom role", DesktopUtils.Role2String("custom role"));
            Assert.Equal("custom role", DesktopUtils.String2Role("custom role"));
        }
    }
}
