/*
 * Two modal dialogs. MasterPwDialog.Ask shows a prompt over a masked text box and returns the
 * typed text, or null. LedgerGenDialog collects a ledger file path, a password length, character
 * classes and an optional master password. Editing the path re-checks whether the file already
 * holds data, which switches the note under the master fields and decides which master-password
 * checks OnOk applies. Only when every check passes and PasswordLedger.OpenForAppend succeeds does
 * OnOk set Ledger and close with OK. After that the caller reads Ledger, GenLength and GenClasses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;

using MultiCommon;

namespace FilePw {
  // パスワードを1つだけ尋ねる小さな入力ダイアログ
  internal sealed class MasterPwDialog : Form {

    private readonly TextBox box;

    private MasterPwDialog(string prompt) {
      Text = Application.ProductName;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      AutoScaleMode = AutoScaleMode.None;
      Font uiFont = UIStyle.GetUIFont(9F);
      if (uiFont != null) Font = uiFont;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      BackColor = UIStyle.WindowBack;

      TableLayoutPanel panel = new TableLayoutPanel {
        AutoSize = true,
        ColumnCount = 1,
        Padding = new Padding(UIStyle.S(14)),
        Dock = DockStyle.Fill
      };
      panel.Controls.Add(new Label {
        Text = prompt, AutoSize = true,
        MaximumSize = new Size(UIStyle.S(420), 0),
        UseMnemonic = false,
        Margin = new Padding(0, 0, 0, UIStyle.S(8))
      });
      box = new TextBox { UseSystemPasswordChar = true, Width = UIStyle.S(320) };
      box.BorderStyle = BorderStyle.FixedSingle;
      panel.Controls.Add(box);
      // This button closes the dialog as soon as it is clicked, because it has DialogResult.OK and
      // the dialog does no validation.
      Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK,
        AutoSize = true, MinimumSize = new Size(UIStyle.S(80), UIStyle.S(28)) };
      Button cancel = new Button { Text = CultureControl.GetResString("FRM_LEDGER_CANCEL"),
        DialogResult = DialogResult.Cancel, AutoSize = true,
        MinimumSize = new Size(UIStyle.S(80), UIStyle.S(28)) };
      UIStyle.StyleButton(ok, true);
      UIStyle.StyleButton(cancel, false);
      FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true,
        FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
        Margin = new Padding(0, UIStyle.S(12), 0, 0) };
      // With RightToLeft flow, the first control added sits at the right, so Cancel ends up
      // rightmost and OK to its left.
      row.Controls.Add(cancel);
      row.Controls.Add(ok);
      panel.Controls.Add(row);
      Controls.Add(panel);
      AcceptButton = ok;
      CancelButton = cancel;
    }

    public static string Ask(IWin32Window owner, string prompt) {
      using (MasterPwDialog dlg = new MasterPwDialog(prompt)) {
        // Cancelling and pressing OK on an empty box both give null, so callers get the same value
        // for either. The text is read while the using block still holds the form.
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.box.Text == "") return null;
        return dlg.box.Text;
      }
    }
  }

  // パスワード台帳の生成設定を尋ねるダイアログ。OKで台帳を開いて確定する
  internal sealed class LedgerGenDialog : Form {

    private readonly TextBox txtPath, txtMaster, txtMaster2;
    private readonly NumericUpDown numLength;
    private readonly CheckBox chkU, chkL, chkD, chkS;
    private readonly Label lblMasterNote;

    public PasswordLedger Ledger { get; private set; }
    /// <summary>
    /// The cast fits because numLength is limited to the range 8 to 64.
    /// </summary>
    public int GenLength { get { return (int)numLength.Value; } }
    /// <summary>
    /// Letters are joined in the fixed order U, L, D, S, so checking upper case and digits gives
    /// "UD". When no box is checked the result is empty, and OnOk rejects that.
    /// </summary>
    public string GenClasses {
      get { return (chkU.Checked ? "U" : "") + (chkL.Checked ? "L" : "")
                   + (chkD.Checked ? "D" : "") + (chkS.Checked ? "S" : ""); }
    }

    private static string R(string key) { return CultureControl.GetResString(key); }

    public LedgerGenDialog(string path, int length, string classes) {
      Text = R("FRM_LEDGER_GEN_TITLE");
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      AutoScaleMode = AutoScaleMode.None;
      Font uiFont = UIStyle.GetUIFont(9F);
      if (uiFont != null) Font = uiFont;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      BackColor = UIStyle.WindowBack;

      int gap = UIStyle.S(6);
      TableLayoutPanel t = new TableLayoutPanel {
        AutoSize = true, ColumnCount = 3,
        Padding = new Padding(UIStyle.S(14)), Dock = DockStyle.Fill
      };
      t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

      Label note = new Label {
        Text = R("FRM_LEDGER_GEN_NOTE"), AutoSize = true,
        MaximumSize = new Size(UIStyle.S(520), 0), UseMnemonic = false,
        Margin = new Padding(0, 0, 0, UIStyle.S(10))
      };
      t.Controls.Add(note, 0, 0);
      t.SetColumnSpan(note, 3);

      t.Controls.Add(Lbl(R("FRM_LEDGER_GEN_FILE")), 0, 1);
      txtPath = new TextBox { Width = UIStyle.S(320), Text = path ?? "" };
      txtPath.BorderStyle = BorderStyle.FixedSingle;
      txtPath.Margin = new Padding(0, gap / 2, gap, gap / 2);
      // The note is rebuilt on every keystroke, so each edit checks the file system again.
      txtPath.TextChanged += (s, e) => UpdateMasterNote();
      t.Controls.Add(txtPath, 1, 1);
      Button browse = new Button { Text = R("FRM_LEDGER_GEN_BROWSE"), AutoSize = true,
        MinimumSize = new Size(0, UIStyle.S(26)) };
      UIStyle.StyleButton(browse, false);
      browse.Click += delegate { Browse(); };
      t.Controls.Add(browse, 2, 1);

      t.Controls.Add(Lbl(R("FRM_LEDGER_GEN_LENGTH")), 0, 2);
      // The initializer sets Minimum and Maximum before Value, and the value is clamped first,
      // because a Value outside the range would throw. For example, length 100 becomes 64 and
      // length 4 becomes 8.
      numLength = new NumericUpDown {
        Minimum = 8, Maximum = 64, Value = Math.Max(8, Math.Min(64, length)),
        Width = UIStyle.S(70), Margin = new Padding(0, gap / 2, gap, gap / 2)
      };
      t.Controls.Add(numLength, 1, 2);

      t.Controls.Add(Lbl(R("FRM_LEDGER_GEN_CLASSES")), 0, 3);
      FlowLayoutPanel classRow = new FlowLayoutPanel {
        AutoSize = true, WrapContents = true,
        Margin = new Padding(0, gap / 2, 0, gap / 2)
      };
      // classes must not be null. A box is checked when its letter appears anywhere in the string,
      // so "DU" and "UD" check the same boxes.
      chkU = Chk(R("FRM_LEDGER_GEN_U"), classes.Contains("U"));
      chkL = Chk(R("FRM_LEDGER_GEN_L"), classes.Contains("L"));
      chkD = Chk(R("FRM_LEDGER_GEN_D"), classes.Contains("D"));
      chkS = Chk(R("FRM_LEDGER_GEN_S"), classes.Contains("S"));
      classRow.Controls.AddRange(new Control[] { chkU, chkL, chkD, chkS });
      t.Controls.Add(classRow, 1, 3);
      t.SetColumnSpan(classRow, 2);

      t.Controls.Add(Lbl(R("FRM_LEDGER_GEN_MASTER")), 0, 4);
      txtMaster = new TextBox { UseSystemPasswordChar = true, Width = UIStyle.S(220) };
      txtMaster.BorderStyle = BorderStyle.FixedSingle;
      txtMaster.Margin = new Padding(0, gap / 2, gap, gap / 2);
      t.Controls.Add(txtMaster, 1, 4);
      t.Controls.Add(Lbl(R("FRM_LEDGER_GEN_MASTER2")), 0, 5);
      txtMaster2 = new TextBox { UseSystemPasswordChar = true, Width = UIStyle.S(220) };
      txtMaster2.BorderStyle = BorderStyle.FixedSingle;
      txtMaster2.Margin = new Padding(0, gap / 2, gap, gap / 2);
      t.Controls.Add(txtMaster2, 1, 5);
      lblMasterNote = new Label {
        AutoSize = true, MaximumSize = new Size(UIStyle.S(520), 0), UseMnemonic = false,
        ForeColor = UIStyle.OtherColor, Margin = new Padding(0, gap / 2, 0, 0)
      };
      t.Controls.Add(lblMasterNote, 0, 6);
      t.SetColumnSpan(lblMasterNote, 3);

      // OK has no DialogResult, so a click runs OnOk and the dialog stays open until OnOk sets
      // DialogResult after a success.
      Button ok = new Button { Text = "OK", AutoSize = true,
        MinimumSize = new Size(UIStyle.S(80), UIStyle.S(28)) };
      Button cancel = new Button { Text = R("FRM_LEDGER_CANCEL"),
        DialogResult = DialogResult.Cancel, AutoSize = true,
        MinimumSize = new Size(UIStyle.S(80), UIStyle.S(28)) };
      UIStyle.StyleButton(ok, true);
      UIStyle.StyleButton(cancel, false);
      ok.Click += delegate { OnOk(); };
      FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true,
        FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
        Margin = new Padding(0, UIStyle.S(12), 0, 0) };
      row.Controls.Add(cancel);
      row.Controls.Add(ok);
      t.Controls.Add(row, 0, 7);
      t.SetColumnSpan(row, 3);

      Controls.Add(t);
      AcceptButton = ok;
      CancelButton = cancel;
      // This call makes the note match the path passed in before the user types anything.
      UpdateMasterNote();
    }

    private Label Lbl(string text) {
      return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
        UseMnemonic = false, Margin = new Padding(0, UIStyle.S(4), UIStyle.S(8), UIStyle.S(4)) };
    }

    private CheckBox Chk(string text, bool on) {
      CheckBox c = new CheckBox { Text = text, Checked = on, AutoSize = true };
      c.UseMnemonic = false;
      c.Margin = new Padding(0, 0, UIStyle.S(12), 0);
      return c;
    }

    /// <summary>
    /// A file counts as an existing ledger only if it exists and has a length above zero, so an
    /// empty file is treated as new. A malformed path that makes the check throw also counts as not
    /// existing.
    /// </summary>
    private bool IsExistingLedger() {
      string p = txtPath.Text.Trim();
      try { return p != "" && File.Exists(p) && new FileInfo(p).Length > 0; }
      catch (Exception) { return false; }
    }

    private void UpdateMasterNote() {
      lblMasterNote.Text = R(IsExistingLedger()
        ? "FRM_LEDGER_GEN_MASTER_EXISTING" : "FRM_LEDGER_GEN_MASTER_NEW");
    }

    private void Browse() {
      using (SaveFileDialog dlg = new SaveFileDialog()) {
        dlg.Title = R("FRM_LEDGER_GEN_FILE");
        dlg.Filter = R("FRM_LEDGER_FILTER");
        dlg.DefaultExt = "fpcpw";
        // Choosing a file that already exists is expected here, because an existing ledger is
        // opened for appending, so no overwrite prompt is shown.
        dlg.OverwritePrompt = false;
        // GetFullPath can throw on a malformed path. The error is swallowed and the dialog then
        // opens without a starting folder or name.
        try {
          string cur = txtPath.Text.Trim();
          if (cur != "") {
            dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(cur));
            dlg.FileName = Path.GetFileName(cur);
          }
        } catch (Exception) {}
        if (dlg.ShowDialog(this) == DialogResult.OK) txtPath.Text = dlg.FileName;
      }
    }

    private void Error(string text) {
      MessageBox.Show(this, text, Application.ProductName,
        MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Checks run in a fixed order: a usable path, at least one character class, the format of an
    /// existing file, then the master password rules. The first failure shows an error and leaves
    /// the dialog open.
    /// </summary>
    private void OnOk() {
      string path = txtPath.Text.Trim();
      string full = null;
      // An empty path or one GetFullPath rejects leaves full null, and that is reported as a
      // missing file.
      try { if (path != "") full = Path.GetFullPath(path); }
      catch (Exception) {}
      if (full == null) { Error(R("FRM_LEDGER_GEN_NOFILE")); return; }
      if (GenClasses == "") { Error(R("FRM_LEDGER_GEN_NOCLASS")); return; }
      bool existing = IsExistingLedger();
      if (existing && !PasswordLedger.LooksLikeLedger(full)) {
        Error(R("CLS_LEDGER_ERR_FORMAT")); return;
      }
      string masterPw = txtMaster.Text;
      // Length and confirmation checks apply only to a new ledger. For an existing one the second
      // field is ignored and the first is passed on unchanged.
      if (!existing && masterPw != "") {
        if (masterPw.Length < 8) { Error(R("CLS_LEDGER_ERR_MASTER_SHORT")); return; }
        if (masterPw != txtMaster2.Text) { Error(R("FRM_LEDGER_GEN_MASTER_MISMATCH")); return; }
      }
      // Creating a ledger with no master password needs the user's explicit consent. Choosing
      // Cancel puts the focus back on the master field and keeps the dialog open.
      if (!existing && masterPw == "") {
        if (MessageBox.Show(this, R("FRM_LEDGER_WARN_NO_MASTER"), Application.ProductName,
              MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1)
            != DialogResult.OK) { txtMaster.Focus(); return; }
      }
      Cursor.Current = Cursors.WaitCursor;
      string err;
      PasswordLedger led;
      // An empty master password is passed as null. The finally block restores the cursor even if
      // OpenForAppend throws.
      try { led = PasswordLedger.OpenForAppend(full, masterPw == "" ? null : masterPw, out err); }
      finally { Cursor.Current = Cursors.Default; }
      // On failure err holds a resource key, and R turns it into the shown message.
      if (led == null) { Error(R(err)); return; }
      // Ledger is set before DialogResult, so it is ready when ShowDialog returns OK.
      Ledger = led;
      DialogResult = DialogResult.OK;
    }
  }
}
