/*
 * Asks the user to confirm removal of the registered license, deletes it and clears the shared
 * license values. Returns true only when deletion succeeded; it returns false when nothing is
 * registered, the user cancels or DeleteLic fails.
 */
using System.Windows.Forms;
using PIDCore;
using MultiCommon;

namespace PID.Win
{
	public class PIDWin_UnRegDialog
	{
		// UnRegister Dialog Process
		public static bool UnRegPID(Form ownerform)
		{
			bool reuleVal = false;

			// Licensd already registered?
			if (!GlobalPIDValues.pidValues.IsValid)
			{
				MessageBox.Show(ownerform, CultureControl.GetResString("CLS_PWN_ERR_NOTREG"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return reuleVal;
			}

			// Show Information
			if (MessageBox.Show(ownerform, CultureControl.GetResString("CLS_PWN_ERR_UNREG"), Application.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
			{
				// Delete File
				if (PIDCore.PIDCore.DeleteLic() == true)
				{
					MessageBox.Show(ownerform, CultureControl.GetResString("CLS_PWN_ERR_UNREG_SCC"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
					// Clearing the in-memory values after the delete keeps them from still
					// describing the removed license.
					GlobalPIDValues.pidValues.ResetPIDValues();
					reuleVal = true;
				}
			}

			return reuleVal;
		}
	}
}
