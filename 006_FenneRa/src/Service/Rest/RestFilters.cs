using System;
using CyviRel.Web.Service.Structs.Input;

namespace PRIVITOR.RestFilters
{
    /// <summary>
    /// What a REST method needs before it may run.
    /// </summary>
    public enum MethodSecurity
    {
        /// <summary>Anyone may call it.</summary>
        None,
        /// <summary>A connection to the server is needed.</summary>
        Application,
        /// <summary>A vault login is needed.</summary>
        Vault,
        /// <summary>A connection to the server with the login account (the auto-login account when enabled).</summary>
        LoginAccount,
        /// <summary>A vault login with the login account (the auto-login account and vault when enabled).</summary>
        LoginAccountToVault,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MethodSecurityAttribute : Attribute
    {
        public MethodSecurityAttribute(MethodSecurity security)
        {
            Security = security;
        }

        public MethodSecurity Security { get; private set; }
    }

    /// <summary>
    /// Runs before every REST method, after the route is found and before its security is checked.
    /// </summary>
    public interface IRestFilter
    {
        void BeforeInvoke(MethodSecurity security, MivaLia.LogicContext logicContext);
    }

    /// <summary>
    /// Logs in with the auto-login account (and to the auto-login vault) when a method needs a login that the session lacks.
    /// </summary>
    public class AutoLoginFilter : IRestFilter
    {
        public void BeforeInvoke(MethodSecurity security, MivaLia.LogicContext logicContext)
        {
            if (security != MethodSecurity.None && logicContext.Options.IsAutoLoginEnabled)
            {
                TryPerformAutoLogin(security, logicContext);
            }
        }

        /// <summary>
        /// Logs in as the auto-login user when not logged in; for the vault levels, also to the auto-login vault
        /// (or, when none is set, the first vault the account may use). Returns whether the login the level needs is there.
        /// </summary>
        public static bool TryPerformAutoLogin(MethodSecurity security, MivaLia.LogicContext logicContext)
        {
            var options = logicContext.Options;
            bool needsVault = security == MethodSecurity.Vault || security == MethodSecurity.LoginAccountToVault;
            try
            {
                if (security == MethodSecurity.None)
                {
                    return true;
                }
                if (!logicContext.IsLoggedOnToApplication)
                {
                    if (!options.IsAutoLoginEnabled || string.IsNullOrEmpty(options.AutoLoginUsername))
                    {
                        return false;
                    }
                    var settings = logicContext.Settings.SystemLevel;
                    logicContext.LogIn(new Authentication
                    {
                        Username = options.AutoLoginUsername,
                        Password = settings.EncryptedPassword.Length > 0 ? Utils.Security.Decrypt(settings.EncryptedPassword) : settings.Password,
                        Domain = options.AutoLoginDomain,
                        AuthenticationType = options.AutoLoginWindowsUser ? "windows" : "cyvirel"
                    });
                }
                if (needsVault && !logicContext.IsLoggedOnToVault)
                {
                    string guid = options.AutoLoginVault;
                    if (string.IsNullOrEmpty(guid))
                    {
                        foreach (CyviRelAPI.VaultOnServer vault in logicContext.Connection.Vaults)
                        {
                            guid = vault.GUID;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(guid))
                    {
                        return false;
                    }
                    logicContext.LogInToVault(guid);
                }
                return needsVault ? logicContext.IsLoggedOnToVault : logicContext.IsLoggedOnToApplication;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
