/*
 * Logs the current Windows user on through SSO and then onto a vault, or lists the vaults to
 * choose from. Page_Load clears the anti-forgery token for new sessions and adds a default
 * X-Extensions header when none was given. It stops with a message when Windows SSO is set to
 * DefaultLogin. After the application logon it tries the vault named by the request or its URI;
 * failing that, it logs on to the only vault or builds VaultListAsHtmlWithEncodedValue with one
 * link per vault. The Logout web method disconnects and reloads the default session settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;
using CyviRel.Web.Service.Structs;
using System.Web;
using MivaLia;
using PRIVITOR.RestHandlers;
using CyviRelAPI;
using PRIVITOR.Utils;
using System.Configuration;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using vReadWrite = CyviRelAPI.MFVaultConnectionPermission;
using accountPriv = System.Security.Principal.WindowsBuiltInRole;
using MFAuthType = CyviRelAPI.MFAuthType;
using Helper = PRIVITOR.Utils.Helper;

namespace GARTANO
{
    public partial class WindowsLogin : System.Web.UI.Page
    {
        // The logic context is acquired per request (in Page_Load and in javascript method calls such as Logout)
        // and kept per thread so that concurrent requests do not share it.
        [ThreadStatic]
        public static LogicContext LogicContext;

        private PRIVITOR.RestHandlers.SessionHandler sessionObj;
        /// <summary>
        /// Filled from the EncodeAllCharacters setting; false when that setting is missing or not a
        /// boolean.
        /// </summary>
        protected bool IsAllCharactersEncodeEnabled;

        public bool minified = ConfigurationManager.AppSettings["Minified"] == "true";
        /// <summary>
        /// Requires the request's user identity to be a WindowsIdentity; otherwise the cast throws
        /// while the page is being created.
        /// </summary>
        public WindowsIdentity identity = (WindowsIdentity)HttpContext.Current.User.Identity;
        public string VaultListAsHtmlWithEncodedValue = "";
        public string InvalidVault = "";
        
        protected System.Web.UI.HtmlControls.HtmlForm form2;
        protected System.Web.UI.ScriptManager ScriptManager2;
        protected System.Web.UI.HtmlControls.HtmlAnchor LinkToLoginPage;
        protected System.Web.UI.HtmlControls.HtmlGenericControl InvalidVaultError;

        protected void Page_Load(object sender, EventArgs e)
        {
            Helper.HasValidRedirectURL(Request);
            //we don't want user to retain anti forgery token from previous session
            if (Session.IsNewSession)
            {
                Helper.ClearAntiForgeToken();
            }
            //To pass 'X-Extensions' header since it is not required if we use extensions query string parameter.
            if (String.IsNullOrEmpty(Helper.GetRequestParameter(this.Context, "X-Extensions", "extensions")))
            {
                // The header is added to the incoming request, so code that reads it later in this
                // request finds GARTANO,IML.
                this.Context.Request.Headers.AddHeader("X-Extensions", "GARTANO,IML");
            }

            LogicContext = LogicContext.Acquire(this.Context);
            // Stored as a boolean: true when a LoginRequired value is present and not empty.
            LogicContext.Session["loginRequired"] = !String.IsNullOrEmpty(Request.Params["LoginRequired"]);
            // With WindowsSSO set to DefaultLogin, the page shows the not-enabled message and
            // makes no logon attempt.
            if (LogicContext.Settings.SystemLevel.WindowsSSO == "DefaultLogin")
            {
                this.InvalidVaultError.InnerText = CyviRel.Web.Service.I18n.GetString("Login.ErrorCurrentWindowsUserAuthenticationNotEnabled");
                return;
            }

            Boolean.TryParse(ConfigurationManager.AppSettings["EncodeAllCharacters"], out IsAllCharactersEncodeEnabled);
            try
            {
                LogicContext.LogIn(new CyviRel.Web.Service.Structs.Input.Authentication
                {
                    AuthenticationType = "SSO"
                });
                
                Helper.SetApplicationSessionTokens();
                // If the vault GUID was passed to us, and we're logged onto the application, why not log us onto the vault?
                string vaultGuid = Helper.GetVaultGUID(LogicContext, Request);
                // A vault taken from the request wins, and the URI lookup runs only when that
                // yields nothing.
                if(String.IsNullOrEmpty(vaultGuid))
                {
                    vaultGuid = Helper.GetVaultByURI(LogicContext, Request);
                }
                try
                {
                    if (!String.IsNullOrEmpty(vaultGuid))
                    {
                        // LoginToVaultAndRedirect handles its own vault logon failure by showing a
                        // message without redirecting. So this return also ends the page after a
                        // failed vault logon.
                        this.LoginToVaultAndRedirect(vaultGuid);
                        return;
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // Response.Redirect(url) ends the request with ThreadAbortException.
                    // Rethrowing it keeps a successful redirect from being treated as a vault
                    // failure.
                    throw;
                }
                catch (Exception)
                {
                    // Any other failure stores a no-login message in Application state, which all
                    // sessions share. Both the format text and the vault name are HTML-encoded,
                    // and the page then falls through to listing vaults.
                    string vaultName = LogicContext.OnlineVaultList.Where(x => x.GUID == vaultGuid).FirstOrDefault().Name;                    
                    Application["lastError"] = String.Format(Helper.HtmlEncode(CyviRel.Web.Service.I18n.GetString("Login.NoLoginVault")), Helper.HtmlEncode(vaultName));
                }

                // If no vault was given, get a list of the user's vaults.
                this.sessionObj = PRIVITOR.RestHandler.Acquire<PRIVITOR.RestHandlers.SessionHandler>(this.Context);
                var vaults = this.sessionObj.VaultList();

                // We can't do anything with no vaults really.
                if (vaults == null || vaults.Count == 0)
                {
                    this.VaultListAsHtmlWithEncodedValue = Helper.HtmlEncode(CyviRel.Web.Service.I18n.GetString("Login.NoVaultsForCurrentUser"));
                }
                else if (vaults.Count() == 1)
                {
                    // Only one vault? Just log in to that.
                    this.LoginToVaultAndRedirect(vaults.First().GUID);
                }
                else
                {
                    // With several vaults, no vault logon happens; the page renders the link list
                    // instead.
                    this.getVaultAndLogin(vaults);
                }
            }
            catch (Exception ex)
            {
                this.InvalidVaultError.InnerText = ex.ToString();
            }
        }
        /// <summary>
        /// Trims the GUID and adds braces, so ' abc ' becomes '{abc}', then logs on. On failure it
        /// shows the no-account message and returns without redirecting. On success, the url value
        /// picks the target: default.aspx and listing.aspx go through getRedirectURL, openfile.aspx
        /// gets the forwardable parameters plus allowwindowslogin=false, and any other value gets
        /// #v appended. Without a url value, a docid or v value leads to openfile.aspx, and
        /// otherwise to Default.aspx.
        /// </summary>
        private void LoginToVaultAndRedirect(string vaultGuid)
        {
            vaultGuid = vaultGuid.Trim();
            if (vaultGuid[0] != '{')
                vaultGuid = "{" + vaultGuid;
            if (vaultGuid[vaultGuid.Length - 1] != '}')
                vaultGuid += "}";

            bool status = false;
            try
            {
                LogicContext.LogInToVault(vaultGuid);
                status = true;
            }
            catch (Exception)
            {
                this.InvalidVaultError.InnerText = CyviRel.Web.Service.I18n.GetString("Login.NoLoginAccount");
            }

            if (status)
            {
                if (Request.QueryString["url"] != null)
                {
                    if (Request.QueryString["url"].Equals("default.aspx", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string url = getRedirectURL();
                        Response.Redirect(url);
                    }
                    else if(Request.QueryString["url"].Equals("openfile.aspx", StringComparison.InvariantCultureIgnoreCase))
                    {
                       string redirectURL = Helper.GetRedirectableParamsForURL(Request);
                       Response.Redirect("openfile.aspx?allowwindowslogin=false&" + redirectURL);
                    }
                    else if (Request.QueryString["url"].Equals("listing.aspx", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string url = getRedirectURL();
                        Response.Redirect(url);
                    }
                    else
                    {
                        // For example, url=home.aspx and v=123 redirect to home.aspx#123; a
                        // missing v leaves a trailing #.
                        Response.Redirect(Request.QueryString["url"] + "#" + Request["v"]);
                    }
                }
                else
                {
                    // If we don't have a redirect URL, but do have a link, redirect to OpenFile.aspx
                    if (!String.IsNullOrEmpty(Request["docid"]) || !String.IsNullOrEmpty(Request["v"]))
                    {
                        string redirectURL = Helper.GetRedirectableParamsForURL(Request);
                        Response.Redirect("openfile.aspx?allowwindowslogin=false&" + redirectURL);
                    }
                    else
                    {
                        Response.Redirect("Default.aspx");
                    }
                }
            }
        }
        /// <summary>
        /// Each anchor links back to this page with vault set and the forwardable parameters after
        /// it, preceded by the url value when one is present. The GUID and the parameters are
        /// attribute-encoded together, so an &amp; inside them becomes &amp;amp; in the markup and
        /// reads back as &amp; in the link. The separator before the parameters is added only when
        /// there are some.
        /// </summary>
        private void getVaultAndLogin(List<CyviRel.Web.Service.Structs.Vault> vaults)
        {
            string urlParams = String.Empty;
            urlParams = Helper.GetRedirectableParamsForURL(Request);
            if (urlParams.Length > 0)
            {
                urlParams = "&" + urlParams;
            }
            foreach (var vault in vaults)
            {
                // Prepare encoded values for dynamic javaScript parameter creation at client side.
                if (Request.QueryString["url"] != null)
                {
                    this.VaultListAsHtmlWithEncodedValue += "<a href=\"?url="
                                    + Helper.HtmlAttributeEncode(Request.QueryString["url"])
                                    + "&vault="
                                    + Helper.HtmlAttributeEncode(vault.GUID + urlParams)
                                    + "\">"
                                    + Helper.HtmlEncode(vault.Name)
                                    + "</a><br />";
                }
                else
                {
                    this.VaultListAsHtmlWithEncodedValue += "<a href=\"?vault="
                                    + Helper.HtmlAttributeEncode(vault.GUID + urlParams)
                                    + "\">"
                                    + Helper.HtmlEncode(vault.Name)
                                    + "</a><br />";
                }
            }
        }
        /// <summary>
        /// Drops V from the forwarded parameters. When the query has more than one key, the value
        /// of the last key becomes the hash fragment. For example,
        /// ?url=default.aspx&amp;vault=X&amp;v=5 gives default.aspx?&lt;params without V&gt;#5.
        /// </summary>
        private string getRedirectURL()
        {
            string urlParams = Helper.GetRedirectableParamsForURL(Request, new List<string> { "V" });
            var keyValues = Request.QueryString.AllKeys.Select(key => Request.QueryString[key.ToString()]).ToArray();
            string hash = keyValues.Length > 1 ? string.Format("{0}{1}", "#", keyValues[keyValues.Length - 1]) : string.Empty;
            return Request.QueryString["url"] + "?" + urlParams + hash;
        }
        [WebMethod]
        public static void Logout()
        {
            try
            {
                // A static web method has no page instance, so it acquires the context for the
                // current request into the thread-static field first.
                WindowsLogin.LogicContext = LogicContext.Acquire(HttpContext.Current);
                if (WindowsLogin.LogicContext.IsLoggedOnToApplication)
                {
                    // Only a logged-on application is disconnected. The default settings are
                    // reloaded either way, and any exception is discarded, so the call returns
                    // normally.
                    WindowsLogin.LogicContext.CyviRelApplication.Disconnect();
                }

                // Reload default session settings.
                LogicContext.LoadDefaultSessionSettings();
            }
            catch
            {
            }
        }
    }
}
