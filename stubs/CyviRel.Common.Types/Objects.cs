// Stand-in for the maker's CyviRel.Common.Types assembly (not shipped with these files):
// object versions, files, views, indexing data, calls and authentication data that 008 uses, written from its callers.
using System;
using System.Collections.Generic;
using CyviRel.Common.Types.Acl;

namespace CyviRel.Common.Types
{
    public enum ExtIdStatus
    {
        NotSet = 0,
        Matches = 1,
        ExtIDStatusValid = Matches,
        ExtIDStatusInvalid = 2,
    }

    [Serializable]
    public class ObjectCapabilityFlags
    {
        public bool CanHaveHistory { get; set; }
        public bool CanHaveRelationships { get; set; }
        public bool EditableOldVersionDetails { get; set; }
        public bool CanBeDeleted { get; set; }
        public bool CanBeDestroyed { get; set; }
        public bool CanBeUndeleted { get; set; }
        public bool CanBeRenamed { get; set; }
        public bool EditableMetadata { get; set; }
        public bool EditableAssignments { get; set; }
        public bool EditableWorkflows { get; set; }
        public bool EditableFiles { get; set; }
        public bool EditableVersionComments { get; set; }
        public bool SingleFileMultiFileConversion { get; set; }
        public bool AddAndRemoveFiles { get; set; }
    }

    [Serializable]
    public class ObjectVersionFlags
    {
        public bool HasRelatedObjects { get; set; }
    }

    /// <summary>The object-level (version independent) information of an object.</summary>
    [Serializable]
    public class ObjectLevelInfo
    {
        public DateTime Created { get; set; }
        public ExtIdStatus ExtIDStatus { get; set; }
        public string ExtID { get; set; }
        public ObjID ObjID { get; set; }
        public ObjID OriginalObjID { get; set; }
        public ObjVerVersion LatestCheckedInVersion { get; set; }
        public ItemID AssociatedViewID { get; set; }
        public string IconID { get; set; }
        public ItemID PrimaryViewID { get; set; }
        public ObjectCapabilityFlags ObjectCapabilityFlags { get; set; } = new ObjectCapabilityFlags();
        public ItemFlags ItemFlags { get; set; } = new ItemFlags();
    }

    /// <summary>A file of an object version.</summary>
    [Serializable]
    public class ObjectFile
    {
        public ObjectFile() { }

        public ObjectFile(string name, FileVer fileVersion, long logicalSize, DateTime creationTime, DateTime lastWriteTime, DateTime lastAccessTime, DateTime changeTime)
        {
            int dot = name?.LastIndexOf('.') ?? -1;
            Title = dot > 0 ? name.Substring(0, dot) : name;
            Extension = dot > 0 ? name.Substring(dot + 1) : "";
            FileVersion = fileVersion;
            LogicalSize = logicalSize;
            CreationTime = creationTime;
            LastWriteTime = lastWriteTime;
        }

        public string Title { get; set; }
        public string Extension { get; set; }
        public FileVer FileVersion { get; set; }
        public long LogicalSize { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
    }

    [Serializable]
    public class ObjectFileCollection : List<ObjectFile> { }

    /// <summary>An object version of the vault.</summary>
    [Serializable]
    public class ObjectVersion
    {
        public ObjectLevelInfo ObjectLevelInfo { get; set; } = new ObjectLevelInfo();
        public ObjVerVersion Version { get; set; } = ObjVerVersion.Latest();
        public ObjectFileCollection Files { get; set; } = new ObjectFileCollection();
        public int Class { get; set; }
        public string Title { get; set; }
        public DateTime LastModified { get; set; }
        public bool SingleFile { get; set; }
        public string VersionDisplayName { get; set; }

        public ObjVer ObjVer => new ObjVer(ObjectLevelInfo.ObjID, Version);
        public ObjID ObjID => ObjectLevelInfo?.ObjID;
        public ExternalRepositoryID ExternalRepositoryID { get; set; }
    }

    /// <summary>An object version with its flags and base properties.</summary>
    [Serializable]
    public class ObjectVersionEx : ObjectVersion
    {
        public ObjectVersionFlags ObjectVersionFlags { get; set; } = new ObjectVersionFlags();
        public PropertyValueCollection BaseProperties { get; set; } = new PropertyValueCollection();
        public bool HasDocRelationshipsFromThis { get; set; }
        public bool HasDocRelationshipsToThis { get; set; }
    }

    [Serializable]
    public class ObjectVersionExWithProperties : ObjectVersionEx
    {
        public ObjectVersionExWithProperties() { }

        public ObjectVersionExWithProperties(ObjectVersionEx objectVersion, PropertyValueCollection properties, AccessControlList acl)
        {
            if (objectVersion != null)
            {
                ObjectLevelInfo = objectVersion.ObjectLevelInfo;
                Version = objectVersion.Version;
                Files = objectVersion.Files;
                Class = objectVersion.Class;
                Title = objectVersion.Title;
                LastModified = objectVersion.LastModified;
                SingleFile = objectVersion.SingleFile;
                VersionDisplayName = objectVersion.VersionDisplayName;
                ObjectVersionFlags = objectVersion.ObjectVersionFlags;
                BaseProperties = objectVersion.BaseProperties;
                HasDocRelationshipsFromThis = objectVersion.HasDocRelationshipsFromThis;
                HasDocRelationshipsToThis = objectVersion.HasDocRelationshipsToThis;
            }
            Properties = properties;
            Acl = acl;
        }

        public PropertyValueCollection Properties { get; set; } = new PropertyValueCollection();
        public AccessControlList Acl { get; set; }
    }

    /// <summary>An object version found by a search, with its relevance.</summary>
    [Serializable]
    public class SearchResultsItem : ObjectVersionEx
    {
        public double Score { get; set; }
    }

    [Serializable]
    public class SearchResultsItemCollection : List<SearchResultsItem> { }

    /// <summary>An external object's information as the vault sees it.</summary>
    [Serializable]
    public class ExtObjectInfo
    {
        public bool ObjectVisible { get; set; }
        public ObjectLevelInfo ObjectLevelInfo { get; set; }
        public bool LatestVisible { get; set; }
        public ObjectVersionExWithProperties LatestObjectVersionInfo { get; set; }
        public ObjVer OriginalObjVer { get; set; }
    }

    [Serializable]
    public class VersionVisibilityCheckResult
    {
        public ObjVer ObjVer { get; set; }
        public bool VersionVisible { get; set; }
        public ObjectVersionEx LatestVisibleVersion { get; set; }
    }

    /// <summary>A folder of an external repository shown as a view.</summary>
    [Serializable]
    public class ExternalView
    {
        public string DisplayName { get; set; }
        public ExternalRepositoryID Id { get; set; }
        public string IconId { get; set; }
        public string RepositoryName { get; set; }
        public ExternalRepositoryID ParentId { get; set; }
        public ObjectVersionExWithProperties ObjectData { get; set; }
    }

    [Serializable]
    public class ExternalViewCollection : List<ExternalView> { }

    /// <summary>Indexing of an external repository: which repository and which data.</summary>
    public enum IndexedDataType
    {
        Metadata = 0,
        File = 1,
    }

    public enum IndexerEventType
    {
        IndexerEvent_QuickUpdateNeeded = 1,
        IndexerEvent_QuickRemoveNeeded = 2,
    }

    [Serializable]
    public class IndexInfo
    {
        public string ExternalRepository { get; set; }
        public IndexedDataType IndexedDataType { get; set; }
    }

    public enum LogicalTimestampType
    {
        Ignored = 0,
        AbsoluteTimestamp = 1,
        QueryId = 2,
        Baseline = 3,
        FromBeginning = 4,
    }

    [Serializable]
    public class LogicalTimestampString
    {
        public string Timestamp { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    [Serializable]
    public class LogicalTimestampValue
    {
        public LogicalTimestampString String { get; set; }
    }

    /// <summary>A position in the change stream of a repository, as kept by an indexer.</summary>
    [Serializable]
    public class LogicalTimestamp
    {
        public LogicalTimestamp() { }

        public LogicalTimestamp(LogicalTimestampString value, LogicalTimestampType type = LogicalTimestampType.AbsoluteTimestamp)
        {
            Value = new LogicalTimestampValue { String = value };
            TimestampType = type;
        }

        /// <summary>What to compare when two timestamps are compared.</summary>
        public enum TimestampComparison
        {
            CompareAll = 0,
            CompareRequestProperities = 1,
        }

        public LogicalTimestampType TimestampType { get; set; }
        public LogicalTimestampValue Value { get; set; }

        public static LogicalTimestamp Ignored() => new LogicalTimestamp { TimestampType = LogicalTimestampType.Ignored };

        public bool IsBaseline(LogicalTimestampType type)
            => TimestampType == type && (Value?.String?.Timestamp == null);
    }

    /// <summary>What an indexing request accepts: modified objects, removed objects.</summary>
    [Serializable]
    public class IndexingRequestFlags
    {
        public bool AcceptModifications { get; set; } = true;
        public bool AcceptDestructions { get; set; } = true;
    }

    [Serializable]
    public class IndexingRequest
    {
        public IndexingRequest() { }

        public IndexingRequest(IndexingRequest request, LogicalTimestamp lastVersion)
        {
            ExternalRepository = request.ExternalRepository;
            IndexedDataType = request.IndexedDataType;
            ControlFlags = request.ControlFlags;
            LastVersion = lastVersion;
        }

        public string ExternalRepository { get; set; }
        public IndexedDataType IndexedDataType { get; set; }
        public IndexingRequestFlags ControlFlags { get; set; } = new IndexingRequestFlags();
        public LogicalTimestamp LastVersion { get; set; }

        /// <summary>Compares two requests: the request properties only, or also the timestamps.</summary>
        public bool Equals(IndexingRequest other, LogicalTimestamp.TimestampComparison comparison)
        {
            if (other == null)
                return false;
            bool same = other.ExternalRepository == ExternalRepository && other.IndexedDataType == IndexedDataType
                && other.ControlFlags?.AcceptModifications == ControlFlags?.AcceptModifications
                && other.ControlFlags?.AcceptDestructions == ControlFlags?.AcceptDestructions;
            if (comparison == LogicalTimestamp.TimestampComparison.CompareRequestProperities)
                return same;
            return same && other.LastVersion?.TimestampType == LastVersion?.TimestampType
                && other.LastVersion?.Value?.String?.Timestamp == LastVersion?.Value?.String?.Timestamp;
        }
    }

    /// <summary>A file to index for its contents.</summary>
    [Serializable]
    public class FileInfoForFIX
    {
        public ObjFileVer ObjFileVersion { get; set; }
        public bool Destroyed { get; set; }
        public string OldestExtension { get; set; }
        public float RelativeRelevanceScore { get; set; }
        public long LogicalSize { get; set; }
        public FileIdCollection AllFiles { get; set; }
        public LogicalTimestamp LogicalVersion { get; set; }
        public ObjectVersionEx ObjectData { get; set; }
        public DateTime LastModifiedForIndexing { get; set; }
    }

    /// <summary>An object to index for its metadata.</summary>
    [Serializable]
    public class ObjIDInfoForMIX
    {
        public ObjID ObjID { get; set; }
        public bool Destroyed { get; set; }
        public ObjVerVersion LatestCheckedInVersion { get; set; }
        public LogicalTimestamp VersionForMIX { get; set; }
        public ItemFlags ObjectFlags { get; set; }
        public DateTime LastModifiedForIndexing { get; set; }
    }

    [Serializable]
    public class ObjVerInfoForMIX
    {
        public AccessControlList Acl { get; set; }
        public ExtIdStatus ExtIdStatus { get; set; }
        public string ExtId { get; set; }
        public ObjectFileCollection Files { get; set; }
        public ObjVer ObjVer { get; set; }
        public ObjID OriginalObjID { get; set; }
    }

    [Serializable]
    public class ObjVerDataForMIX
    {
        public ObjVerInfoForMIX ObjVerInfoForMIX { get; set; }
        public ObjectVersionEx ObjectData { get; set; }
        public PropertyValueCollection PropertyValues { get; set; }
        public PropertyValue VersionCommnentHistory { get; set; }
    }

    /// <summary>Kinds of vault users that the server handles on its own.</summary>
    public enum ExtensionAuthenticationSpecialUserType
    {
        None = 0,
        NotDefined = None,
        EAST_RequestingUser = None,
        CommonUser = 1,
        EAST_OtherUser = CommonUser,
        Indexer = 2,
        IndexerUser = Indexer,
        IndexingUser = Indexer,
        EAST_BackgroundUser = Indexer,
        Permissions = 3,
        PermissionsUser = Permissions,
        PermissionCacheUpdatingUser = Permissions,
        SharedAuthentication = 4,
        AllVaultUsers = 5,
        Guest = 6,
        EAST_AnonymousUser = Guest,
        // The server's internal user is its background (indexing) user: ToCyviRelUserType maps it to CyviRelUserType.Internal.
        Internal = Indexer,
        Alias = 8,
    }

    /// <summary>Who is calling: the vault user and what the user may see.</summary>
    [Serializable]
    public class CallInformation
    {
        public int UserID { get; set; }
        public ExtensionAuthenticationSpecialUserType SpecialUserType { get; set; }
        public bool UserCanSeeAllObjects { get; set; }
        public bool UserCanEditAndDeleteAllObjects { get; set; }
        public bool UserCanSeeDeletedObjects { get; set; }
        public bool UserInteractionAllowed { get; set; }
    }

    [Serializable]
    public class NamedValueCollection : List<NamedValue> { }

    /// <summary>Authentication data for an external repository, as the server caches it.</summary>
    [Serializable]
    public class ExtensionAuthenticationResponse
    {
        public string ConfigurationName { get; set; }
        public string UserLoginAccount { get; set; }
        public NamedValueCollection Output { get; set; } = new NamedValueCollection();
    }

    /// <summary>An authentication plug-in configuration.</summary>
    [Serializable]
    public class PluginInfo
    {
        public string Name { get; set; }
        public string AssemblyName { get; set; }
        public string ConfigurationSource { get; set; }
        public NamedValueCollection Configuration { get; set; } = new NamedValueCollection();
        public bool IsDefault { get; set; }
    }

    [Serializable]
    public class PluginInfoCollection : List<PluginInfo> { }

    /// <summary>A user or group of an external repository as used in access control lists.</summary>
    [Serializable]
    public class RepositoryAclSubject
    {
        public string RepositoryName { get; set; }
        public string RepositoryDisplayName { get; set; }
        public string RepositorySubjectId { get; set; }
        public AccessControlEntrySubjectType RepositorySubjectType { get; set; }
        public string RepositorySubjectName { get; set; }
        public AccessControlEntrySubjectType InternalSubjectType { get; set; }
        public uint InternalSubjectId { get; set; }
    }

    [Serializable]
    public class RepositoryUserGroup
    {
        public string RepositoryName { get; set; }
        public string RepositoryDisplayName { get; set; }
        public string RepositoryGroupId { get; set; }
        public string RepositoryGroupName { get; set; }
        public AccessControlEntrySubjectType RepositoryGroupType { get; set; }
        public List<RepositoryAclSubject> Members { get; set; } = new List<RepositoryAclSubject>();
    }
}

namespace CyviRel.Common.Types
{
    public enum CyviRelUserType
    {
        None = 0,
        Guest = 1,
        Internal = 2,
        Alias = 3,
    }
}
