namespace CyviRel.Common.Definitions
{
	using System;

	/// <summary>
	/// The two version strings are written out by hand, so they must be kept in step with the four
	/// numbers. For example, 12, 0, 6400 and 37 give "12.0.6400.37" and "12_0_6400_37".
	/// </summary>
	public class VersionInfo
	{
		/// <summary>Major version (i.e. X.#.#.#).</summary>
		public const int M_MAJOR_VERSION = 12;
		/// <summary>Minor version (i.e. #.X.#.#).</summary>
		public const int M_MINOR_VERSION = 0;
		/// <summary>Build number (i.e. #.#.X.#).</summary>
		public const int M_BUILD_NUMBER = 6400;
		/// <summary>Main patch (i.e. #.#.#.X).</summary>
		public const int M_PATCH_NUMBER = 37;
		/// <summary>Version in a string (i.e. x.y.z.a).</summary>
		public const System.String M_VERSION_STRING = "12.0.6400.37";
		/// <summary>Version in a string, using underscores to separate the parts (x_y_z_a).</summary>
		public const System.String M_VERSION_STRING_WITH_UNDERSCORES = "12_0_6400_37";

		public const String M_VERSION_INFO_COMMENTS = "";
		public const String M_VERSION_INFO_COMPANY_NAME = "CyviRel Corporation";
		public const String M_VERSION_INFO_LEGAL_COPYRIGHT = "Copyright CyviRel Corporation";
		public const String M_VERSION_INFO_LEGAL_TRADEMARKS = "CyviRel is a registered trademark of CyviRel Corporation.";
		public const String M_VERSION_INFO_PRIVATE_BUILD = "";
		public const String M_VERSION_INFO_PRODUCT_NAME = "CyviRel";
		public const String M_VERSION_INFO_SPECIAL_BUILD = "";
	}
}
