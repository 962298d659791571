/*
 * Builds small files by hand and asserts the first code FastCheck.Check returns for a given kind.
 * The files are OOXML packages, compound files, PDFs and ZIPs. The locked sample gets "-1", the
 * open one "-2", and content that does not match the kind gets "-7". Compound files come from
 * CfbWriter, whose root holds the named streams. One test reads such a file back through
 * CompoundFile, covering both a tiny stream and one far larger than 4096 bytes, which the Compound
 * File format keeps in regular sectors.
 */
using System;
using System.IO;
using System.Text;
using Alsarex.Shared;
using Xunit;

namespace FilePw.Tests
{
    public class FastCheckTests
    {
        /// <summary>
        /// One folder serves the whole class, so each test uses distinct file names.
        /// </summary>
        static readonly string Dir = TestFiles.NewDir();

        static string Write(string name, byte[] data)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Takes alternating stream names and byte arrays. A trailing name without data is ignored
        /// by the i + 1 bound.
        /// </summary>
        static string Cfb(string name, params object[] streams)
        {
            CfbWriter.Node root = new CfbWriter.Node("Root Entry");
            for (int i = 0; i + 1 < streams.Length; i += 2)
                root.Add(new CfbWriter.Node((string)streams[i], (byte[])streams[i + 1]));
            return Write(name, CfbWriter.Build(root));
        }

        /// <summary>
        /// Writes a 2-byte type and a 2-byte length, then a zero-filled body of that length.
        /// Record(0x002F, 54) gives 58 bytes.
        /// </summary>
        static byte[] Record(int type, int len)
        {
            byte[] r = new byte[4 + len];
            BitConverter.GetBytes((ushort)type).CopyTo(r, 0);
            BitConverter.GetBytes((ushort)len).CopyTo(r, 2);
            return r;
        }

        static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        static string Code(string path, string kind)
        {
            return FastCheck.Check(path, kind)[0];
        }

        [Fact]
        public void OoxmlPackages()
        {
            string plain = TestFiles.Docx(Path.Combine(Dir, "plain.docx"));
            string locked = Write("locked.docx", OfficeCrypto.Encrypt(File.ReadAllBytes(plain), "secret"));
            Assert.Equal("-2", Code(plain, "WORD"));
            Assert.Equal("-1", Code(locked, "WORD"));
            // A word-processing package named as a workbook contradicts its extension.
            Assert.Equal("-7", Code(plain, "EXCEL"));
        }

        [Fact]
        public void BinaryOfficeFilesByTheirMarkers()
        {
            // The same 0x002F record decides the result by where it sits. Between the first and
            // the end record it gives "-1". Placed after the end record, with a different record
            // inside, it gives "-2".
            byte[] bof = Record(0x0809, 16), eof = Record(0x000A, 0);
            Assert.Equal("-1", Code(Cfb("locked.xls", "Workbook", Concat(bof, Record(0x002F, 54), eof)), "EXCEL"));
            Assert.Equal("-2", Code(Cfb("open.xls", "Workbook", Concat(bof, Record(0x0042, 2), eof, Record(0x002F, 4))), "EXCEL"));

            // A 64-byte WordDocument stream that starts with 0xA5EC reads as open. Setting byte
            // 0x0B to 1 turns it into "-1".
            byte[] fib = new byte[64];
            BitConverter.GetBytes((ushort)0xA5EC).CopyTo(fib, 0);
            Assert.Equal("-2", Code(Cfb("open.doc", "WordDocument", fib), "WORD"));
            fib[0x0B] = 0x01;
            Assert.Equal("-1", Code(Cfb("locked.doc", "WordDocument", fib), "WORD"));

            // Only the 4-byte value at offset 12 of the Current User stream differs between the
            // open and the locked presentation.
            byte[] user = new byte[32];
            BitConverter.GetBytes(0xE391C05F).CopyTo(user, 12);
            Assert.Equal("-2", Code(Cfb("open.ppt", "PowerPoint Document", new byte[100], "Current User", user), "PPOINT"));
            BitConverter.GetBytes(0xF3D1C4DF).CopyTo(user, 12);
            Assert.Equal("-1", Code(Cfb("locked.ppt", "PowerPoint Document", new byte[100], "Current User", user), "PPOINT"));

            // A compound file that holds another kind's stream contradicts its extension.
            string[] bad = FastCheck.Check(Cfb("sheet.doc", "Workbook", Concat(bof, eof)), "WORD");
            // The code comes with the CLS_ALL_MSG_BADFILE message as the second item.
            Assert.Equal("-7", bad[0]);
            Assert.Equal(MultiCommon.CultureControl.GetResString("CLS_ALL_MSG_BADFILE"), bad[1]);
        }

        [Fact]
        public void LargeStreamsAreReadThroughTheRegularSectors()
        {
            // A fixed seed keeps the data the same on every run. 20000 bytes puts the stream well
            // past the 4096-byte small-stream limit.
            byte[] big = new byte[20000];
            new Random(1).NextBytes(big);
            string path = Cfb("big.bin", "Small", Encoding.ASCII.GetBytes("tiny"), "Big", big);
            using (CompoundFile cf = new CompoundFile(path))
            {
                // "big" finds the stream named "Big", so stream lookup ignores case.
                Assert.True(cf.Exists("big"));
                Assert.False(cf.Exists("Missing"));
                Assert.Equal(big, cf.ReadStream("Big", int.MaxValue));
                Assert.Equal("tiny", Encoding.ASCII.GetString(cf.ReadStream("Small", 100)));
                // A 2-byte read at 4095 spans offset 4096, so it must join two sectors correctly.
                Assert.Equal(new[] { big[4095], big[4096] }, cf.OpenStream("Big").Read(4095, 2));
            }
        }

        [Fact]
        public void PdfByItsTrailer()
        {
            string plain = TestFiles.Pdf(Path.Combine(Dir, "plain.pdf"));
            Assert.Equal("-2", Code(plain, "PDF"));
            // Appending a trailer with /Encrypt locks the file. A file that merely contains
            // "/Encrypt", without PDF structure, is rejected as "-7".
            string locked = Write("locked.pdf", Concat(File.ReadAllBytes(plain),
                Encoding.ASCII.GetBytes("trailer\n<< /Size 4 /Root 1 0 R /Encrypt 5 0 R >>\n%%EOF\n")));
            Assert.Equal("-1", Code(locked, "PDF"));
            Assert.Equal("-7", Code(Write("fake.pdf", Encoding.ASCII.GetBytes("hello /Encrypt")), "PDF"));
        }

        [Fact]
        public void ZipByTheEncryptionBitOfItsEntries()
        {
            string plain = TestFiles.Zip(Path.Combine(Dir, "plain.zip"), "a.txt", "alpha", "b.txt", "beta");
            Assert.Equal("-2", Code(plain, "ZIP"));
            byte[] data = File.ReadAllBytes(plain);
            // Set bit 0 of the second entry's flags in the central directory.
            int cd = Encoding.ASCII.GetString(data).LastIndexOf("PK\u0001\u0002", StringComparison.Ordinal);
            data[cd + 8] |= 1;
            Assert.Equal("-1", Code(Write("locked.zip", data), "ZIP"));
            // Data that starts like a PDF is rejected when checked as a ZIP.
            Assert.Equal("-7", Code(Write("fake.zip", Encoding.ASCII.GetBytes("%PDF-1.4")), "ZIP"));
        }
    }
}
