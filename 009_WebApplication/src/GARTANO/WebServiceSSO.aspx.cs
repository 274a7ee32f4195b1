/*
 * Performs a single sign-on logon to the application and then to a vault, and either redirects the
 * browser or reports the outcome on the page. Outside popup mode, the success and error URLs
 * arrive Base64-encoded in the query; FromBase64 decodes them and ValidateRedirectUrls checks them
 * against registry entries before any logon starts. The vault comes from the vault query value, or
 * is the only vault on the connection. ArgumentException messages are shown in litError. Any other
 * failure goes to Finalize(false), which redirects to the error URL, or shows the localized
 * failure text in popup mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using CyviRel.Web.Service.Structs;
using System.Web;
using MivaLia;
using PRIVITOR.RestHandlers;
using CyviRelAPI;
using PRIVITOR.Utils;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Win32;
using CyviRel.Web.Service;
using vReadWrite = CyviRelAPI.MFVaultConnectionPermission;
using accountPriv = System.Security.Principal.WindowsBuiltInRole;
using MFAuthType = CyviRelAPI.MFAuthType;
using Helper = PRIVITOR.Utils.Helper;

namespace GARTANO
{
    public partial class WebServiceSSO : System.Web.UI.Page
    {
        public LogicContext LogicContext;
        public bool PopupMode;
        private string m_successUrl = null;
        private string m_errorUrl = null;
        protected Literal litError;

        protected void Page_Load(object sender, EventArgs e)
        {
            LogicContext = LogicContext.Acquire(this.Context);

            // The presence of a popup query value turns popup mode on; in that mode the redirect
            // URLs are neither read nor checked.
            PopupMode = Request.QueryString["popup"] != null;
            string vaultGuid = Request.QueryString["vault"];

            try
            {
                if (!PopupMode)
                {
                    m_errorUrl = FromBase64(Request.QueryString["error"]);
                    m_successUrl = FromBase64(Request.QueryString["success"]);
                    // Validation runs before LogIn, so a disallowed URL ends the attempt as an
                    // ArgumentException shown in litError, with no logon tried.
                    ValidateRedirectUrls();
                }

                LogicContext.LogIn(new CyviRel.Web.Service.Structs.Input.Authentication
                {
                    AuthenticationType = "SSO"
                });

                //Login successful, but we need a vault.
                if (String.IsNullOrEmpty(vaultGuid))
                {
                    IEnumerable<VaultOnServer> vaults = LogicContext.Connection.Vaults;

                    // Without a vault value, logon continues only when exactly one vault is
                    // available; zero or several vaults show this message instead.
                    if (vaults == null || vaults.Count() != 1)
                    {
                        throw new ArgumentException("Vault GUID missing.");
                    }

                    vaultGuid = vaults.First().GUID;
                }

                // An empty vault value has already been replaced above, so index 0 exists. Braces
                // are added only where missing, so abc becomes {abc}.
                if (vaultGuid[0] != '{')
                    vaultGuid = "{" + vaultGuid;

                if (vaultGuid[vaultGuid.Length - 1] != '}')
                    vaultGuid += "}";

                LogicContext.LogInToVault(vaultGuid);

                /*Login successful.*/
                Finalize(true);
            }
            catch (ArgumentException ex)
            {
                // A Literal writes its Text as-is, so the message is HTML-encoded first; it can
                // contain a rejected redirect URL.
                litError.Text = HttpUtility.HtmlEncode(ex.Message);
                litError.Visible = true;
            }
            catch
            {
                // Any failure other than an ArgumentException, from LogIn or LogInToVault, is
                // treated as a failed logon.
                Finalize(false);
            }
        }

        /// <summary>
        /// Test that the given redirect URLs are in accepted list.
        /// </summary>
        protected void ValidateRedirectUrls()
        {
            List<string> allowed = new List<string>();
            // The entries live under a REST_SSO_Urls subkey of the key that
            // Helper.GetSiteSpecificKey builds from the version and the request, under
            // HKEY_LOCAL_MACHINE.
            string path = Helper.GetSiteSpecificKey(LogicContext.CyviRelVersion, LogicContext.HttpContext.Request) + @"\REST_SSO_Urls";
            RegKey registry = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE,
                RegistryHelper.enumRegistryAccessFlags.READ, path,
                RegistryHelper.RegSAM.KEY_READ);

            if (registry == null)
                throw new ArgumentException("No allowed redirect URLs defined (registry key missing).");

            // Entries are separated by NUL characters, and each one becomes an allowed prefix.
            string tmp = (string)registry.GetValue("AllowedRedirectUrls", "");
            if (!String.IsNullOrEmpty(tmp))
            {
                //Build list of allowed URLs.
                foreach (var url in tmp.Split('\0'))
                    allowed.Add(url);
            }

            //Default URLs are allowed as well.
            string defSuccessUrl = (string)registry.GetValue("DefaultSuccessRedirectUrl", "");
            if (!String.IsNullOrEmpty(defSuccessUrl))
                allowed.Add(defSuccessUrl);

            string defErrorUrl = (string)registry.GetValue("DefaultErrorRedirectUrl", "");
            if (!String.IsNullOrEmpty(defErrorUrl))
                allowed.Add(defErrorUrl);

            // With no entries and no defaults, every SSO request outside popup mode fails here.
            if (allowed.Count == 0)
                throw new ArgumentException("No allowed redirect URLs defined.");

            //Test given redirects.
            if (!String.IsNullOrEmpty(m_successUrl))
            {
                // A given URL passes when it matches any allowed entry. When no URL is given, the
                // registry default is used instead, and it may be empty.
                if (allowed.Where(s => IsAllowedRedirect(m_successUrl, s)).Count() == 0)
                    throw new ArgumentException("Redirect not allowed to " + m_successUrl);
            }
            else
            {
                m_successUrl = defSuccessUrl;
            }

            if (!String.IsNullOrEmpty(m_errorUrl))
            {
                if (allowed.Where(s => IsAllowedRedirect(m_errorUrl, s)).Count() == 0)
                    throw new ArgumentException("Redirect not allowed to " + m_errorUrl);
            }
            else
            {
                m_errorUrl = defErrorUrl;
            }

            registry?.Close();
        }

        private static bool IsAllowedRedirect(string url, string prefix)
        {
            if (!url.StartsWith(prefix))
                return false;
            Uri allowedUri, target;
            if (!Uri.TryCreate(prefix, UriKind.Absolute, out allowedUri))
                return true;
            return Uri.TryCreate(url, UriKind.Absolute, out target)
                && Uri.Compare(target, allowedUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Finalize login process.
        /// </summary>
        /// <param name="loginSuccessful">True if login was successful.</param>
        protected void Finalize(bool loginSuccessful)
        {
            if (!PopupMode)
            {
                // The URLs have already been validated or defaulted; an empty one means neither
                // the request nor the registry supplied it.
                string url = loginSuccessful ? m_successUrl : m_errorUrl;

                if (!String.IsNullOrEmpty(url))
                {
                    // With endResponse false, the page finishes normally instead of the request
                    // being ended by ThreadAbortException.
                    Response.Redirect(url, false);
                }
                else
                {
                    litError.Text = "No redirect address defined.";
                    litError.Visible = true;
                }
            }
            else
            {
                if (!loginSuccessful)
                {
                    // PopupMode is public, and it is reset here so that anything reading it after
                    // Page_Load sees the failed logon as non-popup.
                    PopupMode = false;
                    litError.Text = CyviRel.Web.Service.I18n.GetString("Login_LoginFailed");
                    litError.Visible = true;
                }
            }
        }

        /// <summary>
        /// Accepts the URL-safe Base64 variant, which Helper.Base64UriToBase64 converts before
        /// decoding. Empty input gives an empty string. Malformed Base64 throws FormatException,
        /// which reaches the generic catch in Page_Load.
        /// </summary>
        protected string FromBase64(string value)
        {
            if (String.IsNullOrEmpty(value))
                return "";

            byte[] bytes = Convert.FromBase64String(Helper.Base64UriToBase64(value));

            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("Redirect URL is not UTF-8 encoded.");
            }
        }

        /// <summary>
        /// Requires the request's user identity to be a WindowsIdentity; otherwise the cast throws
        /// while the page is being created.
        /// </summary>
        public WindowsIdentity identity = (WindowsIdentity)HttpContext.Current.User.Identity;
    }
}
