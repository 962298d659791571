/*
 * Checks the password spec parser, the per-file length limit and the generator with fixed inputs.
 */
using Xunit;

namespace FilePw.Tests
{
    public class GeneratorTests
    {
        [Fact]
        public void SpecLengthAndClasses()
        {
            // An empty spec gives the defaults of length 16 and classes ULD.
            Assert.True(PasswordGenerator.TryParseSpec("", out int len, out string classes));
            Assert.Equal(16, len);
            Assert.Equal("ULD", classes);
            // The class letters come back upper-cased and in the fixed order L, D, S, whatever
            // order they were typed in.
            Assert.True(PasswordGenerator.TryParseSpec("24sdl", out len, out classes));
            Assert.Equal(24, len);
            Assert.Equal("LDS", classes);
            // Lengths 7 and 65 are both rejected, and so is an unknown class letter such as X.
            Assert.False(PasswordGenerator.TryParseSpec("7", out len, out classes));
            Assert.False(PasswordGenerator.TryParseSpec("65", out len, out classes));
            Assert.False(PasswordGenerator.TryParseSpec("16X", out len, out classes));

            // The binary Office formats take at most 15 characters.
            Assert.Equal(15, PasswordGenerator.LengthFor("C:\\a.xls", 20));
            // A newer file format keeps the requested length of 20.
            Assert.Equal(20, PasswordGenerator.LengthFor("C:\\a.xlsx", 20));

            // With four classes in only 8 characters, the four pattern checks expect at least one
            // character from each class.
            string pw = PasswordGenerator.Generate(8, "ULDS");
            Assert.Equal(8, pw.Length);
            Assert.Matches("[A-Z]", pw);
            Assert.Matches("[a-z]", pw);
            Assert.Matches("[0-9]", pw);
            Assert.Matches("[^A-Za-z0-9]", pw);
        }
    }
}
