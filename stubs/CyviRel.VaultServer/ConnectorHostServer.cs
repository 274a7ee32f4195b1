// Stand-in for the native vault server's side of the external connector host (not shipped with these files;
// in the product it reaches 008 through 001_BrideVel): logs in to a vault, hands the host its system users and
// vault applications, and tells the host what its licence covers. The vault's licence has no intelligent
// metadata layer, so nothing here reports that licence valid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRelAPI;
using AccessControlList = CyviRel.Common.Types.AccessControlList;

namespace CyviRel.VaultServer
{
    public class ConnectorHostServer
    {
        /// <summary>Logs in to the vault by name with a vault account, as the server's own sessions do.</summary>
        public static Vault LogIn(string vaultName, string userName, string password)
        {
            var application = new CyviRelServerApplicationClass();
            application.ConnectEx6(null, MFAuthType.MFAuthTypeSpecificCyviRelUser, userName, password, null, null, null, null, null,
                false, null, false, false, null, null, null, false);
            foreach (VaultOnServer vault in application.GetVaults())
            {
                if (string.Equals(vault.Name, vaultName, StringComparison.OrdinalIgnoreCase))
                    return vault.LogInEx(true);
            }
            throw new ArgumentException("No vault named " + vaultName + ".");
        }

        public ConnectorHostServer(Vault vault)
        {
            this.Vault = vault;
            this.DataAccess = new ServerVaultDataAccess(vault);
            this.NativeConverter = new NativeConverter();
        }

        public Vault Vault { get; }
        public ServerVaultDataAccess DataAccess { get; }
        public NativeConverter NativeConverter { get; }

        /// <summary>The server's system users: the background (indexing) user and the permission retrieval user.</summary>
        public IEnumerable<CallInformation> SystemUsers => new[]
        {
            new CallInformation { UserID = -101, SpecialUserType = ExtensionAuthenticationSpecialUserType.IndexingUser, UserCanSeeAllObjects = true, UserCanSeeDeletedObjects = true },
            new CallInformation { UserID = -102, SpecialUserType = ExtensionAuthenticationSpecialUserType.PermissionsUser, UserCanSeeAllObjects = true },
        };

        /// <summary>The vault applications installed in the vault, with their folders under the server's folder.</summary>
        public List<VaultApplicationInfo> GetVaultApplications()
        {
            string serverFolder = AppDomain.CurrentDomain.BaseDirectory;
            return this.Vault.Data.Applications.Select(app =>
            {
                string folder = Path.GetFullPath(Path.Combine(serverFolder, app.Folder));
                string temp = Path.Combine(Path.GetTempPath(), "CyviRel", Guid.Parse(app.Guid).ToString("N"));
                return new VaultApplicationInfo(Guid.Parse(app.Guid), app.Name, Path.Combine(folder, app.Assembly), app.Class, folder, temp, app.LicenseCode);
            }).ToList();
        }

        /// <summary>
        /// What the server knows when it starts the service hosts. The server's licence (vaultdata.json) has no
        /// intelligent metadata layer module, and this stand-in offers no way to have one.
        /// </summary>
        public ServiceHostInitializationContext GetServiceHostInitializationContext()
            => new ServiceHostInitializationContext { IntelligentMetadataLayerLicenseValid = false };
    }

    /// <summary>Converts the server's native access control entries into an access control list.</summary>
    public class NativeConverter : MarshalByRefObject, INativeConverter
    {
        public AccessControlList ToAccessControlList(CyviRel.Common.Types.Acl.AccessControlEntryCollection aceCollection)
            => new AccessControlList { Entries = aceCollection ?? new CyviRel.Common.Types.Acl.AccessControlEntryCollection() };

        public override object InitializeLifetimeService() => null;
    }
}
