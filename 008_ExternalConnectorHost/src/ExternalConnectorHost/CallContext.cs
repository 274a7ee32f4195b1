// Added for the build: CallContext, written from its callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost
{
    using System.Collections.Generic;
    using System.Linq;
    using CyviRel.Common.Types;
    using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;

    /// <summary>
    /// A call from the vault server: who calls (<see cref="CallInformation"/>) and the server data access to use.
    /// The system contexts (background user, permission retrieval user) come from the system users given at start.
    /// </summary>
    public class CallContext
    {
        public CallContext(CallInformation callInformation, IServerVaultDataAccess serverAccess)
        {
            this.CallInformation = callInformation;
            this.ServerAccess = serverAccess;
        }

        public CallInformation CallInformation { get; }

        public IServerVaultDataAccess ServerAccess { get; }

        public ExtensionAuthenticationSpecialUserType SpecialUserType => this.CallInformation.SpecialUserType;

        /// <summary>The system users handed in by the server.</summary>
        public static CallInformation[] SystemUsers { get; private set; } = new CallInformation[0];

        /// <summary>The context of the background (indexing) user.</summary>
        public static CallContext Background { get; private set; }

        /// <summary>The context of the user that retrieves permissions.</summary>
        public static CallContext Permissions { get; private set; }

        /// <summary>
        /// Replaces both system contexts on every call. A null list counts as empty, and only the
        /// first user of each special type is used. A context stays null when no user of its type
        /// is given, so code that reads Background or Permissions without a check throws.
        /// </summary>
        public static void InitializeSystemContexts(IEnumerable<CallInformation> systemUsers, IServerVaultDataAccess serverAccess)
        {
            SystemUsers = (systemUsers ?? Enumerable.Empty<CallInformation>()).ToArray();
            var background = SystemUsers.FirstOrDefault(u => u.SpecialUserType == ExtensionAuthenticationSpecialUserType.IndexingUser);
            var permissions = SystemUsers.FirstOrDefault(u => u.SpecialUserType == ExtensionAuthenticationSpecialUserType.PermissionsUser);
            Background = background == null ? null : new CallContext(background, serverAccess);
            Permissions = permissions == null ? null : new CallContext(permissions, serverAccess);
        }

        public bool IsBackgroundUser() => this.SpecialUserType == ExtensionAuthenticationSpecialUserType.IndexingUser;

        public bool IsPermissionRetrievalUser() => this.SpecialUserType == ExtensionAuthenticationSpecialUserType.PermissionsUser;

        /// <summary>Asks the server for the user's authentication data for the repository (from the user, if allowed).</summary>
        public ExtensionAuthenticationResponse GetAuthenticationData(string system, string connectorDescription, PluginInfoCollection pluginInfos,
            ExplicitLogin explicitLogin, out DenyUserInteraction denyUserInteraction)
        {
            // The explicit-login enum is passed to the server as a bool (Yes gives true), and the
            // server's deny flag comes back as DenyUserInteraction.Yes or No.
            var response = this.ServerAccess.GetExtensionAuthenticationFromUser(this.CallInformation, system, connectorDescription, pluginInfos,
                explicitLogin == ExplicitLogin.Yes, out bool deny);
            denyUserInteraction = deny ? DenyUserInteraction.Yes : DenyUserInteraction.No;
            return response;
        }

        /// <summary>
        /// Passes straight through to the server data access and returns the server's result.
        /// </summary>
        public bool AddOrUpdateExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType userType, string system,
            string userLoginAccount, ExtensionAuthenticationResponse earData)
        {
            return this.ServerAccess.AddOrUpdateExtensionAuthentication(userId, userType, system, userLoginAccount, earData);
        }
    }
}
