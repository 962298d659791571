/*
 * Kind names and the extension map that route each file to its engine.
 */
using System.Collections.Generic;
using System.IO;

namespace FilePw
{
	internal static class DRAVOLIXPrm
	{
		public const string XL_ENG = "EXCEL";
		public const string WD_ENG = "WORD";
		public const string PW_ENG = "PPOINT";
		public const string PD_ENG = "PDF";
		public const string ZP_ENG = "ZIP";

		public const int DEB_LEVEL_0 = 0;

		static readonly Dictionary<string, string> baseData = new Dictionary<string, string>
		{
			{ "XLS", XL_ENG }, { "XLSX", XL_ENG }, { "XLSM", XL_ENG }, { "XLSB", XL_ENG },
			{ "XLT", XL_ENG }, { "XLTX", XL_ENG }, { "XLTM", XL_ENG }, { "XLAM", XL_ENG },
			{ "DOC", WD_ENG }, { "DOCX", WD_ENG }, { "DOCM", WD_ENG },
			{ "DOT", WD_ENG }, { "DOTX", WD_ENG }, { "DOTM", WD_ENG },
			{ "PPT", PW_ENG }, { "PPTX", PW_ENG }, { "PPTM", PW_ENG }, { "POT", PW_ENG }, { "POTX", PW_ENG },
			{ "POTM", PW_ENG }, { "PPS", PW_ENG }, { "PPSX", PW_ENG }, { "PPSM", PW_ENG },
			{ "PDF", PD_ENG },
			{ "ZIP", ZP_ENG },
		};

		static readonly Dictionary<string, string> extraData = new Dictionary<string, string>(baseData)
		{
			{ "7Z", FormatCheck.KIND_7Z },
			{ "RAR", FormatCheck.KIND_RAR },
			{ "ODT", FormatCheck.KIND_ODF }, { "ODS", FormatCheck.KIND_ODF }, { "ODP", FormatCheck.KIND_ODF }, { "ODG", FormatCheck.KIND_ODF },
		};

		/// <summary>
		/// Upper-case extension without the dot to kind; the 7z, RAR and ODF kinds only with /ef.
		/// </summary>
		public static Dictionary<string, string> extData
		{
			get { return FPBatch.ArgExtraFormats ? extraData : baseData; }
		}

		/// <summary>
		/// Kinds that are only checked by their headers: no password can be set or changed.
		/// </summary>
		public static bool IsCheckOnly(string fileName)
		{
			string ext = Path.GetExtension(fileName);
			string kind;
			return ext.Length > 1 && extData.TryGetValue(ext.Substring(1).ToUpper(), out kind) && FormatCheck.IsKind(kind);
		}
	}

	internal static class FPProgRes
	{
		/// <summary>
		/// Edition number of the free edition, compared with GlobalPIDValues.pidValues.Edition.
		/// </summary>
		public const int PRODUCT_FPSLITE = 1;
	}
}
