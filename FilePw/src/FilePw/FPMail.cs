/*
 * Collects per-file results of a batch check in static counters, then builds a plain-text summary
 * mail and sends it with SmtpClient, either to an SMTP server or into a pickup folder. Mail
 * settings are read from the <Mail> element of a config XML and checked by Validate; whatever is
 * assigned to Settings switches mail on, and a null Settings makes every public entry point do
 * nothing. A run calls Begin, then Record for each file, then SendResult. SendResult copies the
 * counters into a MailSummary and passes it to BuildSubject and BuildBody, which do no I/O. The
 * SMTP password is kept only as ciphertext, produced by ProtectCommand and decrypted just before
 * sending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Alsarex.Shared;

namespace FilePw {
	/// <summary>
	/// XmlSerializer fills this from the &lt;Mail&gt; element, with each public field read from a
	/// child element of the same name. An absent element keeps the field's initializer, so Port
	/// stays 25 and FileList stays 0.
	/// </summary>
	public class MailSettings {
		public string SmtpServer;
		public int Port = 25;		// 既定 25
		public bool Tls;			// 既定 False
		public string From;			// 差出人アドレス
		public string To;			// 宛先 (;区切り)
		public string Subject;		// 件名 (省略時は既定)
		public string UserName;
		public string Password;		// SecretStore.Protect() の暗号文 (平文は検証で拒否)
		public int FileList;		// 既定 0（無効。0-100）
		public string PickupDirectory;	// 指定時はこのフォルダへ出力（SMTP 送信しない）
	}

	/// <summary>
	/// Snapshot handed to BuildBody and filled by SendResult from the counters, FPDiff and
	/// SecretScan. Diff holds up to six counts in the order of BuildBody's kind labels. Secret is
	/// printed only when it has at least four entries.
	/// </summary>
	public class MailSummary {
		public string Folder = "";
		public string Machine = "";
		public DateTime Start;
		public DateTime End;
		public int Total;
		public int Pr;
		public int Up;
		public int Er;
		public int Other;
		public bool DiffEnabled;
		public bool DiffFirst;
		public bool DiffFailed;
		public int[] Diff;
		public string DiffPrevTime = "";
		public bool SecretEnabled;
		public int[] Secret;
		public int FileListMax;
		/// <summary>
		/// SendResult has already passed these paths through FPLog.Apply. The list may hold more
		/// entries than FileListMax, and BuildBody cuts it.
		/// </summary>
		public List<string> UpFiles = new List<string>();
		public string LogFile = "";
	}

	internal static class FPMail {
		/// <summary>
		/// Protect, Unprotect and TryUnprotect in this class all receive this value with
		/// CurrentUser scope, so ciphertext is read back with the same pair it was written with.
		/// </summary>
		internal const string ENTROPY = "BelvoNex.DRAVOLIX.MailPassword.v1";
		internal const int MAX_TO = 50;
		internal const int MAX_FILELIST = 100;
		internal const int MAX_SUBJECT = 200;

		/// <summary>
		/// An assignable delegate rather than a direct call, so the resource lookup used by the
		/// subject and body builders can be replaced.
		/// </summary>
		internal static Func<string, string> Res = MultiCommon.CultureControl.GetResString;	// 間接参照

		// config.xml の <Mail>（省略時 null = メール一切なし）
		public static MailSettings Settings;
		/// <summary>
		/// Begin, Record and SendResult check this first and return at once while Settings is null.
		/// </summary>
		public static bool Enabled { get { return Settings != null; } }

		/** config.xml から読む。ファイルなし / <Mail> なし / 読込失敗は null（error に "Mail"）。 */
		public static MailSettings Load(string configFile, out string error) {
			// The same "Mail" code covers a missing file, a missing <Mail> child of the root and
			// any read or deserialization exception, so callers cannot tell these cases apart from
			// error alone.
			error = null;
			try {
				if (!File.Exists(configFile)) {
					error = "Mail";
					return null;
				}
				XmlDocument doc = new XmlDocument();
				doc.Load(configFile);
				// Only a direct child of the document element is looked up, and only the first
				// match is used.
				XmlNode n = doc.DocumentElement == null ? null : doc.DocumentElement.SelectSingleNode("Mail");
				if (n == null) {
					error = "Mail";
					return null;
				}
				return ParseSettings(n.OuterXml);
			} catch (Exception e) {
				// Only the HResult and the exception type name are logged, not the message.
				FPOther.DebugLog(e.HResult, "FPMail/Load: " + e.GetType().Name);
				error = "Mail";
				return null;
			}
		}

		/** <Mail>...</Mail> の XML 片を MailSettings として読む。 */
		internal static MailSettings ParseSettings(string xml) {
			// The root name is overridden because the class name differs from the element name;
			// without it Deserialize would reject a <Mail> root.
			XmlSerializer s = new XmlSerializer(typeof(MailSettings), new XmlRootAttribute("Mail"));
			using (StringReader sr = new StringReader(xml)) {
				return (MailSettings)s.Deserialize(sr);
			}
		}

		/** 設定の検証（null=OK、それ以外は該当項目の名前）。 */
		internal static string Validate(MailSettings s) {
			// Checks run in a fixed order and the first failing field name is returned. For
			// example, a config with both a bad Port and a bad From yields "Port".
			if (s == null) {
				return "Mail";
			}
			// A non-blank PickupDirectory selects folder delivery. That skips the SmtpServer check
			// and the TLS requirement, but Port, addresses and credentials are still validated.
			bool pickup = !string.IsNullOrWhiteSpace(s.PickupDirectory);
			if (pickup && HasControl(s.PickupDirectory)) {
				return "PickupDirectory";
			}
			if (!pickup) {
				// SMTP 送信: SmtpServer は 1-253 文字、制御文字・空白なし
				string host = s.SmtpServer == null ? "" : s.SmtpServer.Trim();
				// 253 characters is the longest host name DNS allows.
				if (host.Length == 0 || host.Length > 253 || HasControl(host) || host.IndexOf(' ') >= 0) {
					return "SmtpServer";
				}
			}
			if (s.Port < 1 || s.Port > 65535) {
				return "Port";
			}
			List<string> froms = ParseAddresses(s.From);
			// From must parse to exactly one address; an empty value yields zero addresses and
			// fails here.
			if (froms == null || froms.Count != 1) {
				return "From";
			}
			List<string> tos = ParseAddresses(s.To);
			// The count is taken after case-insensitive de-duplication, so 60 entries that name 50
			// distinct addresses still pass.
			if (tos == null || tos.Count == 0 || tos.Count > MAX_TO) {
				return "To";
			}
			// Only the configured prefix is limited; BuildSubject appends the counts afterwards.
			if (s.Subject != null && (s.Subject.Length > MAX_SUBJECT || HasControl(s.Subject))) {
				return "Subject";
			}
			bool hasUser = !string.IsNullOrEmpty(s.UserName);
			bool hasPass = !string.IsNullOrEmpty(s.Password);
			if (hasUser && HasControl(s.UserName)) {
				return "UserName";	// 制御文字（CR/LF 等）は拒否
			}
			// IsProtected gets the trimmed value, the same form that Send and CanUnprotect trim
			// before decrypting.
			if (hasPass && !SecretStore.IsProtected(s.Password.Trim())) {
				return "Password";	// 平文は SMTP 認証に使わない
			}
			if (hasPass && !hasUser) {
				return "UserName";	// パスワードはあるが ID 未設定
			}
			if (hasUser && !hasPass) {
				return "Password";	// ID はあるがパスワード未設定
			}
			if (hasPass && !s.Tls && !pickup) {
				return "Tls";	// 認証ありを平文接続で送らない
			}
			if (s.FileList < 0 || s.FileList > MAX_FILELIST) {
				return "FileList";
			}
			return null;
		}

		/** ;, 区切りの addr-spec 表記。不正は null、空は 0 件。 */
		internal static List<string> ParseAddresses(string text) {
			List<string> res = new List<string>();
			if (string.IsNullOrEmpty(text)) {
				return res;
			}
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string part in text.Split(new char[] { ';', ',' })) {
				string a = part.Trim();
				if (a.Length == 0) {
					continue;
				}
				// <local@domain> 形式・表示名・quoted-string の local は拒否
				if (HasControl(a) || a.IndexOf(' ') >= 0 || a.IndexOf('<') >= 0 || a.IndexOf('>') >= 0 || a.IndexOf('"') >= 0) {
					return null;
				}
				int at = a.IndexOf('@');
				// Requires exactly one '@' with text on both sides, so "@x", "a@" and "a@b@c" all
				// fail.
				if (at <= 0 || at != a.LastIndexOf('@') || at == a.Length - 1) {
					return null;
				}
				try {
					MailAddress ma = new MailAddress(a);
					// Requiring Address to equal the input keeps the checked text identical to the
					// address Send later builds from it.
					if (!string.Equals(ma.Address, a, StringComparison.Ordinal)) {
						return null;	// 受理と送信アドレスの食い違いは拒否
					}
				} catch (FormatException) {
					return null;
				}
				if (seen.Add(a)) {
					res.Add(a);	// 重複（大文字小文字無視）は追加しない
				}
			}
			return res;
		}

		/// <summary>
		/// char.IsControl matches C0 and C1 control characters, CR, LF and tab among them.
		/// </summary>
		private static bool HasControl(string s) {
			foreach (char c in s) {
				if (char.IsControl(c)) {
					return true;
				}
			}
			return false;
		}

		/** 件名: prefix（空ならリソースの既定）+ " - " + 件数表記。 */
		internal static string BuildSubject(string prefix, MailSummary s) {
			// For example, the prefix " Nightly " becomes "Nightly - ", followed by the count text
			// formatted with Up and then Er.
			string head = string.IsNullOrWhiteSpace(prefix) ? Res("CLS_MAIL_SUBJECT") : prefix.Trim();
			return head + " - " + string.Format(Res("CLS_MAIL_SUBJECT_COUNT"), s.Up, s.Er);
		}
		/** 本文の組み立て（純関数。日時は invariant、数値はカルチャ付きリソース）。 */
		internal static string BuildBody(MailSummary s) {
			StringBuilder b = new StringBuilder();
			// Dates use a fixed pattern with the invariant culture, so they read the same in any
			// UI language; only the labels come from resources.
			string f = "yyyy/MM/dd HH:mm:ss";
			CultureInfo inv = CultureInfo.InvariantCulture;
			b.Append(Res("CLS_MAIL_BODY_HEAD")).Append("\r\n\r\n");
			b.Append(Res("CLS_MAIL_BODY_FOLDER")).Append(s.Folder).Append("\r\n");
			b.Append(Res("CLS_MAIL_BODY_MACHINE")).Append(s.Machine).Append("\r\n");
			b.Append(Res("CLS_MAIL_BODY_START")).Append(s.Start.ToString(f, inv)).Append("\r\n");
			b.Append(Res("CLS_MAIL_BODY_END")).Append(s.End.ToString(f, inv)).Append("\r\n\r\n");
			b.Append(string.Format(Res("CLS_MAIL_BODY_TOTAL"), s.Total)).Append("\r\n");
			b.Append("  ").Append(string.Format(Res("CLS_MAIL_BODY_UP"), s.Up)).Append("\r\n");
			b.Append("  ").Append(string.Format(Res("CLS_MAIL_BODY_PR"), s.Pr)).Append("\r\n");
			b.Append("  ").Append(string.Format(Res("CLS_MAIL_BODY_ER"), s.Er)).Append("\r\n");
			b.Append("  ").Append(string.Format(Res("CLS_MAIL_BODY_OTHER"), s.Other)).Append("\r\n");
			if (s.DiffEnabled) {
				b.Append("\r\n");
				// A failed comparison takes precedence over a first run, and a null Diff is
				// treated as a first run, so the kind lines print only with real counts.
				if (s.DiffFailed) {
					b.Append(Res("CLS_MAIL_BODY_DIFF_FAILED")).Append("\r\n");
				} else if (s.DiffFirst || s.Diff == null) {
					b.Append(Res("CLS_MAIL_BODY_DIFF_FIRST")).Append("\r\n");
				} else {
					b.Append(string.Format(Res("CLS_MAIL_BODY_DIFF"), s.DiffPrevTime)).Append("\r\n");
					string[] kinds = { "NEW", "PW_OFF", "TO_UP", "PW_ON", "GONE", "CHANGED" };
					for (int i = 0; i < kinds.Length; i++) {
						// Positions past the end of Diff print as 0, so a shorter array is
						// tolerated.
						int c = s.Diff.Length > i ? s.Diff[i] : 0;
						b.Append("  ").Append(kinds[i]).Append(" ").Append(Res("CLS_BAT_DIFF_" + kinds[i])).Append(": ").Append(string.Format(Res("CLS_MAIL_BODY_COUNT"), c)).Append("\r\n");
					}
				}
			}
			// The summary format takes four values; a null or shorter array leaves the line out.
			if (s.SecretEnabled && s.Secret != null && s.Secret.Length >= 4) {
				b.Append("\r\n");
				b.Append(string.Format(Res("CLS_PRG_LOG_SECRET_SUM"), s.Secret[0], s.Secret[1], s.Secret[2], s.Secret[3])).Append("\r\n");
			}
			// Example: with FileListMax 3, Up 5 and three collected paths, the body prints three
			// path lines and then a "more" line for 2.
			if (s.FileListMax > 0 && s.Up > 0) {
				b.Append("\r\n");
				b.Append(string.Format(Res("CLS_MAIL_BODY_FILES"), s.FileListMax)).Append("\r\n");
				int shown = 0;
				foreach (string fp in s.UpFiles) {
					if (shown >= s.FileListMax) {
						break;
					}
					// Control characters in a path are replaced so they cannot break lines in the
					// body.
					b.Append("  ").Append(OneLine(fp)).Append("\r\n");
					shown++;
				}
				// The remainder is counted against Up, not UpFiles, so it also covers paths that
				// Record never stored, such as null ones.
				if (s.Up > shown) {
					b.Append("  ").Append(string.Format(Res("CLS_MAIL_BODY_FILES_MORE"), s.Up - shown)).Append("\r\n");
				}
			}
			b.Append("\r\n");
			if (!string.IsNullOrEmpty(s.LogFile)) {
				b.Append(Res("CLS_MAIL_BODY_LOG")).Append(s.LogFile).Append("\r\n");
			}
			b.Append(Res("CLS_MAIL_BODY_FOOT")).Append("\r\n");
			return b.ToString();
		}
		private static string OneLine(string s) {
			// 制御文字は '?' に置き換えて本文に出さない
			if (s == null) {
				return "";
			}
			StringBuilder b = new StringBuilder(s.Length);
			foreach (char c in s) {
				b.Append(char.IsControl(c) ? '?' : c);
			}
			return b.ToString();
		}
		/// <summary>
		/// Run counters, written by Record and read by SendResult. Begin sets only start and the
		/// list cap, and the counts are only ever increased.
		/// </summary>
		private static DateTime start;
		private static int total, pr, up, er, other;
		private static List<string> upFiles = new List<string>();
		/// <summary>
		/// Zero until Begin runs, so Record keeps no paths unless Begin was called first.
		/// </summary>
		private static int upFilesMax;

		/** バッチ開始時刻とファイル一覧の上限を記録する（無効時は何もしない）。 */
		public static void Begin() {
			if (!Enabled) {
				return;
			}
			start = DateTime.Now;
			upFilesMax = Settings.FileList;
		}

		/** 個別のファイル結果を集計する（無効時は何もしない）。 */
		public static void Record(string code, string path) {
			if (!Enabled) {
				return;
			}
			total++;
			// Any code other than PR, UP or ER, including null, counts as Other, and total counts
			// every call.
			switch (code) {
			case "PR":
				pr++;
				break;
			case "UP":
				up++;
				// Paths are kept only for UP results and only up to the cap, while up keeps
				// counting past it.
				if (upFiles.Count < upFilesMax && path != null) {
					upFiles.Add(path);
				}
				break;
			case "ER":
				er++;
				break;
			default:
				other++;
				break;
			}
		}

		/** 結果メールを送る（無効時は何もしない。送信失敗はログのみ）。 */
		public static void SendResult(bool noComment) {
			if (!Enabled) {
				return;
			}
			MailSummary s = new MailSummary();
			s.Folder = FPLog.Apply((FPBatch.ArgCheckPath == null) ? "" : FPBatch.ArgCheckPath);
			s.Machine = FPLog.Apply(System.Environment.MachineName);
			// The log line is dropped only when a loaded configuration has logging switched off;
			// with no GConVal.conVal the log path is still shown.
			s.LogFile = (GConVal.conVal != null && !GConVal.conVal.LogEnabled) ? "" : FPLog.Apply(SafeFull(FPOther.logName));
			s.Start = start;
			s.End = DateTime.Now;
			s.Total = total;
			s.Pr = pr;
			s.Up = up;
			s.Er = er;
			s.Other = other;
			// Settings.FileList is read again here rather than upFilesMax, so the body cap follows
			// the current settings.
			s.FileListMax = Settings.FileList;
			foreach (string fp in upFiles) {
				s.UpFiles.Add(FPLog.Apply(fp));
			}
			if (FPDiff.Enabled) {
				s.DiffEnabled = true;
				s.DiffFailed = FPBatch.DiffFailed;
				s.DiffFirst = !FPDiff.HasPrev;
				s.DiffPrevTime = FPDiff.PrevTime;
				// Each row is counted at the index of its Kind in FPDiff.KindNames, and rows with
				// unknown kinds are skipped. The order of KindNames therefore has to match the
				// labels in BuildBody.
				s.Diff = new int[6];
				IList<string> names = FPDiff.KindNames;
				foreach (FPDiff.DiffRow r in FPDiff.Rows) {
					int idx = names.IndexOf(r.Kind);
					if (idx >= 0) {
						s.Diff[idx]++;
					}
				}
			}
			if (FPBatch.ArgSecretScan) {
				s.SecretEnabled = true;
				s.Secret = SecretScan.FoundFileCounts();
			}
			// Parsed only to report the recipient count in the log; Send parses To again itself.
			List<string> tos = ParseAddresses(Settings.To);
			string err;
			// A send failure is never passed to the caller. It goes to the debug log and as an ER
			// line to the execution log.
			if (Send(Settings, BuildSubject(Settings.Subject, s), BuildBody(s), out err)) {
				if (!noComment) {
					FPOther.ExecLog(FPMain.LogDQ + string.Format(Res("CLS_PRG_LOG_MAIL_SENT"), tos.Count) + FPMain.LogDQ);
				}
			} else {
				FPOther.DebugLog(0, "FPMail/SendResult: " + err);
				string eerr = Res("CLS_BAT_ERR_MAIL_SEND");
				FPOther.ExecLog(FPMain.LogDQ + "ER:" + eerr + " : " + err + FPMain.LogDQ, new string[] { "ER", eerr + " : " + err, "" });
			}
		}

		/// <summary>
		/// GetFullPath throws on null or malformed paths; in that case the raw value is used, or an
		/// empty string for null.
		/// </summary>
		private static string SafeFull(string path) {
			try {
				return Path.GetFullPath(path);
			} catch (Exception) {
				return (path == null) ? "" : path;
			}
		}

		/** 送信本体（失敗は例外の型とメッセージを error に返す）。 */
		internal static bool Send(MailSettings s, string subject, string body, out string error) {
			// Everything from address parsing to delivery runs inside one try. Any exception
			// becomes false, with its type and message plus the inner exception's in error, e.g.
			// "SmtpException: msg (IOException: msg)".
			error = null;
			try {
				using (MailMessage msg = new MailMessage()) {
					msg.From = new MailAddress(s.From.Trim());
					foreach (string ad in ParseAddresses(s.To)) {
						msg.To.Add(new MailAddress(ad));
					}
					msg.Subject = subject;
					msg.SubjectEncoding = Encoding.UTF8;
					msg.Body = body;
					msg.BodyEncoding = Encoding.UTF8;
					msg.IsBodyHtml = false;
					using (SmtpClient sc = new SmtpClient()) {
						if (!string.IsNullOrWhiteSpace(s.PickupDirectory)) {
							sc.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
							// A relative folder is resolved against the current directory.
							sc.PickupDirectoryLocation = Path.GetFullPath(s.PickupDirectory.Trim());
						} else {
							sc.DeliveryMethod = SmtpDeliveryMethod.Network;
							sc.Host = s.SmtpServer.Trim();
							sc.Port = s.Port;
							sc.EnableSsl = s.Tls;
							// Timeout is in milliseconds, so 60000 is one minute.
							sc.Timeout = 60000;
							sc.UseDefaultCredentials = false;
							// Credentials are set only when a password is stored; the ciphertext
							// is decrypted with ENTROPY and CurrentUser scope right before use.
							if (!string.IsNullOrEmpty(s.Password)) {
								sc.Credentials = new NetworkCredential(s.UserName, SecretStore.Unprotect(s.Password.Trim(), ENTROPY, SecretScope.CurrentUser));
							}
						}
						sc.Send(msg);
					}
				}
				return true;
			} catch (Exception e) {
				string inner = (e.InnerException == null) ? "" : " (" + e.InnerException.GetType().Name + ": " + e.InnerException.Message + ")";
				error = e.GetType().Name + ": " + e.Message + inner;
				return false;
			}
		}

		/** 保存済みパスワードが復号できるかを試す（平文は保持しない）。 */
		internal static bool CanUnprotect(string stored) {
			if (string.IsNullOrEmpty(stored)) {
				return true;	// 空は確認不要
			}
			string plain, err;
			// The decrypted text is dropped at once and err is ignored; only success or failure is
			// returned.
			bool ok = SecretStore.TryUnprotect(stored.Trim(), ENTROPY, SecretScope.CurrentUser, out plain, out err);
			plain = null;
			return ok;
		}

		/// <summary>
		/// Uses the same ENTROPY and CurrentUser scope that Send passes to Unprotect.
		/// </summary>
		internal static string ProtectPassword(string plain) {
			return SecretStore.Protect(plain, ENTROPY, SecretScope.CurrentUser);
		}

		/** -ProtectPassword: 対話で SMTP パスワードを暗号化し config.xml 貼付用を表示。 */
		public static int ProtectCommand() {
			string plain;
			// Redirected input is taken as one line as-is, so a script can pipe the password in;
			// an interactive console reads keys without echo.
			if (System.Console.IsInputRedirected) {
				plain = System.Console.In.ReadLine();
			} else {
				System.Console.Write(Res("CLS_BAT_MAILPW_PROMPT"));
				StringBuilder sb = new StringBuilder();
				for (; ; ) {
					ConsoleKeyInfo k = System.Console.ReadKey(true);
					if (k.Key == ConsoleKey.Enter) {
						break;
					}
					if (k.Key == ConsoleKey.Backspace) {
						if (sb.Length > 0) {
							sb.Length--;	// 1 文字削除
						}
						continue;
					}
					// Keys that produce no character, such as arrows and function keys, are
					// ignored.
					if (k.KeyChar != '\0') {
						sb.Append(k.KeyChar);
					}
				}
				System.Console.WriteLine();
				plain = sb.ToString();
			}
			if (string.IsNullOrEmpty(plain)) {
				System.Console.WriteLine(Res("CLS_BAT_ERR_MAILPW_EMPTY"));
				// Exit code -21 means empty input; 0 means the element was printed.
				return -21;
			}
			string ciph = ProtectPassword(plain);
			plain = null;	// 以降平文参照なし
			System.Console.WriteLine(Res("CLS_BAT_MAILPW_DONE"));
			// Only the ciphertext is printed, wrapped in a Password element.
			System.Console.WriteLine("<Password>" + ciph + "</Password>");
			return 0;
		}
	}
}
