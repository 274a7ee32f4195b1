using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.Web.Service.Structs.Scim
{
    using Vault = CyviRelAPI.Vault;
    /// <summary>
    /// Pairs a vault user account with its Windows login account. A SCIM userName "name@domain"
    /// maps to the login name "domain\name".
    /// </summary>
    public class MfUser
    {
        private string NAMEDVALUE_NAMESPACE_AUTHENTICATION = "CyviRel.AuthenticationConfiguration";
        private string AUTOMATIC_AZURE_SCIM_CONF_SCOPE = "Windows:<provisioning>:scim";
        private string SCIM_CONF_SCOPE_LICENSE_ATTRIBUTE = "licenseType";

        internal UserAccount user { get; private set; }
        internal LoginAccount login { get; private set; }
        private Vault vault { get; set; }

        //constructor for case of a new login account
        public MfUser(Vault vault, ScimUser newUser)
        {
            var userNameSplit = newUser?.userName?.Split('@');
            var userName = userNameSplit[0];
            var domain = (userNameSplit != null && userNameSplit.Length == 2) ?
                userNameSplit[1] : "";
            var loginName = domain + @"\" + userNameSplit?[0];

            this.user = new UserAccountClass();
            this.user.LoginName = loginName;
            this.user.InternalUser = true;
            this.user.Enabled = true;
            this.user.VaultRoles = MFUserAccountVaultRole.MFUserAccountVaultRoleDefaultRoles;

            this.login = new LoginAccountClass();
            this.login.UserName = userName;
            this.login.DomainName = domain;
            this.login.AccountType = MFLoginAccountType.MFLoginAccountTypeWindows;
            this.login.ServerRoles = MFLoginServerRole.MFLoginServerRoleLogIn;
            // The license comes from the vault's SCIM configuration, with a named-user license as
            // the fallback.
            this.login.LicenseType = GetLicenseType(vault);
            this.login.Enabled = true;
            this.login.FullName = newUser?.name?.formatted;
            this.login.EmailAddress = newUser?.GetEmail();
            this.vault = vault;
        }

        //constructor for case of a existing login account
        private MfUser(Vault vault, UserAccount user, LoginAccount login)
        {
            this.user = user;
            this.login = login;
            this.vault = vault;
        }

        /// <summary>
        /// Lookup for existing user by ID
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="userID">User ID string</param>
        /// <returns>MfUser object</returns>
        public static MfUser GetUser(Vault vault, string userID)
        {
            // int.Parse throws FormatException for a non-numeric id.
            return GetUser(vault, int.Parse(userID));
        }

        /// <summary>
        /// Lookup for existing user by ID
        /// </summary>
        /// <param name="userID">User ID</param>
        /// <returns>MfUser object</returns>
        public static MfUser GetUser(Vault vault, int userID)
        {
            UserAccount user = vault.UserOperations.GetUserAccount(userID);
            LoginAccount login = vault.UserOperations.GetLoginAccountOfUser(userID);
            // Check that the result is an enabled windows user account
            if (!user.Enabled || login.AccountType != MFLoginAccountType.MFLoginAccountTypeWindows)
            {
                // Disabled users and non-Windows logins raise a COMException. That is the same
                // exception type SaveUser catches for a missing login.
                throw new System.Runtime.InteropServices.COMException(); // mock "not found" error
            }
            return new MfUser(vault, user, login);
        }

        /// <summary>
        /// Get all Users defined in active directory
        /// Result is new returned type ScimUser, not the MfUser type
        /// </summary>
        /// <param name="vault"></param>
        /// <returns>Array of ScimUser SCIM schema 'User' objects</returns>
        public static List<ScimUser> GetUsers(Vault vault, string host, Attributes fields, ScimFilter filter)
        {
            var users = (vault.UserOperations.GetUserAccounts()); // get all user accounts, including enabled and disabled

            var logins = vault.UserOperations.GetLoginAccounts();
            // Keyed by AccountName, which is matched against each user's LoginName below. Add
            // throws if two Windows logins share an AccountName.
            var loginMap = new Dictionary<string, LoginAccount>();
            foreach (LoginAccount i in logins) // create map to pair user accounts with their respective login
            {
                if (i.AccountType == MFLoginAccountType.MFLoginAccountTypeWindows)
                    loginMap.Add(i.AccountName, i);
            }

            var result = new List<ScimUser>();
            foreach (UserAccount i in users)  // step through user accounts
            {
                LoginAccount login;
                if (i.Enabled && loginMap.TryGetValue(i.LoginName, out login))  // only enabled accounts with login accounts
                {
                    // Create returned type of ScimUser SCIM schema 'User' from MfUser
                    var res = new ScimUser(new MfUser(vault, i, login), host, false);
                    // The filter is tested on the full ScimUser before SelectFields trims it, so a
                    // filter can use attributes that are not in the output.
                    if (filter == null || filter.TestItem(res))
                    {
                        result.Add(res.SelectFields(fields));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Disables a user in the vault so that user deletion
        /// in Azure results in that user in the vault getting
        /// disabled. If user gets enabled in Azure, the user in
        /// the vault is enabled again.
        /// </summary>
        /// <param name="userID">User ID</param>
        public static void DisableUser(Vault vault, string userID)
        {
            // GetUser throws for a disabled user or a non-Windows login, so only enabled Windows
            // users reach the modify call.
            MfUser user = GetUser(vault, userID);
            user.user.Enabled = false;
            vault.UserOperations.ModifyUserAccount(user.user);
        }

        /// <summary>
        /// Get license type for user defined by Azone AD Scim config
        /// </summary>
        /// <param name="vault">Active vault</param>
        /// <returns>License type defined in AD</returns>
        private MFLicenseType GetLicenseType(Vault vault)
        {
            NamedValues configurations;
            JToken licenseType = null;

            // Any failure while reading the named values falls through to the default license
            // below.
            try
            {
                configurations = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, NAMEDVALUE_NAMESPACE_AUTHENTICATION);

                // Names is indexed from 1 through Count inclusive, and the scope name is compared
                // case-insensitively.
                for (int i = 1; i <= configurations.Names.Count; i++)
                {
                    if (configurations.Names[i].Equals(AUTOMATIC_AZURE_SCIM_CONF_SCOPE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A value that is not JSON, or a licenseType that does not convert to
                        // MFLicenseType, is ignored and the search goes on.
                        try
                        {
                            if (JObject.Parse(configurations.get_Value(configurations.Names[i]).ToString()).TryGetValue(SCIM_CONF_SCOPE_LICENSE_ATTRIBUTE, out licenseType)
                                && licenseType != null)
                                return licenseType.ToObject<MFLicenseType>();
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return MFLicenseType.MFLicenseTypeNamedUserLicense;
        }

        /// <summary>
        /// add this user to the Vault
        /// </summary>
        /// <returns>ScimUser of the saved user</returns>
        public ScimUser SaveUser(string host)
        {
            bool newLogin = false;
            LoginAccount existingLogin = null;

            // Determine if login exists already
            try
            {
                var login = vault.LoginAccountOperations.GetLoginAccount(this.login.AccountName);
                existingLogin = login;
                // An existing login keeps its own Enabled flag, so saving again does not re-enable
                // a disabled login.
                this.login.Enabled = login.Enabled;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // A COMException from the lookup is taken to mean the login does not exist, and
                // the login is created.
                vault.LoginAccountOperations.AddLoginAccount(this.login, "");
                newLogin = true;
            }

            // existingLogin is always set when newLogin is false.
            if (!newLogin && existingLogin.AccountType != MFLoginAccountType.MFLoginAccountTypeWindows)
            {
                throw new System.ArgumentException("Login " + this.login.AccountName + " exists already as another login type.");
            }

            try
            {
                // The returned account replaces user, so ID and later reads use it.
                user = vault.UserOperations.AddUserAccount(user);
                if (!newLogin)
                {
                    // Modify to update the FullName if needed
                    vault.LoginAccountOperations.ModifyLoginAccount(this.login);
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // When the add fails, EnableUser re-enables a disabled match. The duplicate error
                // is thrown only for an existing login whose user was not re-enabled. A new login
                // with a failed add returns normally.
                if (!EnableUser() && !newLogin)
                {
                    var nc = this.login.AccountName.Split('\\');
                    var uname = (nc != null && nc.Length == 2) ? nc[1] + '@' + nc.First() : nc.First();
                    throw new System.ArgumentException("User " + uname + " exists already.");
                }
            }
            return new ScimUser(this, host, true);
        }

        /// <summary>
        /// When system assigns user for the first time, error will be thrown but user is already in the vault.
        /// Enable user if he's been disabled in the vault or when reactivating deleted users in Azure
        /// https://docs.microsoft.com/en-us/azure/active-directory/app-provisioning/use-scim-to-provision-users-and-groups
        /// </summary>
        /// <returns>Boolean value that indicates if user exists already</returns>
        public bool EnableUser()
        {
            // True only when a disabled account with the same LoginName was found and re-enabled.
            bool exist = false;

            try
            {
                // The first account with a matching LoginName decides, and the loop stops there.
                foreach (UserAccount ua in vault.UserOperations.GetUserAccounts())
                {
                    if (ua.LoginName == this.user.LoginName)
                    {
                        // An account that is already enabled leaves exist false, so SaveUser
                        // reports a duplicate.
                        if (ua.Enabled == true)
                        { // user already been enabled, do nothing
                            break;
                        }

                        ua.Enabled = true;
                        this.user = ua;

                        vault.UserOperations.ModifyUserAccount(user);
                        // The login is written as well, so FullName and EmailAddress set before
                        // saving reach the vault.
                        vault.LoginAccountOperations.ModifyLoginAccount(this.login);
                        exist = true;
                        break;
                    }
                }
            }
            catch
            {
                // Any failure while listing or modifying is reported as false.
                exist = false;
            }
            return exist;
        }

        /// <summary>
        /// Update properties of an existing user object from a new MM ScimUser received through a PUT or PATCH operation
        /// </summary>
        /// <param name="newUser">Updated ScimUser object passed as PUT or PATCH parameter</param>
        /// <param name="emptyAlso">True when empty name values should be accepted, for example in case of a PUT operation</param>
        /// <param name="errorMsg">Output error message when update fails</param>
        /// <returns></returns>
        public bool UpdateUser(ScimUser newUser, bool emptyAlso, out string errorMsg)
        {
            var userNameSplit = newUser?.userName?.Split('@');
            // Uses the same "name@domain" to "domain\name" mapping as the constructor, so the
            // result can be compared with LoginName.
            var loginName = ((userNameSplit != null && userNameSplit.Length == 2) ? userNameSplit[1] : "") + @"\" + userNameSplit?[0];

            // id and userName may be sent but must match the stored values. A different value
            // fails the update before anything is changed.
            if (newUser.id.HasValue && (newUser.id != ID))
            {
                errorMsg = "Attribute 'id' is readOnly.";
                return false;
            }
            if (!String.IsNullOrEmpty(newUser.userName) && loginName != LoginName)
            {
                errorMsg = "Attribute 'userName' is readOnly.";
                return false;
            }
            // With emptyAlso (PUT), a missing name or email clears the stored value. Without it
            // (PATCH), missing values keep the stored value. Changes stay in memory until
            // SaveLoginInformation.
            if (emptyAlso || !String.IsNullOrEmpty(newUser?.name?.formatted))
            {
                FullName = newUser?.name?.formatted;
            }
            var email = newUser.GetEmail();
            if (emptyAlso || !String.IsNullOrEmpty(email))
            {
                EmailAddress = email;
            }

            //not settable: active, groups, meta
            errorMsg = string.Empty;
            return true;
        }

        /// <summary>
        /// remove MM field value
        /// (exact replacement of a value with an empty value)
        /// </summary>
        /// <param name="fieldname">MM field name to clear or empty</param>
        public bool RemoveField(string fieldname)
        {
            // Both name paths clear FullName, and both email paths clear EmailAddress. Any other
            // path returns false and changes nothing.
            switch (fieldname)
            {
                case "name":
                case "name.formatted":
                    FullName = null;
                    break;

                case "emails":
                case "emails[type eq \"work\"].value":
                    EmailAddress = null;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// LoginName and ID come from the user account. The other properties come from the login
        /// account.
        /// </summary>
        public string LoginName
        {
            get { return this.user.LoginName; }
        }

        public int ID
        {
            get { return this.user.ID; }
        }

        public string UserName
        {
            get { return this.login.UserName; }
            set { this.login.UserName = value; }
        }

        public string DomainName
        {
            get { return this.login.DomainName; }
            set { this.login.DomainName = value; }
        }

        public string FullName
        {
            get { return this.login.FullName; }
            set { this.login.FullName = value; }
        }

        public string EmailAddress
        {
            get { return this.login.EmailAddress; }
            set { this.login.EmailAddress = value; }
        }

        /// <summary>
        /// Save user login information to vault
        /// </summary>
        public void SaveLoginInformation()
        {
            this.vault.LoginAccountOperations.ModifyLoginAccount(this.login);
        }
    }
}
