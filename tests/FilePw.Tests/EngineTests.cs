/*
 * Drives FPMain's set, change and remove on a docx, a PDF and a ZIP through one shared sequence.
 * After each step it checks the reported state, and it checks that the file really opens with the
 * expected password through OfficeCrypto, PdfSharp or DotNetZip. Each FPMain call returns a string
 * array: the first item is a return code, and the second item is the message when there is one.
 * The last two tests change static settings in GConVal.conVal and reload the config in finally, so
 * later tests see the loaded settings again.
 */
using System.IO;
using System.Linq;
using Ionic.Zip;
using PdfSharp.Pdf.IO;
using Xunit;

namespace FilePw.Tests
{
    /// <summary>
    /// Sets, changes and removals through FPMain, each file checked again afterwards and opened
    /// with its password.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// The codes are compared as strings because FPMain returns string arrays.
        /// </summary>
        static readonly string Protect = FPMain.RET_PROTECT.ToString(), Unprotect = FPMain.RET_UNPROTECT.ToString(),
            Success = FPMain.RET_SET_SUCCESS.ToString();

        /// <summary>
        /// Runs check, set, refused set, wrong change, change, remove and repeated remove in that
        /// order, each step depending on the file state the previous one left. opensWith receives
        /// the password the file should now open with, or null once it should be plain.
        /// </summary>
        static void SetChangeRemove(string path, System.Action<string> opensWith)
        {
            Assert.Equal(Unprotect, FPMain.CheckPassword(path)[0]);
            Assert.Equal(Success, FPMain.SetPassword(path, "first-pw")[0]);
            Assert.Equal(Protect, FPMain.CheckPassword(path)[0]);
            opensWith("first-pw");

            // A second set is refused: the file already has a password.
            Assert.Equal(FPMain.RET_ALREADY_SET.ToString(), FPMain.SetPassword(path, "other")[0]);
            // A wrong old password gives RET_ERROR with the CLS_ALL_MSG_CHG_WRONGPW message. The
            // file keeps first-pw, which the next change relies on.
            string[] wrong = FPMain.ChangePassword(path, "not-it", "second-pw");
            Assert.Equal(FPMain.RET_ERROR.ToString(), wrong[0]);
            Assert.Equal(MultiCommon.CultureControl.GetResString("CLS_ALL_MSG_CHG_WRONGPW"), wrong[1]);

            Assert.Equal(Success, FPMain.ChangePassword(path, "first-pw", "second-pw")[0]);
            Assert.Equal(Protect, FPMain.CheckPassword(path)[0]);
            opensWith("second-pw");

            // A null new password removes protection. Repeating the removal fails because the file
            // no longer has a password.
            Assert.Equal(Success, FPMain.ChangePassword(path, "second-pw", null)[0]);
            Assert.Equal(Unprotect, FPMain.CheckPassword(path)[0]);
            opensWith(null);
            Assert.Equal(FPMain.RET_ERROR.ToString(), FPMain.ChangePassword(path, "second-pw", null)[0]);
        }

        [Fact]
        public void Docx()
        {
            string path = TestFiles.Docx(Path.Combine(TestFiles.NewDir(), "a.docx"), "body text");
            byte[] original = File.ReadAllBytes(path);
            // Decrypting with the password must give back the exact original bytes. Once the
            // password is removed, the file itself must equal the original bytes.
            SetChangeRemove(path, pw => Assert.Equal(original,
                pw == null ? File.ReadAllBytes(path) : OfficeCrypto.Decrypt(path, pw)));
        }

        [Fact]
        public void Pdf()
        {
            string path = TestFiles.Pdf(Path.Combine(TestFiles.NewDir(), "a.pdf"));
            SetChangeRemove(path, pw =>
            {
                // PdfSharp opens the file in Import mode, with the password when one is expected,
                // and the single page must be readable either way.
                using (var doc = pw == null ? PdfReader.Open(path, PdfDocumentOpenMode.Import) : PdfReader.Open(path, pw, PdfDocumentOpenMode.Import))
                    Assert.Equal(1, doc.PageCount);
            });
        }

        [Fact]
        public void Zip()
        {
            string path = TestFiles.Zip(Path.Combine(TestFiles.NewDir(), "a.zip"), "dir/a.txt", "alpha", "b.txt", "beta");
            SetChangeRemove(path, pw =>
            {
                using (ZipFile zip = ZipFile.Read(path))
                using (MemoryStream ms = new MemoryStream())
                {
                    ZipEntry e = zip["dir/a.txt"];
                    // Each entry's encryption flag must match whether a password is expected.
                    Assert.Equal(pw != null, e.UsesEncryption);
                    if (pw == null) e.Extract(ms); else e.ExtractWithPassword(ms, pw);
                    Assert.Equal("alpha", System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                }
            });
        }

        [Fact]
        public void BackupFollowsTheSetting()
        {
            string dir = TestFiles.NewDir();
            string path = TestFiles.Zip(Path.Combine(dir, "a.zip"), "a.txt", "alpha");
            byte[] original = File.ReadAllBytes(path);
            try
            {
                // With backups on, the original bytes are kept at ".fbk01". With backups off, the
                // removal adds no further copy, so only the archive and that one backup remain.
                GConVal.conVal.BackupMode = true;
                Assert.Equal(Success, FPMain.SetPassword(path, "pw")[0]);
                Assert.Equal(original, File.ReadAllBytes(path + ".fbk01"));
                GConVal.conVal.BackupMode = false;
                Assert.Equal(Success, FPMain.ChangePassword(path, "pw", null)[0]);
                Assert.Equal(new[] { "a.zip", "a.zip.fbk01" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                TestFiles.LoadConfig();
            }
        }

        [Fact]
        public void OfficeAutomationEndsAsCannotProcessWithoutOffice()
        {
            try
            {
                // Turning UseFastCheck off sends checks and sets through Office automation.
                // Without Office, each call, including the one on a workbook path, must end as
                // RET_CANT_PROSESS.
                GConVal.conVal.UseFastCheck = false;
                FPMain.InitComObj();
                string path = TestFiles.Docx(Path.Combine(TestFiles.NewDir(), "a.docx"));
                Assert.Equal(FPMain.RET_CANT_PROSESS.ToString(), FPMain.CheckPassword(path)[0]);
                Assert.Equal(FPMain.RET_CANT_PROSESS.ToString(), FPMain.SetPassword(path, "pw")[0]);
                Assert.Equal(FPMain.RET_CANT_PROSESS.ToString(), FPMain.CheckPassword(Path.ChangeExtension(path, ".xlsx"))[0]);
            }
            finally
            {
                // Releases whatever InitComObj set up before the config is reloaded.
                FPMain.DestroyComObj();
                TestFiles.LoadConfig();
            }
        }
    }
}
