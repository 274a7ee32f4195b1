/*
 * Defines the JSON shapes of the REST service. Result types for vaults, sessions, status, public
 * keys and plug-ins are each filled by a constructor from their CyviRelAPI counterpart. The input
 * namespace holds login credentials and password requests. Authentication can travel as a token:
 * Encode serializes it, names the kind of login and encrypts the text with
 * PRIVITOR.Utils.Security, and Decode reverses those steps and refuses a token past its
 * Expiration. The kind of login lives in one field, which WindowsUser and AuthenticationType both
 * read and write, so incoming JSON may give it either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.Web.Service.Structs
{
    /// <summary>A single value as a REST result ({"Value": ...}).</summary>
    public class PrimitiveType<T>
    {
        public PrimitiveType() { }
        public PrimitiveType(T value) { Value = value; }

        public T Value { get; set; }

        /// <summary>
        /// Lets a handler return a bare T where a PrimitiveType&lt;T&gt; is expected, and JSON then
        /// writes it as {"Value": ...}.
        /// </summary>
        public static implicit operator PrimitiveType<T>(T value) { return new PrimitiveType<T>(value); }
        /// <summary>
        /// A null wrapper converts to default(T) instead of throwing, so a null
        /// PrimitiveType&lt;int&gt; gives 0.
        /// </summary>
        public static implicit operator T(PrimitiveType<T> value) { return value == null ? default(T) : value.Value; }
    }

    /// <summary>A vault as the REST API lists it.</summary>
    public class Vault : IComparable<Vault>
    {
        public Vault() { }

        /// <summary>
        /// A logged-in Vault gives its GUID through GetGUID, while a VaultOnServer has it as a
        /// property; neither constructor sets Authentication, so it stays null.
        /// </summary>
        public Vault(CyviRelAPI.Vault vault)
        {
            Name = vault.Name;
            GUID = vault.GetGUID();
        }

        public Vault(CyviRelAPI.VaultOnServer vault)
        {
            Name = vault.Name;
            GUID = vault.GUID;
        }

        public string Name { get; set; }
        public string GUID { get; set; }
        public string Authentication { get; set; }

        /// <summary>
        /// VaultsOnServer is enumerated without a generic type, so Cast is needed before Select;
        /// the list keeps the collection's order, not the CompareTo order.
        /// </summary>
        public static List<Vault> parseCollection(CyviRelAPI.VaultsOnServer vaults)
        {
            return vaults.Cast<CyviRelAPI.VaultOnServer>().Select(v => new Vault(v)).ToList();
        }

        public static List<Vault> parseCollection(IEnumerable<CyviRelAPI.VaultOnServer> vaults, MivaLia.LogicContext context)
        {
            return vaults.Select(v => new Vault(v)).ToList();
        }

        /// <summary>
        /// Orders by Name, ignoring case under the current culture. A null other compares as a null
        /// name, which string.Compare sorts first, so any named vault gives a positive result
        /// against it.
        /// </summary>
        public int CompareTo(Vault other) { return string.Compare(Name, other == null ? null : other.Name, StringComparison.CurrentCultureIgnoreCase); }
    }

    /// <summary>The logged-in user's session in a vault.</summary>
    public class SessionInfo
    {
        public SessionInfo() { }

        /// <summary>
        /// Copies only the five fields the API session carries; FullName and the three permission
        /// flags keep their defaults (null and false) from this constructor.
        /// </summary>
        public SessionInfo(CyviRelAPI.SessionInfo info)
        {
            UserID = info.UserID;
            AccountName = info.AccountName;
            LocalComputerName = info.LocalComputerName;
            VaultGUID = info.VaultGUID;
            CanForceUndoCheckout = info.CanForceUndoCheckout;
        }

        public int UserID { get; set; }
        public string AccountName { get; set; }
        public string FullName { get; set; }
        public string LocalComputerName { get; set; }
        public string VaultGUID { get; set; }
        public bool CanForceUndoCheckout { get; set; }
        public bool isReadOnlyLicense { get; set; }
        public bool HasFullControlOfVault { get; set; }
        public bool IsAdminUser { get; set; }
    }

    public class StatusResponse
    {
        public StatusResponse() { }
        public StatusResponse(bool successful, string message) { Successful = successful; Message = message; }

        public bool Successful { get; set; }
        public string Message { get; set; }
    }

    /// <summary>The public half of the application's RSA key, base64.</summary>
    public class PublicKey
    {
        public string Modulus { get; set; }
        public string Exponent { get; set; }
    }

    /// <summary>An authentication plug-in as the login page offers it.</summary>
    public class PluginInfoConfiguration
    {
        public PluginInfoConfiguration() { }

        public PluginInfoConfiguration(CyviRelAPI.PluginInfo info)
        {
            Name = info.Name;
            AssemblyName = info.AssemblyName;
            Configuration = new Dictionary<string, string>();
            // With no configuration the dictionary stays empty rather than null; each value
            // becomes a string through Convert.ToString, and a repeated name keeps the last value.
            if (info.Configuration != null)
                foreach (string name in info.Configuration.Names)
                    Configuration[name] = Convert.ToString(info.Configuration[name]);
            // The dictionary compares keys case-sensitively, so only the exact key "Protocol"
            // fills Protocol; otherwise it is null.
            Protocol = Configuration.ContainsKey("Protocol") ? Configuration["Protocol"] : null;
        }

        public string Name { get; set; }
        public string AssemblyName { get; set; }
        public string Protocol { get; set; }
        public Dictionary<string, string> Configuration { get; set; }
    }

    /// <summary>The aliases of the annotation structure in the vault.</summary>
    public class AnnotationConfiguration
    {
        public bool AnnotationsEnabled { get; set; }
        public int AnnotationObjectTypeID { get; set; }
        public int AnnotationClassID { get; set; }
        public int TargetObjectPropDefID { get; set; }
        public int TargetFilePropDefID { get; set; }
    }
}

namespace CyviRel.Web.Service.Structs.Input
{
    /// <summary>
    /// The credentials of a login (from the REST body, the request parameters, or an encoded token).
    /// </summary>
    public class Authentication
    {
        public enum AuthType
        {
            Automatic,
            CyviRel,
            Windows,
            SSO,
            Plugin,
            Scim,
        }

        /// <summary>
        /// The single store for the kind of login. JSON never carries it directly, only through
        /// WindowsUser and AuthenticationType.
        /// </summary>
        [JsonIgnore]
        public AuthType authenticationType = AuthType.Automatic;

        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string VaultGuid { get; set; }
        public string ComputerName { get; set; }
        public string SessionID { get; set; }
        public string Plugin { get; set; }
        public string AuthenticationData { get; set; }
        public string URL { get; set; }
        public string Method { get; set; }
        public DateTime? Expiration { get; set; }
        public bool ReadOnly { get; set; }

        /// <summary>Backwards-compatible switch: true is a Windows login, false a CyviRel login.</summary>
        public bool? WindowsUser
        {
            // Gives true only for Windows and false only for CyviRel; the other four kinds give
            // null.
            get { return authenticationType == AuthType.Windows ? true : authenticationType == AuthType.CyviRel ? (bool?)false : null; }
            // Setting null changes nothing, so a null WindowsUser in JSON never overrides a kind
            // set through AuthenticationType.
            set { if (value.HasValue) authenticationType = value.Value ? AuthType.Windows : AuthType.CyviRel; }
        }

        /// <summary>The kind of login by name: "automatic", "cyvirel", "windows", "sso", "plugin" or "scim".</summary>
        public string AuthenticationType
        {
            // The lower-case enum name, e.g. SSO gives "sso"; the setter reads it back because it
            // parses ignoring case.
            get { return authenticationType.ToString().ToLowerInvariant(); }
            set
            {
                AuthType type;
                // A null name keeps the current kind, which is Automatic unless set before.
                if (value == null)
                    return;
                // Enum.TryParse also accepts a number, so "2" sets Windows; a string that is
                // neither a member name nor a number throws ArgumentException.
                if (!Enum.TryParse(value, true, out type))
                    throw new ArgumentException("Unknown authentication type '" + value + "'.");
                authenticationType = type;
            }
        }

        /// <summary>Whether the user name looks like a Windows account (DOMAIN\user or user@domain).</summary>
        [JsonIgnore]
        public bool IsWindowsUsername
        {
            get { return !string.IsNullOrEmpty(Username) && (Username.Contains("\\") || Username.Contains("@") || !string.IsNullOrEmpty(Domain)); }
        }

        public CyviRelAPI.MFAuthType GetMFAuthType()
        {
            // Windows and SSO map directly, and Automatic decides by the shape of the user name;
            // CyviRel, Plugin and Scim all fall to the CyviRel user login.
            switch (authenticationType)
            {
                case AuthType.Windows: return CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser;
                case AuthType.SSO: return CyviRelAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser;
                case AuthType.Automatic: return IsWindowsUsername ? CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser : CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser;
                default: return CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser;
            }
        }

        /// <summary>The user name that the given kind of login uses: the logged-on user's own name, or the name given.</summary>
        public string GetUsername(CyviRelAPI.MFAuthType authType)
        {
            // Environment.UserName is the account the service process runs under, so a logged-on
            // Windows login ignores Username.
            return authType == CyviRelAPI.MFAuthType.MFAuthTypeLoggedOnWindowsUser ? Environment.UserName : Username;
        }

        /// <summary>The authentication as a token: its JSON (with the type), encrypted with the site's key (PRIVITOR.Utils.Security).</summary>
        public string Encode()
        {
            // FromObject goes through the public properties, so the JsonIgnore field and
            // IsWindowsUsername are left out and WindowsUser is written next to
            // AuthenticationType. On decode both set the same field and agree, because WindowsUser
            // is null for every kind except Windows and CyviRel.
            var json = Newtonsoft.Json.Linq.JObject.FromObject(this);
            json["AuthenticationType"] = AuthenticationType;
            return PRIVITOR.Utils.Security.Encrypt(json.ToString(Formatting.None));
        }

        public static Authentication Decode(string token)
        {
            // Undoes Encode in reverse order: the token is decrypted first, and the JSON text is
            // parsed after.
            Authentication result = JsonConvert.DeserializeObject<Authentication>(PRIVITOR.Utils.Security.Decrypt(token));
            // Expiry is compared with UTC now; a token without Expiration never expires here.
            if (result.Expiration.HasValue && result.Expiration.Value < DateTime.UtcNow)
                throw new ArgumentException("The authentication token has expired.");
            return result;
        }
    }

    public class PasswordChange
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class ResetPasswordRequest
    {
        public string UserName { get; set; }
        public string EmailAddress { get; set; }
    }
}
