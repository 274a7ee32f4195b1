/*
 * Keeps one user's connection to the vault server and the vaults that user has logged in to. Each
 * connection kind does its own server connect, then sets the shared Application and
 * AuthenticationToken and, if the authentication names a vault, logs in to it. Logged-in vaults
 * are cached by GUID. LogInToVault reuses a cached vault while it is still logged in and records
 * its GUID as active, and the Vault property reads that entry back. Until a connect has set
 * Application, Vaults is empty and GetVault throws. PluginCollection builds the list of
 * authentication plug-ins that the server reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using CyviRelAPI;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Context.Connection
{
    /// <summary>
    /// A connection to the vault server and the vaults logged in to through it (the active vault is the last one).
    /// </summary>
    public abstract class ConnectionBase : IConnection
    {
        /// <summary>
        /// Keys are compared ignoring case, so "{ABC}" and "{abc}" share one cached vault.
        /// </summary>
        private readonly ConcurrentDictionary<string, Vault> activeVaults = new ConcurrentDictionary<string, Vault>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The key of the active entry, stored as it was passed to LogInToVault. It is null until
        /// the first login, and then Vault returns null.
        /// </summary>
        private string activeGuid;

        protected ConnectionBase(string computerName, MivaLia.Options options)
        {
            ComputerName = computerName;
            Options = options;
        }

        protected string ComputerName { get; private set; }
        protected MivaLia.Options Options { get; private set; }

        public CyviRelServerApplication Application { get; protected set; }
        public Authentication AuthenticationToken { get; protected set; }

        public IEnumerable<VaultOnServer> Vaults
        {
            // Before Connect sets Application this yields nothing, so every GetVault call ends in
            // the "vault not found" exception.
            get { return Application == null ? Enumerable.Empty<VaultOnServer>() : Application.GetVaults().Cast<VaultOnServer>(); }
        }

        public Vault Vault
        {
            get
            {
                Vault vault;
                // Returns null if no vault has been made active yet, or if the active key is no
                // longer in the cache.
                return activeGuid != null && activeVaults.TryGetValue(activeGuid, out vault) ? vault : null;
            }
        }

        /// <summary>
        /// Later connects pass this name. BasicConnection uses it only when the authentication
        /// gives no ComputerName of its own.
        /// </summary>
        public void SetComputerName(string name) { ComputerName = name; }

        /// <summary>Logs in to a vault on the server and returns it; it does not become the active vault.</summary>
        public Vault GetVault(string guid)
        {
            // The GUID is matched against the server's list ignoring case. A miss throws
            // ArgumentException with the localized "vault not found" text.
            VaultOnServer vaultOnServer = Vaults.FirstOrDefault(v => string.Equals(v.GUID, guid, StringComparison.OrdinalIgnoreCase));
            if (vaultOnServer == null)
                throw new ArgumentException(new MFResourceManager().LoadResourceString(__MIDL___MIDL_itf_CyviRelServer_0234_0020.MFBuiltInDomains.MFBuiltInDomainVault, MFBuiltInStringResources.MFBuiltInStringResourceConnectionsTxtVaultNotFound));
            return vaultOnServer.LogInEx(true);
        }

        /// <summary>Logs in to a vault (once) and makes it the active vault.</summary>
        public Vault LogInToVault(string guid)
        {
            // The first call for a GUID logs in through GetVault. Later calls keep the cached
            // vault while old.LoggedIn is true, and log in again to replace it once it is false.
            // Under concurrent calls ConcurrentDictionary may run a factory more than once, so
            // GetVault can be called twice for one key.
            Vault vault = activeVaults.AddOrUpdate(guid, g => GetVault(g), (g, old) => old.LoggedIn ? old : GetVault(g));
            // Set only after the login succeeded. If GetVault throws, the previous active vault
            // stays active.
            activeGuid = guid;
            return vault;
        }

        /// <summary>
        /// Logs in as well, through LogInToVault, and also makes the vault the active one.
        /// </summary>
        public Vault GetActiveVault(string guid) { return LogInToVault(guid); }

        /// <summary>Logs in to the vault that the authentication names, if any.</summary>
        protected void LogInToRequestedVault(Authentication auth)
        {
            // Null or empty VaultGuid skips the login. Otherwise the GUID gets braces: "abc"
            // becomes "{abc}", while "{abc}" is passed as is.
            if (!string.IsNullOrEmpty(auth.VaultGuid))
                LogInToVault(auth.VaultGuid.StartsWith("{") ? auth.VaultGuid : "{" + auth.VaultGuid + "}");
        }

        /// <summary>
        /// Hands out the live cache itself, so changes by the caller change which vaults this
        /// connection holds.
        /// </summary>
        public ConcurrentDictionary<string, Vault> GetAllActiveVaults() { return activeVaults; }
    }

    /// <summary>A login with a user name and password (a CyviRel account or a Windows account given by name).</summary>
    public class BasicConnection : ConnectionBase
    {
        public BasicConnection(string computerName, MivaLia.Options options) : base(computerName, options) { }

        /// <summary>Tries the account kinds that the authentication allows, in order; the last refusal is thrown.</summary>
        public MFServerConnection Connect(Authentication auth, MivaLia.Settings.SystemLevelSettings settings, bool allowAnonymous)
        {
            // The order of this list is the order in which the login is attempted.
            var kinds = new List<MFAuthType>();
            if (auth.authenticationType == Authentication.AuthType.Automatic)
            {
                kinds.Add(MFAuthType.MFAuthTypeSpecificCyviRelUser);
                kinds.Add(MFAuthType.MFAuthTypeSpecificWindowsUser);
                // Automatic tries a CyviRel account first, then a Windows account. When
                // settings.LoginMode is set or the name looks like a Windows user name, the list
                // becomes [Windows, CyviRel].
                if (settings.LoginMode || auth.IsWindowsUsername)
                    kinds.Reverse();
            }
            else
            {
                // An explicit authentication type gives exactly one attempt.
                kinds.Add(auth.GetMFAuthType());
            }
            Exception last = null;
            foreach (MFAuthType kind in kinds)
            {
                // Each attempt uses a new application object, so a refused attempt leaves no state
                // in the next one.
                var application = new CyviRelServerApplicationClass();
                try
                {
                    // auth.ComputerName, when given, takes the place of the connection's own name
                    // in this argument.
                    MFServerConnection result = application.ConnectEx6(null, kind, auth.Username, auth.Password, auth.Domain, "", Options.ProtocolSequence,
                        Options.Server, Options.Endpoint, false, auth.ComputerName ?? ComputerName, false, true, ComputerName,
                        System.Globalization.CultureInfo.CurrentUICulture.Name, PRIVITOR.Utils.Helper.GetAdditionalInfoAsJSON(), PRIVITOR.Utils.Helper.IMLCompatibility);
                    // Application and the token are set only after ConnectEx6 returned.
                    Application = application;
                    AuthenticationToken = auth;
                    // An exception from this vault login is also caught below, and the next
                    // account kind is then tried.
                    LogInToRequestedVault(auth);
                    return result;
                }
                catch (Exception e)
                {
                    last = e;
                }
            }
            // The list always has one or two entries, so once every attempt failed, last holds the
            // exception of the final attempt.
            throw last;
        }
    }

    /// <summary>A login as the Windows user of the request.</summary>
    public class WindowsConnection : ConnectionBase
    {
        public WindowsConnection(string computerName, MivaLia.Options options) : base(computerName, options) { }

        /// <summary>The Windows token of the user, for impersonation.</summary>
        public IntPtr Token { get; private set; }

        public MFServerConnection Connect(Authentication auth)
        {
            // Each step is checked for null. A missing request, a missing user or a non-Windows
            // identity all end in AuthenticationFailedException.
            var identity = HttpContext.Current == null ? null : HttpContext.Current.User == null ? null : HttpContext.Current.User.Identity as WindowsIdentity;
            if (identity == null)
                throw new PRIVITOR.AuthenticationFailedException();
            // Stored before the connect, so Token is set even if ConnectEx6 throws.
            Token = identity.Token;
            var application = new CyviRelServerApplicationClass();
            // No user name, password or domain is sent; the server connection is made as the
            // logged-on Windows user.
            MFServerConnection result = application.ConnectEx6(null, MFAuthType.MFAuthTypeLoggedOnWindowsUser, null, null, null, "", Options.ProtocolSequence,
                Options.Server, Options.Endpoint, false, ComputerName, false, true, ComputerName, System.Globalization.CultureInfo.CurrentUICulture.Name,
                PRIVITOR.Utils.Helper.GetAdditionalInfoAsJSON(), PRIVITOR.Utils.Helper.IMLCompatibility);
            Application = application;
            AuthenticationToken = auth;
            LogInToRequestedVault(auth);
            return result;
        }
    }

    /// <summary>A login that an authentication plug-in has completed on an application object.</summary>
    public class PluginConnection : ConnectionBase
    {
        /// <summary>
        /// The computer name is the request's host and port, or "" when there is no current
        /// request.
        /// </summary>
        public PluginConnection(CyviRelServerApplication application, MivaLia.Options options, PluginInfo pluginInfo, string pluginInfoIdentifier, NamedValues authenticationData)
            : base(HttpContext.Current == null ? "" : HttpContext.Current.Request.Url.Authority, options)
        {
            Application = application;
            Plugin = pluginInfo;
            // A new token that records only the kind "Plugin" and the plug-in's name.
            AuthenticationToken = new Authentication { AuthenticationType = "Plugin", Plugin = pluginInfo.Name };
        }

        public PluginInfo Plugin { get; private set; }
    }
}

namespace CyviRel.Web.Service.Context
{
    /// <summary>A server-side authentication plug-in with its configuration.</summary>
    public class PluginInstance
    {
        public PluginInstance(PluginInfo pluginInfo, CyviRel.AuthenticationProviders.IAuthenticationPlugin plugin, string endpoint)
        {
            PluginInfo = pluginInfo;
            Plugin = plugin;
            Endpoint = endpoint;
            // Each configuration value is copied as text through Convert.ToString. With no
            // configuration the dictionary stays empty.
            Configuration = new PluginConfiguration();
            if (pluginInfo.Configuration != null)
                foreach (string name in pluginInfo.Configuration.Names)
                    Configuration[name] = Convert.ToString(pluginInfo.Configuration[name]);
        }

        public PluginInfo PluginInfo { get; private set; }
        public CyviRel.AuthenticationProviders.IAuthenticationPlugin Plugin { get; private set; }
        public PluginConfiguration Configuration { get; private set; }
        public string Endpoint { get; private set; }
    }

    /// <summary>The configuration values of a plug-in.</summary>
    public class PluginConfiguration : CyviRel.AuthenticationProviders.StringDictionary
    {
        /// <summary>
        /// Returns defaultValue when the name is absent.
        /// </summary>
        public string GetValueOrDefault(string name, string defaultValue) { return Contains(name) ? this[name] : defaultValue; }
    }

    /// <summary>The authentication plug-ins that the server offers, by name.</summary>
    public class PluginCollection : Dictionary<string, PluginInstance>
    {
        /// <summary>
        /// Loads the plug-ins with an empty vault GUID.
        /// </summary>
        public static PluginCollection Acquire(HttpContext context, MivaLia.Options options) { return Load(options, ""); }

        public static PluginCollection Acquire(MivaLia.LogicContext context) { return Load(context.Options, ""); }

        public static PluginCollection Acquire(MivaLia.LogicContext context, string vaultGuid) { return Load(context.Options, vaultGuid); }

        /// <summary>
        /// Asks the server once for CyviRel accounts and once for Windows accounts. A name reported
        /// for both kinds keeps the Windows entry, because it is written last. Plug-in objects are
        /// left null; only their descriptions are kept.
        /// </summary>
        private static PluginCollection Load(MivaLia.Options options, string vaultGuid)
        {
            var collection = new PluginCollection();
            var application = new CyviRelServerApplicationClass();
            foreach (MFLoginAccountType kind in new[] { MFLoginAccountType.MFLoginAccountTypeCyviRel, MFLoginAccountType.MFLoginAccountTypeWindows })
                foreach (PluginInfo info in application.GetAuthenticationPluginInformation(vaultGuid, "", "", "", kind, "", options.ProtocolSequence, options.Server, options.Endpoint))
                    collection[info.Name] = new PluginInstance(info, null, options.Endpoint);
            return collection;
        }
    }
}
