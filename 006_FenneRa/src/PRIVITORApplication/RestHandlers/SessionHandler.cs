#region using
using CyviRel.Web.Service;
using CyviRel.Web.Service.AttributeExtensions;
using CyviRel.Web.Service.Context;
using CyviRel.Web.Service.Structs;    
using CyviRel.Web.Service.Structs.Input;
using CyviRelAPI;
using PRIVITOR.Exceptions;
using PRIVITOR.RestFilters;
using PRIVITOR.RestHandlers;
using PRIVITOR.Utils;
using PRIVITOR.Utils.Logging;
using Newtonsoft.Json.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyviRel.Web.Service.Registry;
using Vault = CyviRel.Web.Service.Structs.Vault;
using SessionInfo = CyviRel.Web.Service.Structs.SessionInfo;
#endregion

namespace PRIVITOR.RestHandlers
{
	public class SessionHandler : RestHandler
	{
		/// <summary>
		/// removeLoginCookies expires all four of these cookies, but saveLoginCookies only ever
		/// writes AUTHENTICATIONCOOKIE.
		/// </summary>
		const string USERNAMECOOKIE = "gartano-username";
		const string PASSWORDCOOKIE = "gartano-password";
		const string ISENCRYPTCOOKIE = "isEncrypted";
		const string AUTHENTICATIONCOOKIE = "gartano-remembermeToken";
		/// <summary>
		/// Handles the session delete request from the client.
		/// </summary>
		/// <returns>Returns the result of the logout operation.</returns>
		[RestMethod("/sessionws", Method = "DELETE", RequiresWriteLock = true),
        RestMethod("/session", Method = "DELETE", RequiresWriteLock = true)]
		public PrimitiveType<bool> LogOut()
		{
			// Reset so that CanUseMobileSite reports null until the client sets it again.
			LogicContext.CanUseMobileSite = null;
			LogicContext.LogOut(true);
			Helper.ClearAntiForgeToken();
			removeLoginCookies();
			return new PrimitiveType<bool>(true);
		}
        /// <summary>
        /// Handles the clearing of stored items in session context.
        /// </summary>
        [RestMethod("/session/clearCache", Method = "PUT", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.Vault)]
        public void ClearItemsInCache()
        {
            LogicContext.SessionMaintainer.ClearItems();
        }
        /// <summary>
        /// Logout immediatly from any session.
        /// </summary>
        [RestMethod("/session/logoutimmediatly", Method = "DELETE", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<bool> LogoutImmediatly()
        {
            // Unlike LogOut, this leaves the mobile flag, anti-forgery token, login cookies and
            // cache untouched.
            LogicContext.LogOut(true);
            return new PrimitiveType<bool>(true);
        }
        /// <summary>
        /// Handles the session authentication for a particular user.  This method is called when the user has logged in using the sign in form.
        /// </summary>
        /// <param name="body">Authentication information supplied by the user.</param>
        /// <returns>If successful, this method returns a list of vaults the credentials gave access to.</returns>
        [RestMethod("/session", Method="PUT", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.None)]
        public Vault[] LogIn(Authentication body)
        {

            var settings = new MivaLia.Settings();
            var masterPassword = settings.SystemLevel.EncryptedPassword;
            var masterUsername = settings.SystemLevel.UserName;
            var mfOptions = new MivaLia.Options(LogicContext);
            // Auto-login: if the client posts the system-level username with the stored encrypted
            // password, that value is swapped for its decrypted form before login. An empty posted
            // password never triggers the swap, and a null one fails the Equals before Length is
            // read.
            if (masterUsername.Equals(body.Username) && mfOptions.IsAutoLoginEnabled && masterPassword.Equals(body.Password) && body.Password.Length>0)
            {
                body.Password = Security.Decrypt(masterPassword);
            }
            LogicContext.LogIn(body);
            var list = LogicContext.Connection.Vaults;

            var IsWindowAuthentication = LogicContext.CurrentAuthenticationToken.authenticationType == Authentication.AuthType.Windows || LogicContext.CurrentAuthenticationToken.authenticationType == Authentication.AuthType.SSO;

            var allVaults = Vault.parseCollection(list, LogicContext);

            var accessibleVaults = FilterAccessibleVaults(allVaults);

            // The server login has already succeeded here, but with no accessible vault the call
            // still fails and no cookies or session tokens are written.
            if (accessibleVaults.Count == 0)
            {
                throw new AuthenticationFailedException();
            }
            // Remember-me cookies and session tokens are set only after the vault list proved
            // non-empty.
            saveLoginCookies();
            Helper.SetApplicationSessionTokens();
            
            return accessibleVaults.ToArray();
        }

        /// <summary>
        /// Handles the method to return online vaults with access.
        /// </summary>
        /// <returns>Returns list of vaults accesible to the user.</returns>
        [RestMethod("/session/getonlinevaults", Method = "GET")]
        [MethodSecurity(MethodSecurity.Application)]
        public Vault[] GetOnlineVaults()
        {
            var allVaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());

            var accessibleVaults = FilterAccessibleVaults(allVaults);


            return accessibleVaults.ToArray();
        }   

        /// <summary>
        /// Handles the get request to the VAULT resource under SESSION.
        /// </summary>
        /// <returns>Returns the current vault collection from the application logic.</returns>
        [RestMethod("/session/vault")]
        [MethodSecurity(MethodSecurity.Application)]
        public Vault GetVault()
        {
            // Returns null when the session has no vault login.
            if (LogicContext.IsLoggedOnToVault)
                return new Vault(LogicContext.Vault);
            return null;
        }
        /// <summary>
        /// Handles the login method to the Session's Vault resource. This allows the login to specific 
        /// vaults.
        /// </summary>
        /// <param name="vault">Vault object that has a name and GUID attribute.</param>
        /// <returns>Returns a vault object that is the same as the one that was passed in.</returns>
        [RestMethod("/session/vault", Method = "PUT", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.Application)]
        public Vault LogIn(Vault vault)
        {
            var vaultGuid = vault.GUID;

            // If the GUID is not specified, then just use the vault name.
            if (String.IsNullOrEmpty(vaultGuid))
            {
                var servers = LogicContext.CyviRelApplication.GetOnlineVaults();
                // Names match case-insensitively and the first match wins. If no online vault has
                // that name, vaultGuid stays null and is passed on as is.
                vaultGuid = servers.Cast<VaultOnServer>().Where(v => v.Name.ToLowerInvariant() == vault.Name.ToLowerInvariant()).Select(v => v.GUID).FirstOrDefault();
            }

            // Actually log in to the specified vault.
            LogicContext.LogInToVault(vaultGuid);
            // Cached view settings and session items belong to the previous vault, so they are
            // cleared once the new vault login has returned.
            LogicContext.Session["ViewSettings"] = null;
            LogicContext.SessionMaintainer.ClearItems();
            // The result is read back from the session, so it reflects the vault actually logged
            // into rather than the input.
            return GetVault();  
        }

        /// <summary>
        /// Verify the vault access to the respective user.
        /// </summary>
        [RestMethod("/session/checkVaultAccess", Method = "PUT")]
        public PrimitiveType<bool> CheckVaultAccess(Authentication auth)
        {
            var vaultGuid = auth.VaultGuid;

            MFAuthType mfAuthType = auth.GetMFAuthType();
            try
            {
                var jsonAdditionalInfo = Helper.GetAdditionalInfoAsJSON();
                
                // This is a separate login as the supplied user, used only to test the
                // credentials. It is logged out at once and the session's own vault is not
                // touched. Any login failure propagates, so true is only ever returned on success.
                CyviRelAPI.Vault vault = LogicContext.CyviRelApplication.LogInAsUserToVaultEx(vaultGuid, null, mfAuthType, auth.Username, auth.Password, auth.Domain, jsonAdditionalInfo);
                vault.LogOutSilent();
            }
            catch
            {
                throw;
            }
            return new PrimitiveType<bool>(true);
        }

        [RestMethod("/session/(:guid)/vault", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<bool> IsLoggedInToVault(String guid)
        {
            bool status = false;
            // Stays false when no vault is logged in or a different vault is.
            if (LogicContext.IsLoggedOnToVault)
            {
                if (Helper.CompareGUIDs(LogicContext.Vault.GetGUID(), guid))
                    status = true;
            }
            return new PrimitiveType<bool>(status);
        }


        /// <summary>
        /// Check the login status of the current CyviRel server if any.
        /// </summary>
        /// <returns>Returns logged in status of CyviRel server. </returns>
        [RestMethod("/session/application", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<bool> IsLoggedInToApplication()
        {

            bool status = false;
            // A null LogicContext is reported as not logged in.
            if (LogicContext != null)
            {
                status = LogicContext.IsLoggedOnToApplication;
            }
            
            return new PrimitiveType<bool>(status);
        }
        /// <summary>
        /// Handles that determines whether the logged in user can use the mobile site or fully.
        /// Should be called in the begining when the document is ready, due to the use of Cookies.
        /// </summary>
        [RestMethod("/session/setusemobilesite", Method = "PUT", RequiresWriteLock = true)]
        [MethodSecurity(MethodSecurity.None)]
        public void ActivateMobileSiteUsage(string useMobileUsage)
        {
            // Convert.ToBoolean gives false for null and throws FormatException for text other
            // than true or false in any case.
            LogicContext.CanUseMobileSite = Convert.ToBoolean(useMobileUsage);
        }
        /// <summary>
        /// Handles CanUseMobileSite parameter from the client.
        /// </summary>
        [RestMethod("/session/canusemobilesite")]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<Boolean> CanUseMobileSite()
        {
            var flag = LogicContext.CanUseMobileSite;
            // null means the client has not set the flag yet, and it is passed through rather than
            // turned into false.
            if (flag == null) return null;
            return flag.GetValueOrDefault();
        }

        /// <summary>
        /// Handles the User ID in the session.
        /// </summary>
        /// <returns>Returns the value of User ID in the session.</returns>
        [RestMethod("/session/userid")]
        public PrimitiveType<Int32> UserID()
        {
            return LogicContext.Vault.CurrentLoggedInUserID;
        }

        /// <summary>
        /// Handles CanForceUndoCheckout parameter from the client.
        /// </summary>
        /// <returns>Returns the value of force undo check out.</returns>
        [RestMethod("/session/canforceundocheckout")]
        public PrimitiveType<Boolean> CanForceUndoCheckout()
        {
            return LogicContext.Vault.SessionInfo.CanForceUndoCheckout;
        }

        /// <summary>
        /// Handles the Vault GUID in the session.
        /// </summary>
        /// <returns>Returns the value of Vault GUID in the session.</returns>
        [RestMethod("/session/vaultguid")]
        public PrimitiveType<String> VaultGUID()
        {
            return LogicContext.Vault.GetGUID();
        }

        /// <summary>
        /// Handles user name in the session.
        /// </summary>
        /// <returns>Returns the value of user name in the session.</returns>
        [RestMethod("/session/username")]
        public String UserName()
        {
            int userID = LogicContext.Vault.CurrentLoggedInUserID;
            // The display name comes from the built-in Users value list, keyed by the vault user
            // ID.
            return LogicContext.Vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListUsers, userID).Name;
        }

        /// <summary>
        /// Handles the available CyviRel vaults in the server.
        /// </summary>
        /// <returns>Returns the list of vaults as Vault [].</returns>
        [RestMethod("/session/onlinevaults")]
        [MethodSecurity(MethodSecurity.Application)]
        public List<Vault> OnlineVaultList()
        {
            var vaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());
            // Sorted by Vault's own ordering, matching the order FilterAccessibleVaults produces.
            vaults.Sort();
            return vaults;
        }

        /// <summary>
        /// With the system-level CheckVaultAccess setting on, a vault is kept only if
        /// IsVaultAccessible allows it and a connection to it can actually be opened. With the
        /// setting off, every vault passes. The result is sorted in both cases, and an empty input
        /// yields an empty list.
        /// </summary>
        private List<Vault> FilterAccessibleVaults(List<Vault> vaults)
        {
            var filtered = new List<Vault>();
            var settings = new MivaLia.Settings();
            var handler = new StructureHandler();
            handler.HttpContext = HttpContext;
            handler.LogicContext = LogicContext;
            if (settings.SystemLevel.CheckVaultAccess)
            {
                foreach (var vault in vaults)
                {
                    if (MivaLia.Settings.IsVaultAccessible(LogicContext, vault.GUID))
                    {
                        try
                        {
                            CyviRelAPI.Vault instanceOfTheVault = null;
                            var logout = false;
                            // Check if we happen to be logged into the same vault (e.g., the server is connected to itself)
                            if (LogicContext.Vault == null || !LogicContext.Vault.LoggedIn || !string.Equals(LogicContext.Vault.GetGUID(), vault.GUID, StringComparison.InvariantCultureIgnoreCase))
                            {
                                instanceOfTheVault = LogicContext.Connection.GetVault(vault.GUID);
                                logout = true;
                            }
                            else
                            {
                                // We are. Just re-use the existing connection object.
                                instanceOfTheVault = LogicContext.Vault;
                            }

                            // Only a connection opened here is closed. The vault is added only
                            // after GetVault succeeded.
                            if (logout)
                                instanceOfTheVault.LogOutSilent();
                            filtered.Add(vault);
                        }
                        catch (Exception ex)
                        {
                            // A failure to open a vault just drops that vault. The exception is a
                            // failure whose message equals resource string 22057, which aborts the
                            // whole filter and reaches the caller.
                            if (ex.Message == Helper.LoadResourceString(0, 22057, true))
                            { throw ex; }
                        }
                    }
                }
            }
            else
            {
                // Without the access check the caller's own list is returned, so the Sort below
                // reorders that same list in place rather than a copy.
                filtered = vaults;
            }
            if(filtered !=null && filtered.Count > 0)
            {
              filtered.Sort();
            }
            return filtered;
        }

        /// <summary>
        /// Handles the available CyviRel vaults in the server based on access type.
        /// </summary>
        /// <returns>Returns the list of vaults as Vault [].</returns>
        [RestMethod("/session/vaults")]
        [MethodSecurity(MethodSecurity.Application)]
        public List<Vault> VaultList()
        {
            // Same filtering as GetOnlineVaults, returned as a list instead of an array.
            var allVaults = Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults());

            var accessibleVaults = FilterAccessibleVaults(allVaults);

            return accessibleVaults;
        }


        /// <summary>
        /// Handles the client's computer name.
        /// </summary>
        /// <returns>Returns the client's computer name.</returns>
        [RestMethod("/session/computername")]
        public PrimitiveType<String> ComputerName()
        {
            return LogicContext.Vault.SessionInfo.LocalComputerName;
        }

        /// <summary>
        /// Handles the client's computer name.
        /// </summary>
        /// <returns>Returns the client's computer name.</returns>
        [RestMethod("/session/computername", Method = "PUT", RequiresWriteLock = true)]
        public PrimitiveType<String> SetComputerName(string name)
        {
            LogicContext.Connection.SetComputerName(name);
            // Read back from the vault session after the change, so the effective name is
            // returned.
            return LogicContext.Vault.SessionInfo.LocalComputerName;
        }

        /// <summary>
        /// Handles changing the password.
        /// </summary>
        /// <param name="pw">Class PasswordChange containing old and new password.</param>
        [RestMethod("/session/password", Method = "PUT")]
        [MethodSecurity(MethodSecurity.Application)]
        public void ChangePassword(PasswordChange pw)
        {
            if (LogicContext.Options.IsChangingPasswordAllowed)
            {
                LogicContext.Vault.ChangePassword(pw.OldPassword, pw.NewPassword);
            }
            else
            {
                throw new Exception(Helper.LoadResourceString(0, 26388, true));
            }
        }
        /// <summary>
        /// Handles the POST request from the client.
        /// </summary>
        /// <param name="resetPasswordRequest">Object of type ResetPasswordRequest containing request info to reset password.</param>
        [RestMethod("/session/resetpasswordrequest", Method = "POST")]
        [MethodSecurity(MethodSecurity.None)]
        public void ResetPassword(ResetPasswordRequest resetPasswordRequest)
        {
            string resetPage = Helper.GetCurrentUrl();
            // The same URL decides whether the forgot-password feature is offered and forms the
            // base of the reset link.
            if (LogicContext.Options.DisplayForgotPasswordLink(resetPage))
            {
                var serverApp = new CyviRelServerApplicationClass();
                // This connection uses the logged-on Windows user authentication type and does not
                // depend on the caller's session, since the endpoint requires no login.
                serverApp.Connect(MFAuthType.MFAuthTypeLoggedOnWindowsUser, Type.Missing, Type.Missing, Type.Missing, LogicContext.Options.ProtocolSequence, LogicContext.Options.Server, LogicContext.Options.Endpoint, "", true);

                // The page name is appended directly to the current URL, with no separator added.
                resetPage = resetPage + "ResetPassword.aspx";

                serverApp.LoginAccountOperations.CreatePasswordResetRequestEx(resetPasswordRequest.UserName, resetPasswordRequest.EmailAddress, resetPage, true, "");
            }
            else
            {
                throw new Exception(Helper.LoadResourceString(0, 26388, true));
            }
        }

        /// <summary>
        /// Handles the public key portion of the certificate from the client.
        /// </summary>
        /// <returns>Returns the value of public key in the certificate in XML format.</returns>
        [RestMethod("/session/publickey", Deprecated = true)]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<String> PublicKey()
        {
            // Deprecated XML form of the same key that GetPublicKey returns as a structure.
            return RSAKeyManager.AccessKeyManager(LogicContext.Application).GetPublicKeyAsXML();
        }

        /// <summary>
        /// Handles the /server/publickey/ the client.
        /// </summary>
        /// <returns>Returns the value of public key via new JSON API</returns>
        [RestMethod("/server/publickey")]
        [MethodSecurity(MethodSecurity.None)]
        public PublicKey GetPublicKey()
        {
            return RSAKeyManager.AccessKeyManager(LogicContext.Application).GetPublicKey();
        }
        
        /// <summary>
        /// Handles the file transfer key in the request.
        /// </summary>
        /// <param name="encryptedKey">Encrypted key to be decrypted and set to File Transfer key.</param>
        /// <returns>Returns the file transfer key that was sent in the request after replacing it with the decrypted key.</returns>
        [RestMethod("/session/filetransfermackey", Method = "PUT", RequiresWriteLock = true)]
        [RestMethod("/session/mackey", Method = "PUT", RequiresWriteLock = true)]
        public PrimitiveType<String> FileTransferKey(string encryptedKey)
        {
            // If not logged into a vault, we just ignore this request to avoid throwing an exception.
            if (!LogicContext.IsLoggedOnToVault)
                return encryptedKey;

            byte[] fileTransferMACKeyBytes = RSAKeyManager.AccessKeyManager(LogicContext.Application).Decrypt(encryptedKey, false);
            LogicContext.SetFileTransferMACKey(fileTransferMACKeyBytes);
            // The encrypted value is echoed back unchanged on both paths. Only its decrypted bytes
            // are stored as the session's file transfer MAC key.
            return encryptedKey;
        }

        /// <summary>
        /// Handles the session's info.
        /// </summary>
        /// <returns>Returns the session's info, which includes the session ID, operating system version, connected computer name, username, user ID and isClientAdministratorLoggedIn.</returns>
        [RestMethod("/session/sessioninfo")]
        public SessionInfo SessionInfo()
        {
            // Each role lookup sits in its own try, so a failure leaves only that flag at its
            // default and the rest is still returned.
            var sessionInfo = new SessionInfo(LogicContext.Vault.SessionInfo);
            sessionInfo.isReadOnlyLicense = LogicContext.Vault.ReadOnlyAccess;            
            // Try to inspect our user's account to fetch the vault roles.
            try
            {
                // If we have Full Control permissions, flag it.
                if ((LogicContext.Vault.UserOperations.GetUserAccount(sessionInfo.UserID).VaultRoles & MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl) == MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl)
                    sessionInfo.HasFullControlOfVault = true;
            }
            catch
            {
                //unable to fetch from the Vault.
            }
            // Try to inspect our user's account to fetch the server roles.
            try
            {
                var account = LogicContext.CyviRelApplication.LoginAccountOperations.GetLoginAccount(LogicContext.Vault.SessionInfo.AccountName);
                // The system administrator role is tested as a bit in the ServerRoles mask.
                sessionInfo.IsAdminUser = ((account.ServerRoles & MFLoginServerRole.MFLoginServerRoleSystemAdministrator) == MFLoginServerRole.MFLoginServerRoleSystemAdministrator);
                sessionInfo.FullName = account.FullName;
            }
            catch
            {
                //unable to fetch from the Server.
            }
            return sessionInfo;
        }

        /// <summary>
        /// Test the CyviRel server connection.
        /// </summary>
        /// <returns>Returns a StatusResponse object.</returns>
        [RestMethod("/session/serverconnectionstatus", Method = "GET"),
        RestMethod("/server/status", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public StatusResponse IsServerConnectionPossible()
        {
            try
            {
                var serverApp = new CyviRelServerApplicationClass();
                serverApp.TestConnectionToServer(LogicContext.Options.Server, LogicContext.Options.Endpoint, LogicContext.Options.ProtocolSequence);
            }
            catch (Exception ex)
            {
                // On failure this endpoint also sets HTTP 503, whereas GetServerStatus returns the
                // same body with the status code left alone.
                HttpContext.Response.StatusCode = 503;
                return new StatusResponse(false, ex.Message);
            }
            return new StatusResponse(true, "Test connection to server succeeded.");
        }
        /// <summary>
        /// Handles the site path to be returned.
        /// </summary>
        /// <returns>Returns the current site path.</returns>
        [RestMethod("/session/sitepath")]
        public PrimitiveType<String> SitePath()
        {
            var request = HttpContext.Request;
            var host = request.Url.Host;
            var port = request.Url.Port;
            var colonPort = port == 80 ? "" : ":" + port;
            var appPath = request.ApplicationPath;
            return Helper.PathAppendSlash(request.Url.Scheme + "://" + host + colonPort + appPath);
        }
        [RestMethod("/session", Method = "GET")]
        public CyviRel.Web.Service.Structs.SessionInfo GetSessionInfo()
        {
            // Same result as /session/sessioninfo.
            return SessionInfo();
        }
        /// <summary>
        /// Test the CyviRel server connection.
        /// </summary>
        /// <returns>Returns a StatusResponse object.</returns>
        [RestMethod("/session/status", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public StatusResponse GetServerStatus()
        {
            try
            {
                var serverApp = new CyviRelServerApplicationClass();
                serverApp.TestConnectionToServer(LogicContext.Options.Server, LogicContext.Options.Endpoint, LogicContext.Options.ProtocolSequence);
            }
            catch (Exception ex)
            {
                // Unlike IsServerConnectionPossible, a failed test leaves the HTTP status
                // untouched.
                return new StatusResponse(false, ex.Message);
            }
            return new StatusResponse(true, "Test connection to server succeeded.");
        }
        [RestMethod("/server/vaults", Method = "GET")]
        [MethodSecurity(MethodSecurity.Application)]
        public Vault[] GetVaults()
        {
            // With online=true the list goes through FilterAccessibleVaults; otherwise every
            // online vault is returned unfiltered. An absent parameter counts as false.
            if (Parser.ParseBoolean(GetParameter("online", "false"), "online"))
                return GetOnlineVaults();
            else
                return Vault.parseCollection(LogicContext.CyviRelApplication.GetOnlineVaults()).ToArray();
        }

        /// <summary>
        /// Gets a host authentication token guid.
        /// </summary>
        /// <returns>A token which can be used over the REST interface for reading information from the app..</returns>
        [RestMethod("/session/authenticationtoken", Method = "GET")]
        [MethodSecurity(MethodSecurity.Application)]
        public CyviRel.Web.Service.Structs.PrimitiveType<string> GetAuthenticationToken()
        {
            // The current token is preferred over AuthenticationToken. With neither set, the
            // result is an empty string, not null.
            if (this.LogicContext.CurrentAuthenticationToken != null)
                return this.LogicContext.CurrentAuthenticationToken.Encode();
            else if (this.LogicContext.AuthenticationToken != null)
                return this.LogicContext.AuthenticationToken.Encode();
            else
                return string.Empty;

        }

        /// <summary>
        /// Encodes an authentication object into an encrypted token.
        /// </summary>
        /// <param name="auth">The authentication to be encoded.</param>
        /// <returns>An encrypted authentication.</returns>
        [RestMethod("/server/authenticationtokens", Method = "POST")]
        [MethodSecurity(MethodSecurity.None)]
        public CyviRel.Web.Service.Structs.PrimitiveType<string> GetAuthenticationToken(CyviRel.Web.Service.Structs.Input.Authentication auth)
        {
            // Only encodes what the caller posts; no login or credential check happens here.
            return auth.Encode();
        }

        /// <summary>
        /// Encodes an authentication object into an temporary encrypted token.
        /// </summary>
        /// <param name="auth">The authentication to be encoded.</param>
        /// <returns>A temporary encrypted authentication token.</returns>
        [RestMethod("/session/tempauthenticationtokens", Method = "POST")]
        public CyviRel.Web.Service.Structs.PrimitiveType<string> GetTempAuthenticationToken(string auth)
        {
           // The new GUID maps to the posted value in application state and is also flagged in
           // this session, tying the key to the session that created it.
           var BA = HttpContext.Current.Session.SessionID;
           string tempAuthKey = System.Guid.NewGuid().ToString();

           HttpContext.Application.Add(tempAuthKey, auth);
           HttpContext.Current.Session.Add(tempAuthKey, true);

           return tempAuthKey;
        }

        /// <summary>
        /// Gets a list of available authentication plugins.
        /// </summary>
        /// <returns>A list of available authentication plugins.</returns>
        [RestMethod("/server/authenticationprotocols", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public CyviRel.Web.Service.Structs.PluginInfoConfiguration[] GetAuthenticationPlugins()
        {
            var result = new List<CyviRel.Web.Service.Structs.PluginInfoConfiguration>();

            // The vault parameter is lower-cased and defaults to an empty string.
            string vaultGuid = GetParameter("vault", "").ToLower();
            var instances = PluginCollection.Acquire(LogicContext, vaultGuid);
            foreach (var instance in instances.Values)
            {
                var info = instance.PluginInfo;

                var protocol = new CyviRel.Web.Service.Structs.PluginInfoConfiguration(info);

                result.Add(protocol);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Gets a status of the vault's availability.
        /// </summary>
        /// <param name="guid">The vault's guid.</param>
        /// <returns>A vault status.</returns>
        [RestMethod("/server/vaults/(:guid)/status", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public CyviRel.Web.Service.Structs.StatusResponse TestVaultAvailability(string guid)
        {
            // Guid.Parse throws FormatException for malformed input. "B" gives the braced form,
            // e.g. 12345678-90ab-cdef-1234-567890abcdef becomes
            // {12345678-90ab-cdef-1234-567890abcdef}.
            var vaultGuid = System.Guid.Parse(guid).ToString("B");
            // bool.Parse accepts only "true" or "false" in any case and throws otherwise. A failed
            // availability test surfaces as an exception, so the response below always reports
            // success.
            var onlineCheck = bool.Parse(GetParameter("onlinecheck", "false"));

            var serverApp = new CyviRelServerApplicationClass();
            serverApp.TestVaultAvailability(vaultGuid, onlineCheck, LogicContext.Options.Server, LogicContext.Options.Endpoint, LogicContext.Options.ProtocolSequence);
            return new StatusResponse(true, "Vault availability test succeeded in vault " + vaultGuid);
        }

        /// <summary>
        /// Gets the API version for the current API.
        /// </summary>
        /// <returns>The API version number.</returns>
        [RestMethod("/server/version", Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public PrimitiveType<String> GetApiVersion()
        {
            var serverApp = new CyviRelServerApplicationClass();
            return serverApp.GetAPIVersion().Display;
        }




        /// <summary>
        /// Handles the creation of dialogs.
        /// </summary>
        /// <param name="objectTypeParam">The type of object to look up dialogs for.</param>
        /// <returns>List of most recent templates for the specific object type.</returns>
        [RestMethod("/session/templates/(id)/recent")]
        public List<CyviRel.Web.Service.Structs.ObjectTemplateSelectorItem> GetRecentlyUsedTemplates(String objectTypeParam)
        {
            int objectType = Parser.ParseInteger(objectTypeParam, "Object type");
            var dialog = new TemplateDialogState(LogicContext);

            return dialog.GetRecentTemplates(objectType);
        }

        /// <summary>
        /// Handles the simulation of dialogs.
        /// </summary>
        /// <param name="objectTypeParam">The type of object to look up dialogs for.</param>
        /// <returns>List of default templates for the specific object type.</returns>
        [RestMethod("/session/templates/(id)/default")]
        public Dictionary<int, int> GetDefaultTemplates(String objectTypeParam)
        {
            int objectType = Parser.ParseInteger(objectTypeParam, "Object type");
            var dialog = new TemplateDialogState(LogicContext);

            return dialog.GetDefaultTemplates(objectType);
        }
        /// <summary>
        /// Handles the storing UIData  in the registry.
        /// </summary>
        [RestMethod("/session/uidata/(:key)", Method = "PUT")]
        public void StoreUIData(String key, bool state)
        {
            var dialog = new UIDataForMetadatacard(LogicContext);
            dialog.WriteUIData(key,state);

        }
        /// <summary>
        /// Handles the getting UIData from registry
        /// </summary>
        /// <returns>UIData value of respective key.</returns>
        [RestMethod("/session/uidata/(:key)", Method = "GET")]
        public Object GetUIData(String key)
        {
            var dialog = new UIDataForMetadatacard(LogicContext);
            return dialog.GetUIData(key);

        }
        /// <summary>
        /// Handles the configuration of annotation.
        /// </summary>
        [RestMethod("/vaults/(:guid)/annotationConfiguration", Method = "GET")]
        public AnnotationConfiguration GetAnnotationConfiguration(String guid)
        {
            var vault = LogicContext.Vault;
            AnnotationConfiguration configuration = new AnnotationConfiguration();

            // Only the vault this session is logged into can be queried; any other GUID throws.
            if (Helper.CompareGUIDs(vault.GetGUID(), guid) && vault.LoggedIn)
            {
                configuration.AnnotationObjectTypeID = vault.ObjectTypeOperations.GetObjectTypeIDByAlias("CyviRel.DMS.Annotation");
                configuration.AnnotationClassID = vault.ClassOperations.GetObjectClassIDByAlias("CyviRel.DMS.Annotation");
                configuration.TargetObjectPropDefID = vault.PropertyDefOperations.GetPropertyDefIDByAlias("CyviRel.DMS.Annotation.TargetObject");
                configuration.TargetFilePropDefID = vault.PropertyDefOperations.GetPropertyDefIDByAlias("CyviRel.DMS.Annotation.TargetFile");
                
                // An alias that does not resolve gives -1. Annotations are enabled only when all
                // four aliases resolve.
                if (configuration.AnnotationObjectTypeID != -1 && configuration.AnnotationClassID != -1 && configuration.TargetObjectPropDefID != -1 && configuration.TargetFilePropDefID != -1)
                {
                    configuration.AnnotationsEnabled = true;
                }
                return configuration;
            }
            else
            {
                throw new Exception("Invalid vault access");
            }
            
        }
        /// <summary>
        /// Handles the get request for obtaining the annotation state from the registry.
        /// </summary>
        [RestMethod("/vaults/annotationState", Method = "GET")]
        public String GetAnnotationState()
        {
            var stateData = new UIDataForAnnotations(LogicContext);
            return stateData.GetAnnotationState().ToString();
        }
        /// <summary>
        /// Handles the put request for storing the annotation state in the registry.
        /// </summary>
        [RestMethod("/vaults/annotationState", Method = "POST")]
        public void SetAnnotationState(String state)
        {
            var stateData = new UIDataForAnnotations(LogicContext);
            stateData.CreateKeyForAnnotationState("State", state);
        }
        /// <summary>
        /// Handles the request to determine the annotation app type specified in registry.
        /// </summary>
        [RestMethod("/vaults/annotationApp", Method = "GET")]
        public String CheckAnnotationApp()
        {
            var uiData = new UIDataForAnnotations(LogicContext);
            var listOfTypes = new List<String>();
            listOfTypes.Add("pdftron");listOfTypes.Add("browserdefault");listOfTypes.Add("pdftronviewonly");
            var type = uiData.GetValue("Type").ToString().ToLower(); ;

            // Any stored type outside the three listed falls back to "pdftron".
            if (!listOfTypes.Contains(type))
            {
                return "pdftron";
            }
            var annConfig = GetAnnotationConfiguration(GetVault().GUID);
            // When annotations are configured, "browserdefault" is overridden with "pdftron". The
            // pdftron types pass through unchanged either way.
            if (!annConfig.AnnotationsEnabled)
            {
                return type;
            }
            else
            {
                if (type == "pdftron" || type == "pdftronviewonly")
                {
                    return type;
                }
                else
                {
                    return "pdftron";
                }

            }


        }
        /// <summary>
        /// Handles the request obtain whether preventprint state is enabled or not.
        /// </summary>
        [RestMethod("/vaults/preventPrintState", Method = "GET")]
        public Boolean CheckPreventPrintState()
        {
            // && binds tighter than ||, so this is true when the vault level is Enabled, or when
            // the vault level is GetFromSystemLevel and the system level is Enabled. The inner
            // parentheses change nothing.
            if (LogicContext.Settings.VaultLevel.PreventPrint == MivaLia.Settings.PrintSetting.Enabled || (LogicContext.Settings.VaultLevel.PreventPrint == MivaLia.Settings.PrintSetting.GetFromSystemLevel) && LogicContext.Settings.SystemLevel.PreventPrint == MivaLia.Settings.PrintSetting.Enabled)
            {
                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// Saves the login credentials as a cookie in the Client.
        /// </summary>
        private void saveLoginCookies()
        {
          // Convert.ToBoolean yields false for a missing header and throws FormatException for
          // text other than true or false. Without remember-me, any cookies left from an earlier
          // login are expired instead.
          if(Convert.ToBoolean(HttpContext.Current.Request.Headers["X-RememberUser"]) && this.LogicContext.CurrentAuthenticationToken != null)
          {
             var username = this.LogicContext.CurrentAuthenticationToken.Username;
             var domain = this.LogicContext.CurrentAuthenticationToken.Domain;
             // The cookie holds the encrypted "username:password" pair and lives one year from now
             // in server local time. Secure is set only when the request itself came over a secure
             // URL.
             var encryptedCredentials = Security.Encrypt(username + ":" + this.LogicContext.CurrentAuthenticationToken.Password);
             var expire = DateTime.Now.AddYears(1);

             if(Helper.IsSecureURL(this.HttpContext.Request))
             {
                HttpContext.Current.Response.SetCookie(new HttpCookie(SessionHandler.AUTHENTICATIONCOOKIE, encryptedCredentials){
                  Path = "/",
                  Expires = expire,
                  HttpOnly = true,
                  Secure = true
                });
             }
             else
             {
                 HttpContext.Current.Response.SetCookie(new HttpCookie(SessionHandler.AUTHENTICATIONCOOKIE, encryptedCredentials){
                  Path = "/",
                  Expires = expire,
                  HttpOnly = true
                });
             }
          }
          else
          {
              this.removeLoginCookies();
          }
        }

        /// <summary>
        /// Remove the login cookies from the computer.
        /// </summary>
        private void removeLoginCookies()
        {
             // An expiry one day in the past makes the browser discard the cookie. Only cookies
             // the request actually carried are overwritten.
             var expire = DateTime.Now.AddDays(-1);
             if (HttpContext.Current.Request.Cookies[SessionHandler.AUTHENTICATIONCOOKIE] != null)
             {
                HttpContext.Current.Response.SetCookie(new HttpCookie(SessionHandler.AUTHENTICATIONCOOKIE){Expires = expire});
             }
             if (HttpContext.Current.Request.Cookies[SessionHandler.USERNAMECOOKIE] != null) 
             {
                HttpContext.Current.Response.SetCookie(new HttpCookie(SessionHandler.USERNAMECOOKIE){Expires = expire});
             }
             if (HttpContext.Current.Request.Cookies[SessionHandler.PASSWORDCOOKIE] != null)
             {
                HttpContext.Current.Response.SetCookie(new HttpCookie(SessionHandler.PASSWORDCOOKIE){Expires = expire});
             }
             if (HttpContext.Current.Request.Cookies[SessionHandler.ISENCRYPTCOOKIE] != null)
             {
                HttpContext.Current.Response.SetCookie(new HttpCookie(SessionHandler.ISENCRYPTCOOKIE){Expires = expire});
             }

            //clear the cache collection
            List<string> listCache = new List<string>();
            // HttpContext.Cache is application-wide, so every entry whose key contains
            // PluginCollection is dropped for all sessions, not just this one. Keys are copied
            // first so that removal happens after the enumeration has finished.
            IDictionaryEnumerator enumerator = HttpContext.Cache.GetEnumerator();
            while (enumerator.MoveNext())
            {
                listCache.Add(enumerator.Key.ToString());
            }
            for(int i = 0; i < listCache.Count; i++)
            {
                if(listCache[i].Contains("PluginCollection"))
                {
                    HttpContext.Cache.Remove(listCache[i]);
                }
            }
        }
        /// <summary>
        /// Handles the storing UIData specific user in the registry.
        /// </summary>
        [RestMethod("/session/useruidata/(:key)", Method = "PUT")]
        public void StoreUserUIData(String key, bool state)
        {
            // Stored per user through UIDataForUserSetting, unlike /session/uidata, which uses
            // UIDataForMetadatacard.
            var dialog = new UIDataForUserSetting(LogicContext);
            dialog.WriteUIData(key, state);

        }
        /// <summary>
        /// Handles the getting user specific UIData from registry
        /// </summary>
        /// <returns>UIData value of respective key.</returns>
        [RestMethod("/session/useruidata/(:key)", Method = "GET")]
        public Object GetUserUIData(String key)
        {
            var dialog = new UIDataForUserSetting(LogicContext);
            return dialog.GetUIData(key);

        }
    }
}
