/*
 * Routes password checks, sets, changes and removals for one file to a handler chosen through
 * DRAVOLIXPrm.extData by its upper-cased extension, and returns a string array whose first element is a
 * RET_ code as decimal text and whose second is a message. Checks try FastCheck first and fall
 * back to the Office automation types or TypeZip only when allowOffice is true, while 7z, RAR and
 * ODF go through FormatCheck alone. Sets try OfficeCrypto before Office automation, and changes
 * take the current state from FastCheck before handing over to OfficeCrypto, TypePDF or TypeZip.
 * The free edition (PRODUCT_FPSLITE) refuses every kind but Word and caps Word files with the
 * shared static counters. ChangeTempName and ReplaceWithBackup are internal helpers for writing a
 * result beside the target and swapping it in, optionally keeping a numbered copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using PID;
using GlobalPIDValues = PIDCore.GlobalPIDValues;
using MultiCommon;
using Alsarex.Shared;
using Alsarex.Formats;

namespace FilePw
{
	class FPMain
	{
		/// <summary>
		/// All result codes are negative so they cannot clash with counts; callers compare element
		/// 0 either with int.Parse or against the code's ToString text.
		/// </summary>
		public const int RET_PROTECT = -1;
		public const int RET_UNPROTECT = -2;
		public const int RET_EXCEPT = -3;
		public const int RET_SET_SUCCESS = -4;
		public const int RET_ALREADY_SET = -5;
		public const int RET_FILE_ATT_ERROR = -6;
		public const int RET_BAD_FILE = -7;
		public const int RET_ERROR = -11;
		/// <summary>
		/// Added as a third element only when an UnauthorizedAccessException was caught, so callers
		/// can tell access failures from other RET_ERROR results that carry just two elements.
		/// </summary>
		public const string ACCESS_DENIED = "ACCESS_DENIED";
		public const int RET_CANT_PROSESS = -12;
		public const int RET_TIMEOUT = -13;
		public const int RET_FREELIMIT = -14;

		/// <summary>
		/// Results of the Office automation engines, equal to the RET_ codes they stand for. A
		/// file that opens is reported as Write, the unprotected code.
		/// </summary>
		public enum ErrReturn
		{
			Read = RET_PROTECT,
			Write = RET_UNPROTECT,
			Success = RET_SET_SUCCESS,
			ReadExist = RET_ALREADY_SET,
			BadFile = RET_BAD_FILE,
			Abend = RET_ERROR,
			Time = RET_TIMEOUT,
		}

		/// <summary>
		/// Limit per free-edition counter: with 10, the eleventh counted Word file gets
		/// RET_FREELIMIT with the CLS_ALL_MSG_FLIMIT message.
		/// </summary>
		public const int MAX_FILES = 10;

		public static bool batchMode = false;
		/// <summary>
		/// These counters are static and nothing in this class resets them, so the free-edition
		/// limit spans every file handled in the process; the check counter is changed with
		/// Interlocked, the set counter with a plain increment.
		/// </summary>
		public static int freeCheckCounter = 0;
		public static int freeSetCounter = 0;

		/// <summary>
		/// When the configuration exists and LogMask is on, a double quote is returned whatever was
		/// assigned; otherwise the last assigned value is returned.
		/// </summary>
		public static string LogDQ
		{
			get
			{
				if (GConVal.conVal != null && GConVal.conVal.LogMask)
				{
					return "\"";
				}
				else
				{
					return _logDQ;
				}
			}
			set
			{
				_logDQ = value;
			}
		}

		private static string _logDQ = "";

		public static void InitComObj()
		{
			TypeExcel.InitComObj();
			TypePPoint.InitComObj();
			TypeWord.InitComObj();
		}

		public static void DestroyComObj()
		{
			TypeExcel.DestroyComObj();
			TypePPoint.DestroyComObj();
			TypeWord.DestroyComObj();
			// Forces a collection right after the three types release their objects, so released
			// wrappers are reclaimed now rather than at some later collection.
			GC.Collect();
		}

		public static string[] CheckPassword(string fileName)
		{
			// Defaults to allowing the Office fallback.
			return CheckPassword(fileName, true);
		}

		public static string[] CheckPassword(string fileName, bool allowOffice)
		{
			string[] result = null;

			// A name with no extension, or one whose upper-cased extension (".xlsx" becomes
			// "XLSX") is not in extData, yields RET_EXCEPT with an empty message.
			if (Path.GetExtension(fileName) != "")
			{
				string ext = Path.GetExtension(fileName).Substring(1).ToUpper();

				if (DRAVOLIXPrm.extData.ContainsKey(ext))
				{
					switch (DRAVOLIXPrm.extData[ext])
					{
						case DRAVOLIXPrm.XL_ENG:
							// The free edition refuses Excel, PowerPoint, ZIP, PDF and the
							// FormatCheck kinds outright with the CLS_ALL_MSG_EXCLUD message; only
							// Word is counted instead.
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
							}
							else
							{
								result = CheckByEngine(fileName, DRAVOLIXPrm.XL_ENG, allowOffice);
							}
							break;
						case DRAVOLIXPrm.WD_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								// The slot is reserved before checking: with the counter at 10,
								// the next call raises it to 11 and returns the limit result, and
								// such refused calls are not decremented.
								if (Interlocked.Increment(ref freeCheckCounter) > MAX_FILES)
								{
									result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_FLIMIT") };
									return result;
								}
								result = CheckByEngine(fileName, DRAVOLIXPrm.WD_ENG, allowOffice);
								// Any real result keeps the reserved slot; only a null result,
								// which comes back when the fast path could not decide and
								// allowOffice is false, gives the slot back so a later retry of
								// the same file is not counted twice.
								if (result != null)
								{
									return result;
								}
								Interlocked.Decrement(ref freeCheckCounter);
							}
							else
							{
								result = CheckByEngine(fileName, DRAVOLIXPrm.WD_ENG, allowOffice);
							}
							break;
						case DRAVOLIXPrm.PW_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
							}
							else
							{
								result = CheckByEngine(fileName, DRAVOLIXPrm.PW_ENG, allowOffice);
							}
							break;
						case DRAVOLIXPrm.ZP_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
							}
							else
							{
								result = CheckByEngine(fileName, DRAVOLIXPrm.ZP_ENG, allowOffice);
							}
							break;
						case DRAVOLIXPrm.PD_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
							}
							else
							{
								result = CheckByEngine(fileName, DRAVOLIXPrm.PD_ENG, allowOffice);
							}
							break;
						// These kinds are matched by literal strings and never reach Office
						// automation.
						case "SEVENZIP":
						case "RAR":
						case "ODF":
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
							}
							else
							{
								result = CheckByFormat(fileName, DRAVOLIXPrm.extData[ext]);
							}
							break;
						default:
							// The extension is known but maps to a kind this switch does not
							// handle.
							result = new string[2] { RET_EXCEPT.ToString(), "" };
							break;
					}
				}
				else
				{
					result = new string[2] { RET_EXCEPT.ToString(), "" };
				}
			}
			else
			{
				result = new string[2] { RET_EXCEPT.ToString(), "" };
			}

			return result;
		}

		/// <summary>
		/// Excel/Word/PowerPoint/PDF/ZIP の判定。
		/// 判定順序＝ 高速経路（FastCheck） → Office 側（TypeExcel 等）:
		///   1. FastCheck の結果を最優先
		///   2. 判定不能時、allowOffice=false なら null を返し、
		///      true なら Office 側（ZIP は TypeZip）で判定。
		/// </summary>
		/// <param name="fileName">判定対象のファイル</param>
		/// <param name="kind">判定種別（EXCEL / WORD / PPOINT / PDF / ZIP）</param>
		/// <param name="allowOffice">判定不能時に Office 側を呼ぶかどうか</param>
		/// <returns>判定結果。FastCheck で判定できず allowOffice=false のときは null</returns>
		private static string[] CheckByEngine(string fileName, string kind, bool allowOffice)
		{
			string[] res = null;
			// PDF always takes the fast path whatever UseFastCheck says, because the switch below
			// has no PDF case and would return CLS_ALL_MSG_BADFILE.
			if (GConVal.conVal.UseFastCheck || kind == DRAVOLIXPrm.PD_ENG)
			{
				try
				{
					res = FastCheck.Check(fileName, kind);
					if (res != null)
					{
						// For Excel, a file protected only by the default password is reported as
						// unprotected before the IRM rewrite is applied.
						return IrmBadFileMessage(fileName, kind,
							kind == DRAVOLIXPrm.XL_ENG ? UnprotectIfExcelDefaultPassword(fileName, res) : res);
					}
					FPOther.DebugLog(DRAVOLIXPrm.DEB_LEVEL_0, "FastCheck: Office で判定します " + fileName);
				}
				catch (UnauthorizedAccessException ex)
				{
					return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' '), ACCESS_DENIED };
				}
				catch (IOException ex) when (ex is not EndOfStreamException)
				{
					return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
				}
				catch (Exception ex)
				{
					FPOther.DebugLog(ex.HResult, "FastCheck: " + ex.Message + " " + fileName);
				}
			}

			// Null tells the caller that the fast path could not decide and Office was not
			// allowed, so it can retry later with allowOffice true.
			if (!allowOffice)
			{
				return null;
			}

			switch (kind)
			{
				case DRAVOLIXPrm.XL_ENG:
					if (!TypeExcel.appEnable)
					{
						return new string[] { RET_CANT_PROSESS.ToString(), "" };
					}
					return TypeExcel.CheckPasswordByType(fileName);
				case DRAVOLIXPrm.WD_ENG:
					if (!TypeWord.appEnable)
					{
						return new string[] { RET_CANT_PROSESS.ToString(), "" };
					}
					return TypeWord.CheckPasswordByType(fileName);
				case DRAVOLIXPrm.PW_ENG:
					// The in-use test comes before appEnable, so a PowerPoint reported in use
					// gives CLS_ALL_MSG_OTHERRUN rather than RET_CANT_PROSESS.
					if (PowerPointInUse())
					{
						return new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_OTHERRUN") };
					}
					if (!TypePPoint.appEnable)
					{
						return new string[] { RET_CANT_PROSESS.ToString(), "" };
					}
					return TypePPoint.CheckPasswordByType(fileName);
				case DRAVOLIXPrm.ZP_ENG:
					return TypeZip.CheckPasswordByType(fileName);
				default:
					return new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") };
			}
		}

        /// <summary>
        /// 7z/RAR/ODF の判定。FormatCheck のみを使い、
        /// Excel/Word/PowerPoint は使わない。
        /// </summary>
        private static string[] CheckByFormat(string fileName, string kind)
        {
            // A null result from FormatCheck and any exception other than access and IO errors
            // both end at the CLS_ALL_MSG_FMT_UNKNOWN result.
            try
            {
                string[] res = FormatCheck.Check(fileName, kind);
                if (res != null)
                {
                    return res;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' '), ACCESS_DENIED };
            }
            catch (IOException ex) when (ex is not EndOfStreamException)
            {
                return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
            }
            catch (Exception ex)
            {
                FPOther.DebugLog(ex.HResult, "FormatCheck: " + ex.Message + " " + fileName);
            }
            return new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_FMT_UNKNOWN") };
        }

        /// <summary>
        /// Only Excel, Word and PowerPoint results with at least two elements and code RET_BAD_FILE
        /// are handed to PurviewCheck together with whether the file is an IRM package; every other
        /// result is returned unchanged.
        /// </summary>
        private static string[] IrmBadFileMessage(string fileName, string kind, string[] r)
        {
            if ((kind != DRAVOLIXPrm.XL_ENG && kind != DRAVOLIXPrm.WD_ENG && kind != DRAVOLIXPrm.PW_ENG)
                || r.Length < 2 || r[0] != RET_BAD_FILE.ToString())
            {
                return r;
            }
            return PurviewCheck.IrmDefaultResult(r, PurviewCheck.IsIrmPackage(fileName),
                CultureControl.GetResString("CLS_ALL_MSG_IRM_NOCHECK"));
        }

        /// <summary>
        /// Replaces a protected result with a plain unprotected one only when the default Excel
        /// password opens the file.
        /// </summary>
        private static string[] UnprotectIfExcelDefaultPassword(string fileName, string[] r)
        {
            if (!IsExcelDefaultPassword(fileName, r))
            {
                return r;
            }
            return new string[] { RET_UNPROTECT.ToString(), "" };
        }

        /// <summary>
        /// Only a RET_PROTECT result with an empty or missing message qualifies; any message in the
        /// second element rules the default password out before the file is opened.
        /// </summary>
        private static bool IsExcelDefaultPassword(string fileName, string[] r)
        {
            if (int.Parse(r[0]) != RET_PROTECT || (r.Length > 1 && !string.IsNullOrEmpty(r[1])))
            {
                return false;
            }

            try
            {
                return OfficeCrypto.VerifyPassword(fileName, OfficeCrypto.EXCEL_DEFAULT_PASSWORD);
            }
            catch (Exception ex)
            {
                // A failed verification attempt is logged and treated as not the default password,
                // so the original protected result stands.
                FPOther.DebugLog(ex.HResult, "FastCheck: " + ex.Message + " " + fileName);
                return false;
            }
        }

        private static bool PowerPointInUse()
        {
            // True only when this program holds no PowerPoint object and CheckOtherProcess returns
            // false.
            return TypePPoint.appObj == null && !TypePPoint.CheckOtherProcess();
        }

        public static string[] SetPassword(string fileName, string passwordVal)
        {
            // Every outcome, including refusals and errors, is written to the change log together
            // with the password value.
            string[] result = SetPasswordCore(fileName, passwordVal);
            FPLog.Change(fileName, result, passwordVal);
            return result;
        }

        public static string[] SetPasswordWithoutOffice(string fileName, string passwordVal)
        {
            // Passes allowOffice false and writes no change log; the caller can log later through
            // LogChange.
            return SetPasswordCore(fileName, passwordVal, false);
        }

        /// <summary>
        /// 変更ログを出さないパスワード設定。
        /// </summary>
        public static string[] SetPasswordNoChangeLog(string fileName, string passwordVal)
        {
            return SetPasswordCore(fileName, passwordVal);
        }

        /// <summary>
        /// 変更ログの出力を外部から呼び出し可能にする。
        /// </summary>
        public static void LogChange(string fileName, string[] result, string passwordVal)
        {
            FPLog.Change(fileName, result, passwordVal);
        }

        private static string[] SetPasswordCore(string fileName, string passwordVal, bool allowOffice = true)
        {
            string[] result = null;

            // In the free edition without Office this returns null at once, before the check-only
            // test, so the Word branch below always runs with allowOffice true in the free
            // edition.
            if (!allowOffice && (int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
            {
                return null;
            }

            // Files marked check-only are refused with RET_EXCEPT before the extension is even
            // looked up.
            if (DRAVOLIXPrm.IsCheckOnly(fileName))
            {
                return new string[] { RET_EXCEPT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_SET_UNSUPPORTED") };
            }
            
            if (Path.GetExtension(fileName) != "")
            {
                string ext = Path.GetExtension(fileName).Substring(1).ToUpper();

                if (DRAVOLIXPrm.extData.ContainsKey(ext))
                {
                    switch (DRAVOLIXPrm.extData[ext])
                    {
                        case DRAVOLIXPrm.XL_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
								break;
							}
							// A null from SetByOfficeCrypto means the fast path is off or the file
							// is a non-OOXML file that is not yet protected, so Office automation
							// is tried when allowed, and otherwise null is passed on.
							result = SetByOfficeCrypto(fileName, passwordVal, DRAVOLIXPrm.XL_ENG);
							if (result == null)
							{
								if (allowOffice)
								{
									result = TypeExcel.appEnable
										? TypeExcel.SetPasswordByType(fileName, passwordVal)
										: new string[] { RET_CANT_PROSESS.ToString(), "" };
								}
								else
								{
									result = null;
								}
							}
                            break;
						case DRAVOLIXPrm.WD_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								// The counter rises on every free-edition Word set, including ones
								// that fail, and is never decremented, so after ten attempts all
								// later sets return RET_FREELIMIT.
								freeSetCounter++;
								if (freeSetCounter <= MAX_FILES)
								{
									result = SetByOfficeCrypto(fileName, passwordVal, DRAVOLIXPrm.WD_ENG);
									if (result == null)
									{
										result = TypeWord.appEnable
											? TypeWord.SetPasswordByType(fileName, passwordVal)
											: new string[] { RET_CANT_PROSESS.ToString(), "" };
									}
								}
								else
								{
									result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_FLIMIT") };
								}
							}
							else
							{
								result = SetByOfficeCrypto(fileName, passwordVal, DRAVOLIXPrm.WD_ENG);
								if (result == null)
								{
									if (allowOffice)
									{
										result = TypeWord.appEnable
											? TypeWord.SetPasswordByType(fileName, passwordVal)
											: new string[] { RET_CANT_PROSESS.ToString(), "" };
									}
									else
									{
										result = null;
									}
								}
							}
                            break;
						case DRAVOLIXPrm.PW_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
								break;
							}
							result = SetByOfficeCrypto(fileName, passwordVal, DRAVOLIXPrm.PW_ENG);
							if (result == null)
							{
								// Without Office this returns null before asking about PowerPoint,
								// so no PowerPoint process is queried.
								if (!allowOffice)
								{
									result = null;
								}
								else if (PowerPointInUse())
								{
									// 既存の PowerPoint を奪い取らない。
									result = new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_OTHERRUN") };
								}
								else
								{
									result = TypePPoint.appEnable
										? TypePPoint.SetPasswordByType(fileName, passwordVal)
										: new string[] { RET_CANT_PROSESS.ToString(), "" };
								}
							}
                            break;
                        case DRAVOLIXPrm.ZP_ENG:
                            if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
                            {
                                result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
                                break;
                            }

                            // With SMode set and Office disallowed, ZIP files are left unhandled
                            // by returning null; in every other case TypeZip writes the password.
                            if (!allowOffice && GConVal.conVal != null && GConVal.conVal.SMode != null)
                            {
                                result = null;
                                break;
                            }

                            result = TypeZip.SetPasswordByType(fileName, passwordVal);
                            break;
						case DRAVOLIXPrm.PD_ENG:
							if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
							{
								result = new string[2] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
								break;
							}

							result = TypePDF.SetPasswordByType(fileName, passwordVal);
							break;
						default:
                            result = new string[2] { RET_EXCEPT.ToString(), "" };
                            break;
                    }
                }
                else
                {
                    result = new string[2] { RET_EXCEPT.ToString(), "" };
                }
            }
            else
            {
                result = new string[2] { RET_EXCEPT.ToString(), "" };
            }

            return result;
        }

        /// <summary>
        /// Returns null when UseFastCheck is off or when a non-OOXML file is not already protected,
        /// leaving the set to Office; OOXML files are always written by OfficeCrypto.SetPassword.
        /// </summary>
        private static string[] SetByOfficeCrypto(string fileName, string passwordVal, string kind)
        {
            if (!GConVal.conVal.UseFastCheck)
            {
                return null;
            }

            try
            {
                if (!OfficeCrypto.IsOoxml(fileName))
                {
                    string[] check = null;
                    // InvalidDataException and EndOfStreamException leave check null, so an
                    // unreadable non-OOXML file falls through to a null result and Office; any
                    // other exception reaches the outer catch and becomes RET_ERROR.
                    try
                    {
                        check = FastCheck.Check(fileName, kind);
                    }
                    catch (InvalidDataException)
                    {
                    }
                    catch (EndOfStreamException)
                    {
                    }

                    if (check != null && int.Parse(check[0]) == RET_PROTECT)
                    {
                        // An Excel file protected only by the default password is re-encrypted
                        // with the new password; any other already protected file gets
                        // RET_ALREADY_SET.
                        if (kind == DRAVOLIXPrm.XL_ENG && IsExcelDefaultPassword(fileName, check))
                        {
                            return OfficeCrypto.SetPasswordOverDefault(fileName, passwordVal, kind);
                        }
                        return new string[] { RET_ALREADY_SET.ToString(), CultureControl.GetResString("CLS_ALL_MSG_ALREADY_READPW") };
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
            }

            return OfficeCrypto.SetPassword(fileName, passwordVal, kind);
        }

		/// <summary>
		/// Returns true when the first eight bytes match a fixed signature or when the file opens
		/// as a ZIP with an entry whose name starts with formatfile, ignoring case; a file that
		/// cannot be opened throws from the first block, which has no catch.
		/// </summary>
		public static bool CheckFileHeader(string fullname, string formatfile)
		{
			byte[] excelHeader = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
			byte[] fileHeader = new byte[8];

			using (FileStream fileStream = new FileStream(fullname, FileMode.Open, FileAccess.Read))
			{
				// A file shorter than eight bytes leaves the rest of the buffer zeroed, so the
				// comparison fails and the ZIP test runs.
				fileStream.Read(fileHeader, 0, 8);

				if (fileHeader.SequenceEqual(excelHeader))
				{
					return true;
				}
			}

			try
			{
				using (ZipArchive zipArchive = ZipFile.OpenRead(fullname))
				{
					// The ordering does not affect the count; any matching entry makes the result
					// true.
					if (zipArchive.Entries.Where(e => e.FullName.StartsWith(formatfile, StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName).Count() > 0)
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
				// ZIPファイルに見えない場合は無視してfalseを返す
			}

			return false;
		}

		public static string GetRenName(string fullname)
		{
			string str = "";
			bool flg = false;

			// フルパスエントリーのチェックなどで、明らかに連番数が足りなくなってしまうので、2桁の連番を付ける。
			for (int i = 1; i < 99; i++)
			{
				str = fullname + ".fbk" + i.ToString().PadLeft(2, '0');

				if (!File.Exists(str))
				{
					flg = true;
					break;
				}
			}

			if (!flg)
			{
				return null;
			}
			else
			{
				return str;
			}
		}

		/// <summary>
		/// パスワードの変更 / 解除
		/// </summary>
		/// <param name="oldPassword">現在のパスワード。</param>
		/// <param name="newPassword">新パスワード。null なら解除。</param>
		public static string[] ChangePassword(string fileName, string oldPassword, string newPassword)
		{
			string[] result = ChangePasswordCore(fileName, oldPassword, newPassword);
			// A null new password is logged as REMOVE and anything else as CHANGE, whatever the
			// result was.
			FPLog.ChangeOp(fileName, result, newPassword == null ? "REMOVE" : "CHANGE");
			return result;
		}

		private static string[] ChangePasswordCore(string fileName, string oldPassword, string newPassword)
		{
			string ext = Path.GetExtension(fileName);
			// Checks run in order: unknown extension, check-only file, free edition, then ZIP in
			// SMode, each returning before the file is read.
			if (ext == "" || !DRAVOLIXPrm.extData.ContainsKey(ext.Substring(1).ToUpper()))
			{
				return new string[] { RET_EXCEPT.ToString(), "" };
			}
			string kind = DRAVOLIXPrm.extData[ext.Substring(1).ToUpper()];

			if (DRAVOLIXPrm.IsCheckOnly(fileName))
			{
				return ChangeUnsupported();
			}

			if ((int)GlobalPIDValues.pidValues.Edition == FPProgRes.PRODUCT_FPSLITE)
			{
				return new string[] { RET_FREELIMIT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_EXCLUD") };
			}

			if (kind == DRAVOLIXPrm.ZP_ENG && GConVal.conVal != null && GConVal.conVal.SMode != null)
			{
				return ChangeUnsupported();
			}

			// 現状態は高速経路で取る
			string[] status;
			try
			{
				// Unlike the check path there is no Office fallback here; any exception, including
				// a truncated file, ends the operation as RET_ERROR.
				status = FastCheck.Check(fileName, kind);
			}
			catch (Exception ex)
			{
				return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
			}

			// 判定不能
			if (status == null)
			{
				// The message depends on the kind: ZIP gets CLS_ALL_MSG_NOTZIPFILE, PDF gets
				// CLS_ALL_MSG_NOTPDF and the rest get CLS_ALL_MSG_BADFILE.
				string key = kind == DRAVOLIXPrm.ZP_ENG ? "CLS_ALL_MSG_NOTZIPFILE"
					: kind == DRAVOLIXPrm.PD_ENG ? "CLS_ALL_MSG_NOTPDF" : "CLS_ALL_MSG_BADFILE";
				return new string[] { RET_BAD_FILE.ToString(), CultureControl.GetResString(key) };
			}

			// Only a plain protected state goes on: RET_UNPROTECT becomes a not-protected error,
			// other codes such as RET_BAD_FILE are returned as they are, and RET_PROTECT with a
			// message is treated as unsupported.
			int st = int.Parse(status[0]);
			if (st == RET_UNPROTECT)
			{
				return new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_CHG_NOTPROTECTED") };
			}
			if (st != RET_PROTECT)
			{
				return status; // その他の判定結果はそのまま返す
			}
			if (status.Length > 1 && !string.IsNullOrEmpty(status[1]))
			{
				return ChangeUnsupported();
			}

			switch (kind)
			{
				case DRAVOLIXPrm.XL_ENG:
				case DRAVOLIXPrm.WD_ENG:
				case DRAVOLIXPrm.PW_ENG:
					return OfficeCrypto.ChangePassword(fileName, oldPassword, newPassword, kind);
				case DRAVOLIXPrm.PD_ENG:
					return TypePDF.ChangePasswordByType(fileName, oldPassword, newPassword);
				case DRAVOLIXPrm.ZP_ENG:
					return TypeZip.ChangePasswordByType(fileName, oldPassword, newPassword);
				default:
					return ChangeUnsupported();
			}
		}

		internal static string[] ChangeUnsupported()
		{
			return new string[] { RET_EXCEPT.ToString(), CultureControl.GetResString("CLS_ALL_MSG_CHG_UNSUPPORTED") };
		}

		internal static string[] ChangeWrongPassword()
		{
			return new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_CHG_WRONGPW") };
		}

		internal static string ChangeTempName(string fileName)
		{
			// Keeps the temporary file in the target's own directory, which File.Replace needs
			// because it swaps files on the same volume; eight hex characters of a new GUID make
			// the name unique in practice.
			string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
			return Path.Combine(dir, "~dravolix" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
		}

		/// <summary>
		/// 最終書込。
		/// バックアップON → 連番名でコピー → File.Replace。退避名取得失敗は
		/// ファイルを触らずエラー。OFFのときバックアップを作らず置き換え。
		/// </summary>
		internal static string[] ReplaceWithBackup(string tmpFile, string fileName)
		{
			string renFile = null;
			// The backup copy is made before the swap, so the original content survives even if
			// the swap later fails; the temporary file is not deleted by this method on any
			// failure path.
			if (GConVal.conVal.BackupMode)
			{
				renFile = GetRenName(fileName);
				if (renFile == null)
				{
					return new string[] { RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") };
				}
				try
				{
					// File.Copy does not overwrite, so a backup name taken between the existence
					// test and this call makes the copy fail and the whole write is abandoned.
					File.Copy(fileName, renFile);
				}
				catch (Exception ex)
				{
					FPOther.DebugLog(ex.HResult, ex.Message);
					return new string[] { RET_ERROR.ToString(),
						CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") + " " + ex.Message };
				}
			}

			try
			{
				// A null backup name means File.Replace keeps no copy of its own; the numbered
				// copy made above is the only backup.
				File.Replace(tmpFile, fileName, null);
			}
			catch (Exception ex)
			{
				FPOther.DebugLog(ex.HResult, "ReplaceWithBackup: " + ex.Message + " -> " + fileName);
				if (renFile != null)
				{
					try { File.Delete(renFile); } catch { /* 元のファイルは無事、退避の後始末だけ */ }
				}
				return new string[] { RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
			}
			// Success is reported as RET_SET_SUCCESS for both password changes and removals.
			return new string[] { RET_SET_SUCCESS.ToString(), "" };
		}
	}
}
