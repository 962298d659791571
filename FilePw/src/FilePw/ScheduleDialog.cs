/*
 * Builds a modal dialog that collects a folder check's paths, option flags, schedule and logon
 * mode, and registers them as a scheduled task. The constructor lays every control into one
 * three-column table and wires text, check and radio changes to UpdateView. UpdateView refreshes
 * the enabled states, the notes and a command-line preview built from Options. OnLoad calls
 * FitToWorkArea, which pins the button row to the bottom and makes the rest scroll when the dialog
 * is taller than the screen. The register button runs OnRegister, which validates the name, the
 * options and the ScheduleSpec from Spec, asks about a missing folder, checks for a same-named
 * task and then calls TaskRegistrar.Register.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MultiCommon;

namespace FilePw
{
    /// <summary>
    /// 定期オペレーション登録ダイアログ
    ///
    /// 検査するフォルダ・ログ・出力先・オプション・時刻・毎日/毎週/毎月・
    /// 実行方法（対話/ログオフ時も実行）を指定し、コマンドを呼ぶタスクを登録します。
    /// 画面には実行するコマンドラインのプレビューを出します。
    ///
    /// 画面が作業領域に収まらないときは、ボタン行を下端に固定し、残りを縦スクロールにします。
    /// </summary>
    internal sealed class ScheduleDialog : Form
    {
        /// <summary>
        /// Path of the executable the task will run. UpdateView checks that it exists, and Spec
        /// takes its folder as the working directory.
        /// </summary>
        private readonly string command;
        /// <summary>
        /// Account shown in bold on the form. Spec uses it as both the task's UserId and its
        /// Author, and the mail note quotes it.
        /// </summary>
        private readonly string userId;
        private readonly TextBox txtName, txtFolder, txtLog, txtDiff, txtReport, txtMacro, txtExclude, txtPreview;
        private readonly CheckBox chkCsv, chkFi, chkEu, chkEf, chkPv, chkSd, chkNc, chkMail;
        private readonly RadioButton rdoDaily, rdoWeekly, rdoMonthly, rdoInteractive, rdoS4U;
        private readonly DateTimePicker dtpTime;
        /// <summary>
        /// Indexed by the integer value of DayOfWeek, so index 0 is Sunday and index 1 is Monday.
        /// </summary>
        private readonly CheckBox[] chkDays;
        private readonly NumericUpDown numDay;
        private readonly Label lblNote;
        private readonly Button btnOk;
        private readonly ToolTip tips;

        /// <summary>
        /// Kept, together with buttonRow, so that FitToWorkArea can take the button row out of the
        /// table after construction.
        /// </summary>
        private readonly TableLayoutPanel table;
        private readonly FlowLayoutPanel buttonRow;

        /// <summary>文言をリソースから取得する。</summary>
        private static string R(string key) => CultureControl.GetResString(key);

        /// <summary>登録時のコマンド規定値（アプリケーションと同じフォルダの DRAVOLIXCmd.exe）。</summary>
        public static string DefaultCommand() => Path.Combine(Application.StartupPath, "DRAVOLIXCmd.exe");

        /// <summary>現在のログオンユーザー名（取得できなければ環境変数から組み立てる）。</summary>
        public static string CurrentUser()
        {
            // If the Windows identity can't be read, the name is built as domain backslash user
            // from the environment.
            try { using (var ident = System.Security.Principal.WindowsIdentity.GetCurrent()) return ident.Name; }
            catch (Exception) { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }

        public ScheduleDialog(string command, string userId)
        {
            this.command = command;
            this.userId = userId;

            Text = R("FRM_SCHED_TITLE");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Automatic scaling is off, so every size and margin below is given explicitly through
            // UIStyle.
            AutoScaleMode = AutoScaleMode.None;
            var uiFont = UIStyle.GetUIFont(9f);
            if (uiFont != null) Font = uiFont;

            // The form grows and shrinks to the table's preferred size until FitToWorkArea turns
            // AutoSize off.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = UIStyle.WindowBack;

            int gap = UIStyle.S(6);                 // 基準の隙間
            int noteWrap = UIStyle.S(560);          // 文言の折り返し幅

            var t = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 3,
                Padding = new Padding(UIStyle.S(14)),
                Dock = DockStyle.Fill,
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));       // 項目名
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));       // 入力欄（固定幅）
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));       // 参照

            // Running index of the next table row. Each row adds its controls at r and then
            // increments it, and PathRow advances it by ref.
            int r = 0;
            var intro = new Label
            {
                Text = R("FRM_SCHED_NOTE"),
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(noteWrap, 0),
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, UIStyle.S(10)),
            };
            t.Controls.Add(intro, 0, r); t.SetColumnSpan(intro, 3); r++;

            t.Controls.Add(Lbl(R("FRM_SCHED_NAME")), 0, r);
            var namePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // A fixed "DRAVOLIX_" label sits before the box, so the box holds only the rest of the
            // name, which FPSchedule.FullTaskName turns into the task name.
            namePanel.Controls.Add(new Label { Text = "DRAVOLIX_", AutoSize = true, UseMnemonic = false,
                Margin = new Padding(0, UIStyle.S(6), 0, 0) });
            txtName = new TextBox { Width = UIStyle.S(280), BorderStyle = BorderStyle.FixedSingle, Text = R("FRM_SCHED_NAME_DEFAULT"), Margin = new Padding(0, gap / 2, gap, gap / 2) };
            namePanel.Controls.Add(txtName);
            t.Controls.Add(namePanel, 1, r); t.SetColumnSpan(namePanel, 2); r++;

            txtFolder = PathRow(t, ref r, R("FRM_SCHED_FOLDER"), true, null);
            txtLog = PathRow(t, ref r, R("FRM_SCHED_LOG"), false, "txt");

            t.Controls.Add(Lbl(R("FRM_SCHED_OPTIONS")), 0, r);
            var opts = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, Margin = new Padding(0, gap / 2, 0, gap / 2) };
            tips = new ToolTip { AutoPopDelay = 20000 };
            // The ToolTip is not owned by the form's components, so it is disposed explicitly when
            // the form is.
            Disposed += (s, e) => { tips.Dispose(); };
            chkCsv = Chk(R("FRM_SCHED_OPT_CSV"), "CLS_BAT_HLP_20");
            chkFi = Chk(R("FRM_SCHED_OPT_FI"), "CLS_BAT_HLP_21");
            chkEu = Chk(R("FRM_SCHED_OPT_EU"), "CLS_BAT_HLP_19");
            chkNc = Chk(R("FRM_SCHED_OPT_NC"), "CLS_BAT_HLP_06");
            chkEf = Chk(R("FRM_SCHED_OPT_EF"), "CLS_BAT_HLP_36");
            chkPv = Chk(R("FRM_SCHED_OPT_PV"), "CLS_BAT_HLP_37");
            chkSd = Chk(R("FRM_SCHED_OPT_SD"), "CLS_BAT_HLP_38");
            chkMail = Chk(R("FRM_SCHED_OPT_MAIL"), "CLS_BAT_HLP_39");
            // The four-column options table wraps these eight boxes into two rows of four, in this
            // order.
            opts.Controls.AddRange(new Control[] { chkCsv, chkFi, chkEu, chkNc, chkEf, chkPv, chkSd, chkMail });
            t.Controls.Add(opts, 1, r); t.SetColumnSpan(opts, 2); r++;

            txtDiff = PathRow(t, ref r, R("FRM_SCHED_DF"), false, "csv");
            txtReport = PathRow(t, ref r, R("FRM_SCHED_XL"), false, "xlsx");
            txtMacro = PathRow(t, ref r, R("FRM_SCHED_MC"), false, "csv");

            t.Controls.Add(Lbl(R("FRM_SCHED_X")), 0, r);
            txtExclude = new TextBox { Width = UIStyle.S(360), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, gap / 2, gap, gap / 2) };
            UIStyle.SetCueBanner(txtExclude, R("FRM_SCHED_X_CUE"));
            t.Controls.Add(txtExclude, 1, r); r++;

            t.Controls.Add(Lbl(R("FRM_SCHED_WHEN")), 0, r);
            var when = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, gap / 2, 0, 0) };
            rdoDaily = Rdo(R("FRM_SCHED_DAILY"), true);
            rdoWeekly = Rdo(R("FRM_SCHED_WEEKLY"), false);
            rdoMonthly = Rdo(R("FRM_SCHED_MONTHLY"), false);
            // Starts at 02:00 today. Only the hour and minute reach Spec, so the date part never
            // matters.
            dtpTime = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Width = UIStyle.S(80),
                Value = DateTime.Today.AddHours(2),
                Margin = new Padding(UIStyle.S(12), 0, 0, 0),
            };
            when.Controls.AddRange(new Control[]
            {
                rdoDaily, rdoWeekly, rdoMonthly,
                new Label { Text = R("FRM_SCHED_TIME"), AutoSize = true, Margin = new Padding(UIStyle.S(12), UIStyle.S(5), 0, 0) },
                dtpTime,
            });
            t.Controls.Add(when, 1, r); t.SetColumnSpan(when, 2); r++;

            var weekRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, gap / 2) };
            // The resource gives comma-separated day names in DayOfWeek order, starting with
            // Sunday. For any index the list lacks, the first three letters of the enum name are
            // used, so index 0 falls back to "Sun".
            string[] names = R("FRM_SCHED_DAYNAMES").Split(',');
            chkDays = new CheckBox[7];
            for (int d = 0; d < 7; d++)
            {
                chkDays[d] = new CheckBox
                {
                    Text = d < names.Length ? names[d] : ((DayOfWeek)d).ToString().Substring(0, 3),
                    AutoSize = true,
                    UseMnemonic = false,
                    Checked = d == (int)DayOfWeek.Monday,
                    Margin = new Padding(0, 0, UIStyle.S(6), 0),
                };
                weekRow.Controls.Add(chkDays[d]);
            }
            // Limited to 1 through 28, a day that exists in every month.
            numDay = new NumericUpDown { Minimum = 1, Maximum = 28, Value = 1, Width = UIStyle.S(50), Margin = new Padding(UIStyle.S(18), 0, 0, 0) };
            weekRow.Controls.Add(numDay);
            weekRow.Controls.Add(new Label { Text = R("FRM_SCHED_DAYOFMONTH"), AutoSize = true, UseMnemonic = false, Margin = new Padding(UIStyle.S(2), UIStyle.S(4), 0, 0) });
            t.Controls.Add(weekRow, 1, r); t.SetColumnSpan(weekRow, 2); r++;

            t.Controls.Add(Lbl(R("FRM_SCHED_ACCOUNT")), 0, r);
            var account = new Label { Text = userId, AutoSize = true, UseMnemonic = false, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
                Margin = new Padding(0, UIStyle.S(4), 0, UIStyle.S(2)) };
            t.Controls.Add(account, 1, r); t.SetColumnSpan(account, 2); r++;

            var run = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, gap / 2) };
            rdoInteractive = Rdo(R("FRM_SCHED_INTERACTIVE"), true);
            rdoS4U = Rdo(R("FRM_SCHED_S4U"), false);
            run.Controls.Add(rdoInteractive);
            run.Controls.Add(rdoS4U);
            t.Controls.Add(run, 1, r); t.SetColumnSpan(run, 2); r++;

            lblNote = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(noteWrap, 0),
                UseMnemonic = false,
                ForeColor = UIStyle.UnprotectColor,
                Margin = new Padding(0, gap / 2, 0, gap),
            };
            t.Controls.Add(lblNote, 0, r); t.SetColumnSpan(lblNote, 3); r++;

            var previewLabel = Lbl(R("FRM_SCHED_PREVIEW"));
            t.Controls.Add(previewLabel, 0, r); t.SetColumnSpan(previewLabel, 3); r++;
            txtPreview = new TextBox
            {
                ReadOnly = true,
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Width = noteWrap,
                Height = UIStyle.S(40),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = UIStyle.ContentBack,
                Margin = new Padding(0, 0, 0, gap),
            };
            t.Controls.Add(txtPreview, 0, r); t.SetColumnSpan(txtPreview, 3); r++;

            // The register button has no DialogResult. Enter or a click only runs OnRegister, and
            // the dialog closes only when OnRegister sets DialogResult after a successful
            // registration.
            btnOk = new Button { Text = R("FRM_SCHED_REGISTER"), AutoSize = true, MinimumSize = new System.Drawing.Size(UIStyle.S(80), UIStyle.S(28)) };
            var btnCancel = new Button { Text = R("FRM_LEDGER_CANCEL"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new System.Drawing.Size(UIStyle.S(80), UIStyle.S(28)) };
            UIStyle.StyleButton(btnOk, true);
            UIStyle.StyleButton(btnCancel, false);
            btnOk.Click += (s, e) => { OnRegister(); };
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, UIStyle.S(6), 0, 0),
            };
            // With right-to-left flow, the button added first, Cancel, ends up on the far right
            // and Register sits to its left.
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            t.Controls.Add(buttons, 0, r); t.SetColumnSpan(buttons, 3);

            table = t;
            buttonRow = buttons;

            Controls.Add(t);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // Only inputs that feed Options or the notes refresh the view. The name, time, day
            // checkboxes and day of month do not take part in the preview, so they are not wired.
            EventHandler refresh = (s, e) => UpdateView();
            foreach (var box in new[] { txtFolder, txtLog, txtDiff, txtReport, txtMacro, txtExclude }) box.TextChanged += refresh;
            foreach (var c in new[] { chkCsv, chkFi, chkEu, chkEf, chkPv, chkSd, chkNc, chkMail })
                c.CheckedChanged += refresh;
            foreach (var o in new[] { rdoDaily, rdoWeekly, rdoMonthly, rdoInteractive, rdoS4U })
                o.CheckedChanged += refresh;
            // Sets the initial enabled states, notes and preview before the form is shown.
            UpdateView();
        }

        /// <summary>
        /// 表示する画面の作業領域に収める。</summary>
        protected override void OnLoad(EventArgs e)
        {
            // Uses the screen that holds the owner window, or else the one under the mouse cursor.
            var screen = Owner != null ? Screen.FromControl(Owner) : Screen.FromPoint(Cursor.Position);
            FitToWorkArea(screen.WorkingArea);
            base.OnLoad(e);
        }

        /// <summary>作業領域に収まらないときは、ボタン行を下端に固定し、残りを縦スクロールにする。組み替えたときは true を返す。</summary>
        internal bool FitToWorkArea(Rectangle work)
        {
            // Size of the window frame alone: the difference between the window size and its
            // client size.
            var border = SizeFromClientSize(Size.Empty);
            var need = table.GetPreferredSize(Size.Empty);
            // Example: if the table needs 800 pixels, the frame 39 and the work area 700, then 839
            // > 700 and the layout is rebuilt. Otherwise nothing changes and false is returned.
            if (need.Height + border.Height <= work.Height) return false;

            SuspendLayout();
            int gap = UIStyle.S(14);

            // ボタン行を下端に固定し、残りを縦スクロールにする
            table.Controls.Remove(buttonRow);
            // The table must stop filling its parent and sit at the origin, so that the AutoScroll
            // panel can measure it and scroll it.
            table.Dock = DockStyle.None; table.Location = Point.Empty;
            Controls.Remove(table);
            var scroll = new Panel { Dock = DockStyle.Fill };
            scroll.AutoScroll = true;
            scroll.Margin = new Padding(0);
            scroll.Controls.Add(table);

            // The scroll panel is added before buttonRow, so the bottom-docked row takes its space
            // first and the Fill panel gets what is left.
            buttonRow.Dock = DockStyle.Bottom;
            buttonRow.Margin = new Padding(0);
            buttonRow.Padding = new Padding(gap, UIStyle.S(6), gap, gap);

            // AutoSize is turned off so that the explicit ClientSize below is kept instead of
            // being recomputed from the content.
            AutoSize = false;
            Controls.Add(scroll);
            Controls.Add(buttonRow);

            var natural = table.GetPreferredSize(Size.Empty);
            // Adds room for the vertical scroll bar but never exceeds the work area's width minus
            // the frame. Example: a natural width of 620 plus a 17-pixel bar gives 637, if the
            // screen allows it.
            var width = Math.Min(natural.Width + SystemInformation.VerticalScrollBarWidth,
                work.Width - border.Width);
            // The height fills the work area exactly, so the scroll panel gets everything above
            // the button row.
            ClientSize = new Size(width, work.Height - border.Height);

            ResumeLayout(true);
            return true;
        }

        private Label Lbl(string text)
        {
            // Anchored only to the left in its table cell, which keeps the label left-aligned and
            // vertically centred beside taller input controls.
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,     // 左寄せで縦中央
                UseMnemonic = false,
                Margin = new Padding(0, UIStyle.S(4), UIStyle.S(8), UIStyle.S(4)),
            };
        }

        /// <summary>オプションのチェックボックス。説明文があればツールチップに出す。</summary>
        private CheckBox Chk(string text, string helpKey)
        {
            var c = new CheckBox { Text = text, AutoSize = true, UseMnemonic = false,
                Margin = new Padding(0, 0, UIStyle.S(12), UIStyle.S(2)) };
            // A missing or empty help text leaves the box without a tooltip.
            string help = R(helpKey);
            if (!string.IsNullOrEmpty(help)) tips.SetToolTip(c, help.Trim());
            return c;
        }

        private RadioButton Rdo(string text, bool on)
        {
            return new RadioButton
            {
                Text = text,
                Checked = on,
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(0, 0, UIStyle.S(10), UIStyle.S(2)),
            };
        }

        /// <summary>
        /// Adds label, text box and browse button in columns 0, 1 and 2 of the current row, then
        /// moves row on by one. The button's lambda captures this row's box, mode, extension and
        /// label.
        /// </summary>
        private TextBox PathRow(TableLayoutPanel t, ref int row, string label, bool folder, string ext)
        {
            int gap = UIStyle.S(6);
            t.Controls.Add(Lbl(label), 0, row);
            var box = new TextBox { Width = UIStyle.S(360), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, gap / 2, gap, gap / 2) };
            t.Controls.Add(box, 1, row);

            var btn = new Button { Text = R("FRM_LEDGER_GEN_BROWSE"), AutoSize = true, MinimumSize = new System.Drawing.Size(0, UIStyle.S(25)),
                Margin = new Padding(0, UIStyle.S(1), 0, UIStyle.S(1)) };
            UIStyle.StyleButton(btn, false);
            btn.Click += (s, e) => Browse(box, folder, ext, label);
            t.Controls.Add(btn, 2, row);

            row++;
            return box;
        }

        private void Browse(TextBox box, bool folder, string ext, string title)
        {
            if (folder)
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = title;
                    // Preselects the current text only when it is not blank.
                    if (box.Text.Trim() != "") dlg.SelectedPath = box.Text.Trim();
                    if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.SelectedPath;
                }
                return;
            }
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = title;
                // The filter comes from a resource keyed by the upper-cased extension, so "xlsx"
                // reads FRM_SCHED_FILTER_XLSX. The folder case never reaches here, so a null ext
                // is never used.
                dlg.Filter = R("FRM_SCHED_FILTER_" + ext.ToUpperInvariant());
                dlg.DefaultExt = ext;
                // Choosing an existing file does not ask about overwriting.
                dlg.OverwritePrompt = false;
                try
                {
                    string current = box.Text.Trim();
                    if (current != "")
                    {
                        // GetFullPath resolves a relative path against the current directory. It
                        // can throw on bad characters, which the catch below absorbs.
                        dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(current));
                        dlg.FileName = Path.GetFileName(current);
                    }
                }
                catch (Exception) { }   // パスに書けない文字があっても、既定の場所で開く
                if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.FileName;
            }
        }

        private ScheduleOptions Options()
        {
            // Copies the raw, untrimmed texts and flags. Checking and turning them into arguments
            // is left to FPSchedule.
            return new ScheduleOptions
            {
                CheckPath = txtFolder.Text,
                LogPath = txtLog.Text,
                DiffState = txtDiff.Text,
                Report = txtReport.Text,
                MacroList = txtMacro.Text,
                Exclude = txtExclude.Text,
                Csv = chkCsv.Checked,
                FileInfo = chkFi.Checked,
                ExitUnprotected = chkEu.Checked,
                ExtraFormats = chkEf.Checked,
                Purview = chkPv.Checked,
                Secret = chkSd.Checked,
                NoComment = chkNc.Checked,
                Mail = chkMail.Checked,
            };
        }

        private ScheduleSpec Spec(List<string> args)
        {
            // Daily is the fallback whenever neither the weekly nor the monthly option is
            // selected.
            var kind = rdoWeekly.Checked ? ScheduleKind.Weekly : rdoMonthly.Checked ? ScheduleKind.Monthly : ScheduleKind.Daily;
            // Collects the checked indexes as DayOfWeek values, for example Monday and Friday give
            // [Monday, Friday]. They are gathered even when the schedule is not weekly.
            var days = Enumerable.Range(0, 7).Where(d => chkDays[d].Checked).Select(d => (DayOfWeek)d).ToArray();
            return new ScheduleSpec
            {
                TaskName = FPSchedule.FullTaskName(txtName.Text),
                Command = command,
                WorkingDirectory = Path.GetDirectoryName(command),
                Arguments = args,
                Kind = kind,
                Hour = dtpTime.Value.Hour,
                Minute = dtpTime.Value.Minute,
                Days = days,
                DayOfMonth = (int)numDay.Value,
                UserId = userId,
                RunWhenLoggedOff = rdoS4U.Checked,
                Author = userId,
                Description = R("FRM_SCHED_TASK_DESC"),
                Now = DateTime.Now,
            };
        }

        /// <summary>画面の説明を更新し、プレビューを再計算する。</summary>
        private void UpdateView()
        {
            // 曜日は毎週のとき、日は毎月のときだけ有効
            foreach (var c in chkDays) c.Enabled = rdoWeekly.Checked;
            // Mirrors the weekday rule: the day of month can be edited only when the schedule is
            // monthly.
            numDay.Enabled = rdoMonthly.Checked;

            var notes = new List<string>();
            // A missing command adds a note naming only its file name, and the register button is
            // disabled further down.
            if (!File.Exists(command)) notes.Add(string.Format(R("FRM_SCHED_NOTE_NOCMD"), Path.GetFileName(command)));
            notes.Add(R(rdoS4U.Checked ? "FRM_SCHED_NOTE_S4U" : "FRM_SCHED_NOTE_INTERACTIVE"));
            if (chkMail.Checked)
            {
                notes.Add(string.Format(R("FRM_SCHED_NOTE_MAIL"), userId));
                // The extra mail note appears only when mail and running while logged off are both
                // selected.
                if (rdoS4U.Checked) notes.Add(R("FRM_SCHED_NOTE_MAIL_S4U"));
            }
            // Each note becomes a line starting with "・", with lines separated by CRLF.
            lblNote.Text = string.Join("\r\n", notes.Select(n => "・" + n));
            btnOk.Enabled = File.Exists(command);

            var opts = Options();
            // The preview shows the full command line only when ValidateOptions returns null. Any
            // rejection shows the fixed no-preview text instead.
            txtPreview.Text = FPSchedule.ValidateOptions(opts) == null
                ? FPSchedule.CommandLine(command, FPSchedule.BuildArguments(opts))
                : R("FRM_SCHED_PREVIEW_NONE");
        }

        private void Error(string text)
        {
            // Owned by the dialog, so the message stays in front of it and blocks it until
            // dismissed.
            MessageBox.Show(this, text, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void OnRegister()
        {
            // The task name is checked first, and on failure the focus goes back to the name box
            // so it can be corrected.
            if (FPSchedule.ValidateTaskName(txtName.Text) != null)
            {
                Error(R("FRM_SCHED_ERR_TASKNAME"));
                txtName.Focus();
                return;
            }
            var opts = Options();
            string rejected = FPSchedule.ValidateOptions(opts);
            // The rejected value names the resource key; for example, a returned "Log" shows
            // FRM_SCHED_ERR_LOG.
            if (rejected != null) { Error(R("FRM_SCHED_ERR_" + rejected.ToUpperInvariant())); return; }

            var args = FPSchedule.BuildArguments(opts);
            var spec = Spec(args);
            rejected = FPSchedule.ValidateSpec(spec);
            // Only "Days" and "Arguments" have their own messages. Any other value is appended as
            // it is to the generic spec error.
            if (rejected == "Days" || rejected == "Arguments")
            { Error(R("FRM_SCHED_ERR_" + rejected.ToUpperInvariant())); return; }
            if (rejected != null) { Error(R("FRM_SCHED_ERR_SPEC") + " : " + rejected); return; }

            // 検査するフォルダが今は無くても、確認のうえ登録できる。
            bool exists;
            // The path is trimmed before checking. Any exception while checking counts as a
            // missing folder.
            try { exists = Directory.Exists(opts.CheckPath.Trim()); }
            catch (Exception) { exists = false; }
            if (!exists)
            {
                // No is the default button, so pressing Enter cancels the registration.
                if (MessageBox.Show(this, R("FRM_SCHED_WARN_NOFOLDER"), Application.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }

            // The XML is built before the wait cursor is shown and before the existing task is
            // looked up.
            string xml = FPSchedule.BuildXml(spec);
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // 同名の定期オペレーションだけ、確認のうえ上書きできる（他で作ったタスクは上書きしない）
                bool replace = false;
                // A task found but not marked as this program's task is refused. Only one this
                // program created may be replaced, and only after the user agrees.
                var found = TaskRegistrar.Find(spec.TaskName);
                if (found == TaskPresence.Other)
                {
                    Error(string.Format(R("FRM_SCHED_ERR_OTHERTASK"), spec.TaskName));
                    // Returning inside try still runs the finally block, so the cursor is reset on
                    // every exit path.
                    return;
                }
                if (found == TaskPresence.Dravolix)
                {
                    if (MessageBox.Show(this, string.Format(R("FRM_SCHED_ASK_OVERWRITE"), spec.TaskName),
                            Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    replace = true;
                }

                // replace is true only after the user has agreed to overwrite this program's own
                // task.
                TaskRegistrar.Register(spec, xml, replace);
            }
            catch (Exception ex)
            {
                // Exceptions from Find as well as from Register end up here. With the logged-off
                // mode selected, an extra hint is appended.
                Error(R("FRM_SCHED_ERR_REGISTER") + "\r\n\r\n" + ex.Message
                    + (spec.RunWhenLoggedOff ? "\r\n\r\n" + R("FRM_SCHED_ERR_REGISTER_S4U") : ""));
                return;
            }
            finally { Cursor.Current = Cursors.Default; }

            // The date is formatted with the invariant culture, so the slash and colon separators
            // do not change with the user's locale.
            MessageBox.Show(this, string.Format(R("FRM_SCHED_DONE"), spec.TaskName,
                    FPSchedule.StartBoundary(spec.Now, spec.Hour, spec.Minute).ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
                Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult closes the modal dialog and reports success to the caller.
            DialogResult = DialogResult.OK;
        }
    }
}
