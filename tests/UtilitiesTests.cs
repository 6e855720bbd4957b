using System;
using Xunit;

namespace KePubReaderControl.Tests
{
    public class UtilitiesTests
    {
        [Theory]
        [InlineData("ab cd", 1, 0)]   // inside a word: that word's start
        [InlineData("ab cd", 2, 3)]   // on a separator: the next word's start
        [InlineData("ab  ", 3, 0)]    // only separators follow: the word before
        [InlineData("ab\n\ncd", 2, 4)] // newlines are separators too
        [InlineData("ab\n", 2, 0)]
        [InlineData("   ", 1, -1)]    // separators only: no word
        [InlineData("ab cd", 99, 3)]  // past the end: the last character's word
        [InlineData("ab cd", -5, 0)]  // before the start: the first word
        public void GetWordStart_FindsTheWordAtOrAfterTheIndex(string text, int index, int expected)
        {
            Assert.Equal(expected, Utilities.GetWordStart(text, index));
        }

        [Fact]
        public void GetNextWord_WalksWordByWordAndReportsWhereItStopped()
        {
            const string text = "  one\ttwo";
            Assert.True(Utilities.GetNextWord(text, 0, out var start, out var end, out var next));
            Assert.Equal((2, 4, 5), (start, end, next));
            Assert.True(Utilities.GetNextWord(text, next, out start, out end, out next));
            Assert.Equal((6, 8, 9), (start, end, next));

            Assert.False(Utilities.GetNextWord(text, next, out start, out end, out next));
            Assert.Equal((-1, -1, 9), (start, end, next));
            Assert.False(Utilities.GetNextWord("one  ", 3, out start, out end, out next));
            Assert.Equal((-1, -1, 5), (start, end, next));
        }

        [Theory]
        [InlineData(0x0000FF, "FF0000")]
        [InlineData(0x123456, "563412")]
        public void TranslateColorValueToRGB_ReadsBlueGreenRed(int value, string rgb)
        {
            Assert.Equal(rgb, Utilities.TranslateColorValueToRGB(value));
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(0x1000000)]
        public void TranslateColorValueToRGB_RefusesValuesBeyondThreeBytes(int value)
        {
            Assert.Throws<ArgumentException>(() => Utilities.TranslateColorValueToRGB(value));
        }
    }
}
