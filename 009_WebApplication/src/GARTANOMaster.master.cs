/*
 * Acts as the shared master page: it makes sure a vault session exists before content renders,
 * then exposes per-request settings as public fields for the markup and for child pages. Page_Load
 * first tries to log in from a remember-me token cookie or a username/password cookie pair, then
 * from configured auto-login, and transfers to RedirectLogin.aspx unless the named-vault
 * auto-login set success. It then calls SetConfigurationItems, which takes vault and system
 * settings and lets query-string values override some of them through ReadSettings. Last, it fills
 * the display name, localized HTML snippets and per-session tokens held in Application state, and
 * content pages change LayOut in their PreRender handlers, which run after this Load.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.AddIn;
using System.Web.Security;

using PRIVITOR;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.ViewModels;
using CyviRel.Web.Service.Structs.Input;
using System.Web.Configuration;

using PRIVITOR.Utils;
using PRIVITOR.Logic;


namespace GARTANO
{
    public partial class GARTANOMaster : System.Web.UI.MasterPage
    {
        /// <summary>
        /// These visibility flags start true and are replaced in SetConfigurationItems; TopMenu and
        /// ShowBreadCrumb are seeded from vault settings, while the other three change only through
        /// query-string values.
        /// </summary>
        public bool TopMenu = true;
        public bool ShowBreadCrumb = true;
        public bool ShowTaskPane = true;
        public bool ShowNavigator = true;
        public bool ShowProperties = true;
        public bool ShowSearchPane = true;
        public string SerializedVaultDataOfUser = string.Empty;

        
        public bool UseUTC;
        public bool WOPIEnabled;
        public string WOPISrcDomain;
        public string WOPIDiscoveryUrl;
        /// <summary>
        /// Whole minutes from the sessionState section, e.g. a 20-minute timeout gives 20; stays 0
        /// when the section is not found.
        /// </summary>
        public int SessionTimeOutFromWebConfig;
        /// <summary>
        /// Taken from the logic context options, and stays 0 when Options is null.
        /// </summary>
        public int SessionTimeOutFromRegistry;
        public bool CanSaveViewSettings;
        /// <summary>
        /// Layout code for the markup, set from vault settings or the LayOut query value, then
        /// overwritten in PreRender by content pages such as CustomNavigator (3), ManageListing (4)
        /// and Listing (5 or 6).
        /// </summary>
        public int LayOut;
        public bool ShowApplet;
        public bool ReturnFromWopi;
        public string UserNameForDisplay;
        public bool ShowLogOut;
        public bool ShowContextMenu;
        /// <summary>
        /// Application-state value stored under the key passed as the select query parameter; null
        /// when nothing is stored under that key.
        /// </summary>
        public string SelectInfo;
        public bool EnableShare;
        public bool AllowSharingLatest;
        public int DefaultShareExpireIn;
        /// <summary>
        /// The anti-forgery key/value pair and the CSRF token are read from Application state in
        /// Page_Load, and are empty strings when nothing is stored for the session.
        /// </summary>
        public string antiForgeToken_Key;
        public string antiForgeToken_Value;
        public string gartano_csrf_token;
        /// <summary>
        /// True only when the EncodeAllCharacters app setting parses as boolean true.
        /// </summary>
        protected bool IsAllCharactersEncodeEnabled;

        /// <summary>
        /// Localized Chrome plugin notice as HTML with two links; stays empty unless the localized
        /// text splits into exactly five parts.
        /// </summary>
        public string mfilesforchromeAsHtmlWithEncodedValue = "";
        /// <summary>
        /// Copied from the gartano-presharedkey cookie, which SetPresharedKeyHandler sets and
        /// clears.
        /// </summary>
        public string presharedKey = "";
        /// <summary>
        /// Acquired at the start of Page_Load and acquired again after a named-vault auto-login;
        /// every later step reads the vault and the settings from it.
        /// </summary>
        public MivaLia.LogicContext LogicContext;
        public bool CanShowCookiePolicy;
        /// <summary>
        /// HTML for the cookie notice; stays empty unless the localized text contains at least one
        /// '%'.
        /// </summary>
        public string CookiePolicyMessage="";
        public string WhyCookieDescription;

        /// <summary>
        /// Request[...] searches the query string, form, cookies and server variables. The value is
        /// converted to T, and defaultValue is returned when it is missing, empty or fails
        /// conversion, e.g. Topmenu=false gives false, while Topmenu=0 makes ChangeType throw for
        /// bool and falls back to the default.
        /// </summary>
        protected T ReadSettings<T>(string queryParameter, T defaultValue)
        {
            var temp = Request[queryParameter];
            if (!string.IsNullOrEmpty(temp))
            {
                try
                {
                    return (T)Convert.ChangeType(temp, typeof(T));
                }
                catch
                {
                    // Pass convert failed.
                }
            }
            return defaultValue;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The header is added only when neither the X-Extensions header nor the extensions
            // parameter supplies a value.
            if (string.IsNullOrEmpty(Helper.GetRequestParameter(Context, "X-Extensions", "extensions")))
                Context.Request.Headers.AddHeader("X-Extensions", "GARTANO,IML");
            LogicContext = MivaLia.LogicContext.Acquire(Context);
            // The login attempts below run only when there is no vault or it is not logged in;
            // otherwise control goes straight to SetConfigurationItems.
            if (LogicContext.Vault == null || !LogicContext.Vault.LoggedIn)
            {
                var success = false;
                var tokenCookie = string.Empty;
                var username = string.Empty;
                var password = string.Empty;
                var auth = new Authentication();
                try

                {
                    // The remember-me token cookie takes precedence, and the username/password
                    // cookies are used only when it is absent.
                    if (Request.Cookies["gartano-remembermeToken"] != null)
                    {
                        tokenCookie = HttpUtility.UrlDecode(Request.Cookies["gartano-remembermeToken"].Value);
                        if (tokenCookie != null)
                        {
                            tokenCookie = Security.Decrypt(tokenCookie);

                            // The decrypted token is split on ':'; with fewer than two parts,
                            // username and password stay empty and LogIn still runs with empty
                            // credentials.
                            string[] values = tokenCookie.Split(':');
                            if (values != null)
                            {
                                if (values.Length > 1)
                                {
                                    username = values[0].ToString();
                                    password = values[1].ToString();
                                }
                            }
                        
                            LogicContext.LogIn(new Authentication()
                                                {
                                                    Username = username,
                                                    Password = password,
                                                    Domain = null,
                                                    AuthenticationType = "automatic"
                                                });

                            Helper.SetApplicationSessionTokens();
                        }
                    }
                    else if (Request.Cookies["gartano-username"] != null && Request.Cookies["gartano-password"] != null)
                    {
                        username = HttpUtility.UrlDecode(Request.Cookies["gartano-username"].Value);
                        password = HttpUtility.UrlDecode(Request.Cookies["gartano-password"].Value);
                        // The isEncrypted cookie only signals that both values must be decrypted;
                        // its value is not read.
                        if (Request.Cookies["isEncrypted"] != null)
                        {
                            username = Security.Decrypt(username);
                            password = Security.Decrypt(password);
                        }
                        LogicContext.LogIn(new Authentication()
                                                {
                                                    Username = username,
                                                    Password = password,
                                                    Domain = null,
                                                    AuthenticationType = "automatic"
                                                });
                        
                        Helper.SetApplicationSessionTokens();
                    }
                }
                catch
                {
                    throw;
                }

                // Auto-login runs whenever it is enabled, including after a cookie login above.
                if (LogicContext.Options.IsAutoLoginEnabled)
                {
                    // Without a configured vault, the default-vault auto-login runs and its result
                    // is not kept; with one, the result goes into success.
                    if (string.IsNullOrEmpty(LogicContext.Options.AutoLoginVault))
                    {
                        // Try defaultVault login.
                        PRIVITOR.RestFilters.AutoLoginFilter.TryPerformAutoLogin(
                            PRIVITOR.RestFilters.MethodSecurity.LoginAccount, LogicContext);
                    }
                    else
                    {
                        // Try given vault login.
                        success = PRIVITOR.RestFilters.AutoLoginFilter.TryPerformAutoLogin(
                            PRIVITOR.RestFilters.MethodSecurity.LoginAccountToVault, LogicContext);
                        // Acquired again so the rest of the page reads the context that the vault
                        // login established.
                        LogicContext = MivaLia.LogicContext.Acquire(Context);
                    }
                    Helper.SetApplicationSessionTokens();
                }

                if (!success)
                {
                    int lastIndex = Request.Url.Segments.Length;
                    if (Request.QueryString.Count > 0)
                    {
                        string originalurl = "";

                        // Rebuilds the query string with lowercased, URL-encoded keys and values,
                        // each prefixed by '&', e.g. ?View=A B becomes &view=A+B. The lookup by
                        // lowercased key still finds the value because QueryString keys compare
                        // case-insensitively, and values without a name (null key) are skipped.
                        foreach (var key in Request.QueryString)
                        {
                            if (key == null)
                                continue;
                            string val = "";
                            string k = key.ToString().ToLower();

                            val = Request.QueryString[k];
                            originalurl = originalurl + "&" + HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(val);
                        }
                        Server.Transfer("RedirectLogin.aspx?url=" + Request.Url.Segments[lastIndex - 1] + originalurl);
                    }
                    else
                    {
                        Server.Transfer("RedirectLogin.aspx?url=" + Request.Url.Segments[lastIndex - 1]);
                    }
                }
            }

            this.SetConfigurationItems();

            // A select parameter marks a return from WOPI, and its value is used as a key into
            // Application state.
            if (Request.QueryString["select"] != null)
            {
                ReturnFromWopi = true;
                string key = Request.QueryString["select"];
                var val = (string)HttpContext.Current.Application[key];
                SelectInfo = val;
            }

            try
            {
                // Looks up the user's display name in the built-in users value list by the
                // session's user ID.
                int id = LogicContext.Vault.SessionInfo.UserID;
                var valueItem = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID((int)CyviRelAPI.MFBuiltInValueList.MFBuiltInValueListUsers, id);
                UserNameForDisplay = valueItem.Name;
            }
            catch (Exception exp)
            {
                // Error code 27 clears the defaultSession entry and sends the user to the login
                // page; any other error is rethrown.
                if (ErrorHelper.ExtractCyviRelErrorCode(exp.Message) == 27)
                {
                    HttpContext.Current.Session["defaultSession"] = null;
                    int lastIndex = Request.Url.Segments.Length;
                    Server.Transfer("RedirectLogin.aspx?url=" + Request.Url.Segments[lastIndex - 1]);
                }
                else throw;
            }

            Response.AppendHeader("X-UA-Compatible", "IE=9,requiresActiveX=true");
            // The localized text must split on '%' into exactly five parts: parts 0, 2 and 4
            // become encoded plain text and parts 1 and 3 become the link texts; any other count
            // leaves the field empty.
            string[] parseStr = CyviRel.Web.Service.I18n.GetString("Chrome.PluginError").Split('%');
            if (parseStr.Length == 5)
            {
                mfilesforchromeAsHtmlWithEncodedValue = Helper.HtmlEncode(parseStr[0]) + "<a  id='chromewebstoreLink' target='_blank' href='https://chrome.google.com/webstore/detail/docvault-for-chrome/EXTENSION_ID' > " + Helper.HtmlEncode(parseStr[1]) + "</a>" + Helper.HtmlEncode(parseStr[2]) + "<a   id='chromesupportlink' target='_blank' href='https://www.docvault.example/files/DocVault-for-Chrome-1.0.exe' > " + Helper.HtmlEncode(parseStr[3]) + "</a>" + Helper.HtmlEncode(parseStr[4]);
            }

            // Only the first two '%' parts are used, e.g. 'See our%cookie policy%.' gives 'See
            // our' plus a link reading 'cookie policy', and the trailing '.' is dropped.
            string[] policyMessage = CyviRel.Web.Service.I18n.GetString("CookiePolicyMessage").Split('%');
            if (policyMessage.Length > 1)
            {
                CookiePolicyMessage = Helper.HtmlEncode(policyMessage[0]) + "<a id='cookiePolicyLink' href='javascript:void(0)' >" + Helper.HtmlEncode(policyMessage[1]) + "</a>";
            }

            var cookie = Request.Cookies["gartano-presharedkey"];
            if (cookie != null)
                presharedKey = cookie.Value;

            // Keys are the session ID plus a suffix, so each session's tokens are kept apart in
            // the shared Application state.
            antiForgeToken_Key = Application[Session.SessionID + "AFT_KEY"] != null ? Application[Session.SessionID + "AFT_KEY"].ToString() : string.Empty;
            antiForgeToken_Value = Application[Session.SessionID + "AFT_Value"] != null ? Application[Session.SessionID + "AFT_Value"].ToString() : string.Empty;
            // Stores the string 'True' under this session's Validate_CSRF_Token key on every load
            // of this master page.
            Application[Session.SessionID + "-Validate_CSRF_Token"] = true.ToString();

            gartano_csrf_token = Application[Session.SessionID + "CSRF_TOKEN"] != null ? Application[Session.SessionID + "CSRF_TOKEN"].ToString() : string.Empty;

            // TryParse leaves false when the setting is missing or is not a boolean.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EncodeAllCharacters"],out this.IsAllCharactersEncodeEnabled);
        }

        /// <summary>
        /// Vault settings give the defaults, and query-string values override LayOut, Topmenu,
        /// Breadcrumb and UseUtc; the WOPI, share, cookie policy, context menu and logout flags
        /// come only from settings.
        /// </summary>
        private void SetConfigurationItems()
        {
            LayOut = ReadSettings("LayOut", LogicContext.Settings.VaultLevel.LayOut);
            TopMenu = ReadSettings("Topmenu", LogicContext.Settings.VaultLevel.ShowTopMenu);
            ShowBreadCrumb = ReadSettings("Breadcrumb", LogicContext.Settings.VaultLevel.ShowBreadCrumb);
            UseUTC = ReadSettings("UseUtc", LogicContext.Settings.VaultLevel.UseUTCDateTime);
            WOPIEnabled = LogicContext.Settings.VaultLevel.WOPIEnabled;
            WOPISrcDomain = LogicContext.Settings.SystemLevel.WOPISrcDomain;
            WOPIDiscoveryUrl = LogicContext.Settings.VaultLevel.WOPIDiscoveryURI;

            // GetSection can return null, and then the web.config timeout stays 0.
            var sessionsection = (SessionStateSection)ConfigurationManager.GetSection("system.web/sessionState");
            if (sessionsection != null)
                SessionTimeOutFromWebConfig = (int)sessionsection.Timeout.TotalMinutes;

            if (LogicContext.Options != null)
                SessionTimeOutFromRegistry = LogicContext.Options.SessionTimeout;

            CanSaveViewSettings = LogicContext.Settings.controls.CanSaveViewSettings ;
            ShowLogOut = LogicContext.Settings.TaskPane.ShowLogout;
            ShowContextMenu = LogicContext.Settings.controls.ShowContextMenu;

            LayOut = ReadSettings("LayOut", LayOut);
            TopMenu = ReadSettings("Topmenu", TopMenu);
            ShowBreadCrumb = ReadSettings("Breadcrumb", ShowBreadCrumb);

            // Applet is requested only if it's configured in systemite, it's true and license permits modifications.
            if (LogicContext.Vault != null && LogicContext.Vault.SessionInfo.LicenseAllowsModifications)
                ShowApplet = !String.IsNullOrWhiteSpace(Request.QueryString["Applet"]) ? ReadSettings("Applet",ShowApplet) : LogicContext.Settings.VaultLevel.EnableApplet;

            // These three have no settings default; they stay true unless the query string names
            // them, e.g. Searchpane=false hides the search pane and makes Listing choose layout 6.
            ShowProperties = ReadSettings("Metadatacard", ShowProperties);
            ShowTaskPane = ReadSettings("Taskpane", ShowTaskPane);
            ShowSearchPane = ReadSettings("Searchpane", ShowSearchPane);

            EnableShare = LogicContext.Settings.VaultLevel.EnableShare;
            AllowSharingLatest = LogicContext.Settings.VaultLevel.AllowSharingLatest;
            DefaultShareExpireIn = LogicContext.Settings.VaultLevel.DefaultShareExpireIn;
            CanShowCookiePolicy = LogicContext.Settings.SystemLevel.CanShowCookiePolicy;
        }

        /// <summary>
        /// True only when the logged-in account's server roles include the system administrator
        /// flag; when no one is logged in, or on any exception, it returns false.
        /// </summary>
        protected bool IsSystemAdministrator()
        {
            try
            {
                // The mask keeps only the administrator flag, so other roles held alongside it do
                // not change the result.
                if (LogicContext.Vault != null)
                    return ((LogicContext.CyviRelApplication.LoginAccountOperations.GetLoginAccount(LogicContext.Vault.SessionInfo.AccountName).ServerRoles & CyviRelAPI.MFLoginServerRole.MFLoginServerRoleSystemAdministrator) == CyviRelAPI.MFLoginServerRole.MFLoginServerRoleSystemAdministrator);
                else // User is not logged in.
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
