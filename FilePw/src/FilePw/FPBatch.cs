/*
 * Runs the tool's command-line mode. CheckArgs parses and cross-checks the switches into static
 * fields, then the caller runs one job: a folder scan (ListFiles), a CSV-driven password set
 * (SetFiles), a change or removal (ChangeFiles), or a ledger export, and finally reads
 * ResultExitCode. Each scanned file becomes a "code:detail","path" log line plus a row of columns
 * that also goes to the diff, report, macro and mail collectors. When fast check is on and there
 * is no batch interval, files and set lines are buffered up to CHUNK items and checked with
 * Parallel.ForEach, but results are always written in input order. Passwords are masked in
 * exception text and in echoed CSV lines before anything is logged.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MultiCommon;

namespace FilePw
{
    /// <summary>
    /// Static-only class: every switch, buffer and cache below is process-wide, so one run shares
    /// them across all calls, and CheckArgs must run before any job method reads them.
    /// </summary>
    class FPBatch
    {
        #region AttachConsole
        /// <summary>
        /// Writer over the process's standard output. Init_CommandMode creates it and
        /// Term_CommandMode flushes it and sets it back to null.
        /// </summary>
        public static StreamWriter stdout;

        [DllImport("Kernel32.dll")]
        static extern bool AllocConsole();
        [DllImport("Kernel32.dll")]
        static extern bool AttachConsole(uint dwProcessId);
        [DllImport("Kernel32.dll")]
        static extern bool FreeConsole();
        #endregion AttachConsole

        /// <summary>
        /// Defaults to true; the /sm switch turns it off.
        /// </summary>
        public static bool ArgSIO = true;
        /// <summary>
        /// Set by the /nc switch.
        /// </summary>
        public static bool ArgNoCMT = false;
        /// <summary>
        /// Text after /p:. It overrides the password column of every /s: line. It may only be
        /// combined with /s:, and CheckArgs rejects an empty value.
        /// </summary>
        public static string ArgPassword = null;
        /// <summary>
        /// Log file from /l:. It becomes FPOther.logName only after CheckArgs has managed to open
        /// it for append.
        /// </summary>
        public static string ArgLogName = null;
        /// <summary>
        /// Root folder from /c:. It selects scan mode, and several output switches (/eu, /fi, /df,
        /// /xl, /mc, /mail, /x, /eob) require it.
        /// </summary>
        public static string ArgCheckPath = null;
        public static string ArgPwSetFile = null;
        /// <summary>
        /// Raw /b: text. Only ON or OFF (any case) is accepted. CheckArgs fills in ON when /s:,
        /// /cp: or /rp: is given without /b:.
        /// </summary>
        public static string ArgBackup = null;
        public static string ArgExclude = null;
        /// <summary>
        /// Parsed form of ArgExclude. It stays null when /x: is absent, and the scan then skips no
        /// paths by pattern.
        /// </summary>
        public static ExcludeFilter Exclude = null;
        public static bool ArgExitUnprotected = false;
        /// <summary>
        /// Count of files whose check returned the unprotected code (-2). With /eu, any non-zero
        /// value makes ResultExitCode return 4.
        /// </summary>
        public static int UnprotectedCount = 0;
        public static bool ArgCsv = false;
        public static bool ArgFileInfo = false;
        public static bool ArgParallelSet = false;
        public static bool ArgExtraFormats = false;
        public static bool ArgPurview = false;
        public static bool ArgSecretScan = false;
        public static bool ArgMail = false;
        public static bool ArgMailPw = false;
        /// <summary>
        /// Only scan mode may use /eob, and CheckEobArgs rejects it together with any set, change,
        /// generate or ledger option.
        /// </summary>
        public static bool ArgEob = false;          // /eob EOBモード（配下のEOB記録/格納フォルダを操作対象外にする）
        /// <summary>
        /// Set just before /mailpw runs on its own inside CheckArgs, so the caller can tell that
        /// nothing else should run.
        /// </summary>
        public static bool MailPwDone = false;      // /mailpw を処理済みか
        public static string ArgChangeFile = null;  // /cp（パスワード変更）
        public static string ArgRemoveFile = null;  // /rp（保護解除）
        public static string ArgDiffState = null;   // /df
        public static string ArgDiffList = null;    // /dl
        /// <summary>
        /// Each *Failed flag below is checked by ResultExitCode, which maps any of them to -11 in
        /// batch mode.
        /// </summary>
        public static bool DiffFailed = false;      // /df の処理失敗
        public static string ArgReport = null;      // /xl
        public static bool ReportFailed = false;    // /xl の処理失敗
        public static string ArgMacroList = null;   // /mc
        public static bool MacroFailed = false;     // /mc の処理失敗
        /// <summary>
        /// null when generation is off. A bare /gp stores an empty spec, and /gp:spec stores the
        /// text. CheckLedgerArgs parses it into GenLength and GenClasses.
        /// </summary>
        public static string ArgGenSpec = null;     // /gp（パスワード自動生成）
        public static string ArgLedger = null;      // /pl（パスワード台帳）
        public static string ArgExportLedger = null; // /pe（台帳CSV出力の入力）
        public static string ArgExportCsv = null;    // /po（台帳CSV出力先）
        /// <summary>
        /// Default length and character classes for generated passwords. They are replaced only
        /// when PasswordGenerator.TryParseSpec accepts the /gp spec.
        /// </summary>
        public static int GenLength = 16;
        public static string GenClasses = "ULD";
        /// <summary>
        /// Open ledger between OpenLedger and CloseLedger. Set and change paths write an entry
        /// before touching a file only while this is non-null.
        /// </summary>
        public static PasswordLedger Ledger = null;
        public static bool LedgerFailed = false;     // 台帳の書き込み失敗（終了コードを非0に）
        /// <summary>
        /// Exit code from ExportLedger (-21, -25 or -11). ResultExitCode returns it before every
        /// other failure code.
        /// </summary>
        public static int ExportExitCode = 0;        // 台帳エクスポートの失敗コード（他の終了コードより優先）
        /// <summary>
        /// Batch size for both buffered paths. The scan flushes after 512 queued files and the set
        /// path after 512 queued lines, which bounds memory and sets how much work each
        /// Parallel.ForEach gets.
        /// </summary>
        const int CHUNK = 512;
        internal const string HiddenPassword = "***";   // 伏せたパスワードの表示記号
        /// <summary>
        /// Paths already found to be a reparse point, or to lie under one. It only grows, and
        /// lookups are exact, case-sensitive string matches.
        /// </summary>
        static List<string> repPath = new List<string>();

        // 並列チェック用（GConVal.conVal.UseFastCheck 有効時・バッチ間隔0のみ）
        // 無効時・間隔ありのときは従来の逐次処理。
        class PendingItem
        {
            /// <summary>
            /// null marks a note line (a folder excluded or failed). Such an item carries a
            /// ready-made Line and Row and is written as-is when the buffer is flushed.
            /// </summary>
            public string Path;        // 通常ファイル（注記行は null）
            public FileInfo Fi;
            public string Line;        // ログ行（注記行用）
            public string[] Row;
            /// <summary>
            /// Filled by the parallel phase of FlushPending. An exception becomes {"-11", message}.
            /// A null left here makes the ordered phase run the check again on one thread.
            /// </summary>
            public string[] Result;    // CheckPassword の結果
            /// <summary>
            /// Modified time, size and masked owner, filled only when /fi is on.
            /// </summary>
            public string[] Info;      // /fi の属性列（更新日時・サイズ・所有者）
            public string ReportPath;  // 注記行のレポート用パス
            public FPMacro.Info Macro; // マクロ検査結果
            public string Purview;     // /pv の共有範囲
            public string Secret;      // /sd の機密文字列種別
        }
        /// <summary>
        /// Files and note lines are queued together in scan order, so the flushed log keeps each
        /// folder's note at its place among the file results.
        /// </summary>
        static readonly List<PendingItem> pending = new List<PendingItem>();

        /// <summary>
        /// True when either /pe: or /po: is given. CheckLedgerArgs then requires both and forbids
        /// every other job option.
        /// </summary>
        public static bool ExportMode
        {
            get { return ArgExportLedger != null || ArgExportCsv != null; }
        }

        public static bool ChangeMode
        {
            get { return ArgChangeFile != null || ArgRemoveFile != null; }
        }

        /// <summary>
        /// Input file for /cp: or /rp:. /cp: wins if both are set, but CheckArgs rejects that
        /// combination.
        /// </summary>
        public static string ChangeInputFile
        {
            get { return ArgChangeFile ?? ArgRemoveFile; }
        }

        /// <summary>
        /// Picks the process exit code, strongest first. For example, a failed export (-21) beats a
        /// diff failure (-11), which beats /eu's 4. Outside batch mode it always returns 0.
        /// </summary>
        public static int ResultExitCode()  // 台帳/エクスポート等の失敗を終了コードへ反映
        {
            if (FPMain.batchMode && ExportExitCode != 0) return ExportExitCode; // 最優先
            if (FPMain.batchMode && (DiffFailed || ReportFailed || MacroFailed || LedgerFailed)) return -11;
            if (FPMain.batchMode && ArgExitUnprotected && UnprotectedCount > 0) return 4;  // /eu
            return 0;
        }

        public static void Init_CommandMode()
        {
            // 0xFFFFFFFF is the Win32 value for attaching to the parent process's console, so
            // output reaches the window the tool was started from.
            AttachConsole(0xFFFFFFFF);
            // AutoFlush is set next so each line shows up at once instead of waiting in the
            // writer's buffer.
            stdout = new StreamWriter(Console.OpenStandardOutput());
            stdout.AutoFlush = true;
        }
        public static void Term_CommandMode()
        {
            // Needs Init_CommandMode to have run first; stdout is null otherwise and Flush would
            // throw.
            stdout.Flush();
            FreeConsole();
            stdout = null;
        }

        /// <summary>
        /// Returns true when the full path, or any ancestor made of the text before a backslash,
        /// has a reparse target. The first match is cached in repPath, so that exact path answers
        /// at once next time.
        /// </summary>
        private static bool CheckRepPoint(string fullname)
        {
            if (repPath.Contains(fullname)) return true;

            // The full path is tested first; the loop below tests only proper prefixes.
            ReparsePoint reppoint = new ReparsePoint(fullname);
            if (reppoint.Target != null)
            {
                repPath.Add(fullname);
                return true;
            }
            else
            {
                // Walks prefixes by backslash position. For C:\a\b.xlsx it tests "C:" and then
                // "C:\a". Because the loop needs index > 0, a path that starts with a backslash
                // only gets the full-path test above.
                int startIndex = 0;
                int index = fullname.IndexOf("\\", startIndex);
                while (index > 0)
                {
                    ReparsePoint reppoint2 = new ReparsePoint(fullname.Substring(0, index));
                    if (reppoint2.Target != null)
                    {
                        repPath.Add(fullname.Substring(0, index));
                        return true;
                    }
                    startIndex = index + 1;
                    index = fullname.IndexOf("\\", startIndex);
                }
                return false;
            }
        }

        /// <summary>
        /// Public scan entry. It recurses from the root and then flushes what is left in the
        /// buffer. In sequential mode the buffer is empty, so the flush does nothing.
        /// </summary>
        public static void ListFiles(DirectoryInfo dirinfo)
        {
            ListFilesRec(dirinfo);
            FlushPending();   // 蓄えたファイルの並列チェック結果を出力
        }

        /// <summary>
        /// Read afresh on every call. The batch interval must be zero or less for parallel
        /// checking, because the sequential loop is the only place that sleeps between files.
        /// </summary>
        static bool ParallelCheck { get { return GConVal.conVal.UseFastCheck && GConVal.conVal.BatchIntervalTime <= 0; } }

        // ログ1行を（並列時は蓄積して）記録
        // reportPath: レポートに残すパス（省略時は row のパス）
        private static void AddLine(string line, string[] row, string reportPath = null)
        {
            // In parallel mode a note line is queued, not written, so it lands in the same order
            // as the file results around it.
            if (ParallelCheck)
            {
                pending.Add(new PendingItem { Line = line, Row = row, ReportPath = reportPath });
                return;
            }
            // false tells FPReport this is a note, not a file result. The report path defaults to
            // the row's path column.
            FPReport.Record(row[0], row[1], reportPath ?? row[2], null, false);
            FPOther.ExecLog(line, row);
        }

        // 集計用の3列行（状態コード, 詳細, パス）
        private static string[] Row(string code, string msg, string path)
        {
            // Turns null detail and path into empty strings, so every row always has exactly three
            // non-null columns: code, detail, path.
            return new string[] { code, msg ?? "", path ?? "" };
        }

        // 結果1行を「code:msg","path"」の形式で記録
        private static void LogResult(string code, string msg, string path)
        {
            string DQ = FPMain.LogDQ;
            // Leaves out the colon when the detail is empty, so "SC:msg" or just "SC".
            // FPMain.LogDQ is the quote used around each column; /dq sets it to a double quote.
            FPOther.ExecLog(DQ + code + (msg == "" ? "" : ":" + msg) + DQ + "," + DQ + path + DQ, Row(code, msg, path));
        }

        // 結果1行を「code:msg","path"」の形式で記録（msg が空でも区切りを付ける）
        private static void LogResultColon(string code, string msg, string path)
        {
            string DQ = FPMain.LogDQ;
            // Always writes the colon, so an empty detail gives "ER:". The set, change and
            // file-not-found error lines use this form.
            FPOther.ExecLog(DQ + code + ":" + msg + DQ + "," + DQ + path + DQ, Row(code, msg, path));
        }

        // CSV行の最初の区切り以降（パスワード列）を伏せる
        internal static string HideSetLine(string line)
        {
            // Keeps the text up to and including the first comma outside double quotes and
            // replaces the rest with ***. For example, "C:\a,b.xlsx",pw,new becomes
            // "C:\a,b.xlsx",***, because the comma inside the quotes is skipped.
            if (string.IsNullOrEmpty(line))
                return line;
            bool inquote = false;
            int comma = -1;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                    inquote = !inquote;
                else if (line[i] == ',' && !inquote)
                {
                    comma = i;
                    break;
                }
            }
            // If a quote never closes, no comma counts as outside quotes. The first comma anywhere
            // is used instead, so "C:\a.xlsx,pw becomes "C:\a.xlsx,***. A line with no comma at
            // all is returned unchanged.
            if (comma < 0 & inquote)
                comma = line.IndexOf(',');  // 引用符が閉じていない行
            return comma < 0 ? line : line.Substring(0, comma + 1) + HiddenPassword;
        }

        // 例外メッセージ等に含まれるパスワードを伏せる
        internal static string HidePasswords(string text, params string[] passwords)
        {
            // Replaces every ordinal occurrence of each non-empty password with ***. Null or empty
            // entries in the list are skipped, and null text or a null list returns the text as it
            // is.
            if (string.IsNullOrEmpty(text) || passwords == null)
                return text;
            foreach (string p in passwords)
                if (!string.IsNullOrEmpty(p) && text.IndexOf(p, StringComparison.Ordinal) >= 0)
                    text = text.Replace(p, HiddenPassword);
            return text;
        }

        /// <summary>
        /// Flushes the scan buffer in two phases. First, file items are checked in parallel
        /// (protection, purview, secret scan, /fi columns, macros). Then every item, notes
        /// included, is walked in queue order on one thread, building the log line and the
        /// collector records. The batch goes out with one ExecLogLines call.
        /// </summary>
        private static void FlushPending()
        {
            if (pending.Count == 0) return;
            // Only real files go to the workers. Note lines need no check and are handled in the
            // ordered loop.
            List<PendingItem> batch = pending.FindAll(p => p.Path != null);

            // Clamps the worker count between 2 and 8: 1 core gives 2, 4 cores give 4, 16 cores
            // give 8.
            int workers = Math.Min(8, Math.Max(2, System.Environment.ProcessorCount));
            Parallel.ForEach(batch, new ParallelOptions { MaxDegreeOfParallelism = workers }, p =>
            {
                // An exception is stored as result code -11 with its message, which
                // CheckResultLine later shows as ER, so one bad file does not stop the batch.
                try { p.Result = FPMain.CheckPassword(p.Path, false); }
                catch (Exception e) { p.Result = new[] { FPMain.RET_ERROR.ToString(), e.Message }; }
                if (p.Result != null)
                    p.Purview = PurviewCheck.ForResult(p.Path, p.Result);
                if (p.Result != null)
                    p.Secret = SecretScan.ForResult(p.Path, p.Result);
                // 属性取得とマクロ検査もスレッド並列で済ませる
                if (ArgFileInfo)
                    p.Info = FileInfoCols(p.Fi);
                // The macro detector gets PR or UP, or null when the result is neither or is
                // missing.
                if (FPMacro.Enabled)
                    p.Macro = FPMacro.Detect(p.Path, p.Result != null ? CodeOf(p.Result) : null);
            });

            List<string> log = new List<string>();
            List<string[]> rows = new List<string[]>();
            foreach (PendingItem p in pending)
            {
                if (p.Path == null)  // 注記行はそのまま
                {
                    FPReport.Record(p.Row[0], p.Row[1], p.ReportPath ?? p.Row[2], null, false);
                    log.Add(p.Line);
                    rows.Add(p.Row);
                    continue;
                }
                // A null result from the parallel call is retried here with the one-argument
                // CheckPassword, one file at a time.
                if (p.Result == null)
                {
                    try { p.Result = FPMain.CheckPassword(p.Path); }
                    catch (Exception e) { p.Result = new[] { FPMain.RET_ERROR.ToString(), e.Message }; }
                    p.Purview = PurviewCheck.ForResult(p.Path, p.Result);
                    p.Secret = SecretScan.ForResult(p.Path, p.Result);
                }
                // CheckResultLine runs here on one thread, so the diff, report and mail collectors
                // and UnprotectedCount are fed in scan order.
                log.Add(CheckResultLine(p.Path, p.Result, out string[] row, p.Info, p.Purview, p.Secret));
                FPMacro.Record(Shown(p.Path), row[0], p.Macro, p.Info);
                rows.Add(row);
            }
            FPOther.ExecLogLines(log, rows);
            // Both the buffer and the file counter are reset, so the next chunk starts counting
            // from zero.
            pending.Clear();
            pendingFiles = 0;
        }

        /// <summary>
        /// Counts queued files only, not note lines. A flushed chunk can therefore hold more than
        /// CHUNK items when notes are mixed in.
        /// </summary>
        private static int pendingFiles = 0;

        /// <summary>
        /// Depth-first walk: the folder's own files first, then each subfolder. The root (depth 0)
        /// is never dropped by /eob or /x. A file whose check throws is logged as ER, as in the
        /// parallel path; any other exception ends only this folder's remaining work, an ER note
        /// is written and the parent goes on.
        /// </summary>
        private static void ListFilesRec(DirectoryInfo dirinfo, int depth = 0)
        {
            FPOther.DebugLog(0, "FPBatch/ListFiles:101; Start");

            // /eob: EOBの記録フォルダ自体はスキャンしない
            if (ArgEob && depth > 0 && EobPath.IsRecordDir(dirinfo.Name)) return;

            // /x: 引数指定の除外
            if (Exclude != null && depth > 0 && Exclude.IsMatch(dirinfo.FullName, dirinfo.Name, true))
                return;

            // Finds whether this folder or an ancestor is a reparse point. The limited edition
            // logs LM and skips such folders. Otherwise, a folder whose attribute says reparse
            // point but which has no resolved target here is skipped silently, while one with a
            // target is walked.
            bool repdir = CheckRepPoint(dirinfo.FullName);
            if (FPOther.IsLimitedEdition)  // 制限版はリパースポイント配下を対象外
            {
                if (repdir)
                {
                    AddLine(FPMain.LogDQ + "LM:" + CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") + FPMain.LogDQ + "," + FPMain.LogDQ + Shown(dirinfo.FullName) + FPMain.LogDQ,
                        Row("LM", CultureControl.GetResString("CLS_ALL_MSG_EXCLUD"), Shown(dirinfo.FullName)));
                    return;
                }
            }
            // リパースポイントの検索をした場合はスルー（二重登録を防止）
            if ((repdir == false) && ((File.GetAttributes(dirinfo.FullName) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint))
            {
                // リパースポイントは対象外
                return;
            }

            // try - catchはここに移動(固有ファイルのエラーでも処理続行させる）
            try
            {
                // The try covers the whole folder, so a listing error ends this folder and logs one
                // ER note. Other folders are unaffected.
                FileInfo[] fiAry = dirinfo.GetFiles();
                foreach (FileInfo fi in fiAry)
                {
                    // /x: 引数指定の除外
                    if (Exclude != null && Exclude.IsMatch(fi.FullName, fi.Name, false))
                        continue;
                    // /eob: EOBの記録ファイルはスキャンしない
                    if (ArgEob && EobPath.IsRecordFile(fi.Name)) continue;

                    // Queued files are checked later in FlushPending. Reaching CHUNK files flushes
                    // in the middle of the walk, writing any notes queued before them too.
                    if (ParallelCheck)  // 有効時: 蓄積して CHUNK 件ごとに並列チェック
                    {
                        pending.Add(new PendingItem { Path = fi.FullName, Fi = fi });
                        if (++pendingFiles >= CHUNK) FlushPending();
                        continue;
                    }

                    FPOther.DebugLog(0, "FPBatch/ListFiles:201; fi=" + fi.ToString());
                    // Sequential path: each file is checked, logged and recorded at once, then the
                    // loop may sleep for the configured interval.
                    string[] result;
                    try { result = FPMain.CheckPassword(fi.FullName); }
                    catch (Exception e) { result = new[] { FPMain.RET_ERROR.ToString(), e.Message }; }
                    FPOther.DebugLog(0, "FPBatch/ListFiles:202; result[0]=" + (result != null ? result[0] : "null"));
                    string[] row;
                    // The /fi columns are built only when asked for. Purview and secret columns
                    // come from their own ForResult calls, and CheckResultLine decides which
                    // columns appear.
                    string[] info = ArgFileInfo ? FileInfoCols(fi) : null;  // /fi は更新日時・サイズ・所有者列として記録
                    string line = CheckResultLine(fi.FullName, result, out row, info, PurviewCheck.ForResult(fi.FullName, result), SecretScan.ForResult(fi.FullName, result));
                    if (FPMacro.Enabled)
                        FPMacro.Record(Shown(fi.FullName), row[0], FPMacro.Detect(fi.FullName, row[0]), info);
                    FPOther.ExecLog(line, row);

                    try
                    {
                        // The pause between files only happens in sequential mode, since any
                        // interval above zero turns ParallelCheck off. An exception from Sleep is
                        // only debug-logged.
                        if (GConVal.conVal.BatchIntervalTime > 0)
                        {
                            FPOther.DebugLog(0, "FPBatch/ListFiles:204 ; Sleep; BatchIntervalTime=" + GConVal.conVal.BatchIntervalTime.ToString());
                            Thread.Sleep(GConVal.conVal.BatchIntervalTime);
                        }
                    }
                    catch (Exception e)
                    {
                        FPOther.DebugLog(e.HResult, e.Message);
                    }
                }
                // Subfolders are visited after all files of this folder, each one level deeper so
                // the depth-0 exemptions do not apply to them.
                DirectoryInfo[] diAry = dirinfo.GetDirectories();
                foreach (DirectoryInfo di in diAry)
                {
                    FPOther.DebugLog(0, "--FPBatch/ListFiles:301; dirinfo.GetDirectories Start");
                    ListFilesRec(di, depth + 1);
                    FPOther.DebugLog(0, "--FPBatch/ListFiles:302; dirinfo.GetDirectories End");
                }
                FPOther.DebugLog(0, "FPBatch/ListFiles:999; End");
            }
            catch (Exception er)
            {
                FPOther.DebugLog(er.HResult, er.Message);
                // The row's path column stays empty; the folder path goes to the report
                // separately, so the report can name the folder that failed.
                AddLine(FPMain.LogDQ + "ER:" + er.Message + FPMain.LogDQ,
                    Row("ER", er.Message, ""), Shown(dirinfo.FullName));
                return;
            }
        }

        // 結果行を作り、差分・レポート・メール用に記録する（info/purview/secret があれば列を追加）
        private static string CheckResultLine(string path, string[] result, out string[] row, string[] info, string purview = null, string secret = null)
        {
            // Converts the path to its displayed form first, so the log, diff, report, mail and
            // macro records all see the same text. Extra columns follow in the order /fi, /pv,
            // /sd, and the row is padded so purview always sits at index 6 and the secret column
            // at index 7.
            path = Shown(path);
            string line = CheckResultLine(path, result, out row);
            FPDiff.Record(path, row[0], info);
            FPReport.Record(row[0], row[1], path, info, true);
            FPMail.Record(row[0], path);    // /mail 用の記録
            // With no extra columns, the three-column row and plain line from the base overload
            // are returned as they are.
            if (info == null && purview == null && secret == null) return line;
            string DQ = FPMain.LogDQ;
            // /fi /pv /sd の順で列を追加
            List<string> list = new List<string>(row);
            if (info != null)
            {
                foreach (string v in info) line += "," + DQ + v + DQ;
                list.AddRange(info);
            }
            if (purview != null)
            {
                line += "," + DQ + purview + DQ;
                // Without /fi, three empty cells keep purview at index 6. For example, the base
                // columns 0-2 plus three blanks put purview at index 6.
                if (!ArgFileInfo)
                    list.AddRange(new[] { "", "", "" });  // /fi なしでも列位置を揃える
                list.Add(purview);
            }
            if (secret != null)
            {
                line += "," + DQ + secret + DQ;
                while (list.Count < 7) list.Add("");  // 機密文字列列の位置を揃える
                list.Add(secret);
            }
            row = list.ToArray();
            return line;
        }

        // 結果コードを状態コード（PR/UP）に変換する
        private static string CodeOf(string[] result)
        {
            // Maps -2 to UP and -1 to PR. Any other number, a missing first element or non-numeric
            // text gives null.
            if (result == null || result.Length == 0 || !int.TryParse(result[0], out int code)) return null;
            return code == FPMain.RET_UNPROTECT ? "UP"
                : code == FPMain.RET_PROTECT ? "PR"
                : null;
        }

        // /fi 用の属性列【更新日時(yyyy/MM/dd HH:mm:ss)・サイズ(byte)・所有者】
        private static string[] FileInfoCols(FileInfo fi)
        {
            // Both values start empty, so a file that cannot be read still produces three columns.
            // The date uses invariant culture with a 24-hour clock, and the size is in bytes.
            string t = "", n = "";
            try
            {
                t = fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                n = fi.Length.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "FPBatch/FileInfoCols: " + e.Message + " -> " + fi.FullName);
            }
            // The owner column is passed through FPLog.MaskAccount before it is written.
            return new[] { t, n, FPLog.MaskAccount(Owner(fi.FullName)) };  // 所有者はマスクして出力
        }

        /// <summary>
        /// Reads the file's owner SID and turns it into an account name. An unknown SID is returned
        /// as its SID text; any other failure returns an empty string and is debug-logged.
        /// </summary>
        private static string Owner(string path)
        {
            try
            {
                SecurityIdentifier sid = new FileInfo(path).GetAccessControl(AccessControlSections.Owner)
                    .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (sid == null) return "";
                try { return sid.Translate(typeof(NTAccount)).Value; }
                catch (Exception) { return sid.Value; }     // 解決できない場合はSIDのまま
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "FPBatch/Owner: " + e.Message + " -> " + path);
                return "";
            }
        }
        private static string CheckResultLine(string path, string[] result, out string[] row)
        {
            string DQ = FPMain.LogDQ;
            if (result == null)
            {
                row = Row("ER", "", path);
                return DQ + "ER" + DQ + "," + DQ + path + DQ;
            }
            string status;
            switch (int.Parse(result[0]))
            {
                case FPMain.RET_PROTECT: status = "PR"; break;
                // Interlocked keeps the unprotected count correct even if this runs on several
                // threads at once.
                case FPMain.RET_UNPROTECT: status = "UP"; Interlocked.Increment(ref UnprotectedCount); break;
                case FPMain.RET_TIMEOUT: case FPMain.RET_ERROR: case FPMain.RET_BAD_FILE:
                    status = "ER"; break;
                case FPMain.RET_EXCEPT: status = "--"; break;
                case FPMain.RET_FREELIMIT: status = "LM"; break;
                case FPMain.RET_CANT_PROSESS: status = "CP"; break;
                default:
                    // Any other code that carries a message becomes a note line, written with a
                    // leading space as " --:message". Without a message it falls through to the
                    // plain "--" status.
                    if (result.Length > 1 && result[1] != "")  // 注記行
                    {
                        row = Row("--", result[1], path);
                        return DQ + " --:" + result[1] + DQ + "," + DQ + path + DQ;
                    }
                    status = "--"; break;
            }
            // For example, result {"-1","x"} on C:\a.docx gives the row PR / x / C:\a.docx and,
            // with /dq, the line "PR:x","C:\a.docx".
            string detail = result.Length > 1 ? result[1] : "";
            row = Row(status, detail, path);
            return DQ + status + (detail == "" ? "" : ":" + detail) + DQ + "," + DQ + path + DQ;
        }

        /// <summary>
        /// Reads the /s: list as Shift-JIS, one file per line. With /ps, lines are queued for the
        /// parallel setter. A line that cannot be queued first flushes the queue and is then run on
        /// its own, so results keep the file's line order.
        /// </summary>
        public static void SetFiles(string inputFile)
        {
            using (StreamReader sr = new StreamReader(inputFile, Encoding.GetEncoding("shift_jis")))
            {
                string line = "";

                while ((line = sr.ReadLine()) != null)
                {
                    if (ArgParallelSet)
                    {
                        // For example, lines A and B are queued, and C is refused. The flush
                        // writes A and B, and only then does SetLine handle C.
                        if (QueueSetLine(line)) continue;
                        FlushSetPending();
                    }
                    SetLine(line);
                }
                // Final flush for lines still queued when the file ends.
                FlushSetPending();
            }
        }

        class SetItem
        {
            /// <summary>
            /// Raw input line, kept only so a failure can be logged through HideSetLine.
            /// </summary>
            public string Line;
            public string Path;
            public string Password;
            /// <summary>
            /// True when the password was generated, which changes which setter and which
            /// change-log call are used.
            /// </summary>
            public bool Generated;     // /gp で生成したパスワード
            /// <summary>
            /// Ledger id from the batch AddEntries call, matched to this item by position.
            /// </summary>
            public string LedgerId;
            /// <summary>
            /// Result and Error are filled by the parallel phase and read back in input order.
            /// </summary>
            public string[] Result;
            public Exception Error;
        }
        static List<SetItem> setPending = new List<SetItem>();
        /// <summary>
        /// Full paths already queued in this batch, compared without case. A repeat goes to the
        /// sequential path, which flushes first, so the two writes to one file never run at once.
        /// </summary>
        static HashSet<string> setPendingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // バッチ内の重複パス（並列書き込みの衝突防止）

        // CSVの1行を分割
        private static string[] SplitSetLine(string line)
        {
            // CsvToArrayListSingle already removes one layer of quotes. A field that is still
            // wrapped loses one more: """a""" becomes "a" and then a.
            string[] pw = CsvToArrayListSingle(line).ToArray();
            for (int j = 0; j < pw.Length; j++)
                if (pw[j].StartsWith("\"") && pw[j].EndsWith("\""))
                    pw[j] = pw[j].Substring(1, pw[j].Length - 2);
            return pw;
        }

        // /gp 指定時のパスワード生成
        private static string GeneratePassword(string path)
        {
            // The length comes from PasswordGenerator.LengthFor for this path, starting from
            // GenLength; the character classes come from GenClasses.
            return PasswordGenerator.Generate(PasswordGenerator.LengthFor(path, GenLength), GenClasses);
        }

        // 台帳に記録する結果コード
        internal static string LedgerCode(string[] result)
        {
            // Ledger status: -4 is SC, -7 and -11 are ER, -14 is LM, -12 is CP, and everything
            // else is "--". A null result is ER.
            if (result == null) return "ER";
            switch (int.Parse(result[0]))
            {
                case FPMain.RET_SET_SUCCESS: return "SC";
                case FPMain.RET_BAD_FILE: return "ER";
                case FPMain.RET_ERROR: return "ER";
                case FPMain.RET_FREELIMIT: return "LM";
                case FPMain.RET_CANT_PROSESS: return "CP";
                default: return "--";
            }
        }

        // 台帳へのentry記録に失敗した行の結果
        internal static string[] LedgerEntryError()
        {
            // Result used when a ledger entry could not be written. Code -11 makes LogSetResult
            // print ER with the ledger message.
            return new[] { FPMain.RET_ERROR.ToString(), CultureControl.GetResString("CLS_LEDGER_ERR_ENTRY") };
        }

        // 台帳entry→設定→台帳へ結果の順（entry記録に失敗したら設定しない）
        private static string[] SetWithLedger(string path, string pw, bool generated)
        {
            // Writes the ledger entry before changing the file, so the ledger already holds the
            // password when the file is protected. If the entry fails, the file is never touched,
            // the ledger is marked failed and the exit code becomes -11.
            string id;
            string[] r;
            try { id = Ledger.AddEntry("SET", generated, path, pw); }
            catch (Exception e)
            {
                Ledger.MarkFailed();
                LedgerFailed = true;
                FPOther.DebugLog(e.HResult, "FPBatch/SetWithLedger: " + e.GetType().Name);
                return LedgerEntryError();
            }
            // A generated password goes through SetPasswordNoChangeLog, and the operation is then
            // recorded by FPLog.ChangeOp, instead of SetPassword's own logging.
            if (generated) { r = FPMain.SetPasswordNoChangeLog(path, pw); FPLog.ChangeOp(path, r, "SET"); }
            else r = FPMain.SetPassword(path, pw);
            Ledger.AddResult(id, LedgerCode(r));
            return r;
        }

        // 並列設定用に行を蓄積（蓄積できない行は逐次処理へ）
        private static bool QueueSetLine(string line)
        {
            // Returns true when the line is dealt with (queued, or empty) and false when SetLine
            // must handle it. A false return is how lines needing error messages, other file
            // types, network drives, the /eob store, repeated paths or bad CSV reach the
            // sequential path.
            if (line == "") return true; // 空行は逐次でも何もしない
            try
            {
                string[] pw = SplitSetLine(line);
                string path = pw[0];
                // /p: wins over the password column. A blank column with no /gp leaves pass null,
                // so SetLine can log the exact reason.
                string pass = ArgPassword ?? (pw.Length > 1 && pw[1].Trim() != "" ? pw[1] : null);
                if (pass == null && ArgGenSpec == null)
                    return false;
                if (!File.Exists(path)) return false;
                string ext = Path.GetExtension(path);
                // The extension must be a supported type, looked up in upper case without the dot,
                // so ".xlsx" becomes "XLSX".
                if (ext == "" || !DRAVOLIXPrm.extData.ContainsKey(ext.Substring(1).ToUpper())) return false; // 対象拡張子以外は逐次で個別記録
                if (CheckNwDrv(path)) return false;          // ネットワークドライブは逐次へ
                if (InEobStore(path)) return false;          // /eob の格納フォルダは逐次へ
                // HashSet.Add returns false on a repeat. The second line for C:\a.xlsx therefore
                // waits until the first one's batch is finished.
                if (!setPendingPaths.Add(Path.GetFullPath(path))) return false; // 同一パスは逐次へ
                bool generated = pass == null;
                if (generated) pass = GeneratePassword(path);
                setPending.Add(new SetItem { Line = line, Path = path, Password = pass, Generated = generated });
            }
            catch (Exception) { return false; } // パース不正は逐次へ
            // A full chunk is flushed right away, so the queue never holds more than CHUNK lines.
            if (setPending.Count >= CHUNK) FlushSetPending();
            return true;
        }

        /// <summary>
        /// Flushes queued set lines in three steps: ledger entries for the whole batch in input
        /// order, then parallel SetPasswordWithoutOffice calls, then logging and ledger results in
        /// input order. If the ledger batch fails, no file in the batch is touched and every line
        /// logs the ledger-entry error.
        /// </summary>
        private static void FlushSetPending()
        {
            if (setPending.Count == 0) return;
            bool ledgerOk = true;
            if (Ledger != null)
                try
                {   // 台帳entryは入力順で一括記録
                    string[] ids = Ledger.AddEntries(setPending
                        .Select(p => Tuple.Create("SET", p.Generated, p.Path, p.Password)).ToList());
                    // The ids come back in the same order as the tuples, so index i belongs to
                    // setPending[i].
                    for (int i = 0; i < ids.Length; i++) setPending[i].LedgerId = ids[i];
                }
                catch (Exception e)
                {   // 台帳entry記録に失敗したら本体にも手を付けない
                    ledgerOk = false;
                    Ledger.MarkFailed();
                    LedgerFailed = true;
                    FPOther.DebugLog(e.HResult, "FPBatch/FlushSetPending: " + e.GetType().Name);
                }
            // Same 2-to-8 worker clamp as the scan.
            int workers = Math.Min(8, Math.Max(2, System.Environment.ProcessorCount));
            if (ledgerOk)
                Parallel.ForEach(setPending, new ParallelOptions { MaxDegreeOfParallelism = workers }, p =>
                {
                    try
                    {
                        p.Result = FPMain.SetPasswordWithoutOffice(p.Path, p.Password);
                    }
                    catch (Exception e)
                    {
                        p.Error = e;
                    }
                });
            foreach (SetItem p in setPending) // 結果出力は入力順
            {
                try
                {
                    if (!ledgerOk) { LogSetResult(LedgerEntryError(), p.Path); continue; }
                    // Rethrown so the stored error goes through the same masking catch as errors
                    // raised here.
                    if (p.Error != null) throw p.Error;
                    string[] r;
                    // A non-null parallel result only needs its change log. The generated case
                    // uses FPLog.ChangeOp; a supplied password goes to FPMain.LogChange.
                    if (p.Result != null)
                    {
                        r = p.Result;
                        if (p.Generated) FPLog.ChangeOp(p.Path, r, "SET");
                        else FPMain.LogChange(p.Path, r, p.Password);
                    }
                    else if (p.Generated)
                    {
                        r = FPMain.SetPasswordNoChangeLog(p.Path, p.Password);
                        FPLog.ChangeOp(p.Path, r, "SET");
                    }
                    else r = FPMain.SetPassword(p.Path, p.Password);
                    // The ledger result is written only after a successful batch entry, under the
                    // id assigned earlier.
                    if (Ledger != null) Ledger.AddResult(p.LedgerId, LedgerCode(r));
                    LogSetResult(r, p.Path);
                }
                catch (Exception e)
                {
                    // Both the line's password and /p: are masked in the message, and the echoed
                    // input line keeps only its path column.
                    string msg = HidePasswords(e.Message, p.Password, ArgPassword);
                    FPOther.DebugLog(e.HResult, msg);
                    FPOther.DebugLog(0, HideSetLine(p.Line));
                    LogResultColon("ER", msg, HideSetLine(p.Line));
                }
            }
            // Both the queue and the path set are cleared, so a path may be queued again in the
            // next batch.
            setPending.Clear();
            setPendingPaths.Clear();
        }

        /// <summary>
        /// Sequential set for one CSV line (path, password). /p: wins. /gp fills in only when the
        /// password column is missing or blank. Otherwise a missing or blank column logs its own
        /// error and p2 stays null, so nothing is set.
        /// </summary>
        private static void SetLine(string line)
        {
            string[] pw; string p2 = null;
            try
            {
                // Empty lines produce no log output.
                if (line == "") return; // 空行はスルー

                pw = SplitSetLine(line);

                // The missing file is reported with the path as written in the line.
                if (!File.Exists(pw[0]))
                {
                    LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_FILENOTFOUND"), pw[0]);
                    return;
                }
                bool generated = false;
                if (ArgPassword != null)
                    p2 = ArgPassword; // コマンドライン指定を優先
                else if (ArgGenSpec != null && (pw.Length <= 1 || pw[1].Trim() == ""))
                {
                    p2 = GeneratePassword(pw[0]);
                    generated = true;
                }
                else if (pw.Length <= 1) { LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_PWNOTSET"), pw[0]); }
                else if (pw[1].Trim() == "") { LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_PWBLANK"), pw[0]); }
                else
                    p2 = pw[1];

                // p2 is non-null only when a password was found or generated. The limited-edition
                // network check, the /eob store check and then ledger use are tested in that
                // order.
                if (p2 != null)
                {
                    if (CheckNwDrv(pw[0]))  // ネットワークドライブは対象外（制限版のみ）
                        LogResultColon("LM", CultureControl.GetResString("CLS_ALL_MSG_EXCLUD"), pw[0]);
                    else if (InEobStore(pw[0]))  // /eob の格納フォルダは操作対象外
                        LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_EOBSTORE"), pw[0]);
                    else if (Ledger != null)
                    {
                        LogSetResult(SetWithLedger(pw[0], p2, generated), pw[0]);
                    }
                    else LogSetResult(FPMain.SetPassword(pw[0], p2), pw[0]);
                }
            }
            catch (Exception er)
            {
                // Any password that could appear in the exception text is masked, and the echoed
                // input keeps only its first column.
                string msg = HidePasswords(er.Message, p2, ArgPassword); // 例外メッセージ経由のパスワード露出を防止
                FPOther.DebugLog(er.HResult, msg);
                FPOther.DebugLog(0, HideSetLine(line));
                LogResultColon("ER", msg, HideSetLine(line));
            }
        }

        /// <summary>
        /// Always one line at a time; /ps does not apply to change or remove.
        /// </summary>
        public static void ChangeFiles(string inputFile, bool remove)
        {
            using (StreamReader sr = new StreamReader(inputFile, Encoding.GetEncoding("shift_jis")))
            {
                string line = "";
                while ((line = sr.ReadLine()) != null)
                    ChangeLine(line, remove);
            }
        }

        // /cp・/rp の1行処理（pw列=旧パスワード、newpw列=新パスワード）
        private static void ChangeLine(string line, bool remove)
        {
            // Columns are path, old password, new password. The old password is always required.
            // /rp: forbids a new one. /cp: needs one unless /gp generates it. For example,
            // "C:\a.xlsx,old,new" changes the password, and "C:\a.xlsx,old" under /rp: removes it.
            if (line == "") { return; } // 空行はスルー
            string path = "";
            string[] pw = null;

            try
            {
                pw = SplitSetLine(line);
                path = pw[0];

                if (!File.Exists(path))
                {
                    LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_FILENOTFOUND"), path);
                    return;
                }
                // A blank or whitespace-only column counts as missing.
                string oldpw = pw.Length > 1 && pw[1].Trim() != "" ? pw[1] : null; // pw列は旧パスワード
                if (oldpw == null)
                {
                    LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_OLDPWNOTSET"), path);
                    return;
                }
                string newpw = pw.Length > 2 && pw[2].Trim() != "" ? pw[2] : null; // newpw列（/rp では指定しない）
                bool generated = false;
                // Generation fills only an empty new-password column, and never under /rp:.
                if (!remove && newpw == null && ArgGenSpec != null)
                {
                    newpw = GeneratePassword(path);
                    generated = true;
                }
                if (remove)
                {
                    if (newpw != null)
                    {
                        LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_RP_NEWPW"), path);
                        return;
                    }
                }
                else if (newpw == null)
                {
                    LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_NEWPWNOTSET"), path);
                    return;
                }
                if (CheckNwDrv(path))  // ネットワークドライブは対象外（制限版のみ）
                {
                    LogResultColon("LM", CultureControl.GetResString("CLS_ALL_MSG_EXCLUD"), path);
                    return;
                }
                if (InEobStore(path))  // /eob の格納フォルダは操作対象外
                {
                    LogResultColon("ER", CultureControl.GetResString("CLS_BAT_ERR_EOBSTORE"), path);
                    return;
                }
                if (Ledger != null)
                {
                    string id;
                    // The ledger gets the operation name and an empty password for a removal, so
                    // no new secret is stored.
                    try { id = Ledger.AddEntry(remove ? "REMOVE" : "CHANGE", generated, path, remove ? "" : newpw); }
                    catch (Exception e)
                    {
                        Ledger.MarkFailed();
                        LedgerFailed = true;
                        FPOther.DebugLog(e.HResult, "FPBatch/ChangeLine: " + e.GetType().Name);
                        LogSetResult(LedgerEntryError(), path);
                        return;
                    }
                    // newpw is null for a removal, so the same call both changes and removes.
                    string[] r = FPMain.ChangePassword(path, oldpw, newpw);
                    Ledger.AddResult(id, LedgerCode(r));
                    LogSetResult(r, path);
                }
                else LogSetResult(FPMain.ChangePassword(path, oldpw, newpw), path);
            }
            catch (Exception er)
            {
                string msg = er.Message;
                // Every column after the path is masked in the message, so both the old and the
                // new password are hidden.
                if (pw != null) for (int i = 1; i < pw.Length; i++) msg = HidePasswords(msg, pw[i]); // パスワード列を伏せる
                FPOther.DebugLog(er.HResult, msg);
                LogResultColon("ER", msg, path);
            }
        }

        /// <summary>
        /// Writes a set or change result with LogResult, so an empty detail has no colon. -4 is SC,
        /// -7 and -11 are ER, -3 and unknown codes are "--", -14 is LM and -12 is CP.
        /// </summary>
        private static void LogSetResult(string[] result, string path)
        {
            if (result == null) { LogResult("ER", "", path); return; }
            switch (int.Parse(result[0]))
            {
                case FPMain.RET_SET_SUCCESS: // 設定成功
                    LogResult("SC", result[1], path);
                    break;
                case FPMain.RET_BAD_FILE:
                    LogResult("ER", result[1], path); //ダイアログ・ログ表示用を使用
                    break;
                case FPMain.RET_ERROR:
                    LogResult("ER", result[1], path); //ダイアログ・ログ表示用を使用
                    break;
                case FPMain.RET_EXCEPT: // 非サポートファイル
                    LogResult("--", result[1], path);
                    break;
                case FPMain.RET_FREELIMIT: // 制限版のネットワークドライブ対象外
                    LogResult("LM", result[1], path);
                    break;
                case FPMain.RET_CANT_PROSESS:
                    LogResult("CP", result[1], path);
                    break;
                default:
                    LogResult("--", result[1], path);
                    break;
            }
        }

        // 制限版でネットワークドライブ・UNC・リパースポイント配下かを判定
        public static bool CheckNwDrv(string fullName)
        {
            // Only the limited edition can get true. The path is made full first, so a relative
            // one names its real drive. A path starting with two backslashes is UNC; otherwise the
            // first character is taken as a drive letter and DriveInfo reports whether it is a
            // network drive. For example, a mapped Z: drive is excluded in the limited edition.
            fullName = Path.GetFullPath(fullName);
            if (fullName.Substring(0, 2) == "\\\\")
            {
                if (FPOther.IsLimitedEdition) return true;        // UNC形式は対象外
            }
            else
            {
                DriveInfo folderDrv = new DriveInfo(fullName.Substring(0, 1));  // ドライブレターの取得
                if (folderDrv.DriveType == DriveType.Network && FPOther.IsLimitedEdition) return true; // ネットワークドライブは対象外
            }

            //リパースポイント自体（jctやリンク等）の先がネットワークドライブかUNCは対象外
            if (FPOther.IsLimitedEdition && CheckRepPoint(fullName)) return true;  // ネットワークドライブは対象外

            return false;
        }

        // コマンドライン起動時の処理(ネットワークドライブの検知)
        public static int CheckInitNwDrv()
        {
            // The limited edition refuses batch mode outright: it prints the message and returns
            // -14 before any path is looked at.
            if (FPOther.IsLimitedEdition)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_PRG_ERR_BATCHMODE"));
                return -14;
            }
            if (ArgCheckPath != null)
            {
                if (Path.GetFullPath(ArgCheckPath).Substring(0, 2) == "\\\\")
                {
                    if (FPOther.IsLimitedEdition)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_PRG_ERR_NWDRV"));
                        return -14;        // UNC形式は対象外
                    }
                }
                else
                {
                    DriveInfo folderDrv = new DriveInfo(Path.GetFullPath(ArgCheckPath).Substring(0, 1));  // ドライブレターの取得
                    if (folderDrv.DriveType == DriveType.Network && FPOther.IsLimitedEdition)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_PRG_ERR_NWDRV"));
                        return -14; // ネットワークドライブは対象外
                    }
                }

                // リパースポイント自体（jctやリンク等）の先がネットワークドライブかUNCは対象外
                if (FPOther.IsLimitedEdition)
                {
                    if (CheckRepPoint(ArgCheckPath))
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_PRG_ERR_NWDRV"));
                        return -14; // ネットワークドライブは対象外
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Validates the command line in stages: the launch gate (-13), help (-1), switch parsing
        /// (-21 on an unknown switch), /mailpw on its own, then cross-checks. The cross-checks only
        /// set paramError, so every conflict is printed before -21 is returned. Filesystem checks
        /// come after that and return -24 or -25 at the first failure.
        /// </summary>
        public static int CheckArgs(string[] args)
        {
            int ret = 0;
            // The gate reads the full process command line, including the program path. The
            // switches themselves come from args.
            string[] arr = Environment.GetCommandLineArgs();
            bool fccmode = false;

            // Launcher 経由（環境変数）またはコマンドラインに FPCCMD を含むかを判定
            if (Environment.GetEnvironmentVariable("FPCCMD_LAUNCHER") == "1") fccmode = true;
            // Any element containing FPCCMD, in any letter case, opens the gate, as does the
            // launcher variable set to 1.
            foreach (string str in arr)
            {
                if (str.ToUpper().IndexOf("FPCCMD") >= 0) { fccmode = true; break; }
            }
            if (fccmode == false)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_RUNCMD"));
                return -13;
            }

            // Help is checked before parsing, so any argument containing /h or /? anywhere shows
            // help; "/c:D:/hr" would too.
            if (CheckCmdHelp(args))
            {
                Console.WriteLine(Application.ProductName + "  Version " + Application.ProductVersion + "  (c)" + Application.CompanyName);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_01"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_02") + Environment.NewLine);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_03"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_04"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_05"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_06"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_07"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_20") + Environment.NewLine);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_08"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_09"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_18"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_19"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_21"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_27"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_28"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_29"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_30"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_36"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_37"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_38"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_39"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_40"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_41") + Environment.NewLine);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_10"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_11"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_12"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_13"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_14"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_15"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_22") + Environment.NewLine);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_23"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_24"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_25"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_26") + Environment.NewLine);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_31"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_32"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_33"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_34"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_35") + Environment.NewLine);
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_16"));
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_HLP_17"));
                return (-1); // Helpは-1扱い
            }

            int pos = 0;

            for (int i = 0; i < args.Length; i++)
            {
                // pos <= 0 means there is no colon, or the colon is the first character; the token
                // is then read as a plain flag. Switch names are matched in upper case, so /Dq and
                // /DQ are the same.
                pos = args[i].IndexOf(":");
                if (pos <= 0) // ：がなし
                {
                    switch (args[i].ToUpper())
                    {
                        case "/SM": // ステータス画面の非表示
                            ArgSIO = false;
                            break;
                        case "/NC":
                            ArgNoCMT = true;
                            break;
                        case "/DQ": // ログ出力をダブルクォーテーションで括る
                            FPMain.LogDQ = "\"";
                            break;
                        case "/EU": // 非保護（UP）ファイルがあれば終了コード4を返す
                            ArgExitUnprotected = true;
                            break;
                        case "/CSV":
                            ArgCsv = true;
                            break;
                        case "/FI": // 結果行にファイル属性【更新日時,サイズ,所有者】を追加する
                            ArgFileInfo = true;
                            break;
                        case "/PS": // /s のパスワード設定を並列実行
                            ArgParallelSet = true;
                            break;
                        case "/EF":
                            ArgExtraFormats = true;
                            break;
                        case "/PV": // 共有範囲列を追加する
                            ArgPurview = true;
                            break;
                        case "/SD": // 機密文字列列を追加する
                            ArgSecretScan = true;
                            break;
                        case "/MAIL": // 検知通知メールを送信する
                            ArgMail = true;
                            break;
                        case "/MAILPW": // メール設定のパスワード保護（単独モード）
                            ArgMailPw = true;
                            break;
                        case "/EOB": // EOBモード
                            ArgEob = true;
                            break;
                        case "/GP": // パスワード自動生成（既定の指定）
                            // An empty spec means /gp with its default settings, different from
                            // null, which means no generation.
                            ArgGenSpec = "";
                            break;
                        default:
                            Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : " + args[i]);
                            return -21;
                    }
                }
                else  // ：あり
                {
                    // The name is cut at the first colon, so in "/c:C:\x" pos is 2, the name is
                    // "/C" and the value is "C:\x" with its original case.
                    switch (args[i].ToUpper().Substring(0, pos))
                    {
                        case "/P": // パスワード入力
                            ArgPassword = args[i].Substring(pos + 1);
                            break;
                        case "/L": // ログファイル名
                            ArgLogName = args[i].Substring(pos + 1);
                            break;
                        case "/C": // チェック対象フォルダ
                            ArgCheckPath = args[i].Substring(pos + 1);
                            break;
                        case "/S": // 設定ファイル名
                            ArgPwSetFile = args[i].Substring(pos + 1);
                            break;
                        case "/B": // バックアップモード
                            ArgBackup = args[i].Substring(pos + 1);
                            break;
                        case "/X": // 除外パターン
                            ArgExclude = args[i].Substring(pos + 1);
                            break;
                        case "/CP": // パスワード変更（入力ファイル）
                            ArgChangeFile = args[i].Substring(pos + 1);
                            break;
                        case "/RP": // 保護解除（入力ファイル）
                            ArgRemoveFile = args[i].Substring(pos + 1);
                            break;
                        case "/DF": // 差分記録（前回結果ファイル）
                            ArgDiffState = args[i].Substring(pos + 1);
                            break;
                        case "/DL": // 差分ファイル一覧（出力）
                            ArgDiffList = args[i].Substring(pos + 1);
                            break;
                        case "/XL": // レポートの出力（.xlsx）
                            ArgReport = args[i].Substring(pos + 1);
                            break;
                        case "/MC": // マクロ一覧の出力
                            ArgMacroList = args[i].Substring(pos + 1);
                            break;
                        case "/GP": // パスワード自動生成の指定
                            ArgGenSpec = args[i].Substring(pos + 1);
                            break;
                        case "/PL": // パスワード台帳
                            ArgLedger = args[i].Substring(pos + 1);
                            break;
                        case "/PE": // 台帳CSVエクスポートの入力＝台帳ファイル
                            ArgExportLedger = args[i].Substring(pos + 1);
                            break;
                        case "/PO": // 台帳CSVエクスポートの出力先
                            ArgExportCsv = args[i].Substring(pos + 1);
                            break;
                        default:
                            // The value of an unknown keyed switch is shown as *** since it might
                            // be a password: "/q:abc" prints "/q:***", and "/q:" prints "/q:".
                            Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : " + args[i].Substring(0, pos + 1) + (pos + 1 < args[i].Length ? HiddenPassword : ""));
                            return -21;
                    }
                }
            }

            if (ret != 0) return ret;

            // /mailpw は単独指定のみ。主処理へは流さない
            if (ArgMailPw)
            {
                // /mailpw must be the only argument. Its own return code becomes CheckArgs's
                // result and no other work runs.
                if (args.Length != 1)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /mailpw");
                    return -21;
                }
                MailPwDone = true;
                return FPMail.ProtectCommand();
            }

            // From here on, errors only set this flag, so the user sees every conflict in one run.
            bool paramError = false;

            if (ArgCheckPath != null && ArgPwSetFile != null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /c:" + ArgCheckPath + " <-> /s:" + ArgPwSetFile);
                paramError = true;
            }
            if (ArgCheckPath != null && ArgPassword != null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /c:" + ArgCheckPath + " <-> /p:");
                paramError = true;
            }
            if (ChangeMode)
            {
                string chOpt = ArgChangeFile != null ? "/cp:" + ArgChangeFile : "/rp:" + ArgRemoveFile;
                if (ArgCheckPath != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /c:" + ArgCheckPath + " <-> " + chOpt);
                    paramError = true;
                }
                if (ArgPwSetFile != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /s:" + ArgPwSetFile + " <-> " + chOpt);
                    paramError = true;
                }
                if (ArgChangeFile != null && ArgRemoveFile != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /cp:" + ArgChangeFile + " <-> /rp:" + ArgRemoveFile);
                    paramError = true;
                }
                if (ArgPassword != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /p: <-> " + chOpt);
                    paramError = true;
                }
            }
            // /p: needs /s: to apply to; on its own it has no job.
            if (ArgPwSetFile == null && ArgPassword != null && !ChangeMode)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /s: = Nothing <-> /p:");
                paramError = true;            // /p: だけでの実行は不可
            }

            if (ArgCheckPath != null && ArgBackup != null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /c:" + ArgCheckPath + " <-> /b:" + ArgBackup);
                paramError = true;
            }
            // At least one job must be chosen: a scan, a set, a change or remove, or a ledger
            // export.
            if (ArgCheckPath == null && ArgPwSetFile == null && !ChangeMode && !ExportMode)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PROC") + " : /c: = Nothing  <-> /s: = Nothing");
                paramError = true;            // 仕事なしはエラーとする
            }

            if (ArgBackup != null)
            {
                // ON and OFF are matched in any case and written straight into the shared config.
                if (ArgBackup.ToUpper() == "ON") GConVal.conVal.BackupMode = true;
                else if (ArgBackup.ToUpper() == "OFF") GConVal.conVal.BackupMode = false;
                else
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : /b:" + ArgBackup);
                    paramError = true;            // 不正なバックアップモード指定はエラーとする
                }
            }

            // /x: 除外パターン
            if (ArgExclude != null)
            {
                if (ArgCheckPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /x:" + ArgExclude);
                    paramError = true;
                }
                else
                {
                    // Parse returns null for a pattern it cannot read, which is reported as a bad
                    // /x: value.
                    Exclude = ExcludeFilter.Parse(ArgExclude);
                    if (Exclude == null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : /x:" + ArgExclude);
                        paramError = true;
                    }
                }
            }

            // /eu /fi は /c:、/ps は /s: と組み合わせる
            if (ArgExitUnprotected && ArgCheckPath == null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /eu");
                paramError = true;
            }
            if (ArgFileInfo && ArgCheckPath == null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /fi");
                paramError = true;
            }
            if (ArgParallelSet && ArgPwSetFile == null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /s: = Nothing <-> /ps");
                paramError = true;
            }

            // /df /dl 差分出力
            if (ArgDiffState != null || ArgDiffList != null)
            {
                // /dl: needs /df:, and /df: needs /c:. Neither may be blank. After full-path
                // normalization, the state file, the diff list and the log must be three different
                // files, compared without case. For example, /df:st.txt with /dl:.\st.txt resolves
                // to the same file and is rejected.
                if (ArgDiffState == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /df: = Nothing <-> /dl:" + ArgDiffList);
                    paramError = true;
                }
                else if (ArgCheckPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /df:" + ArgDiffState);
                    paramError = true;
                }
                else if (ArgDiffState.Trim() == "" || (ArgDiffList != null && ArgDiffList.Trim() == ""))
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : " + (ArgDiffState.Trim() == "" ? "/df:" : "/dl:"));
                    paramError = true;
                }
                else
                {
                    string stPath = SafeFullPath(ArgDiffState); //記録ファイルと差分一覧は必ず分ける
                    // Without /dl:, the diff list defaults to the name FPDiff derives from the
                    // state file. A failure to derive it gives null and is reported as a bad path.
                    string liPath = SafeFullPath(ArgDiffList ?? FPDiffDefault(ArgDiffState));
                    string lgPath = SafeFullPath(ArgLogName ?? FPOther.logName); //ログは記録ファイルと兼用不可
                    if (stPath == null || liPath == null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : " + (stPath == null ? "/df:" + ArgDiffState : "/dl:" + ArgDiffList));
                        paramError = true;
                    }
                    else if (string.Equals(stPath, liPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /df:" + ArgDiffState + "  <-> /dl:" + ArgDiffList);
                        paramError = true;
                    }
                    else if (lgPath != null && (string.Equals(stPath, lgPath, StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(liPath, lgPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS")
                            + " : /l:" + ArgLogName + "  <-> " + (string.Equals(stPath, lgPath, StringComparison.OrdinalIgnoreCase) ? "/df:" + ArgDiffState : "/dl:" + (ArgDiffList ?? liPath)));
                        paramError = true;
                    }
                }
            }

            // /xl: レポート（.xlsx）出力
            if (ArgReport != null)
            {
                // The report must resolve to a path ending in .xlsx (any case) that is not the
                // log, the diff state file or the diff list. A comparison with a missing (null)
                // path is simply false.
                string reportPath = ArgReport.Trim() == "" ? null : SafeFullPath(ArgReport);
                if (ArgCheckPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /xl:" + ArgReport);
                    paramError = true;
                }
                else if (reportPath == null || !string.Equals(Path.GetExtension(reportPath), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : /xl:" + ArgReport);
                    paramError = true;
                }
                else
                {
                    string lgPath = SafeFullPath(ArgLogName ?? FPOther.logName);
                    string stPath = ArgDiffState != null ? SafeFullPath(ArgDiffState) : null;
                    string liPath = ArgDiffState != null ? SafeFullPath(ArgDiffList ?? FPDiffDefault(ArgDiffState)) : null;
                    string conflict = string.Equals(reportPath, lgPath, StringComparison.OrdinalIgnoreCase) ? "/l:" + (ArgLogName ?? lgPath)
                        : string.Equals(reportPath, stPath, StringComparison.OrdinalIgnoreCase) ? "/df:" + ArgDiffState
                        : string.Equals(reportPath, liPath, StringComparison.OrdinalIgnoreCase) ? "/dl:" + (ArgDiffList ?? liPath)
                        : null;
                    if (conflict != null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /xl:" + ArgReport + "  <-> " + conflict);
                        paramError = true;
                    }
                }
            }

            // /mc: マクロ一覧
            if (ArgMacroList != null)
            {
                // The macro list must not be the log, either diff file or the /xl report. The
                // first clash found is the one named.
                string macPath = ArgMacroList.Trim() == "" ? null : SafeFullPath(ArgMacroList);
                if (ArgCheckPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /mc:" + ArgMacroList);
                    paramError = true;
                }
                else if (macPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : /mc:" + ArgMacroList);
                    paramError = true;
                }
                else
                {
                    string lgPath = SafeFullPath(ArgLogName ?? FPOther.logName);
                    string stPath = ArgDiffState != null ? SafeFullPath(ArgDiffState) : null;
                    string liPath = ArgDiffState != null ? SafeFullPath(ArgDiffList ?? FPDiffDefault(ArgDiffState)) : null;
                    string xlPath = ArgReport != null ? SafeFullPath(ArgReport) : null;
                    string conflict = string.Equals(macPath, lgPath, StringComparison.OrdinalIgnoreCase) ? "/l:" + (ArgLogName ?? lgPath)
                        : string.Equals(macPath, stPath, StringComparison.OrdinalIgnoreCase) ? "/df:" + ArgDiffState
                        : string.Equals(macPath, liPath, StringComparison.OrdinalIgnoreCase) ? "/dl:" + (ArgDiffList ?? liPath)
                        : string.Equals(macPath, xlPath, StringComparison.OrdinalIgnoreCase) ? "/xl:" + ArgReport
                        : null;
                    if (conflict != null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /mc:" + ArgMacroList + "  <-> " + conflict);
                        paramError = true;
                    }
                }
            }

            // /mail: 検知通知メール。メール設定を実行前に読み込んで検証する
            if (ArgMail)
            {
                if (ArgCheckPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /mail");
                    paramError = true;
                }
                else
                {
                    string conf;
                    // conf holds the name of the first bad setting, or null. The mail password
                    // must be readable by FPMail, and a configured pickup folder must already
                    // exist. Only a fully valid configuration is stored in FPMail.Settings.
                    MailSettings ms = FPMail.Load(DRAVOLIXConfig.ConfigFilePath, out conf);
                    if (ms != null) conf = FPMail.Validate(ms);
                    if (conf == null && !FPMail.CanUnprotect(ms.Password)) conf = "Password";
                    if (conf == null && !string.IsNullOrWhiteSpace(ms.PickupDirectory))            // 配達用フォルダが存在するか先に確認する
                        if (!Directory.Exists(SafeFullPath(ms.PickupDirectory.Trim()) ?? ""))
                            conf = "PickupDirectory";
                    if (conf != null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_MAIL_CONF") + " : " + conf);
                        paramError = true;
                    }
                    else FPMail.Settings = ms;
                }
            }

            // Ledger and generation rules are checked in their own helper, but they still only add
            // to paramError.
            if (CheckLedgerArgs()) paramError = true;

            // /eob: 組み合わせ検査
            if (ArgEob && CheckEobArgs()) paramError = true;

            // /s: 指定時は /b: 未指定ならバックアップON
            if (ArgPwSetFile != null && ArgBackup == null)
            {
                // /s:, /cp: and /rp: all default to backup ON when /b: is absent.
                ArgBackup = "ON";
                GConVal.conVal.BackupMode = true;
            }
            if (ChangeMode && ArgBackup == null)
            {
                ArgBackup = "ON";
                GConVal.conVal.BackupMode = true;
            }
            // /p:"" is an error. It is written to the log rather than the console.
            if (ArgPassword != null && ArgPassword.Length == 0)
            {
                // /p:"" は指定漏れとして扱う
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_PWBLANK") + FPMain.LogDQ);
                paramError = true;
            }

            // /l: と /s:（同じログファイル名）は不整合
            if (ArgPwSetFile != null && ArgLogName != null && ArgPwSetFile.ToUpper() == ArgLogName.ToUpper())
            {
                // These log-name checks compare the raw text in upper case without path
                // normalization, so only exactly matching spellings are caught.
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /l:" + ArgLogName + "  <-> /s:" + ArgPwSetFile);
                paramError = true;
            }
            // /l: と /cp・/rp（同じログファイル名）は不整合
            if (ChangeMode && ArgLogName != null && ChangeInputFile.ToUpper() == ArgLogName.ToUpper())
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /l:" + ArgLogName + "  <-> " + (ArgChangeFile != null ? "/cp:" : "/rp:") + ChangeInputFile);
                paramError = true;
            }
            // /l: と /c（同じログファイル名）は不整合
            if (ArgCheckPath != null && ArgLogName != null && ArgCheckPath.ToUpper() == ArgLogName.ToUpper())
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /l:" + ArgLogName + "  <-> /c:" + ArgCheckPath);
                paramError = true;
            }

            // All argument errors have now been printed, and the run stops with -21.
            if (paramError) return (-21);

            // A missing scan root stops the run with -24 before any log or output file is set up.
            if (ArgCheckPath != null && Directory.Exists(ArgCheckPath) == false)
            {
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_DIRNOTEXIST") + " : " + ArgCheckPath + FPMain.LogDQ);
                return (-24); // ターゲットディレクトリが存在しない
            }
            if (ArgLogName != null)
            {
                try
                {
                    // Opening for append creates the log if needed. If that fails, the previous
                    // log name is kept and both messages go to that log.
                    using (StreamWriter sw = new StreamWriter(ArgLogName, true)) { }
                    FPOther.logName = ArgLogName;
                }
                catch (Exception e)
                {
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_LOGCANTCREATE")
                        + " : " + ArgLogName + FPMain.LogDQ);
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_LOGCREATECURR")
                        + " : " + FPOther.logName + FPMain.LogDQ);
                    FPOther.DebugLog(e.HResult, "FPBatch/CheckArgs: LogFile: " + e.Message + " -> " + ArgLogName);
                }
            }

            // /df 記録ファイルの読込
            if (ArgDiffState != null)
            {
                // The previous state is loaded for the scan root. A load error, or a missing
                // parent folder for the diff list, stops the run with -25.
                FPDiff.StateFile = ArgDiffState;
                FPDiff.DiffFile = ArgDiffList;
                string diffMsg = FPDiff.Load(ArgCheckPath);
                if (diffMsg != null)
                    diffMsg += " : " + ArgDiffState;
                else if (!Directory.Exists(Path.GetDirectoryName(SafeFullPath(ArgDiffList ?? FPDiffDefault(ArgDiffState)))))
                    diffMsg = CultureControl.GetResString("CLS_BAT_ERR_DF_WRITE") + " : " + (ArgDiffList ?? FPDiffDefault(ArgDiffState));
                if (diffMsg != null)
                {
                    FPOther.ExecLog(FPMain.LogDQ + diffMsg + FPMain.LogDQ);
                    return (-25);
                }
            }

            // /xl の出力先が書ける場所か（親フォルダが存在し、フォルダではないこと）
            if (ArgReport != null)
            {
                string rpPath = SafeFullPath(ArgReport);
                // The report target must not be an existing folder, and its parent folder must
                // exist. For example, D:\out\r.xlsx needs D:\out to be there.
                bool rpOk = rpPath != null && !Directory.Exists(rpPath)
                    && Directory.Exists(Path.GetDirectoryName(rpPath));
                if (!rpOk)
                {
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_XL_WRITE") + " : " + ArgReport + FPMain.LogDQ);
                    return (-25);
                }
                FPReport.ReportFile = ArgReport;
            }

            // /mc の出力先が書ける場所か（親フォルダが存在し、フォルダではないこと）
            if (ArgMacroList != null)
            {
                // Same rule for the macro list: its parent folder must exist and the target must
                // not be a folder.
                string mcPath = SafeFullPath(ArgMacroList);
                bool mcOk = mcPath != null && !Directory.Exists(mcPath)
                    && Directory.Exists(Path.GetDirectoryName(mcPath));
                if (!mcOk)
                {
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_MC_WRITE") + " : " + ArgMacroList + FPMain.LogDQ);
                    return (-25);
                }
                FPMacro.ListFile = ArgMacroList;
            }

            // The /s: file must exist (otherwise -25 at once) and be openable. An open failure
            // sets -25 but does not return early.
            if (ArgPwSetFile != null)
            {
                if (File.Exists(ArgPwSetFile))
                {
                    try
                    {
                        using (StreamReader srinput = new StreamReader(ArgPwSetFile, true)) { }
                    }
                    catch (Exception e)
                    {
                        FPOther.DebugLog(e.HResult, "FPBatch/CheckArgs: InputFile: " + e.Message + " -> " + ArgPwSetFile);
                        FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_INFILENOTEXIST") + " : " + ArgPwSetFile + FPMain.LogDQ);
                        ret = -25;
                    }
                }
                else
                {
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_INFILENOTEXIST") + " : " + ArgPwSetFile + FPMain.LogDQ);
                    return (-25);
                }
            }
            // /cp・/rp の入力ファイルの読込確認
            if (ChangeMode && ArgCheckPath == null && ArgPwSetFile == null)
            {
                // The change input is probed only when no scan or set job is also given. Those
                // combinations were already rejected above.
                string chInput = ChangeInputFile;
                bool chInputOk = File.Exists(chInput);
                if (chInputOk)
                    try { using (new StreamReader(chInput, true)) { } }
                    catch (Exception e)
                    {
                        FPOther.DebugLog(e.HResult, "FPBatch/CheckArgs: InputFile: " + e.Message + " -> " + chInput);
                        chInputOk = false;
                    }
                if (!chInputOk)
                {
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_BAT_ERR_INFILENOTEXIST") + " : " + chInput + FPMain.LogDQ);
                    return (-25);
                }
            }

            return (ret);
        }

        // /eob と組み合わせられない引数を拒否する
        private static bool CheckEobArgs()
        {
            // /eob needs /c:. Every set, change, generate, backup or ledger option it appears with
            // is printed separately as a conflict.
            bool paramError = false;
            if (ArgCheckPath == null)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /c: = Nothing <-> /eob");
                paramError = true;
            }
            List<string> incons = new List<string>();
            if (ArgPwSetFile != null) incons.Add("/s:" + ArgPwSetFile);
            if (ArgPassword != null) incons.Add("/p:");
            if (ArgChangeFile != null) incons.Add("/cp:" + ArgChangeFile);
            if (ArgRemoveFile != null) incons.Add("/rp:" + ArgRemoveFile);
            if (ArgBackup != null) incons.Add("/b:" + ArgBackup);
            if (ArgParallelSet) incons.Add("/ps");
            if (ArgGenSpec != null) incons.Add(ArgGenSpec == "" ? "/gp" : "/gp:" + ArgGenSpec);
            if (ArgLedger != null) incons.Add("/pl:" + ArgLedger);
            if (ArgExportLedger != null) incons.Add("/pe:" + ArgExportLedger);
            if (ArgExportCsv != null) incons.Add("/po:" + ArgExportCsv);
            foreach (string p in incons)
            {
                Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /eob <-> " + p);
                paramError = true;
            }
            return paramError;
        }

        // /eob の格納フォルダ判定用。フォルダの存在確認をメモする
        private static readonly Dictionary<string, bool> dirExistsCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Process-wide memo of folder existence, locked for calls from several threads. Each
        /// folder is checked once and the answer is kept for the rest of the run; an exception
        /// counts as not existing.
        /// </summary>
        private static bool DirExistsCached(string dir)
        {
            lock (dirExistsCache)
            {
                bool r;
                if (!dirExistsCache.TryGetValue(dir, out r))
                {
                    try { r = Directory.Exists(dir); } catch (Exception) { r = false; }
                    dirExistsCache[dir] = r;
                }
                return r;
            }
        }

        // /eob で操作対象にしない格納フォルダ配下か
        private static bool InEobStore(string path)
        {
            // Applies in set and change mode whether or not /eob was given, using the shared memo.
            return InEobStore(path, DirExistsCached);
        }

        /// <summary>
        /// Takes the existence check as a parameter so callers can pick the memo. A path that
        /// cannot be normalized counts as not in a store.
        /// </summary>
        internal static bool InEobStore(string path, Func<string, bool> dirExists)
        {
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return false; }
            return EobPath.FindStoreMark(full, dirExists) != null;
        }

        // 呼び出しごとに独立したフォルダ存在確認のメモ
        internal static Func<string, bool> NewDirExistsMemo()
        {
            // Each call returns its own dictionary, so separate users do not share answers. The
            // lock lets one memo be used from several threads.
            Dictionary<string, bool> memo = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            return (string dir) =>
            {
                lock (memo)
                {
                    bool r;
                    if (!memo.TryGetValue(dir, out r))
                    {
                        try { r = Directory.Exists(dir); } catch (Exception) { r = false; }
                        memo[dir] = r;
                    }
                    return r;
                }
            };
        }

        // /eob 時は出力するパスを表示用に置き換える
        private static string Shown(string path)
        {
            // Paths are only replaced under /eob; null and empty paths are returned unchanged.
            if (!ArgEob || string.IsNullOrEmpty(path)) return path;
            return EobPath.Display(path);
        }

        // /gp・/pl・/pe・/po の組み合わせ検査
        private static bool CheckLedgerArgs()
        {
            // Checks /gp, /pl: and the export pair. /gp needs /s: or /cp: and /pl:, and cannot be
            // combined with /rp: or /p:. /pl: needs a set or change job and must not be the log or
            // the input file. Export needs both /pe: and /po:, non-blank, different from each
            // other and from the log, and no other job option.
            bool paramError = false;
            string logFull = SafeFullPath(ArgLogName ?? FPOther.logName);

            if (ArgGenSpec != null)
            {
                int len; string classes;
                if (!PasswordGenerator.TryParseSpec(ArgGenSpec, out len, out classes))
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : /gp:" + ArgGenSpec);
                    paramError = true;
                }
                else
                {
                    // Only a spec that parses replaces the default length and classes.
                    GenLength = len;
                    GenClasses = classes;
                }
                if (ArgPwSetFile == null && ArgChangeFile == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /s: = Nothing <-> /gp");
                    paramError = true;
                }
                if (ArgRemoveFile != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /rp:" + ArgRemoveFile + " <-> /gp");
                    paramError = true;
                }
                if (ArgPassword != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /p: <-> /gp");
                    paramError = true;
                }
                if (ArgLedger == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /pl: = Nothing <-> /gp");
                    paramError = true;
                }
            }

            if (ArgLedger != null)
            {
                string ledgerPath = ArgLedger.Trim() == "" ? null : SafeFullPath(ArgLedger);
                // Resolves whichever input the ledger must differ from: the /s: file, else the
                // change input.
                string inputPath = SafeFullPath(ArgPwSetFile ?? ChangeInputFile ?? "");
                if (ArgPwSetFile == null && !ChangeMode)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : /s: = Nothing <-> /pl:" + ArgLedger);
                    paramError = true;
                }
                else if (ledgerPath == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : /pl:" + ArgLedger);
                    paramError = true;
                }
                else
                {
                    string conflict = string.Equals(ledgerPath, logFull, StringComparison.OrdinalIgnoreCase) ? "/l:" + (ArgLogName ?? logFull)
                        : string.Equals(ledgerPath, inputPath, StringComparison.OrdinalIgnoreCase)
                        ? (ArgPwSetFile != null ? "/s:" + ArgPwSetFile : (ArgChangeFile != null ? "/cp:" + ArgChangeFile : "/rp:" + ArgRemoveFile))
                        : null;
                    if (conflict != null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /pl:" + ArgLedger + "  <-> " + conflict);
                        paramError = true;
                    }
                }
            }

            if (ExportMode)
            {
                if (ArgExportLedger == null || ArgExportCsv == null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_NOTENOUGH") + " : "
                        + (ArgExportLedger == null ? "/pe: = Nothing <-> /po:" + ArgExportCsv : "/po: = Nothing <-> /pe:" + ArgExportLedger));
                    paramError = true;
                }
                else
                {
                    string inPath = ArgExportLedger.Trim() == "" ? null : SafeFullPath(ArgExportLedger);
                    string outPath = ArgExportCsv.Trim() == "" ? null : SafeFullPath(ArgExportCsv);
                    if (inPath == null || outPath == null)
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_PARAM") + " : " + (inPath == null ? "/pe:" + ArgExportLedger : "/po:" + ArgExportCsv));
                        paramError = true;
                    }
                    else if (string.Equals(inPath, outPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /pe:" + ArgExportLedger + "  <-> /po:" + ArgExportCsv);
                        paramError = true;
                    }
                    else if (string.Equals(outPath, logFull, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(inPath, logFull, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS")
                            + " : /l:" + (ArgLogName ?? logFull) + "  <-> " + (string.Equals(outPath, logFull, StringComparison.OrdinalIgnoreCase) ? "/po:" + ArgExportCsv : "/pe:" + ArgExportLedger));
                        paramError = true;
                    }
                }
                // Names only the first other job option found. One is enough to reject export
                // mixed with other work.
                string otherOpt = ArgCheckPath != null ? "/c:" + ArgCheckPath
                    : ArgPwSetFile != null ? "/s:" + ArgPwSetFile
                    : ArgChangeFile != null ? "/cp:" + ArgChangeFile
                    : ArgRemoveFile != null ? "/rp:" + ArgRemoveFile
                    : ArgPassword != null ? "/p:"
                    : ArgBackup != null ? "/b:" + ArgBackup
                    : ArgGenSpec != null ? "/gp"
                    : ArgLedger != null ? "/pl:" + ArgLedger
                    : null;
                if (otherOpt != null)
                {
                    Console.WriteLine(CultureControl.GetResString("CLS_BAT_ERR_INCONS") + " : /pe: <-> " + otherOpt);
                    paramError = true;
                }
            }
            return paramError;
        }

        // 台帳を追記用に開く（なければ作成）
        public static int OpenLedger()
        {
            // Does nothing without /pl:. The ledger password comes from the DRAVOLIX_LEDGER_PASSWORD
            // environment variable and may be null. On failure msg is a resource key, which is
            // logged, and -25 is returned.
            if (ArgLedger == null) return 0;
            string msg;
            Ledger = PasswordLedger.OpenForAppend(ArgLedger,
                Environment.GetEnvironmentVariable("DRAVOLIX_LEDGER_PASSWORD"), out msg);
            if (Ledger == null)
            {
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString(msg) + " : " + ArgLedger + FPMain.LogDQ);
                return -25;
            }
            FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString(Ledger.Created
                ? (Ledger.HasMasterKey ? "CLS_LEDGER_LOG_CREATED_MASTER" : "CLS_LEDGER_LOG_CREATED") : "CLS_LEDGER_LOG_OPEN")
                + ArgLedger + FPMain.LogDQ);
            // A newly created ledger without a master key gets a warning line in the log.
            if (Ledger.Created && !Ledger.HasMasterKey)
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_LEDGER_WARN_NO_MASTER") + FPMain.LogDQ);
            return 0;
        }

        /// <summary>
        /// A write failure recorded by the ledger during the run sets LedgerFailed, so the exit
        /// code becomes -11. The ledger is then disposed and the field cleared, so a second call
        /// does nothing.
        /// </summary>
        public static void CloseLedger()
        {
            if (Ledger == null) return;
            if (Ledger.WriteFailed)
            {
                LedgerFailed = true;
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_LEDGER_ERR_RESULT")
                    + " : " + ArgLedger + FPMain.LogDQ);
            }
            Ledger.Dispose();
            Ledger = null;
        }

        // /pe・/po: 台帳をCSVへ出力し、件数とMAC不一致行を報告する
        public static void ExportLedger()
        {
            // Logs a warning first, then refuses to overwrite a CSV target that already looks like
            // a ledger (-21). After the export, n is the number of rows written, skipped the
            // rows left out because their result is not SC, and bad the count of rows that failed
            // the MAC check; any bad row makes the exit code -11.
            FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_LEDGER_EXPORT_WARN") + FPMain.LogDQ);
            if (File.Exists(ArgExportCsv) && PasswordLedger.LooksLikeLedger(ArgExportCsv))
            {
                // 出力先が台帳ファイルなら上書きしない
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_LEDGER_ERR_CSV_IS_LEDGER")
                    + " : " + ArgExportCsv + FPMain.LogDQ);
                ExportExitCode = -21;
                return;
            }
            int bad, skipped;
            int n = PasswordLedger.ExportCsv(ArgExportLedger, ArgExportCsv,
                Environment.GetEnvironmentVariable("DRAVOLIX_LEDGER_PASSWORD"), out string msg, out bad, out skipped);
            if (n < 0)
            {
                // Only a CSV write error names the output file and counts as a processing failure
                // (-11). Other errors name the ledger and give -25.
                bool csv = msg == "CLS_LEDGER_ERR_CSV_WRITE";
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString(msg)
                    + " : " + (csv ? ArgExportCsv : ArgExportLedger) + FPMain.LogDQ);
                ExportExitCode = csv ? -11 : -25; // 出力書込失敗は処理失敗
                return;
            }
            FPOther.ExecLog(FPMain.LogDQ + string.Format(CultureControl.GetResString("CLS_LEDGER_EXPORT_DONE"), n, skipped)
                + " : " + ArgExportCsv + FPMain.LogDQ);
            if (bad > 0)
            {
                FPOther.ExecLog(FPMain.LogDQ + string.Format(CultureControl.GetResString("CLS_LEDGER_EXPORT_BAD"), bad) + FPMain.LogDQ);
                ExportExitCode = -11; // MAC不一致行あり＝失敗
            }
            FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_LEDGER_EXPORT_AFTER") + FPMain.LogDQ);
        }

        /// <summary>
        /// Returns null instead of throwing for null, empty or malformed paths, so callers can
        /// report a bad switch value.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try { return Path.GetFullPath(path); }
            catch (Exception) { return null; } // 不正な文字列はnullへ
        }
        /// <summary>
        /// Wraps FPDiff.DefaultDiffFile and returns null if the name cannot be derived.
        /// </summary>
        private static string FPDiffDefault(string stateFile)
        {
            try { return FPDiff.DefaultDiffFile(stateFile); }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Substring match in lower case, so /H, /help or any value that contains /h also counts as
        /// a help request.
        /// </summary>
        static private bool CheckCmdHelp(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower().IndexOf("/h") >= 0) return true; // /h以外の記述が混ざっても検出できてしまうのは仕様
                if (args[i].ToLower().IndexOf("/?") >= 0) return true; // /?も対象
            }
            return false;
        }

        /// <summary>
        /// Parses the first CSV record in the text. Physical lines are joined while the quote count
        /// is odd, and an ApplicationException is thrown if the quotes never balance. A trailing
        /// comma is added so every field ends with one. For example, a, "b,c" ,"d""e" gives a, b,c
        /// and d"e.
        /// </summary>
        public static List<String> CsvToArrayListSingle(string csvText)
        {
            //入力された値を行ごとに分ける
            csvText = csvText.Trim(new char[] { '\r', '\n' });
            //正規表現オブジェクトの作成
            Regex mRow = new Regex("^.*(?:\\n|$)", RegexOptions.Multiline);

            // A field is either a quoted run in which "" stands for a quote, or any run without
            // commas. Spaces around it and the ending comma are consumed.
            Regex mCol = new Regex("\\s*(\"(?:[^\"]|\"\")*\"|[^,]*)\\s*,",
                RegexOptions.None);
            //1行読み込む
            Match mLine = mRow.Match(csvText);

            //残りの文字列を解析するのに使う
            string targetData = mLine.Value;
            //奇数の時、"で囲まれているので続きがある
            while (CountString(targetData, "\"") % 2 == 1)
            {
                //次の行を取得する
                mLine = mLine.NextMatch();
                //成功したか調べ、失敗なら例外を発生させる
                if (!mLine.Success)
                {
                    // Thrown for an unclosed quote. Callers in this class catch it and log the
                    // line as ER.
                    throw new System.ApplicationException("不正なCSV");
                }
                //値を追加する
                targetData += mLine.Value;
            }
            //行末の改行を削除する
            targetData = targetData.TrimEnd(new char[] { '\r', '\n' });
            //行末に","を追加する
            targetData += ",";
            // Each match's group 1 is one field, taken in order.
            List<string> rowData = new List<string>();

            //1つの要素を取得する
            for (Match mCell = mCol.Match(targetData);
                mCell.Success;
                mCell = mCell.NextMatch())
            {
                //要素を取得する
                string item = mCell.Groups[1].Value;

                //要素前後の空白と改行を削除する
                //「" dr "」のように引用符の前後に空白があるとスルーされるので対策
                item = item.Trim();

                //囲んでいる"を削除する
                if (item.StartsWith("\"") && item.EndsWith("\""))
                {
                    // The outer quotes are removed and each doubled quote inside becomes one
                    // quote.
                    item = item.Substring(1, item.Length - 2);
                    //「""」を「"」にする
                    item = item.Replace("\"\"", "\"");
                }
                //追加する
                rowData.Add(item);
            }

            rowData.TrimExcess();
            return rowData;
        }

        //CSVテキストを２次元配列に直して返す
        public static List<string[]> CsvToArrayListMulti(string csvText)
        {
            // Same parsing as CsvToArrayListSingle, applied to every record in the text, with one
            // string array per record.
            List<string[]> allData = new List<string[]>();

            //入力された値を行ごとに分ける
            csvText = csvText.Trim(new char[] { '\r', '\n' });
            //正規表現オブジェクトの作成
            Regex mRow = new Regex("^.*(?:\\n|$)", RegexOptions.Multiline);
            //"で囲まれた要素を抽出するための正規表現↓
            Regex mCol = new Regex("\\s*(\"(?:[^\"]|\"\")*\"|[^,]*)\\s*,",
                RegexOptions.None);

            //1行読み込む
            for (Match mLine = mRow.Match(csvText);
                mLine.Success;
                mLine = mLine.NextMatch())
            {
                //残りの文字列を解析するのに使う
                string targetData = mLine.Value;
                //奇数の時、"で囲まれているので続きがある
                while (CountString(targetData, "\"") % 2 == 1)
                {
                    //次の行を取得する
                    mLine = mLine.NextMatch();
                    //成功したか調べ、失敗なら例外を発生させる
                    if (!mLine.Success)
                    {
                        // An unclosed quote on the last record aborts the whole parse, not only
                        // that record.
                        throw new System.ApplicationException("不正なCSV");
                    }
                    //値を追加する
                    targetData += mLine.Value;
                }
                //行末の改行を削除する
                targetData = targetData.TrimEnd(new char[] { '\r', '\n' });
                //行末に","を追加する
                targetData += ",";
                List<string> rowData = new List<string>();

                //1つの要素を取得する
                for (Match mCell = mCol.Match(targetData);
                    mCell.Success;
                    mCell = mCell.NextMatch())
                {
                    //要素を取得する
                    string item = mCell.Groups[1].Value;

                    //要素前後の空白と改行を削除する
                    //「" dr "」のように引用符の前後に空白があるとスルーされるので対策
                    item = item.Trim();

                    //囲んでいる"を削除する
                    if (item.StartsWith("\"") && item.EndsWith("\""))
                    {
                        item = item.Substring(1, item.Length - 2);
                        //「""」を「"」にする
                        item = item.Replace("\"\"", "\"");
                    }
                    //追加する
                    rowData.Add(item);
                }

                rowData.TrimExcess();
                // Records with different field counts are kept as they are; rows are not padded.
                allData.Add(rowData.ToArray());
            }

            allData.TrimExcess();
            return allData;
        }

        /// <summary>
        /// Counts occurrences by restarting one character after each match, so overlapping matches
        /// count too: "aaa" holds "aa" twice.
        /// </summary>
        public static int CountString(string strInput, string strFind)
        {
            int iRet = 0;
            int index;
            index = strInput.IndexOf(strFind);
            while (index > -1)
            {
                iRet++;
                index = strInput.IndexOf(strFind, index + 1);
            }
            return (iRet);
        }
    }
}
