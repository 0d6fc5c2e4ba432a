// Plain unit cases of the gateway's helper classes: the wire buffer, the string scan and the
// per-connection command list.
using Studio.ADOServer;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Gateway.Tests
{
    public class BufferTests
    {
        /// <summary>
        /// The lengths sit at the signed 16-bit maximum, above it, and at the unsigned 16-bit
        /// maximum. Reading back 7 right after the string shows that the string took exactly its
        /// own bytes and left the next value aligned.
        /// </summary>
        [Theory]
        [InlineData(32767)]
        [InlineData(40000)]
        [InlineData(65535)]
        public void LongStringReadsBackWithTheNextValue(int length)
        {
            StBuffer buffer = new StBuffer();
            buffer.AddValue(new string('x', length));
            buffer.AddValue(7);
            Assert.Equal(new string('x', length), buffer.GetValue());
            Assert.Equal(7, buffer.GetValue());
        }

        /// <summary>
        /// Each case expects the index of the last digit: in "ab12cd" it is '2' at index 3, in
        /// "5ab" it is '5' at 0, and "abc" has none, giving -1.
        /// </summary>
        [Theory]
        [InlineData("ab12cd", 3)]
        [InlineData("5ab", 0)]
        [InlineData("abc", -1)]
        public void FindLastNumberGivesTheLastDigit(string text, int index)
        {
            Assert.Equal(index, StringExtensions.findLastNumber(text));
        }

        [Fact]
        public void EachCallerGetsItsOwnCommandList()
        {
            CommandInformation info = new CommandInformation();
            // The list is taken before the add. It stays empty afterwards, so getCommands hands
            // out a separate list and not the live one.
            var before = info.getCommands();
            info.addDatabaseCommand(new cmdInfoItem { text = "SELECT 1" });
            Assert.Single(info.getCommands());
            Assert.Empty(before);
        }
    }
}
