/*
 * The start of DRAVOLIX.exe. With arguments it runs one command-mode job (DRAVOLIXCmd.exe starts
 * it so) and returns the job's exit code; without, it shows the licence message and the main
 * window, whose buttons open the scheduled check, the password ledger, the ledger export and the
 * licence dialogs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Alsarex.Shared;
using MultiCommon;
using PID.Win;

namespace FilePw
{
	internal static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// Before anything that needs a package assembly, so it can come from the exe.
			EmbeddedAssemblies.Register();
			CultureControl.InitCulture();
			DRAVOLIXConfig.Load(DRAVOLIXConfig.ConfigFilePath);
			if (args.Length > 0) return CommandMode(args);

			Application.EnableVisualStyles();
			PIDWin.ShowLicenseMessageWin();
			Application.Run(new MainForm());
			return 0;
		}

		internal static int CommandMode(string[] args)
		{
			FPMain.batchMode = true;
			try
			{
				FPBatch.Init_CommandMode();
			}
			catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
			{
				// Without kernel32 there is no console to attach to: the standard output is used as
				// it is.
				FPBatch.stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
			}
			try
			{
				int ret = FPBatch.CheckArgs(args);
				if (ret != 0 || FPBatch.MailPwDone) return ret;
				ret = FPBatch.CheckInitNwDrv();
				if (ret != 0) return ret;
				ret = RunJob();
				return ret != 0 ? ret : FPBatch.ResultExitCode();
			}
			finally
			{
				try { FPBatch.Term_CommandMode(); }
				catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { }
			}
		}

		static int RunJob()
		{
			if (FPBatch.ExportMode)
			{
				FPBatch.ExportLedger();
				return 0;
			}
			TypeWord.InitTimer();
			TypePPoint.InitTimer();
			// Only a check or a set may fall back to Office automation.
			bool office = FPBatch.ArgCheckPath != null || FPBatch.ArgPwSetFile != null;
			if (office) FPMain.InitComObj();
			try
			{
				int ret = FPBatch.OpenLedger();
				if (ret != 0) return ret;
				try
				{
					if (FPBatch.ArgCheckPath != null) Check(FPBatch.ArgCheckPath, FPBatch.ArgNoCMT);
					else if (FPBatch.ArgPwSetFile != null) FPBatch.SetFiles(FPBatch.ArgPwSetFile);
					else FPBatch.ChangeFiles(FPBatch.ChangeInputFile, FPBatch.ArgChangeFile == null);
				}
				finally
				{
					FPBatch.CloseLedger();
				}
				return 0;
			}
			finally
			{
				if (office) FPMain.DestroyComObj();
			}
		}

		static void Check(string checkPath, bool noComment)
		{
			FPReport.Begin(checkPath);
			FPMail.Begin();
			FPBatch.ListFiles(new DirectoryInfo(checkPath));
			FPBatch.DiffFailed = !FPDiff.Finish(noComment);
			FPBatch.ReportFailed = !FPReport.Write(noComment);
			FPBatch.MacroFailed = !FPMacro.Finish(noComment);
			FPMail.SendResult(noComment);
		}
	}

	/// <summary>
	/// The main window: one button for each screen.
	/// </summary>
	internal sealed class MainForm : Form
	{
		private static string R(string key) { return CultureControl.GetResString(key); }

		public MainForm()
		{
			Text = Application.ProductName;
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			AutoScaleMode = AutoScaleMode.None;
			System.Drawing.Font uiFont = UIStyle.GetUIFont(9F);
			if (uiFont != null) Font = uiFont;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			BackColor = UIStyle.WindowBack;
			StartPosition = FormStartPosition.CenterScreen;

			FlowLayoutPanel panel = new FlowLayoutPanel
			{
				AutoSize = true, FlowDirection = FlowDirection.TopDown,
				Padding = new Padding(UIStyle.S(14)), Dock = DockStyle.Fill
			};
			panel.Controls.Add(NewButton(R("FRM_SCHED_TITLE"), delegate
			{
				using (ScheduleDialog dlg = new ScheduleDialog(ScheduleDialog.DefaultCommand(), ScheduleDialog.CurrentUser()))
					dlg.ShowDialog(this);
			}));
			panel.Controls.Add(NewButton(R("FRM_LEDGER_GEN_TITLE"), delegate
			{
				using (LedgerGenDialog dlg = new LedgerGenDialog(null, FPBatch.GenLength, FPBatch.GenClasses))
				{
					// The ledger is created or checked here and closed again for a later /pl:.
					if (dlg.ShowDialog(this) == DialogResult.OK) dlg.Ledger.Dispose();
				}
			}));
			panel.Controls.Add(NewButton(R("FRM_MAIN_EXPORT"), delegate { ExportLedger(); }));
			panel.Controls.Add(NewButton(R("FRM_REG_TTL"), delegate
			{
				using (PIDWin_RegForm dlg = new PIDWin_RegForm()) dlg.ShowDialog(this);
			}));
			panel.Controls.Add(NewButton(R("FRM_MAIN_UNREG"), delegate { PIDWin_UnRegDialog.UnRegPID(this); }));
			Controls.Add(panel);
		}

		private Button NewButton(string text, EventHandler click)
		{
			Button b = new Button { Text = text, AutoSize = true, MinimumSize = new System.Drawing.Size(UIStyle.S(260), UIStyle.S(30)) };
			UIStyle.StyleButton(b, false);
			b.Click += click;
			return b;
		}

		/// <summary>
		/// Writes a ledger to CSV; the master password is asked for only when the ledger needs it.
		/// </summary>
		private void ExportLedger()
		{
			string ledger, csv;
			using (OpenFileDialog dlg = new OpenFileDialog { Filter = R("FRM_LEDGER_FILTER") })
			{
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				ledger = dlg.FileName;
			}
			using (SaveFileDialog dlg = new SaveFileDialog { Filter = R("FRM_SCHED_FILTER_CSV"), DefaultExt = "csv" })
			{
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				csv = dlg.FileName;
			}
			if (File.Exists(csv) && PasswordLedger.LooksLikeLedger(csv))
			{
				Show(R("CLS_LEDGER_ERR_CSV_IS_LEDGER") + " : " + csv, MessageBoxIcon.Error);
				return;
			}
			string master = null, err;
			int bad, skipped;
			int n = PasswordLedger.ExportCsv(ledger, csv, master, out err, out bad, out skipped);
			if (n < 0 && err == "CLS_LEDGER_ERR_NEED_MASTER")
			{
				master = MasterPwDialog.Ask(this, R("CLS_LEDGER_ERR_NEED_MASTER"));
				if (master == null) return;
				n = PasswordLedger.ExportCsv(ledger, csv, master, out err, out bad, out skipped);
			}
			if (n < 0) { Show(R(err), MessageBoxIcon.Error); return; }
			string msg = string.Format(R("CLS_LEDGER_EXPORT_DONE"), n, skipped) + " : " + csv;
			if (bad > 0) msg += "\r\n" + string.Format(R("CLS_LEDGER_EXPORT_BAD"), bad);
			Show(msg + "\r\n\r\n" + R("CLS_LEDGER_EXPORT_AFTER"), bad > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
		}

		private void Show(string text, MessageBoxIcon icon)
		{
			MessageBox.Show(this, text, Application.ProductName, MessageBoxButtons.OK, icon);
		}
	}
}
