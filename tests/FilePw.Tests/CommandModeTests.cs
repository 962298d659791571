using System.IO;
using Xunit;

namespace FilePw.Tests
{
    public class CommandModeTests
    {
        [Fact]
        public void CheckLogsProtectedAndUnprotectedFiles()
        {
            string dir = TestFiles.NewDir();
            TestFiles.Docx(Path.Combine(dir, "open.docx"));
            File.WriteAllBytes(Path.Combine(dir, "locked.docx"), OfficeCrypto.Encrypt(File.ReadAllBytes(TestFiles.Docx(Path.Combine(dir, "x.tmp"))), "pw"));
            File.Delete(Path.Combine(dir, "x.tmp"));
            TestFiles.Pdf(Path.Combine(dir, "plain.pdf"));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a target");
            string log = Path.Combine(dir, "..", Path.GetFileName(dir) + ".log");

            int rc = Isolated.Command("/c:" + dir, "/l:" + log, "/sm");

            Assert.Equal(0, rc);
            string text = File.ReadAllText(log);
            Assert.Contains("PR," + Path.Combine(dir, "locked.docx"), text);
            Assert.Contains("UP," + Path.Combine(dir, "open.docx"), text);
            Assert.Contains("UP," + Path.Combine(dir, "plain.pdf"), text);
        }

        [Fact]
        public void UnlicensedCopyStopsAtTheLicenceGate()
        {
            string dir = TestFiles.NewDir();
            Assert.Equal(-14, Isolated.Start(false, "/c:" + dir, "/sm"));
        }
    }
}
