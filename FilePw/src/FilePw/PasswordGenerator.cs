/*
 * Generates random passwords for /gp from the classes U (upper case), L (lower case), D (digits)
 * and S (symbols), with at least one character of each class asked for.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FilePw
{
    internal static class PasswordGenerator
    {
        public const int MIN_LENGTH = 8;
        public const int MAX_LENGTH = 64;
        /// <summary>
        /// The binary Office formats (.xls, .doc, .ppt and their templates) take at most 15
        /// characters.
        /// </summary>
        public const int LEGACY_OFFICE_LENGTH = 15;

        const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string Lower = "abcdefghijkmnopqrstuvwxyz";
        const string Digits = "23456789";
        const string Symbols = "!#$%&()*+-.:=?@[]^_{}~";

        /// <summary>
        /// Spec: an optional length (8 to 64) followed by optional class letters, e.g. "20ULDS",
        /// "24" or "LD". Missing parts keep 16 and "ULD". Classes come back in the order ULDS.
        /// </summary>
        public static bool TryParseSpec(string spec, out int length, out string classes)
        {
            length = 16;
            classes = "ULD";
            Match m = Regex.Match(spec ?? "", "^([0-9]{0,3})([ULDSulds]*)$");
            if (!m.Success) return false;
            if (m.Groups[1].Value != "")
            {
                length = int.Parse(m.Groups[1].Value);
                if (length < MIN_LENGTH || length > MAX_LENGTH) return false;
            }
            string c = m.Groups[2].Value.ToUpperInvariant();
            if (c != "")
            {
                classes = (c.Contains("U") ? "U" : "") + (c.Contains("L") ? "L" : "")
                    + (c.Contains("D") ? "D" : "") + (c.Contains("S") ? "S" : "");
            }
            return true;
        }

        public static int LengthFor(string path, int defaultLength)
        {
            string ext = Path.GetExtension(path).ToUpperInvariant();
            bool legacy = ext == ".XLS" || ext == ".XLT" || ext == ".DOC" || ext == ".DOT"
                || ext == ".PPT" || ext == ".POT" || ext == ".PPS";
            return legacy ? Math.Min(defaultLength, LEGACY_OFFICE_LENGTH) : defaultLength;
        }

        public static string Generate(int length, string classes)
        {
            string[] sets = new string[classes.Length];
            for (int i = 0; i < classes.Length; i++)
                sets[i] = classes[i] == 'U' ? Upper : classes[i] == 'L' ? Lower : classes[i] == 'D' ? Digits : Symbols;
            string all = string.Concat(sets);
            char[] pw = new char[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                    pw[i] = i < sets.Length ? Pick(rng, sets[i]) : Pick(rng, all);
                // The first characters hold one of each class; a shuffle spreads them.
                for (int i = length - 1; i > 0; i--)
                {
                    int j = Next(rng, i + 1);
                    char t = pw[i]; pw[i] = pw[j]; pw[j] = t;
                }
            }
            return new string(pw);
        }

        static char Pick(RandomNumberGenerator rng, string set)
        {
            return set[Next(rng, set.Length)];
        }

        static int Next(RandomNumberGenerator rng, int max)
        {
            byte[] b = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)max;
            uint v;
            do { rng.GetBytes(b); v = BitConverter.ToUInt32(b, 0); } while (v >= limit);
            return (int)(v % (uint)max);
        }
    }
}
