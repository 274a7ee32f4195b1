// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// the enumerations that 008 (the external connector host) and its vault applications use.
namespace CyviRelAPI
{
    /// <summary>The licence status of a vault application, as the application reports it.</summary>
    public enum MFApplicationLicenseStatus
    {
        MFApplicationLicenseStatusUnknown = 0,
        MFApplicationLicenseStatusNotLicenseControlled = 1,
        MFApplicationLicenseStatusNotInstalled = 2,
        MFApplicationLicenseStatusInvalid = 3,
        MFApplicationLicenseStatusValid = 4,
        MFApplicationLicenseStatusExpired = 5,
        MFApplicationLicenseStatusWrongVault = 6,
        MFApplicationLicenseStatusValidTrial = 7,
        MFApplicationLicenseStatusValidWithWarnings = 8,
    }

    public enum MFNamedValueType
    {
        MFConfigurationValue = 0,
        MFUserDefinedValue = 1,
        MFAdminConfiguration = 2,
        MFSystemAdminConfiguration = 3,
        MFValueTypeJson = 4,
    }
}
