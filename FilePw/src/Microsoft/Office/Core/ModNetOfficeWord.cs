// The Office declarations that ModNetOfficeCopy.cs does not hold: the Word namespace, the
// PowerPoint Application, Presentation and Collection, and the Excel Workbook coclass interface,
// with only the members that the program calls. They are dispatch-only interfaces: each call goes
// through IDispatch by member name, so no vtable slots have to be counted.

namespace Microsoft.Office.Interop.Word
{
	/// <summary>
	/// Word application (_Application); created from CLSID 000209FF-0000-0000-C000-000000000046.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("00020970-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Application
	{
		string Name { get; }
		bool Visible { get; set; }
		Microsoft.Office.Core.MsoAutomationSecurity AutomationSecurity { set; }
		WdAlertLevel DisplayAlerts { set; }
		Microsoft.Office.Core.MsoFileValidationMode FileValidation { set; }
		Microsoft.Office.Core.MsoFeatureInstall FeatureInstall { set; }
		bool ScreenUpdating { set; }
		Options Options { get; }
		WdWindowState WindowState { set; }
		Documents Documents { get; }
		void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
	}

	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002096C-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Documents
	{
		int Count { get; }
		Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
			ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
			ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
			ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform);
	}

	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("0002096B-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Document
	{
		string Password { set; }
		void Save();
		void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
	}

	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("000209B7-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Options
	{
		bool AllowReadingMode { set; }
	}

	public enum WdAlertLevel
	{
		wdAlertsNone = 0,
	}

	public enum WdWindowState
	{
		wdWindowStateMinimize = 2,
	}

	public enum WdSaveOptions
	{
		wdDoNotSaveChanges = 0,
	}
}

namespace Microsoft.Office.Interop.PowerPoint
{
	/// <summary>
	/// PowerPoint application (_Application); created from CLSID
	/// 91493441-5A91-11CF-8700-00AA0060263B.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("91493442-5A91-11CF-8700-00AA0060263B")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Application
	{
		string Name { get; }
		Microsoft.Office.Core.MsoAutomationSecurity AutomationSecurity { set; }
		PpAlertLevel DisplayAlerts { set; }
		Microsoft.Office.Core.MsoFeatureInstall FeatureInstall { set; }
		Microsoft.Office.Core.MsoFileValidationMode FileValidation { set; }
		Presentations Presentations { get; }
		void Quit();
	}

	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("9149349D-5A91-11CF-8700-00AA0060263B")]
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Presentation
	{
		string Password { set; }
		void Save();
		void Close();
	}

	/// <summary>
	/// Base of the PowerPoint collections; Presentations redeclares the slots it uses.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("91493450-5A91-11CF-8700-00AA0060263B")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Collection : System.Collections.IEnumerable
	{
	}
}

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// The workbook that Workbooks.Open returns; its members are those of _Workbook.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("00020819-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Workbook : _Workbook
	{
	}
}
