/*
 * Drives Word through COM to test whether a document is password protected and to set an open
 * password on it. InitComObj goes through EnsureAppRunning, which reuses a live appObj, otherwise
 * attaches to a hidden Word instance found through the running object table, otherwise creates a
 * new hidden instance, and as a last resort attaches to a visible running one. Only a newly
 * created instance whose process can be picked out gets an ownPid; attached instances keep ownPid
 * 0, and ReleaseApp then just drops the reference without quitting. CheckPasswordByType and
 * SetPasswordByType check the file header, start the shared timer, open the document with pw as
 * the password, classify the outcome from the exception text or the timeout flag, and close the
 * document without saving. They return an ErrReturn code and a message as a two-element array.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MultiCommon;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using System.Diagnostics;
using System.Reflection;
using System.Timers;

namespace FilePw
{
    partial class TypeWord
    {
        /// <summary>
        /// Resolves a ProgID to its CLSID; used with the oleaut32 GetActiveObject below because
        /// Marshal.GetActiveObject is not available on .NET 5 and later.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        /// <summary>
        /// Looks up a running COM instance registered in the running object table for a CLSID.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        [DllImport("user32")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Any failing HRESULT from either call becomes an exception through ThrowExceptionForHR,
        /// for example when no Word instance is registered.
        /// </summary>
        internal static object GetActiveObject(string progID)
        {
            // progID から、CLSID を取得する
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progID, out Guid clsid));
            // 指定した COM の実行中のインスタンスを取得する
            Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out object active));

            return active;
        }

        /// <summary>
        /// Entry name handed to FPMain.CheckFileHeader with the file before Word opens it.
        /// </summary>
        private const string OPEN_OFFICE_FORMAT = "word/document.xml";
        /// <summary>
        /// Milliseconds ReleaseApp lets a quit Word process run before killing it.
        /// </summary>
        private const int QUIT_WAIT_MS = 15000;
        /// <summary>
        /// Shared instance used by both operations; null until InitComObj succeeds and again after
        /// ReleaseApp or a failed creation.
        /// </summary>
        public static Application? appObj = null;
        public static bool appEnable = true;
        // エラーメッセージ 非公開
        static string[] msgVal_Read = new string[] { "パスワードが正しくありません。文書を開けません。" };
        /// <summary>
        /// Prefix of the exception text treated as a write-password failure.
        /// </summary>
        static string[] msgVal_Write = new string[] { "コマンドは正常終了できませんでした。" };
        static string[] msgVal_TimeOut = new string[] { "リモート プロシージャ コールに失敗しました。" };
        /// <summary>
        /// Passed as the open password, and in SetPasswordByType also as the write password, so the
        /// resulting error tells which protection the document has.
        /// </summary>
        static string pw = "#g(4N_9h*Qt,BuG";   // パスワード
        /// <summary>
        /// Zero means the instance is attached or its process could not be identified, which stops
        /// ReleaseApp from quitting or killing anything.
        /// </summary>
        private static int ownPid = 0;
        /// <summary>
        /// Stored with ownPid so a reused pid of another process is never killed.
        /// </summary>
        private static DateTime ownStart = DateTime.MinValue;
        // タイムアウト有無判別
        static private bool bTimeOut = false;
        // タイマ
        static private System.Timers.Timer timer = new System.Timers.Timer();

        // COMオブジェクト初期化
        public static bool InitComObj()
        {
            FPOther.DebugLog(0, "TypeWord/InitComObj:010");
            try
            {
                if (!EnsureAppRunning())
                {
                    appEnable = false;
                    FPOther.DebugLog(0, "TypeWord/InitComObj:EnsureAppRunning failed");
                    return appEnable;
                }

                // Set back to true on success, so a later call can recover after an earlier
                // failure.
                appEnable = true;
                FPOther.DebugLog(0, "TypeWord/InitComObj:EnsureAppRunning OK");
            }
            catch (Exception e)
            {
                appEnable = false;
                FPOther.DebugLog(e.HResult, e.Message);
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "WORD" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") + FPMain.LogDQ);
            }
            return appEnable;
        }

        /// <summary>
        /// Creates a new Word instance, records it as ours if its process can be picked out, and
        /// configures it for silent background use; returns false and clears appObj on any failure.
        /// </summary>
        private static bool CreateHiddenApp()
        {
            try
            {
                // Ids taken before creation so RememberOwnProcess can find the process that
                // appeared.
                var before = GetWordIds();
                ownPid = 0;
                ownStart = DateTime.MinValue;
                appObj = (Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046"))!)!;
                RememberOwnProcess(before);

                // 表示される場合は非表示に戻す (表示されたままfalseを設定すると非表示にできない)
                if (appObj.Visible) appObj.Visible = false;

                //マクロなし
                appObj.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                appObj.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                appObj.FileValidation = MsoFileValidationMode.msoFileValidationDefault;
                appObj.FeatureInstall = MsoFeatureInstall.msoFeatureInstallNone;
                // With screen updating off and alerts, macros and feature installs disabled, no
                // dialog can block the hidden instance.
                appObj.ScreenUpdating = false;
                //「保護ビュー」警告防止（標準が画面開く）wordのみ
                appObj.Options.AllowReadingMode = true;
                return true;
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "CreateHiddenApp error: " + e.Message);
                // Releases a partly configured instance so a failed setup leaves no live reference
                // behind.
                try { if (appObj != null) Marshal.ReleaseComObject(appObj); } catch { }
                appObj = null;
                ownPid = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns true with appObj set to a usable instance, trying in order: existing reference,
        /// hidden running instance, new hidden instance, visible running instance.
        /// </summary>
        private static bool EnsureAppRunning()
        {
            // 既存のstate
            if (appObj != null)
            {
                try
                {
                    // Reading Name throws when the COM server behind appObj has gone.
                    _ = appObj.Name;
                    return true;
                }
                catch
                {
                    // The dead reference is dropped and the lookup falls through to attaching or
                    // creating.
                    try { Marshal.ReleaseComObject(appObj); } catch { }
                    appObj = null;
                }
            }

            // ① 既存Word instanceへatatch (隠し状態のもののみ) (Visibleならバグ回避のため不使用)
            try
            {
                FPOther.DebugLog(0, "TypeWord/EnsureAppRunning: try Marshal.GetActiveObject");
                object? active = null;
                // Any failure, including no registered instance, is treated as "no running Word".
                try { active = GetActiveObject("Word.Application"); }
                catch (COMException) { active = null; } // ROT未登録（Word未起動）
                catch { active = null; }                // 環境依存の失敗

                if (active != null)
                {
                    var word = (Application)active;
                    bool visible = true;
                    // If Visible cannot be read, the instance is treated as visible and not
                    // adopted as hidden.
                    try { visible = word.Visible; } catch { }

                    // 隠し状態なら採用(リークの懸念がないためkill不要)
                    if (!visible)
                    {
                        appObj = word;
                        // An attached hidden instance is never quit or killed, because ownPid
                        // stays 0.
                        ownPid = 0;
                        FPOther.DebugLog(0, "TypeWord/EnsureAppRunning: attached to existing hidden Word instance");
                        return true;
                    }
                    FPOther.DebugLog(0, "TypeWord/EnsureAppRunning: existing Word is visible, creating new hidden instance");

                    // ② 隠し状態でない場合、attachは見送り、新規起動でリトライ。
                    if (CreateHiddenApp()) return true;

                    // ③フォールバック: 新規起動もできない場合は既存のものをattach
                    FPOther.DebugLog(0, "EnsureAppRunning create hidden instance failed; fallback to visible Word instance");
                    try
                    {
                        // Last resort when creation failed: the visible instance is used, and
                        // ownPid 0 keeps ReleaseApp from closing it.
                        appObj = word;
                        ownPid = 0; // 隠されていないインスタンス殺さない
                        FPOther.DebugLog(0, "TypeWord/EnsureAppRunning: fallback to visible Word instance");
                        return true;
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "EnsureAppRunning attach error: " + e.Message);
                // fallthrough to creation
            }

            // ②既存Word無し/隠しなし: 新規起動
            try
            {
                // Reached when no instance is registered or attaching threw.
                FPOther.DebugLog(0, "TypeWord/EnsureAppRunning: creating new WORD.Application");
                if (CreateHiddenApp()) return true;

                FPOther.DebugLog(0, "EnsureAppRunning: CreateHiddenApp failed");
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "WORD" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") + FPMain.LogDQ);
                return false;
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "EnsureAppRunning create error: " + e.Message);
                FPOther.ExecLog(FPMain.LogDQ + CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "WORD" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") + FPMain.LogDQ);
                return false;
            }
        }

        // COMオブジェクト開放
        public static void DestroyComObj()
        {
            FPOther.DebugLog(0, "TypeWord/DestroyComObj:101");
            ReleaseApp();
            FPOther.DebugLog(0, "TypeWord/DestroyComObj:102");
        }

        /// <summary>
        /// Copies the ids and disposes each Process at once.
        /// </summary>
        private static int[] GetWordIds()
        {
            var procs = Process.GetProcessesByName("winword");
            int[] ids = new int[procs.Length];
            for (int i = 0; i < procs.Length; i++)
            {
                ids[i] = procs[i].Id;
                procs[i].Dispose();
            }
            return ids;
        }

        /// <summary>
        /// Treats a process as ours only if exactly one id is new: before {100}, after {100, 200}
        /// records 200; after {100} alone, meaning COM reused the existing process, leaves ownPid
        /// at 0.
        /// </summary>
        private static void RememberOwnProcess(int[] before)
        {
            var procs = Process.GetProcessesByName("winword");
            try
            {
                Process? added = null;
                int count = 0;
                foreach (var proc in procs)
                {
                    if (Array.IndexOf(before, proc.Id) < 0)
                    {
                        added = proc;
                        count++;
                    }
                }
                if (count == 1)
                {
                    ownPid = added!.Id;
                    // StartTime can throw for an inaccessible or exited process; the catch then
                    // drops ownership.
                    ownStart = added.StartTime;
                }
                FPOther.DebugLog(0, "TypeWord/RememberOwnProcess: before=" + before.Length.ToString() + " new=" + count.ToString() + " pid=" + ownPid.ToString());
            }
            catch (Exception e)
            {
                ownPid = 0;
                FPOther.DebugLog(e.HResult, "TypeWord/RememberOwnProcess: " + e.Message);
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
            // the references are released.
            var pid = ownPid;
            var start = ownStart;
            bool own = false;
            try
            {
                if (pid != 0)
                {
                    Documents? documents = null;
                    try
                    {
                        documents = appObj.Documents;
                        // Quit only when no documents are open, so documents opened by others in
                        // the same instance are never closed.
                        own = documents.Count == 0;
                    }
                    finally
                    {
                        if (documents != null) Marshal.FinalReleaseComObject(documents);
                    }
                    if (own)
                    {
                        object wordObjSaveOption = WdSaveOptions.wdDoNotSaveChanges;
                        object wordObjOption = Type.Missing;
                        // Quit discards unsaved changes; the format and routing arguments are
                        // passed as missing.
                        appObj.Quit(ref wordObjSaveOption, ref wordObjOption, ref wordObjOption);
                    }
                    else
                    {
                        FPOther.DebugLog(0, "TypeWord/ReleaseApp: documents are open, not quit");
                    }
                }
                else
                {
                    // 外部起動や他プロセスが保持するインスタンスは終了しない
                    FPOther.DebugLog(0, "TypeWord/ReleaseApp: not started by DRAVOLIX, not quit");
                }
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "TypeWord/ReleaseApp: " + e.Message);
            }
            finally
            {
                // Runs on every path, leaving appObj null so the next InitComObj starts over.
                try { Marshal.FinalReleaseComObject(appObj); } catch { }
                appObj = null;
                ownPid = 0;
                ownStart = DateTime.MinValue;
                // セーフハンドル解放スレッドの動作終了を確実にする
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            // Only a process this class started and then quit is waited for and, if needed,
            // killed.
            if (own) WaitOwnProcessExit(pid, start, QUIT_WAIT_MS);
        }

        private static void WaitOwnProcessExit(int pid, DateTime start, int waitMs)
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
                    return;     // 既に終了済み
                }
                if (proc.StartTime != start) return;    // PID再利用
                // A waitMs of zero or less skips waiting and kills straight away; otherwise the
                // process is killed only if it is still running after waitMs.
                if (waitMs > 0 && proc.WaitForExit(waitMs))
                {
                    FPOther.DebugLog(0, "TypeWord/WaitOwnProcessExit: exited pid=" + pid.ToString());
                    return;
                }
                FPOther.DebugLog(0, "TypeWord/WaitOwnProcessExit: kill pid=" + pid.ToString());
                proc.Kill();
                proc.WaitForExit(5000);
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "TypeWord/WaitOwnProcessExit: " + e.Message);
            }
            finally
            {
                proc?.Dispose();
            }
        }
        // 他のプロセス起動確認
        public static bool CheckOtherProcess()
        {
            // プロセスが存在しない場合、trueを返す
            if (Process.GetProcessesByName("winword").Length == 0) return true;
            return false;
        }

        // タイマー初期化・イベント定義
        public static void InitTimer()
        {
            timer.Elapsed += new ElapsedEventHandler(OnElapsed_TimersTimer);
            timer.Interval = GConVal.conVal.WaitTime;
        }

        // 文書ファイルのパスワードをチェック
        public static string[] CheckPasswordByType(string fileName)
        {
            // Unlike the PowerPoint path, an unavailable Word returns Abend immediately instead of
            // failing inside the open.
            if (!InitComObj())
                return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "WORD" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") };

            Document? document = null;
            // Missing.Value stands in for every optional Documents.Open argument that is not
            // given.
            object oMissing = Missing.Value;
            object oTrue = true;
            object oFalse = false;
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
                timer.Start();  // タイマー開始
                object filename = fileName;
                object openPassword = pw;
                // The window is minimised before opening so a visible instance attached as a
                // fallback does not show the document in front.
                appObj!.WindowState = WdWindowState.wdWindowStateMinimize;
                // Positional arguments: no conversion prompt, read-only, pw as both document and
                // template password, invisible, open-and-repair on.
                document = appObj.Documents.Open(
                        ref filename, ref oFalse, ref oTrue, ref oMissing, ref openPassword, ref openPassword, ref oMissing, ref oMissing,
                        ref oMissing, ref oMissing, ref oMissing, ref oFalse, ref oTrue, ref oMissing, ref oMissing, ref oMissing);
                timer.Stop();  // タイマー停止
                // A successful open is reported with the same Write code as a write-password
                // failure.
                dispMesg = new string[] { ((int)FPMain.ErrReturn.Write).ToString(), "" };
            }
            catch (Exception e)
            {
                timer.Stop();  // タイマー停止
                                // パスワードファイルか判別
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
            try
            {
                // The document is closed without saving and its wrapper released; close errors are
                // ignored because the result is already decided.
                if (document != null)
                {
                    object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                    document.Close(ref saveChanges, ref oMissing, ref oMissing);
                    _ = Marshal.ReleaseComObject(document);
                }
            }
            catch
            {
                // 何もしない
            }
            finally
            {
                document = null;
            }
            // Every path through the try and catch either assigns dispMesg or returns, so it is
            // non-null here.
            return dispMesg!;
        }

        // 文書ファイルにパスワードを設定する
        // dispMesg 表示メッセージ
        public static string[] SetPasswordByType(string fileName, string passwordVal)
        {
            // 初期化チェック
            if (!InitComObj())
                return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_INITERR1") + "WORD" + CultureControl.GetResString("CLS_ALL_MSG_INITERR2") };

            Document? document = null;
            object oMissing = Missing.Value;
            object oFalse = false;
            string[]? dispMesg = null;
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
                        // ファイル名が取得できない場合
                        return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") };
                    }
                    try
                    {
                        // File.Copy does not overwrite, so an existing file at rnam makes the
                        // backup fail and the set abort.
                        File.Copy(fileName, rnam);
                    }
                    catch (Exception e)
                    {
                        // バックアップ作成失敗
                        FPOther.DebugLog(e.HResult, e.Message);
                        return new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") + " " + e.Message.ToString() };
                    }
                }

                // パスワードオープン
                // C# 9 書き方に修正
                _ = bTimeOut = false;
                timer.Start();  // タイマー開始
                object filename = fileName;
                object openPassword = pw;
                // Opened writable with pw as the document password and as the write password, all
                // other options left at their defaults.
                document = appObj!.Documents.Open(
                        ref filename, ref oMissing, ref oFalse, ref oMissing, ref openPassword, ref oMissing, ref oMissing, ref openPassword,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                // The new open password is applied and saved in place; the later close discards
                // nothing because the save came first.
                document.Password = passwordVal;    // パスワード追加
                document.Save();
                timer.Stop();  // タイマー停止
                dispMesg = new string[] { ((int)FPMain.ErrReturn.Success).ToString(), "" };
            }
            catch (Exception e)
            {
                timer.Stop();  // タイマー停止
                // The backup is removed on any failure, so a backup only remains after a
                // successful save.
                if (rnam != null)
                {
                    // バックアップファイル削除
                    File.Delete(rnam);
                }
                if (CheckErrStrings(msgVal_Read, e.Message))
                {
                    // A document that rejects pw as its open password already has a read password
                    // and is reported as ReadExist.
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.ReadExist).ToString(), CultureControl.GetResString("CLS_ALL_MSG_ALREADY_READPW") };
                }
                else if (CheckErrStrings(msgVal_Write, e.Message))
                {
                    // A write-protected document cannot be saved and is reported as Abend;
                    // timeouts here fall to the generic Abend branch.
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), CultureControl.GetResString("CLS_ALL_MSG_WRITE_PW") };
                }
                else
                {
                    dispMesg = new string[] { ((int)FPMain.ErrReturn.Abend).ToString(), e.Message };
                }
            }
            // ファイルのクローズ
            try
            {
                if (document != null)
                {
                    object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                    document.Close(ref saveChanges, ref oMissing, ref oMissing);
                    _ = Marshal.ReleaseComObject(document);
                }
            }
            catch
            {
                // 何もしない
            }
            finally
            {
                document = null;
            }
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
