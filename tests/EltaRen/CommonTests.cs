using EltaRen;
using Xunit;

namespace Tests.EltaRen
{
    public class CommonTests
    {
        [Fact]
        public void EncodeEscapesPercentAndControlCharsAndDecodeRestoresThem()
        {
            string text = "50% off\r\n\ttab\u0001 中文";
            string encoded = Common.Encode(text);
            // Percent and control characters become % plus four hex digits of their code: % (0x25)
            // gives %0025, \r gives %000d. Other text stays.
            Assert.Equal("50%0025 off%000d%000a%0009tab%0001 中文", encoded);
            Assert.Equal(text, Common.Decode(encoded));
        }

        [Theory]
        [InlineData("a*c?", "abbcd", true)]
        [InlineData("a?c", "ac", false)]
        [InlineData("*.exe", "notepad.exe.txt", false)]
        [InlineData("*b?d*", "xxabcbcdyy", true)]
        [InlineData("*b?d*", "xxabcbyy", false)]
        [InlineData("*o?o*", "oxxo", false)]
        [InlineData("*aba?a*", "abaabaaa", true)]
        [InlineData("abc", null, false)]
        public void StringWildcardMatchTakesQuestionMarkForOneCharAndStarForAnyRun(string pattern, string text, bool expected)
        {
            Assert.Equal(expected, Common.StringWildcardMatch(pattern, text));
        }
    }
}
