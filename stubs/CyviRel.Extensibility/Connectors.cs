// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// repository connector services, connections, sessions, crawlers and the data they return,
// written from 008's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.Authentication;

namespace CyviRel.Extensibility.ExternalRepositories
{
    // ---- declarations ----

    [Serializable]
    public class PropertyDeclaration
    {
        public string ExternalProperty { get; set; }
        public int? PropertyDefId { get; set; }
    }

    [Serializable]
    public class ObjectTypeDeclaration
    {
        public string ExternalType { get; set; }
        public int? ObjectTypeId { get; set; }
        public List<PropertyDeclaration> Properties { get; set; } = new List<PropertyDeclaration>();
    }

    [Serializable]
    public class AclOptions
    {
        public NamedAclUsage NamedAclUsage { get; set; }
        public int? NamedAclId { get; set; }
        public bool EnforceAcls { get; set; }
        public bool EnforceAclsForFolderContents { get; set; }
    }

    public class DebugOptionsDeclaration : MarshalByRefObject
    {
        public bool FastFolderCrawlerRefresh { get; set; }
        public bool ReportMissingPermissionsWhenRetrievingFolderContents { get; set; }
        public bool ShowErrorsInsteadOfIncompleteMetadata { get; set; }
        public bool TrackFiles { get; set; }
    }

    public class FolderCrawlerOptions : MarshalByRefObject
    {
        public int RefreshPeriodInHours { get; set; } = 23;
        public int NewObjectCheckPeriodInHours { get; set; } = 23;
        public bool IndexObjectDataAssociatedWithFolders { get; set; }
    }

    [Serializable]
    public class IndexingOptions
    {
        public bool Enabled { get; set; }
        public bool NotifyServerAboutChangesDuringIndexing { get; set; }
        public bool UseFolderCrawler { get; set; }
        public FolderCrawlerOptions FolderCrawlerOptions { get; set; } = new FolderCrawlerOptions();
    }

    [Serializable]
    public class SearchIndexOptions
    {
        public IndexingOptions MetadataIndexingOptions { get; set; } = new IndexingOptions();
        public IndexingOptions FiledataIndexingOptions { get; set; } = new IndexingOptions();
        public bool IndexAccessControlLists { get; set; }
        public bool EnforceVersionVisibilityToUserInSearches { get; set; }
        public bool ReactToChangesInObjects { get; set; } = true;
        public int ErrorLimitInOneBatch { get; set; } = 10;
    }

    [Serializable]
    public class AssociationMethod
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    [Serializable]
    public class AssociationOptions
    {
        public List<AssociationMethod> AssociationMethods { get; set; } = new List<AssociationMethod>();
        public bool GroupReplication { get; set; }
        public bool LoginUserAssociation { get; set; }
        public LoginGroupAssociation LoginGroupAssociation { get; set; }
    }

    /// <summary>The configuration of a repository connection: its name, mappings and options.</summary>
    public class RepositoryConnectorDeclaration : MarshalByRefObject
    {
        public bool Enabled { get; set; } = true;
        public string DisplayName { get; set; }
        public string RootFolderId { get; set; }
        public ExtensionAuthenticationMode AuthenticationMode { get; set; }
        public List<ObjectTypeDeclaration> ObjectTypes { get; set; } = new List<ObjectTypeDeclaration>();
        public AclOptions AclOptions { get; set; } = new AclOptions();
        public DebugOptionsDeclaration DebugOptions { get; set; } = new DebugOptionsDeclaration();
        public SearchIndexOptions SearchIndexOptions { get; set; } = new SearchIndexOptions();
        public AssociationOptions AssociationOptions { get; set; } = new AssociationOptions();
        public bool RemoveInvalidCredentials { get; set; }
    }

    // ---- connection information ----

    [Serializable]
    public class ConnectionInfo
    {
        public string IconId { get; set; }
        public string RootFolderId { get; set; }
        public AccountCapabilities AccountCapabilities { get; set; } = new AccountCapabilities();
    }


    /// <summary>An icon of the repository, by its id.</summary>
    [Serializable]
    public class RepositoryIcon : IDisposable
    {
        public RepositoryIcon(string iconId, System.Drawing.Icon icon) { IconId = iconId; Icon = icon; }

        public string IconId { get; private set; }
        public System.Drawing.Icon Icon { get; private set; }

        public void Dispose() { Icon?.Dispose(); }
    }

    // ---- object data ----

    [Serializable]
    public class ObjectCapabilities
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
    public class ObjectFileInfo
    {
        public FileVersionIdentity Identity { get; set; }
        public string Name { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public long Size { get; set; }
        public FileSizePrecision SizePrecision { get; set; }
    }

    [Serializable]
    public class ObjectVersionInfo
    {
        public ObjectVersionIdentity Identity { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string DisplayId { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsFolder { get; set; }
        public string IconId { get; set; }
        public FolderIdentity ParentFolderId { get; set; }
        public bool HasRelationships { get; set; }
        public FileContainerType FileContainerType { get; set; }
        public List<ObjectFileInfo> Files { get; set; } = new List<ObjectFileInfo>();
        public ObjectCapabilities ObjectCapabilities { get; set; } = new ObjectCapabilities();
    }

    /// <summary>A property value of an external object, by the external property name.</summary>
    [Serializable]
    public class PropertyValue
    {
        public PropertyValue() { }
        public PropertyValue(string propertyName) { PropertyName = propertyName; }

        public string PropertyName { get; set; }
        public virtual string DisplayValue => null;
    }

    [Serializable]
    public class TextPropertyValue : PropertyValue
    {
        public TextPropertyValue() { }
        public TextPropertyValue(string name, string value) : base(name) { Value = value; }

        public string Value { get; set; }
        public override string DisplayValue => Value;
    }

    /// <summary>The content of a file version, as a stream to read.</summary>
    public class FileContent : MarshalByRefObject, IDisposable
    {
        public FileContent(ObjectVersionInfo objectVersion, Stream content, long size)
        {
            ObjectVersion = objectVersion;
            Content = content;
            Size = size;
        }

        public ObjectVersionInfo ObjectVersion { get; private set; }
        public Stream Content { get; private set; }
        public long Size { get; private set; }

        public void Dispose() { Content?.Dispose(); }
    }

    /// <summary>A user or group of the repository.</summary>
    [Serializable]
    public class Subject
    {
        public Identity Identity { get; set; }
        public string Name { get; set; }
        public SubjectType SubjectType { get; set; }

        public static IEqualityComparer<Subject> EqualityComparer { get; } = new Comparer();

        private sealed class Comparer : IEqualityComparer<Subject>
        {
            public bool Equals(Subject x, Subject y)
                => ReferenceEquals(x, y) || (x != null && y != null && x.SubjectType == y.SubjectType && x.Identity?.Id == y.Identity?.Id);
            public int GetHashCode(Subject obj) => (obj.SubjectType + "/" + obj.Identity?.Id).GetHashCode();
        }
    }

    [Serializable]
    public class Permissions
    {
        public Subject Subject { get; set; }
        public PermissionType? Read { get; set; }
    }

    [Serializable]
    public class ObjectPermissions : Permissions
    {
        public PermissionType? Edit { get; set; }
        public PermissionType? Delete { get; set; }
        public PermissionType? ChangePermissions { get; set; }
    }

    [Serializable]
    public class ObjectPermissionsCollection : List<ObjectPermissions> { }

    [Serializable]
    public class FolderPermissionsCollection : List<Permissions> { }

    [Serializable]
    public class IndexingInfo
    {
        public DateTime? LastChange { get; set; }
    }

    /// <summary>A path of folders from the root.</summary>
    [Serializable]
    public class RepositoryPath
    {
        public List<FolderIdentity> Folders { get; set; } = new List<FolderIdentity>();
        public string DisplayName { get; set; }
    }

    [Serializable]
    public class Location
    {
        public RepositoryPath Path { get; set; } = new RepositoryPath();
        public string IconId { get; set; }
    }

    /// <summary>What a connector returns for an object version.</summary>
    [Serializable]
    public class ObjectVersionData
    {
        public ObjectVersionData(ObjectVersionIdentity identity) { Identity = identity; }

        public ObjectVersionIdentity Identity { get; private set; }
        public ObjectVersionInfo ObjectVersionInfo { get; set; }
        public List<PropertyValue> Properties { get; set; }
        public ObjectPermissionsCollection Permissions { get; set; }
        public IndexingInfo IndexingInfo { get; set; }
        public Location Location { get; set; }

        public bool IsValid() => Identity != null && ObjectVersionInfo != null && ObjectVersionInfo.Identity != null;
    }

    [Serializable]
    public class ObjectVersionDataResponse : Response<ObjectVersionIdentity, ObjectVersionData>
    {
        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ObjectVersionData result) : base(requestedIdentity, result) { }
        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ErrorInfo error) : base(requestedIdentity, error) { }
        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ErrorType error) : base(requestedIdentity, new ErrorInfo(error, error.ToString())) { }
    }

    [Serializable]
    public class ObjectVersionDataResponseCollection : List<ObjectVersionDataResponse>
    {
        public ObjectVersionDataResponseCollection() { }
        public ObjectVersionDataResponseCollection(IEnumerable<ObjectVersionDataResponse> items) : base(items) { }
    }

    public enum UnavailabilityReason
    {
        None = 0,
        NotAvailable = 1,
    }

    /// <summary>The answer to a change of an object: the new version data.</summary>
    [Serializable]
    public class UpdatedObjectVersionDataResponse : ObjectVersionDataResponse
    {
        public UpdatedObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ObjectVersionData result) : base(requestedIdentity, result) { }
        public UpdatedObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ErrorInfo error) : base(requestedIdentity, error) { }

        public UnavailabilityReason UnavailabilityReason { get; set; }
    }

    [Serializable]
    public class UpdatedObjectVersionDataResponseCollection : List<UpdatedObjectVersionDataResponse>
    {
        public UpdatedObjectVersionDataResponseCollection() { }
        public UpdatedObjectVersionDataResponseCollection(IEnumerable<UpdatedObjectVersionDataResponse> items) : base(items) { }
    }

    /// <summary>The result of a change of several objects.</summary>
    [Serializable]
    public class ObjectOperationResult
    {
        public ObjectOperationResult(UpdatedObjectVersionDataResponseCollection data, Exception exception = null)
        {
            ObjectVersionData = data;
            Exception = exception;
        }

        public UpdatedObjectVersionDataResponseCollection ObjectVersionData { get; private set; }
        public Exception Exception { get; private set; }
    }

    /// <summary>Whether a user sees a version and which version is the latest that the user sees.</summary>
    [Serializable]
    public class VersionVisibilityCheckResponse : IResponse
    {
        public ObjectVersionIdentity RequestedIdentity { get; set; }
        public bool Visible { get; set; }
        public ObjectVersionIdentity LatestVisibleVersionIdentity { get; set; }
        public ObjectVersionInfo LatestVisibleVersion { get; set; }
        public ErrorInfo Error { get; set; }
        public bool Successful => Error == null;

        Identity IResponse.RequestedIdentity => RequestedIdentity;
        object IResponse.Result => LatestVisibleVersion;

        public static VersionVisibilityCheckResponse CreateVisible(ObjectVersionIdentity identity)
            => new VersionVisibilityCheckResponse { RequestedIdentity = identity, Visible = true, LatestVisibleVersionIdentity = identity };

        public static VersionVisibilityCheckResponse CreateObjectNotVisible(ObjectVersionIdentity identity)
            => new VersionVisibilityCheckResponse { RequestedIdentity = identity, Visible = false };
    }

    /// <summary>Whether the user may read a file version.</summary>
    [Serializable]
    public class FileReadAccessResponse : IResponse
    {
        public ObjectFileVersionIdentity RequestedIdentity { get; set; }
        public bool ReadAccessAllowed { get; set; }
        public ErrorInfo Error { get; set; }
        public bool Successful => Error == null;

        Identity IResponse.RequestedIdentity => RequestedIdentity;
        object IResponse.Result => ReadAccessAllowed;
    }

    // ---- folder data ----

    [Serializable]
    public class FolderInfo
    {
        public FolderIdentity Identity { get; set; }
        public string Name { get; set; }
        public string IconId { get; set; }
        public bool IsRoot { get; set; }
        public RepositoryPath Path { get; set; } = new RepositoryPath();

        public bool IsValid() => Identity != null && !string.IsNullOrEmpty(Identity.Id);
    }

    [Serializable]
    public class FolderData
    {
        public FolderData(FolderIdentity identity) { Identity = identity; }

        public FolderIdentity Identity { get; private set; }
        public FolderInfo FolderInfo { get; set; }
        public FolderPermissionsCollection Permissions { get; set; }
        public ObjectVersionData ObjectData { get; set; }

        public bool IsValid() => Identity != null && FolderInfo != null;
    }

    [Serializable]
    public class FolderDataResponse : Response<FolderIdentity, FolderData>
    {
        public FolderDataResponse(FolderIdentity requestedIdentity, FolderData result) : base(requestedIdentity, result) { }
        public FolderDataResponse(FolderIdentity requestedIdentity, ErrorInfo error) : base(requestedIdentity, error) { }
    }

    /// <summary>The objects and subfolders of a folder.</summary>
    [Serializable]
    public class FolderContents
    {
        public FolderContents() { }

        public FolderContents(IEnumerable<ObjectVersionData> objects, IEnumerable<FolderData> folders)
        {
            Objects = objects.ToList();
            Folders = folders.ToList();
        }

        public List<ObjectVersionData> Objects { get; set; } = new List<ObjectVersionData>();
        public List<FolderData> Folders { get; set; } = new List<FolderData>();
    }

    // ---- users and groups ----

    [Serializable]
    public class UserIdentity : Identity
    {
        public UserIdentity(string id) : base(id) { }
    }

    [Serializable]
    public class UserGroupIdentity : Identity
    {
        public UserGroupIdentity(string id) : base(id) { }
    }

    [Serializable]
    public class SubjectAssociationProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class SubjectAssociationPropertyCollection : List<SubjectAssociationProperty> { }

    [Serializable]
    public class UserInfo
    {
        public UserIdentity Identity { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
    }

    [Serializable]
    public class GroupMemberships
    {
        public List<UserGroupInfo> UserGroups { get; set; } = new List<UserGroupInfo>();
    }

    public enum LoginGroupAssociation
    {
        No = 0,
        Yes = 1,
        IfNotAvailableFromOtherSources = 2,
    }

    [Serializable]
    public class UserData
    {
        public UserIdentity Identity => UserInfo?.Identity;
        public UserInfo UserInfo { get; set; }
        public GroupMemberships Memberships { get; set; }
        public SubjectAssociationPropertyCollection AssociationProperties { get; set; } = new SubjectAssociationPropertyCollection();
    }

    [Serializable]
    public class UserDataResponse : Response<UserIdentity, UserData>
    {
        public UserDataResponse(UserIdentity requestedIdentity, UserData result) : base(requestedIdentity, result) { }
        public UserDataResponse(UserIdentity requestedIdentity, ErrorInfo error) : base(requestedIdentity, error) { }
    }

    [Serializable]
    public class UserGroupDataResponse : Response<UserGroupIdentity, UserGroupData>
    {
        public UserGroupDataResponse(UserGroupIdentity requestedIdentity, UserGroupData result) : base(requestedIdentity, result) { }
        public UserGroupDataResponse(UserGroupIdentity requestedIdentity, ErrorInfo error) : base(requestedIdentity, error) { }
    }

    [Serializable]
    public class UserGroupInfo
    {
        public Identity Identity { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class GroupMembers
    {
        public List<Subject> Groups { get; set; } = new List<Subject>();
        public List<Subject> Users { get; set; } = new List<Subject>();
    }

    [Serializable]
    public class UserGroupData
    {
        public UserGroupInfo UserGroupInfo { get; set; }
        public GroupMembers Members { get; set; } = new GroupMembers();
        public SubjectAssociationPropertyCollection AssociationProperties { get; set; } = new SubjectAssociationPropertyCollection();
    }

    // ---- crawling ----

    /// <summary>A batch of changes found by a crawler.</summary>
    [Serializable]
    public class CrawlerResponse
    {
        public enum CrawlerIteration
        {
            OneTime = 0,
            InProgress = 1,
            ModificationsOnly = 2,
            NewAndModifiedObjects = 3,
            Complete = 4,
        }

        public CrawlerIteration Iteration { get; set; }
        public List<ObjectVersionIdentity> NewAndModifiedObjects { get; set; } = new List<ObjectVersionIdentity>();
        public List<ObjectIdentity> RemovedObjects { get; set; } = new List<ObjectIdentity>();
    }

    public interface ICrawler
    {
        bool HasMoreObjects { get; }
        bool CanReturnRemovedObjects { get; }
        CrawlerResponse GetNextBatch(int preferredBatchSize);
    }

    /// <summary>A crawler that walks the repository from a position it can report and return to.</summary>
    public abstract class CustomCrawler<TPosition> : MarshalByRefObject, ICrawler, IDisposable, IFullCrawler
    {
        /// <summary>The current position as JSON (data contract of the position type).</summary>
        public string GetCurrentPositionAsString()
        {
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(TPosition));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, GetCurrentPosition());
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>Moves to a position given as JSON; an empty string is the first position.</summary>
        public bool MoveToPosition(string position)
        {
            if (string.IsNullOrEmpty(position))
            {
                MoveToFirstPosition();
                return true;
            }
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(TPosition));
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(position)))
                return MoveToPosition((TPosition)serializer.ReadObject(stream));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        public abstract bool HasMoreObjects { get; }
        public abstract bool CanReturnRemovedObjects { get; }
        public abstract CrawlerResponse GetNextBatch(int preferredBatchSize);
        public abstract TPosition GetCurrentPosition();
        public abstract void MoveToFirstPosition();
        public abstract bool MoveToPosition(TPosition position);
    }

    /// <summary>A crawler that goes through the whole repository.</summary>
    public interface IFullCrawler : ICrawler, IDisposable
    {
        string GetCurrentPositionAsString();
        bool MoveToPosition(string position);
        void MoveToFirstPosition();
    }

    /// <summary>A crawler that follows the changes of the repository.</summary>
    public interface IDeltaCrawler : ICrawler, IDisposable
    {
        string GetCurrentPositionAsString();
        bool MoveToPosition(string position);
        void MoveToLatestPosition();
    }

    // ---- connector contract ----

    /// <summary>A service of an application that offers repository connections.</summary>
    public interface IRepositoryConnectorService : IService
    {
        IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool getAllConnectionIds);
        IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId);
    }

    /// <summary>A configured connection to one repository.</summary>
    public interface IRepositoryConnection
    {
        RepositoryConnectorDeclaration Declaration { get; }
        bool CanOpenSessions { get; }
        ConnectionInfo GetConnectionInfo();
        RepositoryIcon GetConnectionIcon();
        AuthenticationInfoCollection GetSupportedAuthentications(AuthenticationReason reason);
        ITerminology GetTerminology(RepositorySessionInformation sessionInformation);
        IRepositorySession Open(RepositorySessionInformation sessionInformation);
    }

    /// <summary>A session of one user with the repository.</summary>
    public interface IRepositorySession
    {
        UserData GetCurrentUserData(CyviRel.Extensibility.Hosting.ExternalRepositories.HostUserDataRequest request);
        IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> identities, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> identities);
        IEnumerable<FileReadAccessResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> identities);
        FileContent DownloadFile(ObjectIdentity objectIdentity, FileVersionIdentity fileIdentity, CyviRel.Extensibility.Hosting.ExternalRepositories.RequestPart objectInfoRequest);
    }

    public interface IFolderSource
    {
        FolderContents GetFolderContents(FolderIdentity folder, CyviRel.Extensibility.Hosting.ExternalRepositories.HostFolderContentsRequest request,
            CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest objectRequest, CyviRel.Extensibility.Hosting.ExternalRepositories.HostFolderDataRequest folderRequest);
        IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folders, CyviRel.Extensibility.Hosting.ExternalRepositories.HostFolderDataRequest request);
        IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folders);
    }

    /// <summary>A session that can change objects.</summary>
    public interface IObjectController
    {
        ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> objects, bool force, bool cancellable, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectVersionData RenameObject(ObjectVersionIdentity objectVersion, string newName, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectVersionData RenameFile(ObjectVersionIdentity objectVersion, FileVersionIdentity fileVersion, string newName, string newExtension, CyviRel.Extensibility.Hosting.ExternalRepositories.HostObjectVersionDataRequest request);
        ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectVersion, FileVersionIdentity fileVersion, Stream content);
        bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objects);
    }

    /// <summary>A session that knows the repository's users and groups.</summary>
    public interface IUserDataSource
    {
        IEnumerable<UserDataResponse> GetUserData(IEnumerable<UserIdentity> users, CyviRel.Extensibility.Hosting.ExternalRepositories.HostUserDataRequest request);
        IEnumerable<UserGroupDataResponse> GetUserGroupData(IEnumerable<UserGroupIdentity> groups, CyviRel.Extensibility.Hosting.ExternalRepositories.HostUserGroupDataRequest request);
        IEnumerable<UserGroupData> GetAllUserGroupData(CyviRel.Extensibility.Hosting.ExternalRepositories.HostUserGroupDataRequest request);
    }

    public interface IIconProvider
    {
        IEnumerable<RepositoryIcon> GetIcons(IEnumerable<string> iconIds);
    }

    /// <summary>A connection that brings its own crawlers.</summary>
    public interface ICustomCrawling
    {
        bool IsCrawlingAllowed(string repositoryName);
        IFullCrawler CreateFullCrawler(RepositorySessionInformation sessionInformation);
        IDeltaCrawler CreateDeltaCrawler(RepositorySessionInformation sessionInformation);
    }
}

namespace CyviRel.Extensibility.Authentication
{
    /// <summary>Authentication fields by name.</summary>
    [Serializable]
    public class AuthenticationProperties : Dictionary<string, string>
    {
        public AuthenticationProperties() { }
        public AuthenticationProperties(IDictionary<string, string> values) : base(values) { }
        protected AuthenticationProperties(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>The authentication data of a session: the authentication provider (configuration) and its fields.</summary>
    [Serializable]
    public class AuthenticationData
    {
        public AuthenticationData(string authenticationProvider, AuthenticationProperties data)
        {
            AuthenticationProvider = authenticationProvider;
            Data = data ?? new AuthenticationProperties();
        }

        public string AuthenticationProvider { get; private set; }
        public AuthenticationProperties Data { get; private set; }
    }

    /// <summary>Where a connector keeps and finds authentication data of a session (the server's cache).</summary>
    public interface IAuthenticationDataStore
    {
        void UpdateAuthenticationData(AuthenticationData data, string loginAccount);
        AuthenticationData RetrieveAuthenticationData(AuthenticationInfoCollection plugins);
    }

    /// <summary>What a connector is told when it opens a session.</summary>
    [Serializable]
    public class RepositorySessionInformation
    {
        public AuthenticationData AuthenticationData { get; protected set; }
        public CyviRel.Extensibility.ExternalRepositories.AuthenticationReason AuthenticationReason { get; protected set; }
    }

    [Serializable]
    public class AuthenticationInfo
    {
        public string Name { get; set; }
        public string ProviderName { get; set; }
        public bool IsDefault { get; set; }
        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
    }

    [Serializable]
    public class AuthenticationInfoCollection : List<AuthenticationInfo>
    {
        public AuthenticationInfoCollection() { }
        public AuthenticationInfoCollection(IEnumerable<AuthenticationInfo> items) : base(items) { }
    }

}
