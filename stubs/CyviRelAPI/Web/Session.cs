// Stand-in for the CyviRelAPI COM client (not shipped with these files): the logins that the web service's
// credential handlers use beyond a user name and password: the SCIM provisioning login (a bearer token that the
// vault's SCIM configuration names) and the access-key login of a shared link; and the expiry of shared links.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace CyviRelAPI
{
    public partial class CyviRelServerApplication
    {
        /// <summary>The namespace and name under which a vault keeps its SCIM provisioning configuration.</summary>
        internal const string AuthenticationConfigurations = "MFConfigurationValue/CyviRel.AuthenticationConfiguration";

        /// <summary>
        /// A login that a configuration of the vault itself checks rather than a server plug-in: the SCIM provisioning
        /// scope ("Windows:&lt;provisioning&gt;:scim:"), whose configuration holds the bearer token and the account that
        /// provisioning acts as. Null when the plug-in is not such a configuration.
        /// </summary>
        internal AuthenticationResult ConnectWithVaultConfiguration(PluginInfo pluginInfo, NamedValues authenticationData)
        {
            NamedValues source = pluginInfo.ConfigurationSource;
            string scope = source != null && source.Contains("Scope") ? Convert.ToString(source["Scope"]) : null;
            if (string.IsNullOrEmpty(scope) || Data.Plugins.Any(p => p.Name == pluginInfo.Name))
                return null;
            string vaultGuid = source.Contains("VaultGUID") ? Convert.ToString(source["VaultGUID"]) : "";
            VaultData vault = Data.Vaults.FirstOrDefault(v => string.Equals(v.Guid, vaultGuid, StringComparison.OrdinalIgnoreCase));
            JObject configuration = vault == null ? null : VaultConfiguration(vault, scope.TrimEnd(':'));
            if (configuration == null)
                throw new COMException("No authentication configuration " + scope + " in the vault " + vaultGuid + ".", Vault.NotFound);
            string token = authenticationData.Contains("Token") ? Convert.ToString(authenticationData["Token"]) : "";
            if (string.IsNullOrEmpty(token) || token != (string)configuration["bearerToken"])
                throw new COMException("Authentication failed: the bearer token is not valid.", Vault.AccessDenied);
            UserData user = Data.Users.FirstOrDefault(u => string.Equals(u.UserName, (string)configuration["account"], StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new COMException("Authentication failed: the configuration names no login account.", Vault.AccessDenied);
            return new AuthenticationResult { ServerFinal = new AuthenticationResultFinal { ServerConnection = Connected(user) } };
        }

        private static JObject VaultConfiguration(VaultData vault, string name)
        {
            System.Collections.Generic.Dictionary<string, string> values;
            if (!vault.NamedValues.TryGetValue(AuthenticationConfigurations, out values))
                return null;
            string json = values.Where(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Value).FirstOrDefault();
            return json == null ? null : JObject.Parse(json);
        }

        /// <summary>
        /// The access-key login of a shared link: the key of a link that has not expired opens the vault as the
        /// user who created the link. Null when the data holds no access key.
        /// </summary>
        internal AuthenticationResult ConnectWithAccessKey(NamedValues authenticationData)
        {
            if (!authenticationData.Contains("AccessKey"))
                return null;
            string vaultGuid = Convert.ToString(authenticationData["VaultGUID"]), key = Convert.ToString(authenticationData["AccessKey"]);
            VaultData vault = Data.Vaults.FirstOrDefault(v => string.Equals(v.Guid, vaultGuid, StringComparison.OrdinalIgnoreCase));
            SharedLinkInfo link = vault?.SharedLinks.FirstOrDefault(l => l.AccessKey == key && !l.IsExpired(DateTime.UtcNow));
            UserData user = link == null ? null : vault.VaultUsers().FirstOrDefault(u => u.GetID() == link.CreatedByUser);
            if (user == null)
                throw new COMException("Authentication failed: the access key is not valid.", Vault.AccessDenied);
            return new AuthenticationResult { ServerFinal = new AuthenticationResultFinal { ServerConnection = Connected(user) } };
        }
    }

    public partial class SharedLinkInfo
    {
        /// <summary>A link expires when the day of its expiration time (UTC) has passed; a link without one never expires.</summary>
        internal bool IsExpired(DateTime utcNow)
        {
            if (ExpirationTime == null)
                return false;
            var lastDay = new DateTime((int)ExpirationTime.Year, (int)ExpirationTime.Month, (int)ExpirationTime.Day, 0, 0, 0, DateTimeKind.Utc);
            return utcNow.Date > lastDay;
        }
    }
}
