// Stand-in for the CyviRelAPI COM client (not shipped with these files): the vault's structure,
// users, views, shared links and the server-level operations that 006_FenneRa calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyviRelAPI
{
    public partial class VaultViewOperations
    {
        private readonly Vault vault;
        internal VaultViewOperations(Vault vault) { this.vault = vault; }

        public Views GetViews(MFViewCategory category)
        {
            vault.CheckLoggedIn();
            var views = new Views();
            // The view category argument is ignored in this stub, which returns every common view
            // plus the user's own ones, unlike the library, which returns only the views of the
            // requested category.
            foreach (View view in vault.Data.Views.Where(v => v.Common || v.Owner == vault.CurrentLoggedInUserID))
                views.Add(-1, view);
            return views;
        }

        public View GetView(int id)
        {
            View view = GetViews(0).FirstOrDefault(v => v.ID == id);
            if (view == null)
                throw new COMException("Not found: view " + id + ".", Vault.NotFound);
            return view;
        }

        public View AddView(View view)
        {
            vault.CheckLoggedIn();
            view.ID = vault.Data.Views.Select(v => v.ID).DefaultIfEmpty(100).Max() + 1;
            view.Owner = vault.CurrentLoggedInUserID;
            vault.Data.Views.Add(view);
            return view;
        }

        public View UpdateView(View view)
        {
            View stored = GetView(view.ID);
            vault.Data.Views[vault.Data.Views.IndexOf(stored)] = view;
            view.Owner = stored.Owner;
            return view;
        }

        public void RemoveView(int id) { vault.Data.Views.Remove(GetView(id)); }

        /// <summary>The contents of a path: the objects that meet the conditions of its views and search definitions.</summary>
        public FolderContentItems GetFolderContents(FolderDefs path)
        {
            var conditions = new SearchConditions();
            foreach (FolderDef def in path)
            {
                IEnumerable<SearchCondition> more = def.SearchDef != null ? def.SearchDef.Conditions : def.View != 0 ? GetView(def.View).SearchConditions : Enumerable.Empty<SearchCondition>();
                foreach (SearchCondition condition in more)
                    conditions.Add(-1, condition);
            }
            var items = new FolderContentItems();
            foreach (ObjectVersion version in vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, true))
                items.Add(-1, new FolderContentItem { FolderContentItemType = MFFolderContentItemType.MFFolderContentItemTypeObjectVersion, ObjectVersion = version });
            return items;
        }
    }

    public partial class View
    {
        /// <summary>The user who made a personal view.</summary>
        public int Owner { get; set; }
    }

    public partial class VaultPropertyDefOperations
    {
        private readonly Vault vault;
        internal VaultPropertyDefOperations(Vault vault) { this.vault = vault; }

        public PropertyDef GetPropertyDef(int id)
        {
            vault.CheckLoggedIn();
            PropertyDefData def = vault.Data.PropertyDefs.FirstOrDefault(p => p.ID == id);
            if (def == null)
                throw new COMException("Not found: property definition " + id + ".", Vault.NotFound);
            return new PropertyDef { ID = def.ID, Name = def.Name, DataType = def.DataType, ValueList = def.ValueList };
        }

        public int GetPropertyDefIDByAlias(string alias) { return vault.Data.IDByAlias(alias); }
    }

    public partial class VaultClassOperations
    {
        private readonly Vault vault;
        internal VaultClassOperations(Vault vault) { this.vault = vault; }

        public ObjectClass GetObjectClass(int id)
        {
            vault.CheckLoggedIn();
            ValueListData classes = vault.Data.ValueLists.FirstOrDefault(l => l.ID == 1);
            if (classes == null || !classes.Items.ContainsKey(id))
                throw new COMException("Not found: class " + id + ".", Vault.NotFound);
            return new ObjectClass { ID = id, Name = classes.Items[id], NamePropertyDef = 0 };
        }

        public int GetObjectClassIDByAlias(string alias) { return vault.Data.IDByAlias(alias); }
    }

    public partial class VaultObjectTypeOperations
    {
        private readonly Vault vault;
        internal VaultObjectTypeOperations(Vault vault) { this.vault = vault; }

        public ObjectType GetObjectType(int id)
        {
            vault.CheckLoggedIn();
            ObjectTypeData type = vault.Data.ObjectTypes.FirstOrDefault(t => t.ID == id);
            if (type == null)
                throw new COMException("Not found: object type " + id + ".", Vault.NotFound);
            return new ObjectType { ID = type.ID, NameSingular = type.NameSingular, NamePlural = type.NamePlural, OwnerPropertyDef = type.OwnerPropertyDef };
        }

        public int GetObjectTypeIDByAlias(string alias) { return vault.Data.IDByAlias(alias); }
    }

    public partial class VaultValueListItemOperations
    {
        private readonly Vault vault;
        internal VaultValueListItemOperations(Vault vault) { this.vault = vault; }

        /// <summary>An item of a value list; the users list (6, as 009's master page reads it) holds the users of the vault.</summary>
        public ValueListItem GetValueListItemByID(int valueList, int id)
        {
            ValueListItem item = Items(valueList).FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new COMException("Not found: item " + id + " of value list " + valueList + ".", Vault.NotFound);
            return item;
        }

        /// <summary>The items whose names meet the conditions (on the name, property 7).</summary>
        public ValueListItemSearchResults SearchForValueListItems(int valueList, SearchConditions conditions, bool excludeDeleted, MFExternalDBRefreshType refresh)
        {
            var results = new ValueListItemSearchResults();
            foreach (ValueListItem item in Items(valueList).Where(i => conditions.All(c => SearchMatch.Meets(c, new ObjectData(), new ObjectVersionData { Properties = { { 7, i.Name } } }))))
                results.Add(-1, item);
            return results;
        }

        private IEnumerable<ValueListItem> Items(int valueList)
        {
            vault.CheckLoggedIn();
            if (valueList == (int)MFBuiltInValueList.MFBuiltInValueListUsers)
                return vault.Data.VaultUsers().Select(u => new ValueListItem { ID = u.GetID(), Name = u.FullName ?? u.UserName });
            ValueListData list = vault.Data.ValueLists.FirstOrDefault(l => l.ID == valueList);
            if (list == null)
                throw new COMException("Not found: value list " + valueList + ".", Vault.NotFound);
            return list.Items.Select(i => new ValueListItem { ID = i.Key, Name = i.Value });
        }
    }

    public partial class VaultUserOperations
    {
        private readonly Vault vault;
        internal VaultUserOperations(Vault vault) { this.vault = vault; }

        public UserAccount GetUserAccount(int id)
        {
            UserData user = vault.Data.VaultUsers().FirstOrDefault(u => u.GetID() == id);
            if (user == null)
                throw new COMException("Not found: user " + id + ".", Vault.NotFound);
            return ToAccount(user);
        }

        private UserAccount ToAccount(UserData user)
        {
            return new UserAccountClass { ID = user.GetID(), LoginName = user.AccountName, Enabled = true, VaultRoles = user.IsAdmin(vault.Data) ? MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl : MFUserAccountVaultRole.MFUserAccountVaultRoleDefaultRoles };
        }

        public UserAccounts GetUserAccounts()
        {
            var accounts = new UserAccounts();
            foreach (UserData user in vault.Data.VaultUsers())
                accounts.Add(-1, ToAccount(user));
            return accounts;
        }

        public LoginAccounts GetLoginAccounts()
        {
            var accounts = new LoginAccounts();
            foreach (UserData user in vault.Data.VaultUsers())
                accounts.Add(-1, user.ToLoginAccount());
            return accounts;
        }

        public LoginAccount GetLoginAccountOfUser(int id)
        {
            UserData user = vault.Data.VaultUsers().FirstOrDefault(u => u.GetID() == id);
            if (user == null)
                throw new COMException("Not found: user " + id + ".", Vault.NotFound);
            return user.ToLoginAccount();
        }

        /// <summary>Gives a login account access to the vault.</summary>
        public UserAccount AddUserAccount(UserAccount account)
        {
            RequireAdmin(vault);
            UserData user = ServerData.Current.Users.FirstOrDefault(u => string.Equals(u.AccountName, account.LoginName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new COMException("Not found: login account " + account.LoginName + ".", Vault.NotFound);
            if (vault.Data.Users.Contains(user.UserName, StringComparer.OrdinalIgnoreCase))
                throw new COMException("The user account " + account.LoginName + " exists already.", Vault.Failed);
            vault.Data.Users.Add(user.UserName);
            return ToAccount(user);
        }

        public void ModifyUserAccount(UserAccount account)
        {
            RequireAdmin(vault);
            UserData user = vault.Data.VaultUsers().FirstOrDefault(u => u.GetID() == account.ID);
            if (user == null)
                throw new COMException("Not found: user " + account.ID + ".", Vault.NotFound);
            if (!account.Enabled)
                vault.Data.Users.RemoveAll(name => string.Equals(name, user.UserName, StringComparison.OrdinalIgnoreCase));
        }

        internal static void RequireAdmin(Vault vault)
        {
            if (!vault.User.IsAdmin(vault.Data))
                throw new COMException("Access denied: this needs a vault administrator.", Vault.AccessDenied);
        }
    }

    public partial class VaultLoginAccountOperations
    {
        private readonly CyviRelServerApplication application;
        internal VaultLoginAccountOperations(CyviRelServerApplication application) { this.application = application; }

        public LoginAccount GetLoginAccount(string accountName)
        {
            UserData user = ServerData.Current.Users.FirstOrDefault(u => string.Equals(u.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new COMException("Not found: login account " + accountName + ".", Vault.NotFound);
            return user.ToLoginAccount();
        }

        public void AddLoginAccount(LoginAccount account, string password)
        {
            RequireSystemAdmin();
            if (ServerData.Current.Users.Any(u => string.Equals(u.UserName, account.UserName, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("The login account " + account.UserName + " exists already.", Vault.Failed);
            ServerData.Current.Users.Add(new UserData { UserName = account.UserName, Domain = account.DomainName, FullName = account.FullName, Email = account.EmailAddress, Password = password, AccountType = account.AccountType == 0 ? MFLoginAccountType.MFLoginAccountTypeCyviRel : account.AccountType });
        }

        public void ModifyLoginAccount(LoginAccount account)
        {
            RequireSystemAdmin();
            UserData user = ServerData.Current.Users.FirstOrDefault(u => string.Equals(u.UserName, account.UserName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new COMException("Not found: login account " + account.UserName + ".", Vault.NotFound);
            user.FullName = account.FullName;
            user.Email = account.EmailAddress;
            user.Disabled = !account.Enabled;
        }

        /// <summary>Checks a password reset request for a known account and e-mail address; the mail itself is not sent here.</summary>
        public void CreatePasswordResetRequestEx(string userName, string emailAddress, string resetPage, bool sendMail, string language)
        {
            UserData user = ServerData.Current.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
            if (user == null || !string.Equals(user.Email ?? "", emailAddress ?? "", StringComparison.OrdinalIgnoreCase))
                throw new COMException("No login account with that name and e-mail address.", Vault.NotFound);
        }

        private void RequireSystemAdmin()
        {
            if (application.LoggedInUser == null || !application.LoggedInUser.SystemAdmin)
                throw new COMException("Access denied: this needs a system administrator.", Vault.AccessDenied);
        }
    }

    public partial class VaultNamedACLOperations
    {
        private readonly Vault vault;
        internal VaultNamedACLOperations(Vault vault) { this.vault = vault; }

        public NamedACL GetNamedACL(int id)
        {
            vault.CheckLoggedIn();
            NamedACLData acl = vault.Data.NamedACLs.FirstOrDefault(a => a.ID == id);
            if (acl == null)
                throw new COMException("Not found: named access control list " + id + ".", Vault.NotFound);
            return new NamedACL { ID = acl.ID, Name = acl.Name, AccessControlList = acl.ToList() };
        }
    }

    /// <summary>The vault's named value storage, by value type and namespace (reached from other AppDomains by reference).</summary>
    public partial class VaultNamedValueStorageOperations : MarshalByRefObject
    {
        private readonly Vault vault;
        internal VaultNamedValueStorageOperations(Vault vault) { this.vault = vault; }

        private Dictionary<string, string> Storage(MFNamedValueType type, string @namespace, bool create)
        {
            vault.CheckLoggedIn();
            string key = type + "/" + @namespace;
            Dictionary<string, string> stored;
            if (!vault.Data.NamedValues.TryGetValue(key, out stored) && create)
                vault.Data.NamedValues[key] = stored = new Dictionary<string, string>();
            return stored;
        }

        public NamedValues GetNamedValues(MFNamedValueType type, string @namespace)
        {
            var values = new NamedValuesClass();
            foreach (var pair in Storage(type, @namespace, false) ?? new Dictionary<string, string>())
                values[pair.Key] = pair.Value;
            return values;
        }

        public void SetNamedValues(MFNamedValueType type, string @namespace, NamedValues values)
        {
            Dictionary<string, string> stored = Storage(type, @namespace, true);
            foreach (string name in values.Names)
                stored[name] = Convert.ToString(values[name], CultureInfo.InvariantCulture);
        }

        public void RemoveNamedValues(MFNamedValueType type, string @namespace, Strings names)
        {
            Dictionary<string, string> stored = Storage(type, @namespace, false);
            if (stored != null)
                foreach (string name in names)
                    stored.Remove(name);
        }
    }

    public partial class VaultSharedLinkOperations
    {
        private readonly Vault vault;
        internal VaultSharedLinkOperations(Vault vault) { this.vault = vault; }

        public SharedLinkInfo CreateSharedLink(SharedLinkInfo info)
        {
            vault.ObjectOperations.GetObjectInfo(info.ObjVer, false);
            info.AccessKey = Guid.NewGuid().ToString("N");
            info.CreatedByUser = vault.CurrentLoggedInUserID;
            vault.Data.SharedLinks.Add(info);
            return info;
        }

        public SharedLinkInfo GetSharedLink(string accessKey)
        {
            vault.CheckLoggedIn();
            SharedLinkInfo link = vault.Data.SharedLinks.FirstOrDefault(l => l.AccessKey == accessKey);
            if (link == null)
                throw new COMException("Not found: shared link " + accessKey + ".", Vault.NotFound);
            return link;
        }

        /// <summary>The shared links of an object (or, for -1, all that the user may see).</summary>
        public SharedLinkInfos GetSharedLinks(int objectType)
        {
            vault.CheckLoggedIn();
            var links = new SharedLinkInfos();
            foreach (SharedLinkInfo link in vault.Data.SharedLinks.Where(l => (objectType == -1 || l.ObjVer.Type == objectType) && (l.CreatedByUser == vault.CurrentLoggedInUserID || vault.User.IsAdmin(vault.Data))))
                links.Add(-1, link);
            return links;
        }

        public void DeleteSharedLink(string accessKey)
        {
            SharedLinkInfo link = GetSharedLink(accessKey);
            if (link.CreatedByUser != vault.CurrentLoggedInUserID && !vault.User.IsAdmin(vault.Data))
                throw new COMException("Access denied: the link belongs to another user.", Vault.AccessDenied);
            vault.Data.SharedLinks.Remove(link);
        }
    }

    public partial class VaultServerDataPushOperations
    {
        private readonly Vault vault;
        internal VaultServerDataPushOperations(Vault vault) { this.vault = vault; }

        /// <summary>The sink that receives the server's requests (e-signing prompts) during the next operations.</summary>
        public void SetServerDataPushSink(object sink) { vault.PushSink = sink; }
    }

    public partial class Vault
    {
        internal object PushSink { get; set; }
    }

    public partial class VaultAutomaticMetadataOperations
    {
        private readonly Vault vault;
        internal VaultAutomaticMetadataOperations(Vault vault) { this.vault = vault; }

        /// <summary>Suggestions from the values that other objects of the same class carry (no intelligence service runs here).</summary>
        public AutomaticMetadataResult GetAutomaticMetadata(object uploadIDs, int objectType, ObjVer objVer, PropertyValues propertyValues, object metadataProviderIds, string customData)
        {
            vault.CheckLoggedIn();
            var result = new AutomaticMetadataResult();
            PropertyValue objectClass = propertyValues.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
            if (objectClass == null)
                return result;
            object classID = Vault.Stored(objectClass.TypedValue);
            var sameClass = vault.Data.Objects.Where(o => o.Type == objectType && !o.Deleted && Equals(Convert.ToString(o.Versions.Last().Properties.ContainsKey(100) ? o.Versions.Last().Properties[100] : null), Convert.ToString(classID)));
            foreach (var group in sameClass.SelectMany(o => o.Versions.Last().Properties).Where(p => p.Key > 1000 && propertyValues.SearchForProperty(p.Key) == null).GroupBy(p => p.Key))
            {
                var value = group.GroupBy(p => Convert.ToString(p.Value)).OrderByDescending(g => g.Count()).First();
                var typed = vault.ToTypedValue(vault.Data.PropertyDefs.FirstOrDefault(p => p.ID == group.Key), value.First().Value);
                result.PropertyValueSuggestions.Add(-1, new PropertyValueSuggestion { PropertyDef = group.Key, TypedValue = typed, Confidence = (double)value.Count() / group.Count() });
            }
            return result;
        }
    }

    public partial class VaultExternalObjectOperations
    {
        private readonly Vault vault;
        internal VaultExternalObjectOperations(Vault vault) { this.vault = vault; }

        /// <summary>There are no external repositories in this vault: an external object is not found.</summary>
        public ObjectVersionAndProperties PromoteObject(ObjVer objVer, PropertyValues propertyValues, MFACLEnforcingMode mode, AccessControlList acl)
        {
            // This stub always fails with NotFound, whereas the library turns an existing
            // external-repository object into a vault object with the given properties and access
            // control list.
            throw new COMException("Not found: external object " + objVer.ExternalRepositoryName + "/" + objVer.ExternalRepositoryObjectID + ".", Vault.NotFound);
        }
    }
}

namespace CyviRelAPI
{
    public partial class UserGroup
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int[] Members { get; set; } = new int[0];
    }

    public partial class Vault
    {
        public VaultUserGroupOperations UserGroupOperations { get { return new VaultUserGroupOperations(this); } }
    }

    internal partial class VaultData
    {
        public List<UserGroup> UserGroups = new List<UserGroup>();
    }

    public partial class VaultUserGroupOperations
    {
        private readonly Vault vault;
        internal VaultUserGroupOperations(Vault vault) { this.vault = vault; }

        public IEnumerable<UserGroup> GetUserGroups() { vault.CheckLoggedIn(); return vault.Data.UserGroups.ToList(); }

        public UserGroup GetUserGroup(int id)
        {
            UserGroup group = GetUserGroups().FirstOrDefault(g => g.ID == id);
            if (group == null)
                throw new COMException("Not found: user group " + id + ".", Vault.NotFound);
            return group;
        }

        public UserGroup AddUserGroup(UserGroup group)
        {
            VaultUserOperations.RequireAdmin(vault);
            if (vault.Data.UserGroups.Any(g => string.Equals(g.Name, group.Name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("The user group " + group.Name + " exists already.", Vault.Failed);
            group.ID = vault.Data.UserGroups.Select(g => g.ID).DefaultIfEmpty(100).Max() + 1;
            vault.Data.UserGroups.Add(group);
            return group;
        }

        public UserGroup ModifyUserGroup(UserGroup group)
        {
            VaultUserOperations.RequireAdmin(vault);
            UserGroup stored = GetUserGroup(group.ID);
            stored.Name = group.Name;
            stored.Members = group.Members;
            return stored;
        }

        public void RemoveUserGroup(int id)
        {
            VaultUserOperations.RequireAdmin(vault);
            vault.Data.UserGroups.Remove(GetUserGroup(id));
        }
    }
}
