// Stand-in for the CyviRelAPI COM client's enumerations (not shipped with these files):
// the members that the parts use.
namespace CyviRelAPI
{
    public enum MFDataType
    {
        MFDatatypeUninitialized = 0,
        MFDatatypeText = 1,
        MFDatatypeInteger = 2,
        MFDatatypeFloating = 3,
        MFDatatypeDate = 5,
        MFDatatypeTime = 6,
        MFDatatypeTimestamp = 7,
        MFDatatypeBoolean = 8,
        MFDatatypeLookup = 9,
        MFDatatypeMultiSelectLookup = 10,
        MFDatatypeInteger64 = 11,
        MFDatatypeFILETIME = 12,
        MFDatatypeMultiLineText = 13,
    }

    public enum MFAuthType
    {
        MFAuthTypeUnknown = 0,
        MFAuthTypeLoggedOnWindowsUser = 1,
        MFAuthTypeSpecificWindowsUser = 2,
        MFAuthTypeSpecificCyviRelUser = 3,
    }

    public enum MFServerConnection
    {
        MFServerConnectionAnonymous = 0,
        MFServerConnectionAuthenticated = 1,
    }

    public enum MFLoginAccountType
    {
        MFLoginAccountTypeWindows = 1,
        MFLoginAccountTypeCyviRel = 2,
    }

    public enum MFMetadataSyncFormat
    {
        /// <summary>Values as they are typed in the vault (text, number, date, boolean).</summary>
        MFMetadataSyncFormatRaw = 0,
        /// <summary>Values as spreadsheet name formulas (="text", =123).</summary>
        MFMetadataSyncFormatSpecialNames = 1,
    }

    public enum MFBuiltInStringResources
    {
        MFBuiltInStringResourceConnectionsTxtVaultNotFound = 1,
    }

    public static class __MIDL___MIDL_itf_CyviRelServer_0234_0020
    {
        public enum MFBuiltInDomains
        {
            MFBuiltInDomainVault = 1,
        }
    }
}
