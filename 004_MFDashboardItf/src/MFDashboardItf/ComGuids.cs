/*
 * Holds the GUID texts that fix the COM identities of interfaces, classes, type libraries and
 * other exported types, so declarations such as the Guid attributes on IMFManagedReport and
 * IMFSSRSDataSource refer to one shared name rather than a repeated literal. The class has only
 * const fields, so each value is copied into every referencing assembly at compile time and is
 * read without creating an instance.
 */
namespace CyviRel.Common.Definitions
{
	using System;

	/// <summary>
	/// A changed value reaches other assemblies only after they are rebuilt, because const strings
	/// are inlined where they are used. Any change also alters the COM identity that registered
	/// components and type libraries are looked up by, so callers bound to the old GUID would no
	/// longer find the interface or class.
	/// </summary>
	public class ComGuids
	{
		/// <summary>
		/// Written without braces, the form GuidAttribute accepts; all other constants here use the
		/// same form.
		/// </summary>
		public const System.String UUID_STRING_MFIdentityNET = "87E12EA9-F157-5623-96F4-D85A911F66E5";

		/// <summary>
		/// Applied as the Guid of IMFManagedReport, so it is the interface ID native callers query
		/// for.
		/// </summary>
		public const System.String UUID_STRING_IMFManagedReport = "909DE667-689B-5846-925D-2B6008F22F9C";
		/// <summary>
		/// Applied as the Guid of the IMFSSRSDataSource interface, so it is the interface ID under
		/// which the data source object passed to Initialize is marshaled.
		/// </summary>
		public const System.String UUID_STRING_IMFSSRSParamDataSource = "038CFC5C-E31D-5509-A093-AF5E502BB025";

		/// <summary>
		/// The _TypeLib suffix and the CLSID_STRING_ prefix mark, by name only, which kind of
		/// identity a constant holds; the code treats all of them as plain strings.
		/// </summary>
		public const System.String UUID_STRING_MFManagedReport_TypeLib = "2043C624-BE77-55E0-A8DF-E01C92FD4972";
		public const System.String CLSID_STRING_MFReportViewer_SSRS = "7CA12B3C-31E9-5266-8DDB-375BEED20341";
		public const System.String UUID_STRING_MFPDFConverter_TypeLib = "D16E769B-D255-506C-9196-B5720B1CFAF1";
		public const System.String UUID_STRING_IMFPDFConverter = "95018AFC-8826-5CFA-8F05-E8F17DB5F6CD";
		public const System.String CLSID_STRING_MFPDFConverter = "66B6602B-9E56-5ABE-8B80-D153A73F7B9D";
		public const System.String UUID_STRING_MFPDFConverter_PDFPermissions = "FEDC5EDE-27CE-56D4-8930-F8E2EBA014CF";
		public const System.String UUID_STRING_MFPDFConverter_PDFOptions = "7D1FE747-9D70-5DDE-A73D-19C29FECC39C";
		/// <summary>
		/// Constants for one component are not always adjacent; the type library for
		/// MFReplicationTransport appears further down the class.
		/// </summary>
		public const System.String UUID_STRING_IMFReplicationTransport = "41325682-DDD7-55C4-97E7-8075E5BF7F8B";
		public const System.String CLSID_STRING_MFReplicationTransport = "5D2B425D-42B4-57DF-8C98-EBCFDF6248BB";
		public const System.String UUID_STRING_IMFSharedLocations = "605E1389-3EDB-55A7-AE53-464DA9F00A44";
		public const System.String UUID_STRING_MFSharedLocations_TypeLib = "243DE759-C64E-5C98-AF06-88F69957A473";
		public const System.String CLSID_STRING_MFSharedLocations = "A8905A15-5F85-5C0A-A0D1-588131207A0E";

		public const System.String UUID_STRING_MFAutoCADAddInMgd_TypeLib = "575CEA33-9DDF-5D99-BAC8-9BE7313A89F5";
		public const System.String UUID_STRING_MFExchangeEmailArchive_TypeLib = "51D1181D-91A0-5643-8125-ACD50D925EAB";
		public const System.String UUID_STRING_IMFClientAuthentication = "A050B0EE-7EC9-5D0A-ACF7-AA134C5EE227";
		public const System.String UUID_STRING_IMFServerAuthentication = "1C7335AE-7A71-5F53-9389-5F760B4C2256";
		public const System.String UUID_STRING_IMFAuthenticationPluginBridge = "ADBB2405-70F4-5276-A8A3-86232FE76219";
		public const System.String CLSID_STRING_MFAuthenticationPluginBridge = "81C8DA53-74F7-5316-9EA5-B8494B6C1FEF";
        public const System.String UUID_STRING_MFAuthenticationProvidersCore_TypeLib = "4E2DDD1F-3713-521B-881E-B0C48203AE0F";
        /// <summary>
        /// From here interface and class constants come in pairs that share a base name, as with
        /// IMFStringDictionary and MFStringDictionary, and each member of a pair holds its own
        /// value.
        /// </summary>
        public const System.String UUID_STRING_IMFStringDictionary = "F53B0D73-A905-5A93-928A-42F799FB3767";
		public const System.String CLSID_STRING_MFStringDictionary = "D5641BED-44A2-5803-8E59-84683FE23F5A";
		public const System.String UUID_STRING_IMFStringList = "4D864738-9C86-54E7-ADF1-C7F22DEF5CE9";
		public const System.String CLSID_STRING_MFStringList = "B5809546-6FE7-5BA5-80DD-0BB2996278D6";
		public const System.String UUID_STRING_MFAuthenticationProviders_TypeLib = "4D8F8DA5-33C1-582D-B37E-D549FF29C623";
		public const System.String UUID_STRING_MFAuthenticationProvidersOAuth_TypeLib = "CCD00F91-1604-57B8-84B6-2A63BD868F52";
		public const System.String UUID_STRING_MFAuthenticationPluginBridge_TypeLib = "08D8F394-60EC-5E25-A083-059A2E828392";
		public const System.String UUID_STRING_MFAuthenticationProvidersLDAP_TypeLib = "7FA53B0F-7F45-5493-8C69-1889396D082C";
		public const System.String UUID_STRING_IMFSamlLoginHelper = "B4EDCB78-BA48-5B09-8984-77788B0A61E9";
		public const System.String CLSID_STRING_MFSamlLoginHelper = "6C4FD3A7-DB9A-573A-90BA-7E03BC980635";
		public const System.String UUID_STRING_MFSamlLoginHelper_TypeLib = "ADDB1157-5974-5CD5-BC56-1CCE66E3F9CF";
		public const System.String UUID_STRING_MFReplicationTransport_TypeLib = "F67467C9-2F41-5F98-939B-70024B4AA5EC";

		/// <summary>
		/// Constants are grouped by component rather than sorted, so a new GUID can join its group
		/// without shifting any existing value.
		/// </summary>
		public const System.String UUID_STRING_MFSynchronizationProviders_TypeLib = "701913AD-5A99-538A-A2A5-62ABCAD3C0B8";
		public const System.String UUID_STRING_MFSynchronizationPluginBridge_TypeLib = "2154DB11-E1DD-5781-B1B5-85F5A419DD4B";
		public const System.String CLSID_STRING_MFSynchronizationPluginBridge = "218817B4-C64A-5569-9F54-96314EEA9582";
		public const System.String UUID_STRING_IMFSynchronizationPluginBridge = "F8C665A6-BADD-5973-9ED6-AED4163A5893";
		public const System.String UUID_STRING_MFSynchronizationProvidersAzureAD_TypeLib = "ED2E5C7C-95DB-5D21-9E73-E307ECB9C056";
		public const System.String UUID_STRING_IMFSynchronization = "61E9F50A-EA8A-57A0-B3F1-E65131722DE2";
		public const System.String UUID_STRING_IMFSynchronizationStringList = "004B8A4B-AF61-56A1-BB83-B8E8C976D87D";
		public const System.String CLSID_STRING_MFSynchronizationStringList = "B964A8A6-B171-5BED-8D8E-67AF72E673CE";
		public const System.String UUID_STRING_IMFSynchronizationStringDictionary = "26F5D4ED-3BC5-58AE-8FB5-564694F947EC";
		public const System.String CLSID_STRING_MFSynchronizationStringDictionary = "953B18E4-D4A3-596C-A0EB-C988A7BF30A8";
		public const System.String UUID_STRING_MFSynchronization_ExternalGroupImportMode = "10F38030-683E-5762-93A7-148E0E2A7D28";
		/// <summary>
		/// The FileExtractor and FileMetadataSync groups name interface constants with IID_STRING_
		/// where earlier groups use UUID_STRING_; the prefix changes only the constant name, not
		/// how the value is used.
		/// </summary>
		public const System.String UUID_STRING_FileExtractor_MFFileInformationExtractor_TypeLib = "1CF51E91-BE7C-5E6A-8037-FA3D33251419";
		public const System.String UUID_STRING_FileExtractor_FieldType = "31E699AA-CA73-597A-B390-2E72E680A15C";
		public const System.String UUID_STRING_FileExtractor_EmailImportance = "42158943-0E3E-531D-B437-32EAD19AE2DB";
		public const System.String UUID_STRING_FileExtractor_EmailSensitivity = "88593053-461E-5DD5-A60C-FEF3258C0DBE";
		public const System.String UUID_STRING_FileExtractor_FileType = "6853EA4D-63A1-5C64-BE26-DD33C1AD1D4B";
		public const System.String CLSID_STRING_FileExtractor_FileInformation = "7AD2D48E-308E-5D39-894D-D595CF872808";
		public const System.String IID_STRING_FileExtractor_IMFFileInformation = "85F71176-65FC-526E-9A5C-9FE6F707D919";
		public const System.String CLSID_STRING_FileExtractor_FileInformationExtractor = "98D21660-B368-593B-BBCF-D2726CE794C9";
		public const System.String IID_STRING_FileExtractor_IMFFileInformationExtractor = "1FD69642-D4AE-56C1-9B86-1C9AF4827488";
		public const System.String UUID_STRING_FileMetadataSync_TypeLib = "720380F9-097F-5D88-B77D-013726E67AFF";
		public const System.String IID_STRING_FileMetadataSync_IFileMetadataUpdater = "62A477B0-D0BE-575F-97BE-D1DED0E2B3AB";
		public const System.String CLSID_STRING_FileMetadataSync_FileMetadataUpdater = "18D4BBD0-78AE-5530-9CB0-7210FD23676D";
	}
}
