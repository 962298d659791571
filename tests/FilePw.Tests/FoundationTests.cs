/*
 * Checks two pieces of shared startup state: that loading the XML settings file fills in the
 * values it holds and keeps defaults for the rest, and that the extra-formats switch adds entries
 * to the extension map. Both tests change global state, so each puts it back in a finally block so
 * later tests see the normal setup.
 */
using System.IO;
using Xunit;

namespace FilePw.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void ConfigLoadsItsSettingsAndKeepsDefaultsWithoutTheFile()
        {
            string dir = TestFiles.NewDir();
            string path = Path.Combine(dir, "config.xml");
            // The file has no logging element, so LogEnabled being true below shows that an unset
            // value keeps its default.
            File.WriteAllText(path, "<DRAVOLIXConfig><BackupMode>true</BackupMode><UseFastCheck>false</UseFastCheck>"
                + "<BatchIntervalTime>250</BatchIntervalTime><SMode>S</SMode><Mail><To>a@b</To></Mail></DRAVOLIXConfig>");
            try
            {
                ConfigValues c = DRAVOLIXConfig.Load(path);
                Assert.True(c.BackupMode);
                Assert.False(c.UseFastCheck);
                Assert.Equal(250, c.BatchIntervalTime);
                Assert.Equal("S", c.SMode);
                Assert.True(c.LogEnabled);

                // A missing file does not throw; the test expects the defaults: BackupMode false,
                // UseFastCheck true and SMode null.
                c = DRAVOLIXConfig.Load(Path.Combine(dir, "missing.xml"));
                Assert.False(c.BackupMode);
                Assert.True(c.UseFastCheck);
                Assert.Null(c.SMode);
                // Load also publishes its result as the global GConVal.conVal, the very same
                // instance, which is why the finally block reloads the real file.
                Assert.Same(c, GConVal.conVal);
            }
            finally
            {
                TestFiles.LoadConfig();
            }
        }

        [Fact]
        public void ExtraFormatsJoinTheExtensionMapOnlyWithEf()
        {
            try
            {
                Assert.Equal(DRAVOLIXPrm.XL_ENG, DRAVOLIXPrm.extData["XLSX"]);
                Assert.Equal(DRAVOLIXPrm.ZP_ENG, DRAVOLIXPrm.extData["ZIP"]);
                Assert.False(DRAVOLIXPrm.extData.ContainsKey("7Z"));
                Assert.False(DRAVOLIXPrm.IsCheckOnly("a.ods"));

                // Setting the switch alone makes 7Z and ODS appear in the map and makes rar
                // check-only, while docx stays a normal format.
                FPBatch.ArgExtraFormats = true;
                Assert.Equal("SEVENZIP", DRAVOLIXPrm.extData["7Z"]);
                Assert.Equal("ODF", DRAVOLIXPrm.extData["ODS"]);
                Assert.True(DRAVOLIXPrm.IsCheckOnly("a.rar"));
                Assert.False(DRAVOLIXPrm.IsCheckOnly("a.docx"));
            }
            finally
            {
                // Cleared so that other tests see the map without the extra formats.
                FPBatch.ArgExtraFormats = false;
            }
        }
    }
}
