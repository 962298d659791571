/*
 * Decides from the bytes alone whether an Excel, Word or PowerPoint file (OOXML or the binary
 * formats), a PDF or a ZIP has an open password. Check returns {"-1", ""} for protected,
 * {"-2", ""} for not protected, {"-7", message} when the bytes contradict the kind, and null when
 * it cannot tell. The little-endian readers are shared with the other header checks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Alsarex.Shared
{
    internal static class FastCheck
    {
        private const string PROTECT = "-1";
        private const string UNPROTECT = "-2";
        private const string BAD_FILE = "-7";
        private const int PDF_TAIL = 1 << 20;

        public static byte[] ReadAt(Stream s, long offset, int count)
        {
            if (offset >= s.Length || count <= 0) return new byte[0];
            byte[] b = new byte[(int)Math.Min(count, s.Length - offset)];
            s.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < b.Length)
            {
                int n = s.Read(b, total, b.Length - total);
                if (n <= 0) break;
                total += n;
            }
            if (total < b.Length) Array.Resize(ref b, total);
            return b;
        }

        public static int U16(byte[] b, int offset)
        {
            return b[offset] | (b[offset + 1] << 8);
        }

        public static uint U32(byte[] b, int offset)
        {
            return (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));
        }

        public static ulong U64(byte[] b, int offset)
        {
            return U32(b, offset) | ((ulong)U32(b, offset + 4) << 32);
        }

        private static string[] Result(string code)
        {
            return new string[] { code, "" };
        }

        private static string[] Bad(string key)
        {
            return new string[] { BAD_FILE, MultiCommon.CultureControl.GetResString(key) };
        }

        public static string[] Check(string fileName, string kind)
        {
            byte[] head;
            using (FileStream fs = QuietFile.OpenRead(fileName, 4096, FileOptions.RandomAccess))
            {
                head = ReadAt(fs, 0, 8);
                switch (kind)
                {
                    case "PDF": return CheckPdf(fs);
                    case "ZIP": return IsZip(head) ? CheckZip(fs) : Bad("CLS_ALL_MSG_NOTZIPFILE");
                    case "EXCEL":
                    case "WORD":
                    case "PPOINT":
                        break;
                    default:
                        return null;
                }
            }
            // An OOXML package that opens as a plain ZIP has no open password; its main part
            // must lie in the kind's folder.
            if (head.Length >= 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4)
                return HasPart(fileName, kind == "EXCEL" ? "xl/" : kind == "WORD" ? "word/" : "ppt/")
                    ? Result(UNPROTECT) : Bad("CLS_ALL_MSG_BADFILE");
            if (!CompoundFile.IsCompoundFile(head)) return Bad("CLS_ALL_MSG_BADFILE");
            using (CompoundFile cf = new CompoundFile(fileName))
            {
                // An encrypted OOXML package is a compound file holding these two streams.
                if (cf.Exists("EncryptionInfo") && cf.Exists("EncryptedPackage")) return Result(PROTECT);
                switch (kind)
                {
                    case "EXCEL": return CheckXls(cf);
                    case "WORD": return CheckDoc(cf);
                    default: return CheckPpt(cf);
                }
            }
        }

        private static bool HasPart(string fileName, string folder)
        {
            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (e.FullName.Replace('\\', '/').TrimStart('/').StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the BIFF records of the workbook globals up to their EOF record: a FILEPASS
        /// record (0x002F) means the workbook is encrypted.
        /// </summary>
        private static string[] CheckXls(CompoundFile cf)
        {
            CompoundFile.Chain s = cf.OpenStream(cf.Exists("Workbook") ? "Workbook" : "Book");
            if (s == null) return Bad("CLS_ALL_MSG_BADFILE");
            long pos = 0;
            for (int n = 0; pos + 4 <= s.Length; n++)
            {
                byte[] rh = s.Read(pos, 4);
                int type = U16(rh, 0), len = U16(rh, 2);
                if (n == 0 && type != 0x0809) return Bad("CLS_ALL_MSG_BADFILE");
                if (type == 0x002F) return Result(PROTECT);
                if (type == 0x000A) break;
                pos += 4 + len;
            }
            return Result(UNPROTECT);
        }

        /// <summary>
        /// The FIB at the start of the WordDocument stream: wIdent 0xA5EC, and fEncrypted is bit
        /// 0x0100 of the flags at offset 0x0A.
        /// </summary>
        private static string[] CheckDoc(CompoundFile cf)
        {
            byte[] fib = cf.ReadStream("WordDocument", 32);
            if (fib == null || fib.Length < 12 || U16(fib, 0) != 0xA5EC) return Bad("CLS_ALL_MSG_BADFILE");
            return Result((U16(fib, 0x0A) & 0x0100) != 0 ? PROTECT : UNPROTECT);
        }

        /// <summary>
        /// The Current User stream's header token is 0xF3D1C4DF for an encrypted presentation,
        /// which also carries an EncryptedSummary stream.
        /// </summary>
        private static string[] CheckPpt(CompoundFile cf)
        {
            if (!cf.Exists("PowerPoint Document")) return Bad("CLS_ALL_MSG_BADFILE");
            byte[] cu = cf.ReadStream("Current User", 64);
            bool encrypted = cf.Exists("EncryptedSummary") || (cu != null && cu.Length >= 16 && U32(cu, 12) == 0xF3D1C4DF);
            return Result(encrypted ? PROTECT : UNPROTECT);
        }

        /// <summary>
        /// The header must be near the start; an /Encrypt entry in the trailers at the end means
        /// the document is encrypted.
        /// </summary>
        private static string[] CheckPdf(FileStream fs)
        {
            string start = Encoding.ASCII.GetString(ReadAt(fs, 0, 1024));
            if (start.IndexOf("%PDF-", StringComparison.Ordinal) < 0) return Bad("CLS_ALL_MSG_NOTPDF");
            long from = Math.Max(0, fs.Length - PDF_TAIL);
            string tail = Encoding.ASCII.GetString(ReadAt(fs, from, PDF_TAIL));
            for (int i = tail.IndexOf("/Encrypt", StringComparison.Ordinal); i >= 0; i = tail.IndexOf("/Encrypt", i + 8, StringComparison.Ordinal))
            {
                char next = i + 8 < tail.Length ? tail[i + 8] : ' ';
                if (!char.IsLetterOrDigit(next)) return Result(PROTECT);
            }
            return Result(UNPROTECT);
        }

        private static bool IsZip(byte[] head)
        {
            return head.Length >= 4 && head[0] == 'P' && head[1] == 'K'
                && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6));
        }

        /// <summary>
        /// Bit 0 of an entry's general purpose flags marks it encrypted. The central directory is
        /// read when the end record is found; otherwise the local headers are walked.
        /// </summary>
        private static string[] CheckZip(FileStream fs)
        {
            int tailLen = (int)Math.Min(fs.Length, 65557);
            byte[] tail = ReadAt(fs, fs.Length - tailLen, tailLen);
            for (int i = tail.Length - 22; i >= 0; i--)
            {
                if (U32(tail, i) != 0x06054B50) continue;
                uint size = U32(tail, i + 12), offset = U32(tail, i + 16);
                if (offset == 0xFFFFFFFF || (long)offset + size > fs.Length) break;
                byte[] cd = ReadAt(fs, offset, (int)size);
                for (int p = 0; p + 46 <= cd.Length && U32(cd, p) == 0x02014B50;
                     p += 46 + U16(cd, p + 28) + U16(cd, p + 30) + U16(cd, p + 32))
                {
                    if ((U16(cd, p + 8) & 1) != 0) return Result(PROTECT);
                }
                return Result(UNPROTECT);
            }
            long pos = 0;
            while (true)
            {
                byte[] lh = ReadAt(fs, pos, 30);
                if (lh.Length < 30 || U32(lh, 0) != 0x04034B50) return Result(UNPROTECT);
                if ((U16(lh, 6) & 1) != 0) return Result(PROTECT);
                // Sizes held in a data descriptor are not known here.
                if ((U16(lh, 6) & 8) != 0) return null;
                pos += 30 + U16(lh, 26) + U16(lh, 28) + U32(lh, 18);
            }
        }
    }
}
