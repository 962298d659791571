/*
 * Shared look of the dialogs: DPI scaling, the UI font, the colours and the button style.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FilePw
{
	internal static class UIStyle
	{
		public static readonly Color WindowBack = SystemColors.Control;
		public static readonly Color ContentBack = SystemColors.Window;
		public static readonly Color UnprotectColor = Color.Firebrick;
		public static readonly Color OtherColor = SystemColors.GrayText;

		private static float scale = 0;

		/// <summary>
		/// Scales a size given for 96 dpi to the screen's dpi.
		/// </summary>
		public static int S(int px)
		{
			if (scale == 0)
			{
				try
				{
					using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
				}
				catch (Exception)
				{
					scale = 1;
				}
			}
			return (int)Math.Round(px * scale);
		}

		/// <summary>
		/// The system's message font at the given size, or null when there is none.
		/// </summary>
		public static Font GetUIFont(float size)
		{
			try
			{
				return new Font(SystemFonts.MessageBoxFont.FontFamily, size);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static void StyleButton(Button b, bool primary)
		{
			b.FlatStyle = FlatStyle.System;
			if (primary) b.Font = new Font(b.Font, FontStyle.Bold);
		}

		private const int EM_SETCUEBANNER = 0x1501;

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

		/// <summary>
		/// Grey hint text shown while the box is empty; where user32 is missing there is none.
		/// </summary>
		public static void SetCueBanner(TextBox box, string text)
		{
			try
			{
				SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
			}
			catch (Exception)
			{
			}
		}
	}
}
