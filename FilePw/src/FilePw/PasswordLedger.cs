/*
 * Maintains an append-only ledger file with three kinds of line: a header line carrying a random
 * ledger ID, K lines holding the 64-byte file key, and R lines that each hold one sealed record.
 * The file key is wrapped for the current user and, optionally, under a PBKDF2 master-password
 * key. OpenForAppend either creates the file with a fresh key or recovers the key through
 * LoadKeys, then keeps an append handle open. AddEntry and AddEntries write E records, and
 * AddResult later writes S records that point back to an entry by its ID. ReadAll reopens the file
 * on its own, decrypts every R line and attaches each S result to its E row; ExportCsv builds on
 * ReadAll. Every record is sealed by SealWith and checked by Open with a MAC bound to a label and
 * the ledger ID, and Join and Split carry tab-separated fields with backslash escapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Alsarex.Shared;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using MultiCommon;

namespace FilePw
{
    // ----------------------------------------------------------------
    // 一括更新用パスワード台帳ファイル。
    //   全文暗号化の追記専用ファイル:
    //     行1  DRAVOLIX-PWLEDGER,<版>,<台帳ID:base64>
    //     行K  K,<Kind>,<params..>,<Kの鍵付け blobbase64>   ファイルキーK(64B)の鍵付け。Kind=DPAPI-CU | PBKDF2-SHA256
    //     行R  R,<blob base64>                              1レコード = 16B IV + 暗号文 + 32B HMAC。
    //   レコードの種類はblob内の先頭トークン（E=エントリ, S=結果）。
    //   S行が書かれる前の中断は「結果不明」——結果未記録のエントリは
    //   CSV書き出しで結果未記録として出る。
    //   各レコードは AES-256-CBC + HMAC-SHA256（IVはランダム）。
    // ----------------------------------------------------------------
    internal sealed class PasswordLedger : IDisposable
    {
        /// <summary>
        /// Written as the first header field; LoadKeys and LooksLikeLedger both require the first
        /// line to start with this value followed by a comma.
        /// </summary>
        public const string MAGIC = "DRAVOLIX-PWLEDGER";
        public const string ENV_MASTER = "DRAVOLIX_LEDGER_PASSWORD";   // 環境変数名
        /// <summary>
        /// Enforced only when a ledger is created with a non-empty master; an empty master simply
        /// leaves out the PBKDF2 K line.
        /// </summary>
        public const int MASTER_MIN = 8;
        /// <summary>
        /// Passed as extra entropy to SecretStore on both protect and unprotect, so both calls must
        /// use the same bytes or existing ledgers cannot recover their key.
        /// </summary>
        private const string ENTROPY = "BelvoNex.DRAVOLIX.PasswordLedger.v1";
        /// <summary>
        /// LoadKeys accepts a recorded count only between 100000 and 10000000.
        /// </summary>
        private const int PBKDF2_ITER = 600000;   // 新規作成時のみ（読み取りは行に記録された回数を使う）
        /// <summary>
        /// Each label is hashed into its MAC, so a blob sealed as a K-line wrap fails the check if
        /// presented as an R record, and the reverse.
        /// </summary>
        private static readonly byte[] LABEL_R = Encoding.ASCII.GetBytes("DRAVOLIX-PWLEDGER-R1");
        private static readonly byte[] LABEL_K = Encoding.ASCII.GetBytes("DRAVOLIX-PWLEDGER-K1");

        /// <summary>
        /// Cleared and nulled by Dispose; AppendRecords refuses to write once it is null.
        /// </summary>
        private byte[] _key;                       // ファイルキーK（64B: encKey 32B ‖ macKey 32B）。作った側／読んだ側が復元する。
        /// <summary>
        /// Fed into every MAC, so a record copied from another ledger fails Open even under the
        /// same key.
        /// </summary>
        private byte[] _ledgerId;                  // 16B
        /// <summary>
        /// FileShare.Read lets ReadAll and LooksLikeLedger read while this handle appends, but it
        /// blocks a second writer.
        /// </summary>
        private FileStream _fs;                    // 追記専用ハンドル（開けたままで排他）
        private readonly object _lock = new object();
        public string FilePath { get; private set; }
        public bool Created { get; private set; }
        public bool HasMasterKey { get; private set; }     // PBKDF2のK行があるか（DPAPI-CU単独＝false）
        /// <summary>
        /// Set by AddResult when it swallows a failure, or by MarkFailed; nothing in this class
        /// resets it.
        /// </summary>
        public bool WriteFailed { get; private set; }      // 途中で台帳書き込みが失敗したか（E行/S行）

        /// <summary>
        /// Private, so instances come only from OpenForAppend or ReadAll, which both set FilePath
        /// first.
        /// </summary>
        private PasswordLedger() { }

        /// <summary>追記のために開く（無ければ新規作成）。失敗は errKey にキー名で返す。</summary>
        public static PasswordLedger OpenForAppend(string path, string master, out string errKey)
        {
            errKey = null;
            var led = new PasswordLedger { FilePath = path };
            try
            {
                // Rejects a path that is a directory or whose parent folder is missing, before
                // anything is created.
                var dir = new FileInfo(path);
                if (Directory.Exists(path) || dir.Directory == null || !dir.Directory.Exists)
                {
                    errKey = "CLS_LEDGER_ERR_WRITE";   // ディレクトリ指定／親ディレクトリが無い
                    return null;
                }
                // An absent or zero-length file counts as new, so an empty file is overwritten
                // with a fresh header and key rather than rejected as malformed.
                if (!dir.Exists || dir.Length == 0)
                {
                    // Example: a 7-character master fails here, while an empty or null master
                    // passes and yields a ledger that only the current user's wrap can unlock.
                    if (!string.IsNullOrEmpty(master) && master.Length < MASTER_MIN)
                    { errKey = "CLS_LEDGER_ERR_MASTER_SHORT"; return null; }
                    led.Create(master);
                }
                else
                {
                    // The key must be recovered before the append handle opens; FileMode.Append
                    // puts writes at the end, so existing lines are never rewritten.
                    if (!led.LoadKeys(path, master, out errKey)) return null;
                    led._fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                return led;
            }
            catch (Exception ex)
            {
                // Any exception, including an I/O failure inside Create, disposes the partial
                // instance to release handle and key. It keeps an errKey already set by LoadKeys,
                // or else falls back to the write error.
                FPOther.DebugLog(ex.HResult, "PasswordLedger/OpenForAppend: " + ex.GetType().Name);
                led.Dispose();
                errKey = errKey ?? "CLS_LEDGER_ERR_WRITE";
                return null;
            }
        }

        private void Create(string master)
        {
            // The ledger ID must exist before the master wrap is sealed, because Seal mixes
            // _ledgerId into its MAC.
            _key = RandomBytes(64);
            _ledgerId = RandomBytes(16);
            var lines = new List<string>();
            lines.Add(MAGIC + ",1," + Convert.ToBase64String(_ledgerId));
            // The current-user wrap is always written; the master wrap is optional.
            lines.Add("K,DPAPI-CU," + Convert.ToBase64String(
                SecretStore.ProtectBytes(_key, Encoding.UTF8.GetBytes(ENTROPY), SecretScope.CurrentUser)));
            if (!string.IsNullOrEmpty(master))
            {
                var salt = RandomBytes(16);
                // The 64 derived bytes split into AES and HMAC halves in Seal, just like the file
                // key.
                byte[] mk = DeriveKey(master, salt, PBKDF2_ITER);
                try
                {
                    // Base64 has no commas, so this line always splits into exactly the five
                    // fields that LoadKeys checks for.
                    lines.Add("K,PBKDF2-SHA256," + PBKDF2_ITER + "," + Convert.ToBase64String(salt)
                              + "," + Convert.ToBase64String(Seal(mk, LABEL_K, _key)));
                }
                finally { Array.Clear(mk, 0, mk.Length); }
                HasMasterKey = true;
            }
            // FileMode.Create truncates the absent or empty file; header and K lines are flushed
            // before Created is set.
            _fs = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            WriteLines(lines);
            Created = true;
        }

        /// <summary>ファイルキーKを復元する（まずDPAPI-CU行→マスター行）。</summary>
        private bool LoadKeys(string path, string master, out string errKey)
        {
            errKey = null;
            // ReadLines drops blank lines, so the header is the first non-empty line.
            var lines = ReadLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith(MAGIC + ",", StringComparison.Ordinal))
            { errKey = "CLS_LEDGER_ERR_FORMAT"; return false; }
            var h = lines[0].Split(',');
            if (h.Length != 3 || h[1] != "1") { errKey = "CLS_LEDGER_ERR_FORMAT"; return false; }   // 未知の版はエラー
            try { _ledgerId = Convert.FromBase64String(h[2]); } catch (FormatException) { errKey = "CLS_LEDGER_ERR_FORMAT"; return false; }
            string dpapiBlob = null;
            string[] kPbkdf2 = null;
            // If a K kind appears more than once, the last occurrence wins, because each match
            // overwrites the earlier value.
            foreach (var line in lines.Skip(1))
            {
                if (line.StartsWith("K,DPAPI-CU,", StringComparison.Ordinal)) dpapiBlob = line.Substring("K,DPAPI-CU,".Length);
                else if (line.StartsWith("K,PBKDF2-SHA256,", StringComparison.Ordinal)) { kPbkdf2 = line.Split(','); HasMasterKey = true; }
                // それ以外の行はここでは読み飛ばす
            }
            // The current-user wrap is tried first, so the same user never needs the master. A key
            // of the wrong length or an unprotect failure falls through to the master line.
            if (dpapiBlob != null)
            {
                try
                {
                    byte[] k = SecretStore.UnprotectBytes(Convert.FromBase64String(dpapiBlob),
                        Encoding.UTF8.GetBytes(ENTROPY), SecretScope.CurrentUser);
                    if (k.Length == 64) { _key = k; return true; }
                }
                catch (CryptographicException) { /* 別ユーザー環境の鍵→マスターで試す */ }
                catch (FormatException) { /* 壊れた行→マスターで試す */ }
            }
            // A PBKDF2 line without exactly five fields is ignored, which ends in the other-user
            // error.
            if (kPbkdf2 != null && kPbkdf2.Length == 5)
            {
                if (string.IsNullOrEmpty(master)) { errKey = "CLS_LEDGER_ERR_NEED_MASTER"; return false; }
                int iter;
                // The recorded count is bounded before deriving, so a header holding 0 or a huge
                // count is reported as a format error instead of being run.
                if (!int.TryParse(kPbkdf2[2], out iter) || iter < 100000 || iter > 10000000)
                { errKey = "CLS_LEDGER_ERR_FORMAT"; return false; }
                byte[] mkDerived = null;
                try
                {
                    mkDerived = DeriveKey(master, Convert.FromBase64String(kPbkdf2[3]), iter);
                    // Open returns null on a MAC mismatch, which is how a wrong master shows up.
                    byte[] k = Open(mkDerived, LABEL_K, Convert.FromBase64String(kPbkdf2[4]));
                    if (k != null && k.Length == 64) { _key = k; return true; }
                    errKey = "CLS_LEDGER_ERR_MASTER_WRONG"; return false;
                }
                catch (FormatException) { errKey = "CLS_LEDGER_ERR_FORMAT"; return false; }
                finally { if (mkDerived != null) Array.Clear(mkDerived, 0, mkDerived.Length); }
            }
            // Reached when no current-user wrap opened and no usable master line exists.
            errKey = "CLS_LEDGER_ERR_OTHER_USER"; return false;
        }

        /// <summary>共有ロック読みで全行を読む（他プロセスの追記と共存する — FileShare.Read|Write|Delete）。</summary>
        private static string[] ReadLines(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sr = new StreamReader(fs, new UTF8Encoding(false)))
            {
                var list = new List<string>();
                string ln;
                while ((ln = sr.ReadLine()) != null) if (ln != "") list.Add(ln);   // 空行は読み飛ばす
                return list.ToArray();
            }
        }

        // ---------------- 書き込み ----------------

        /// <summary>エントリレコードを1本追記する（op, generated, file=フルパスへ正規化, password=平文）。戻り値=ID。</summary>
        public string AddEntry(string op, bool generated, string file, string password)
        {
            // The caller later passes this 32-hex-digit ID to AddResult to link the outcome to
            // this entry.
            string id = Guid.NewGuid().ToString("N");
            // GetFullPath can throw on malformed paths; the raw string is then stored unchanged.
            string fileAbs; try { fileAbs = Path.GetFullPath(file); } catch (Exception) { fileAbs = file; }   // 相対→フルパス
            // Nine fields in this order are what ReadAll requires of an E row: E, ID, time, op, G
            // or M, user, machine, file, password.
            string rec = Join("E", id, Now(),
                op, generated ? "G" : "M", Environment.UserName, Environment.MachineName,
                fileAbs, password ?? "");
            // Unlike in AddResult, exceptions from AppendRecords reach the caller here.
            AppendRecords(new[] { rec });
            return id;
        }

        /// <summary>
        /// Item1 is the op, Item2 the generated flag, Item3 the file and Item4 the password. All
        /// records are sealed first and then written in one WriteLines call, so the batch gets a
        /// single write and flush. The returned IDs line up index by index with the input.
        /// </summary>
        public string[] AddEntries(IList<Tuple<string, bool, string, string>> entries)
        {
            var ids = new string[entries.Count];
            var recs = new List<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                ids[i] = Guid.NewGuid().ToString("N");
                string fileAbs; try { fileAbs = Path.GetFullPath(entries[i].Item3); } catch (Exception) { fileAbs = entries[i].Item3; }   // 相対→フルパス
                recs.Add(Join("E", ids[i], Now(),
                    entries[i].Item1, entries[i].Item2 ? "G" : "M", Environment.UserName, Environment.MachineName,
                    fileAbs, entries[i].Item4 ?? ""));
            }
            AppendRecords(recs);
            return ids;
        }

        /// <summary>結果レコードを追記する（失敗しても例外を呼び出し側に渡さない）。</summary>
        public void AddResult(string id, string code)
        {
            // A null ID links to no entry, so nothing is written.
            if (id == null) return;
            // The four fields S, ID, time and code match the only S shape that ReadAll accepts.
            try { AppendRecords(new[] { Join("S", id, Now(), code ?? "") }); }
            catch (Exception ex)
            {
                WriteFailed = true;
                FPOther.DebugLog(ex.HResult, "PasswordLedger/AddResult: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Sets the same flag that AddResult sets, for failures detected outside this class.
        /// </summary>
        public void MarkFailed() { WriteFailed = true; }

        /// <summary>
        /// The lock serializes appends against each other and against Dispose, so no record is
        /// sealed with a key that Dispose is clearing.
        /// </summary>
        private void AppendRecords(IEnumerable<string> recs)
        {
            lock (_lock)
            {
                if (_fs == null || _key == null) throw new ObjectDisposedException("PasswordLedger");
                var lines = new List<string>();
                foreach (var rec in recs)
                {
                    byte[] plain = Encoding.UTF8.GetBytes(rec);
                    // Each record gets its own random IV; the plaintext bytes are wiped even if
                    // sealing throws.
                    try { lines.Add("R," + Convert.ToBase64String(Seal(_key, LABEL_R, plain))); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                }
                WriteLines(lines);   // 書き込みは例外を上位へ（結果行はAddResult側で握る）
            }
        }

        private void WriteLines(IEnumerable<string> lines)
        {
            // Every line is either base64 or the ASCII header, so ASCII encoding loses nothing
            // here; each line ends in CRLF.
            byte[] data = new ASCIIEncoding().GetBytes(string.Concat(lines.Select(l => l + "\r\n")));
            _fs.Write(data, 0, data.Length);
            _fs.Flush(true);   // ディスクまで書き出す
        }

        /// <summary>
        /// A second call does nothing, since both fields are nulled; afterwards, appends throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_fs != null) { try { _fs.Dispose(); } catch (Exception) { /* ハンドル閉じに失敗しても終了を妨げない */ } _fs = null; }
                if (_key != null) { Array.Clear(_key, 0, _key.Length); _key = null; }
            }
        }

        // ---------------- 閲覧支援（一覧・CSV書き出し） ----------------

        /// <summary>全行を復号して返す（一覧表示・CSV書き出し用）。bad=識別できなかった行の数。</summary>
        public static List<LedgerRow> ReadAll(string path, string master, out string errKey, out int bad)
        {
            bad = 0; errKey = null;
            if (!File.Exists(path)) { errKey = "CLS_LEDGER_ERR_NOTFOUND"; return null; }
            // This instance only holds the recovered key and ledger ID for Open; it never opens an
            // append handle, and finally wipes its key.
            var led = new PasswordLedger { FilePath = path };
            // Only an IOException is mapped to a read error; other exceptions still propagate
            // after finally disposes.
            try
            {
                if (!led.LoadKeys(path, master, out errKey)) return null;
                var rows = new List<LedgerRow>();
                var byId = new Dictionary<string, LedgerRow>();
                foreach (var line in ReadLines(path))
                {
                    // Header and K lines are skipped; only R lines are decrypted.
                    if (!line.StartsWith("R,", StringComparison.Ordinal)) continue;
                    byte[] plain = null;
                    try { plain = led.Open(led._key, LABEL_R, Convert.FromBase64String(line.Substring(2))); }
                    catch (FormatException) { }
                    // Bad base64, a MAC mismatch, a bad length or bad padding each count as one
                    // bad line.
                    if (plain == null) { bad++; continue; }
                    var f = Split(Encoding.UTF8.GetString(plain));
                    Array.Clear(plain, 0, plain.Length);
                    // Example: an E record whose password contains a tab still splits into nine
                    // fields, because Escape stored that tab as a backslash and t.
                    if (f.Length == 9 && f[0] == "E")
                    {
                        var row = new LedgerRow { Id = f[1], Time = f[2], Op = f[3], Gen = f[4], User = f[5], Pc = f[6], File = f[7], Password = f[8] };
                        rows.Add(row); byId[row.Id] = row;
                    }
                    else if (f.Length == 4 && f[0] == "S")
                    {
                        // An S whose ID has no earlier E row is dropped silently; a later S for
                        // the same ID overwrites the earlier result.
                        LedgerRow row; if (byId.TryGetValue(f[1], out row)) row.Result = f[3];
                    }
                    else bad++;
                }
                return rows;
            }
            catch (IOException ex) { FPOther.DebugLog(ex.HResult, "PasswordLedger/ReadAll: " + ex.GetType().Name); errKey = "CLS_LEDGER_ERR_READ"; return null; }
            finally { led.Dispose(); }
        }

        /// <summary>CSV書き出し（結果が「SC」または未記録の行だけ・一時ファイル経由の置き換え。戻り値=行数、-1=失敗）。</summary>
        public static int ExportCsv(string ledgerPath, string csvPath, string master, out string errKey, out int bad, out int skipped)
        {
            skipped = 0;
            var rows = ReadAll(ledgerPath, master, out errKey, out bad);
            if (rows == null) return -1;
            var target = rows.Where(r => r.Result == null || r.Result == "SC").ToList();   // 未記録(E行のみ)も混ぜる
            // Counts rows whose recorded result is anything other than SC.
            skipped = rows.Count - target.Count;
            // Keyed case-insensitively by path and filled in file order, so the last target row
            // for each path is the one marked latest.
            var latest = new Dictionary<string, LedgerRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in target) latest[r.File] = r;
            Func<string, string> tr = CultureControl.GetResString;
            var sb = new StringBuilder();
            sb.Append(DailyLogFile.Csv(tr("CLS_LEDGER_CSV_HEAD").Split(','), true)).Append("\r\n");
            foreach (var r in target)
            {
                // Any op other than CHANGE or REMOVE is shown as a set.
                string op = r.Op == "CHANGE" ? tr("CLS_LEDGER_OP_CHANGE") : r.Op == "REMOVE" ? tr("CLS_LEDGER_OP_REMOVE") : tr("CLS_LEDGER_OP_SET");
                // The generation column is left blank for removals.
                string[] cells = { r.Time, r.Result ?? tr("CLS_LEDGER_RESULT_PENDING"), op, r.File, r.Password,
                                   r.Op == "REMOVE" ? "" : tr(r.Gen == "G" ? "CLS_LEDGER_GEN_G" : "CLS_LEDGER_GEN_M"), r.User, r.Pc,
                                   ReferenceEquals(latest[r.File], r) ? tr("CLS_LEDGER_LATEST") : "" };
                // CsvSafe runs on every data cell before quoting, but not on the header.
                for (int i = 0; i < cells.Length; i++) cells[i] = CsvSafe(cells[i]);
                sb.Append(DailyLogFile.Csv(cells, true)).Append("\r\n");
            }
            try
            {
                // Writing a sibling temp file first and then replacing or moving it leaves an
                // existing CSV intact if the write fails partway.
                string tmp = csvPath + ".~tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(true));
                // File.Replace is needed when the target exists, because this File.Move overload
                // throws if the destination already exists.
                if (File.Exists(csvPath)) File.Replace(tmp, csvPath, null); else File.Move(tmp, csvPath);
            }
            catch (Exception ex)
            {
                FPOther.DebugLog(ex.HResult, "PasswordLedger/ExportCsv: " + ex.GetType().Name);
                // Deleting the temp file is best effort, and its failure is ignored.
                try { File.Delete(csvPath + ".~tmp"); } catch (Exception) { }
                errKey = "CLS_LEDGER_ERR_CSV_WRITE";
                return -1;
            }
            sb.Clear();   // 書き出し済みの平文を早めに手放す
            // Counts exported rows, not the header.
            return target.Count;
        }

        /// <summary>
        /// Example: =SUM(A1) becomes '=SUM(A1), so a spreadsheet shows it as text; a value such as
        /// -5 gets the quote as well. Null and empty values are returned unchanged.
        /// </summary>
        internal static string CsvSafe(string v)
        {
            if (string.IsNullOrEmpty(v)) return v;
            switch (v[0])
            {
                case '=': case '+': case '-': case '@': case '\t': case '\r': return "'" + v;
                default: return v;
            }
        }

        /// <summary>軽判定。先頭行が正規の形でなければ false。</summary>
        public static bool LooksLikeLedger(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var sr = new StreamReader(fs, new UTF8Encoding(false)))
                {
                    // Only the first line is checked, with no blank-line skipping and no version
                    // or key validation.
                    string first = sr.ReadLine();
                    return first != null && first.StartsWith(MAGIC + ",", StringComparison.Ordinal);
                }
            }
            catch (Exception) { return false; }
        }

        // ---------------- 暗号部品 ----------------

        private static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// Returns 64 bytes so the master key can be used like the file key in Seal and Open; the
        /// UTF-8 password bytes are wiped afterwards.
        /// </summary>
        private static byte[] DeriveKey(string master, byte[] salt, int iter)
        {
            byte[] pw = Encoding.UTF8.GetBytes(master);
            try { using (var kdf = new Rfc2898DeriveBytes(pw, salt, iter, HashAlgorithmName.SHA256)) return kdf.GetBytes(64); }
            finally { Array.Clear(pw, 0, pw.Length); }
        }

        /// <summary>AES-256-CBC + HMAC-SHA256 — IVはランダム／IV16+暗号文+MAC32</summary>
        private byte[] Seal(byte[] key64, byte[] label, byte[] plain) { return SealWith(key64, label, _ledgerId, plain); }

        /// <summary>
        /// The first half of key64 is the AES key and the second half the HMAC key. The output is a
        /// 16-byte IV, then ciphertext, then a 32-byte tag. Example: a 20-byte record pads to 32
        /// bytes of ciphertext, giving an 80-byte blob.
        /// </summary>
        private static byte[] SealWith(byte[] key64, byte[] label, byte[] ledgerId, byte[] plain)
        {
            var encKey = new byte[32]; Buffer.BlockCopy(key64, 0, encKey, 0, 32);
            var macKey = new byte[32]; Buffer.BlockCopy(key64, 32, macKey, 0, 32);
            try
            {
                byte[] iv = RandomBytes(16);
                byte[] ct;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encKey; aes.IV = iv;
                    using (var t = aes.CreateEncryptor()) ct = t.TransformFinalBlock(plain, 0, plain.Length);
                }
                // The MAC is computed over label, ledger ID, IV and ciphertext after encryption,
                // so Open can reject tampering before decrypting.
                byte[] tag = Mac(macKey, label, ledgerId, iv, ct);
                byte[] blob = new byte[16 + ct.Length + 32];
                Buffer.BlockCopy(iv, 0, blob, 0, 16);
                Buffer.BlockCopy(ct, 0, blob, 16, ct.Length);
                Buffer.BlockCopy(tag, 0, blob, 16 + ct.Length, 32);
                return blob;
            }
            finally { Array.Clear(encKey, 0, 32); Array.Clear(macKey, 0, 32); }
        }

        /// <summary>復号を試す。MAC不一致/パディング不正/形式不正は null</summary>
        private byte[] Open(byte[] key64, byte[] label, byte[] data)
        {
            // The minimum is the IV plus one block plus the tag, and the ciphertext must be whole
            // 16-byte blocks. Example: 80 bytes leave 32 bytes of ciphertext and pass; 79 bytes
            // fail.
            if (data == null || data.Length < 16 + 48 || (data.Length - 48) % 16 != 0) return null;
            var encKey = new byte[32]; Buffer.BlockCopy(key64, 0, encKey, 0, 32);
            var macKey = new byte[32]; Buffer.BlockCopy(key64, 32, macKey, 0, 32);
            try
            {
                byte[] iv = new byte[16], ct = new byte[data.Length - 48], tag = new byte[32];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                Buffer.BlockCopy(data, 16, ct, 0, ct.Length);
                Buffer.BlockCopy(data, 16 + ct.Length, tag, 0, 32);
                // The tag is verified before decryption, so altered ciphertext never reaches the
                // padding check; this uses the instance's _ledgerId, which must already be loaded.
                if (!FixedEquals(tag, Mac(macKey, label, _ledgerId, iv, ct))) return null;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encKey; aes.IV = iv;
                    try { using (var t = aes.CreateDecryptor()) return t.TransformFinalBlock(ct, 0, ct.Length); }
                    catch (CryptographicException) { return null; }
                }
            }
            finally { Array.Clear(encKey, 0, 32); Array.Clear(macKey, 0, 32); }
        }

        /// <summary>
        /// SealWith and Open both rely on this fixed order of the four inputs; changing it
        /// invalidates every existing record.
        /// </summary>
        private static byte[] Mac(byte[] macKey, byte[] label, byte[] ledgerId, byte[] iv, byte[] ct)
        {
            using (var h = new HMACSHA256(macKey))
            {
                h.TransformBlock(label, 0, label.Length, null, 0);
                h.TransformBlock(ledgerId, 0, ledgerId.Length, null, 0);
                h.TransformBlock(iv, 0, iv.Length, null, 0);
                h.TransformFinalBlock(ct, 0, ct.Length);
                return h.Hash;
            }
        }

        /// <summary>
        /// ORs the XOR of every byte pair, so the running time does not depend on where the first
        /// difference lies.
        /// </summary>
        private static bool FixedEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int d = 0; for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        // ---------------- レコード整形 ----------------

        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>タブ区切りで連結する（各値の \ タブ CR LF はエスケープ）。</summary>
        private static string Join(params string[] f) { return string.Join("\t", f.Select(Escape)); }
        /// <summary>
        /// Backslash is escaped first, so the backslashes added for tab, CR and LF are not doubled
        /// again.
        /// </summary>
        private static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n"); }
        /// <summary>
        /// An unescaped tab ends a field. A backslash consumes the next character: t, r and n
        /// become tab, CR and LF, and anything else, including a second backslash, is kept
        /// literally. A lone trailing backslash stays as it is.
        /// </summary>
        private static string[] Split(string rec)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < rec.Length; i++)
            {
                char c = rec[i];
                if (c == '\t') { parts.Add(cur.ToString()); cur.Clear(); }
                else if (c == '\\' && i + 1 < rec.Length)
                { char n = rec[++i]; cur.Append(n == 't' ? '\t' : (n == 'r' ? '\r' : (n == 'n' ? '\n' : n))); }
                else cur.Append(c);
            }
            // The last field is added after the loop, so a record with n tabs yields n+1 fields.
            parts.Add(cur.ToString());
            return parts.ToArray();
        }
    }

}
