/*
 * Checks FormatCheck.Check on hand-built 7-Zip, RAR 4 and RAR 5 files and on ODF packages. The
 * locked sample should give "-1", the open one "-2", and a damaged or foreign file "-7". Header
 * checksums come from FormatCheck.Crc32 itself, so each fixture's CRC matches what the checker
 * computes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FilePw.Tests
{
    public class FormatCheckTests
    {
        static readonly string Dir = TestFiles.NewDir();

        static string Check(string name, byte[] data, string kind)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, data);
            return FormatCheck.Check(path, kind)[0];
        }

        /// <summary>
        /// Lays out a 4-byte CRC32 of the body, then the body: one size byte followed by the header
        /// bytes. Rar5Block(4, 0, 0, 0) gives body {4, 4, 0, 0, 0} and 9 bytes in all.
        /// </summary>
        static byte[] Rar5Block(params byte[] header)
        {
            List<byte> b = new List<byte> { (byte)header.Length };
            b.AddRange(header);
            byte[] body = b.ToArray();
            List<byte> block = new List<byte>(BitConverter.GetBytes(FormatCheck.Crc32(body, 0, body.Length)));
            block.AddRange(body);
            return block.ToArray();
        }

        static byte[] Join(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] p in parts) all.AddRange(p);
            return all.ToArray();
        }

        [Fact]
        public void SevenZipHeaders()
        {
            // A 32-byte start header holds the signature and version bytes, then the CRC at offset
            // 8, taken over the 20 bytes from offset 12. The rest stays zero, which reads as open.
            // Flipping one CRC byte makes the checksum fail, giving "-7".
            byte[] start = new byte[32];
            new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4 }.CopyTo(start, 0);
            BitConverter.GetBytes(FormatCheck.Crc32(start, 12, 20)).CopyTo(start, 8);
            Assert.Equal("-2", Check("empty.7z", start, "SEVENZIP"));
            start[8] ^= 0xFF;
            Assert.Equal("-7", Check("badcrc.7z", start, "SEVENZIP"));
        }

        [Fact]
        public void RarBlocks()
        {
            byte[] sig5 = { (byte)'R', (byte)'a', (byte)'r', 0x21, 0x1A, 0x07, 0x01, 0x00 };
            // A single block whose header starts with 4 gives "-1". Blocks starting with 1 and 5
            // give "-2".
            Assert.Equal("-1", Check("locked5.rar", Join(sig5, Rar5Block(4, 0, 0, 0)), "RAR"));
            Assert.Equal("-2", Check("open5.rar", Join(sig5, Rar5Block(1, 0, 0), Rar5Block(5, 0, 0)), "RAR"));

            byte[] sig4 = { (byte)'R', (byte)'a', (byte)'r', 0x21, 0x1A, 0x07, 0x00 };
            byte[] end4 = { 0, 0, 0x7B, 0, 0, 7, 0 };
            // The two RAR 4 headers differ only in their fourth byte, 0x80 against 0, and that
            // byte alone decides locked or open.
            Assert.Equal("-1", Check("locked4.rar", Join(sig4, new byte[] { 0, 0, 0x73, 0x80, 0, 13, 0, 0, 0, 0, 0, 0, 0 }, end4), "RAR"));
            Assert.Equal("-2", Check("open4.rar", Join(sig4, new byte[] { 0, 0, 0x73, 0, 0, 13, 0, 0, 0, 0, 0, 0, 0 }, end4), "RAR"));
            Assert.Equal("-7", Check("fake.rar", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, "RAR"));
        }

        [Fact]
        public void OdfManifest()
        {
            // Only the manifest with an encryption-data element inside its file entry reads as
            // locked. A package without a manifest gives "-7".
            string open = TestFiles.Zip(Path.Combine(Dir, "open.odt"), "META-INF/manifest.xml",
                "<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\"><manifest:file-entry manifest:full-path=\"content.xml\"/></manifest:manifest>");
            Assert.Equal("-2", FormatCheck.Check(open, "ODF")[0]);
            string locked = TestFiles.Zip(Path.Combine(Dir, "locked.odt"), "META-INF/manifest.xml",
                "<manifest:manifest><manifest:file-entry manifest:full-path=\"content.xml\"><manifest:encryption-data/></manifest:file-entry></manifest:manifest>");
            Assert.Equal("-1", FormatCheck.Check(locked, "ODF")[0]);
            Assert.Equal("-7", FormatCheck.Check(TestFiles.Zip(Path.Combine(Dir, "plain.odt"), "a.txt", "x"), "ODF")[0]);
        }
    }
}
