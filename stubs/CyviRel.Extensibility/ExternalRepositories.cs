// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// the repository connector contract (identities, object and folder data, responses, errors, declarations)
// that 008 hosts, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;

namespace CyviRel.Extensibility
{
    /// <summary>Validity checks of connector data.</summary>
    public static class Validation
    {
        public static void AssertValidity(CyviRel.Extensibility.ExternalRepositories.ObjectVersionData data)
        {
            if (data == null || data.ObjectVersionInfo == null || data.ObjectVersionInfo.Identity == null)
                throw new ArgumentException("data");
        }
    }
}

namespace CyviRel.Extensibility.ExternalRepositories
{
    // ---- identities ----

    /// <summary>An item of an external repository, by its id in the repository.</summary>
    [Serializable]
    public class Identity
    {
        public Identity(string id) { Id = id; }

        public string Id { get; private set; }

        public override string ToString() => Id;

        /// <summary>Identities are values: equal when of the same kind and with the same parts (also across AppDomains).</summary>
        public override bool Equals(object obj) => obj != null && obj.GetType() == GetType() && obj.ToString() == ToString();
        public override int GetHashCode() => (ToString() ?? "").GetHashCode();
        public static bool operator ==(Identity x, Identity y) => ReferenceEquals(x, y) || (!ReferenceEquals(x, null) && x.Equals(y));
        public static bool operator !=(Identity x, Identity y) => !(x == y);
    }

    [Serializable]
    public class FolderIdentity : Identity
    {
        public FolderIdentity(string id) : base(id) { }

        public override bool Equals(object obj) => obj is FolderIdentity other && other.Id == Id;
        public override int GetHashCode() => (Id ?? "").GetHashCode();
    }

    /// <summary>An object of an external repository: its type and id.</summary>
    [Serializable]
    public class ObjectIdentity : Identity
    {
        public ObjectIdentity(string type, string id) : base(id) { Type = type; }

        public string Type { get; private set; }

        public static IEqualityComparer<ObjectIdentity> EqualityComparer { get; } = new Comparer();

        public override string ToString() => Type + "!" + Id;

        private sealed class Comparer : IEqualityComparer<ObjectIdentity>
        {
            public bool Equals(ObjectIdentity x, ObjectIdentity y)
                => ReferenceEquals(x, y) || (x != null && y != null && x.Type == y.Type && x.Id == y.Id);
            public int GetHashCode(ObjectIdentity obj) => (obj.Type + "!" + obj.Id).GetHashCode();
        }
    }

    /// <summary>A version of an object; without a version id it is the latest version.</summary>
    [Serializable]
    public class ObjectVersionIdentity : ObjectIdentity
    {
        public ObjectVersionIdentity(string type, string id, string versionId, long sortKey) : base(type, id)
        {
            VersionId = versionId;
            SortKey = sortKey;
        }

        public string VersionId { get; private set; }
        public long SortKey { get; private set; }
        public bool IsLatest => VersionId == null;

        public override string ToString() => base.ToString() + (IsLatest ? "" : "@" + VersionId);
    }

    /// <summary>A version of a file; without a version id it is the latest version.</summary>
    [Serializable]
    public class FileVersionIdentity : Identity
    {
        public FileVersionIdentity(string id, string fileVersionId, long sortKey) : base(id)
        {
            FileVersionId = fileVersionId;
            SortKey = sortKey;
        }

        public string FileVersionId { get; private set; }
        public long SortKey { get; private set; }
        public bool IsLatest => FileVersionId == null;

        public override string ToString() => Id + (IsLatest ? "" : "@" + FileVersionId);
    }

    [Serializable]
    public class ObjectFileVersionIdentity : Identity
    {
        public ObjectFileVersionIdentity(ObjectIdentity objectIdentity, FileVersionIdentity fileVersionIdentity) : base(fileVersionIdentity?.Id)
        {
            ObjectIdentity = objectIdentity;
            FileVersionIdentity = fileVersionIdentity;
        }

        public ObjectIdentity ObjectIdentity { get; private set; }
        public FileVersionIdentity FileVersionIdentity { get; private set; }

        public override string ToString() => ObjectIdentity + "/" + FileVersionIdentity;
    }

    /// <summary>An item that also carries the vault's own id for it (e.g. a vault user).</summary>
    public interface IInternalIdentity<T>
    {
        T InternalIdentity { get; }
    }

    // ---- enumerations ----

    public enum RequestPartUsage
    {
        NotNeeded = 0,
        Ignored = NotNeeded,
        Unnecessary = NotNeeded,
        Optional = 1,
        Desired = Optional,
        Required = 2,
        Cached = 3,
        Valid = 4,
        HostEvaluatesThis = 5,
        CalledProviderEvaluatesThis = 6,
    }

    public enum ErrorType
    {
        General = 0,
        Server = 1,
        NotFound = 2,
        ItemNotFound = NotFound,
        ObjectNotFound = NotFound,
        NotFoundOnConnector = NotFound,
        NoResults = 3,
        AccessDenied = 4,
        ExtensionAccessDenied = 5,
        UserAuthenticationFailed = 6,
        FileObjectNotCheckedOut = 7,
    }

    public enum AuthenticationReason
    {
        Undefined = 0,
        UI = 1,
        UserAuthentication = UI,
        Automatic = 2,
        Background = 3,
        IndexingUser = 4,
        PermissionCacheUpdatingUser = 5,
        SharedAuthentication = 6,
        Anonymous = 7,
        ConnectorUser = 8,
    }

    public enum ExtensionAuthenticationMode
    {
        UserDefined = 0,
        UserNameAndPassword = 1,
        // Each user's own credentials: AuthenticationHelper calls it UserDefined, RepositoryConnectorHost RepositorySpecificCredentials.
        RepositorySpecificCredentials = UserDefined,
        SharedAuthentication = 3,
        AnonymousAccess = 4,
        InteractiveIndexingAccount = 5,
    }

    public enum FileContainerType
    {
        SingleFile = 0,
        ObjectIsFile = 1,
        MultiFile = 2,
    }

    public enum FileSizePrecision
    {
        Unknown = 0,
        Exact = 1,
    }

    public enum NamedAclUsage
    {
        Disabled = 0,
        Fallback = 1,
        Override = 2,
        FixedAcl = 3,
    }

    public enum SubjectType
    {
        User = 1,
        Group = 2,
        UserGroup = Group,
    }

    public enum VersionVisibilityCheckContext
    {
        Default = 0,
        Search = 1,
        External = 2,
    }

    public enum PermissionType
    {
        Unset = 0,
        Allow = 1,
        Deny = 2,
    }

    /// <summary>What the accounts of a connection can do.</summary>
    [Serializable]
    public class AccountCapabilities
    {
        public bool AnyAccountCanFetchAllPermissions { get; set; }
    }

    // ---- errors and responses ----

    [Serializable]
    public class ErrorInfo
    {
        public ErrorInfo(ErrorType type, string message) { Type = type; Message = message; }
        public ErrorInfo(ErrorType type, Exception exception) { Type = type; Exception = exception; Message = exception?.Message; }

        public ErrorType Type { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }

    /// <summary>An answer of a connector for one requested identity: a result or an error.</summary>
    public interface IResponse
    {
        Identity RequestedIdentity { get; }
        object Result { get; }
        ErrorInfo Error { get; }
        bool Successful { get; }
    }

    [Serializable]
    public class Response<TIdentity, TResult> : IResponse where TIdentity : class where TResult : class
    {
        public Response(TIdentity requestedIdentity, TResult result) { RequestedIdentity = requestedIdentity; Result = result; }
        public Response(TIdentity requestedIdentity, ErrorInfo error) { RequestedIdentity = requestedIdentity; Error = error; }

        public TIdentity RequestedIdentity { get; private set; }
        public TResult Result { get; private set; }
        public ErrorInfo Error { get; private set; }
        public bool Successful => Error == null;

        Identity IResponse.RequestedIdentity => RequestedIdentity as Identity;
        object IResponse.Result => Result;
    }

    /// <summary>The result of a call that changed an item.</summary>
    [Serializable]
    public class CallResult<T>
    {
        public CallResult(T result) { Result = result; }
        public CallResult(ErrorInfo error) { Error = error; }

        public T Result { get; private set; }
        public ErrorInfo Error { get; private set; }
        public bool Successful => Error == null;
    }
}
