using System.Threading.Tasks;
using System.Windows;
using EltaRen;
using UIRobotCore;
using Xunit;

namespace Tests.UIRobotCore
{
    public class ElementUtilsTests
    {
        [Fact]
        public void TextMatchPositionCountsOccurrencesAcrossTextsWithoutOverlap()
        {
            int occurrence = 0;
            // In "aaaa" the non-overlapping matches are at 0 and 2. The third is not there, so -1
            // is answered and the count of 2 carries into the next text.
            Assert.Equal(-1, ElementUtils.TextMatchPosition("aaaa", "aa", Common.TextMatchRule.instr, ref occurrence, 3).pos);
            Assert.Equal(2, occurrence);

            // "xaay" adds a match at 1, which is the third overall: pos 1, len 2.
            Range third = ElementUtils.TextMatchPosition("xaay", "aa", Common.TextMatchRule.instr, ref occurrence, 3);
            Assert.Equal(3, occurrence);
            Assert.Equal((1, 2), (third.pos, third.len));

            occurrence = 0;
            // The regex ignores case. "ORDER 345" is the second match, at 10 with length 9.
            Range regex = ElementUtils.TextMatchPosition("Order 12, ORDER 345", "order \\d+", Common.TextMatchRule.regex, ref occurrence, 2);
            Assert.Equal((10, 9), (regex.pos, regex.len));
        }

        [Fact]
        public void AnEmptyTextEndsTheSearchWithEveryIndexAsAnOccurrence()
        {
            int occurrence = 0;
            // "" matches at every index of "ab", three in all, and occurrence 0 is never reached.
            // The task's timeout turns a hang into a failure.
            Task<Range> search = Task.Run(() => ElementUtils.TextMatchPosition("ab", "", Common.TextMatchRule.instr, ref occurrence, 0));
            Assert.True(search.Wait(5000), "the search never ended");
            Assert.Equal((-1, 3), (search.Result.pos, occurrence));
        }

        [Fact]
        public void CalcPointOffsetTakesTheNamedCornerOrTheCentreAndAddsTheOffsets()
        {
            // In whole numbers: 10.7 counts as 10, and halves of 5 and 9 as 2 and 4, giving (12,
            // 24).
            Assert.Equal(new Point(12, 24), ElementUtils.CalcPointOffset(new Rect(10.7, 20, 5, 9), new OptionalArgs(null)));
            Rect rect = new Rect(10, 20, 40, 30);
            // TopRight is (50, 20), and adding (-3, 4) gives (47, 24).
            Assert.Equal(new Point(47, 24), ElementUtils.CalcPointOffset(rect, new OptionalArgs("{\"sCursorPosition\":\"TopRight\",\"iCursorOffsetX\":-3,\"iCursorOffsetY\":4}")));
            Assert.Equal(new Point(10, 50), ElementUtils.CalcPointOffset(rect, new OptionalArgs("{\"sCursorPosition\":\"BottomLeft\"}")));
        }
    }
}
