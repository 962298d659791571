/*
 * Runs the command-line entry through Isolated once per job: check, set, change, remove, generated
 * passwords with ledger export, exclusion, secret and label scans, diff and macro reports, mail,
 * and the launcher. Each test then asserts the exit code and the log lines or output files left
 * behind. Every test gets a fresh folder from TestFiles.NewDir. The log and list files are written
 * next to that folder, not inside it, so they stay outside what /c: scans. Log lines begin with a
 * result code, such as "UP,", "PR,", "SC,", "--:" or "ER:", followed by the path. Most assertions
 * match whole lines, so changing that layout breaks them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Alsarex.Shared;
using Xunit;

namespace FilePw.Tests
{
    /// <summary>
    /// One run of DRAVOLIX.exe's start per command-mode job, behind the licence gate.
    /// </summary>
    public class CommandModeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and log
        /// path.
        /// </summary>
        readonly string dir = TestFiles.NewDir();
        readonly string log;

        public CommandModeTests()
        {
            // The log sits beside the folder, not in it: for a folder /tmp/t1 it is /tmp/t1.log. A
            // scan of the folder therefore never meets it.
            log = Path.Combine(Path.GetDirectoryName(dir), Path.GetFileName(dir) + ".log");
        }

        /// <summary>
        /// Creates any missing parent folders, so nested names such as "skip/inner.docx" or
        /// "out/state.csv" can be written directly.
        /// </summary>
        string File_(string name)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        string Docx(string name, string text = "hello")
        {
            return TestFiles.Docx(File_(name), text);
        }

        /// <summary>
        /// Builds a plain docx under a temporary ".tmp" name, writes its encrypted bytes under the
        /// real name, then deletes the temporary file. Only the locked copy stays in the folder.
        /// </summary>
        string Locked(string name, string password)
        {
            string path = File_(name);
            string plain = TestFiles.Docx(path + ".tmp");
            File.WriteAllBytes(path, OfficeCrypto.Encrypt(File.ReadAllBytes(plain), password));
            File.Delete(plain);
            return path;
        }

        /// <summary>
        /// The list goes beside the folder, with the name appended to the folder's own name:
        /// "set.txt" for /tmp/t1 gives /tmp/t1set.txt. Each argument becomes one line, written in
        /// Shift_JIS.
        /// </summary>
        string List(string name, params string[] lines)
        {
            string path = Path.Combine(Path.GetDirectoryName(dir), Path.GetFileName(dir) + name);
            File.WriteAllLines(path, lines, Encoding.GetEncoding("shift_jis"));
            return path;
        }

        string[] Log()
        {
            return File.ReadAllLines(log);
        }

        /// <summary>
        /// Gives the first code FastCheck reports for a Word file. After a removal it is "-2", the
        /// same code an unencrypted docx gets.
        /// </summary>
        static string State(string path)
        {
            return FastCheck.Check(path, "WORD")[0];
        }

        [Fact]
        public void CheckLogsProtectedAndUnprotectedFiles()
        {
            string open = Docx("open.docx"), locked = Locked("locked.docx", "pw");
            string pdf = TestFiles.Pdf(File_("plain.pdf"));
            File.WriteAllText(File_("notes.txt"), "not a target");

            Assert.Equal(0, Isolated.Command("/c:" + dir, "/l:" + log, "/sm", "/csv"));
            string[] lines = Log();
            Assert.Contains("PR," + locked, lines);
            Assert.Contains("UP," + open, lines);
            Assert.Contains("UP," + pdf, lines);
            string[] csv = File.ReadAllLines(Path.ChangeExtension(log, ".csv"));
            Assert.Equal("\"Result\",\"Detail\",\"Path\"", csv[0]);
            Assert.Contains("\"PR\",\"\",\"" + locked + "\"", csv);
        }

        [Fact]
        public void UnprotectedFilesGiveExitCodeFourWithEu()
        {
            Docx("open.docx");
            // The run in the test above, without /eu, exits 0 over an unprotected file. Adding /eu
            // turns the same result into exit code 4.
            Assert.Equal(4, Isolated.Command("/c:" + dir, "/l:" + log, "/sm", "/eu"));
        }

        [Fact]
        public void UnlicensedCopyStopsAtTheLicenceGate()
        {
            // The false argument runs without a licence. The run ends with -14 and never reaches
            // the check job.
            Assert.Equal(-14, Isolated.Start(false, "/c:" + dir, "/sm"));
        }

        [Fact]
        public void SetFromAList()
        {
            string a = Docx("a.docx"), b = Locked("b.docx", "old");
            // Each line is "path,password". The third line names a file that is never created.
            string list = List("set.txt", a + ",newpw", b + ",newpw", File_("missing.docx") + ",x");

            // Exit code 0 although one entry is skipped and one fails: outcomes for each file go
            // to the log, not to the exit code.
            Assert.Equal(0, Isolated.Command("/s:" + list, "/l:" + log, "/sm"));
            Assert.True(OfficeCrypto.VerifyPassword(a, "newpw"));
            Assert.True(File.Exists(a + ".fbk01"));
            string[] lines = Log();
            Assert.Contains("SC," + a, lines);
            // b already has a password, so its set is refused and logged with a "--:" prefix. The
            // missing file is logged with "ER:".
            Assert.Contains(lines, l => l.StartsWith("--:") && l.EndsWith(b));
            Assert.Contains(lines, l => l.StartsWith("ER:") && l.EndsWith("missing.docx"));
        }

        [Fact]
        public void ChangeAndRemoveFromLists()
        {
            string a = Locked("a.docx", "old"), b = Locked("b.docx", "old");
            // Change lines are "path,old,new". b's old password is wrong, so b keeps "old". /b:OFF
            // turns off backups, so no .fbk01 appears for a.
            Assert.Equal(0, Isolated.Command("/cp:" + List("cp.txt", a + ",old,new", b + ",wrong,new"), "/l:" + log, "/sm", "/b:OFF"));
            Assert.True(OfficeCrypto.VerifyPassword(a, "new"));
            Assert.True(OfficeCrypto.VerifyPassword(b, "old"));
            Assert.Contains("SC," + a, Log());
            Assert.False(File.Exists(a + ".fbk01"));

            // Removal lines are "path,password". This run has no /b:OFF, so a backup copy is
            // written this time.
            Assert.Equal(0, Isolated.Command("/rp:" + List("rp.txt", a + ",new"), "/l:" + log, "/sm"));
            Assert.Equal("-2", State(a));
            Assert.True(File.Exists(a + ".fbk01"));
        }

        [Fact]
        public void RemoveOpensADocxThatOfficeEncrypted()
        {
            string a = File_("fixture.docx");
            // The fixture was encrypted by Office rather than by OfficeCrypto. Removing its
            // password must leave a plain package whose document.xml still holds the fixture's
            // text.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "office-protected.docx"), a);
            Assert.Equal(0, Isolated.Command("/rp:" + List("rp.txt", a + ",Fixture-Pw1"), "/l:" + log, "/sm", "/b:OFF"));
            Assert.Contains("SC," + a, Log());
            using (var z = System.IO.Compression.ZipFile.OpenRead(a))
            using (var r = new StreamReader(z.GetEntry("word/document.xml").Open()))
                Assert.Contains("Reference text", r.ReadToEnd());
        }

        [Fact]
        public void GeneratedPasswordsGoToTheLedgerAndExportToCsv()
        {
            string a = Docx("a.docx");
            string ledger = File_("pw.fpcpw");
            // The list line has only a path and no password, so the password comes from /gp:20UD
            // and is recorded in the ledger given by /pl:. The assertions below pin what that spec
            // yields: 20 characters drawn from A–Z and 0–9, with at least one of each.
            Assert.Equal(0, Isolated.Command("/s:" + List("set.txt", a), "/gp:20UD", "/pl:" + ledger, "/l:" + log, "/sm"));

            var rows = PasswordLedger.ReadAll(ledger, null, out string err, out int bad);
            Assert.Null(err);
            LedgerRow row = Assert.Single(rows);
            Assert.Equal("SC", row.Result);
            Assert.Equal(20, row.Password.Length);
            Assert.Matches("^[A-Z0-9]+$", row.Password);
            Assert.Matches("[A-Z]", row.Password);
            Assert.Matches("[0-9]", row.Password);
            Assert.True(OfficeCrypto.VerifyPassword(a, row.Password));

            string csv = File_("out.csv");
            // /pe: exports the ledger to the CSV named by /po:. The log must hold the
            // CLS_LEDGER_EXPORT_DONE text formatted with 1 and 0 for this single-row ledger.
            Assert.Equal(0, Isolated.Command("/pe:" + ledger, "/po:" + csv, "/l:" + log, "/sm"));
            string text = File.ReadAllText(csv);
            Assert.Contains(row.Password, text);
            Assert.Contains(string.Format(MultiCommon.CultureControl.GetResString("CLS_LEDGER_EXPORT_DONE"), 1, 0), File.ReadAllText(log));
        }

        [Fact]
        public void BadGenerationSpecAndExclusionAreRejected()
        {
            // Both runs end with -21: a generation spec of just "4", and an exclusion list split
            // by "|". The next test shows ";" is the accepted separator.
            Assert.Equal(-21, Isolated.Command("/s:" + List("set.txt", "x"), "/gp:4", "/pl:" + File_("l.fpcpw"), "/sm"));
            Assert.Equal(-21, Isolated.Command("/c:" + dir, "/x:a|b", "/sm"));
        }

        [Fact]
        public void ExclusionDropsAFolderAndAFile()
        {
            string kept = Docx("keep.docx");
            Docx("skip/inner.docx");
            Docx("drop.tmp.docx");
            // "skip" drops a whole subfolder, and "*.tmp.docx" drops a file by pattern. Only lines
            // naming this folder are compared, so other log lines do not matter.
            Assert.Equal(0, Isolated.Command("/c:" + dir, "/x:skip;*.tmp.docx", "/l:" + log, "/sm"));
            string[] lines = Log().Where(l => l.Contains(dir)).ToArray();
            Assert.Equal(new[] { "UP," + kept }, lines);
        }

        [Fact]
        public void EobLeavesRecordFoldersAndFilesOut()
        {
            Docx("store/.eob/record.docx");
            File.WriteAllText(File_("store/a.eobrec"), "record");
            Docx("store/doc.docx");
            Assert.Equal(0, Isolated.Command("/c:" + dir, "/eob", "/l:" + log, "/sm"));
            string[] lines = Log().Where(l => l.StartsWith("UP") || l.StartsWith("--")).ToArray();
            Assert.Equal(new[] { "UP,eob://store/doc.docx" }, lines);
        }

        [Fact]
        public void SecretScanMarksOnlyTheFileWithASecret()
        {
            // Only the file with a card number gets the CARD detail. The other still gets a
            // trailing comma with an empty detail field.
            string card = Docx("card.docx", "card 4111 1111 1111 1111 on file");
            string plain = Docx("plain.docx", "nothing here 1234");
            Assert.Equal(0, Isolated.Command("/c:" + dir, "/sd", "/l:" + log, "/sm"));
            string[] lines = Log();
            Assert.Contains("UP," + card + ",CARD", lines);
            Assert.Contains("UP," + plain + ",", lines);
        }

        [Fact]
        public void PurviewFindsASensitivityLabel()
        {
            // TestFiles.Zip takes alternating entry names and contents. The custom.xml entry
            // carries an MSIP_Label_..._Enabled property, which /pv reports as LB.
            string labelled = TestFiles.Zip(File_("label.docx"), "word/document.xml", "<w:document/>",
                "docProps/custom.xml", "<Properties xmlns:vt=\"v\"><property name=\"MSIP_Label_12345678-1234-1234-1234-123456789012_Enabled\"><vt:lpwstr>true</vt:lpwstr></property></Properties>");
            Assert.Equal(0, Isolated.Command("/c:" + dir, "/pv", "/l:" + log, "/sm"));
            Assert.Contains("UP," + labelled + ",LB", Log());
        }

        [Fact]
        public void DiffReportAndMacroListAreWritten()
        {
            string a = Docx("a.docx");
            string macro = TestFiles.Zip(File_("m.docm"), "[Content_Types].xml", "<Types/>", "word/vbaProject.bin", "vba");
            string state = File_("out/state.csv"), report = File_("out/report.xlsx"), macros = File_("out/macros.csv");

            // /x:out keeps the report folder itself out of the scan. The .docm with a
            // vbaProject.bin entry must be listed with MACRO in the macro list.
            Assert.Equal(0, Isolated.Command("/c:" + dir, "/df:" + state, "/xl:" + report, "/mc:" + macros, "/x:out", "/l:" + log, "/sm"));
            Assert.True(File.Exists(state));
            Assert.Contains("MACRO", File.ReadAllLines(macros).Single(l => l.Contains(macro)));
            using (var z = System.IO.Compression.ZipFile.OpenRead(report))
                Assert.Contains(z.Entries, e => e.FullName == "xl/workbook.xml");

            // Encrypting a in place and running /df: again with the same state file must produce a
            // PW_ON row for a in the diff file derived from that state file.
            File.WriteAllBytes(a, OfficeCrypto.Encrypt(File.ReadAllBytes(a), "pw"));
            Assert.Equal(0, Isolated.Command("/c:" + dir, "/df:" + state, "/x:out", "/l:" + log, "/sm"));
            Assert.Contains(File.ReadAllLines(FPDiff.DefaultDiffFile(state)), l => l.Contains("\"PW_ON\"") && l.Contains(a));
        }

        [Fact]
        public void ASecondDiffRunInOneProcessComparesItsOwnRecords()
        {
            // FPDiff keeps static state, so two Load, Record, Finish cycles run in one process.
            // The second cycle records "PR" against the first cycle's "UP" and must yield exactly
            // one PW_ON row. StateFile is reset in finally so later tests do not inherit it.
            string a = Docx("a.docx");
            try
            {
                FPDiff.StateFile = File_("out/state.csv");
                foreach (string code in new[] { "UP", "PR" })
                {
                    Assert.Null(FPDiff.Load(dir));
                    FPDiff.Record(a, code, null);
                    Assert.True(FPDiff.Finish(true));
                }
                Assert.Equal("PW_ON", FPDiff.Rows.Single().Kind);
            }
            finally
            {
                FPDiff.StateFile = null;
            }
        }

        [Fact]
        public void MailGoesToThePickupFolder()
        {
            // The shared config file is rewritten with a Mail section and restored in finally,
            // even if the run fails.
            string config = DRAVOLIXConfig.ConfigFilePath, saved = File.ReadAllText(config);
            // File_ creates the pickup folder as the parent of "x", and stripping "/x" leaves that
            // folder's path. /x:pickup keeps the folder out of the scan.
            string pickup = File_("pickup/x").Replace("/x", "");
            Directory.CreateDirectory(pickup);
            Docx("a.docx");
            try
            {
                File.WriteAllText(config, saved.Replace("</DRAVOLIXConfig>",
                    "<Mail><From>tool@example.com</From><To>admin@example.com</To><PickupDirectory>" + pickup + "</PickupDirectory></Mail></DRAVOLIXConfig>"));
                Assert.Equal(0, Isolated.Command("/c:" + dir, "/mail", "/x:pickup", "/l:" + log, "/sm"));
            }
            finally
            {
                File.WriteAllText(config, saved);
            }
            string mail = File.ReadAllText(Directory.GetFiles(pickup, "*.eml").Single());
            Assert.Contains("admin@example.com", mail);
            // The subject line carries the run's counts: one unprotected file and no errors.
            Assert.Contains("Subject: " + MultiCommon.CultureControl.GetResString("CLS_MAIL_SUBJECT") + " - (unprotected 1, errors 0)", mail);
        }

        [Fact]
        public void LauncherRunsMailPwAndPassesTheExitCode()
        {
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DRAVOLIXCmd.exe");
            // Runs the launcher under mono with /mailpw and feeds the secret on standard input.
            // Closing the input lets the launcher see the end of its input. The output must hold a
            // DPAPI-prefixed Password element and never the plain secret.
            var start = new ProcessStartInfo("mono", "\"" + launcher + "\" /mailpw")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.WriteLine("smtp-secret");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("<Password>DPAPI:", output);
                Assert.DoesNotContain("smtp-secret", output);
            }
        }
    }
}
