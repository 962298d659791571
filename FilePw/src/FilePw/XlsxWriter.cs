/*
 * Builds an .xlsx package directly into a zip archive. Each AddSheet call streams one worksheet
 * part straight into the archive, while strings from every sheet are pooled into one shared table
 * held in the writer. Close must come after the last AddSheet: it writes the content types,
 * relationships, document properties, workbook, styles and shared strings parts, then disposes the
 * archive to finish it. Cell style numbers are positions in the cellXfs list that WriteStyles
 * emits, so the S constants and that list must change together. Text that reaches the XML goes
 * through Clean first, because the writer settings reject characters that XML 1.0 forbids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace FilePw
{
    // 外部パッケージを使わず System.Xml だけで .xlsx (OOXML) を生成する最小実装。
    // 共有文字列 / 最低限のスタイル / ヘッダ固定 / オートフィルタ / 列幅 / 用紙設定を書く。
    internal sealed class XlsxWriter : IDisposable
    {
        /// <summary>
        /// Main SpreadsheetML namespace, passed explicitly to WriteElementString for v, oddHeader
        /// and oddFooter so those children stay in the main namespace.
        /// </summary>
        private const string NS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Relationships namespace, bound to the prefix r in the worksheet and workbook roots; it
        /// is also the base of the relationship type URIs, such as NSR + "/worksheet".
        /// </summary>
        private const string NSR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Package relationships namespace, used as the root namespace of both .rels parts and as
        /// the base of the core-properties relationship type.
        /// </summary>
        private const string NSPKG = "http://schemas.openxmlformats.org/package/2006/relationships";

        // Excel の行数上限。超えたら拒否する。
        public const int MaxRows = 1048576;
        /// <summary>
        /// Clean cuts longer text to this length, or one char less when the cut would split a
        /// surrogate pair.
        /// </summary>
        public const int MaxCellChars = 32767;

        // cellXfs のスタイルindex（styles.xml と対応。並びを変えるときは両方直す）
        public const int SNone = 0;
        /// <summary>
        /// Each value is a zero-based position in the cellXfs list. For example, SCodeBad = 6
        /// selects the seventh xf, which is red bold text on the pink fill, centered.
        /// </summary>
        public const int SHeader = 1;
        public const int SText = 2;
        public const int SInt = 3;
        public const int SPercent = 4;
        public const int SDateTime = 5;
        public const int SCodeBad = 6;
        public const int SCodeWarn = 7;
        public const int SCode = 8;
        public const int STitle = 9;
        public const int SLabel = 10;
        public const int SIntBad = 11;
        public const int SPercentBad = 12;
        public const int SNote = 13;
        public const int SIntTotal = 14;
        public const int STextTotal = 15;

        /// <summary>
        /// One cell to write. The runtime type of V picks the encoding in WriteCell, and S is the
        /// cellXfs position; default(Cell) has a null value and style 0, so it produces no c
        /// element.
        /// </summary>
        public struct Cell
        {
            public object V;   // null / string / long / int / double / DateTime
            public int S;
            public Cell(object v, int s) { V = v; S = s; }
        }

        /// <summary>
        /// Input for one AddSheet call. Rows is enumerated once, while the XML is being written,
        /// and array index c goes to column c.
        /// </summary>
        public class Sheet
        {
            public string Name;
            /// <summary>
            /// Index 0 maps to column A; one col element is written per entry, whatever ColCount
            /// is.
            /// </summary>
            public double[] Widths;      // 列ごとの文字幅
            /// <summary>
            /// Sets the right edge of the dimension, autoFilter and _FilterDatabase ranges; rows
            /// longer than this are still written in full.
            /// </summary>
            public int ColCount;         // 列数
            public int RowCount;         // 行数。Rows はちょうどこの行数を返すこと（過不足なら拒否）
            // ストリーミング: 行を列挙子で受け取る（数十万行を配列に載せない）
            public IEnumerable<Cell[]> Rows;
            /// <summary>
            /// Also gates the autofilter and the repeated print title row; the frozen split sits
            /// just below this row.
            /// </summary>
            public int HeaderRow;        // 1始まり。0 なら固定しない
            /// <summary>
            /// Takes effect only when HeaderRow is above zero.
            /// </summary>
            public bool AutoFilter;
        }

        /// <summary>
        /// Archive opened in Create mode, which allows only one open entry at a time, so every part
        /// writer is disposed before the next entry is created.
        /// </summary>
        private readonly ZipArchive zip;
        /// <summary>
        /// Holds each finished sheet in order; list position i becomes sheetId i+1, rId i+1 and
        /// part sheet(i+1).xml in Close.
        /// </summary>
        private readonly List<SheetInfo> sheets = new List<SheetInfo>();
        /// <summary>
        /// Maps each cleaned string to its shared-string index using ordinal comparison, so strings
        /// that differ only in case get separate entries.
        /// </summary>
        private readonly Dictionary<string, int> sst = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// The same strings in index order; Close writes them in this order, so the index stored in
        /// each cell points at the matching si.
        /// </summary>
        private readonly List<string> sstList = new List<string>();
        /// <summary>
        /// Counts every string cell written, duplicates included, for the count attribute of
        /// sharedStrings.xml.
        /// </summary>
        private long sstRefs;
        private readonly string fontName;
        private readonly string title;
        private readonly DateTime created;
        /// <summary>
        /// Set by Close and Dispose; after that, AddSheet throws and Close skips repeat work.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Keeps only what Close needs once the row enumerator is gone.
        /// </summary>
        private class SheetInfo
        {
            public string Name;
            public int HeaderRow;
            /// <summary>
            /// RowCount raised to at least 1.
            /// </summary>
            public int LastRow;
            public int ColCount;
            public bool AutoFilter;
        }

        /// <summary>
        /// leaveOpen is false, so disposing the archive in Close or Dispose also closes the
        /// caller's stream; entry names are encoded as UTF-8.
        /// </summary>
        public XlsxWriter(Stream stream, string fontName, string title)
        {
            this.zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8);
            this.fontName = fontName;
            this.title = title;
            // Taken once at construction and written to core.xml as UTC with a Z suffix.
            created = DateTime.UtcNow;
        }

        /// <summary>
        /// Combines a zero-based column with a one-based row, for example Ref(0, 2) gives A2 and
        /// Ref(27, 10) gives AB10.
        /// </summary>
        public static string Ref(int col, int row)
        {
            return ColName(col) + row.ToString(CultureInfo.InvariantCulture);
        }

        public static string ColName(int col)
        {
            // 0始まり。26進数だが 10 進のような「0 歯抜け」がない（A..Z, AA, AB ...）
            string s = "";
            // Trace for 27: col becomes 28, then 27 gives B with 1 left, then 0 gives A, so the
            // result is AB. For 25, a single pass gives Z.
            col++;
            while (col > 0)
            {
                // Decrementing before each digit is what makes Z roll over to AA instead of using
                // a zero digit.
                col--;
                s = (char)('A' + (col % 26)) + s;
                col /= 26;
            }
            return s;
        }

        // Excel で開けない文字（XML 1.0 不正）を除く。改行とタブの制御コードは表示で扱う
        public static string Clean(string s)
        {
            // Null becomes empty text, so the shared-string table never holds null.
            if (s == null) return "";
            // サロゲート対を 1 文字として見る。ペアで残し、単独のサロゲートだけ置換文字に直す。
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok;
                // A high surrogate is kept only when a low surrogate follows it, and a low
                // surrogate only when a high one precedes it. A full pair survives, and a lone
                // half is replaced.
                if (char.IsHighSurrogate(c)) ok = i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
                else if (char.IsLowSurrogate(c)) ok = i > 0 && char.IsHighSurrogate(s[i - 1]);
                else ok = c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD);
                // The builder is created at the first rejected char, seeded with the prefix
                // already checked. For input a, b, U+0001, c it starts as ab, then gets the
                // replacement char and c. Text with no rejected char is kept without allocating.
                if (!ok && sb == null) sb = new StringBuilder(s, 0, i, s.Length);
                if (sb != null) sb.Append(ok ? c : '�');
            }
            if (sb != null) s = sb.ToString();
            // 値に OOXML のエスケープ列 "_xHHHH_" と同じ形があると Excel が勝手に解釈する。"_x" 自体をエスケープして壊さない。
            if (s.IndexOf("_x", StringComparison.OrdinalIgnoreCase) >= 0) s = EscapeRx.Replace(s, "_x005F_$1");
            // セルの上限 32767 字。長文メモ列などは切り詰める（切り口はサロゲートの途中にしない）
            if (s.Length > MaxCellChars)
            {
                int n = MaxCellChars;
                // If the last kept char would be a high surrogate, the cut moves back one so the
                // pair is dropped whole. The length check runs after escaping, so any added
                // _x005F_ text counts toward the limit.
                if (char.IsHighSurrogate(s[n - 1])) n--;
                s = s.Substring(0, n);
            }
            return s;
        }

        // 文字列は共有文字列テーブルに積み、その index を返す
        private int StringIndex(string s)
        {
            int idx;
            // The first occurrence gets the next index, which is the list count, so indices run 0,
            // 1, 2 in first-seen order across all sheets.
            if (!sst.TryGetValue(s, out idx))
            {
                idx = sstList.Count;
                sst.Add(s, idx);
                sstList.Add(s);
            }
            // Incremented on every call, whether the string is new or repeated.
            sstRefs++;
            return idx;
        }

        /// <summary>
        /// Writes the whole worksheet part in one pass while enumerating Rows, then records the
        /// sheet for Close. Sheets appear in the order they are added, and the first one becomes
        /// the selected tab.
        /// </summary>
        public void AddSheet(Sheet s)
        {
            if (closed) throw new InvalidOperationException("closed");
            // Checked before any XML is written.
            if (s.RowCount > MaxRows) throw new ArgumentException("too many rows");
            // One past the number of sheets recorded so far; Close rebuilds the same part names
            // from the list count, so the two must stay in step.
            int sheetNo = sheets.Count + 1;
            // An empty sheet still gets a one-row range such as A1:A1 rather than row 0.
            int lastRow = Math.Max(s.RowCount, 1);
            int written = 0;
            var path = "xl/worksheets/sheet" + sheetNo.ToString() + ".xml";
            // Worksheet children must appear in the order the schema fixes: sheetPr, dimension,
            // sheetViews, sheetFormatPr, cols, sheetData, autoFilter, pageMargins, pageSetup,
            // headerFooter. Any new element has to be slotted into that sequence.
            using (var xw = XmlWriter.Create(zip.CreateEntry(path, CompressionLevel.Optimal).Open(), Settings))
            {
                xw.WriteStartDocument(true);
                xw.WriteStartElement("worksheet", NS);
                xw.WriteAttributeString("xmlns", "r", null, NSR);
                xw.WriteStartElement("sheetPr");
                xw.WriteStartElement("pageSetUpPr");
                // fitToPage makes Excel use pageSetup's fitToWidth and fitToHeight instead of a
                // print scale.
                xw.WriteAttributeString("fitToPage", "1");
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteStartElement("dimension");
                // With ColCount 5 and RowCount 100 this gives A1:E100; a ColCount of 0 is treated
                // as one column.
                xw.WriteAttributeString("ref", "A1:" + Ref(Math.Max(s.ColCount, 1) - 1, lastRow));
                xw.WriteEndElement();
                xw.WriteStartElement("sheetViews");
                xw.WriteStartElement("sheetView");
                // Marks only the first sheet as selected, matching activeTab 0 in workbook.xml.
                if (sheetNo == 1) xw.WriteAttributeString("tabSelected", "1");
                xw.WriteAttributeString("workbookViewId", "0");
                if (s.HeaderRow > 0)
                {
                    // For HeaderRow 3 the split is ySplit 3, and the first scrolling cell is A4,
                    // which also receives the selection.
                    string freeze = Ref(0, s.HeaderRow + 1);
                    xw.WriteStartElement("pane");
                    xw.WriteAttributeString("ySplit", s.HeaderRow.ToString(CultureInfo.InvariantCulture));
                    xw.WriteAttributeString("topLeftCell", freeze);
                    xw.WriteAttributeString("activePane", "bottomLeft");
                    xw.WriteAttributeString("state", "frozen");
                    xw.WriteEndElement();
                    xw.WriteStartElement("selection");
                    xw.WriteAttributeString("pane", "bottomLeft");
                    xw.WriteAttributeString("activeCell", freeze);
                    xw.WriteAttributeString("sqref", freeze);
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteStartElement("sheetFormatPr");
                xw.WriteAttributeString("defaultRowHeight", "18");
                xw.WriteEndElement();
                // Columns without an entry keep Excel's default width.
                if (s.Widths != null && s.Widths.Length > 0)
                {
                    xw.WriteStartElement("cols");
                    for (int c = 0; c < s.Widths.Length; c++)
                    {
                        xw.WriteStartElement("col");
                        xw.WriteAttributeString("min", (c + 1).ToString(CultureInfo.InvariantCulture));
                        xw.WriteAttributeString("max", (c + 1).ToString(CultureInfo.InvariantCulture));
                        // Invariant culture keeps a dot as the separator; 12.5 is written as 12.5
                        // and 10 as 10.
                        xw.WriteAttributeString("width", s.Widths[c].ToString("0.##", CultureInfo.InvariantCulture));
                        xw.WriteAttributeString("customWidth", "1");
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                }
                xw.WriteStartElement("sheetData");
                // row counts every yielded array, including null or empty ones, so those leave a
                // gap but still use up a row number.
                int row = 0;
                if (s.Rows != null) foreach (var rowValues in s.Rows)
                {
                    row++;
                    // Stops at the first surplus row, before writing it.
                    if (row > s.RowCount)
                        throw new InvalidOperationException("RowCount");
                    if (rowValues == null || rowValues.Length == 0) continue;
                    xw.WriteStartElement("row");
                    xw.WriteAttributeString("r", row.ToString(CultureInfo.InvariantCulture));
                    int cols = Math.Max(s.ColCount, rowValues.Length);
                    // Array index c lands in column c. Cells that WriteCell treats as empty are
                    // omitted, so gaps inside a row are allowed.
                    for (int c = 0; c < rowValues.Length && c < cols; c++)
                        WriteCell(xw, c, row, rowValues[c]);
                    xw.WriteEndElement();
                }
                // Saved so the short-count check can run after the writer has finished the part.
                written = row;
                xw.WriteEndElement(); // sheetData
                if (s.AutoFilter && s.HeaderRow > 0)
                {
                    xw.WriteStartElement("autoFilter");
                    // For HeaderRow 3, ColCount 5 and 100 rows this is A3:E100. The Max stops the
                    // range from ending above the header when there are fewer rows.
                    xw.WriteAttributeString("ref", Ref(0, s.HeaderRow) + ":" + Ref(s.ColCount - 1, Math.Max(lastRow, s.HeaderRow)));
                    xw.WriteEndElement();
                }
                xw.WriteStartElement("pageMargins");
                xw.WriteAttributeString("left", "0.4"); xw.WriteAttributeString("right", "0.4");
                xw.WriteAttributeString("top", "0.6"); xw.WriteAttributeString("bottom", "0.6");
                xw.WriteAttributeString("header", "0.3"); xw.WriteAttributeString("footer", "0.3");
                xw.WriteEndElement();
                // fitToWidth 1 with fitToHeight 0 prints one page wide and as many pages tall as
                // needed.
                xw.WriteStartElement("pageSetup");
                xw.WriteAttributeString("paperSize", "9"); // A4
                xw.WriteAttributeString("orientation", "landscape");
                xw.WriteAttributeString("fitToWidth", "1");
                xw.WriteAttributeString("fitToHeight", "0");
                xw.WriteEndElement();
                xw.WriteStartElement("headerFooter");
                // In Excel header codes, the left section shows the sheet name, and the footer
                // centers the page number over the total, as in 2 / 5.
                xw.WriteElementString("oddHeader", NS, "&L&A");
                xw.WriteElementString("oddFooter", NS, "&C&P / &N");
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndDocument();
            }
            // Fewer rows than RowCount are refused here. The sheet is added to the list only when
            // the count matches, so Close refers only to sheets that passed.
            if (written != s.RowCount) throw new InvalidOperationException("RowCount");
            sheets.Add(new SheetInfo { Name = s.Name, HeaderRow = s.HeaderRow, LastRow = lastRow, ColCount = s.ColCount, AutoFilter = s.AutoFilter });
        }

        private void WriteCell(XmlWriter w, int col, int row, Cell cell)
        {
            // A cell with no value and no style is left out entirely; a null value with a style
            // still writes an empty styled c element.
            if (cell.V == null && cell.S == 0) return;
            w.WriteStartElement("c");
            w.WriteAttributeString("r", Ref(col, row));
            if (cell.S != 0) w.WriteAttributeString("s", cell.S.ToString(CultureInfo.InvariantCulture));
            object v = cell.V;
            if (v == null)
            {
                // 空（罫線だけ）
            }
            else if (v is string)
            {
                w.WriteAttributeString("t", "s");
                // t=s tells Excel that the v text is an index into the shared-string table, not
                // the string itself.
                w.WriteElementString("v", NS, StringIndex(Clean((string)v)).ToString(CultureInfo.InvariantCulture));
            }
            else if (v is DateTime)
            {
                // Dates are stored as OLE Automation serial numbers, counting days with a time
                // fraction; they display as dates only under a style with a date format, such as
                // SDateTime.
                w.WriteElementString("v", NS, ((DateTime)v).ToOADate().ToString("R", CultureInfo.InvariantCulture));
            }
            else if (v is int || v is long)
            {
                // int and long share one path through Int64.
                w.WriteElementString("v", NS, Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
            }
            else if (v is double)
            {
                double d = (double)v;
                // NaN/∞ は Excel で値が壊れるので 0 にする
                if (double.IsNaN(d) || double.IsInfinity(d)) d = 0;
                // The R format keeps enough digits for the value to read back unchanged.
                w.WriteElementString("v", NS, d.ToString("R", CultureInfo.InvariantCulture));
            }
            else
            {
                // その他の値は文字列として書く
                w.WriteAttributeString("t", "s");
                // Other types, such as decimal or bool, become shared text through invariant
                // formatting. For example, decimal 1.5 is stored as the text 1.5, not as a number.
                w.WriteElementString("v", NS, StringIndex(Clean(Convert.ToString(v, CultureInfo.InvariantCulture))).ToString(CultureInfo.InvariantCulture));
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Writes one package entry: the standalone XML declaration, the body, then the document
        /// end. Disposing the writer closes the entry stream through CloseOutput, which the archive
        /// needs before the next entry is created.
        /// </summary>
        private void Part(string name, Action<XmlWriter> body)
        {
            using (var w = XmlWriter.Create(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), Settings))
            {
                w.WriteStartDocument(true);
                body(w);
                w.WriteEndDocument();
            }
        }

        // シート名を ' で囲み、中の ' は '' にする
        private static string Quote(string sheetName)
        {
            // For a sheet named It's this returns 'It''s'; it is used when building defined-name
            // references in workbook.xml.
            return "'" + sheetName.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Writes every package-level part once all sheets are in, then finalizes the archive. The
        /// closed flag is set first, so a second Close does nothing; a later Dispose still releases
        /// an archive that a failed Close left open.
        /// </summary>
        public void Close()
        {
            if (closed) return;
            closed = true;
            // A workbook needs at least one sheet.
            if (sheets.Count == 0) throw new InvalidOperationException("no sheet");

            // Each part written below has an Override here with its exact path. Sheet paths are
            // rebuilt from the count, using the same pattern as AddSheet.
            Part("[Content_Types].xml", w =>
            {
                w.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
                Default(w, "rels", "application/vnd.openxmlformats-package.relationships+xml");
                Default(w, "xml", "application/xml");
                Override(w, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                for (int i = 1; i <= sheets.Count; i++)
                    Override(w, "/xl/worksheets/sheet" + i.ToString() + ".xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                Override(w, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
                Override(w, "/xl/sharedStrings.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
                Override(w, "/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml");
                Override(w, "/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml");
                w.WriteEndElement();
            });
            Part("_rels/.rels", w =>
            {
                w.WriteStartElement("Relationships", NSPKG);
                // Package-level relationships: the workbook as the main document, plus the two
                // property parts.
                Rel(w, "rId1", NSR + "/officeDocument", "xl/workbook.xml");
                Rel(w, "rId2", NSPKG + "/metadata/core-properties", "docProps/core.xml");
                Rel(w, "rId3", NSR + "/extended-properties", "docProps/app.xml");
                w.WriteEndElement();
            });
            Part("docProps/core.xml", w =>
            {
                w.WriteStartElement("cp", "coreProperties", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
                w.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
                w.WriteAttributeString("xmlns", "dcterms", null, "http://purl.org/dc/terms/");
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteElementString("dc", "title", "http://purl.org/dc/elements/1.1/", Clean(title));
                w.WriteStartElement("dcterms", "created", "http://purl.org/dc/terms/");
                w.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", "dcterms:W3CDTF");
                // Formatted as UTC with a literal Z, which is the form the W3CDTF type declared
                // above expects.
                w.WriteString(created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                w.WriteEndElement();
                w.WriteEndElement();
            });
            Part("docProps/app.xml", w =>
            {
                w.WriteStartElement("Properties", "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties");
                w.WriteElementString("Application", "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties", "File Password Checker");
                w.WriteEndElement();
            });
            Part("xl/workbook.xml", w =>
            {
                w.WriteStartElement("workbook", NS);
                w.WriteAttributeString("xmlns", "r", null, NSR);
                w.WriteStartElement("bookViews");
                w.WriteStartElement("workbookView");
                w.WriteAttributeString("activeTab", "0");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("sheets");
                for (int i = 0; i < sheets.Count; i++)
                {
                    w.WriteStartElement("sheet");
                    // Cleaned so the attribute passes the writer's character check.
                    w.WriteAttributeString("name", Clean(sheets[i].Name));
                    // sheetId and r:id both use i+1, which matches the rId numbering in
                    // workbook.xml.rels.
                    w.WriteAttributeString("sheetId", (i + 1).ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("r", "id", NSR, "rId" + (i + 1).ToString());
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                bool definedNames = false;
                for (int i = 0; i < sheets.Count; i++)
                {
                    var s = sheets[i];
                    // Sheets without a header row get no defined names. The definedNames element
                    // is opened once, for the first sheet that needs one.
                    if (s.HeaderRow <= 0) continue;
                    if (!definedNames) { w.WriteStartElement("definedNames"); definedNames = true; }
                    string hdr = s.HeaderRow.ToString(CultureInfo.InvariantCulture);
                    if (s.AutoFilter)
                    {
                        w.WriteStartElement("definedName");
                        w.WriteAttributeString("name", "_xlnm._FilterDatabase");
                        // localSheetId is the zero-based position in the sheets list, unlike
                        // sheetId, which is one-based.
                        w.WriteAttributeString("localSheetId", i.ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("hidden", "1");
                        // For a sheet named Data with HeaderRow 3, ColCount 5 and LastRow 100 this
                        // yields 'Data'!$A$3:$E$100, the same range as the sheet's autoFilter
                        // element.
                        w.WriteString(Quote(s.Name) + "!$A$" + hdr + ":$" + ColName(s.ColCount - 1) + "$" + Math.Max(s.LastRow, s.HeaderRow).ToString(CultureInfo.InvariantCulture));
                        w.WriteEndElement();
                    }
                    w.WriteStartElement("definedName");
                    w.WriteAttributeString("name", "_xlnm.Print_Titles");
                    w.WriteAttributeString("localSheetId", i.ToString(CultureInfo.InvariantCulture));
                    // Print titles repeat the header row on every printed page, for example
                    // 'Data'!$3:$3.
                    w.WriteString(Quote(s.Name) + "!$" + hdr + ":$" + hdr);
                    w.WriteEndElement();
                }
                if (definedNames) w.WriteEndElement();
                w.WriteEndElement();
            });
            Part("xl/_rels/workbook.xml.rels", w =>
            {
                w.WriteStartElement("Relationships", NSPKG);
                for (int i = 1; i <= sheets.Count; i++)
                    Rel(w, "rId" + i.ToString(), NSR + "/worksheet", "worksheets/sheet" + i.ToString() + ".xml");
                // Sheets take rId1 through rIdN, so styles and shared strings follow at N+1 and
                // N+2; the sheet r:id values in workbook.xml rely on this.
                Rel(w, "rId" + (sheets.Count + 1).ToString(), NSR + "/styles", "styles.xml");
                Rel(w, "rId" + (sheets.Count + 2).ToString(), NSR + "/sharedStrings", "sharedStrings.xml");
                w.WriteEndElement();
            });
            Part("xl/styles.xml", WriteStyles);
            // Every AddSheet has finished by now, so the table is complete, and the indices given
            // out earlier match the si positions written here.
            Part("xl/sharedStrings.xml", w =>
            {
                w.WriteStartElement("sst", NS);
                w.WriteAttributeString("count", sstRefs.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("uniqueCount", sstList.Count.ToString(CultureInfo.InvariantCulture));
                foreach (var t in sstList)
                {
                    w.WriteStartElement("si");
                    w.WriteStartElement("t");
                    // xml:space preserve keeps leading or trailing whitespace and line breaks that
                    // would otherwise be trimmed when the text is read.
                    if (t.Length > 0 && (char.IsWhiteSpace(t[0]) || char.IsWhiteSpace(t[t.Length - 1]) || t.IndexOf('\n') >= 0))
                        w.WriteAttributeString("xml", "space", null, "preserve");
                    w.WriteString(t);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            });
            // 最後に閉じてアーカイブのディレクトリ終端を書く
            zip.Dispose();
        }

        /// <summary>
        /// Maps a file extension to a content type for any part that has no Override.
        /// </summary>
        private static void Default(XmlWriter w, string ext, string type)
        {
            w.WriteStartElement("Default");
            w.WriteAttributeString("Extension", ext);
            w.WriteAttributeString("ContentType", type);
            w.WriteEndElement();
        }

        private static void Override(XmlWriter w, string part, string type)
        {
            w.WriteStartElement("Override");
            w.WriteAttributeString("PartName", part);
            w.WriteAttributeString("ContentType", type);
            w.WriteEndElement();
        }

        private static void Rel(XmlWriter w, string id, string type, string target)
        {
            w.WriteStartElement("Relationship");
            w.WriteAttributeString("Id", id);
            w.WriteAttributeString("Type", type);
            w.WriteAttributeString("Target", target);
            w.WriteEndElement();
        }

        /// <summary>
        /// Each count attribute must equal the number of child elements written after it, and the
        /// xf records refer to fonts, fills and borders by position. Adding an entry means bumping
        /// its count and checking every index that follows.
        /// </summary>
        private void WriteStyles(XmlWriter w)
        {
            w.WriteStartElement("styleSheet", NS);
            w.WriteStartElement("numFmts");
            w.WriteAttributeString("count", "2");
            // Custom number format ids start at 164, so these do not collide with the built-in
            // ones.
            NumFmt(w, 164, "yyyy/mm/dd hh:mm:ss"); // 日時
            NumFmt(w, 165, "0.0%"); // 割合
            w.WriteEndElement();
            w.WriteStartElement("fonts");
            w.WriteAttributeString("count", "6");
            Font(w, false, null, SIntBad + 0); // 0: 既定
            Font(w, true, null, SIntBad + 0); // 1: 太字
            Font(w, true, "FFFFFFFF", SIntBad + 0); // 2: ヘッダ
            Font(w, true, null, SIntTotal); // 3: タイトル
            Font(w, false, "FF595959", SLabel); // 4: グレー
            Font(w, true, "FF9C0006", SIntBad + 0); // 5: 赤太字
            w.WriteEndElement();
            w.WriteStartElement("fills");
            w.WriteAttributeString("count", "6");
            // The first two fills are reserved as none and gray125, so custom fills start at index
            // 2.
            Fill(w, "none", null);
            Fill(w, "gray125", null);
            Fill(w, "solid", "FF1F4E78"); // 2: ヘッダ深青
            Fill(w, "solid", "FFFFC7CE"); // 3: ×判定
            Fill(w, "solid", "FFFFEB9C"); // 4: △判定
            Fill(w, "solid", "FFF2F2F2"); // 5: 淡いグレー（行見出し・合計行）
            w.WriteEndElement();
            w.WriteStartElement("borders");
            w.WriteAttributeString("count", "2");
            // Border 0 leaves every side empty; border 1 draws thin gray lines on all four sides
            // and is the one most xfs use.
            w.WriteStartElement("border");
            foreach (var side in new[] { "left", "right", "top", "bottom", "diagonal" }) { w.WriteStartElement(side); w.WriteEndElement(); }
            w.WriteEndElement();
            w.WriteStartElement("border");
            foreach (var side in new[] { "left", "right", "top", "bottom" })
            {
                w.WriteStartElement(side);
                w.WriteAttributeString("style", "thin");
                w.WriteStartElement("color");
                w.WriteAttributeString("rgb", "FFBFBFBF");
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteStartElement("diagonal"); w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            // The single master cell style; every cellXfs entry points at it through xfId 0.
            w.WriteStartElement("cellStyleXfs");
            w.WriteAttributeString("count", "1");
            Xf(w, 0, 0, 0, 0, null, false, false);
            w.WriteEndElement();
            w.WriteStartElement("cellXfs");
            w.WriteAttributeString("count", "16");
            // The arguments are number format, font, fill and border ids. Entry 6, for example,
            // combines font 5 (red bold), fill 3 and border 1, centered.
            Xf(w, 0, 0, 0, 0, null, false, true); // 0
            Xf(w, 0, 2, 2, 1, "center", true, true); // 1 ヘッダ
            Xf(w, 0, 0, 0, 1, null, false, true); // 2 文字
            Xf(w, 3, 0, 0, 1, null, false, true); // 3 整数
            Xf(w, 165, 0, 0, 1, null, false, true); // 4 割合
            Xf(w, 164, 0, 0, 1, "center", false, true); // 5 日時
            Xf(w, 0, 5, 3, 1, "center", false, true); // 6 ×
            Xf(w, 0, 1, 4, 1, "center", false, true); // 7 △
            Xf(w, 0, 0, 0, 1, "center", false, true); // 8 ○
            Xf(w, 0, 3, 0, 0, null, false, true); // 9 タイトル
            Xf(w, 0, 1, 5, 1, null, false, true); // 10 行見出し
            Xf(w, 3, 5, 3, 1, null, false, true); // 11 ×行の整数
            Xf(w, 165, 5, 3, 1, null, false, true); // 12 ×行の割合
            Xf(w, 0, 4, 0, 0, null, false, true); // 13 注記（枠なし）
            Xf(w, 3, 1, 5, 1, null, false, true); // 14 合計行の整数
            Xf(w, 0, 1, 5, 1, null, false, true); // 15 合計行の文字
            w.WriteEndElement();
            w.WriteStartElement("cellStyles");
            w.WriteAttributeString("count", "1");
            w.WriteStartElement("cellStyle");
            w.WriteAttributeString("name", "Normal");
            w.WriteAttributeString("xfId", "0");
            w.WriteAttributeString("builtinId", "0");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void NumFmt(XmlWriter w, int id, string code)
        {
            w.WriteStartElement("numFmt");
            w.WriteAttributeString("numFmtId", id.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("formatCode", code);
            w.WriteEndElement();
        }

        /// <summary>
        /// size is written as the sz value, a null color falls back to opaque black, and every font
        /// uses the name given to the constructor.
        /// </summary>
        private void Font(XmlWriter w, bool bold, string rgb, int size)
        {
            w.WriteStartElement("font");
            if (bold) { w.WriteStartElement("b"); w.WriteEndElement(); }
            w.WriteStartElement("sz"); w.WriteAttributeString("val", size.ToString(CultureInfo.InvariantCulture)); w.WriteEndElement();
            w.WriteStartElement("color"); w.WriteAttributeString("rgb", rgb ?? "FF000000"); w.WriteEndElement();
            w.WriteStartElement("name"); w.WriteAttributeString("val", fontName); w.WriteEndElement();
            w.WriteStartElement("family"); w.WriteAttributeString("val", "3"); w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>
        /// Only solid fills carry a foreground color; none and gray125 are written bare.
        /// </summary>
        private static void Fill(XmlWriter w, string pattern, string rgb)
        {
            w.WriteStartElement("fill");
            w.WriteStartElement("patternFill");
            w.WriteAttributeString("patternType", pattern);
            if (rgb != null)
            {
                w.WriteStartElement("fgColor"); w.WriteAttributeString("rgb", rgb); w.WriteEndElement();
                w.WriteStartElement("bgColor"); w.WriteAttributeString("indexed", "64"); w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>
        /// With inCellXfs false it writes the bare master record. Otherwise it links to master 0
        /// and sets each apply flag only for a non-default id, and any alignment it writes always
        /// centers vertically.
        /// </summary>
        private static void Xf(XmlWriter w, int numFmt, int font, int fill, int border, string halign, bool wrap, bool inCellXfs)
        {
            w.WriteStartElement("xf");
            w.WriteAttributeString("numFmtId", numFmt.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("fontId", font.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("fillId", fill.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("borderId", border.ToString(CultureInfo.InvariantCulture));
            if (inCellXfs)
            {
                w.WriteAttributeString("xfId", "0");
                if (numFmt != 0) w.WriteAttributeString("applyNumberFormat", "1");
                if (font != 0) w.WriteAttributeString("applyFont", "1");
                if (fill != 0) w.WriteAttributeString("applyFill", "1");
                if (border != 0) w.WriteAttributeString("applyBorder", "1");
                if (halign != null || wrap)
                {
                    w.WriteAttributeString("applyAlignment", "1");
                    w.WriteStartElement("alignment");
                    if (halign != null) w.WriteAttributeString("horizontal", halign);
                    w.WriteAttributeString("vertical", "center");
                    if (wrap) w.WriteAttributeString("wrapText", "1");
                    w.WriteEndElement();
                }
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Without a prior Close this finishes the archive with only the sheet entries already
        /// written, since the package parts come from Close alone.
        /// </summary>
        public void Dispose()
        {
            closed = true;
            zip.Dispose();
        }

        /// <summary>
        /// Shared by every part: UTF-8 without a byte order mark, CheckCharacters so any invalid
        /// character throws rather than ending up in the file, and CloseOutput so disposing the
        /// writer closes the zip entry stream.
        /// </summary>
        private static readonly XmlWriterSettings Settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),

            Indent = false,
            CheckCharacters = true,
            CloseOutput = true
        };
        /// <summary>
        /// Captures x, four hex digits and the closing underscore, and the replacement puts _x005F_
        /// in front. So _x0041_ becomes _x005F_x0041_, and Excel shows the original text.
        /// </summary>
        private static readonly Regex EscapeRx = new Regex("_(x[0-9A-Fa-f]{4}_)", RegexOptions.Compiled);
    }
}
