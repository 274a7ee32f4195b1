// Stand-in for the CyviRelAPI COM client (not shipped with these files): the server application's
// members that the web service (006_FenneRa) calls, and the data they need beyond VaultData.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyviRelAPI
{
    public partial class CyviRelServerApplication
    {
        internal string ComputerName { get; set; }

        public VaultLoginAccountOperations LoginAccountOperations { get { return new VaultLoginAccountOperations(this); } }
        public SharedLinkPublicOperations SharedLinkPublicOperations { get { return new SharedLinkPublicOperations(this); } }

        /// <summary>The vaults that are online: all of them here.</summary>
        public VaultsOnServer GetOnlineVaults()
        {
            if (Connection == MFServerConnection.MFServerConnectionAnonymous && LoggedInUser == null && !connected)
                throw new COMException("Not connected to the server.", Vault.AccessDenied);
            return GetVaults();
        }

        private bool connected;

        public MFServerConnection Connect(MFAuthType authType, object userName, object password, object domain, string protocolSequence, string networkAddress, string endpoint, string localComputerName, bool allowAnonymousConnection)
        {
            ComputerName = localComputerName;
            connected = true;
            return ConnectEx6(null, authType, userName as string, password as string, domain as string, "", protocolSequence, networkAddress, endpoint, false, localComputerName, allowAnonymousConnection, false, "", "", "", false);
        }

        public void ConnectWithoutLoginEx2(TimeZoneInformation timeZone, string protocolSequence, string networkAddress, string endpoint, string localComputerName, string logicalHostName, string uiLanguage, string additionalInfo, bool returnUnmanagedContent)
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
            LoggedInUser = null;
        }

        /// <summary>Succeeds when the server named is this machine; no other server can be reached.</summary>
        public void TestConnectionToServer(string networkAddress, string endpoint, string protocolSequence)
        {
            if (!string.IsNullOrEmpty(networkAddress) && !new[] { "localhost", "127.0.0.1", "::1", Environment.MachineName }.Contains(networkAddress, StringComparer.OrdinalIgnoreCase))
                throw new COMException("Cannot reach the server " + networkAddress + ".", Vault.Failed);
        }

        public void TestVaultAvailability(string vaultGuid, bool online, string networkAddress, string endpoint, string protocolSequence)
        {
            TestConnectionToServer(networkAddress, endpoint, protocolSequence);
            if (!Data.Vaults.Any(v => string.Equals(v.Guid, vaultGuid, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("The vault " + vaultGuid + " was not found.", Vault.NotFound);
        }

        public Vault LogInAsUserToVaultEx(string vaultGuid, TimeZoneInformation timeZone, MFAuthType authType, string userName, string password, string domain, string additionalInfo)
        {
            var application = new CyviRelServerApplicationClass();
            application.ConnectEx6(null, authType, userName, password, domain, "", "", "", "", false, ComputerName, false, false, "", "", additionalInfo, false);
            VaultOnServer vault = application.GetVaults().Cast<VaultOnServer>().FirstOrDefault(v => string.Equals(v.GUID, vaultGuid, StringComparison.OrdinalIgnoreCase));
            if (vault == null)
                throw new COMException("The vault " + vaultGuid + " was not found.", Vault.NotFound);
            return vault.LogInEx(true);
        }

        public PluginInfos GetAuthenticationPluginInformationEx(string domain, string userName, string vaultGuid, string logicalHostName, MFLoginAccountType accountType)
        {
            return GetAuthenticationPluginInformation(vaultGuid, domain, userName, logicalHostName, accountType, "", "", "", "");
        }

        public AuthenticationResult ConnectWithAuthenticationDataEx4(PluginInfo pluginInfo, NamedValues authenticationData, string attemptIdentifier,
            TimeZoneInformation timeZone, string protocolSequence, string networkAddress, string endpoint, bool encryptedConnection,
            string localComputerName, bool allowAnonymousConnection, string logicalHostName, string uiLanguage, bool returnUnmanagedContent)
        {
            return ConnectWithAuthenticationDataEx5(pluginInfo, authenticationData, attemptIdentifier, timeZone, protocolSequence, networkAddress, endpoint,
                encryptedConnection, localComputerName, allowAnonymousConnection, logicalHostName, uiLanguage, "", returnUnmanagedContent);
        }
    }

    public partial class VaultOnServer
    {
        public Vault LogIn() { return LogInEx(false); }
    }

    public partial class SharedLinkPublicOperations
    {
        private readonly CyviRelServerApplication application;
        internal SharedLinkPublicOperations(CyviRelServerApplication application) { this.application = application; }

        /// <summary>The file behind a shared link, for anyone who has the link's access key.</summary>
        public SharedLinkPublicInfo GetSharedLinkInfo(Guid vaultGuid, string accessKey, object version)
        {
            VaultData vault = application.Data.Vaults.FirstOrDefault(v => Guid.Parse(v.Guid) == vaultGuid);
            SharedLinkInfo link = vault?.SharedLinks.FirstOrDefault(l => l.AccessKey == accessKey);
            if (link == null || link.IsExpired(DateTime.UtcNow))
                throw new COMException("Not found: shared link " + accessKey + ".", Vault.NotFound);
            ObjectData data = vault.FindObject(link.ObjVer.Type, link.ObjVer.ID);
            FileData file = data?.GetVersion(link.ObjVer.Version)?.Files.FirstOrDefault(f => link.FileVer == null || f.ID == link.FileVer.ID);
            if (file == null || data.Deleted)
                throw new COMException("Not found: the file of shared link " + accessKey + ".", Vault.NotFound);
            return new SharedLinkPublicInfo { Title = file.Title, Extension = file.Extension, LogicalSize = file.Bytes.Length, ChangeTimeUtc = data.GetVersion(link.ObjVer.Version).Modified, Content = file.Bytes };
        }
    }

    public partial class MFResourceManager
    {
        /// <summary>The server's strings by number (language 0 is the user's language); unknown numbers give their number.</summary>
        public string LoadResourceString(int language, int id)
        {
            switch (id)
            {
                case 22057: return "Your license does not allow access to this vault.";
                case 26388: return "This operation is not allowed.";
                case 30000: return "CyviRel Web";
                default: return "String " + id;
            }
        }

        public string GetLocaleSpecificDateFormat() { return System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern; }
    }

    public partial class SharedLinkPublicOperations
    {
        public FileDownloadSession DownloadSharedFileInBlocks_Begin(Guid vaultGuid, string accessKey, object version)
        {
            SharedLinkPublicInfo info = GetSharedLinkInfo(vaultGuid, accessKey, version);
            return new FileDownloadSession { DownloadID = 1, FileSize = info.Content.Length };
        }

        public byte[] DownloadSharedFileInBlocks_ReadBlock(Guid vaultGuid, string accessKey, int downloadID, int blockSize, long offset)
        {
            return GetSharedLinkInfo(vaultGuid, accessKey, null).Content.Skip((int)offset).Take(blockSize).ToArray();
        }
    }

    internal partial class UserData
    {
        public string Email;
        public bool SystemAdmin;
        public bool ReadOnly;
        public bool Disabled;

        public string AccountName { get { return string.IsNullOrEmpty(Domain) ? UserName : Domain + "\\" + UserName; } }

        /// <summary>The user's ID: the position among the server's users.</summary>
        public int GetID() { return ServerData.Current.Users.IndexOf(this) + 1; }

        public bool IsAdmin(VaultData vault) { return SystemAdmin || vault.Admins.Contains(UserName, StringComparer.OrdinalIgnoreCase); }

        public LoginAccount ToLoginAccount()
        {
            return new LoginAccountClass
            {
                UserName = UserName, DomainName = Domain, FullName = FullName, EmailAddress = Email, AccountType = AccountType, Enabled = !Disabled,
                LicenseType = ReadOnly ? MFLicenseType.MFLicenseTypeReadOnlyLicense : MFLicenseType.MFLicenseTypeNamedUserLicense,
                ServerRoles = MFLoginServerRole.MFLoginServerRoleLogIn | (SystemAdmin ? MFLoginServerRole.MFLoginServerRoleSystemAdministrator : 0)
            };
        }
    }

    internal partial class VaultData
    {
        public List<string> Admins = new List<string>();
        public List<ObjectTypeData> ObjectTypes = new List<ObjectTypeData>();
        public List<View> Views = new List<View>();
        public List<NamedACLData> NamedACLs = new List<NamedACLData>();
        public List<SharedLinkInfo> SharedLinks = new List<SharedLinkInfo>();
        public Dictionary<string, int> Aliases = new Dictionary<string, int>();
        public Dictionary<string, Dictionary<string, string>> NamedValues = new Dictionary<string, Dictionary<string, string>>();

        public IEnumerable<UserData> VaultUsers()
        {
            return ServerData.Current.Users.Where(u => Users.Contains(u.UserName, StringComparer.OrdinalIgnoreCase));
        }

        public int IDByAlias(string alias)
        {
            int id;
            return Aliases.TryGetValue(alias, out id) ? id : -1;
        }

        public int NextFileID()
        {
            return Objects.SelectMany(o => o.Versions).SelectMany(v => v.Files).Select(f => f.ID).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>The object type whose objects a value list holds, or -1.</summary>
        public int ObjectTypeOfValueList(int valueList)
        {
            ObjectTypeData type = ObjectTypes.FirstOrDefault(t => t.ValueList == valueList);
            return type == null ? -1 : type.ID;
        }
    }

    internal partial class ObjectTypeData
    {
        public int ID;
        public string NameSingular;
        public string NamePlural;
        public int OwnerPropertyDef;
        /// <summary>The value list that lists the objects of the type.</summary>
        public int ValueList;
    }

    internal partial class NamedACLData
    {
        public int ID;
        public string Name;
        /// <summary>User ID to allowed access.</summary>
        public Dictionary<int, MFObjectAccess> Entries = new Dictionary<int, MFObjectAccess>();

        public AccessControlList ToList()
        {
            return new AccessControlList { IsNamedACL = true, NamedACLID = ID, Entries = new Dictionary<int, MFObjectAccess>(Entries) };
        }
    }

    internal partial class ObjectData
    {
        public bool Deleted;
        /// <summary>The ID of the user the object is checked out to, or 0.</summary>
        public int CheckedOutTo;
        /// <summary>The named access control list of the object, or 0 for none (everyone).</summary>
        public int NamedACL;
        /// <summary>When the object was created (seeded objects: the date of the seed).</summary>
        public DateTime Created = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

        internal VaultData Vault;

        public AccessControlList ACL()
        {
            NamedACLData acl = Vault?.NamedACLs.FirstOrDefault(a => a.ID == NamedACL);
            return acl == null ? new AccessControlList() : acl.ToList();
        }
    }

    internal partial class ObjectVersionData
    {
        public DateTime Modified = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        public List<FileData> Files = new List<FileData>();

        public ObjectVersionData Copy(int version)
        {
            return new ObjectVersionData
            {
                Version = version, Modified = DateTime.UtcNow, Properties = new Dictionary<int, object>(Properties),
                Files = Files.Select(f => new FileData { ID = f.ID, Version = f.Version, Title = f.Title, Extension = f.Extension, Bytes = f.Bytes }).ToList()
            };
        }
    }

    internal partial class FileData
    {
        public int ID;
        public int Version;
        public string Title;
        public string Extension;
        /// <summary>The file's contents; seeded as text.</summary>
        public byte[] Bytes = new byte[0];
        public string Text { set { Bytes = System.Text.Encoding.UTF8.GetBytes(value); } }
    }
}
