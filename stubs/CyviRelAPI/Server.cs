// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// the server application, its login and its vault list, answered from the data in VaultData.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyviRelAPI
{
    public partial class CyviRelServerApplication
    {
        internal UserData LoggedInUser { get; set; }
        internal MFServerConnection Connection { get; private set; }

        internal ServerData Data { get { return ServerData.Current; } }

        public CyviRelVersion GetAPIVersion()
        {
            int[] parts = Data.Version.Split('.').Select(int.Parse).ToArray();
            return new CyviRelVersion { Major = parts[0], Minor = parts[1], Build = parts[2], Patch = parts[3] };
        }

        public MFServerConnection ConnectEx6(TimeZoneInformation timeZone, MFAuthType authType, string userName, string password, string domain,
            string spn, string protocolSequence, string networkAddress, string endpoint, bool encryptedConnection, string localComputerName,
            bool allowAnonymousConnection, bool allowUsingAuthenticationPlugins, string logicalHostName, string uiLanguage,
            string additionalInfoAsJSON, bool returnUnmanagedContent)
        {
            MFLoginAccountType accountType = authType == MFAuthType.MFAuthTypeSpecificCyviRelUser
                ? MFLoginAccountType.MFLoginAccountTypeCyviRel : MFLoginAccountType.MFLoginAccountTypeWindows;
            UserData user = Data.FindUser(accountType, userName, domain);
            if (user != null && authType != MFAuthType.MFAuthTypeLoggedOnWindowsUser && user.Password == password)
                return Connected(user);
            if (allowAnonymousConnection)
                return Connected(null);
            throw new COMException("Authentication failed.", unchecked((int)0x80070005));
        }

        public PluginInfos GetAuthenticationPluginInformation(string vaultGuid, string domain, string userName, string logicalHostName,
            MFLoginAccountType accountType, string spn, string protocolSequence, string networkAddress, string endpoint)
        {
            var plugins = new PluginInfos();
            foreach (PluginData plugin in Data.Plugins.Where(p => p.AccountType == accountType))
            {
                var configuration = new NamedValuesClass();
                foreach (var entry in plugin.Configuration)
                    configuration[entry.Key] = entry.Value;
                plugins.Add(-1, new PluginInfoClass { Name = plugin.Name, AssemblyName = plugin.AssemblyName, Configuration = configuration });
            }
            return plugins;
        }

        public AuthenticationResult ConnectWithAuthenticationDataEx5(PluginInfo pluginInfo, NamedValues authenticationData, string attemptIdentifier,
            TimeZoneInformation timeZone, string protocolSequence, string networkAddress, string endpoint, bool encryptedConnection = false,
            string localComputerName = "", bool isServerDependentPlugin = false, string clientUID = "", string language = "", string additionalInfo = "",
            bool isIMLCompatibility = false)
        {
            AuthenticationResult configured = ConnectWithVaultConfiguration(pluginInfo, authenticationData) ?? ConnectWithAccessKey(authenticationData);
            if (configured != null)
                return configured;
            PluginData plugin = Data.Plugins.FirstOrDefault(p => p.Name == pluginInfo.Name);
            if (plugin == null)
                throw new COMException("Authentication plug-in not found: " + pluginInfo.Name);
            string Value(string name) { return authenticationData.Contains(name) ? (string)authenticationData[name] : ""; }
            UserData user = Data.FindUser(plugin.AccountType, Value("UserName"), Value("Domain"));
            if (user == null || user.Password != Value("Password"))
                throw new COMException("Authentication failed.", unchecked((int)0x80070005));
            return new AuthenticationResult { ServerFinal = new AuthenticationResultFinal { ServerConnection = Connected(user) } };
        }

        public VaultsOnServer GetVaults()
        {
            var vaults = new VaultsOnServer();
            foreach (VaultData vault in Data.Vaults)
                vaults.Add(-1, new VaultOnServer(this, vault));
            return vaults;
        }

        private MFServerConnection Connected(UserData user)
        {
            LoggedInUser = user;
            Connection = user == null ? MFServerConnection.MFServerConnectionAnonymous : MFServerConnection.MFServerConnectionAuthenticated;
            return Connection;
        }
    }

    public partial class CyviRelServerApplicationClass : CyviRelServerApplication { }

    public partial class VaultOnServer
    {
        internal VaultOnServer(CyviRelServerApplication application, VaultData data)
        {
            Application = application;
            Data = data;
        }

        internal CyviRelServerApplication Application { get; private set; }
        internal VaultData Data { get; private set; }

        public string GUID { get { return Data.Guid; } }
        public string Name { get { return Data.Name; } }

        public Vault LogInEx(bool nonInteractive)
        {
            UserData user = Application.LoggedInUser;
            if (user == null)
                throw new COMException("Not logged in to the server.", unchecked((int)0x80070005));
            if (!Data.Users.Contains(user.UserName, StringComparer.OrdinalIgnoreCase))
                throw new COMException("Access denied: " + user.UserName + " has no access to the vault " + Name + ".", unchecked((int)0x80070005));
            return new VaultClass(Application, Data, user);
        }
    }

    public partial class VaultsOnServer : ComList<VaultOnServer> { }

    public partial class PluginInfo
    {
        public string Name { get; set; }
        public string AssemblyName { get; set; }
        public NamedValues Configuration { get; set; }
    }

    public partial class PluginInfoClass : PluginInfo { }

    public partial class PluginInfos : ComList<PluginInfo> { }

    public partial class AuthenticationResult
    {
        /// <summary>Set while the plug-in asks for another step.</summary>
        public AuthenticationResultIntermediate Intermediate { get; set; }
        public AuthenticationResultFinal ServerFinal { get; set; }
    }

    public partial class AuthenticationResultIntermediate
    {
        public NamedValues AuthenticationData { get; set; }
        public string AttemptIdentifier { get; set; }
    }

    public partial class AuthenticationResultFinal
    {
        public MFServerConnection ServerConnection { get; set; }
    }

    public partial class MFResourceManager
    {
        private static readonly Dictionary<MFBuiltInStringResources, string> strings = new Dictionary<MFBuiltInStringResources, string>
        {
            { MFBuiltInStringResources.MFBuiltInStringResourceConnectionsTxtVaultNotFound, "The vault was not found." },
        };

        public string LoadResourceString(__MIDL___MIDL_itf_CyviRelServer_0234_0020.MFBuiltInDomains domain, MFBuiltInStringResources id)
        {
            return strings[id];
        }
    }
}
