/*
 * Maps the shared license status to a localized message box. An expired license gets a warning,
 * and a machine or user mismatch gets a three-line stop message with its own caption. A valid or
 * absent license shows nothing, and any other status falls through to a generic invalid-license
 * stop message.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using PIDCore;
using MultiCommon;

namespace PID.Win
{
	public class PIDWin
	{
		// License check
		public static void ShowLicenseMessageWin()
		{
			// Reads the status already held in the shared values; nothing is rechecked here, so
			// the message reflects whatever last assigned it.
			switch (GlobalPIDValues.pidValues.LicenceStatus)
			{
				case LIC_STATUS.EXPIRED:
					MessageBox.Show(CultureControl.GetResString("CLS_PWN_ERR_EXP"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					break;
				case LIC_STATUS.INVALID_MACHINE:
					MessageBox.Show(
						CultureControl.GetResString("CLS_PWN_ERR_MCN001") + Environment.NewLine +
						CultureControl.GetResString("CLS_PWN_ERR_MCN002") + Environment.NewLine +
						CultureControl.GetResString("CLS_PWN_ERR_MCN003") + Environment.NewLine,
						CultureControl.GetResString("CLS_PWN_ERR_MCN_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Stop);
					break;
				case LIC_STATUS.INVALID_USER:
					MessageBox.Show(
						CultureControl.GetResString("CLS_PWN_ERR_ACC001") + Environment.NewLine +
						CultureControl.GetResString("CLS_PWN_ERR_ACC002") + Environment.NewLine +
						CultureControl.GetResString("CLS_PWN_ERR_ACC003") + Environment.NewLine,
						CultureControl.GetResString("CLS_PWN_ERR_ACC_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Stop);
					break;
				case LIC_STATUS.VALID:
				case LIC_STATUS.NOT_EXIST:
					// Do nothing here
					break;
				default:
					MessageBox.Show(CultureControl.GetResString("CLS_PWN_ERR_INV"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
					break;
			}

		}

	}
}
