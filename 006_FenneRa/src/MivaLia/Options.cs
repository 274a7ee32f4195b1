/*
 * Reads the web service's configuration from the local machine's registry and keeps per-session
 * data for a request. Options reads each value afresh from its registry key at every property
 * access, falls back to a default when the key or value is missing, and uses the request's
 * LogicContext session to map short vault IDs to GUIDs. SessionMaintainer stores items under a
 * common prefix in the session so that ClearItems can drop them together. Settings builds a system
 * level, loaded at construction, and a vault level under the vault's own subkey; each level is a
 * name-to-value table filled from client values and then registry values, and read through typed
 * getters with defaults.
 */
namespace MivaLia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// The web service's connection and login options: the server to connect to, the auto-login account and the
    /// login page switches. They are read from the registry key SOFTWARE\CyviRel\Web (values of the same names).
    /// </summary>
    public class Options : IDisposable
    {
        public const string RegistryPath = @"SOFTWARE\CyviRel\Web";

        private readonly LogicContext context;

        public Options(LogicContext context)
        {
            this.context = context;
        }

        /// <summary>The options of the application, without a request.</summary>
        public static Options Default { get { return new Options(null); } }

        /// <summary>
        /// Opens the key under HKLM on every call and disposes it; a missing key or value yields
        /// defaultValue. Values come back as stored, for example text or a DWORD integer.
        /// </summary>
        internal static object Read(string path, string name, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(name);
                return value ?? defaultValue;
            }
        }

        /// <summary>
        /// Convert.ToString turns a stored DWORD into decimal text, so an Endpoint stored as the
        /// number 2266 reads as "2266".
        /// </summary>
        private string String(string name, string defaultValue) { return Convert.ToString(Read(RegistryPath, name, defaultValue)); }

        private bool Boolean(string name, bool defaultValue)
        {
            object value = Read(RegistryPath, name, null);
            if (value == null)
                return defaultValue;
            string text = Convert.ToString(value).Trim();
            // Only "1", "true" or "yes" (trimmed, any case) is true; any other stored value, such
            // as "0", "no" or a DWORD 2, reads as false, because the default applies only when the
            // value is absent.
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        public string Server { get { return String("Server", "localhost"); } }
        public string Endpoint { get { return String("Endpoint", "2266"); } }
        public string ProtocolSequence { get { return String("ProtocolSequence", "ncacn_ip_tcp"); } }
        /// <summary>
        /// 0 when absent; a stored DWORD or numeric text is converted, while non-numeric text makes
        /// Convert.ToInt32 throw a FormatException.
        /// </summary>
        public int SessionTimeout { get { return Convert.ToInt32(Read(RegistryPath, "SessionTimeout", 0)); } }

        public bool IsAutoLoginEnabled { get { return Boolean("AutoLogin", false); } }
        public string AutoLoginUsername { get { return String("AutoLoginUsername", ""); } }
        public string AutoLoginDomain { get { return String("AutoLoginDomain", ""); } }
        public string AutoLoginVault { get { return String("AutoLoginVault", ""); } }
        public bool AutoLoginWindowsUser { get { return Boolean("AutoLoginWindowsUser", false); } }

        public bool IsWindowsLoginAllowed { get { return Boolean("AllowWindowsLogin", true); } }
        public bool IsChangingPasswordAllowed { get { return Boolean("AllowChangePassword", true); } }
        /// <summary>The pages' title: the product's name, with its version when the value PageTitleWithVersion is set.</summary>
        public string PageTitleWithVersion { get { return Boolean("PageTitleWithVersion", false) ? "CyviRel Web " + CyviRel.Web.Service.I18n.MFVersion : "CyviRel Web"; } }
        public bool CrossFrameDisabled { get { return Boolean("CrossFrameDisabled", false); } }
        public string AllowCrossFrameSites { get { return String("AllowCrossFrameSites", ""); } }
        public string AcceptedClientCertificateHeader { get { return String("AcceptedClientCertificateHeader", ""); } }

        /// <summary>Whether the login page offers "forgot password": only when it is switched on and the page is served over HTTPS.</summary>
        public bool DisplayForgotPasswordLink(string page)
        {
            return Boolean("ForgotPasswordLink", false) && page != null && page.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Remembers in the session which vault has which short ID (the order of the server's vault list), for the URLs that name vaults by ID.</summary>
        public void AssociateVaultIDsAndGUIDs()
        {
            // Without a request session there is nowhere to keep the table, so nothing is done.
            if (context == null || context.Session == null)
                return;
            var ids = new Dictionary<string, string>();
            int id = 0;
            foreach (CyviRelAPI.VaultOnServer vault in new CyviRelAPI.CyviRelServerApplicationClass().GetVaults())
                ids[(++id).ToString()] = vault.GUID;
            context.Session["VaultIDs"] = ids;
        }

        public string GetVaultWithID(int id)
        {
            if (context == null || context.Session == null)
                return null;
            // Gives null when AssociateVaultIDsAndGUIDs has not run in this session or the ID is
            // not in the table; ID 2 gives the second vault's GUID.
            var ids = context.Session["VaultIDs"] as Dictionary<string, string>;
            string guid = null;
            if (ids != null)
                ids.TryGetValue(id.ToString(), out guid);
            return guid;
        }

        public void SetSessionValueNull(string name)
        {
            if (context != null && context.Session != null)
                context.Session[name] = null;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Per-session storage of items that belong to the logged-in vault (its settings and cached lists).
    /// </summary>
    public class SessionMaintainer
    {
        private const string Prefix = "SessionMaintainer:";
        private readonly LogicContext context;

        public SessionMaintainer(LogicContext context)
        {
            this.context = context;
        }

        public object this[string key]
        {
            // The prefix keeps these items apart from other session entries: key "Views" is stored
            // as "SessionMaintainer:Views".
            get { return context.Session[Prefix + key]; }
            set { context.Session[Prefix + key] = value; }
        }

        public void ClearItems()
        {
            // ToList copies the matching keys first, so removing entries does not change the
            // sequence being enumerated; entries without the prefix stay.
            foreach (string key in context.Session.Keys.Where(k => k.StartsWith(Prefix)).ToList())
                context.Session.Remove(key);
        }
    }

    /// <summary>
    /// The settings of the web application: the system level (registry key SOFTWARE\CyviRel\Web\Settings) and the
    /// vault level (...\Settings\Vaults\{GUID}), each value with its default.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The system-level key, one level below the Options key.
        /// </summary>
        public const string RootPath = Options.RegistryPath + @"\Settings";

        public enum PrintSetting
        {
            GetFromSystemLevel = 0,
            Enabled = 1,
            Disabled = 2,
        }

        /// <summary>
        /// The system level is loaded here from the registry; the vault level stays empty until the
        /// other constructor sets its key path, and controls and TaskPane hold only their in-code
        /// defaults.
        /// </summary>
        public Settings()
        {
            SystemLevel = new SystemLevelSettings();
            SystemLevel.SetKeyPath(RootPath);
            SystemLevel.Load(null, null);
            VaultLevel = new VaultLevelSettings();
            controls = new ControlSettings();
            TaskPane = new TaskPaneSettings();
        }

        public Settings(LogicContext context, string vaultGuid, bool load) : this()
        {
            // this() runs first, so the system level is already loaded; with load false the vault
            // level has no values and each of its getters returns its default.
            VaultLevel.KeyPath = GetRootConfigPath(context, vaultGuid);
            if (load)
                VaultLevel.Load(context, vaultGuid, true);
        }

        public SystemLevelSettings SystemLevel { get; private set; }
        public VaultLevelSettings VaultLevel { get; private set; }
        public ControlSettings controls { get; private set; }
        public TaskPaneSettings TaskPane { get; private set; }

        public static string GetRootConfigPath(LogicContext context, string vaultGuid)
        {
            // The vault's subkey is RootPath, then "\Vaults\", then the GUID as given.
            return RootPath + @"\Vaults\" + vaultGuid;
        }

        /// <summary>Whether the vault is listed for the web (no list: every vault).</summary>
        public static bool IsVaultAccessible(LogicContext context, string vaultGuid)
        {
            string list = Convert.ToString(Options.Read(RootPath, "AccessibleVaults", ""));
            // An absent or empty list admits every vault; otherwise the list splits on commas and
            // semicolons, and each entry is trimmed and compared ignoring case, so "A, b;C" admits
            // "B".
            return list.Length == 0 || list.Split(',', ';').Any(g => string.Equals(g.Trim(), vaultGuid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The JSON blocks of the web settings that the vault keeps in its named-value storage.</summary>
        public class NVSSettingsForWeb
        {
            public string Web;
            public string Security;
            public string Autofill;
        }

        public static NVSSettingsForWeb GetNVSSettingsForWeb(LogicContext context, bool refresh)
        {
            // Reads the configuration-type named values stored under the name "CyviRel.Web".
            var values = context.Vault.NamedValueStorageOperations.GetNamedValues(CyviRelAPI.MFNamedValueType.MFConfigurationValue, "CyviRel.Web");
            // A block that is not stored gives null for that field.
            Func<string, string> get = name => values.Contains(name) ? Convert.ToString(values[name]) : null;
            return new NVSSettingsForWeb { Web = get("Web"), Security = get("Security"), Autofill = get("Autofill") };
        }

        /// <summary>The values of a JSON block (or of one object in it) as a dictionary.</summary>
        public static Dictionary<string, object> GetJSONSettingsAsDict(string json, string block)
        {
            if (string.IsNullOrEmpty(json))
                return new Dictionary<string, object>();
            var root = Newtonsoft.Json.Linq.JObject.Parse(json);
            // A null block takes the whole document; a block that is missing or not a JSON object
            // gives an empty dictionary.
            var target = block == null ? root : root[block] as Newtonsoft.Json.Linq.JObject;
            // Each value is kept as its JSON text: {"a":1,"b":{"c":2}} gives "a" as "1" and "b" as
            // the nested object's JSON text.
            return target == null ? new Dictionary<string, object>() : target.Properties().ToDictionary(p => p.Name, p => (object)p.Value.ToString());
        }

        /// <summary>A level of settings: registry values under KeyPath over the client values from the vault, over the defaults.</summary>
        public class LevelSettings
        {
            public string KeyPath { get; set; }
            /// <summary>
            /// Callers fill this before Load; MobileSettings adds prefixed names to it.
            /// </summary>
            public Dictionary<string, object> _clientSettings = new Dictionary<string, object>();
            /// <summary>
            /// Names match ignoring case, so "showtopmenu" finds the value ShowTopMenu.
            /// </summary>
            protected readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public void SetKeyPath(string path) { KeyPath = path; }

            /// <summary>
            /// Client values go in first and registry values second, so a registry value of the
            /// same name overrides the client value. Load only adds or replaces names and never
            /// removes any.
            /// </summary>
            public void Load(LogicContext context, string vaultGuid, bool refresh = false)
            {
                foreach (var pair in _clientSettings)
                    values[pair.Key] = pair.Value;
                using (RegistryKey key = KeyPath == null ? null : Registry.LocalMachine.OpenSubKey(KeyPath))
                {
                    if (key != null)
                        foreach (string name in key.GetValueNames())
                            values[name] = key.GetValue(name);
                }
            }

            /// <summary>
            /// Returns a copy, so callers cannot change the level's values.
            /// </summary>
            public Dictionary<string, object> ToDict() { return new Dictionary<string, object>(values); }

            protected string Get(string name, string defaultValue)
            {
                object value;
                // A name stored with a null value counts as missing and gives the default.
                return values.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : defaultValue;
            }

            protected bool Get(string name, bool defaultValue)
            {
                string value = Get(name, (string)null);
                // Only "1" or "true" (any case) is true, so a DWORD 1 reads as "1" and is true;
                // unlike Options, "yes" is false.
                return value == null ? defaultValue : value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            protected int Get(string name, int defaultValue)
            {
                int result;
                // Absent or non-numeric text gives the default: "abc" returns defaultValue.
                return int.TryParse(Get(name, (string)null), out result) ? result : defaultValue;
            }
        }

        public class SystemLevelSettings : LevelSettings
        {
            public bool LoginMode { get { return Get("LoginMode", false); } }
            public string UserName { get { return Get("UserName", ""); } }
            public string Password { get { return Get("Password", ""); } }
            public string EncryptedPassword { get { return Get("EncryptedPassword", ""); } }
            public bool CheckVaultAccess { get { return Get("CheckVaultAccess", false); } }
            public string VaultDNSConfig { get { return Get("VaultDNSConfig", ""); } }
            public string WindowsSSO { get { return Get("WindowsSSO", "Disabled"); } }
            public string WOPISrcDomain { get { return Get("WOPISrcDomain", ""); } }
            public bool CanShowCookiePolicy { get { return Get("CanShowCookiePolicy", false); } }
            public string Language { get { return Get("Language", ""); } }
            /// <summary>
            /// The system default is 2 (Disabled), while the vault level defaults to 0
            /// (GetFromSystemLevel); any stored number is cast as it is.
            /// </summary>
            public PrintSetting PreventPrint { get { return (PrintSetting)Get("PreventPrint", 2); } }
        }

        public class VaultLevelSettings : LevelSettings
        {
            public PrintSetting PreventPrint { get { return (PrintSetting)Get("PreventPrint", 0); } }
            public int ExportViewMaxLimit { get { return Get("ExportViewMaxLimit", 0); } }
            public int LayOut { get { return Get("LayOut", 1); } }
            public bool ShowTopMenu { get { return Get("ShowTopMenu", true); } }
            public bool ShowBreadCrumb { get { return Get("ShowBreadCrumb", true); } }
            public bool UseUTCDateTime { get { return Get("UseUTCDateTime", false); } }
            public bool WOPIEnabled { get { return Get("WOPIEnabled", false); } }
            public string WOPIDiscoveryURI { get { return Get("WOPIDiscoveryURI", ""); } }
            public bool WOPILogErrors { get { return Get("WOPILogErrors", false); } }
            public bool EnableApplet { get { return Get("EnableApplet", false); } }
            public bool EnableShare { get { return Get("EnableShare", true); } }
            public bool AllowSharingLatest { get { return Get("AllowSharingLatest", true); } }
            public int DefaultShareExpireIn { get { return Get("DefaultShareExpireIn", 30); } }
        }

        public class MobileSettings : LevelSettings
        {
            /// <summary>
            /// These setters copy each pair under a prefix ("Length" becomes "PIN.Length" or
            /// "Session.Length"); the values reach the table at the next Load.
            /// </summary>
            public Dictionary<string, object> _clientSettingsPIN { set { foreach (var pair in value) _clientSettings["PIN." + pair.Key] = pair.Value; } }
            public Dictionary<string, object> _clientSettingsSession { set { foreach (var pair in value) _clientSettings["Session." + pair.Key] = pair.Value; } }
        }

        public class AutoFillSettings : LevelSettings { }

        public class ControlSettings
        {
            /// <summary>
            /// Both default to true and are not read from the registry.
            /// </summary>
            public bool CanSaveViewSettings { get; set; } = true;
            public bool ShowContextMenu { get; set; } = true;
        }

        public class TaskPaneSettings
        {
            public bool ShowLogout { get; set; } = true;
        }
    }
}
