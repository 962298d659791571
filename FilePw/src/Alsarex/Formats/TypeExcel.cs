/*
 * Excel automation: the twin of TypeWord and TypePPoint for workbooks the fast path cannot decide.
 * A workbook is opened with a password that nobody uses; the error Excel gives tells whether it
 * has an open password. A set opens the workbook, sets Password and saves it in place.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using FilePw;
using MultiCommon;
using Microsoft.Office.Core;

namespace Alsarex.Formats
{
    /// <summary>
    /// appObj is one Excel instance shared by every call. CheckPasswordByType leaves it running for
    /// the next call, while SetPasswordByType quits and releases it in its finally block, so the
    /// next call starts a new instance.
    /// </summary>
    internal static class TypeExcel
    {
        /// <summary>
        /// Set false when an instance cannot be created. Both public methods then return
        /// RET_CANT_PROSESS without opening the file.
        /// </summary>
        static public bool appEnable = true;
        public static Microsoft.Office.Interop.Excel._Application appObj = null;
        /// <summary>
        /// Start of the exception text Excel gives for a wrong open password.
        /// </summary>
        static readonly string[] msgVal_Read = new string[] { "入力したパスワードが間違っています。", "The password you supplied is not correct." };
        /// <summary>
        /// Passed as both the open password and the write-reservation password whenever a workbook
        /// is opened, so a protected workbook raises an error instead of opening.
        /// </summary>
        static readonly string pw = "k%T7!qZ2@vN;x]8Lr#Wb5_sE0|yH";
        private const string OPEN_OFFICE_FORMAT = "xl/workbook";

        public static bool InitComObj()
        {
            try
            {
                // Probes the existing instance. A null appObj throws NullReferenceException and a
                // dead COM server throws a COM error; in either case the catch creates a new
                // instance.
                _ = appObj.Name;
            }
            catch
            {
                try
                {
                    // The class is created from its CLSID and cast to the Excel application
                    // interface. The settings below keep it hidden, silent and non-interactive,
                    // with macros disabled, so opening a file cannot stop on a dialog or run code.
                    appObj = (Microsoft.Office.Interop.Excel._Application)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                    appObj.Visible = false;
                    appObj.DisplayAlerts = false;
                    appObj.AskToUpdateLinks = false;
                    appObj.Interactive = false;
                    appObj.ScreenUpdating = false;
                    appObj.IgnoreRemoteRequests = true;
                    appObj.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    appObj.FeatureInstall = MsoFeatureInstall.msoFeatureInstallNone;
                }
                catch (Exception e)
                {
                    appEnable = false;
                    appObj = null;
                    FPOther.DebugLog(e.HResult, e.Message);
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "Excel" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") + FPMain.LogDQ);
                }
            }
            return appEnable;
        }

        public static void DestroyComObj()
        {
            if (appObj == null) return;
            // Quit and release are tried separately, so a failed Quit still releases the COM
            // reference. appObj is then set to null so that InitComObj builds a new instance.
            try { appObj.Quit(); } catch (Exception e) { FPOther.DebugLog(e.HResult, e.Message); }
            try { Marshal.FinalReleaseComObject(appObj); } catch { }
            appObj = null;
        }

        static bool IsReadError(string message)
        {
            // Uses an ordinal prefix match against the two message texts. Any other message counts
            // as a different failure.
            foreach (string m in msgVal_Read)
                if (message.StartsWith(m, StringComparison.Ordinal)) return true;
            return false;
        }

        static void Close(Microsoft.Office.Interop.Excel.Workbook book)
        {
            if (book == null) return;
            // Closes without saving, then releases the COM object. Errors are swallowed because
            // this runs in finally blocks and must not replace the result already chosen.
            try { book.Close(false, Type.Missing, Type.Missing); } catch { }
            try { Marshal.FinalReleaseComObject(book); } catch { }
        }

        public static string[] CheckPasswordByType(string fileName)
        {
            if (!InitComObj()) return new string[] { FPMain.RET_CANT_PROSESS.ToString(), "" };
            Microsoft.Office.Interop.Excel.Workbook book = null;
            try
            {
                // The file must pass FPMain.CheckFileHeader for the workbook part before Excel
                // opens it. Otherwise BadFile is returned and Excel is not used.
                if (!FPMain.CheckFileHeader(fileName, OPEN_OFFICE_FORMAT))
                    return new string[] { ((int)FPMain.ErrReturn.BadFile).ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") };
                // Opened read-only with the unused password. If it opens, the workbook has no open
                // password and ErrReturn.Write is returned.
                book = appObj.Workbooks.Open(fileName, 0, true, Type.Missing, pw, pw);
                return new string[] { ((int)FPMain.ErrReturn.Write).ToString(), "" };
            }
            catch (Exception e)
            {
                // A wrong-password message means the workbook has an open password (Read). Any
                // other exception is Abend with Excel's message.
                return IsReadError(e.Message)
                    ? new string[] { ((int)FPMain.ErrReturn.Read).ToString(), "" }
                    : new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), e.Message };
            }
            finally
            {
                Close(book);
            }
        }

        public static string[] SetPasswordByType(string fileName, string passwordVal)
        {
            if (!InitComObj()) return new string[] { FPMain.RET_CANT_PROSESS.ToString(), "" };
            Microsoft.Office.Interop.Excel.Workbook book = null;
            string rnam = null;
            try
            {
                if (!FPMain.CheckFileHeader(fileName, OPEN_OFFICE_FORMAT))
                    return new string[] { ((int)FPMain.ErrReturn.BadFile).ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") };
                // Opening for append and closing at once writes nothing, but it throws if the file
                // is read-only or locked. This happens before any backup is made or Excel opens
                // the file.
                using (new FileStream(fileName, FileMode.Append, FileAccess.Write)) { }
                if (GConVal.conVal.BackupMode)
                {
                    // In backup mode, the untouched file is copied to the name from
                    // FPMain.GetRenName before Excel saves over the original.
                    rnam = FPMain.GetRenName(fileName);
                    if (rnam == null)
                        return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") };
                    // A failed copy leaves rnam to whoever holds that name: it is not deleted.
                    try { File.Copy(fileName, rnam); }
                    catch (Exception e)
                    {
                        FPOther.DebugLog(e.HResult, e.Message);
                        return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") + " " + e.Message };
                    }
                }
                // Opened for writing with the unused password, so a workbook that already has an
                // open password throws here and is reported as ReadExist below.
                book = appObj.Workbooks.Open(fileName, 0, false, Type.Missing, pw, pw);
                book.Password = passwordVal;
                book.Save();
                return new string[] { ((int)FPMain.ErrReturn.Success).ToString(), "" };
            }
            catch (Exception e)
            {
                // The backup is deleted on any failure, so a backup copy remains only after a
                // successful save.
                if (rnam != null) { try { File.Delete(rnam); } catch { } }
                return IsReadError(e.Message)
                    ? new string[] { ((int)FPMain.ErrReturn.ReadExist).ToString(), CultureControl.GetResString("CLS_ALL_MSG_ALREADY_READPW") }
                    : new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), e.Message };
            }
            finally
            {
                Close(book);
                // The instance is quit after every set, whether it succeeded or not.
                DestroyComObj();
            }
        }
    }
}
