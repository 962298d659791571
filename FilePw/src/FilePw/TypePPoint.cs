/*
 * Drives a background PowerPoint instance through COM to test whether a presentation is password
 * protected and to set an open password on it. InitComObj fills the shared static appObj and, when
 * this class itself launched the process, records its pid and start time; ReleaseApp later uses
 * that record to quit and wait for only that process. CheckPasswordByType and SetPasswordByType
 * each check the file header, start the shared timer, open the file with the fixed pw string, and
 * turn the outcome into a two-element array of an ErrReturn code and a message, taken from the
 * exception text or the timeout flag. InitTimer must run before either operation so that a hung
 * open is ended by the Elapsed handler killing the process, which makes the blocked COM call
 * throw.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MultiCommon;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using System.Diagnostics;
using System.Timers;
using System.Reflection;

namespace FilePw
{
    // 'PowerPointの解析
    internal class TypePPoint
    {
        /// <summary>
        /// Set to false when creating the application fails; InitComObj returns it, but the
        /// operations here ignore that result.
        /// </summary>
        static public bool appEnable = true;
        // エラーメッセージ 非公開
        static string[] msgVal_Read = new string[] { "Presentations (不明なメンバー) : 読み取りパスワードをもう一度入力してください(&P):" };
        /// <summary>
        /// Prefix of the exception text for a wrong write password, used the same way to recognise
        /// a write-protected file.
        /// </summary>
        static string[] msgVal_Write = new string[] { "Presentations (不明なメンバー) : 書き込みパスワードをもう一度入力してください(&P):" };
        /// <summary>
        /// Passed as both open and write password through the "name::open::write" file-name form,
        /// so which of the two messages the open fails with tells which protection the file has.
        /// </summary>
        static string pw = "e%E!R9irf,W./<x1,R[pS82H@rJ|nrUf*e5mWP-xB-g8|$$T!I_Z60aG{dmH!0crl_?BAuTCE[~ObQ-TR)iCw)xUd9pFL=qLkC./K^#2}#~:UpVuZ=y2Rjb-lSM{U>#0";

        /// <summary>
        /// Entry name handed to FPMain.CheckFileHeader along with the file, before any COM work is
        /// done.
        /// </summary>
        private const string OPEN_OFFICE_FORMAT = "ppt/presentation.xml";
        /// <summary>
        /// Milliseconds WaitOwnProcessExit lets a quit process run before it is killed.
        /// </summary>
        private const int QUIT_WAIT_MS = 15000;
        public static Microsoft.Office.Interop.PowerPoint.Application? appObj;
        /// <summary>
        /// Zero means no process is known to be ours; ReleaseApp and the timer handler both decide
        /// what to quit or kill from this value.
        /// </summary>
        private static int ownPid = 0;
        /// <summary>
        /// Kept with ownPid so a pid later reused by an unrelated process is never waited on or
        /// killed.
        /// </summary>
        private static DateTime ownStart = DateTime.MinValue;
        // タイムアウト有無判別
        static private bool bTimeOut = false;
        // タイマ
        static private System.Timers.Timer timer = new System.Timers.Timer();

        // COMオブジェクト初期化
        public static bool InitComObj()
        {
            FPOther.DebugLog(0, "TypePPont/InitComObj:010");
            try
            {
                FPOther.DebugLog(0, "TypePPont/InitComObj:011");
                // Reading Name throws when appObj is null or its COM server has gone, which routes
                // to the catch that creates a fresh instance; a live instance is reused unchanged.
                _ = appObj!.Name;
                FPOther.DebugLog(0, "TypePPont/InitComObj:012");
            }
            catch
            {
                try
                {
                    FPOther.DebugLog(0, "TypePPont/InitComObj:021");
                    // Snapshot taken before creation so RememberOwnProcess can tell whether the
                    // new COM object started its own process.
                    var before = GetPowerPointIds();
                    // Cleared first so a failed creation leaves no stale ownership behind.
                    ownPid = 0;
                    ownStart = DateTime.MinValue;
                    // Creates the COM class from its fixed CLSID and casts it to the PowerPoint
                    // Application interface.
                    appObj = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B"))!)!;
                    RememberOwnProcess(before);
                    // Macros are forced off, alerts suppressed and on-demand feature installs
                    // refused, so no dialog can block the hidden instance.
                    appObj.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    appObj.DisplayAlerts = PpAlertLevel.ppAlertsNone;
                    appObj.FeatureInstall = MsoFeatureInstall.msoFeatureInstallNone;
                    appObj.FileValidation = MsoFileValidationMode.msoFileValidationDefault;
                    FPOther.DebugLog(0, "TypePPont/InitComObj:022");
                }
                catch (Exception e)
                {
                    appEnable = false;
                    FPOther.DebugLog(e.HResult, e.Message);
                    FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "PowerPoint" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") + FPMain.LogDQ);
                }
            }
            return appEnable;
        }
        // COMオブジェクト開放
        public static void DestroyComObj()
        {
            FPOther.DebugLog(0, "TypePPont/DestroyComObj:101");
            ReleaseApp();
            FPOther.DebugLog(0, "TypePPont/DestroyComObj:102");
        }

        /// <summary>
        /// Copies the ids and disposes each Process at once; RememberOwnProcess only looks at how
        /// many there were.
        /// </summary>
        private static int[] GetPowerPointIds()
        {
            var procs = Process.GetProcessesByName("powerpnt");
            int[] ids = new int[procs.Length];
            for (int i = 0; i < procs.Length; i++)
            {
                ids[i] = procs[i].Id;
                procs[i].Dispose();
            }
            return ids;
        }

        private static void RememberOwnProcess(int[] before)
        {
            // If any powerpnt process already existed, the new COM object may be that process, so
            // ownership is not claimed and ReleaseApp will not quit it.
            if (before.Length != 0)
            {
                FPOther.DebugLog(0, "TypePPont/RememberOwnProcess: PowerPoint was already running");
                return;
            }
            var procs = Process.GetProcessesByName("powerpnt");
            try
            {
                // Taken as ours only when exactly one process exists afterwards: 0 before and 1
                // after records its pid; 0 before and 2 after leaves ownPid at 0.
                if (procs.Length == 1)
                {
                    ownPid = procs[0].Id;
                    ownStart = procs[0].StartTime;
                }
                FPOther.DebugLog(0, "TypePPont/RememberOwnProcess: " + procs.Length.ToString() + " pid=" + ownPid.ToString());
            }
            catch (Exception e)
            {
                // StartTime can throw if the process is not accessible or has exited; ownership is
                // then dropped rather than guessed.
                ownPid = 0;
                FPOther.DebugLog(e.HResult, "TypePPont/RememberOwnProcess: " + e.Message);
            }
            finally
            {
                foreach (var proc in procs)
                {
                    proc.Dispose();
                }
            }
        }

        // COMオブジェクト開放
        public static void ReleaseApp()
        {
            if (appObj == null)
            {
                ownPid = 0;
                return;
            }
            // Copied before the finally block clears the fields, because the exit wait runs after
            // the COM references are released.
            var pid = ownPid;
            var start = ownStart;
            bool own = false;
            try
            {
                // With pid 0 the instance is not ours, so only the reference is released and the
                // process keeps running.
                if (pid != 0)
                {
                    Presentations? presentations = null;
                    try
                    {
                        presentations = appObj.Presentations;
                        // Quit only when no presentations are open; with Count 1, own stays false
                        // and the process is neither quit nor waited for.
                        own = presentations.Count == 0;
                    }
                    finally
                    {
                        if (presentations != null) Marshal.FinalReleaseComObject(presentations);
                    }
                    if (own)
                    {
                        appObj.Quit();
                    }
                    else
                    {
                        FPOther.DebugLog(0, "TypePPont/ReleaseApp: presentations are open, not quit");
                    }
                }
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "TypePPont/ReleaseApp: " + e.Message);
            }
            finally
            {
                // Runs on every path, so appObj is always null afterwards and the next InitComObj
                // creates a new instance.
                try { Marshal.FinalReleaseComObject(appObj); } catch { }
                appObj = null;
                ownPid = 0;
                ownStart = DateTime.MinValue;
                // セーフハンドル解放スレッドの動作終了を確実にする
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            // Waits only after every reference is released, since the process may not exit while
            // references remain.
            if (own) WaitOwnProcessExit(pid, start);
        }

        private static void WaitOwnProcessExit(int pid, DateTime start)
        {
            Process? proc = null;
            try
            {
                try
                {
                    proc = Process.GetProcessById(pid);
                }
                catch (ArgumentException)
                {
                    return;
                }
                // A different start time means the pid now belongs to another process, which is
                // left alone.
                if (proc.StartTime != start) return;
                // Waits up to 15 seconds for a clean exit, then kills the process and waits up to
                // 5 more seconds.
                if (proc.WaitForExit(QUIT_WAIT_MS))
                {
                    FPOther.DebugLog(0, "TypePPont/WaitOwnProcessExit: exited pid=" + pid.ToString());
                    return;
                }
                FPOther.DebugLog(0, "TypePPont/WaitOwnProcessExit: kill pid=" + pid.ToString());
                proc.Kill();
                proc.WaitForExit(5000);
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "TypePPont/WaitOwnProcessExit: " + e.Message);
            }
            finally
            {
                proc?.Dispose();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread while the calling thread is blocked inside Open or Save;
        /// killing the process makes that call throw, and the catch then sees bTimeOut.
        /// </summary>
        private static void OnElapsed_TimersTimer(Object source, ElapsedEventArgs e)
        {
            timer.Stop();
            bTimeOut = true;
            var procs = Process.GetProcessesByName("powerpnt");
            int pid = ownPid;
            try
            {
                foreach (var proc in procs)
                {
                    // With ownPid 0 every powerpnt process is killed; otherwise only the one this
                    // class started.
                    if (pid == 0 || proc.Id == pid) proc.Kill();    // プロセス強制終了
                }
            }
            catch
            {
            }
            finally
            {
                // Dropped without releasing, since the server is gone, so the next InitComObj
                // creates a new instance.
                appObj = null;
                ownPid = 0;
            }
        }
        // 他のプロセス起動確認
        public static bool CheckOtherProcess()
        {
            // プロセスが存在しない場合、trueを返す
            if (Process.GetProcessesByName("powerpnt").Length == 0) return true;
            return false;
        }

        // タイマー初期化・イベント定義
        public static void InitTimer()
        {
            // Each call adds another handler, so calling it twice would make one elapse run the
            // handler twice.
            timer.Elapsed += new ElapsedEventHandler(OnElapsed_TimersTimer);
            timer.Interval = GConVal.conVal.WaitTime;
        }

        // 文書ファイルのパスワードをチェック
        public static string[] CheckPasswordByType(string fileName)
        {
            // The result is ignored; when no application exists, OpenPresentation fails and the
            // catch reports Abend with the exception text.
            InitComObj();
            Microsoft.Office.Interop.PowerPoint.Presentation? oPpt = null;
            _ = Type.Missing;
            string[]? dispMesg = null;
            try
            {
                // ファイルのヘッダチェック
                if (!FPMain.CheckFileHeader(fileName, OPEN_OFFICE_FORMAT))
                {
                    return new string[] { ((int)FPMain.ErrReturn.BadFile).ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") };
                }
                // パスワードオープン
                // C# 9 書き方に修正
                _ = bTimeOut = false;
                timer.Start();   // タイマー開始
                // Opened read-only, untitled and without a window; the password-bearing file name
                // supplies the open and write passwords.
                oPpt = OpenPresentation(
                    fileName + "::" + pw + "::" + pw,
                    MsoTriState.msoTrue,
                    MsoTriState.msoTrue,
                    MsoTriState.msoFalse);
                timer.Stop();  // タイマー停止
                // A successful open is reported with the same Write code as a write-password
                // failure.
                dispMesg = new string[] { ((int)FPMain.ErrReturn.Write).ToString(), "" };
            }
            catch (Exception e)
            {
                timer.Stop();
                // Checked in this order: wrong read password, wrong write password, timeout, and
                // otherwise Abend with the raw message.
                if (CheckErrStrings(msgVal_Read, e.Message))
                {
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Read).ToString(), "" };
                }
                else if (CheckErrStrings(msgVal_Write, e.Message))
                {
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Write).ToString(), "" };
                }
                else if (bTimeOut)
                {
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Time).ToString(), CultureControl.GetResString("CLS_ALL_MSG_TERMINATED") };
                }
                else
                {
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), e.Message };
                }
            }
            // ファイルのクローズ
            ClosePresentation(ref oPpt);
            // Every path through the try and catch either assigns dispMesg or returns, so it is
            // non-null here.
            return dispMesg!;
        }

        private static Microsoft.Office.Interop.PowerPoint.Presentation OpenPresentation(string fileName, MsoTriState readOnly, MsoTriState untitled, MsoTriState withWindow)
        {
            // The Presentations collection wrapper is released after Open; the returned
            // presentation stays the caller's to close.
            Microsoft.Office.Interop.PowerPoint.Presentations presentations = appObj!.Presentations;
            try
            {
                return presentations.Open(fileName, readOnly, untitled, withWindow);
            }
            finally
            {
                Marshal.FinalReleaseComObject(presentations);
            }
        }

        // PowerPoint presentationを閉じてCOM参照も解放する
        private static void ClosePresentation(ref Microsoft.Office.Interop.PowerPoint.Presentation? oPpt)
        {
            // Close errors are ignored, but the wrapper is always released and the caller's
            // reference cleared.
            if (oPpt == null) return;
            try
            {
                oPpt.Close();
            }
            catch
            {
            }
            finally
            {
                try { Marshal.FinalReleaseComObject(oPpt); } catch { }
                oPpt = null;
            }
        }

        // 文書ファイルにパスワードを設定する
        public static string[] SetPasswordByType(string fileName, string passwordVal)
        {
            try
            {
                // ReleaseApp in finally quits the instance after every set, including early
                // returns, whereas the check leaves it running for reuse.
                return SetPasswordByTypeCore(fileName, passwordVal);
            }
            finally
            {
                ReleaseApp();
            }
        }

        private static string[] SetPasswordByTypeCore(string fileName, string passwordVal)
        {
            InitComObj();
            Microsoft.Office.Interop.PowerPoint.Presentation? oPpt = null;
            _ = Type.Missing;
            string[] dispMesg;
            string? rnam = null;
            try
            {
                // ファイルのヘッダチェック
                if (!FPMain.CheckFileHeader(fileName, OPEN_OFFICE_FORMAT))
                {
                    return new string[] { ((int)FPMain.ErrReturn.BadFile).ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") };
                }
                // ファイルのアクセス権確認
                using (var file = new FileStream(fileName, FileMode.Append, FileAccess.Write))
                {
                }
                if (GConVal.conVal.BackupMode)
                {
                    // バックアップファイル作成
                    rnam = FPMain.GetRenName(fileName);
                    if (rnam == null)
                    {
                        return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") };
                    }
                    try
                    {
                        // File.Copy does not overwrite, so an existing file at rnam makes this
                        // fail and report RENFAILED.
                        File.Copy(fileName, rnam);
                    }
                    catch (Exception e)
                    {
                        FPOther.DebugLog(e.HResult, e.Message);
                        return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") + " " + e.Message.ToString() };
                    }
                }
                _ = bTimeOut = false;
                timer.Start();   // タイマー開始
                // Opened writable and without a window, again with pw as both passwords.
                oPpt = OpenPresentation(
                    fileName + "::" + pw + "::" + pw,
                    MsoTriState.msoFalse,
                    MsoTriState.msoFalse,
                    MsoTriState.msoFalse);
                // The new open password is applied and the presentation saved in place before the
                // timer is stopped.
                oPpt.Password = passwordVal;
                oPpt.Save();
                timer.Stop();  // タイマー停止
                dispMesg = new string[] { ((int)FPMain.ErrReturn.Success).ToString(), "" };
            }
            catch (Exception e)
            {
                timer.Stop();
                // The backup is removed on any failure, so a backup only remains after a
                // successful save.
                if (rnam != null)
                {
                    // バックアップファイル削除
                    File.Delete(rnam);
                }
                if (CheckErrStrings(msgVal_Read, e.Message))
                {
                    // A file that rejects pw as its open password already has a read password and
                    // is reported as ReadExist.
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.ReadExist).ToString(), CultureControl.GetResString("CLS_ALL_MSG_ALREADY_READPW") };
                }
                else if (CheckErrStrings(msgVal_Write, e.Message))
                {
                    // A write-protected file cannot be saved, so it is reported as Abend; timeouts
                    // here fall to the generic Abend branch with the raw message.
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_WRITE_PW") };
                }
                else
                {
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), e.Message };
                }
            }
            // ファイルのクローズ
            ClosePresentation(ref oPpt);
            return dispMesg;
        }
        /// <summary>
        /// Returns true when msg starts with any entry; an empty array gives false. StartsWith
        /// without a comparison argument is culture-sensitive.
        /// </summary>
        static private bool CheckErrStrings(string[] msgVal, string msg)
        {
            bool check = false;
            foreach (string s in msgVal)
            {
                if (msg.StartsWith(s))
                {
                    check = true;
                    break;
                }
            }
            return check;
        }

    }
}
