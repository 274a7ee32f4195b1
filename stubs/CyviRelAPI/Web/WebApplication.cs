// Stand-in for the CyviRelAPI COM client (not shipped with these files): what 009_WebApplication names besides 006:
// the report access credentials of a vault and the enumerations that its EnumerationsJs hands to the pages.
using System;

namespace CyviRelAPI
{
    public partial class Vault
    {
        public VaultDataSetOperations DataSetOperations { get { return new VaultDataSetOperations(this); } }
    }

    public partial class VaultDataSetOperations
    {
        private readonly Vault vault;

        internal VaultDataSetOperations(Vault vault) { this.vault = vault; }

        /// <summary>The account that reports are read with. No vault here keeps one: empty, not an external account.</summary>
        public ReportAccessCredentials GetReportAccessCredentials()
        {
            return new ReportAccessCredentials();
        }
    }

    public partial class ReportAccessCredentials
    {
        public bool ExtAccount { get; set; }
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string Domain { get; set; } = "";
    }

    /// <summary>Named by 009's login pages in a using alias only.</summary>
    public enum MFVaultConnectionPermission
    {
    }

    public enum MFBuiltInView
    {
        MFBuiltInViewCheckedOutToCurrentUser = 5,
        MFBuiltInViewRecentlyAccessedByMe = 9,
        MFBuiltInViewAssignedToMe = 14,
    }

    [Flags]
    public enum MFObjectVersionFlag
    {
        MFObjectVersionFlagNone = 0,
        MFObjectVersionFlagCompleted = 1,
    }

    public enum MFPermission
    {
        MFPermissionNotSet = 0,
        MFPermissionAllow = 1,
        MFPermissionDeny = 2,
    }

    public enum MFACLMode
    {
        MFACLModeUnknown = 0,
        MFACLModeAutomaticPermissionsWithComponents = 1,
    }

    [Flags]
    public enum MFFolderListingColumnFlags
    {
        MFFolderListingColumnFlagsNone = 0,
    }

    public enum MFFolderListingViewMode
    {
        MFFolderListingViewModeDetails = 0,
        MFFolderListingViewModeIcons = 1,
    }

    public enum MFFolderListingItemGroupingMode
    {
        MFFolderListingItemGroupingModeNone = 0,
        MFFolderListingItemGroupingModeByObjectType = 1,
    }

    public enum MFFolderColumnId
    {
        MFFolderColumnIdName = 0,
    }

    public enum MFFileInformationType
    {
        MFFileInformationTypeNone = 0,
    }

    [Flags]
    public enum MFSpecialObjectFlag
    {
        MFSpecialObjectFlagNone = 0,
    }

    [Flags]
    public enum MFObjectCapabilityFlag
    {
        MFObjectCapabilityFlagNone = 0,
    }
}
