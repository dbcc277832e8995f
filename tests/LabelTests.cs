/*
 * Checks the static text helpers that turn tags, control characters and code names into readable
 * report labels.
 */
using Xunit;

namespace LastThreeHits.Tests
{
    public class LabelTests
    {
        [Fact]
        public void StripTagsDropsTagsAndHidesAnUnclosedOne()
        {
            Assert.Equal("Ana died", Plugin.StripTags("<color=#FF4040>Ana</color> died"));
            // A stray closing bracket is dropped as well, while an opening one with no close hides
            // everything after it.
            Assert.Equal("a b", Plugin.StripTags("a> b"));
            Assert.Equal("shown ", Plugin.StripTags("shown <hidden"));
        }

        [Fact]
        public void CleanLabelDropsTagsAndControlsAndCapsAtNinetySixVisibleCharacters()
        {
            Assert.Equal("Unknown source", Plugin.CleanLabel(" \t"));
            Assert.Equal("Unknown source", Plugin.CleanLabel("<b></b>"));
            Assert.Equal("Lemurian", Plugin.CleanLabel(" <b>Lem\nurian</b> "));
            // The 94 letters plus two spaces reach the 96-character cap, so yyy is cut off and the
            // trailing spaces are trimmed.
            Assert.Equal(new string('x', 94), Plugin.CleanLabel(new string('x', 94) + "  yyy"));
        }

        [Fact]
        public void SplitNameBreaksWordsAtCaseAndUnderscores()
        {
            Assert.Equal("Fire Ball2 Big", Plugin.SplitName("FireBall2Big"));
            Assert.Equal("Stronger Burn", Plugin.SplitName("_Stronger_Burn"));
            Assert.Equal("HTTPServer", Plugin.SplitName("HTTPServer"));
        }
    }
}
