/*
 * Appends password-change outcomes to a shared text log and batch results to CSV files, and can
 * replace drive and UNC path parts, server and share names, the user name and the machine name
 * with aliases such as D0003. Aliases come from an in-memory map that is loaded once from a
 * tab-separated file beside the executable. Each new alias is appended to that file, so later runs
 * reuse the same aliases and continue the numbering. All map access and all file writes run under
 * one lock. Change and ChangeOp build one row per file, pass its identifying columns through
 * Apply, and hand the row to Append.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FilePw
{
    internal static class FPLog
    {
        static readonly string AppDir = Alsarex.Shared.AppEnvironment.ExecutableDirectory;
        public static readonly string ChangeLogName = Path.Combine(AppDir, "DRAVOLIXChangeLog.txt");
        static readonly string MapName = Path.Combine(AppDir, "DRAVOLIXLogMap.txt");
        static readonly object _lock = new object();
        /// <summary>
        /// UTF-8 with no byte order mark, and without throwing on invalid data; the batch CSV
        /// writer uses a BOM instead.
        /// </summary>
        public static readonly Encoding LogEncoding = new UTF8Encoding(false, false);
        /// <summary>
        /// Matches a drive root such as C:\ or a leading double backslash, then everything up to
        /// the next quote or line break; spaces are included, so text that follows a path on the
        /// same line is masked with it.
        /// </summary>
        static readonly Regex PathRx = new Regex("(?:[A-Za-z]:\\\\|\\\\\\\\)[^\"'\\r\\n]*", RegexOptions.Compiled);

        /// <summary>
        /// Key is kind, a bar and the name in upper case; value is the alias. Both dictionaries
        /// stay null until Load runs.
        /// </summary>
        static Dictionary<string, string> _map;
        static Dictionary<char, int> _count;

        public static bool Masking
        {
            get { return GConVal.conVal != null && GConVal.conVal.LogMask; }
        }

        public static string FixSurrogates(string s)
        {
            if (s == null) return null;
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                bool broken = char.IsHighSurrogate(ch)
                    ? i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1])
                    : char.IsLowSurrogate(ch) && (i <= 0 || !char.IsHighSurrogate(s[i - 1]));
                if (broken && sb == null)
                    sb = new StringBuilder(s, 0, i, s.Length);
                if (sb != null)
                    sb.Append(broken ? '\uFFFD' : ch);
            }
            return sb != null ? sb.ToString() : s;
        }

        /// <summary>
        /// Passwords are never logged while masking is on, even if LogPassword is set.
        /// </summary>
        public static bool WritePassword
        {
            get { return GConVal.conVal != null && GConVal.conVal.LogPassword && !GConVal.conVal.LogMask; }
        }

        /// <summary>
        /// Masks in a fixed order: paths first, then URLs through EobPath.MaskUrls with Alias as
        /// the callback, then the user and machine names anywhere that is left.
        /// </summary>
        public static string Apply(string text)
        {
            if (!Masking || string.IsNullOrEmpty(text)) return text;
            lock (_lock)
            {
                // Alias reads _map directly, so the map must be loaded inside the lock before any
                // masking.
                Load();
                string masked = PathRx.Replace(text, m => MaskPath(m.Value));
                masked = EobPath.MaskUrls(masked, new Func<char, string, string, string>(Alias));
                masked = ReplaceWord(masked, Environment.UserName, 'U');
                return ReplaceWord(masked, Environment.MachineName, 'P');
            }
        }

        public static string MaskAccount(string account)
        {
            if (!Masking || string.IsNullOrEmpty(account)) return account;
            lock (_lock)
            {
                Load();
                // Uses kind U, the same kind ReplaceWord uses for the current user name, so one
                // account gets one alias in every column.
                return Alias('U', account, "");
            }
        }

        static string ReplaceWord(string s, string word, char kind)
        {
            // Names shorter than three characters are left alone. A name that does not occur in
            // the text gets no alias, so no number is used up.
            if (string.IsNullOrEmpty(word) || word.Length < 3 || s.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0)
                return s;
            return Regex.Replace(s, Regex.Escape(word), Alias(kind, word, ""), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// For example, \\srv\share\docs\a.docx becomes \\S0001\H0001\D0001\F0001.docx, and C:\docs
        /// keeps C:\ and becomes C:\D0001.
        /// </summary>
        static string MaskPath(string path)
        {
            var sb = new StringBuilder();
            string rest;
            if (path.StartsWith("\\\\"))
            {
                // Splits into at most three pieces: server, share and the remainder, which may
                // still hold backslashes.
                string[] parts = path.Substring(2).Split(new[] { '\\' }, 3);
                sb.Append("\\\\").Append(Alias('S', parts[0], ""));
                if (parts.Length > 1)
                    sb.Append('\\').Append(Alias('H', parts[1], ""));
                rest = parts.Length > 2 ? parts[2] : null;
                if (rest != null)
                    sb.Append('\\');
            }
            else
            {
                // The regex guarantees that a non-UNC match starts with a letter, a colon and a
                // backslash, so these three characters are kept as they are.
                sb.Append(path.Substring(0, 3));
                rest = path.Substring(3);
            }
            if (!string.IsNullOrEmpty(rest))
            {
                string[] segments = rest.Split('\\');
                for (int i = 0; i < segments.Length; i++)
                {
                    if (i > 0) sb.Append('\\');
                    string seg = segments[i];
                    // Doubled or trailing backslashes give empty segments, and the separators are
                    // still written, so the shape of the path is kept.
                    if (seg.Length == 0) continue;
                    string ext = Path.GetExtension(seg);
                    // An extension of 2 to 6 characters, dot included, with no space, marks a
                    // file, and the extension stays readable. "report.docx" becomes F0002.docx,
                    // while "v1.0 final" has the extension ".0 final", which contains a space, so
                    // it is treated as a folder.
                    bool isFile = ext.Length >= 2 && ext.Length <= 6 && !ext.Contains(" ");
                    sb.Append(isFile ? Alias('F', seg, ext) : Alias('D', seg, ""));
                }
            }
            return sb.ToString();
        }

        static string Alias(char kind, string name, string ext)
        {
            name = FixSurrogates(name);
            ext = FixSurrogates(ext);
            // Lookup ignores case, so "Docs" and "DOCS" share one alias, and the extension is not
            // part of the key.
            string key = kind + "|" + name.ToUpperInvariant();
            string alias;
            if (_map.TryGetValue(key, out alias)) return alias;
            int n;
            _count.TryGetValue(kind, out n);
            _count[kind] = n = n + 1;
            // The number is padded to four digits; the first file of a kind gets F0001 plus its
            // extension.
            alias = kind + n.ToString("0000") + ext;
            _map[key] = alias;
            try
            {
                // The unmasked name goes into the map file; a failed write is ignored and the
                // alias is still used in memory.
                File.AppendAllText(MapName, alias + "\t" + kind + "\t" + name + "\r\n", Encoding.UTF8);
            }
            catch { }
            return alias;
        }

        static void Load()
        {
            // Runs only once. If reading fails partway, the entries read so far stay in use.
            if (_map != null) return;
            _map = new Dictionary<string, string>();
            _count = new Dictionary<char, int>();
            try
            {
                if (!File.Exists(MapName)) return;
                foreach (string line in File.ReadAllLines(MapName, Encoding.UTF8))
                {
                    string[] cols = line.Split('\t');
                    if (cols.Length < 3 || cols[1].Length != 1) continue;
                    char kind = cols[1][0];
                    _map[kind + "|" + cols[2].ToUpperInvariant()] = cols[0];
                    int num;
                    // The digits after the kind letter restore the counter, so F0012.docx sets F
                    // to 12 and the next new file gets F0013, and F10000 sets it to 10000.
                    int end = 1;
                    while (end < cols[0].Length && char.IsDigit(cols[0][end])) end++;
                    if (cols[0].Length >= 5 && int.TryParse(cols[0].Substring(1, end - 1), out num))
                    {
                        int cur;
                        _count.TryGetValue(kind, out cur);
                        if (num > cur) _count[kind] = num;
                    }
                }
            }
            catch { }
        }

        public static void Change(string fileName, string[] result, string password)
        {
            if (GConVal.conVal == null || !GConVal.conVal.LogEnabled) return;
            // Only a first result element equal to -4 counts as success; any other value is logged
            // as NG: followed by that value.
            bool ok = result != null && result[0] == FPMain.RET_SET_SUCCESS.ToString();
            var cols = new List<string>
            {
                DateTime.Now.ToString(),
                Apply(Environment.UserName),
                Apply(Environment.MachineName),
                Apply(fileName),
                ok ? "SET" : "NG:" + (result != null ? result[0] : ""),
                Apply(result != null && result.Length > 1 ? result[1] : "")
            };
            // The password column exists only on success and only when WritePassword allows it,
            // and it is written unmasked.
            if (ok && WritePassword)
                cols.Add(password);
            string line = Alsarex.Shared.DailyLogFile.Csv(cols, true);
            Append(ChangeLogName, new[] { line });
        }

        /// <summary>
        /// Same row layout as Change, but the caller's operation text replaces SET and no password
        /// column is added.
        /// </summary>
        public static void ChangeOp(string fileName, string[] result, string op)
        {
            if (GConVal.conVal == null || !GConVal.conVal.LogEnabled) return;
            bool ok = result != null && result[0] == FPMain.RET_SET_SUCCESS.ToString();
            var cols = new List<string>
            {
                DateTime.Now.ToString(),
                Apply(Environment.UserName),
                Apply(Environment.MachineName),
                Apply(fileName),
                ok ? op : "NG:" + (result != null ? result[0] : ""),
                Apply(result != null && result.Length > 1 ? result[1] : "")
            };
            Append(ChangeLogName, new[] { Alsarex.Shared.DailyLogFile.Csv(cols, true) });
        }

        public static void AppendCsv(string file, IEnumerable<string> lines)
        {
            lock (_lock)
            {
                for (int retry = 0; retry < 100; retry++)
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        // Checked again on every attempt, so the header is written only into a
                        // missing or empty file.
                        bool needHeader = !fi.Exists || fi.Length == 0L;
                        using (var sw = new StreamWriter(file, true, new UTF8Encoding(true)))
                        {
                            if (needHeader)
                            {
                                string head = MultiCommon.CultureControl.GetResString("CLS_BAT_CSV_HEAD");
                                // Each enabled batch option appends its column group. The header
                                // is then split on commas and re-quoted by Csv.
                                if (FPBatch.ArgFileInfo)
                                    head += "," + MultiCommon.CultureControl.GetResString("CLS_BAT_CSV_HEAD_FI");
                                if (FPBatch.ArgPurview)
                                    head += "," + MultiCommon.CultureControl.GetResString("CLS_BAT_CSV_HEAD_PV");
                                if (FPBatch.ArgSecretScan)
                                    head += "," + MultiCommon.CultureControl.GetResString("CLS_BAT_CSV_HEAD_SD");
                                sw.WriteLine(Alsarex.Shared.DailyLogFile.Csv(head.Split(','), true));
                            }
                            foreach (string line in lines)
                                sw.WriteLine(line);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        // An IOException waits 50 ms before the next attempt, for up to 100
                        // attempts, about five seconds. Any other exception drops the lines
                        // without a message.
                        Thread.Sleep(50);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same retry rules as AppendCsv, but with no header and no BOM.
        /// </summary>
        public static void Append(string file, IEnumerable<string> lines)
        {
            lock (_lock)
            {
                for (int retry = 0; retry < 100; retry++)
                {
                    try
                    {
                        using (var sw = new StreamWriter(file, true, LogEncoding))
                        {
                            foreach (string line in lines)
                                sw.WriteLine(line);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }
        }
    }
}
