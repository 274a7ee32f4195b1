// Stand-in for a third-party vault application (not shipped with these files): the connection to a local
// folder and its sessions, which read the folder through the file system. Users log in with a name and a
// password from users.json; deleted files are kept in the hidden folder ".deleted" until they are destroyed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.VaultApplication.LocalFolder
{
    public class LocalFolderConnection : MarshalByRefObject, IRepositoryConnection
    {
        private readonly string root;
        private readonly LocalFolderDirectory directory = LocalFolderDirectory.Load();

        public LocalFolderConnection(string root)
        {
            this.root = Path.GetFullPath(root);
            this.Declaration = new RepositoryConnectorDeclaration
            {
                DisplayName = "Local folder " + this.root,
                RootFolderId = LocalFolderSession.RootId,
                AuthenticationMode = ExtensionAuthenticationMode.RepositorySpecificCredentials,
                RemoveInvalidCredentials = true,
                AssociationOptions = new AssociationOptions { GroupReplication = true, AssociationMethods = { new AssociationMethod { Name = "email", Enabled = true } } },
                SearchIndexOptions = new SearchIndexOptions
                {
                    MetadataIndexingOptions = new IndexingOptions { Enabled = true, UseFolderCrawler = true },
                    FiledataIndexingOptions = new IndexingOptions { Enabled = true, UseFolderCrawler = true },
                },
                ObjectTypes = new List<ObjectTypeDeclaration>
                {
                    new ObjectTypeDeclaration
                    {
                        ExternalType = LocalFolderSession.FileType,
                        ObjectTypeId = 0,
                        Properties = new List<PropertyDeclaration> { new PropertyDeclaration { ExternalProperty = "Name", PropertyDefId = 0 } },
                    },
                },
            };
        }

        public RepositoryConnectorDeclaration Declaration { get; }

        public bool CanOpenSessions => Directory.Exists(this.root);

        public ConnectionInfo GetConnectionInfo() => new ConnectionInfo
        {
            IconId = "localfolder",
            RootFolderId = LocalFolderSession.RootId,
            AccountCapabilities = new AccountCapabilities { AnyAccountCanFetchAllPermissions = true },
        };

        public RepositoryIcon GetConnectionIcon() => LocalFolderSession.Icon("localfolder");

        /// <summary>Every user (the indexing account too) logs in with a user name and a password of users.json.</summary>
        public AuthenticationInfoCollection GetSupportedAuthentications(AuthenticationReason reason)
            => new AuthenticationInfoCollection { new AuthenticationInfo { Name = "LocalFolder", ProviderName = "password", IsDefault = true,
                Configuration = { ["fields"] = "UserName,Password" } } };

        public ITerminology GetTerminology(RepositorySessionInformation sessionInformation) => null;

        public IRepositorySession Open(RepositorySessionInformation sessionInformation)
            => new LocalFolderSession(this.root, this.directory, this.directory.Authenticate(sessionInformation?.AuthenticationData?.Data));

        /// <summary>A session of the application itself (its extension method), with every right.</summary>
        internal LocalFolderSession OpenForApplication() => new LocalFolderSession(this.root, this.directory, null);

        public override object InitializeLifetimeService() => null;
    }

    public partial class LocalFolderSession : MarshalByRefObject, IRepositorySession, IFolderSource, IDisposable
    {
        public const string FileType = "file";

        private readonly string root;
        private readonly LocalFolderDirectory directory;
        private readonly LocalFolderDirectory.User user;
        private bool disposed;

        public LocalFolderSession(string root, LocalFolderDirectory directory, LocalFolderDirectory.User user)
        {
            this.root = root;
            this.directory = directory;
            this.user = user;
        }

        private string Trash => Path.Combine(this.root, ".deleted");

        /// <summary>Whether the session's user has the right ("read", "edit", "delete"); the application itself has all.</summary>
        private bool Can(string right) => Open().user == null || this.directory.Can(this.user, right);

        private LocalFolderSession Open() => this.disposed ? throw new ObjectDisposedException("The session of " + this.user?.Name + " is closed.") : this;

        /// <summary>Closes the session: later calls are refused.</summary>
        public void Dispose() => this.disposed = true;

        /// <summary>Ids are paths under the root with "/" separators; "/" is the root.</summary>
        public const string RootId = "/";

        internal static string ToId(string relativePath)
        {
            string id = relativePath.Replace('\\', '/').Trim('/');
            return id.Length == 0 ? RootId : id;
        }

        private string FullPath(string id)
        {
            string full = Path.GetFullPath(Path.Combine(this.root, (id ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar)));
            if (full != this.root && !full.StartsWith(this.root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                throw new ArgumentException("The path " + id + " is outside the repository.");
            return full;
        }

        private string IdOf(string fullPath)
        {
            string under = fullPath.StartsWith(this.Trash + Path.DirectorySeparatorChar) ? this.Trash : this.root;
            return fullPath.Length <= under.Length ? RootId : ToId(fullPath.Substring(under.Length));
        }

        /// <summary>The file of an object id: the file under the root, or else the deleted file; null if neither exists.</summary>
        private FileInfo FileOf(string id)
        {
            var file = new FileInfo(FullPath(id));
            var deleted = new FileInfo(Path.Combine(this.Trash, FullPath(id).Substring(this.root.Length).TrimStart(Path.DirectorySeparatorChar)));
            return file.Exists ? file : deleted.Exists ? deleted : null;
        }

        private ObjectVersionData FileData(FileInfo file)
        {
            var identity = new ObjectVersionIdentity(FileType, IdOf(file.FullName), file.LastWriteTimeUtc.Ticks.ToString(), file.LastWriteTimeUtc.Ticks);
            string parent = IdOf(file.DirectoryName);
            bool deleted = file.FullName.StartsWith(this.Trash + Path.DirectorySeparatorChar);
            return new ObjectVersionData(identity)
            {
                ObjectVersionInfo = new ObjectVersionInfo
                {
                    Identity = identity,
                    Type = FileType,
                    Name = Path.GetFileNameWithoutExtension(file.Name),
                    DisplayId = identity.Id,
                    CreatedAt = file.CreationTimeUtc,
                    ModifiedAt = file.LastWriteTimeUtc,
                    IsDeleted = deleted,
                    DeletedAt = deleted ? file.LastAccessTimeUtc : (DateTime?)null,
                    ParentFolderId = new FolderIdentity(parent),
                    ObjectCapabilities = new ObjectCapabilities { CanBeDeleted = !deleted, CanBeDestroyed = true, CanBeUndeleted = deleted, CanBeRenamed = !deleted, EditableFiles = !deleted },
                    FileContainerType = FileContainerType.ObjectIsFile,
                    Files = new List<ObjectFileInfo>
                    {
                        new ObjectFileInfo
                        {
                            Identity = new FileVersionIdentity(identity.Id, identity.VersionId, identity.SortKey),
                            Name = file.Name,
                            CreatedAt = file.CreationTimeUtc,
                            ModifiedAt = file.LastWriteTimeUtc,
                            Size = file.Length,
                            SizePrecision = FileSizePrecision.Exact,
                        },
                    },
                },
                Properties = new List<PropertyValue> { new TextPropertyValue("Name", file.Name) },
                Permissions = this.directory.Permissions(),
                Location = new Location { Path = PathTo(parent), IconId = "folder" },
                IndexingInfo = new IndexingInfo { LastChange = file.LastWriteTimeUtc },
            };
        }

        private RepositoryPath PathTo(string folderId)
        {
            var path = new RepositoryPath { DisplayName = "/" + folderId.Trim('/') };
            path.Folders.Add(new FolderIdentity(RootId));
            string current = "";
            foreach (string part in folderId.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.Length == 0 ? part : current + "/" + part;
                path.Folders.Add(new FolderIdentity(current));
            }
            return path;
        }

        private FolderData FolderDataOf(DirectoryInfo directory)
        {
            string id = IdOf(directory.FullName);
            return new FolderData(new FolderIdentity(id))
            {
                FolderInfo = new FolderInfo
                {
                    Identity = new FolderIdentity(id),
                    Name = id == RootId ? Path.GetFileName(this.root) : directory.Name,
                    IconId = "folder",
                    IsRoot = id == RootId,
                    Path = PathTo(id),
                },
                Permissions = this.directory.FolderPermissions(),
            };
        }

        public UserData GetCurrentUserData(HostUserDataRequest request) => this.directory.UserDataOf(Open().user);

        public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> identities, HostObjectVersionDataRequest request)
        {
            var result = new List<ObjectVersionDataResponse>();
            foreach (var identity in identities)
            {
                var file = identity.Type == FileType ? FileOf(identity.Id) : null;
                result.Add(file == null || !Can("read") ? new ObjectVersionDataResponse(identity, ErrorType.ItemNotFound)
                    : identity.IsLatest || identity.VersionId == FileData(file).Identity.VersionId ? new ObjectVersionDataResponse(identity, FileData(file))
                    : new ObjectVersionDataResponse(identity, new ErrorInfo(ErrorType.ItemNotFound, "The folder keeps only the latest version of " + identity.Id + ".")));
            }
            return result;
        }

        public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> identities)
            => identities.Select(identity =>
            {
                var file = FileOf(identity.Id);
                if (file == null || !Can("read"))
                    return VersionVisibilityCheckResponse.CreateObjectNotVisible(identity);
                var latest = FileData(file);
                return new VersionVisibilityCheckResponse
                {
                    RequestedIdentity = identity,
                    Visible = identity.IsLatest || identity.VersionId == latest.Identity.VersionId,
                    LatestVisibleVersionIdentity = latest.Identity,
                    LatestVisibleVersion = latest.ObjectVersionInfo,
                };
            }).ToList();

        public IEnumerable<FileReadAccessResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> identities)
            => identities.Select(identity => new FileReadAccessResponse
            {
                RequestedIdentity = identity,
                ReadAccessAllowed = Can("read") && FileOf(identity.ObjectIdentity.Id) != null,
            }).ToList();

        public FileContent DownloadFile(ObjectIdentity objectIdentity, FileVersionIdentity fileIdentity, RequestPart objectInfoRequest)
        {
            var file = FileOf(objectIdentity.Id);
            if (file == null || !Can("read"))
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException("No file " + objectIdentity.Id + ".");
            return new FileContent(FileData(file).ObjectVersionInfo, file.OpenRead(), file.Length);
        }

        public FolderContents GetFolderContents(FolderIdentity folder, HostFolderContentsRequest request,
            HostObjectVersionDataRequest objectRequest, HostFolderDataRequest folderRequest)
        {
            var directory = new DirectoryInfo(FullPath(folder.Id));
            if (!directory.Exists)
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException("No folder " + folder.Id + ".");
            int limit = request?.ResultLimit > 0 ? request.ResultLimit.Value : int.MaxValue;
            return new FolderContents(
                directory.GetFiles().Where(f => !f.Name.StartsWith(".")).OrderBy(f => f.Name, StringComparer.Ordinal).Take(limit).Select(FileData),
                directory.GetDirectories().Where(d => !d.Name.StartsWith(".")).OrderBy(d => d.Name, StringComparer.Ordinal).Take(limit).Select(FolderDataOf));
        }

        public IEnumerable<FolderDataResponse> GetFolderData(IReadOnlyList<FolderIdentity> folders, HostFolderDataRequest request)
            => folders.Select(folder =>
            {
                var directory = new DirectoryInfo(FullPath(folder.Id));
                return directory.Exists
                    ? new FolderDataResponse(folder, FolderDataOf(directory))
                    : new FolderDataResponse(folder, new ErrorInfo(ErrorType.ItemNotFound, "No folder " + folder.Id + "."));
            }).ToList();

        public IEnumerable<Location> GetFoldersAsLocations(IReadOnlyList<FolderIdentity> folders)
            => folders.Select(folder => new Location { Path = PathTo(folder.Id), IconId = "folder" }).ToList();

        public override object InitializeLifetimeService() => null;
    }
}
