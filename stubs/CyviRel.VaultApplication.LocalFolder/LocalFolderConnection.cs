// Stand-in for a third-party vault application (not shipped with these files): the connection to a local
// folder and its sessions, which read the folder through the file system.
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

        public LocalFolderConnection(string root)
        {
            this.root = Path.GetFullPath(root);
            this.Declaration = new RepositoryConnectorDeclaration
            {
                DisplayName = "Local folder " + this.root,
                RootFolderId = "",
                AuthenticationMode = ExtensionAuthenticationMode.AnonymousAccess,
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
            IconId = "folder",
            RootFolderId = "",
            AccountCapabilities = new AccountCapabilities { AnyAccountCanFetchAllPermissions = true },
        };

        public RepositoryIcon GetConnectionIcon() => null;

        /// <summary>The folder is read with the server's account: anonymous access only.</summary>
        public AuthenticationInfoCollection GetSupportedAuthentications(AuthenticationReason reason)
            => new AuthenticationInfoCollection { new AuthenticationInfo { Name = "Anonymous", ProviderName = "none", IsDefault = true } };

        public ITerminology GetTerminology(RepositorySessionInformation sessionInformation) => null;

        public IRepositorySession Open(RepositorySessionInformation sessionInformation) => new LocalFolderSession(this.root);

        public override object InitializeLifetimeService() => null;
    }

    public class LocalFolderSession : MarshalByRefObject, IRepositorySession, IFolderSource
    {
        public const string FileType = "file";

        private readonly string root;

        public LocalFolderSession(string root) { this.root = root; }

        /// <summary>Ids are paths under the root with "/" separators; "" is the root.</summary>
        internal static string ToId(string relativePath) => relativePath.Replace('\\', '/').Trim('/');

        private string FullPath(string id)
        {
            string full = Path.GetFullPath(Path.Combine(this.root, (id ?? "").Replace('/', Path.DirectorySeparatorChar)));
            if (full != this.root && !full.StartsWith(this.root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                throw new ArgumentException("The path " + id + " is outside the repository.");
            return full;
        }

        private string IdOf(string fullPath)
            => fullPath.Length <= this.root.Length ? "" : ToId(fullPath.Substring(this.root.Length));

        private ObjectVersionData FileData(FileInfo file)
        {
            var identity = new ObjectVersionIdentity(FileType, IdOf(file.FullName), file.LastWriteTimeUtc.Ticks.ToString(), file.LastWriteTimeUtc.Ticks);
            string parent = IdOf(file.DirectoryName);
            return new ObjectVersionData(identity)
            {
                ObjectVersionInfo = new ObjectVersionInfo
                {
                    Identity = identity,
                    Type = FileType,
                    Name = file.Name,
                    DisplayId = identity.Id,
                    CreatedAt = file.CreationTimeUtc,
                    ModifiedAt = file.LastWriteTimeUtc,
                    ParentFolderId = new FolderIdentity(parent),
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
                Location = new Location { Path = PathTo(parent), IconId = "folder" },
                IndexingInfo = new IndexingInfo { LastChange = file.LastWriteTimeUtc },
            };
        }

        private RepositoryPath PathTo(string folderId)
        {
            var path = new RepositoryPath { DisplayName = "/" + folderId };
            path.Folders.Add(new FolderIdentity(""));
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
                    Name = id.Length == 0 ? Path.GetFileName(this.root) : directory.Name,
                    IconId = "folder",
                    IsRoot = id.Length == 0,
                    Path = PathTo(id),
                },
            };
        }

        public UserData GetCurrentUserData(HostUserDataRequest request)
            => new UserData { UserInfo = new UserInfo { Identity = new UserIdentity(Environment.UserName), UserName = Environment.UserName } };

        public IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> identities, HostObjectVersionDataRequest request)
        {
            var result = new List<ObjectVersionDataResponse>();
            foreach (var identity in identities)
            {
                var file = new FileInfo(FullPath(identity.Id));
                result.Add(identity.Type == FileType && file.Exists
                    ? new ObjectVersionDataResponse(identity, FileData(file))
                    : new ObjectVersionDataResponse(identity, ErrorType.ItemNotFound));
            }
            return result;
        }

        public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> identities)
            => identities.Select(identity =>
            {
                var file = new FileInfo(FullPath(identity.Id));
                if (!file.Exists)
                    return VersionVisibilityCheckResponse.CreateObjectNotVisible(identity);
                var latest = FileData(file);
                return new VersionVisibilityCheckResponse
                {
                    RequestedIdentity = identity,
                    Visible = true,
                    LatestVisibleVersionIdentity = latest.Identity,
                    LatestVisibleVersion = latest.ObjectVersionInfo,
                };
            }).ToList();

        public IEnumerable<FileReadAccessResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> identities)
            => identities.Select(identity => new FileReadAccessResponse
            {
                RequestedIdentity = identity,
                ReadAccessAllowed = File.Exists(FullPath(identity.ObjectIdentity.Id)),
            }).ToList();

        public FileContent DownloadFile(ObjectIdentity objectIdentity, FileVersionIdentity fileIdentity, RequestPart objectInfoRequest)
        {
            var file = new FileInfo(FullPath(objectIdentity.Id));
            return new FileContent(FileData(file).ObjectVersionInfo, file.OpenRead(), file.Length);
        }

        public FolderContents GetFolderContents(FolderIdentity folder, HostFolderContentsRequest request,
            HostObjectVersionDataRequest objectRequest, HostFolderDataRequest folderRequest)
        {
            var directory = new DirectoryInfo(FullPath(folder.Id));
            if (!directory.Exists)
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException("No folder " + folder.Id + ".");
            int limit = request?.ResultLimit ?? int.MaxValue;
            return new FolderContents(
                directory.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Take(limit).Select(FileData),
                directory.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal).Take(limit).Select(FolderDataOf));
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
