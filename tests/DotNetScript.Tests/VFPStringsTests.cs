/*
 * Checks the string helpers' counting of separated words, taking a word by its number, and finding
 * or counting a character.
 */
using SybeLix;
using Xunit;

namespace DotNetScript.Tests
{
    public class VFPStringsTests
    {
        [Fact]
        public void WordsAreCountedAndTaken()
        {
            // The trailing separator leaves an empty third word, so "a;b;" counts 3.
            Assert.Equal(3, VFPStrings.GetWordCount("a;b;", ';'));
            Assert.Equal("a", VFPStrings.GetWordNum("a;bc;d", 1, ';'));
            Assert.Equal("bc", VFPStrings.GetWordNum("a;bc;d", 2, ';'));
            Assert.Equal("d", VFPStrings.GetWordNum("a;bc;d", 3, ';'));
        }

        [Fact]
        public void AtAndOccursFindTheCharacter()
        {
            // Positions are 1-based: the second ';' in "a;b;c" is at 4, and a missing third
            // occurrence gives 0.
            Assert.Equal(4, VFPStrings.At(";", "a;b;c", 2));
            Assert.Equal(0, VFPStrings.At(";", "a;b;c", 3));
            Assert.Equal(2, VFPStrings.Occurs(';', "a;b;c"));
        }
    }
}
