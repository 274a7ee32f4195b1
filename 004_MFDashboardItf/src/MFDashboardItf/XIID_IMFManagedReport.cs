/*
 * Declares the COM contract between a native host and a managed SSRS report viewer.
 * IMFManagedReport takes in Initialize a parent window handle, a position and size, a layout hint,
 * timeouts and an IMFSSRSDataSource object, and is later resized, given content or told of context
 * changes. The data source exposes parameter values, strings, credentials and display settings,
 * and receives readiness, errors and refresh requests. The enums carry fixed int values across
 * that boundary.
 */
namespace CyviRel.Client.MFDashboardItf
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;
	using System.Security.Principal;
	using CyviRel.Common.Definitions;

	/// <summary>
	/// An IUnknown-only interface is bound by vtable slot in declaration order, so reordering,
	/// inserting or removing methods here breaks existing native callers.
	/// </summary>
	[Guid(ComGuids.UUID_STRING_IMFManagedReport)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMFManagedReport
	{
		void Initialize([In] IntPtr parentWindowHwnd, Int32 posX, Int32 posY, Int32 width, Int32 height, [In, MarshalAs(UnmanagedType.Interface)] IMFSSRSDataSource paramDataSource, [In] ReportLayoutHint layoutHint, Int32 networkTimeoutMs, Int32 renderingTimeoutMs, Int32 timeoutRetryCount);
		void Uninitialize();
		void NotifyResize(Int32 posX, Int32 posY, Int32 width, Int32 height);
		void SetSSRSContent([In, MarshalAs(UnmanagedType.BStr)] String url);
		void NotifyContextChange();
	}

	[Guid(ComGuids.UUID_STRING_IMFSSRSParamDataSource)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMFSSRSDataSource
	{
		/// <summary>
		/// The marshaler sizes parameterInfos from argument 0 and the returned array from argument
		/// 2: a parameterInfoCount of 3 copies three elements in, and a parameterValueCount of 2
		/// yields two values out.
		/// </summary>
		void GetParameterValues(Int32 parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] SSRSParameterInfo[] parameterInfos, out Int32 parameterValueCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out SSRSParameterValue[] parameterValues);
		void GetParameterValues35(Int32 parameterInfoCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] SSRSParameterInfo[] parameterInfos, out Int32 parameterValueCount, out SSRSParameterValueFixedArray parameterValues);
		String GetLocalizedString(Int32 resID);
		void GetReportAccessAccountDetails(out String username, out String domain, out String password, out bool useFormsAuthentication);
		void GetDisplayProperties(out bool defaults, out SSRSZoomMode zoomMode, out Int32 zoomPercent, out bool paramsVisible);
		void SetDisplayProperties(SSRSZoomMode zoomMode, Int32 zoomPercent, bool paramsVisible);
		void NotifyReportReady();
		void NotifyError(String error);
		void NotifyErrorHR(Int32 error);
		void TriggerDatasetRefreshBasedOnURL(String url, out bool refreshStartedOrOngoing);
		void QueryRefreshState(String url, out bool isFinished);
	}

	/// <summary>
	/// Declared as int with explicit values so each member crosses COM as a fixed 32-bit number;
	/// renumbering changes what native code receives.
	/// </summary>
	[ComVisible(true)]
	public enum ReportLayoutHint : int
	{
		Portrait = 0x0000,
		Landcsape = 0x0001,
		Floating = 0x0002,
	}

	[ComVisible(true)]
	public enum SSRSParamType : int
	{
		Boolean = 0x0000,
		DateTime = 0x0001,
		Float = 0x0002,
		Integer = 0x0003,
		String = 0x0004,
	}

	[ComVisible(true)]
	public enum SSRSZoomMode : int
	{
		FullPage = 0x0000,
		PageWidth = 0x0001,
		Percent = 0x0002,
	}
}
