//--------------------------------------------------------------------------------------
// ModNetOffice. Automation by Office Library. Light weight library to use for Office 
//--------------------------------------------------------------------------------------

// Disable lint
// ReSharper disable All
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
	/// <summary>
	/// Macro-security levels with the exact integers the Office server expects, since only the
	/// number crosses COM. The TypeIdentifier scope and name make this enum type-equivalent to any
	/// other definition carrying the same pair.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifierAttribute("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoAutomationSecurity")]
    public enum MsoAutomationSecurity
    {

		// Summary:
		//     MsoAutomationSecurityLow.
		msoAutomationSecurityLow = 1,
		//
		// Summary:
		//     msoAutomationSecurityByUI.
		msoAutomationSecurityByUI = 2,
		//
		// Summary:
		//     msoAutomationSecurityForceDisable.
		msoAutomationSecurityForceDisable = 3,
	}

	/// <summary>
	/// Values for _Application.FeatureInstall below; keep the integers as shown, because the server
	/// receives only the number.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifierAttribute("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoFeatureInstall")]
	public enum MsoFeatureInstall
	{
		//
		// Summary:
		//     msoFeatureInstallNone.
		msoFeatureInstallNone = 0,
		//
		// Summary:
		//     msoFeatureInstallOnDemand.
		msoFeatureInstallOnDemand = 1,
		//
		// Summary:
		//     msoFeatureInstallOnDemandWithUI.
		msoFeatureInstallOnDemandWithUI = 2,
	}

	/// <summary>
	/// File-validation modes; as with the other enums here, renaming a member is harmless but
	/// renumbering changes what the server receives.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifierAttribute("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoFileValidationMode")]
	public enum MsoFileValidationMode
	{
		//
		// Summary:
		//     msoFileValidationDefault.
		msoFileValidationDefault = 0,
		//
		// Summary:
		//     msoFileValidationSkip.
		msoFileValidationSkip = 1,
	}

    /// <summary>
    /// Tri-state flags used by the PowerPoint Open defaults below. msoTrue is -1, the all-bits-set
    /// value COM uses for true, while msoCTrue holds 1, so the two are distinct integers and not
    /// interchangeable.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {

		// Summary:
		//     True.
		msoTrue = -1,
		//
		// Summary:
		//     False.
		msoFalse = 0,
		//
		// Summary:
		//     True.
		msoCTrue = 1,
		//
		// Summary:
		//     Toggle.
		msoTriStateToggle = -3,
		//
		// Summary:
		//     Mixed.
		msoTriStateMixed = -2,
	}
}

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// Excel workbook collection bound through its interface GUID; ComImport with TypeIdentifier
	/// lets the runtime treat this declaration as equivalent to any other with the same GUID. Only
	/// the members below are callable, and their vtable positions come from the gap placeholders,
	/// not from how many members are declared. Deriving from IEnumerable lets callers iterate the
	/// open workbooks with foreach.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Reflection.DefaultMemberAttribute("_Default")]
	[System.Runtime.InteropServices.Guid("000208DB-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Workbooks : System.Collections.IEnumerable
	{
		/// <summary>
		/// A SpecialName method named _VtblGap&lt;n&gt;_&lt;count&gt; is read by the runtime as
		/// count skipped slots; skipping 4 here makes Close the fifth slot counted from the first
		/// declared member.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap1_4();

		/// <summary>
		/// LCIDConversion(0) makes the unmanaged call take a locale ID as its first and only
		/// argument, filled from the calling thread's culture, even though Close has no managed
		/// arguments.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(277)]
		[System.Runtime.InteropServices.LCIDConversionAttribute(0)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Close();

		/// <summary>
		/// Skips 7 more: 4 skipped, plus Close, plus 7 puts Open at slot 13.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap2_7();

		/// <summary>
		/// LCIDConversion(15) appends the locale ID after all 15 declared parameters, Filename at
		/// index 0 through CorruptLoad at 14. Each object parameter is Optional and marshaled as a
		/// VARIANT, so a C# caller may omit it. An omitted argument is sent as Type.Missing, and
		/// the server applies its own default.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(1923)]
		[System.Runtime.InteropServices.LCIDConversionAttribute(15)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		Microsoft.Office.Interop.Excel.Workbook Open(
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Filename,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object UpdateLinks,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object ReadOnly,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Format,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Password,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object WriteResPassword,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object IgnoreReadOnlyRecommended,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Origin,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Delimiter,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Editable,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Notify,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Converter,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object AddToMru,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Local,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object CorruptLoad);
	}

	/// <summary>
	/// Workbook interface limited to closing, saving and the open password. Adding a member means
	/// inserting it at its real slot and shrinking the neighbouring gap counts so that every later
	/// member keeps its position.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("000208DA-0000-0000-C000-000000000046")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface _Workbook
	{
		/// <summary>
		/// Skips 20 slots, so Close sits at slot 21.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap1_20();

		/// <summary>
		/// LCIDConversion(3) places the locale ID after SaveChanges, Filename and RouteWorkbook;
		/// any of the three may be omitted and is then sent as Type.Missing.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(277)]
		[System.Runtime.InteropServices.LCIDConversionAttribute(3)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Close(
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object SaveChanges,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Filename,
			[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object RouteWorkbook);

		/// <summary>
		/// 21 plus 74 skipped slots puts Save at slot 96.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap2_74();

		/// <summary>
		/// No managed arguments, yet LCIDConversion(0) still passes the thread's locale ID as the
		/// single unmanaged argument.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(283)]
		[System.Runtime.InteropServices.LCIDConversionAttribute(0)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Save();

		/// <summary>
		/// Skips 80 slots, so the Password getter lands at slot 177 and its setter at 178; each
		/// property accessor occupies its own slot.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap3_80();

		/// <summary>
		/// Assigning a string sets the workbook's open password, which takes effect in the file
		/// when it is next saved; both accessors share dispatch ID 429 and marshal the text as a
		/// BSTR.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(429)]
		string Password
		{
			[System.Runtime.InteropServices.DispId(429)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[param: System.Runtime.InteropServices.In]
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(429)]
			set;
		}
	}

    /// <summary>
    /// Excel application object reduced to what unattended file handling needs: the workbook
    /// collection, alert and interaction switches, Quit and the window handle. DefaultMember names
    /// _Default, which carries dispatch ID 0, so late-bound default-value access resolves to it.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("000208D5-0000-0000-C000-000000000046")]
    [System.Reflection.DefaultMemberAttribute("_Default")]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface _Application
    {
		/// <summary>
		/// Skips 45 slots, so the Workbooks getter is slot 46.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap1_45();

		/// <summary>
		/// Entry point for opening and closing files through the Workbooks.Open and Workbooks.Close
		/// declared above.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(572)]
		Microsoft.Office.Interop.Excel.Workbooks Workbooks
		{
			[System.Runtime.InteropServices.DispId(572)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// 47 plus 11 skipped slots puts AskToUpdateLinks at slots 59 (get) and 60 (set).
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap2_11();

		/// <summary>
		/// LCIDConversion(0) on each accessor puts the locale ID ahead of the value; setting false
		/// lets Excel update external links on open without asking.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(992)]
		bool AskToUpdateLinks
		{
			[System.Runtime.InteropServices.DispId(992)]
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(992)]
			set;
		}

		/// <summary>
		/// Skips 47 slots, placing the _Default getter at slot 108.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap3_47();

		/// <summary>
		/// Dispatch ID 0 is the COM default-value member that this interface's DefaultMember
		/// attribute points to; it is read-only and returned as a BSTR.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(0)]
		string _Default
		{
			[System.Runtime.InteropServices.DispId(0)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// Skips 5 slots; DisplayAlerts occupies slots 114 and 115.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap4_5();

		/// <summary>
		/// Setting false suppresses Excel's prompts and takes the default answer, so automated
		/// opens and closes don't stall on a dialog nobody sees.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(343)]
		bool DisplayAlerts
		{
			[System.Runtime.InteropServices.DispId(343)]
			[System.Runtime.InteropServices.LCIDConversionAttribute(0)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(343)]
			set;
		}

		/// <summary>
		/// Skips 43 slots; IgnoreRemoteRequests occupies slots 159 and 160.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap5_43();

		/// <summary>
		/// When true, Excel ignores requests from other applications, so files opened elsewhere are
		/// not routed into this automated instance.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(356)]
		bool IgnoreRemoteRequests
		{
			[System.Runtime.InteropServices.DispId(356)]
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(356)]
			set;
		}

		/// <summary>
		/// Skips only 2 slots; Interactive follows at slots 163 and 164.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap6_2();

		/// <summary>
		/// False blocks keyboard and mouse input to the instance while code drives it.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(361)]
		bool Interactive
		{
			[System.Runtime.InteropServices.DispId(361)]
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(361)]
			set;
		}

		/// <summary>
		/// Skips 27 slots; the Name getter is slot 192.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap7_27();

		/// <summary>
		/// Read-only, returned as a BSTR, with no locale argument.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(110)]
		string Name
		{
			[System.Runtime.InteropServices.DispId(110)]
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// Skips 32 slots, so Quit is slot 225.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap8_32();

		/// <summary>
		/// Ends the application instance; whether the user is prompted about unsaved workbooks
		/// depends on DisplayAlerts at that moment.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(302)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		void Quit();

		/// <summary>
		/// Skips 12 slots; ScreenUpdating occupies slots 238 and 239.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap9_12();

		/// <summary>
		/// False stops Excel redrawing its window while work runs.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(382)]
		bool ScreenUpdating
		{
			[System.Runtime.InteropServices.LCIDConversionAttribute(0)]
			[System.Runtime.InteropServices.DispId(382)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.InteropServices.DispId(382)]
			[System.Runtime.InteropServices.LCIDConversion(0)]
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			set;
		}

		/// <summary>
		/// Skips 37 slots; Visible occupies slots 277 and 278.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap10_37();

		/// <summary>
		/// Shows or hides the application window; an instance started through automation stays
		/// hidden until this is set true.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(558)]
		bool Visible
		{
			[System.Runtime.InteropServices.LCIDConversionAttribute(0)]
			[System.Runtime.InteropServices.DispId(558)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[System.Runtime.InteropServices.LCIDConversionAttribute(0)]
			[System.Runtime.InteropServices.DispId(558)]
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			set;
		}

		/// <summary>
		/// Skips 40 slots; FeatureInstall occupies slots 319 and 320.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap11_40();

		/// <summary>
		/// Takes an MsoFeatureInstall value, marshaled as its integer, with no locale argument.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(1808)]
		Microsoft.Office.Core.MsoFeatureInstall FeatureInstall
		{
			[System.Runtime.InteropServices.DispId(1808)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(1808)]
			set;
		}

		/// <summary>
		/// Skips 13 slots; AutomationSecurity occupies slots 334 and 335.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap12_13();

		/// <summary>
		/// Controls whether macros in files opened through automation run;
		/// msoAutomationSecurityForceDisable (3) disables them for every file this instance opens
		/// afterwards.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(1941)]
		Microsoft.Office.Core.MsoAutomationSecurity AutomationSecurity
		{
			[System.Runtime.InteropServices.DispId(1941)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
			[param: System.Runtime.InteropServices.In]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			[System.Runtime.InteropServices.DispId(1941)]
			set;
		}

		/// <summary>
		/// Skips 10 slots, so the Hwnd getter is slot 346.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap13_10();

		/// <summary>
		/// The top-level window handle as a 32-bit int, so a caller that needs an IntPtr must widen
		/// it, for example with new IntPtr(Hwnd).
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(1950)]
		int Hwnd
		{
			[System.Runtime.InteropServices.DispId(1950)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}
	}
}

namespace Microsoft.Office.Interop.PowerPoint
{
	/// <summary>
	/// PowerPoint presentation collection whose own slots follow those inherited from Collection,
	/// so the gap counts below are relative to that base. DefaultMember routes late-bound default
	/// access to Item.
	/// </summary>
	[System.Runtime.InteropServices.ComImport]
	[System.Runtime.InteropServices.Guid("91493462-5A91-11CF-8700-00AA0060263B")]
	[System.Reflection.DefaultMemberAttribute("Item")]
	[System.Runtime.InteropServices.TypeIdentifier]
	public interface Presentations : Microsoft.Office.Interop.PowerPoint.Collection
	{
		/// <summary>
		/// Skips 2 slots, making the Count getter the third own slot.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap1_2();

		/// <summary>
		/// Number of presentations open in this instance.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(11)]
		int Count
		{
			[System.Runtime.InteropServices.DispId(11)]
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
			get;
		}

		/// <summary>
		/// Skips 5 slots: 2, plus Count, plus 5 puts Open at the ninth own slot.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		void _VtblGap2_5();

		/// <summary>
		/// Unlike the Excel Open, the optional arguments here are MsoTriState values with C#
		/// defaults. Open(path) therefore sends ReadOnly msoFalse (0), Untitled msoFalse (0) and
		/// WithWindow msoTrue (-1), giving an editable, titled presentation shown in a window.
		/// Passing msoFalse for WithWindow opens it without a window, and no locale argument is
		/// added.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(2005)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		Microsoft.Office.Interop.PowerPoint.Presentation Open(
			[System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName,
			[System.Runtime.InteropServices.In] Microsoft.Office.Core.MsoTriState ReadOnly = Microsoft.Office.Core.MsoTriState.msoFalse,
			[System.Runtime.InteropServices.In] Microsoft.Office.Core.MsoTriState Untitled = Microsoft.Office.Core.MsoTriState.msoFalse,
			[System.Runtime.InteropServices.In] Microsoft.Office.Core.MsoTriState WithWindow = Microsoft.Office.Core.MsoTriState.msoTrue);
	}

    /// <summary>
    /// Alert levels for the PowerPoint application's alert setting: ppAlertsNone (1) suppresses
    /// prompts and ppAlertsAll (2) shows them. Only the integer reaches the server, so the numbers
    /// must stay as shown.
    /// </summary>
    [System.Runtime.InteropServices.Guid("14876707-AF12-41EE-983D-E7366840A4DF")]
    [System.Runtime.InteropServices.TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.PpAlertLevel")]
    public enum PpAlertLevel
    {

		// Summary:
		//     ppAlertsNone.
		ppAlertsNone = 1,
		//
		// Summary:
		//     ppAlertsAll.
		ppAlertsAll = 2,
	}
}
