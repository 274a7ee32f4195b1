// Stand-in for a third-party vault application (not shipped with these files): what a session of the local
// folder connector changes (delete to ".deleted", undelete, destroy, rename, upload, locks held in memory),
// the repository's users and groups (users.json) and its icons (icons/*.ico beside this assembly).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;

namespace CyviRel.VaultApplication.LocalFolder
{
    public partial class LocalFolderSession : IObjectController, IUserDataSource, IIconProvider
    {
        private string UserName => this.user?.Name ?? "";

        /// <summary>Applies the change to each object that exists and that the user may change; the others get their error.</summary>
        private ObjectOperationResult Change(IReadOnlyList<ObjectVersionIdentity> objects, string right, Func<FileInfo, FileInfo> change, bool destroy = false)
        {
            var result = new UpdatedObjectVersionDataResponseCollection();
            foreach (var identity in objects)
            {
                var file = FileOf(identity.Id);
                string holder = null;
                lock (this.directory.Locks)
                    this.directory.Locks.TryGetValue(identity.Id, out holder);
                var error = file == null ? new ErrorInfo(ErrorType.ObjectNotFound, "No object " + identity.Id + ".")
                    : !Can(right) ? new ErrorInfo(ErrorType.AccessDenied, UserName + " may not " + right + " " + identity.Id + ".")
                    : holder != null && holder != UserName ? new ErrorInfo(ErrorType.AccessDenied, identity.Id + " is locked by " + holder + ".")
                    : null;
                if (error != null)
                {
                    result.Add(new UpdatedObjectVersionDataResponse(identity, error));
                    continue;
                }
                var before = FileData(file);
                var changed = change(file);
                if (destroy)
                {
                    before.ObjectVersionInfo.IsDeleted = true;
                    before.ObjectVersionInfo.DeletedAt = DateTime.UtcNow;
                }
                result.Add(new UpdatedObjectVersionDataResponse(identity, destroy ? before : FileData(changed)));
            }
            return new ObjectOperationResult(result);
        }

        private FileInfo Move(FileInfo file, string to)
        {
            string from = IdOf(file.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            file.MoveTo(to);
            lock (this.directory.Locks)
            {
                if (this.directory.Locks.TryGetValue(from, out string holder) && this.directory.Locks.Remove(from))
                    this.directory.Locks[IdOf(to)] = holder;
            }
            return new FileInfo(to);
        }

        private ObjectOperationResult Lock(IReadOnlyList<ObjectVersionIdentity> objects, Func<string, bool> allowed, bool locking)
        {
            var result = new UpdatedObjectVersionDataResponseCollection();
            foreach (var identity in objects)
            {
                var file = new FileInfo(FullPath(identity.Id));
                lock (this.directory.Locks)
                {
                    this.directory.Locks.TryGetValue(identity.Id, out string holder);
                    var error = !file.Exists ? new ErrorInfo(ErrorType.ObjectNotFound, "No object " + identity.Id + ".")
                        : locking && !Can("edit") ? new ErrorInfo(ErrorType.AccessDenied, UserName + " may not edit " + identity.Id + ".")
                        : !locking && holder == null ? new ErrorInfo(ErrorType.FileObjectNotCheckedOut, identity.Id + " is not locked.")
                        : !allowed(holder) ? new ErrorInfo(ErrorType.AccessDenied, identity.Id + " is locked by " + holder + ".")
                        : null;
                    if (error == null && locking)
                        this.directory.Locks[identity.Id] = UserName;
                    else if (error == null)
                        this.directory.Locks.Remove(identity.Id);
                    result.Add(error == null ? new UpdatedObjectVersionDataResponse(identity, FileData(file)) : new UpdatedObjectVersionDataResponse(identity, error));
                }
            }
            return new ObjectOperationResult(result);
        }

        public ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, HostObjectVersionDataRequest request)
            => Lock(objects, holder => holder == null || holder == UserName, true);

        public ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, HostObjectVersionDataRequest request)
            => Lock(objects, holder => holder == UserName, false);

        public ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> objects, bool force, bool cancellable, HostObjectVersionDataRequest request)
            => Lock(objects, holder => force || holder == UserName, false);

        public bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objects)
        {
            lock (this.directory.Locks)
                return objects.All(o => this.directory.Locks.TryGetValue(o.Id, out string holder) && holder == UserName);
        }

        public ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, HostObjectVersionDataRequest request)
            => Change(objects, "delete", file =>
            {
                if (IsDeleted(file))
                    return file;
                var deleted = Move(file, Path.Combine(this.Trash, file.FullName.Substring(this.root.Length).TrimStart(Path.DirectorySeparatorChar)));
                deleted.LastAccessTimeUtc = DateTime.UtcNow;
                return deleted;
            });

        public ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, HostObjectVersionDataRequest request)
            => Change(objects, "delete", file =>
            {
                file.Delete();
                lock (this.directory.Locks)
                    this.directory.Locks.Remove(IdOf(file.FullName));
                return null;
            }, destroy: true);

        public ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objects, bool cancellable, HostObjectVersionDataRequest request)
            => Change(objects, "delete", file => IsDeleted(file) ? Move(file, FullPath(IdOf(file.FullName))) : file);

        private bool IsDeleted(FileInfo file) => file.FullName.StartsWith(this.Trash + Path.DirectorySeparatorChar);

        private ObjectVersionData Rename(ObjectVersionIdentity objectVersion, string newFileName)
        {
            if (newFileName.IndexOfAny(new[] { '/', '\\' }) >= 0 || newFileName.StartsWith("."))
                throw new ArgumentException("Invalid name " + newFileName + ".");
            var result = Change(new[] { objectVersion }, "edit", file => IsDeleted(file) ? file : Move(file, Path.Combine(file.DirectoryName, newFileName)))
                .ObjectVersionData.Single();
            if (!result.Successful)
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(result.Error.Type, result.Error.Message);
            return result.Result;
        }

        public ObjectVersionData RenameObject(ObjectVersionIdentity objectVersion, string newName, HostObjectVersionDataRequest request)
            => Rename(objectVersion, newName + Path.GetExtension(objectVersion.Id));

        public ObjectVersionData RenameFile(ObjectVersionIdentity objectVersion, FileVersionIdentity fileVersion, string newName, string newExtension, HostObjectVersionDataRequest request)
            => Rename(objectVersion, string.IsNullOrEmpty(newExtension) ? newName : newName + "." + newExtension.TrimStart('.'));

        /// <summary>Writes the content as the file's new version; the version is the new modification time.</summary>
        public ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectVersion, FileVersionIdentity fileVersion, Stream content)
        {
            var written = Change(new[] { objectVersion }, "edit", file =>
            {
                var before = file.LastWriteTimeUtc;
                using (var target = file.Open(FileMode.Create, FileAccess.Write))
                    content.CopyTo(target);
                file.Refresh();
                if (file.LastWriteTimeUtc <= before)
                    file.LastWriteTimeUtc = before.AddMilliseconds(1);
                return file;
            }).ObjectVersionData.Single();
            if (!written.Successful)
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(written.Error.Type, written.Error.Message);
            return written.Result.Identity;
        }

        public IEnumerable<UserDataResponse> GetUserData(IEnumerable<UserIdentity> users, HostUserDataRequest request)
            => users.Select(identity =>
            {
                var found = this.directory.Users.FirstOrDefault(u => string.Equals(u.Name, identity.Id, StringComparison.OrdinalIgnoreCase));
                return found == null ? new UserDataResponse(identity, new ErrorInfo(ErrorType.ItemNotFound, "No user " + identity.Id + "."))
                    : new UserDataResponse(identity, this.directory.UserDataOf(found));
            }).ToList();

        public IEnumerable<UserGroupDataResponse> GetUserGroupData(IEnumerable<UserGroupIdentity> groups, HostUserGroupDataRequest request)
            => groups.Select(identity =>
            {
                var found = this.directory.Groups.FirstOrDefault(g => g.Id == identity.Id);
                return found == null ? new UserGroupDataResponse(identity, new ErrorInfo(ErrorType.ItemNotFound, "No group " + identity.Id + "."))
                    : new UserGroupDataResponse(identity, this.directory.GroupDataOf(found));
            }).ToList();

        public IEnumerable<UserGroupData> GetAllUserGroupData(HostUserGroupDataRequest request)
            => this.directory.Groups.Select(this.directory.GroupDataOf).ToList();

        /// <summary>The icon icons/ID.ico beside this assembly, or null.</summary>
        internal static RepositoryIcon Icon(string iconId)
        {
            string path = Path.Combine(LocalFolderDirectory.Folder, "icons", iconId + ".ico");
            return File.Exists(path) ? new RepositoryIcon(iconId, new System.Drawing.Icon(path)) : null;
        }

        public IEnumerable<RepositoryIcon> GetIcons(IEnumerable<string> iconIds)
            => iconIds.Select(Icon).Where(icon => icon != null).ToList();
    }
}
