/*
 * The /sd column: looks in files that opened without a password for card numbers (checked with
 * the Luhn digit), 12-digit personal numbers (checked with their check digit) and keys or
 * passwords written in the text. OOXML, ODF and ZIP files are read entry by entry with the markup
 * stripped; other files are read as UTF-8 and UTF-16 text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FilePw
{
    internal static class SecretScan
    {
        public const string CARD = "CARD";
        public const string ID = "ID";
        public const string KEY = "KEY";
        const long MAX_BYTES = 32L << 20;

        static readonly Regex CardRx = new Regex(@"(?<![0-9][ -]?)[0-9](?:[ -]?[0-9]){12,18}(?![ -]?[0-9])", RegexOptions.Compiled);
        static readonly Regex IdRx = new Regex(@"(?<![0-9][ -]?)[0-9]{4}[ -]?[0-9]{4}[ -]?[0-9]{4}(?![ -]?[0-9])", RegexOptions.Compiled);
        static readonly Regex KeyRx = new Regex(@"-----BEGIN (?:[A-Z]+ )?PRIVATE KEY-----|(?<![A-Z0-9])AKIA[0-9A-Z]{16}(?![A-Z0-9])|(?:password|passwd|pwd|パスワード)\s*[:=＝：]\s*\S+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Regex TagRx = new Regex("<[^>]*>", RegexOptions.Compiled);

        // 0: files with any secret, 1: card numbers, 2: personal numbers, 3: keys or passwords
        static readonly int[] counts = new int[4];

        /// <summary>
        /// Null when /sd is off; "" for a file that is not open or cannot be read; otherwise the
        /// kinds found joined with "+", or "".
        /// </summary>
        public static string ForResult(string fileName, string[] result)
        {
            if (!FPBatch.ArgSecretScan) return null;
            if (result == null || result.Length == 0 || result[0] != FPMain.RET_UNPROTECT.ToString()) return "";
            try
            {
                List<string> kinds = Scan(ReadText(fileName));
                if (kinds.Count > 0)
                {
                    Interlocked.Increment(ref counts[0]);
                    if (kinds.Contains(CARD)) Interlocked.Increment(ref counts[1]);
                    if (kinds.Contains(ID)) Interlocked.Increment(ref counts[2]);
                    if (kinds.Contains(KEY)) Interlocked.Increment(ref counts[3]);
                }
                return string.Join("+", kinds);
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "SecretScan: " + e.Message + " -> " + fileName);
                return "";
            }
        }

        public static int[] FoundFileCounts()
        {
            return new[] { counts[0], counts[1], counts[2], counts[3] };
        }

        static List<string> Scan(IEnumerable<string> texts)
        {
            bool card = false, id = false, key = false;
            foreach (string t in texts)
            {
                if (!card)
                    foreach (Match m in CardRx.Matches(t))
                        if (Luhn(Digits(m.Value))) { card = true; break; }
                if (!id)
                    foreach (Match m in IdRx.Matches(t))
                        if (PersonalNumber(Digits(m.Value))) { id = true; break; }
                if (!key) key = KeyRx.IsMatch(t);
            }
            List<string> kinds = new List<string>();
            if (card) kinds.Add(CARD);
            if (id) kinds.Add(ID);
            if (key) kinds.Add(KEY);
            return kinds;
        }

        static IEnumerable<string> ReadText(string fileName)
        {
            byte[] head;
            using (FileStream fs = Alsarex.Shared.QuietFile.OpenRead(fileName, 4096, FileOptions.None))
                head = Alsarex.Shared.FastCheck.ReadAt(fs, 0, 4);
            List<string> texts = new List<string>();
            if (head.Length == 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4)
            {
                using (ZipArchive zip = ZipFile.OpenRead(fileName))
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (e.Length == 0 || e.Length > MAX_BYTES) continue;
                        using (StreamReader r = new StreamReader(e.Open(), Encoding.UTF8, true))
                            texts.Add(TagRx.Replace(r.ReadToEnd(), " "));
                    }
                }
                return texts;
            }
            FileInfo fi = new FileInfo(fileName);
            if (fi.Length > MAX_BYTES) return texts;
            byte[] all = File.ReadAllBytes(fileName);
            texts.Add(Encoding.UTF8.GetString(all));
            texts.Add(Encoding.Unicode.GetString(all));
            return texts;
        }

        static string Digits(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        static bool Luhn(string d)
        {
            if (d.Length < 13 || d.Length > 19) return false;
            int sum = 0;
            for (int i = 0; i < d.Length; i++)
            {
                int v = d[d.Length - 1 - i] - '0';
                if (i % 2 == 1) { v *= 2; if (v > 9) v -= 9; }
                sum += v;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// The check digit of a 12-digit personal number: weights n+1 for the 1st to 6th digit
        /// from the right of the first eleven, n-5 for the 7th to 11th.
        /// </summary>
        static bool PersonalNumber(string d)
        {
            if (d.Length != 12) return false;
            int sum = 0;
            for (int n = 1; n <= 11; n++)
                sum += (d[11 - n] - '0') * (n <= 6 ? n + 1 : n - 5);
            int rem = sum % 11;
            return d[11] - '0' == (rem <= 1 ? 0 : 11 - rem);
        }
    }
}
