/*
 * Registration dialog. On load it replaces the designer captions with localized text and closes at
 * once if the shared license values already report valid. Otherwise the typed key, at most 128
 * characters, goes to WriteLic, and each returned status shows a matching localized message. Only
 * VALID closes with DialogResult.OK, and Cancel shows a notice and closes with
 * DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;
using PIDCore;
using MultiCommon;

namespace PID.Win
{
	public class PIDWin_RegForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox KeyValue;
		private System.Windows.Forms.Button RegButton;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Label MessageLabel;

		public PIDWin_RegForm()
		{
			InitializeComponent();
		}

		private void RegistrationPIDForm_Load(object sender, System.EventArgs e)
		{
			// Resources
			this.Text = CultureControl.GetResString("FRM_REG_TTL");
			MessageLabel.Text = CultureControl.GetResString("FRM_REG_LBL_MSG");
			RegButton.Text = CultureControl.GetResString("FRM_REG_BTN_REG");
			buttonCancel.Text = CultureControl.GetResString("FRM_REG_BTN_CAN");

			// Check License 
			if (GlobalPIDValues.pidValues.IsValid == true)
			{
				// Alread registered
				this.ShowResMessage("FRM_REG_MSG_ARDY", MessageBoxIcon.Information);
				// Closing from Load ends the dialog before the user can act; DialogResult was
				// never set to OK, so a caller waiting for OK sees no new registration.
				this.Close();
			}
		}

		private void RegButton_Click(object sender, System.EventArgs e)
		{
			// WriteLic takes the typed key and returns a status; every status except VALID leaves
			// the dialog open so the user can correct the key and try again.
			switch (PIDCore.PIDCore.WriteLic(KeyValue.Text))
			{
				case LIC_STATUS.INVALID_KEY:
					this.ShowResMessage("FRM_REG_ERR_INV", MessageBoxIcon.Stop);
					break;
				case LIC_STATUS.NOT_REGIST:
					this.ShowResMessage("FRM_REG_ERR_FAIL", MessageBoxIcon.Warning);
					break;
				case LIC_STATUS.VALID:
					this.ShowResMessage("FRM_REG_SCC", MessageBoxIcon.Information);
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;
				case LIC_STATUS.EXPIRED:
					this.ShowResMessage("FRM_REG_ERR_EXP", MessageBoxIcon.Stop);
					break;
				default:
					this.ShowResMessage("FRM_REG_ERR_INV", MessageBoxIcon.Stop);
					break;
			}

		}

		/// <summary>
		/// ControlBox is false, so this button or Escape, which runs it through CancelButton, is
		/// the only way to leave without registering.
		/// </summary>
		private void CancelButton_Click(object sender, System.EventArgs e)
		{
			this.ShowResMessage("FRM_REG_REG_CAN", MessageBoxIcon.Warning);
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void ShowResMessage(string resId, MessageBoxIcon icon)
		{
			MessageBox.Show(this, CultureControl.GetResString(resId), Application.ProductName, MessageBoxButtons.OK, icon);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.KeyValue = new System.Windows.Forms.TextBox();
			this.RegButton = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.MessageLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// KeyValue
			// 
			this.KeyValue.Location = new System.Drawing.Point(14, 44);
			this.KeyValue.MaxLength = 128;
			this.KeyValue.Name = "KeyValue";
			this.KeyValue.Size = new System.Drawing.Size(343, 19);
			this.KeyValue.TabIndex = 0;
			// 
			// RegButton
			// 
			this.RegButton.Location = new System.Drawing.Point(73, 89);
			this.RegButton.Name = "RegButton";
			this.RegButton.Size = new System.Drawing.Size(75, 23);
			this.RegButton.TabIndex = 5;
			this.RegButton.Text = "OK";
			this.RegButton.UseVisualStyleBackColor = true;
			this.RegButton.Click += new System.EventHandler(this.RegButton_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(226, 89);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// MessageLabel
			// 
			this.MessageLabel.AutoSize = true;
			this.MessageLabel.Location = new System.Drawing.Point(14, 13);
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Size = new System.Drawing.Size(35, 12);
			this.MessageLabel.TabIndex = 7;
			this.MessageLabel.Text = "label1";
			// 
			// RegistrationPIDForm
			// 
			this.CancelButton = this.buttonCancel;
			this.AcceptButton = this.RegButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(369, 129);
			this.ControlBox = false;
			this.Controls.Add(this.MessageLabel);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.RegButton);
			this.Controls.Add(this.KeyValue);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RegistrationPIDForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Registration of a License";
			this.Load += new System.EventHandler(this.RegistrationPIDForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
