/*
 * The settings read from config.xml beside the executable. Each setting is a child element of the
 * root named like the field; an absent file or element keeps the default. The same file holds the
 * <Mail> element that FPMail reads.
 */
using System;
using System.IO;
using System.Xml;

namespace FilePw
{
	internal sealed class ConfigValues
	{
		public bool BackupMode = false;
		public bool UseFastCheck = true;
		public int BatchIntervalTime = 0;
		public bool LogEnabled = true;
		public bool LogMask = false;
		public bool LogPassword = false;
		public bool PurviewCheck = false;
		public string SMode = null;
		/// <summary>
		/// Milliseconds an Office open may take before its timer ends it.
		/// </summary>
		public int WaitTime = 60000;
	}

	internal static class GConVal
	{
		public static ConfigValues conVal;
	}

	internal static class DRAVOLIXConfig
	{
		public static string ConfigFilePath
		{
			get { return Path.Combine(Alsarex.Shared.AppEnvironment.ExecutableDirectory, "config.xml"); }
		}

		/// <summary>
		/// Reads the file into GConVal.conVal; a missing or unreadable file leaves the defaults.
		/// </summary>
		public static ConfigValues Load(string path)
		{
			ConfigValues c = new ConfigValues();
			try
			{
				if (File.Exists(path))
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(path);
					foreach (var f in typeof(ConfigValues).GetFields())
					{
						XmlNode n = doc.DocumentElement.SelectSingleNode(f.Name);
						if (n != null)
							f.SetValue(c, f.FieldType == typeof(string) ? n.InnerText
								: Convert.ChangeType(n.InnerText.Trim(), f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
					}
				}
			}
			catch (Exception e)
			{
				FPOther.DebugLog(e.HResult, "DRAVOLIXConfig/Load: " + e.Message);
			}
			GConVal.conVal = c;
			return c;
		}
	}
}
