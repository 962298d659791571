/*
 * Tracks each file's check code across runs. Load reads the previous state CSV for the checked
 * folder into the static maps. Record collects this run's codes during processing. Finish compares
 * the two sets, writes the diff CSV and a new state CSV, and logs a summary. All of these share
 * static fields, so Load must run before Record and Finish in each run. Every diff row is also
 * kept in Rows for batch commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MultiCommon;
namespace FilePw
{
	/// <summary>
	/// ファイル状態比較（前回実行との差分）.
	/// -sx で状態CSV（-sf）を指定したとき有効になる。
	///  起動時: Load で前回の状態CSV・差分ファイルを読み込む
	///  処理中: Record で各ファイルの状態を記録（ファイル開始通知で呼ぶ）
	///  終了時: Finish で今回の状態CSV・差分ファイルを書き出す
	/// ファイルがなくうまく読み込めないときは前回情報なしの扱い
	/// （最初から -sx を指定して処理するのと同じ）。
	/// </summary>
	internal static class FPDiff
	{
		/// <summary>
		/// Load accepts the header row only if it starts with this mark and this version; otherwise
		/// it reports a format error.
		/// </summary>
		private const string STATE_MARK = "DRAVOLIX-CHECK-STATE"; // 状態CSVのマーク
		private const string STATE_VER  = "1";               // 状態CSVの形式バージョン

		public static string StateFile; // 状態CSV（状態CSVでないときは null）
		public static string DiffFile;  // 差分ファイル（null は --sf から決める）

		public static readonly List<DiffRow> Rows = new List<DiffRow>(); // 今回の差分行

		private static string target;   // 確認したフォルダ（正規化）
		/// <summary>
		/// Written into the header; Load refuses a state file that was saved under a different mask
		/// setting.
		/// </summary>
		private static string maskFlag; // パスマスク状態（-ma 時のみ1）

		private static bool hasPrev;     // 有効な前回情報があった
		private static string prevTime = "";

		/// <summary>
		/// Keys ignore case, so "A.pdf" and "a.pdf" are the same entry; when a path is listed
		/// twice, the later row's code wins.
		/// </summary>
		private static readonly Dictionary<string, string> prev =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // 前回: パス → 判定コード
		/// <summary>
		/// Keeps first-seen order, which the dictionary does not give, so GONE rows follow the
		/// previous file's order.
		/// </summary>
		private static readonly List<string> prevOrder = new List<string>();  // 前回パスの記録順

		private static readonly List<Item> cur = new List<Item>();            // 今回の記録（元パス）
		/// <summary>
		/// Record uses this to drop repeated paths, and Finish uses it to find previous paths that
		/// were not seen this run.
		/// </summary>
		private static readonly HashSet<string> curSet =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);            // 今回パス（重複除去・GONE判定用）

		// 差分行の種類（順は Kinds）
		private static readonly string[] Kinds = new string[]
		{ "NEW", "PW_OFF", "TO_UP", "PW_ON", "GONE", "CHANGED" };

		/// <summary>
		/// 整合性比較が有効か（状態CSVを指定したとき）
		/// </summary>
		public static bool Enabled
		{
			get { return FPDiff.StateFile != null; }
		}

		/// <summary>
		/// 有効な前回情報があったか（バッチコマンドの $dravolix_diff_hasprev 用）
		/// </summary>
		public static bool HasPrev
		{
			get { return hasPrev; }
		}

		/// <summary>
		/// 前回の実行日時（バッチコマンドの $dravolix_diff_prevtime 用。なければ空白）
		/// </summary>
		public static string PrevTime
		{
			get { return prevTime; }
		}

		/// <summary>
		/// 差分行の種類の並び（バッチコマンドの $dravolix_diff_kinds 用）
		/// </summary>
		public static IList<string> KindNames
		{
			get { return Array.AsReadOnly(FPDiff.Kinds); }
		}

		/// <summary>
		/// 差分行の種類の表示テキスト（バッチコマンドの $dravolix_diff_kindtext 用）
		/// </summary>
		public static string KindText(string kind)
		{
			return CultureControl.GetResString("CLS_BAT_DIFF_" + kind);
		}

		/// <summary>
		/// 差分ファイルの既定パス（状態CSVと同じフォルダ）
		/// </summary>
		public static string DefaultDiffFile(string stateFile)
		{
			// For example, "C:\data\state.csv" gives "C:\data\state_diff.csv".
			string full = Path.GetFullPath(stateFile);
			return Path.Combine(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full) + "_diff.csv");
		}

		// 確認したフォルダ（URL は末尾の / を除く。ローカルは末尾の \ を除く）
		private static string NormTarget(string dir)
		{
			// URLs skip GetFullPath and lose only their trailing slashes.
			if (EobPath.IsUrl(dir))
			{
				return FPLog.Apply(FPLog.FixSurrogates(dir.TrimEnd('/')));
			}
			string s = Path.GetFullPath(dir);
			// The length check keeps a drive root such as "C:\" whole, because trimming it would
			// leave "C:", which refers to that drive's current directory.
			if (s.Length > 3) s = s.TrimEnd('\\');
			return FPLog.Apply(FPLog.FixSurrogates(s));
		}

		/// <summary>
		/// 前回情報の読み込み。
		/// 戻り値: 読めない（付属エラー） → エラー文字列、読めた/初回 → null。
		/// </summary>
		public static string Load(string checkPath)
		{
			// Resets the previous-run data and any earlier run's records first, so every early
			// return leaves hasPrev false, prevTime empty and the maps empty.
			target   = NormTarget(checkPath);
			maskFlag = FPLog.Masking ? "1" : "0";
			hasPrev  = false;
			prevTime = "";
			prev.Clear();
			prevOrder.Clear();
			cur.Clear();
			curSet.Clear();
			Rows.Clear();

			string file;
			try
			{
				file = Path.GetFullPath(FPDiff.StateFile);
			}
			catch (Exception ex)
			{
				FPOther.DebugLog(ex.HResult, "FPDiff/Load: " + ex.Message);
				return CultureControl.GetResString("CLS_BAT_ERR_DF_READ");
			}
			string dir = Path.GetDirectoryName(file);
			// A missing folder is an error, whereas a missing file (below) only means this is the
			// first run.
			if (!Directory.Exists(dir))
			{
				return CultureControl.GetResString("CLS_BAT_ERR_DF_READ"); // フォルダなし
			}
			if (Directory.Exists(file))
			{
				return CultureControl.GetResString("CLS_BAT_ERR_DF_READ"); // 指定がフォルダ
			}
			if (!File.Exists(file))
			{
				return null; // 初回（ファイルなしは通常エラーにしない）
			}
			string[] lines;
			try
			{
				lines = File.ReadAllLines(file, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				FPOther.DebugLog(ex.HResult, "FPDiff/Load: " + ex.Message);
				return CultureControl.GetResString("CLS_BAT_ERR_DF_READ");
			}

			// Skips leading blank lines to find the header row.
			int i = 0;
			while (i < lines.Length && lines[i].Trim() == "") i++;
			if (i >= lines.Length) return null; // 空ファイルは初回扱い

			List<string> head = ParseCsv(lines[i]);
			// Header fields are mark, version, target, mask flag and time; any extra fields are
			// ignored.
			if (head == null || head.Count < 5 || head[0] != STATE_MARK || head[1] != STATE_VER)
			{
				return CultureControl.GetResString("CLS_BAT_ERR_DF_FORMAT");
			}
			if (head[3] != maskFlag)
			{
				return CultureControl.GetResString("CLS_BAT_ERR_DF_MASK");
			}
			// Compared ignoring case; a state file that was written for another folder is refused.
			if (!string.Equals(head[2], target, StringComparison.OrdinalIgnoreCase))
			{
				return CultureControl.GetResString("CLS_BAT_ERR_DF_TARGET");
			}
			prevTime = head[4];

			for (i++; i < lines.Length; i++)
			{
				if (lines[i].Trim() == "") continue;
				List<string> rec = ParseCsv(lines[i]);
				// Each record is code then path; one bad record fails the whole load and leaves
				// hasPrev false.
				if (rec == null || rec.Count < 2 || rec[1] == "")
				{
					return CultureControl.GetResString("CLS_BAT_ERR_DF_FORMAT");
				}
				// For a duplicated path, the path keeps its first position but takes the last
				// code.
				if (!prev.ContainsKey(rec[1])) prevOrder.Add(rec[1]);
				prev[rec[1]] = rec[0];
			}
			hasPrev = true;
			return null;
		}

		/// <summary>
		/// ファイルの状態を記録する（開始通知のたびに呼ばれる）。
		/// code は PR/UP/EX。info は ファイルサイズ/画像サイズ/ページ数（または null）。
		/// </summary>
		public static void Record(string path, string code, string[] info)
		{
			if (!Enabled || string.IsNullOrEmpty(path)) return;

			// 対象拡張子のみ
			string ext = Path.GetExtension(path);
			// The extension is looked up without its dot and in upper case, so ".pdf" becomes
			// "PDF"; an empty extension or a lone dot is rejected by the length check.
			if (ext.Length < 2 || !DRAVOLIXPrm.extData.ContainsKey(ext.Substring(1).ToUpper()))
			{
				return;
			}

			// Normalized the same way as NormTarget, so that keys match the paths stored in the
			// state file.
			string item = FPLog.Apply(FPLog.FixSurrogates(path)); // 元ファイルパス
			// 重複は除く
			if (!curSet.Add(item)) return;
			cur.Add(new Item { Path = item, Code = code, Info = info });
		}

		/// <summary>
		/// 状態の保存と差分の書き出し。noComment=true ではコメント出力を抑止。
		/// </summary>
		public static bool Finish(bool noComment)
		{
			if (!Enabled) return true;

			// The invariant culture keeps the timestamp format fixed whatever the UI locale.
			string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

			// 比較（前回情報があるときのみ）
			int[] cnt = new int[6];
			List<string> rows = new List<string>();
			// Without previous data no rows are built, but the diff file is still written with
			// only its header row.
			if (hasPrev)
			{
				foreach (Item it in cur)
				{
					string p;
					int k;
					// A path absent last time is NEW (index 0); p stays null, so the previous
					// column is empty.
					if (!prev.TryGetValue(it.Path, out p))
					{
						k = 0;
					}
					else
					{
						// An unchanged code produces no row.
						if (p == it.Code) continue;
						// For example, PR to UP is PW_OFF, EX to UP is TO_UP, UP to PR is PW_ON,
						// and PR to EX is CHANGED; index 4 (GONE) is used only in the loop below.
						if      (p == "PR" && it.Code == "UP") k = 1; // PW_OFF
						else if (                 it.Code == "UP") k = 2; // TO_UP
						else if (p == "UP" && it.Code == "PR") k = 3; // PW_ON
						else                                   k = 5; // CHANGED
					}
					cnt[k]++;
					rows.Add(Row(now, k, p ?? "", it.Code, it.Path, it.Info));
				}
				// Previous paths not recorded this run become GONE rows, with an empty current
				// code and no info.
				foreach (string p in prevOrder)
				{
					if (curSet.Contains(p)) continue;
					cnt[4]++;
					rows.Add(Row(now, 4, prev[p], "", p, null)); // GONE
				}
			}

			// 差分ファイル（前回情報があるかにかかわらず出力）
			string diffFile = FPDiff.DiffFile ?? DefaultDiffFile(FPDiff.StateFile);
			// The diff is written first; on failure the method returns before the state file is
			// touched, so the old state is kept for the next comparison.
			try
			{
				StringBuilder sb = new StringBuilder();
				string header = CultureControl.GetResString("CLS_BAT_DIFF_HEAD");
				// Adds the three file-info column headings, matching the extra cells that Row
				// appends.
				if (FPBatch.ArgFileInfo)
				{
					header = header + "," + CultureControl.GetResString("CLS_BAT_CSV_HEAD_FI");
				}
				// The header text is split on commas, so each heading becomes its own CSV cell.
				sb.AppendLine(Alsarex.Shared.DailyLogFile.Csv(header.Split(','), true));
				foreach (string r in rows) sb.AppendLine(r);
				WriteAtomic(diffFile, sb.ToString());
			}
			catch (Exception ex)
			{
				FPOther.DebugLog(ex.HResult, "FPDiff/Finish: diff: " + ex.Message);
				FPOther.ExecLog(FPMain.LogDQ + "ER:" + CultureControl.GetResString("CLS_BAT_ERR_DF_WRITE")
					+ " : " + diffFile + FPMain.LogDQ,
					new string[] { "ER", CultureControl.GetResString("CLS_BAT_ERR_DF_WRITE"), diffFile });
				return false;
			}

			// 状態（常に現在の処理結果。先頭行はヘッダ部のみ、以降1行1ファイル）
			try
			{
				StringBuilder sb = new StringBuilder();
				// The new state is always built from this run's records: a header row, then code
				// and path for each file; Info is not stored.
				sb.AppendLine(Alsarex.Shared.DailyLogFile.Csv(new string[] { STATE_MARK, STATE_VER, target, maskFlag, now }, true));
				foreach (Item it in cur)
				{
					sb.AppendLine(Alsarex.Shared.DailyLogFile.Csv(new string[] { it.Code, it.Path }, true));
				}
				WriteAtomic(FPDiff.StateFile, sb.ToString());
			}
			catch (Exception ex)
			{
				FPOther.DebugLog(ex.HResult, "FPDiff/Finish: state: " + ex.Message);
				FPOther.ExecLog(FPMain.LogDQ + "ER:" + CultureControl.GetResString("CLS_BAT_ERR_DF_WRITE")
					+ " : " + StateFile + FPMain.LogDQ,
					new string[] { "ER", CultureControl.GetResString("CLS_BAT_ERR_DF_WRITE"), StateFile });
				return false;
			}

			// コメント出力
			if (!noComment)
			{
				// Counts appear in Kinds order: NEW, PW_OFF, TO_UP, PW_ON, GONE, CHANGED.
				string summary = hasPrev
					? string.Format(CultureControl.GetResString("CLS_PRG_LOG_DIFF_SUM"),
						prevTime, cnt[0], cnt[1], cnt[2], cnt[3], cnt[4], cnt[5])
					: CultureControl.GetResString("CLS_PRG_LOG_DIFF_FIRST");
				FPOther.ExecLog(FPMain.LogDQ + summary + FPMain.LogDQ);
				FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_PRG_LOG_DIFF_FILE") + diffFile + FPMain.LogDQ);
			}
			return true;
		}

		// 差分行（Rows の要素）。Info はファイルサイズ/画像サイズ/ページ数の順
		public class DiffRow
		{
			public string Kind;    // 差分行の種類（NEW/PW_OFF/TO_UP/PW_ON/GONE/CHANGED）
			public string Prev;    // 前回のチェック状態
			public string Cur;     // 今回のチェック状態
			public string Path;    // 元ファイルパス
			public string[] Info;  // 今回値: ファイルサイズ/画像サイズ/ページ数（GONE は null）
		}

		// 今回の記録
		private class Item
		{
			public string Path;    // 元ファイルパス
			public string Code;    // 判定コード
			public string[] Info;  // ファイルサイズ/画像サイズ/ページ数
		}

		/// <summary>
		/// 差分行を Rows に積み、出力用の CSV 行を返す
		/// </summary>
		private static string Row(string now, int k, string prevCode, string curCode, string path, string[] info)
		{
			// Besides building the CSV line, each call adds a DiffRow to Rows.
			Rows.Add(new DiffRow { Kind = Kinds[k], Prev = prevCode, Cur = curCode, Path = path, Info = info });
			List<string> row = new List<string>
			{ now, Kinds[k], CultureControl.GetResString("CLS_BAT_DIFF_" + Kinds[k]), prevCode, curCode, path };
			if (FPBatch.ArgFileInfo)
			{
				for (int i = 0; i < 3; i++)
				{
					// Missing or short info gives empty cells, so every row has the same column
					// count.
					row.Add(info != null && info.Length > i ? info[i] : "");
				}
			}
			return Alsarex.Shared.DailyLogFile.Csv(row, true);
		}

		// 置き換え書き込み保存（保存先は完全パスにする）
		private static void WriteAtomic(string file, string text)
		{
			string full = Path.GetFullPath(file);
			// The temporary file sits beside the target, so Replace or Move stays on the same
			// volume.
			string tmp = full + ".tmp";
			// Written as UTF-8 with a BOM; ParseCsv skips a leading BOM when the file is read
			// back.
			File.WriteAllText(tmp, text, new UTF8Encoding(true));
			// File.Replace needs an existing destination, so a new file is moved into place
			// instead.
			if (File.Exists(full))
				File.Replace(tmp, full, null);
			else
				File.Move(tmp, full);
		}

		// CSV1行を欄に分解（引用符は ""）。不正は null
		private static List<string> ParseCsv(string line)
		{
			List<string> list = new List<string>();
			int i = 0;
			// Skips a BOM at the start of the line.
			if (line.Length > 0 && line[0] == '\uFEFF') i = 1; // BOM は読み飛ばす
			while (true)
			{
				StringBuilder sb = new StringBuilder();
				// Inside a quoted field, a doubled quote becomes one quote: "a""b" reads as a"b.
				if (i < line.Length && line[i] == '"')
				{
					i++;
					while (true)
					{
						if (i >= line.Length) return null; // 閉じ引用符なし
						if (line[i] == '"')
						{
							if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
							i++;
							break;
						}
						sb.Append(line[i++]);
					}
					// After the closing quote, only a comma or the end of the line is allowed.
					if (i < line.Length && line[i] != ',') return null; // 引用符の後が区切りでない
				}
				else
				{
					while (i < line.Length && line[i] != ',') sb.Append(line[i++]);
				}
				list.Add(sb.ToString());
				// A trailing comma gives a final empty field: "a," parses to "a" and "".
				if (i >= line.Length) return list;
				i++; // 区切りの ,
			}
		}
	}
}
