/*
 * Plain data holders for scheduled runs. ScheduleOptions carries the check paths and switches,
 * Mail among them. ScheduleSpec describes the task to register: command, arguments, timing,
 * account and reference time.
 */
using System;
using System.Collections.Generic;

namespace FilePw {
	// スケジュール実行時のオプション
	internal sealed class ScheduleOptions {
		public string CheckPath;
		public string LogPath;
		public string DiffState;
		public string Report;
		public string MacroList;
		public string Exclude;
		public bool Csv;
		public bool FileInfo;
		public bool ExitUnprotected;
		public bool ExtraFormats;
		public bool Purview;
		public bool Secret;
		public bool NoComment;
		public bool Mail;
	}

	internal sealed class ScheduleSpec {
		public string TaskName;        // タスク名
		public string Command;         // 実行ファイルのフルパス
		public string WorkingDirectory; // 作業フォルダ
		public IList<string> Arguments; // 引数
		public ScheduleKind Kind;
		/// <summary>
		/// Unless other values are set, the task runs at 02:00 and DayOfMonth is 1.
		/// </summary>
		public int Hour = 2;
		public int Minute;
		public DayOfWeek[] Days;
		public int DayOfMonth = 1;
		public string UserId;          // 空=現在の利用者
		public bool RunWhenLoggedOff;  // ログオフ時も実行
		public string Author;          // 作成者
		public string Description;     // 説明
		public DateTime Now;           // 基準時刻
	}
}
