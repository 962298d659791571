/*
 * Classifies Office files met during a batch as containing macros, not judgeable, or clean, and
 * collects the flagged ones into a CSV report. Detect reads the first bytes to choose a path:
 * OOXML files go to a ZIP scan of part names and the content-type list. Compound files go to
 * checks of VBA storages, encryption markers and format-specific records in the workbook, Word or
 * PowerPoint stream. Encrypted Excel files that open with the default password are decrypted and
 * rescanned as ZIP. Record turns each Info into counters and Rows, and Finish must come last to
 * write the rows through a temporary file and log the summary; nothing in this class resets the
 * static counters or Rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace FilePw
{
    /// <summary>
    /// -fm: Office ファイルのマクロ検知
    /// OOXML は vbaProject.bin / macrosheets/ の名前で判定。
    /// CFB は排他ロック回避の読取専用で必要なストリームだけ固定長で覗く。
    /// OfficeCount は判定したファイル数、MacroCount は検出数。
    /// </summary>
    static internal class FPMacro
    {
        /// <summary>
        /// Path of the CSV report; a non-null value is what enables recording and writing.
        /// </summary>
        static public string ListFile;
        static public bool Enabled => ListFile != null;
        /// <summary>
        /// Counts every Info passed to Record, clean ones included, while the other three count
        /// only macro, unknown and mismatch results, so OfficeCount is always at least MacroCount +
        /// UnknownCount.
        /// </summary>
        static public int OfficeCount { get; private set; }     // マクロ検知対象の Office ファイル数
        static public int MacroCount { get; private set; }      // マクロあり
        static public int UnknownCount { get; private set; }    // 判定不能
        static public int MismatchCount { get; private set; }   // 拡張子非対応マクロ

        static string Res(string key) => MultiCommon.CultureControl.GetResString(key);

        public enum State { None, Macro, Unknown }
        /// <summary>
        /// Result of one Detect call: the scanners set Vba, Xlm and Why (a resource key passed to
        /// Res), and Detect then derives State and Mismatch from them.
        /// </summary>
        public class Info
        {
            public State State;
            public bool Vba;        // vbaProject.bin / VBA storage
            public bool Xlm;        // macrosheet / XLM 4.0
            public string Why;      // 判定不能の理由キー
            public bool Mismatch;   // マクロ非対応の拡張子でマクロあり
        }

        // マクロ非対応として報告する拡張子
        static readonly HashSet<string> MacroFree = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".xlsx", ".xltx", ".docx", ".dotx", ".pptx", ".ppsx", ".potx" };

        // vbaProject.bin OLE ストレージ名（Excel/Word/PowerPoint）
        static readonly string[] VbaNames = { "_VBA_PROJECT_CUR", "Macros", "VBA", "_VBA_PROJECT" };

        // =============== 判定 ===============================================
        static public Info Detect(string path, string checkCode)
        {
            // ext keeps its leading dot, so ".x" is the shortest usable value; the dot is dropped
            // and the rest uppercased for the lookup, e.g. "report.xlsm" becomes "XLSM".
            var ext = Path.GetExtension(path);
            if (ext.Length < 2 || DRAVOLIXPrm.extData == null) return null;
            if (!DRAVOLIXPrm.extData.TryGetValue(ext.Substring(1).ToUpper(), out var os)) return null;
            // Only files mapped to Excel, Word or PowerPoint are examined; anything else returns
            // null, which Record ignores.
            if (os != "EXCEL" && os != "WORD" && os != "PPOINT") return null;

            var info = new Info();
            try {
                byte[] head;
                // Only 8 bytes are read through a short-lived stream, which is closed before the
                // chosen scanner opens the file again.
                using (var fs0 = Alsarex.Shared.QuietFile.OpenRead(path, 4096, FileOptions.None)) head = Alsarex.Shared.FastCheck.ReadAt(fs0, 0, 8);
                // "PK" followed by bytes 3 and 4 is a ZIP local file header, i.e. an OOXML
                // package.
                if (head.Length >= 4 && head[0] == 0x50 && head[1] == 0x4B &&
                    head[2] == 3 && head[3] == 4) {
                    DetectOoxml(path, info);
                }
                else if (Alsarex.Shared.CompoundFile.IsCompoundFile(head)) {
                    // Decryption with the default password is tried only for Excel files, and only
                    // when checkCode is "UP".
                    DetectCfb(path, info, os == "EXCEL" && checkCode == "UP");
                }
                else {
                    info.Why = "CLS_MC_WHY_FORMAT";
                }
            }
            catch (Exception ex) {
                FPOther.DebugLog(ex.HResult, "FPMacro/Detect: " + ex.Message);
                // Any exception from either scanner, a corrupt ZIP included, keeps the flags
                // already set and marks the file as unreadable.
                info.Why = "CLS_MC_WHY_READ";
            }

            // Macro evidence overrides any recorded reason, so a file with a VBA storage and an
            // encrypted workbook stream still counts as Macro.
            if (info.Vba || info.Xlm) {
                info.State = State.Macro;
                info.Why = null;
            }
            else info.State = info.Why != null ? State.Unknown : State.None;
            // The set compares ignoring case, so ".XLSX" also counts as a macro-free extension.
            info.Mismatch = info.State == State.Macro && MacroFree.Contains(ext);
            return info;
        }

        // =============== OOXML（zip 走査のみ） =============================
        static void DetectOoxml(string path, Info r)
        {
            using (var fs = Alsarex.Shared.QuietFile.OpenRead(path, 4096, FileOptions.RandomAccess))
                DetectOoxml(fs, r);
        }

        static void DetectOoxml(Stream fs, Info r)
        {
            // leaveOpen is true, so the caller owns the stream; this is what lets DetectCfb pass
            // in its in-memory stream.
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read, true)) {
                ZipArchiveEntry ct = null;
                foreach (var e in zip.Entries) {
                    // Names are normalised to forward slashes without a leading slash, so
                    // "xl\vbaProject.bin" and "/xl/vbaProject.bin" match alike.
                    var n = e.FullName.Replace('\\', '/').TrimStart('/');
                    // Only the last path segment is compared, so vbaProject.bin in any folder
                    // counts; when there is no slash, LastIndexOf gives -1 and the whole name is
                    // used.
                    if (n.Substring(n.LastIndexOf('/') + 1).Equals("vbaProject.bin",
                            StringComparison.OrdinalIgnoreCase))
                        r.Vba = true;
                    // A substring match: a part under a folder named macrosheets, at any depth,
                    // sets Xlm.
                    if (n.IndexOf("macrosheets/", StringComparison.OrdinalIgnoreCase) >= 0)
                        r.Xlm = true;
                    if (n.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
                        ct = e;
                }
                // [Content_Types].xml の型宣言からもマクロシートを検知する
                if (!r.Xlm && ct != null && ct.Length < (4 << 20)) {
                    // Reached only when part names showed no macro sheet and the list's
                    // uncompressed length is under 4 MiB.
                    using (var s = ct.Open()) {
                        // A document containing a DTD throws here, and Detect records it as a read
                        // failure; no resolver is used.
                        var xs = new XmlReaderSettings {
                            DtdProcessing = DtdProcessing.Prohibit,
                            XmlResolver = null
                        };
                        using (var xr = XmlReader.Create(s, xs)) {
                            while (xr.Read()) {
                                // Only Override elements are checked; the first whose ContentType
                                // contains "macrosheet" sets Xlm and ends reading.
                                if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "Override") {
                                    var ct2 = xr.GetAttribute("ContentType") ?? "";
                                    if (ct2.IndexOf("macrosheet", StringComparison.OrdinalIgnoreCase) >= 0) {
                                        r.Xlm = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // =============== CFB ================================================
        static void DetectCfb(string path, Info r, bool excelDefault)
        {
            // 暗号化パッケージか
            bool enc;
            // The compound file is opened once only to test for the two encryption streams, and is
            // closed before decryption reads the file by path.
            using (var cf = new Alsarex.Shared.CompoundFile(path))
                enc = cf.Exists("EncryptedPackage") && cf.Exists("EncryptionInfo");

            if (enc) {
                // 既定パスワードで開ける暗号化 Excel は復号し、平文の ZIP を検査する。
                // 復号できないものは判定不能（暗号化）とする。
                byte[] plain = null;
                if (excelDefault) {
                    try { plain = OfficeCrypto.Decrypt(path, "VelvetSweatshop"); }
                    catch (Exception ex) { FPOther.DebugLog(ex.HResult, "FPMacro/Decrypt: " + ex.Message); }
                }
                // A decryption exception is only logged; plain stays null and the file is reported
                // as encrypted.
                if (plain == null) {
                    r.Why = "CLS_MC_WHY_ENC";
                    return;
                }
                // The decrypted bytes are scanned as an OOXML package; a ZIP error here reaches
                // Detect and becomes a read failure.
                using (var ms = new MemoryStream(plain, false))
                    DetectOoxml(ms, r);
                return;
            }

            using (var cf = new Alsarex.Shared.CompoundFile(path)) {
                // Any listed storage name marks VBA, and checking stops at the first hit.
                foreach (var nm in VbaNames) if (cf.Exists(nm)) { r.Vba = true; break; }
                // Stream names pick the format; a compound file with none of them is reported as
                // unknown format only if no VBA storage was found.
                if (cf.Exists("Workbook") || cf.Exists("Book")) DetectXls(cf, r);
                else if (cf.Exists("WordDocument")) DetectDoc(cf, r);
                else if (cf.Exists("PowerPoint Document")) DetectPpt(cf, r);
                else if (!r.Vba) r.Why = "CLS_MC_WHY_FORMAT";
            }
        }

        // BIFF: BOUNDSHEET のシート種別でマクロシート / VBA を判定、FILEPASS で暗号化
        static void DetectXls(Alsarex.Shared.CompoundFile cf, Info r)
        {
            // "Workbook" is preferred when both streams exist.
            var s = cf.OpenStream(cf.Exists("Workbook") ? "Workbook" : "Book");
            if (s == null) { if (!r.Vba) r.Why = "CLS_MC_WHY_READ"; return; }
            bool encFlagged = false;
            long off = 0;
            // Records are walked by header (2-byte type, 2-byte length, then the body), with at
            // most 200000 records read.
            for (int i = 0; i < 200000; i++) {
                byte[] h = s.Read(off, 4);
                if (h.Length < 4) break;
                int rt = Alsarex.Shared.FastCheck.U16(h, 0), rl = Alsarex.Shared.FastCheck.U16(h, 2);
                // The first record must be one of the four accepted types, or the stream is not
                // treated as a workbook.
                if (i == 0 && rt != 0x0809 && rt != 0x0409 && rt != 0x0209 && rt != 0x9) {
                    if (!r.Vba) r.Why = "CLS_MC_WHY_READ";
                    break;
                }
                if (rt == 0x2F) {   // FILEPASS: 暗号化
                    encFlagged = true;
                }
                else if (rt == 0x85 && !encFlagged) {   // BOUNDSHEET8
                    // At most 8 body bytes are read; byte 5 is the sheet type, where 1 sets Xlm
                    // and 6 sets Vba, and sheet records after FILEPASS are skipped.
                    var b = s.Read(off + 4, Math.Min(rl, 8));
                    if (b.Length >= 6) {
                        if (b[5] == 0x01) r.Xlm = true;
                        else if (b[5] == 0x06) r.Vba = true;
                    }
                }
                else if (rt == 0x0A) break;  // EOF
                // Moves past header and body, e.g. a record of length 10 at offset 100 moves the
                // offset to 114.
                off += 4 + rl;
            }
            // Encryption is reported only when no VBA was found, since VBA already proves macros.
            if (encFlagged && !r.Vba) r.Why = "CLS_MC_WHY_ENC";
        }

        // FIB の fEncrypted ビット
        static void DetectDoc(Alsarex.Shared.CompoundFile cf, Info r)
        {
            // Only the first 32 bytes are read; the flag word sits at offset 10, so at least 12
            // bytes are needed.
            var d = cf.ReadStream("WordDocument", 32);
            if (d.Length < 12) { if (!r.Vba) r.Why = "CLS_MC_WHY_READ"; return; }
            if ((Alsarex.Shared.FastCheck.U16(d, 10) & 0x0100) != 0 && !r.Vba)
                r.Why = "CLS_MC_WHY_ENC";
        }

        // Current User → 編集履歴 → 永続ディレクトリを辿り、
        // ドキュメント(1000) → 2000 → 1023 → 1024 の参照が 0 以外なら VBA あり
        static void DetectPpt(Alsarex.Shared.CompoundFile cf, Info r)
        {
            // A VBA storage already found settles the result, so the stream is not parsed.
            if (r.Vba) return;
            var cu = cf.ReadStream("Current User", 64);
            if (cu.Length < 20) { r.Why = "CLS_MC_WHY_READ"; return; }
            // A specific header value at offset 12 of Current User, or an EncryptedSummary stream,
            // marks the presentation as encrypted.
            if (Alsarex.Shared.FastCheck.U32(cu, 12) == 0xF3D1C4DF || cf.Exists("EncryptedSummary")) {
                r.Why = "CLS_MC_WHY_ENC";
                return;
            }
            var s = cf.OpenStream("PowerPoint Document");
            if (s == null) { r.Why = "CLS_MC_WHY_READ"; return; }

            // Offset 16 of Current User gives the position of the newest edit record, where the
            // chain walk starts.
            uint offset = Alsarex.Shared.FastCheck.U32(cu, 16);
            uint? docPid = null, crypPid = null;
            var slipRefs = new Dictionary<uint, uint>();
            // Each pass reads one edit record, merges its persist directory and moves to the
            // previous edit, following at most 1000 edits.
            for (int g = 0; g < 1000 && offset != 0; g++) {
                byte[] h = s.Read(offset, 44);
                // The record must have type 0x0FF5 and at least 36 bytes, or the file is reported
                // unreadable.
                if (h.Length < 36 || Alsarex.Shared.FastCheck.U16(h, 2) != 0x0FF5) {
                    r.Why = "CLS_MC_WHY_READ"; return;
                }
                uint len = Alsarex.Shared.FastCheck.U32(h, 4);
                if (docPid == null) {
                    // Document and encryption references come from the newest edit only; older
                    // edits leave them unchanged.
                    docPid = Alsarex.Shared.FastCheck.U32(h, 24);   // docPersistIdRef
                    if (len >= 32 && h.Length >= 40) crypPid = Alsarex.Shared.FastCheck.U32(h, 36);
                }
                uint offsetLast = Alsarex.Shared.FastCheck.U32(h, 16), offsetPersistDir = Alsarex.Shared.FastCheck.U32(h, 20);

                byte[] pdh = s.Read(offsetPersistDir, 8);
                if (pdh.Length < 8 || Alsarex.Shared.FastCheck.U16(pdh, 2) != 0x1772) {
                    r.Why = "CLS_MC_WHY_READ"; return;
                }
                // The directory body length comes from its header and is capped at 1 MiB.
                byte[] pd = s.Read(offsetPersistDir + 8, (int)Math.Min(Alsarex.Shared.FastCheck.U32(pdh, 4), 1 << 20));
                for (int i = 0; i + 4 <= pd.Length;) {
                    uint entry = Alsarex.Shared.FastCheck.U32(pd, i); i += 4;
                    // Each entry packs a starting id in the low 20 bits and a count in the high 12
                    // bits, followed by that many offsets; e.g. 0x00300005 gives ids 5, 6 and 7.
                    uint pid = entry & 0x000FFFFF, cPersist = entry >> 20;
                    // An id already present is kept, so newer edits, read first, take precedence
                    // over older ones.
                    for (uint j = 0; j < cPersist && i + 4 <= pd.Length; j++, i += 4)
                        if (!slipRefs.ContainsKey(pid + j)) slipRefs[pid + j] = Alsarex.Shared.FastCheck.U32(pd, i);
                }
                offset = offsetLast;   // offsetLastEdit=0 で終了
            }

            // If the encryption reference resolves to a record of type 0x2F14, the file is
            // reported as encrypted.
            if (crypPid != null && slipRefs.TryGetValue(crypPid.Value, out var encOff)) {
                byte[] eh = s.Read(encOff, 8);
                if (eh.Length >= 8 && Alsarex.Shared.FastCheck.U16(eh, 2) == 0x2F14) {
                    r.Why = "CLS_MC_WHY_ENC";
                    return;
                }
            }

            // Without a resolvable document reference, the file cannot be judged.
            if (docPid == null || !slipRefs.TryGetValue(docPid.Value, out var docOff)) { r.Why = "CLS_MC_WHY_READ"; return; }

            byte[] dh = s.Read(docOff, 8);
            if (dh.Length < 8 || Alsarex.Shared.FastCheck.U16(dh, 2) != 0x03E8) { r.Why = "CLS_MC_WHY_READ"; return; }
            // docEnd is the first byte after the document record: its start, plus 8 header bytes,
            // plus the body length.
            long docEnd = docOff + 8L + Alsarex.Shared.FastCheck.U32(dh, 4);

            // Children are found level by level (2000, then 1023, then 1024); a missing level
            // returns with neither a flag nor a reason, so the file counts as clean.
            long imp = FindChild(s, docOff + 8, docEnd, 0x07D0);
            if (imp < 0) return;
            long impEnd = imp + 8 + Alsarex.Shared.FastCheck.U32(s.Read(imp, 8), 4);
            long vpc = FindChild(s, imp + 8, impEnd, 0x03FF);
            if (vpc < 0) return;
            long vpcEnd = vpc + 8 + Alsarex.Shared.FastCheck.U32(s.Read(vpc, 8), 4);
            long vpa = FindChild(s, vpc + 8, vpcEnd, 0x0400);
            if (vpa < 0) return;
            byte[] vd = s.Read(vpa + 8, 12);
            // Bytes 4 to 7 of that record's body hold the reference, and any nonzero value sets
            // Vba.
            if (vd.Length >= 8 && Alsarex.Shared.FastCheck.U32(vd, 4) != 0) r.Vba = true;
        }

        /// <summary>
        /// Scans sibling records between start and end by skipping whole records, returning the
        /// offset of the first record of the given type, or -1; it never descends into children.
        /// </summary>
        static long FindChild(Alsarex.Shared.CompoundFile.Chain s, long start, long end, int type)
        {
            long o = start;
            for (int i = 0; i < 100000 && o + 8 <= end; i++) {
                byte[] h = s.Read(o, 8);
                if (h.Length < 8) return -1;
                if (Alsarex.Shared.FastCheck.U16(h, 2) == type) return o;
                // The length is added unchecked, so a record claiming a huge length ends the scan
                // once o + 8 passes end.
                o += 8 + Alsarex.Shared.FastCheck.U32(h, 4);
            }
            return -1;
        }

        // =============== 記録・結果 =========================================
        public class Row
        {
            public string Code;
            public string Detail;
            public string Mismatch;
            public string Result;
            public string Path;
            public string Ext;      // 種別内訳の集計用（小文字）
            public string[] Info;   // FileInfo 抽出結果（-fi 併用時のみ）
        }
        public static readonly List<Row> Rows = new List<Row>();
        public const string CODE_MACRO = "MACRO";
        public const string CODE_UNKNOWN = "UNKNOWN";

        static public void Record(string path, string code, Info m, string[] info)
        {
            // Null Info (non-Office files) and results coded "LM" are not counted at all.
            if (!Enabled || m == null || code == "LM") return;
            OfficeCount++;
            // Clean files raise only OfficeCount and add no row.
            if (m.State == State.None) return;
            if (m.State == State.Macro) MacroCount++; else UnknownCount++;
            if (m.Mismatch) MismatchCount++;

            // The lowercased extension feeds the mismatch message and the per-type breakdown.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            Rows.Add(new Row {
                Code = m.State == State.Macro ? CODE_MACRO : CODE_UNKNOWN,
                Detail = Detail(m),
                Mismatch = m.Mismatch ? string.Format(Res("CLS_MC_MISMATCH"), ext) : "",
                Result = code ?? "",
                Path = FPLog.Apply(FPLog.FixSurrogates(path)),
                Ext = ext,
                Info = info
            });
        }

        static string Detail(Info m)
        {
            // Unknown results show the text for Why; macro results join the kinds found, with " /
            // " between them when both flags are set.
            if (m.State == State.Unknown) return Res(m.Why);
            var l = new List<string>();
            if (m.Vba) l.Add(Res("CLS_MC_KIND_VBA"));
            if (m.Xlm) l.Add(Res("CLS_MC_KIND_XLM"));
            return string.Join(" / ", l);
        }

        static public string CodeText(string code) =>
            Res(code == CODE_MACRO ? "CLS_MC_CODE_MACRO" : "CLS_MC_CODE_UNKNOWN");

        // CSV 書出し。列: 実行日時,Code,CodeText,Detail,ExtMismatch,Result,元ファイル
        static public bool Finish(bool noComment)
        {
            if (!Enabled) return true;
            // One timestamp, formatted with the invariant culture, is written on every row of this
            // run.
            var runt = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            try {
                var sb = new StringBuilder();
                var head = Res("CLS_MC_HEAD");
                // With file info enabled, three extra columns go into the header and into every
                // row, and rows without info get empty cells.
                if (FPBatch.ArgFileInfo) head = head + "," + Res("CLS_BAT_CSV_HEAD_FI");
                sb.AppendLine(Alsarex.Shared.DailyLogFile.Csv(head.Split(','), true));
                foreach (var r in Rows) {
                    var c = new List<string> { runt, r.Code, CodeText(r.Code), r.Detail,
                        r.Mismatch, r.Result, r.Path };
                    if (FPBatch.ArgFileInfo)
                        for (int i = 0; i < 3; i++) c.Add(r.Info != null && r.Info.Length > i ? r.Info[i] : "");
                    sb.AppendLine(Alsarex.Shared.DailyLogFile.Csv(c, true));
                }

                var full = Path.GetFullPath(ListFile);
                // The report is first written to a .tmp file and then moved or swapped in, so a
                // failed write leaves any existing report in place.
                var tmp = full + ".tmp";
                // UTF8Encoding(true) writes a byte-order mark.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(true));
                if (File.Exists(full)) File.Replace(tmp, full, null);
                else File.Move(tmp, full);
            }
            catch (Exception ex) {
                FPOther.DebugLog(ex.HResult, "FPMacro/Finish: " + ex.Message);
                // On failure the leftover temporary file is deleted, its errors are ignored, and
                // an error line is logged before returning false.
                try { var tmp = Path.GetFullPath(ListFile) + ".tmp"; if (File.Exists(tmp)) File.Delete(tmp); }
                catch (Exception) { }
                FPOther.ExecLog(FPMain.LogDQ + "ER:" + Res("CLS_BAT_ERR_MC_WRITE") + " : " + ListFile + FPMain.LogDQ,
                    "ER", Res("CLS_BAT_ERR_MC_WRITE"), ListFile);
                return false;
            }
            // noComment suppresses only the summary and path log lines; the CSV has already been
            // written.
            if (!noComment) {
                FPOther.ExecLog(FPMain.LogDQ + string.Format(Res("CLS_PRG_LOG_MC_SUM"),
                    MacroCount, UnknownCount, MismatchCount, OfficeCount) + FPMain.LogDQ);
                FPOther.ExecLog(FPMain.LogDQ + Res("CLS_PRG_LOG_MC_FILE") + ListFile + FPMain.LogDQ);
            }
            return true;
        }
    }
}
