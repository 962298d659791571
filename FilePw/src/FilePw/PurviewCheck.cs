/*
 * Decides whether a document carries rights-management protection, an applied sensitivity label,
 * or both, and reports "RM", "LB", "RM+LB" or "". ForResult first checks the enabled setting and
 * the earlier status code, then Detect picks a path from the file's header bytes within the
 * extension's mapped type. PDFs are scanned as Latin-1 text, ZIP packages are read through their
 * relationships, LabelInfo and custom-property parts, and compound files are checked for a DRM
 * data space plus LabelInfo and summary-information streams. LabelInfo is read first and passed
 * into the custom-property check, so properties for a site it already describes defer to its
 * verdict. IsIrmPackage and IrmDefaultResult let callers report a protected package that failed to
 * open as protected.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Alsarex.Shared;

namespace FilePw
{
    // Microsoft Purview Information Protection ラベル (センシティビティ ラベル) と RMS 保護の判定。
    // RM = RMS (IRM) 保護。LB = 適用済みのラベル
    public static class PurviewCheck
    {
        /// <summary>
        /// Tokens combined by Join, which reports them joined with "+" when both are found.
        /// </summary>
        public const string RM = "RM";
        public const string LB = "LB";

        /// <summary>
        /// Interactive runs read the loaded configuration and report false while it is null; batch
        /// runs use only the command-line flag.
        /// </summary>
        public static bool Enabled => !FPMain.batchMode
            ? GConVal.conVal != null && GConVal.conVal.PurviewCheck
            : FPBatch.ArgPurview;

        // 検知結果 "RM" / "LB" / "RM+LB" を返す。判定が無効なら null、
        // 結果が読めない場合と -3 (パスワード)/-14 (管理者必須) は ""
        public static string ForResult (string fileName, string[] result)
        {
            if (!Enabled)
                return null;
            // result[0] must parse as an integer status; a missing or non-numeric status yields ""
            // without opening the file.
            if (result == null || result.Length == 0 || !int.TryParse(result[0], out int id))
                return "";
            if (id == -3 || id == -14)
                return "";
            // Every other status code goes on to Detect, which reopens the file itself.
            return Detect(fileName);
        }

        // ファイルが IRM パッケージ (DRMEncryptedDataSpace) かの判定 (拡張子に依らず COMPOUND のみ)
        public static bool IsIrmPackage (string fileName)
        {
            try
            {
                byte[] head;
                // Only the first 8 bytes are read for the compound-file signature test, and the
                // stream is closed before CompoundFile reopens the file by name.
                using (FileStream fs0 = QuietFile.OpenRead(fileName, 4096, FileOptions.None))
                    head = FastCheck.ReadAt(fs0, 0, 8);
                if (!CompoundFile.IsCompoundFile(head))
                    return false;
                // Only the DRMEncryptedDataSpace form counts here; a \tDRMDataSpace match makes
                // IrmDataSpace non-null, but this still returns false.
                using (CompoundFile cf = new CompoundFile(fileName))
                    return IrmDataSpace(cf) == "DRMEncryptedDataSpace";
            }
            catch (System.Exception ex) { FPOther.DebugLog(ex.HResult, "PurviewCheck.IsIrmPackage: " + ex.Message + " " + fileName); return false; }
        }

        // IRM パッケージでの解除失敗 (-7) の結果メッセージを差し替え
        public static string[] IrmDefaultResult (string[] r, bool irmPackage, string message)
        {
            // Only a -7 result for a file already known to be an IRM package is changed; anything
            // else, including null or short arrays, is returned as the same instance.
            if (!irmPackage || r == null || r.Length < 2 || r[0] != (-7).ToString())
                return r;
            // The array is cloned, so the caller's array is untouched; a null message becomes "",
            // so {"-7","x"} becomes {"-7",""}.
            string[] nr = (string[])r.Clone();
            nr[1] = message ?? "";
            return nr;
        }

        // --- 判定器 ---------------------------------------------------------------------------------

        public static string Detect (string fileName)
        {
            string ext = Path.GetExtension(fileName ?? "");
            string extValue;
            // The extension is looked up upper-cased without its dot, so "report.docx" looks up
            // "DOCX"; a missing table, an unmapped extension or a name without an extension
            // returns "" before any file access.
            if (ext.Length < 2 || DRAVOLIXPrm.extData == null || !DRAVOLIXPrm.extData.TryGetValue(ext.Substring(1).ToUpper(), out extValue))
                return "";

            // Both flags start false, so an exception partway through still leaves any flag
            // already assigned, and Join after the catch reports it.
            bool rm = false, lb = false;
            try
            {
                if (extValue == "PDF")
                {
                    DetectPdf(fileName, out rm, out lb);
                }
                else if (extValue == "EXCEL" || extValue == "WORD" || extValue == "PPOINT")
                {
                    byte[] head;
                    using (FileStream fs = QuietFile.OpenRead(fileName, 4096, FileOptions.None))
                        head = FastCheck.ReadAt(fs, 0, 8);
                    // The format is chosen from content: the ZIP local-header signature means an
                    // OOXML package, which can yield only a label here, while a compound file can
                    // yield both protection and a label; any other header leaves both false.
                    if (head.Length >= 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04)
                        lb = DetectOoxml(fileName);
                    else if (CompoundFile.IsCompoundFile(head))
                        DetectCfb(fileName, out rm, out lb);
                }
            }
            catch (System.Exception ex) { FPOther.DebugLog(ex.HResult, "PurviewCheck: " + ex.Message + " " + fileName); }
            return Join(rm, lb);
        }

        /// <summary>
        /// No flags gives the same "" that ForResult uses when there is nothing to report.
        /// </summary>
        private static string Join (bool rm, bool lb) => (rm, lb) switch
        {
            (true, true)  => RM + "+" + LB,
            (true, false) => RM,
            (false, true) => LB,
            _             => ""
        };

        /// <summary>
        /// Compared case-insensitively against the first transform named in \006Primary.
        /// </summary>
        private const string DRM_TRANSFORM_ID = "{C73DFACD-061F-43B0-8B64-0C620D2A8B50}";
        private const string LZX_TRANSFORM_ID = "{86DE7F2B-DDCE-486D-B016-405BBE82B8BC}";
        /// <summary>
        /// LABEL_NS is the namespace every LabelInfo element must use; LABEL_REL is the
        /// relationship type in _rels/.rels that points at the LabelInfo part.
        /// </summary>
        private const string LABEL_NS = "http://schemas.microsoft.com/office/2020/mipLabelMetadata";
        private const string LABEL_REL = "http://schemas.microsoft.com/office/2020/02/relationships/classificationlabels";
        /// <summary>
        /// Result of one LabelInfo read: Applied is set when any label is enabled and not removed,
        /// and Sites collects the siteIds so that custom properties for those sites defer to it.
        /// </summary>
        private class LabelInfo
        {
            public bool Applied;
            /// <summary>
            /// SiteIds are stored trimmed and without braces and compared without case, so "{ABC}"
            /// and "abc" match.
            /// </summary>
            public HashSet<string> Sites = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Byte limit for each ZIP part, compound-file stream read and PDF window; ZIP parts at or
        /// above it are skipped entirely.
        /// </summary>
        private const int MAX_PART = 4 * 1024 * 1024;

        // docProps/custom.xml の MSIP_Label_<GUID>_Enabled。LabelInfo が同じ siteId を持ち、
        // そこで未適用とされているラベルは除く
        private static readonly Regex MsipEnabled = new Regex(
            @"^MSIP_Label_([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})_Enabled$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Only elements in LABEL_NS are examined: the first one at depth 0 must be labelList, and
        /// label elements at depth 1 add their siteId and enabled/removed flags; with no such root
        /// the result is null, and callers fall back to custom properties alone.
        /// </summary>
        private static PurviewCheck.LabelInfo ReadLabelInfo (System.IO.Stream s)
        {
            LabelInfo li = new LabelInfo();
            bool hasRoot = false;
            // DTDs are prohibited and no resolver is set, so a document with a DTD makes XmlReader
            // throw an XmlException instead of being read.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
            using (XmlReader x = XmlReader.Create(s, settings))
            {
                while (x.Read())
                {
                    if (x.NodeType != XmlNodeType.Element || x.NamespaceURI != LABEL_NS)
                        continue;
                    if (x.Depth == 0)
                    {
                        if (x.LocalName != "labelList")
                            return null;
                        hasRoot = true;
                    }
                    else if (x.Depth == 1 && x.LocalName == "label")
                    {
                        string siteId = x.GetAttribute("siteId");
                        if (!string.IsNullOrEmpty(siteId))
                            li.Sites.Add(siteId.Trim().Trim('{', '}'));
                        // One label that is enabled and not removed is enough: enabled="1"
                        // removed="0" sets Applied, and enabled="true" removed="true" does not.
                        if (XmlBool(x.GetAttribute("enabled")) && !XmlBool(x.GetAttribute("removed")))
                            li.Applied = true;
                    }
                }
            }
            return hasRoot ? li : null;
        }
        /// <summary>
        /// Only "1" or lowercase "true" count after trimming; null, "True" and anything else are
        /// false.
        /// </summary>
        private static bool XmlBool (string v) { v = (v ?? "").Trim(); return v == "1" || v == "true"; }

        /// <summary>
        /// Returns true at the first MSIP_Label_&lt;GUID&gt;_Enabled property whose value is "true"
        /// in any case, unless LabelInfo listed sites and this label's _SiteId names one of them.
        /// </summary>
        private static bool MsipApplied (Dictionary<string, string> props, LabelInfo li)
        {
            foreach (var kv in props)
            {
                Match m = MsipEnabled.Match(kv.Key);
                if (!m.Success || !string.Equals((kv.Value ?? "").Trim(), "true", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // For example, with LabelInfo sites {abc} and MSIP_Label_<g>_SiteId = "{ABC}", the
                // enabled property for <g> is skipped; with no _SiteId property it still counts.
                if (li != null && li.Sites.Count > 0 && props.TryGetValue("MSIP_Label_" + m.Groups[1].Value + "_SiteId", out string site)
                    && li.Sites.Contains((site ?? "").Trim().Trim('{', '}')))
                    continue; // LabelInfo が同じ site を扱い未適用としている
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works in three steps: find the LabelInfo part through the root relationships, accept it
        /// if a label is applied there, otherwise collect docProps/custom.xml and test it with
        /// MsipApplied against the same LabelInfo.
        /// </summary>
        private static bool DetectOoxml (string fileName)
        {
            using (FileStream fs = QuietFile.OpenRead(fileName, 4096, FileOptions.RandomAccess))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read, true))
            {
                // Default location, used when the relationships part is missing or too large or
                // has no internal LABEL_REL relationship.
                string labelPath = "docMetadata/LabelInfo.xml";
                ZipArchiveEntry rels = FindEntry(zip, "_rels/.rels");
                if (rels != null && (ulong)rels.Length < MAX_PART)
                {
                    XmlReaderSettings relSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (var s = rels.Open())
                    using (XmlReader x = XmlReader.Create(s, relSettings))
                        while (x.Read())
                            if (x.NodeType == XmlNodeType.Element && x.LocalName == "Relationship"
                                && x.GetAttribute("Type") == LABEL_REL && x.GetAttribute("TargetMode") != "External"
                                && !string.IsNullOrEmpty(x.GetAttribute("Target")))
                            { labelPath = x.GetAttribute("Target"); break; }
                }
                LabelInfo li = null;
                // The target is normalised the same way FindEntry normalises names: backslashes
                // become slashes, a leading slash is dropped and percent-escapes are decoded, so
                // "/docMetadata/Label%20Info.xml" becomes "docMetadata/Label Info.xml".
                ZipArchiveEntry lz = FindEntry(zip, System.Uri.UnescapeDataString(labelPath.Replace('\\', '/').TrimStart('/')));
                if (lz != null && (ulong)lz.Length < MAX_PART)
                    try { using (var s = lz.Open()) li = ReadLabelInfo(s); }
                    catch (XmlException) { li = null; }
                // An applied label in LabelInfo settles the answer without reading custom
                // properties.
                if (li != null && li.Applied)
                    return true;

                ZipArchiveEntry cz = FindEntry(zip, "docProps/custom.xml");
                if (cz == null || (ulong)cz.Length >= MAX_PART)
                    return false;
                var props = new Dictionary<string, string>(System.StringComparer.Ordinal);
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
                using (var s = cz.Open())
                using (XmlReader x = XmlReader.Create(s, settings))
                {
                    // pn holds the name from the last depth-1 property element until its first
                    // depth-2 child, the typed value, is read.
                    string pn = null;
                    while (x.Read())
                    {
                        if (x.NodeType != XmlNodeType.Element)
                            continue;
                        if (x.Depth == 1 && x.LocalName == "property")
                            pn = x.GetAttribute("name");
                        else if (x.Depth == 2 && pn != null)
                        {
                            // ReadElementContentAsString consumes the value element; an empty
                            // element gives "".
                            string val = x.IsEmptyElement ? "" : x.ReadElementContentAsString();
                            if (!props.ContainsKey(pn)) // 最初の同名値を採用
                                props[pn] = val;
                            pn = null;
                        }
                    }
                }
                // li is null here when LabelInfo is absent or unreadable, and then every enabled
                // MSIP property counts.
                return MsipApplied(props, li);
            }
        }

        /// <summary>
        /// Linear, case-insensitive search over all entries after the same slash normalisation; the
        /// first match wins when names collide.
        /// </summary>
        private static ZipArchiveEntry FindEntry (ZipArchive zip, string name)
        {
            foreach (var e in zip.Entries)
                if (string.Equals(e.FullName.Replace('\\', '/').TrimStart('/'), name, System.StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }

        /// <summary>
        /// Protection comes from the data-space streams, and the label from a LabelInfo stream and
        /// then from the user-defined properties in \005DocumentSummaryInformation, each read up to
        /// MAX_PART bytes.
        /// </summary>
        private static void DetectCfb (string fileName, out bool rm, out bool lb)
        {
            using (CompoundFile cf = new CompoundFile(fileName))
            {
                rm = IsIrm(cf);
                LabelInfo li = null;
                if (cf.Exists("LabelInfo"))
                {
                    byte[] b = cf.ReadStream("LabelInfo", MAX_PART);
                    // XML is parsed from the first '<' byte onward, so any leading bytes are
                    // skipped; a stream with no '<' leaves li null.
                    int p = System.Array.IndexOf(b, (byte)'<');
                    if (p >= 0)
                        try { using (var ms = new System.IO.MemoryStream(b, p, b.Length - p, false)) li = ReadLabelInfo(ms); }
                        catch (XmlException) { li = null; }
                }
                lb = li != null && li.Applied;
                // Properties are checked only when LabelInfo did not already show an applied
                // label.
                if (!lb && cf.Exists("\u0005DocumentSummaryInformation"))
                    lb = MsipApplied(UserDefinedProperties(cf.ReadStream("\u0005DocumentSummaryInformation", MAX_PART)), li);
            }
        }

        /// <summary>
        /// Either recognised data-space form counts, DRMEncryptedDataSpace or \tDRMDataSpace.
        /// </summary>
        private static bool IsIrm (CompoundFile cf)
        {
            return IrmDataSpace(cf) != null;
        }

        // IRM の DataSpace 名 (DRMEncryptedDataSpace または \tDRMDataSpace) または null。
        // 参照ストリームとトランスフォームが揃い、Primary の先頭が DRM か LZX のときに IRM とみなす
        private static string IrmDataSpace (CompoundFile cf)
        {
            // Both \006DataSpaces and DataSpaceMap must exist; the map is read up to 1 << 20
            // bytes.
            if (!cf.Exists("\u0006DataSpaces") || !cf.Exists("DataSpaceMap"))
                return null;
            byte[] map = cf.ReadStream("DataSpaceMap", 1 << 20);
            // The first DWORD must be 8, the offset where entries begin, and the second holds the
            // entry count.
            if (map.Length < 8 || FastCheck.U32(map, 0) != 8)
                return null;
            uint count = FastCheck.U32(map, 4);
            int p = 8;
            // At most 64 entries are examined, and the loop also stops when fewer than 8 bytes
            // remain.
            for (uint i = 0; i < count && i < 64 && p + 8 <= map.Length; i++)
            {
                // DataSpaceMapEntry: Length(4) + ReferenceComponentCount(4) + (RefComponentType(4)+LP4(ref)) × N + LP4(name)
                int ln = (int)FastCheck.U32(map, p);
                // Each entry's own length bounds every read inside it; an entry shorter than its
                // 8-byte header or running past the map ends the whole check with null rather than
                // skipping that entry.
                if (ln < 8 || p + ln > map.Length)
                    return null;
                int end = p + ln;
                int q = p + 8;
                uint rc = FastCheck.U32(map, p + 4);
                var refs = new List<string>();
                // Up to 16 reference components are read; only stream references (type 0) are
                // kept, for the later check that the content stream is referenced.
                for (uint k = 0; k < rc && k < 16; k++)
                {
                    if (q + 4 > end)
                        return null;
                    uint type = FastCheck.U32(map, q);
                    q += 4;
                    string r = LpP4(map, ref q, end);
                    if (r == null)
                        return null;
                    if (type == 0) // 0 = Stream
                        refs.Add(r);
                }
                string name = LpP4(map, ref q, end);
                // p jumps to the entry's declared end however much was parsed, so padding or
                // unread bytes never shift the next entry.
                p = end;
                if (name == null)
                    return null;
                string itemStream, transformStream;
                // Each recognised name fixes which content and transform streams must exist; other
                // names are skipped.
                if (name == "DRMEncryptedDataSpace")
                {
                    itemStream = "EncryptedPackage"; transformStream = "DRMEncryptedTransform";
                }
                else if (name == "\tDRMDataSpace")
                {
                    itemStream = "\tDRMContent"; transformStream = "\tDRMTransform";
                }
                else
                    continue;
                if (!refs.Contains(itemStream) || !cf.Exists(itemStream))
                    continue;
                // The definition stream is named after the data space: its first DWORD is the
                // offset of the transform list and its second the transform count.
                byte[] dsd = cf.ReadStream(name, 64 * 1024);
                if (dsd.Length < 8)
                    continue;
                int dp = (int)FastCheck.U32(dsd, 0);
                uint tc = FastCheck.U32(dsd, 4);
                // An offset below 8 or past the end leaves this data space unproven; for example,
                // dp = 4 would overlap the header and is skipped.
                if (dp < 8 || dp > dsd.Length)
                    continue;
                bool hasTransform = false;
                // A malformed name ends the scan but keeps any match already found.
                for (uint k = 0; k < tc && k < 16; k++)
                {
                    string t = LpP4(dsd, ref dp, dsd.Length);
                    if (t == null)
                        break;
                    if (t == transformStream)
                        hasTransform = true;
                }
                // All three must hold: the transform is listed, its stream exists, and \006Primary
                // names a DRM or LZX transform first.
                if (hasTransform && cf.Exists(transformStream) && PrimaryIsDrm(cf))
                    return name;
            }
            return null;
        }

        // \006Primary の先頭 TransformInfo が DRM か LZX なら IRM パッケージ
        private static bool PrimaryIsDrm (CompoundFile cf)
        {
            // The value at offset 4 must be 1, and the first length-prefixed identifier starts at
            // offset 8; a stream shorter than 12 bytes is rejected.
            byte[] pr = cf.ReadStream("\u0006Primary", 4096);
            if (pr.Length < 12 || FastCheck.U32(pr, 4) != 1)
                return false;
            int pos = 8;
            string first = LpP4(pr, ref pos, pr.Length);
            return first != null && (string.Equals(first, DRM_TRANSFORM_ID, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(first, LZX_TRANSFORM_ID, System.StringComparison.OrdinalIgnoreCase));
        }

        // DWORD 長 + UTF-16LE。4 バイト境界パディング込み
        private static string LpP4 (byte[] b, ref int p, int end)
        {
            // Returns null without moving p when the prefix or string would pass end, or when the
            // length is odd or above 4096 bytes.
            if (p + 4 > end)
                return null;
            int len = (int)FastCheck.U32(b, p);
            if (len < 0 || len > 4096 || (len & 1) != 0 || p + 4 + len > end)
                return null;
            string s = System.Text.Encoding.Unicode.GetString(b, p + 4, len);
            p += 4 + len;
            // Lengths are even, so padding applies only when len leaves remainder 2 modulo 4: len
            // 10 advances p by 4 + 10 + 2 = 16, and len 12 also by 16.
            if ((len & 3) != 0)
                p += 2;
            return s;
        }

        // OLE PropertySet の [MS-OLEPS] 解析。ユーザー定義プロパティ → 名前付きプロパティ。
        // FMTID がユーザー定義プロパティのセットのみ対象
        private static Dictionary<string, string> UserDefinedProperties (byte[] b)
        {
            var result = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Needs at least 28 bytes starting 0xFE 0xFF; the section count is read at offset 24.
            if (b.Length < 28 || b[0] != 0xFE || b[1] != 0xFF)
                return result;
            uint n = FastCheck.U32(b, 24);
            var dspGuid = new System.Guid("D5CDD505-2E9C-101B-9397-08002B2CF9AE").ToByteArray();
            // Section entries are 20 bytes each from offset 28, a 16-byte id then a 4-byte offset;
            // only the first four are examined, and only those matching dspGuid are parsed.
            for (uint i = 0; i < n && i < 4; i++)
            {
                int e = 28 + (int)i * 20;
                if (e + 20 > b.Length)
                    break;
                bool dsp = true;
                for (int k = 0; k < 16; k++)
                    if (b[e + k] != dspGuid[k]) { dsp = false; break; }
                if (!dsp)
                    continue;
                ReadPropertySet(b, (int)FastCheck.U32(b, e + 16), result);
            }
            return result;
        }

        /// <summary>
        /// Maps property ids to absolute offsets, takes the code page from property 1 and the names
        /// from the dictionary in property 0, then decodes each named value, keeping all reads
        /// inside the section size clamped to the buffer.
        /// </summary>
        private static void ReadPropertySet (byte[] b, int start, Dictionary<string, string> r)
        {
            if (start < 0 || start + 8 > b.Length)
                return;
            int size = (int)System.Math.Min(FastCheck.U32(b, start), (uint)(b.Length - start));
            int end = start + size;
            uint nProps = FastCheck.U32(b, start + 4);
            var offs = new Dictionary<uint, int>();
            for (uint i = 0; i < nProps && i < 4096; i++)
            {
                int e = start + 8 + (int)i * 8;
                if (e + 8 > end)
                    return;
                // Offsets are relative to the section start; a repeated id keeps its last offset.
                offs[FastCheck.U32(b, e)] = start + (int)FastCheck.U32(b, e + 4);
            }
            // The default of 1252 stays unless property 1 holds a type-2 value; an encoding that
            // cannot be created also falls back to 1252.
            int cp = 1252;
            if (offs.TryGetValue(1, out int codeOff) && codeOff + 6 <= end && FastCheck.U16(b, codeOff) == 0x0002)
                cp = FastCheck.U16(b, codeOff + 4);
            Encoding enc;
            try { enc = Encoding.GetEncoding(cp == 1200 ? 1200 : cp); } catch (System.Exception) { enc = Encoding.GetEncoding(1252); }
            if (!offs.TryGetValue(0, out int dictOff) || dictOff + 4 > end)
                return;
            var names = new Dictionary<uint, string>();
            // Each dictionary entry holds an id, a character count including the terminator, then
            // the name; under 1200 a count of 5 gives 10 bytes plus 2 padding to reach a 4-byte
            // boundary.
            uint nd = FastCheck.U32(b, dictOff);
            int dp = dictOff + 4;
            for (uint i = 0; i < nd && i < 4096; i++)
            {
                if (dp + 8 > end)
                    return;
                uint pid = FastCheck.U32(b, dp);
                int nlen = (int)FastCheck.U32(b, dp + 4); // cch (null 込み)
                dp += 8;
                int nbytes = (cp == 1200) ? nlen * 2 : nlen;
                if (nlen < 0 || nbytes > 4096 || dp + nbytes > end)
                    return;
                names[pid] = enc.GetString(b, dp, nbytes).TrimEnd('\0');
                dp += nbytes;
                if (cp == 1200 && (nbytes & 3) != 0)
                    dp += 4 - (nbytes & 3); // 1200 の辞書名はパディングあり
            }
            // Only ids that have a dictionary name are decoded, so unnamed ids such as the code
            // page never enter the result.
            foreach (var kv in names)
            {
                if (!offs.TryGetValue(kv.Key, out int o) || o + 4 > end)
                    continue;
                int vt = FastCheck.U16(b, o);
                string val = null;
                if (vt == 0x001E && o + 8 <= end) // VT_LPSTR (cch 込み)
                {
                    int cch = (int)FastCheck.U32(b, o + 4);
                    // For VT_LPSTR the count is used as a byte length in the section's code page.
                    if (cch >= 0 && cch <= 4096 && o + 8 + cch <= end)
                        val = enc.GetString(b, o + 8, cch).TrimEnd('\0');
                }
                else if (vt == 0x001F && o + 8 <= end) // VT_LPWSTR
                {
                    int cch = (int)FastCheck.U32(b, o + 4);
                    // For VT_LPWSTR the count is in two-byte characters, capped at 2048, so the
                    // span stays within 4096 bytes.
                    if (cch >= 0 && cch <= 2048 && o + 8 + cch * 2 <= end)
                        val = Encoding.Unicode.GetString(b, o + 8, cch * 2).TrimEnd('\0');
                }
                else if (vt == 0x000B && o + 6 <= end) // VT_BOOL
                    val = FastCheck.U16(b, o + 4) != 0 ? "true" : "false";
                // Because r is shared by every matching section, the first section to supply a
                // name keeps it.
                if (val != null && !r.ContainsKey(kv.Value))
                    r[kv.Value] = val; // 先勝ち
            }
        }

        // --- PDF ------------------------------------------------------------------------------------

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Matches the Enabled key, then up to 40 non-alphanumeric delimiter characters, then
        /// "true" with no letter or digit after it, ignoring case; "_Enabled) (true)" matches and
        /// "_Enabled (false" does not.
        /// </summary>
        private static readonly Regex PdfMsipEnabled = new Regex(
            @"MSIP_Label_[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}_Enabled(?![A-Za-z0-9_])[^A-Za-z0-9]{0,40}?true(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Only files with "%PDF-" in their first 1024 bytes are scanned; Latin-1 maps each byte to
        /// one character, and files above 2 × MAX_PART contribute only their first and last
        /// MAX_PART bytes, joined by a newline.
        /// </summary>
        private static void DetectPdf (string fileName, out bool rm, out bool lb)
        {
            rm = lb = false;
            string text;
            using (FileStream fs = QuietFile.OpenRead(fileName, 65536, FileOptions.RandomAccess))
            {
                long len = fs.Length;
                if (Latin1.GetString(FastCheck.ReadAt(fs, 0, (int)System.Math.Min(len, 1024))).IndexOf("%PDF-", System.StringComparison.Ordinal) < 0)
                    return;
                text = len <= 2L * MAX_PART
                    ? Latin1.GetString(FastCheck.ReadAt(fs, 0, (int)len))
                    : Latin1.GetString(FastCheck.ReadAt(fs, 0, MAX_PART)) + "\n" + Latin1.GetString(FastCheck.ReadAt(fs, len - MAX_PART, MAX_PART));
            }
            // トレーラー Encrypt: 最後の出現を採用 (増分更新の追記分を優先)
            MatchCollection ms = Regex.Matches(text, @"/Encrypt(?![A-Za-z])\s*(?:(\d+)\s+(\d+)\s+R|<<)");
            // The trailer value is either an indirect reference "n g R" or an inline dictionary
            // starting at "<<".
            if (ms.Count > 0)
            {
                Match m = ms[ms.Count - 1];
                int dictStart = -1;
                if (m.Groups[1].Success)
                {
                    // The object is found by its "n g obj <<" header, with no digit before n so
                    // that 12 does not match 112; the last definition wins, as with the trailer.
                    var om = Regex.Matches(text, @"(?<![0-9])" + m.Groups[1].Value + @"\s+" + m.Groups[2].Value + @"\s+obj\s*<<");
                    if (om.Count > 0)
                    {
                        Match o = om[om.Count - 1];
                        // Index + Length - 2 points back at the "<<", so DictText starts at depth
                        // 0 and stops at the matching ">>".
                        dictStart = o.Index + o.Length - 2;
                    }
                }
                else
                    dictStart = m.Index + m.Length - 2;
                if (dictStart >= 0)
                {
                    string dict = DictText(text, dictStart);
                    // rm is set only when that dictionary names MicrosoftIRMServices as its
                    // filter; any other encryption leaves rm false.
                    rm = Regex.IsMatch(dict, @"/Filter\s*/MicrosoftIRMServices(?![A-Za-z0-9])");
                }
            }
            // The label test runs over the whole scanned text, whatever the encryption result.
            lb = PdfMsipEnabled.IsMatch(text);
        }

        /// <summary>
        /// Returns the text from pos through the "&gt;&gt;" that closes the dictionary opened
        /// there, scanning at most 64 &lt;&lt; 10 characters; parenthesised strings are skipped
        /// whole, so brackets inside them are not counted.
        /// </summary>
        private static string DictText (string t, int pos)
        {
            int depth = 0, i = pos, lim = System.Math.Min(t.Length, pos + (64 << 10));
            while (i < lim - 1)
            {
                char c = t[i];
                if (c == '(')
                {
                    // A backslash skips the next character, so an escaped ")" does not close the
                    // string, and unescaped nested parentheses are balanced through p.
                    for (int p = 0; i < lim; i++)
                    {
                        if (t[i] == '\\') { i++; continue; }
                        if (t[i] == '(') p++;
                        else if (t[i] == ')') { if (--p == 0) break; }
                    }
                    // Steps past the closing ")".
                    i++;
                }
                else if (c == '<' && t[i + 1] == '<') { depth++; i += 2; }
                else if (c == '>' && t[i + 1] == '>') { depth--; i += 2; if (depth == 0) break; }
                else i++;
            }
            // If no matching ">>" appears within the limit, the substring runs to where the scan
            // stopped.
            return t.Substring(pos, System.Math.Min(i, t.Length) - pos);
        }
    }
}
