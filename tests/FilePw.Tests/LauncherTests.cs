/*
 * Checks the launcher helpers that rebuild a command line from an argument array and copy a stream
 * without splitting a UTF-8 character.
 */
using System.IO;
using System.Text;
using Launcher = DRAVOLIX.CmdLauncher.Program;
using Xunit;

namespace FilePw.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// A plain argument stays unquoted. One with a space is quoted, and its trailing backslash
        /// is doubled before the closing quote. An empty argument becomes "", and an embedded quote
        /// is escaped after its backslashes are doubled.
        /// </summary>
        [Theory]
        [InlineData(new[] { "/c:D:\\data" }, "/c:D:\\data")]
        [InlineData(new[] { "/c:C:\\my dir\\", "" }, "\"/c:C:\\my dir\\\\\" \"\"")]
        [InlineData(new[] { "a\\\"b" }, "\"a\\\\\\\"b\"")]
        public void JoinArgumentsQuotesByTheRuntimeRules(string[] args, string expected)
        {
            Assert.Equal(expected, Launcher.JoinArguments(args));
        }

        [Fact]
        public void CopyHoldsBackASplitUtf8Character()
        {
            // "ab€" is 5 bytes: two ASCII bytes plus three for the euro sign. A cut at 4 leaves a
            // partial sequence, so only 2 bytes are complete.
            byte[] euro = Encoding.UTF8.GetBytes("ab€");
            Assert.Equal(2, Launcher.CompleteUtf8Length(euro, 4));
            Assert.Equal(5, Launcher.CompleteUtf8Length(euro, 5));

            var to = new MemoryStream();
            Launcher.Copy(new MemoryStream(euro), to, true);
            Assert.Equal("ab€", Encoding.UTF8.GetString(to.ToArray()));
        }
    }
}
