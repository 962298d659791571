/*
 * Builds temporary test files: a new folder per call, ZIP packages from name and text pairs, a
 * minimal WordprocessingML package, and a one-page PDF. The static constructor loads the real
 * config once before any helper runs. Tests that replace the global settings call LoadConfig to
 * put them back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FilePw.Tests
{
    /// <summary>
    /// Makes the files the tests check, in a new folder each.
    /// </summary>
    internal static class TestFiles
    {
        static TestFiles()
        {
            LoadConfig();
        }

        public static void LoadConfig()
        {
            DRAVOLIXConfig.Load(DRAVOLIXConfig.ConfigFilePath);
        }

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder
            // under one shared temp parent. Nothing here deletes these folders.
            string dir = Path.Combine(Path.GetTempPath(), "dravolix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A ZIP package with the given entries (name, text).
        /// </summary>
        public static string Zip(string path, params string[] entries)
        {
            using (ZipArchive z = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The entries come in name and text pairs; a last name with no text after it is
                // skipped because the loop needs i + 1.
                for (int i = 0; i + 1 < entries.Length; i += 2)
                {
                    // UTF8Encoding(false) writes no byte order mark at the start of each entry.
                    using (StreamWriter w = new StreamWriter(z.CreateEntry(entries[i]).Open(), new UTF8Encoding(false)))
                        w.Write(entries[i + 1]);
                }
            }
            return path;
        }

        public static string Docx(string path, string text = "hello")
        {
            // The text is placed into the XML as it is, so it must already be valid XML content.
            return Zip(path,
                "[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>",
                "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + text + "</w:t></w:r></w:p></w:body></w:document>");
        }

        /// <summary>
        /// A one-page PDF with a correct cross-reference table.
        /// </summary>
        public static string Pdf(string path)
        {
            string[] objs =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            };
            // Character counts serve as byte offsets because the file is written as ASCII, one
            // byte per character.
            StringBuilder sb = new StringBuilder("%PDF-1.4\n");
            int[] offsets = new int[objs.Length];
            for (int i = 0; i < objs.Length; i++)
            {
                // Each object's offset is recorded before its "n 0 obj" header, which is where the
                // cross-reference entry must point.
                offsets[i] = sb.Length;
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // The table holds one entry per object plus entry 0, the free-list head with
            // generation 65535, so 3 objects give a count of 4.
            sb.Append("xref\n0 ").Append(objs.Length + 1).Append("\n0000000000 65535 f \n");
            // D10 pads each offset to ten digits, so offset 9 becomes 0000000009 and each entry
            // line is exactly 20 bytes long.
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            // startxref gives the byte offset of the xref keyword that was recorded before the
            // table.
            sb.Append("trailer\n<< /Size ").Append(objs.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
            return path;
        }
    }
}
