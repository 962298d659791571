/*
 * Collects one record per checked file or folder between Begin and Write, then builds every sheet
 * from those records in one pass at the end. Begin resets the records and fixes the masked target,
 * plus its URL form for EoB. That target later bounds the cumulative folder totals and the depth
 * column. Build fills the overall, per-folder and per-extension counters, all indexed by Column,
 * and emits the summary, folder, extension and listing sheets, adding diff and macro sheets only
 * when those features are on. Write streams the workbook into a temporary file and swaps it in;
 * long listings are paged by AddSplit from one lazy row stream.
 */
using MultiCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FilePw
{
	// ============================================================
	// チェック結果の Excel 出力（-report）
	// ============================================================
	// 結果ログ1件ごとに Record で溜め、実行終了後に Write で1回書き出す。
	// 集計は溜めた {コード, メッセージ, パス} から事後に行う。
	// シート：総括 / フォルダ別 / 拡張子別 / 一覧（-file_info 時は列追加）
	//         前回結果との差分・マクロ検出は有効時のみ
	static class FPReport
	{
		/// <summary>
		/// A null value disables reporting: Record and Write both return at once through Enabled.
		/// </summary>
		public static string ReportFile;
		static DateTime start;
		static string target;
		static string urlTarget;		// EoB 時のみ：対象の URL 表記
		/// <summary>
		/// Kept in Record call order, which becomes the listing order and its running number.
		/// </summary>
		static readonly List<Rec> recs = new List<Rec>();

		// 合計列のコード順（集計の外側配列と1:1）
		static readonly string[] Codes = { "PR", "UP", "ER", "--", "LM", "CP" };
		/// <summary>
		/// Length of every count array: slot 0 counts all files and slots 1 to 5 are the Column
		/// results, so it differs in meaning from the Codes index.
		/// </summary>
		const int N = 6;

		/// <summary>
		/// Folder, Name and Msg hold masked text; Ext comes from the unmasked name.
		/// </summary>
		class Rec
		{
			public string Code;
			public string Msg;
			public string Folder;
			public string Name;
			public string Ext;				// 拡張子（小文字、無ければ空。フォルダでは空）
			public bool IsFile;
			public string[] Info;			// -file_info の中身
		}

		// フォルダ別集計
		class Agg
		{
			/// <summary>
			/// Only files directly in this folder, laid out like the totals array.
			/// </summary>
			public readonly int[] N = new int[FPReport.N];
			public int CumAll;				// 自身と配下のファイル合計
			/// <summary>
			/// Files with code UP (Column slot 2) in this folder and below.
			/// </summary>
			public int CumUp;
		}

		public static bool Enabled
			=> ReportFile != null;

		/// <summary>
		/// Must run before Record, since it clears earlier records. For example, "C:\" keeps its
		/// backslash while "C:\data\" becomes "C:\data".
		/// </summary>
		public static void Begin(string checkPath)
		{
			start = DateTime.Now;
			string full = Path.GetFullPath(checkPath);
			if (full.Length > 3) full = full.TrimEnd('\\');	// ドライブ直下は末尾\を残す
			// Stored masked because recorded paths are masked too, so the prefix and length
			// comparisons in CumRoot and the depth column compare like with like.
			target = FPLog.Apply(full);
			// EoB 時は対象の URL 表記も持つ
			string u = FPBatch.ArgEob ? EobPath.ToUrl(full) : null;
			urlTarget = u != null ? FPLog.Apply(u) : null;
			recs.Clear();
		}

		// 区切り文字（ローカル/UNC はバックスラッシュ、EoB は URL）
		static int LastSep(string p)
			=> EobPath.IsUrl(p) ? p.LastIndexOf('/') : p.LastIndexOf('\\');
		// 累計（CumAll/CumUp）の上限。これを超えて上は累計を持たない
		static string CumRoot(string folder)
		{
			// Local and UNC folders always use the target as root, even when they lie outside it.
			if (!EobPath.IsUrl(folder)) return target;
			if (urlTarget != null && (String.Equals(folder, urlTarget, StringComparison.OrdinalIgnoreCase)
				|| folder.StartsWith(urlTarget + "/", StringComparison.OrdinalIgnoreCase)))
				return urlTarget;
			int rs = folder.IndexOf("://", StringComparison.Ordinal) + 3;
			int e = folder.IndexOf('/', rs);
			return e < 0 ? folder : folder.Substring(0, e);
		}

		// 結果ログ書込の呼出し元から1件ごとに呼ぶ（フォルダパスは末尾 `\` なし）
		public static void Record(string code, string msg, string path, string[] info, bool isFile)
		{
			if (!Enabled) return;
			string p = FPLog.Apply(path ?? "") ?? "";
			Rec r = new Rec { Code = code ?? "", Msg = FPLog.Apply(msg ?? "") ?? "", IsFile = isFile, Info = info, Ext = "" };
			if (isFile)
			{
				// With no separator ls is -1, so Folder is empty and Name is the whole path.
				int ls = LastSep(p);
				r.Folder = ls < 0 ? "" : FolderPart(p, ls);
				r.Name = p.Substring(ls + 1);
				// 拡張子はマスキング前のファイル名から取る（末尾が `.` のときは無し）
				string raw = path ?? "";
				// Masking may rename the file, so the extension is read from the raw path:
				// "Book.XLSX" gives ".xlsx", "a." gives none, and ".gitignore" (dot at 0) keeps
				// ".gitignore" as its extension.
				string nm = raw.Substring(LastSep(raw) + 1);
				int dot = nm.LastIndexOf('.');
				if (dot >= 0 && dot < nm.Length - 1)
					r.Ext = nm.Substring(dot).ToLowerInvariant();
			}
			else
			{
				// Folder records only feed the folder count and the listing, never the per-folder
				// or extension counters.
				r.Folder = p;
				r.Name = "";
			}
			recs.Add(r);
		}

		// 最後の区切り文字までのフォルダ部分（ドライブ直下の `\` は残す）
		static string FolderPart(string path, int lastSep)
		{
			// "C:\a.txt" (separator at 2) gives "C:\", while "C:\dir\a.txt" gives "C:\dir".
			if (lastSep == 2 && path.Length > 2 && path[1] == ':')
				return path.Substring(0, 3);		// ドライブ直下は「C:\」
			return path.Substring(0, lastSep);
		}

		static string Parent(string p)
		{
			if (EobPath.IsUrl(p))
			{
				int rs = p.IndexOf("://", StringComparison.Ordinal) + 3;
				return p.IndexOf('/', rs) < 0 ? null : p.Substring(0, p.LastIndexOf('/'));
			}
			int i = p.LastIndexOf('\\');
			if (i < 0) return null;							// 区切りが無ければこれ以上さかのぼれない
			if (i == 2 && p[1] == ':') return p.Length > 3 ? p.Substring(0, 3) : null;	// ドライブ直下は除く
			if (p.StartsWith(@"\\") && p.IndexOf('\\', 2) == i) return null;			// ネット上の最上位は除く
			return p.Substring(0, i);
		}

		static string Res(string key)
			=> CultureControl.GetResString(key);

		/// <summary>
		/// Any other code, including "--" and empty, gets the NA text.
		/// </summary>
		static string CodeText(string code)
		{
			switch (code)
			{
				case "PR": return Res("CLS_XL_CODE_PR");
				case "UP": return Res("CLS_XL_CODE_UP");
				case "ER": return Res("CLS_XL_CODE_ER");
				case "LM": return Res("CLS_XL_CODE_LM");
				case "CP": return Res("CLS_XL_CODE_CP");
			}
			return Res("CLS_XL_CODE_NA");
		}

		// 要注意区分の強調
		static int CodeStyle(string code)
		{
			switch (code)
			{
				case "UP": return 6;
				case "ER":
				case "CP": return 7;
				default:   return 8;
			}
		}

		/// <summary>
		/// Slot in the count arrays. Unrecognised codes, including "--", land in slot 4, which the
		/// rate columns and the extension sort subtract as not processed.
		/// </summary>
		static int Column(string code)
		{
			switch (code)
			{
				case "PR": return 1;
				case "UP": return 2;
				case "ER": return 3;
				case "LM":
				case "CP": return 5;
			}
			return 4;
		}

		/// <summary>
		/// Returns false only when writing failed, and true when disabled or written. noComment
		/// suppresses only the success log line; failures are always logged.
		/// </summary>
		public static bool Write(bool noComment)
		{
			if (!Enabled) return true;

			string path = null;
			string tmp = null;
			try
			{
				path = Path.GetFullPath(ReportFile);
				// The workbook is built beside the target under a temporary name, so an existing
				// report is replaced only by a complete file. Replace is used when the target
				// exists because Move requires it to be absent.
				tmp = path + ".tmp";

				using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
				using (XlsxWriter x = new XlsxWriter(fs, Res("CLS_XL_FONT"), Res("CLS_XL_TITLE")))
				{
					Build(x, DateTime.Now);
					// Finishes the workbook while the stream is still open; the rename happens
					// only after both using blocks have released the file.
					x.Close();
				}
				if (File.Exists(path))
				{
					File.Replace(tmp, path, null);
				}
				else
				{
					File.Move(tmp, path);
				}
			}
			catch (Exception e)
			{
				FPOther.DebugLog(e.HResult, "FPReport/Write: " + e.Message);
				// Any failure to delete the temporary file is swallowed, so the logged error stays
				// the original one.
				try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); }
				catch (Exception) { }
				FPOther.ExecLog(FPMain.LogDQ + "ER:" + Res("CLS_BAT_ERR_XL_WRITE") + " : " + ReportFile + FPMain.LogDQ
					, new string[] { "ER", Res("CLS_BAT_ERR_XL_WRITE"), ReportFile });
				return false;
			}

			if (!noComment)
				FPOther.ExecLog(FPMain.LogDQ + Res("CLS_PRG_LOG_XL_FILE") + ReportFile + FPMain.LogDQ);
			return true;
		}

		// ------------------------------------------------------------
		// シートの組み立て
		// ------------------------------------------------------------
		static XlsxWriter.Cell C(object v, int s) => new XlsxWriter.Cell(v, s);

		// ヘッダ行（カンマ区切り文字列）を文字列セルに
		static XlsxWriter.Cell[] Header(string csv)
		{
			// Splitting on commas means a column title in the resource cannot itself contain a
			// comma.
			string[] a = csv.Split(',');
			var row = new XlsxWriter.Cell[a.Length];
			for (int i = 0; i < a.Length; i++) row[i] = C(a[i], 1);
			return row;
		}

		// -file_info の列名（無効時は空）
		static string[] InfoHeader()
			=> FPBatch.ArgFileInfo ? Res("CLS_BAT_CSV_HEAD_FI").Split(',') : new string[0];

		// 中身を3列（日時・数値・文字列）に。変換できないときは文字のまま
		static void AddInfo(List<XlsxWriter.Cell> cols, string[] info)
		{
			if (!FPBatch.ArgFileInfo) return;
			// Missing entries become empty text. A size such as "12345" becomes a number, while
			// "1,234" fails NumberStyles.None and stays text.
			string f = info != null && info.Length > 0 ? info[0] : "";
			string sz = info != null && info.Length > 1 ? info[1] : "";
			string ex = info != null && info.Length > 2 ? info[2] : "";
			DateTime dt;
			if (DateTime.TryParseExact(f, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				cols.Add(C(dt, 5));
			else
				cols.Add(C(f, 2));
			long bytes;
			if (Int64.TryParse(sz, NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
				cols.Add(C(bytes, 3));
			else
				cols.Add(C(sz, 2));
			cols.Add(C(ex, 2));
		}

		/// <summary>
		/// The sheet names come from one comma-split resource, and slots 0 to 4 are used.
		/// </summary>
		static void Build(XlsxWriter x, DateTime end)
		{
			string[] names = Res("CLS_XL_SHEETS").Split(',');

			// --- 総括 ---
			int[] totals = new int[N];
			int folderCnt = 0;
			var agg = new Dictionary<string, Agg>(StringComparer.OrdinalIgnoreCase);
			var extAgg = new Dictionary<string, int[]>(StringComparer.Ordinal);	// 拡張子別（キーは小文字化済み）
			Func<string, Agg> Get = k =>
			{
				Agg a;
				if (!agg.TryGetValue(k, out a)) { a = new Agg(); agg[k] = a; }
				return a;
			};

			foreach (Rec r in recs)
			{
				if (!r.IsFile) { folderCnt++; continue; }

				int c = Column(r.Code);
				// Each file counts once in slot 0 and once in its Column slot, so slots 1 to 5
				// always sum to slot 0.
				totals[0]++;
				totals[c]++;

				Agg f = Get(r.Folder);
				f.N[0]++;
				f.N[c]++;

				// 累計 = 自身 + 配下（対象の外へは出さない）
				string p = r.Folder;
				string root = CumRoot(r.Folder);
				while (p != null)
				{
					Agg g = Get(p);
					g.CumAll++;
					if (c == 2) g.CumUp++;
					if (p.Length <= root.Length) break;		// 対象自身
					p = Parent(p);
					// The check compares lengths only, so a folder outside the root climbs only
					// while its ancestors are at least as long as the root.
					if (p != null && p.Length < root.Length) break;
				}

				int[] ext;
				// Files without an extension share the empty key.
				if (!extAgg.TryGetValue(r.Ext, out ext))
				{
					ext = new int[N];
					extAgg[r.Ext] = ext;
				}
				ext[0]++;
				ext[c]++;
			}

			// ------------------------------
			var sum = new List<XlsxWriter.Cell[]>();
			sum.Add(new[] { C(Res("CLS_XL_TITLE"), 9) });
			sum.Add(null);

			string[] items = Res("CLS_XL_SUM_ITEMS").Split(',');
			string[] val = Res("CLS_XL_SUM_VALUES").Split(',');
			// Appends a label/value row. The items resource needs at least ten entries and the
			// values resource at least seven.
			Action<int, XlsxWriter.Cell> R = (i, v) => sum.Add(new[] { C(items[i], 10), v });
			R(0, C(target, 2));
			R(1, C(start, 5));
			R(2, C(end, 5));
			// The account name goes through account masking rather than path masking.
			R(3, C(FPLog.MaskAccount(Environment.UserDomainName + @"\" + Environment.UserName), 2));
			R(4, C(MaskedMachine(), 2));
			R(5, C(Application.ProductVersion, 2));
			R(6, C(GConVal.conVal.UseFastCheck ? val[0] : val[1], 2));
			R(7, C(FPBatch.ArgExclude != null ? val[2] : val[3], 2));
			R(8, C(FPLog.Masking ? val[4] : val[5], 2));
			// When diff is off, this row reuses the same off text as the exclusion row.
			R(9, FPDiff.Enabled
				? C(FPDiff.HasPrev ? string.Format(val[6], FPDiff.PrevTime) : Res("CLS_PRG_LOG_DIFF_FIRST"), 2)
				: C(val[3], 2));		// 前回結果との差分は未使用
			sum.Add(null);

			sum.Add(Header(Res("CLS_XL_SUM_HEAD")));

			// Kept apart from totals because it follows Codes, so LM and CP get separate rows. An
			// unknown code such as "XX" gives index -1 and is counted under "--".
			int[] codeCnt = new int[Codes.Length];
			foreach (Rec r in recs)
				if (r.IsFile)
				{
					int k = Array.IndexOf(Codes, r.Code);
					codeCnt[k < 0 ? 3 : k]++;
				}
			for (int k = 0; k < Codes.Length; k++)
			{
				bool up = Codes[k] == "UP" && codeCnt[k] > 0;
				// The rate is a fraction of all files: 5 UP out of 20 gives 0.25, and with no
				// files the cell is left empty.
				sum.Add(new[]
				{
					C(Codes[k], CodeStyle(Codes[k])),
					C(CodeText(Codes[k]), 2),
					C(codeCnt[k], up ? 11 : 3),
					totals[0] > 0 ? C((double)codeCnt[k] / totals[0], up ? 12 : 4) : C(null, 4),
				});
			}
			sum.Add(new[]
			{
				C(Res("CLS_XL_SUM_TOTAL"), 15),
				C(null, 15),
				C(totals[0], 14),
				C(null, 15),
			});
			sum.Add(null);
			sum.Add(new XlsxWriter.Cell[] { C(Res("CLS_XL_SUM_FOLDERS"), 10), C(folderCnt, 3) });

			// 前回結果との差分の件数（明細は差分シートにある）
			if (FPDiff.Enabled && FPDiff.HasPrev)
			{
				sum.Add(null);
				sum.Add(Header(Res("CLS_XL_DIFF_SUM_HEAD")));
				// Each kind scans all diff rows. PW_OFF and TO_UP are highlighted only when their
				// count is nonzero, matching the diff sheet.
				foreach (string k in FPDiff.KindNames)
				{
					int cnt = 0;
					foreach (FPDiff.DiffRow row in FPDiff.Rows)
						if (row.Kind == k) cnt++;
					bool key = (k == "PW_OFF" || k == "TO_UP") && cnt > 0;
					sum.Add(new[]
					{
						C(k, key ? 6 : 8),
						C(FPDiff.KindText(k), 2),
						C(cnt, key ? 11 : 3),
					});
				}
			}

			// マクロ検出の集計（有効時のみ）
			if (FPMacro.Enabled)
			{
				sum.Add(null);
				sum.Add(Header(Res("CLS_XL_MC_SUM_HEAD")));
				string[] its = Res("CLS_XL_MC_SUM_ITEMS").Split(',');
				// `MACRO` は検出があれば強調
				sum.Add(new[] { C("MACRO", FPMacro.MacroCount > 0 ? 7 : 8), C(FPMacro.CodeText("MACRO"), 2), C(FPMacro.MacroCount, 3) });
				sum.Add(new[] { C("UNKNOWN", 8), C(FPMacro.CodeText("UNKNOWN"), 2), C(FPMacro.UnknownCount, 3) });
				sum.Add(new[] { C(null, 8), C(its[0], 2), C(FPMacro.MismatchCount, FPMacro.MismatchCount > 0 ? 11 : 3) });
				sum.Add(new[] { C(null, 8), C(its[1], 2), C(FPMacro.OfficeCount, 3) });
			}

			sum.Add(null);
			sum.Add(new XlsxWriter.Cell[] { C(Res("CLS_XL_NOTE"), 13) });

			// Four columns cover the widest summary rows: code, text, count and rate.
			x.AddSheet(new XlsxWriter.Sheet
			{
				Name = names[0],
				Widths = new double[] { 34, 62, 12, 10 },
				ColCount = 4,
				RowCount = sum.Count,
				Rows = sum,
			});

			// --- フォルダ別 ---
			var keys = new List<string>(agg.Keys);
			// FolderComparer keeps each folder directly after its parent.
			keys.Sort(new FolderComparer());

			var fr = new List<XlsxWriter.Cell[]>();
			fr.Add(Header(Res("CLS_XL_FOLDER_HEAD")));
			foreach (string k in keys)
			{
				Agg a = agg[k];
				// Depth stays null, an empty cell, for a local folder outside the target. For
				// example, "C:\t" gives 0 and "C:\t\a\b" gives 2.
				object depth = null;
				if (EobPath.IsUrl(k))
				{
					string rel = k.Substring(CumRoot(k).Length).Trim('/');
					depth = rel.Length == 0 ? 0 : rel.Split('/').Length;
				}
				else if (k.StartsWith(target, StringComparison.OrdinalIgnoreCase))
				{
					string e = k.Substring(target.Length).Trim('\\');
					depth = e.Length == 0 ? 0 : e.Split('\\').Length;
				}
				// Folder, depth, seven AddCounts cells and two cumulative cells make the eleven
				// columns.
				var cols = new List<XlsxWriter.Cell> { C(k, 2), C(depth, 3) };
				AddCounts(cols, a.N);
				cols.Add(C(a.CumAll, 3));
				cols.Add(C(a.CumUp, a.CumUp > 0 ? 11 : 3));
				fr.Add(cols.ToArray());
			}
			x.AddSheet(new XlsxWriter.Sheet
			{
				Name = names[1],
				Widths = new double[] { 64, 6, 9, 11, 11, 9, 9, 9, 11, 13, 13 },
				ColCount = 11,
				RowCount = fr.Count,
				Rows = fr,
				HeaderRow = 1,
				AutoFilter = true,
			});

			// --- 拡張子別 ---
			var exts = new List<string>(extAgg.Keys);
			exts.Sort((a, b) =>
			{
				int[] pa = extAgg[a], pb = extAgg[b];
				int c = (pb[0] - pb[4]).CompareTo(pa[0] - pa[4]);	// 処理対象件数の降順
				// When processed counts tie, the total decides, and the ordinal extension name
				// makes the order fixed.
				if (c == 0) c = pb[0].CompareTo(pa[0]);
				if (c == 0) return String.CompareOrdinal(a, b);
				return c;
			});
			var tp = new List<XlsxWriter.Cell[]>();
			tp.Add(Header(Res("CLS_XL_TYPE_HEAD")));
			foreach (string e in exts)
			{
				// The empty key is shown with the no-extension label.
				var cols = new List<XlsxWriter.Cell> { C(e.Length == 0 ? Res("CLS_XL_NOEXT") : e, 2) };
				AddCounts(cols, extAgg[e]);
				tp.Add(cols.ToArray());
			}
			x.AddSheet(new XlsxWriter.Sheet
			{
				Name = names[2],
				Widths = new double[] { 18, 9, 11, 11, 9, 9, 9, 11 },
				ColCount = 8,
				RowCount = tp.Count,
				Rows = tp,
				HeaderRow = 1,
				AutoFilter = true,
			});

			// --- 一覧（1シート最大1,048,575データ行で分割） ---
			string[] info = InfoHeader();
			// The info columns extend the header, which sets ColCount, and the widths together, so
			// both stay aligned with AddInfo's three cells.
			string head = Res("CLS_XL_LIST_HEAD") + (info.Length > 0 ? "," + String.Join(",", info) : "");
			var widths = new List<double> { 8, 7, 22, 34, 64, 40, 9 };
			if (info.Length > 0) widths.AddRange(new double[] { 19, 14, 26 });
			// The count includes folder records, matching what ListRows yields.
			AddSplit(x, names[3], head, widths.ToArray(), recs.Count, ListRows());

			// --- 前回結果との差分 ---
			if (FPDiff.Enabled)
			{
				string dHead = Res("CLS_XL_DIFF_HEAD") + (info.Length > 0 ? "," + String.Join(",", info) : "");
				var dW = new List<double> { 10, 22, 7, 7, 64, 40 };
				if (info.Length > 0) dW.AddRange(new double[] { 19, 14, 26 });
				// The diff sheet is added even without a previous run, and may then hold only its
				// header.
				AddSplit(x, names[4], dHead, dW.ToArray(), FPDiff.Rows.Count, DiffRows());
			}

			// --- マクロ検出 ---
			if (FPMacro.Enabled)
			{
				string mHead = Res("CLS_XL_MC_HEAD") + (info.Length > 0 ? "," + String.Join(",", info) : "");
				var mW = new List<double> { 10, 12, 30, 30, 9, 64, 40, 9 };
				if (info.Length > 0) mW.AddRange(new double[] { 19, 14, 26 });
				AddSplit(x, Res("CLS_XL_MC_SHEET"), mHead, mW.ToArray(), FPMacro.Rows.Count, MacroRows());
			}
		}

		// マクロ検出シートの1行分
		static IEnumerable<XlsxWriter.Cell[]> MacroRows()
		{
			// The path is split as in Record, so a drive-root file gets "C:\" as its folder.
			foreach (FPMacro.Row r in FPMacro.Rows)
			{
				int ls = LastSep(r.Path);
				string folder = ls < 0 ? "" : FolderPart(r.Path, ls);
				string name = r.Path.Substring(ls + 1);
				var cols = new List<XlsxWriter.Cell>
				{
					C(r.Code, r.Code == "MACRO" ? 7 : 8),	// `MACRO` は強調
					C(FPMacro.CodeText(r.Code), 2),
					C(r.Detail, 2),
					C(r.Mismatch, r.Mismatch != "" ? 6 : 2),
					C(r.Result, CodeStyle(r.Result)),		// 処理結果は一覧と同じコード集合
					C(folder, 2),
					C(name, 2),
					C(r.Ext, 8),
				};
				// Adds three cells only when file info is on, matching the header.
				AddInfo(cols, r.Info);
				yield return cols.ToArray();
			}
		}

		// 機器名（マスキング時、置換されなかった名前は出さない）
		static string MaskedMachine()
		{
			string m = Environment.MachineName;
			if (!FPLog.Masking) return m;
			string t = FPLog.Apply(m);
			// A name that masking left unchanged is blanked, so the real name never appears in a
			// masked report.
			return String.Equals(t, m, StringComparison.OrdinalIgnoreCase) ? "" : t;
		}

		// 件数6列 ＋ 対象率（UP ÷ 処理対象。処理対象が無ければ空）
		static void AddCounts(List<XlsxWriter.Cell> cols, int[] n)
		{
			cols.Add(C(n[0], 3));
			cols.Add(C(n[1], 3));
			cols.Add(C(n[2], n[2] > 0 ? 11 : 3));
			cols.Add(C(n[3], 3));
			cols.Add(C(n[4], 3));
			cols.Add(C(n[5], 3));
			// Slot 4 is left out of the rate: n = {10,6,2,0,2,0} gives d = 8 and a rate of 0.25.
			int d = n[0] - n[4];
			cols.Add(d > 0 ? C((double)n[2] / d, n[2] > 0 ? 12 : 4) : C(null, 4));
		}

		static IEnumerable<XlsxWriter.Cell[]> ListRows()
		{
			// Numbering runs across split sheets because one enumeration feeds every part.
			int no = 0;
			foreach (Rec r in recs)
			{
				var cols = new List<XlsxWriter.Cell>
				{
					C(++no, 3),
					C(r.Code, CodeStyle(r.Code)),
					C(CodeText(r.Code), 2),
					C(r.Msg, 2),
					C(r.Folder, 2),
					C(r.Name, 2),
					C(r.Ext, 8),
				};
				if (FPBatch.ArgFileInfo)
				{
					// Folder records get three empty cells so the columns stay aligned.
					if (r.IsFile) AddInfo(cols, r.Info);
					else for (int i = 0; i < 3; i++) cols.Add(C(null, 2));
				}
				yield return cols.ToArray();
			}
		}

		// 差分シートの1行分
		static IEnumerable<XlsxWriter.Cell[]> DiffRows()
		{
			foreach (FPDiff.DiffRow r in FPDiff.Rows)
			{
				int ls = LastSep(r.Path);
				string folder = ls < 0 ? "" : FolderPart(r.Path, ls);
				string name = r.Path.Substring(ls + 1);
				bool key = r.Kind == "PW_OFF" || r.Kind == "TO_UP";	// 要注意の変化は強調
				// An empty Prev or Cur, for a file present in only one run, gets the plain style.
				var cols = new List<XlsxWriter.Cell>
				{
					C(r.Kind, key ? 6 : 8),
					C(FPDiff.KindText(r.Kind), 2),
					C(r.Prev, r.Prev == "" ? 8 : CodeStyle(r.Prev)),
					C(r.Cur, r.Cur == "" ? 8 : CodeStyle(r.Cur)),
					C(folder, 2),
					C(name, 2),
				};
				AddInfo(cols, r.Info);
				yield return cols.ToArray();
			}
		}

		// シートの行数に上限があるので、超えたら「名前 (2)」等に分けて続ける
		static void AddSplit(XlsxWriter x, string name, string head, double[] widths, int count, IEnumerable<XlsxWriter.Cell[]> rows)
		{
			// Each part holds at most 1,048,575 rows under its header, which is the sheet row
			// limit. For example, 2,100,000 rows become "name", "name (2)" and "name (3)" with
			// 2,850 rows in the last; do-while still adds one header-only sheet when count is 0.
			XlsxWriter.Cell[] h = Header(head);
			// One enumerator is shared by every part, so each part's rows continue where the
			// previous part stopped.
			IEnumerator<XlsxWriter.Cell[]> e = rows.GetEnumerator();
			int part = 0;
			do
			{
				part++;
				int n = Math.Min(1048575, count);
				count -= n;
				x.AddSheet(new XlsxWriter.Sheet
				{
					Name = part == 1 ? name : name + " (" + part + ")",
					Widths = widths,
					ColCount = h.Length,
					RowCount = n + 1,
					Rows = Take(h, e, n),
					HeaderRow = 1,
					AutoFilter = true,
				});
			} while (count > 0);
		}

		static IEnumerable<XlsxWriter.Cell[]> Take(XlsxWriter.Cell[] head, IEnumerator<XlsxWriter.Cell[]> e, int n)
		{
			yield return head;
			// Yields the header, then up to n rows, stopping early if the stream ends.
			for (int i = 0; i < n && e.MoveNext(); i++) yield return e.Current;
		}

		// フォルダの並び：区切りごとに比較し、親の直後に配下が並ぶようにする
		sealed class FolderComparer : IComparer<string>
		{
			static readonly char[] Seps = { '\\', '/' };
			/// <summary>
			/// Compares segment by segment: plain ordinal order would put "C:\a b" between "C:\a"
			/// and "C:\a\b", since a space sorts before a backslash, but here "a" sorts before "a
			/// b", so "C:\a\b" stays next to its parent.
			/// </summary>
			public int Compare(string a, string b)
			{
				string[] pa = a.Split(Seps);
				string[] pb = b.Split(Seps);
				for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
				{
					int c = StringComparer.OrdinalIgnoreCase.Compare(pa[i], pb[i]);
					if (c != 0) return c;
				}
				return pa.Length.CompareTo(pb.Length);
			}
		}
	}
}
