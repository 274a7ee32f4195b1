// Stand-in for the CyviRelAPI COM client (not shipped with these files): the enumerations that 006_FenneRa uses.
using System;

namespace CyviRelAPI
{
    public enum MFACLEnforcingMode
    {
        MFACLEnforcingModeNone = 0,
        MFACLEnforcingModeNormal = 1,
    }

    public enum MFAssignmentType
    {
        MFAssignmentTypeNonAssignment = 0,
    }

    public enum MFAutomaticValueType
    {
        MFAutomaticValueTypeNone = 0,
    }

    public enum MFBuiltInObjectType
    {
        MFBuiltInObjectTypeAssignment = 10,
        MFBuiltInObjectTypeDocument = 0,
        MFBuiltInObjectTypeDocumentCollection = 9,
    }

    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefAssignedTo = 44,
        MFBuiltInPropertyDefClass = 100,
        MFBuiltInPropertyDefNameOrTitle = 0,
        MFBuiltInPropertyDefSingleFile = 22,
        MFBuiltInPropertyDefState = 39,
        MFBuiltInPropertyDefVersionComment = 33,
        MFBuiltInPropertyDefWorkflow = 38,
    }

    public enum MFBuiltInValueList
    {
        MFBuiltInValueListUsers = 6,
    }

    public enum MFConditionType
    {
        MFConditionTypeContains = 1,
        MFConditionTypeEqual = 2,
        MFConditionTypeGreaterThan = 3,
        MFConditionTypeGreaterThanOrEqual = 4,
        MFConditionTypeLessThan = 5,
        MFConditionTypeLessThanOrEqual = 6,
        MFConditionTypeMatchesWildcardPattern = 7,
        MFConditionTypeNotContains = 8,
        MFConditionTypeNotEqual = 9,
        MFConditionTypeNotMatchesWildcardPattern = 10,
        MFConditionTypeNotStartsWith = 11,
        MFConditionTypeStartsWith = 12,
    }

    public enum MFDataFunction
    {
        MFDataFunctionNoOp = 0,
    }

    public enum MFExpressionType
    {
        MFExpressionTypePropertyValue = 0,
        MFExpressionTypeStatusValue = 1,
        MFExpressionTypeAnyField = 3,
        MFExpressionTypeTypedValue = 4,
        MFExpressionTypeValueListItem = 7,
    }

    public enum MFExternalDBRefreshType
    {
        MFExternalDBRefreshTypeNone = 0,
    }

    public enum MFFolderContentItemType
    {
        MFFolderContentItemTypeExternalViewFolder = 1,
        MFFolderContentItemTypeObjectVersion = 2,
        MFFolderContentItemTypePropertyFolder = 3,
        MFFolderContentItemTypeTraditionalFolder = 4,
    }

    public enum MFFolderUIStateLocationType
    {
        MFFolderUIStateLocationTypeFull = 1,
    }

    [Flags]
    public enum MFFullTextSearchFlags
    {
        MFFullTextSearchFlagsLookInFileData = 2,
        MFFullTextSearchFlagsLookInMetaData = 1,
        MFFullTextSearchFlagsTypeAllWords = 0x20000000,
        MFFullTextSearchFlagsTypeAnyWords = 0x10000000,
    }

    public enum MFLicenseType
    {
        MFLicenseTypeNone = 0,
        MFLicenseTypeNamedUserLicense = 1,
        MFLicenseTypeConcurrentUserLicense = 2,
        MFLicenseTypeReadOnlyLicense = 3,
    }

    [Flags]
    public enum MFLoginServerRole
    {
        MFLoginServerRoleLogIn = 1,
        MFLoginServerRoleSystemAdministrator = 2,
    }

    public enum MFObjVerVersionType
    {
        MFObjVerVersionTypeLatest = 1,
        MFObjVerVersionTypeSpecific = 2,
    }

    [Flags]
    public enum MFObjectAccess
    {
        MFObjectAccessChangePermissions = 1,
        MFObjectAccessDelete = 2,
        MFObjectAccessEdit = 4,
        MFObjectAccessRead = 8,
    }

    [Flags]
    public enum MFObjectCapabilityFlags
    {
        MFObjectCapabilityFlagMultiFileAndSingleFileConversion = 1,
    }

    [Flags]
    public enum MFObjectFlags
    {
        MFObjectFlagShowAsDeleted = 1,
    }

    [Flags]
    public enum MFObjectOperationFlags
    {
        MFObjectOperationFlagsDisallowNameChange = 1,
        MFObjectOperationFlagsNone = 0,
    }

    public enum MFParentChildBehavior
    {
        MFParentChildBehaviorNone = 0,
    }

    public enum MFRelationshipsMode
    {
        MFRelationshipsModeFromThisObject = 1,
        MFRelationshipsModeToThisObject = 2,
        MFRelationshipsModeAll = 3,
    }

    [Flags]
    public enum MFSearchFlags
    {
        MFSearchFlagIgnoreObjectTypeAndClassFilters = 1,
        MFSearchFlagLookAllObjectTypes = 2,
        MFSearchFlagLookInAllVersions = 4,
        MFSearchFlagNone = 0,
    }

    public enum MFStatusType
    {
        MFStatusTypeDeleted = 1,
        MFStatusTypeObjectID = 2,
        MFStatusTypeObjectTypeID = 3,
    }

    [Flags]
    public enum MFUserAccountVaultRole
    {
        MFUserAccountVaultRoleDefaultRoles = 1,
        MFUserAccountVaultRoleFullControl = 2,
    }

    public enum MFValueListItemPropertyDef
    {
        MFValueListItemPropertyDefName = 7,
    }

    public enum MFViewCategory
    {
    }

    public enum MFViewType
    {
    }

    public enum MFPredefinedSearchFilterType
    {
    }

    public enum MFFolderDefType
    {
    }

}
