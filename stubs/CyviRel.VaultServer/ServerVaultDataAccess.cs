// Stand-in for the native vault server's data access for the external connector host (IServerVaultDataAccess;
// not shipped with these files): answers from the stand-in vault's data (stubs/CyviRelAPI/vaultdata.json),
// keeps the extension authentication cache and what the host reports, and writes reports to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.ExternalConnectorHost;
using API = CyviRelAPI;

namespace CyviRel.VaultServer
{
    /// <summary>
    /// Answers the connector host's questions about the vault from the vault's loaded data.
    /// Property definitions, classes (the items of value list 1) and object types are each built on
    /// first read and kept until ClearMetadataStructureCaches clears them. Access checks go through
    /// Allows: a user who can edit and delete all objects passes at once; otherwise only entries
    /// for the caller's user id or for group 1 count, a deny decides at once, and at least one
    /// allow is needed. Extension authentication answers are cached by user id, or by special user
    /// type, together with the target. Exceptions the host reports, its notifications and its
    /// replicated groups are kept in lists or maps that are locked on each change, and each new
    /// replicated group gets the next id from 101 in the order first seen.
    /// </summary>
    public class ServerVaultDataAccess : MarshalByRefObject, IServerVaultDataAccess
    {
        private readonly API.Vault vault;
        private readonly Dictionary<string, ExtensionAuthenticationResponse> authenticationCache = new Dictionary<string, ExtensionAuthenticationResponse>();
        private Dictionary<int, PropertyDef> propertyDefs;
        private Dictionary<int, Class> classes;
        private Dictionary<int, ObjectTypeBasic> objectTypes;

        public ServerVaultDataAccess(API.Vault vault) { this.vault = vault; }

        private API.VaultData Data => this.vault.Data;

        /// <summary>What the host reported (exceptions, as "author: message").</summary>
        public List<string> Reports { get; } = new List<string>();

        /// <summary>What the host told the server (indexer events, changes, associations).</summary>
        public List<string> Notifications { get; } = new List<string>();

        public API.Vault Vault => this.vault;

        public override object InitializeLifetimeService() => null;

        public void ReportException(string authorIdentity, Exception exception, bool reportAsWarning)
        {
            string line = authorIdentity + ": " + (exception?.GetType().Name + ": " + exception?.Message);
            lock (this.Reports)
                this.Reports.Add(line);
            Console.Error.WriteLine("[server] " + (reportAsWarning ? "warning " : "error ") + line);
        }

        // ---- metadata structure ----

        public IReadOnlyDictionary<int, PropertyDef> PropertyDefs
            => this.propertyDefs ?? (this.propertyDefs = Data.PropertyDefs.ToDictionary(p => p.ID, p => new PropertyDef
            {
                ID = p.ID,
                Name = p.Name,
                Datatype = ToDataType(p.DataType),
                ValueList = p.ValueList,
                AllowForAllObjectTypes = true,
            }));

        /// <summary>The classes: the items of the value list "Classes" (value list 1).</summary>
        public IReadOnlyDictionary<int, Class> Classes
            => this.classes ?? (this.classes = (Data.ValueLists.FirstOrDefault(l => l.ID == 1)?.Items ?? new Dictionary<int, string>())
                .ToDictionary(i => i.Key, i => new Class { ID = i.Key, Name = i.Value, ObjectType = 0 }));

        public IReadOnlyDictionary<int, ObjectTypeBasic> ObjectTypes
            => this.objectTypes ?? (this.objectTypes = Data.ObjectTypes.ToDictionary(t => t.ID, t => new ObjectTypeBasic
            {
                ID = t.ID,
                NameSingular = t.NameSingular,
                NamePlural = t.NamePlural,
            }));

        public void ClearMetadataStructureCaches()
        {
            this.propertyDefs = null;
            this.classes = null;
            this.objectTypes = null;
        }

        public PropertyDef GetPropertyDefinitionInfo(int propertyDef)
            => PropertyDefs.TryGetValue(propertyDef, out var result) ? result : throw new ArgumentException("No property definition " + propertyDef + ".");

        private static DataType ToDataType(API.MFDataType type) => (DataType)(int)type;

        // The stand-in's metadata has no GUIDs: every look-up by them finds nothing (-1). Aliases come from the vault's data.
        public int GetValueListItemByGuid(int valueList, string guid) => -1;
        public int GetPropertyDefIdByGuid(string guid) => -1;
        public int GetPropertyDefIdByAlias(string alias) => Data.IDByAlias(alias);
        public int GetValueListIdByGuid(string guid) => -1;
        public int GetValueListIdByAlias(string alias) => Data.IDByAlias(alias);
        public int GetClassIdByAlias(string alias) => Data.IDByAlias(alias);
        public int GetWorkflowIdByAlias(string alias) => Data.IDByAlias(alias);
        public int GetStateIdByAlias(string alias) => Data.IDByAlias(alias);
        public int GetStateTransitionIdByAlias(string alias) => Data.IDByAlias(alias);
        public int GetUserGroupIdByAlias(string alias) => Data.IDByAlias(alias);

        public List<ItemInfo> SearchForItems(CallInformation callinfo, int propertyDef, string searchString)
        {
            var list = Data.ValueLists.FirstOrDefault(l => l.ID == GetPropertyDefinitionInfo(propertyDef).ValueList);
            return (list?.Items ?? new Dictionary<int, string>())
                .Where(i => i.Value.IndexOf(searchString ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(i => new ItemInfo { ID = i.Key, Name = i.Value, ValueList = list.ID }).ToList();
        }

        public ItemInfo GetValueListItem(CallInformation callinfo, int valueList, int propertyDef, int valueListItemId)
        {
            if (valueList < 0)
                valueList = GetPropertyDefinitionInfo(propertyDef).ValueList;
            var list = Data.ValueLists.FirstOrDefault(l => l.ID == valueList);
            return list != null && list.Items.TryGetValue(valueListItemId, out var name)
                ? new ItemInfo { ID = valueListItemId, Name = name, ValueList = valueList } : null;
        }

        public TypedValue ConvertTypedValueFromAPIToCommon(API.TypedValue tv)
        {
            if (tv == null)
                return null;
            var type = ToDataType(tv.DataType);
            if (tv.Value == null)
                return new TypedValue { DataType = type };
            switch (type)
            {
                case DataType.Lookup:
                    int id = Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture);
                    return new TypedValue(type, new Lookup { ObjID = new ObjID { ID = id }, Name = Convert.ToString(tv.Value, CultureInfo.InvariantCulture) });
                case DataType.Integer: return new TypedValue(type, Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture));
                case DataType.Boolean: return new TypedValue(type, Convert.ToBoolean(tv.Value, CultureInfo.InvariantCulture));
                case DataType.Floating: return new TypedValue(type, Convert.ToDouble(tv.Value, CultureInfo.InvariantCulture));
                default: return new TypedValue(type, Convert.ToString(tv.Value, CultureInfo.InvariantCulture));
            }
        }

        // ---- objects ----

        public SearchResultsItemCollection SearchForObjectsById(CallInformation callinfo, IEnumerable<ObjID> objects)
        {
            var result = new SearchResultsItemCollection();
            foreach (var id in objects)
            {
                var found = Data.FindObject(id.Type, id.ID);
                if (found == null)
                    continue;
                var latest = found.GetVersion(-1);
                result.Add(new SearchResultsItem
                {
                    ObjectLevelInfo = new ObjectLevelInfo { ObjID = new ObjID { Type = found.Type, ID = found.ID }, OriginalObjID = id },
                    Title = latest.Properties.TryGetValue(0, out var title) ? Convert.ToString(title, CultureInfo.InvariantCulture) : "",
                    Version = ObjVerVersion.Unmanaged(latest.Version.ToString(CultureInfo.InvariantCulture), latest.Version),
                });
            }
            return result;
        }

        public void RemoveObjects(CallInformation callinfo, IEnumerable<ObjID> objects)
        {
            foreach (var id in objects.ToList())
                Data.Objects.RemoveAll(o => o.Type == id.Type && o.ID == id.ID);
        }

        public string GetFilePathOfUploadSession(CallInformation callinfo, int uploadSession)
            => throw new ArgumentException("No upload session " + uploadSession + ".");

        public string GetTextContentForFile(string filePath, int maxLength)
        {
            string text = File.ReadAllText(filePath);
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public string GetVaultApplicationLocalPath(Guid guidVaultApplication)
        {
            var app = Data.Applications.FirstOrDefault(a => Guid.Parse(a.Guid) == guidVaultApplication);
            return app == null ? null : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, app.Folder));
        }

        /// <summary>The provider registrations (extension key to CLSID): the stand-in server has none.</summary>
        public Dictionary<string, string> GetProviderRegistrations() => new Dictionary<string, string>();

        // ---- users and access ----

        public API.UserAccount GetUserAccount(int id)
        {
            var users = API.ServerData.Current.Users;
            if (id < 1 || id > users.Count)
                throw new ArgumentException("No user " + id + ".");
            var user = users[id - 1];
            return new API.UserAccount { ID = id, LoginName = user.UserName, Enabled = Data.Users.Contains(user.UserName, StringComparer.OrdinalIgnoreCase) };
        }

        /// <summary>A named access control list of the vault: an allow entry for each user's access.</summary>
        public AccessControlList GetNaclAsAccessControlList(int naclId)
        {
            var nacl = Data.NamedACLs.FirstOrDefault(a => a.ID == naclId) ?? throw new ArgumentException("No named access control list " + naclId + ".");
            var result = new AccessControlList();
            foreach (var entry in nacl.Entries)
            {
                var permissions = AccessControlEntryPermissions.None;
                foreach (var pair in new[] { Tuple.Create(API.MFObjectAccess.MFObjectAccessRead, AccessControlEntryPermissions.Read),
                    Tuple.Create(API.MFObjectAccess.MFObjectAccessEdit, AccessControlEntryPermissions.Edit),
                    Tuple.Create(API.MFObjectAccess.MFObjectAccessDelete, AccessControlEntryPermissions.Delete),
                    Tuple.Create(API.MFObjectAccess.MFObjectAccessChangePermissions, AccessControlEntryPermissions.ChangePermissions) })
                    if ((entry.Value & pair.Item1) != 0)
                        permissions |= pair.Item2 | (AccessControlEntryPermissions)((int)pair.Item2 << 1);
                result.Entries.Add(new AccessControlEntry(AccessControlEntrySubject.User((uint)entry.Key)) { Permissions = permissions });
            }
            return result;
        }

        /// <summary>Deny entries win over allow entries; an entry for the user or for "all users" (group 1) applies.</summary>
        private static bool Allows(CallInformation callInfo, AccessControlList acl, AccessControlEntryPermissions permission)
        {
            if (callInfo.UserCanEditAndDeleteAllObjects)
                return true;
            bool allowed = false;
            foreach (var entry in acl?.Entries ?? new AccessControlEntryCollection())
            {
                bool applies = entry.Subject.Type == AccessControlEntrySubjectType.User ? entry.Subject.Data.User == (uint)callInfo.UserID : entry.Subject.Data.Group == 1;
                if (!applies)
                    continue;
                var decision = entry.Allows(permission);
                if (decision == false)
                    return false;
                if (decision == true)
                    allowed = true;
            }
            return allowed;
        }

        public bool CheckObjectAccess(CallInformation callInfo, AccessControlList acl, ObjectAccess requiredAccess)
        {
            switch (requiredAccess)
            {
                case ObjectAccess.None: return true;
                case ObjectAccess.Read: return callInfo.UserCanSeeAllObjects || Allows(callInfo, acl, AccessControlEntryPermissions.Read);
                case ObjectAccess.Write: return Allows(callInfo, acl, AccessControlEntryPermissions.Edit);
                case ObjectAccess.Delete: return Allows(callInfo, acl, AccessControlEntryPermissions.Delete);
                default: return Allows(callInfo, acl, AccessControlEntryPermissions.ChangePermissions);
            }
        }

        public bool CheckObjectTypeAccess(CallInformation callInfo, AccessControlList acl, ObjectTypeAccess requiredAccess)
            => acl == null || acl.Entries.Count == 0 || Allows(callInfo, acl, AccessControlEntryPermissions.Edit);

        public bool CheckPropertyDefAccess(CallInformation callInfo, AccessControlList acl, PropertyDefAccess requiredAccess)
            => acl == null || acl.Entries.Count == 0 || Allows(callInfo, acl, requiredAccess == PropertyDefAccess.PDAccess_Read ? AccessControlEntryPermissions.Read : AccessControlEntryPermissions.Edit);

        public List<RepositoryAclSubject> ResolveRepositoryAclSubjects(CallInformation callInfo, List<RepositoryAclSubject> subjectsToResolve)
        {
            var users = API.ServerData.Current.Users;
            foreach (var subject in subjectsToResolve)
            {
                int index = users.FindIndex(u => string.Equals(u.UserName, subject.RepositorySubjectName, StringComparison.OrdinalIgnoreCase));
                if (index >= 0 && subject.RepositorySubjectType == AccessControlEntrySubjectType.User)
                {
                    subject.InternalSubjectType = AccessControlEntrySubjectType.User;
                    subject.InternalSubjectId = (uint)(index + 1);
                }
                lock (this.ReplicatedGroups)
                {
                    if (subject.RepositorySubjectType == AccessControlEntrySubjectType.UserGroup
                        && this.ReplicatedGroups.TryGetValue(Tuple.Create(subject.RepositoryName, subject.RepositorySubjectId), out uint group))
                    {
                        subject.InternalSubjectType = AccessControlEntrySubjectType.UserGroup;
                        subject.InternalSubjectId = group;
                    }
                }
            }
            return subjectsToResolve;
        }

        /// <summary>The groups replicated from the repositories (repository name, group id) and their vault group ids (from 101 on).</summary>
        public Dictionary<Tuple<string, string>, uint> ReplicatedGroups { get; } = new Dictionary<Tuple<string, string>, uint>();

        public void AssociateUser(CallInformation callinfo, string repositoryName, RepositoryAclSubject userIdentity, IEnumerable<RepositoryAclSubject> groupIdentities)
            => Notify("associate user " + userIdentity?.RepositorySubjectName + " in " + repositoryName);

        public void UpdateGroups(CallInformation callinfo, string repositoryName, IEnumerable<RepositoryUserGroup> groups)
        {
            groups = groups.ToList();
            lock (this.ReplicatedGroups)
            {
                foreach (var group in groups)
                {
                    var key = Tuple.Create(repositoryName, group.RepositoryGroupId);
                    if (!this.ReplicatedGroups.ContainsKey(key))
                        this.ReplicatedGroups[key] = (uint)(101 + this.ReplicatedGroups.Count);
                }
            }
            Notify("update groups of " + repositoryName + ": " + string.Join(", ", groups.Select(g => g.RepositoryGroupName + " (" + g.Members.Count + " members)")));
        }

        // ---- extension authentication ----

        private static string Key(int userId, ExtensionAuthenticationSpecialUserType easut, string target)
            => (easut == ExtensionAuthenticationSpecialUserType.None ? "user " + userId : easut.ToString()) + "/" + target;

        public ExtensionAuthenticationResponse GetExtensionAuthenticationFromUser(CallInformation callInfo, string repositoryId, string extensionDisplayName,
            PluginInfoCollection authPluginConfigurations, bool explicitLogin, out bool denyUserInteraction)
        {
            // The server has no user interface to ask with: only what is cached for the user.
            denyUserInteraction = true;
            return explicitLogin ? null : GetExtensionAuthenticationFromCache(callInfo.UserID, callInfo.SpecialUserType, repositoryId, authPluginConfigurations, false, out _);
        }

        public ExtensionAuthenticationResponse GetExtensionAuthenticationFromCache(int userId, ExtensionAuthenticationSpecialUserType easut, string target,
            PluginInfoCollection authPluginConfigurations, bool removeIfNotSupported, out bool denyUserInteraction)
        {
            denyUserInteraction = easut != ExtensionAuthenticationSpecialUserType.None;
            lock (this.authenticationCache)
            {
                if (!this.authenticationCache.TryGetValue(Key(userId, easut, target), out var response))
                    return new ExtensionAuthenticationResponse();
                if (removeIfNotSupported && authPluginConfigurations != null && authPluginConfigurations.Count > 0
                    && !authPluginConfigurations.Any(p => p.Name == response.ConfigurationName))
                {
                    this.authenticationCache.Remove(Key(userId, easut, target));
                    return new ExtensionAuthenticationResponse();
                }
                return response;
            }
        }

        public bool IsExtensionAuthenticationSet(CallInformation callInfo, ExtensionAuthenticationSpecialUserType easut, string target)
        {
            lock (this.authenticationCache)
                return this.authenticationCache.ContainsKey(Key(callInfo.UserID, easut, target));
        }

        public bool AddOrUpdateExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType easut, string system, string userLoginAccount, ExtensionAuthenticationResponse earData)
        {
            if (earData == null)
                return false;
            if (string.IsNullOrEmpty(earData.UserLoginAccount))
                earData.UserLoginAccount = userLoginAccount;
            lock (this.authenticationCache)
                this.authenticationCache[Key(userId, easut, system)] = earData;
            return true;
        }

        public bool RemoveExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType easut, string system)
        {
            lock (this.authenticationCache)
                return this.authenticationCache.Remove(Key(userId, easut, system));
        }

        // ---- licence and notifications ----

        public void GetLicenseDetails(out bool evaluationMode, out bool evaluationExpired, out string serialNumber, out string licenseCode)
        {
            var license = API.ServerData.Current.License;
            evaluationMode = license.Evaluation;
            evaluationExpired = license.Evaluation && license.EvaluationEnds.HasValue && license.EvaluationEnds.Value < DateTime.UtcNow;
            serialNumber = license.SerialNumber;
            licenseCode = license.LicenseCode;
        }

        private void Notify(string what)
        {
            lock (this.Notifications)
                this.Notifications.Add(what);
        }

        public void NotifyIndexers(IndexInfo indexInfo, IndexerEventType eventType) => Notify(eventType + " for " + indexInfo?.ExternalRepository);
        public void NotifyIndexingOptionsChange(CallInformation callInfo, string repositoryName) => Notify("indexing options of " + repositoryName);
        public void NotifyObjectChangedInRepository(List<ObjID> changedIdentities) => Notify("changed objects: " + string.Join(", ", changedIdentities));
        public void NotifyVaultStructureChange() => Notify("vault structure");
    }
}
