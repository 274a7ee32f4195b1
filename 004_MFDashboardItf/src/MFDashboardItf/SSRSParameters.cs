namespace CyviRel.Client.MFDashboardItf
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>A report parameter that the report asks a value for.</summary>
	[ComVisible(true)]
	[StructLayout(LayoutKind.Sequential)]
	public struct SSRSParameterInfo
	{
		[MarshalAs(UnmanagedType.BStr)]
		public String Name;
		public SSRSParamType Type;
	}

	/// <summary>The value given to a report parameter.</summary>
	[ComVisible(true)]
	[StructLayout(LayoutKind.Sequential)]
	public struct SSRSParameterValue
	{
		[MarshalAs(UnmanagedType.BStr)]
		public String Name;
		[MarshalAs(UnmanagedType.BStr)]
		public String Value;
	}

	/// <summary>Parameter values in a fixed-size array, for callers on .NET 3.5 that cannot marshal a sized out-array.</summary>
	[ComVisible(true)]
	[StructLayout(LayoutKind.Sequential)]
	public struct SSRSParameterValueFixedArray
	{
		public const Int32 MaxCount = 64;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCount)]
		public SSRSParameterValue[] Values;
	}
}
