namespace MivaLia
{
    using System;
    using System.Web.Caching;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Security;
    using System.Net;
    using System.Net.Sockets;
    using System.ComponentModel;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Threading;
    using CyviRel.Web.Service.Extension;
    using CyviRel.AuthenticationProviders;

    /// <summary>
    /// Описание класса LogicContext
    /// Контроллер слоя бизнес-функций для веб-сервиса.
    /// </summary>
    public class LogicContext : IDisposable, ILogicContext
    {
        private static readonly string scimScope = @"Windows:<provisioning>:scim:";

        private static readonly string scimConfName = @"AAD.SCIM";

        /// <summary>
        /// ThreadStatic keeps one value per thread, and the initializer runs for only one thread.
        /// Acquire therefore resets it on every request, because pool threads are reused.
        /// GetAuthenticationFromToken sets it, and LogIn reads it to choose the settings passed to
        /// the basic connection.
        /// </summary>
        [ThreadStatic]
        private static bool isEmbedAuthentication = false;

        public static LogicContext Acquire(System.Web.HttpContext context)
        {
            isEmbedAuthentication = false;
            // The sources are tried in a fixed order: explicit token, then username and password,
            // then SCIM bearer, then generic bearer. The SCIM check must stay ahead of the generic
            // one, because both accept any "bearer" Authorization header. A token that fails to
            // decode throws here rather than falling through to the next source.
            CyviRel.Web.Service.Structs.Input.Authentication auth = GetAuthenticationFromToken(context)
                ?? GetAuthenticationFromRequest(context)
                ?? GetScimAuthorizationFromToken(context)
                ?? GetAuthorizationFromToken(context);

            if (auth == null)
            {
                return new LogicContext(context);
            }
            // The vault GUID is wrapped in braces before the cache key is built, so "abc", "{abc"
            // and "{abc}" all map to the same key, "{abc}".
            if (!string.IsNullOrEmpty(auth.VaultGuid))
            {
                if (auth.VaultGuid[0] != '{')
                {
                    auth.VaultGuid = "{" + auth.VaultGuid;
                }
                if (auth.VaultGuid[auth.VaultGuid.Length - 1] != '}')
                {
                    auth.VaultGuid = auth.VaultGuid + "}";
                }
            }
            // For SSO the username becomes the Windows account SID, so the cache key is per
            // Windows user. This throws unless the site uses Windows authentication.
            if (auth.authenticationType == CyviRel.Web.Service.Structs.Input.Authentication.AuthType.SSO)
            {
                // WindowsIdentity is only supported when the underlying auth uses windows authentication.
                var windowsUserIdentity = System.Web.HttpContext.Current.User.Identity as WindowsIdentity;
                if (windowsUserIdentity == null || windowsUserIdentity.User == null)
                {
                    throw new PRIVITOR.AuthenticationFailedException();
                }
                auth.Username = windowsUserIdentity.User.Value;
            }
            string SessionCacheKey = GetSessionCacheKey(auth, context);
            // GlobalSessionLock is held across lookup, login and insert, so two requests with the
            // same credentials cannot both log in and both insert. The constructor takes the same
            // lock again, which works because Monitor locks are reentrant on the owning thread.
            lock (PRIVITOR.Utils.PRIVITORSession.GlobalSessionLock)
            {
                var SessionFromCache = context.Cache.Get(SessionCacheKey);
                if (SessionFromCache != null)
                {
                    var context_ = new LogicContext(context, (PRIVITOR.Utils.PRIVITORSession)SessionFromCache);
                    context_.SessionCacheKey = SessionCacheKey;
                    // A request without a session ID gets a read-only session.
                    context_.ReadOnlySession = auth.SessionID == null;
                    context_.ReadOnly = auth.ReadOnly;
                    return context_;
                }
                var session = new PRIVITOR.Utils.PRIVITORSession();
                var result = new LogicContext(context, session);
                try
                {
                    // A login failure propagates and nothing is put in the cache.
                    result.LogIn(auth);
                }
                catch (Exception)
                {
                    throw;
                }
                result.AuthenticationToken = auth;
                try
                {
                    if (!string.IsNullOrEmpty(auth.VaultGuid))
                    {
                        result.LogInToVault(auth.VaultGuid);
                        isEmbedAuthentication = false;
                        if (result.Vault != null)
                        {
                            // The vault is kept in the session so SessionRemovedCallback can log
                            // it out when the cache entry expires.
                            session["Vault"] = result.Vault;
                        }
                    }
                }
                catch 
                {
                    // If entering the vault throws, the logged-in context is returned as it
                    // stands. The session is not cached, and SessionCacheKey and the read-only
                    // flags are not assigned.
                    return result;
                }
                Int32 iSessionExpirationInMinutes = 0;
                if (context != null && context.Session != null)
                {
                    iSessionExpirationInMinutes = context.Session.Timeout;
                }
                // This is a sliding expiration equal to the ASP.NET session timeout. With 20
                // minutes, the entry lives until 20 minutes pass without access, then the callback
                // logs the vault out.
                if (iSessionExpirationInMinutes > 0)
                {
                    context.Cache.Insert(SessionCacheKey,
                    session,
                    null, //cache Dependencies
                    Cache.NoAbsoluteExpiration,
                    new TimeSpan(0, iSessionExpirationInMinutes, 0),
                    CacheItemPriority.High,
                    new CacheItemRemovedCallback(SessionRemovedCallback));
                }
                else
                {
                    // The indexer inserts with no expiration and no removal callback, so
                    // SessionRemovedCallback never runs for this entry.
                    context.Cache[SessionCacheKey] = session;
                }
                result.SessionCacheKey = SessionCacheKey;
                result.ReadOnlySession = auth.SessionID == null;
                result.ReadOnly = auth.ReadOnly;
                return result;
            }
        }

        /// <summary>
        /// Acquires a session cache key based on the authentication and context.
        /// </summary>
        /// <param name="auth">The authentication.</param>
        /// <param name="context">The context.</param>
        public static string GetSessionCacheKey(CyviRel.Web.Service.Structs.Input.Authentication auth, HttpContext context)
        {
            var url = context.Request.Url.Authority + context.Request.ApplicationPath;
            // The key includes every credential field, the token data, the host authority and the
            // application path. Different credentials, or another application on the same host,
            // get a separate cached session. Any change in any field means a new login. Null
            // fields format as empty text.
            string str = String.Format("Session:u={0}&p={1}&d={2}&t={3}&v={4}&c={5}&url={6}&e={7}&m={8}&id={9}&pc={10}&token={11}&baseUrl={12}",
                 auth.Username,
                 auth.Password,
                 auth.Domain,
                 auth.AuthenticationType,
                 auth.VaultGuid,
                 auth.ComputerName,
                 auth.URL,
                 auth.Expiration,
                 auth.Method,
                 auth.SessionID,
                 auth.Plugin,
                 auth.AuthenticationData,
                 PRIVITOR.Utils.Helper.UrlEncode(url));
            return str;
        }

        /// <summary>
        /// Attempts setting authentication from HTTP request parameters.
        /// </summary>
        /// <param name="context">HTTP context.</param>
        /// <returns>Authentication or <c>null</c>.</returns>
        private static CyviRel.Web.Service.Structs.Input.Authentication GetAuthenticationFromRequest(System.Web.HttpContext context)
        {
            string username = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Username", "username"),
               password = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Password", "password");
            // Username must be non-empty. The password must be present but may be empty.
            if (String.IsNullOrEmpty(username) || password == null)
            {
                // Both `username` and `password` are required
                return null;
            }
            var result = new CyviRel.Web.Service.Structs.Input.Authentication { Username = username, Password = password };
            bool winUser;
            // When windowsUser parses as a boolean, AuthenticationType is left unset and the
            // domain is read only for true. Otherwise authType applies, and unknown values are
            // ignored silently.
            if (Boolean.TryParse(PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-WindowsUser", "windowsUser"), out winUser))
            {
                result.WindowsUser = winUser; // backwards-compatibility only available if explicitly specified
                if (result.WindowsUser == true)
                {
                    result.Domain = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Domain", "domain");
                }
            }
            else
            {
                string authType = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-AuthType", "authType") ?? "automatic";
                if ((new string[] { "cyvirel", "windows", "sso", "automatic" }).Contains(authType.ToLower()))
                {
                    result.AuthenticationType = authType.ToLower();
                }
            }
            result.VaultGuid = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Vault", "vault");
            result.ComputerName = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-ComputerName", "computername");
            result.SessionID = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-SessionID", "sessionID");
            return result;
        }

        /// <summary>
        /// Attempts setting authentication from authentication token.
        /// </summary>
        /// <param name="context">HTTP context.</param>
        /// <returns>Authentication or <c>null</c>.</returns>
        private static CyviRel.Web.Service.Structs.Input.Authentication GetAuthenticationFromToken(System.Web.HttpContext context)
        {
            string token = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Authentication", "auth");
            if (String.IsNullOrEmpty(token))
            {
                return null;
            }
            try
            {
                // The flag is set before decoding, which marks this request as token-based for
                // LogIn.
                isEmbedAuthentication = true;
                CyviRel.Web.Service.Structs.Input.Authentication result = CyviRel.Web.Service.Structs.Input.Authentication.Decode(token);
                // The token's own vault wins. Request parameters fill it in only when it is
                // missing, and override computer name and session ID only when they are non-empty.
                if (String.IsNullOrEmpty(result.VaultGuid))
                {
                    result.VaultGuid = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Vault", "vault");
                }
                string computerName = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-ComputerName", "computername"), sessionID = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-SessionID", "sessionID");
                if (!String.IsNullOrEmpty(computerName))
                {
                    result.ComputerName = computerName;
                }
                if (!String.IsNullOrEmpty(sessionID))
                {
                    result.SessionID = sessionID;
                }
                return result;
            }
            catch (Exception e)
            {
                // Any failure, including a malformed token, becomes Forbidden instead of letting a
                // later source be tried.
                throw new PRIVITOR.ForbiddenException(CyviRel.Web.Service.I18n.GetString("Login.ErrorTokenBasedAuthenticationFailed"), e);
            }
        }


        private static CyviRel.Web.Service.Structs.Input.Authentication GetScimAuthorizationFromToken(System.Web.HttpContext context)
        {
            try
            {
                CyviRel.Web.Service.Structs.Input.Authentication result = null;
                // The path test is case-sensitive, while the "bearer" test is not.
                if (context.Request.Url.AbsolutePath.StartsWith("/REST/scim/") &&
                    !string.IsNullOrEmpty(context.Request.Headers["Authorization"]) &&
                    context.Request.Headers["Authorization"].StartsWith("bearer", StringComparison.InvariantCultureIgnoreCase))
                {
                    result = new CyviRel.Web.Service.Structs.Input.Authentication();
                    result.AuthenticationType = "Scim";
                    result.Plugin = scimConfName;
                    string accessToken = context.Request.Headers["Authorization"];
                    // The prefix is stripped only when followed by a space. "Bearer abc" yields
                    // "abc", and 7 is the length of "Bearer ". A header such as "bearerabc" is
                    // passed through whole.
                    if (accessToken.StartsWith("Bearer ", StringComparison.InvariantCultureIgnoreCase)) accessToken = accessToken.Substring(7);
                    result.AuthenticationData = accessToken;
                }
                return result;
            }
            catch 
            {
                throw new System.UnauthorizedAccessException();
            }
        }

        private static CyviRel.Web.Service.Structs.Input.Authentication GetAuthorizationFromToken(System.Web.HttpContext context)
        {
            try
            {
                CyviRel.Web.Service.Structs.Input.Authentication result = null;
                if (!string.IsNullOrEmpty(context.Request.Headers["Authorization"]) && 
                    context.Request.Headers["Authorization"].StartsWith("bearer", StringComparison.InvariantCultureIgnoreCase))
                {
                    var plugins = CyviRel.Web.Service.Context.PluginCollection.Acquire(context, new Options(null));
                    string pluginName = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-AuthConfig", "authconfig");
                    // Without an explicit plugin name, the first plugin whose "Protocol" setting
                    // matches exactly is chosen, defaulting to "OAuth 2.0". If none matches, the
                    // method returns null and Acquire gives an unauthenticated context.
                    if (String.IsNullOrEmpty(pluginName)) 
                    {
                        string protocol = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Protocol", "protocol");
                        if (String.IsNullOrEmpty(protocol))
                        {
                            protocol = "OAuth 2.0";
                        }
                        
                        var plugin = plugins.Values.FirstOrDefault(p => p.Configuration.GetValueOrDefault("Protocol", "") == protocol);
                        
                        if (plugin != null) 
                        {
                            pluginName = plugin.PluginInfo.Name;
                        }

                    }
                    if (!String.IsNullOrEmpty(pluginName))
                    {
                        result = new CyviRel.Web.Service.Structs.Input.Authentication();
                        result.AuthenticationType = "Plugin";
                        result.Plugin = pluginName;
                        result.VaultGuid = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-Vault", "vault");
                        result.ComputerName = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-ComputerName", "computername");
                        result.SessionID = PRIVITOR.Utils.Helper.GetRequestParameter(context, "X-SessionID", "sessionID");
                        string accessToken = context.Request.Headers["Authorization"];
                        if (accessToken.StartsWith("Bearer ", StringComparison.InvariantCultureIgnoreCase)) accessToken = accessToken.Substring(7);
                        result.AuthenticationData = accessToken;
                    }
                }
                return result;
            }
            catch 
            {
                throw new System.UnauthorizedAccessException();
            }
        }

        private static string[] persistedPropertyKeys = { "timezoneOffset" };

        /// <summary>
        /// Конструктор для конкретного обращения
        /// считывает параметры приложения и сессии из соответствующих кешей
        /// </summary>
        /// <param name="context"></param>
        private LogicContext(System.Web.HttpContext context)
            : this(context, (PRIVITOR.Utils.PRIVITORSession)null)
        {
        }

        private LogicContext(System.Web.HttpContext context, PRIVITOR.Utils.PRIVITORSession session)
        {
            HttpContext = context;
            m_Application = context.Application;
            m_Session = session;

            // This checks the current request's ASP.NET session, not the context argument. With no
            // ASP.NET session, the passed session is used as is and InitSession is skipped.
            if (System.Web.HttpContext.Current.Session != null)
            {
                // If there is no underlying session, surely there is no need for the Session to be there
                if (m_Session == null)
                {
                    lock (PRIVITOR.Utils.PRIVITORSession.GlobalSessionLock)
                    {
                        // Contexts without credentials share one default session, stored in the
                        // ASP.NET session and marked IsDefaultContext.
                        m_Session = (PRIVITOR.Utils.PRIVITORSession)System.Web.HttpContext.Current.Session["defaultSession"];
                        if (m_Session == null)
                        {
                            m_Session = new PRIVITOR.Utils.PRIVITORSession();
                            m_Session["IsDefaultContext"] = true;
                            System.Web.HttpContext.Current.Session["defaultSession"] = m_Session;
                        }
                    }
                }
                InitSession();
            }
        }

        public static void SessionRemovedCallback(string key, object value,
        CacheItemRemovedReason reason)
        {
            var session = value as PRIVITOR.Utils.PRIVITORSession;
            if (session != null)
            {
                // Only expiry logs the vault out. Removals for any other reason leave it logged
                // in. A failed cast leaves vault null.
                if (reason == CacheItemRemovedReason.Expired)
                {
                    CyviRelAPI.Vault vault = null;
                    try
                    {
                        vault = (CyviRelAPI.Vault)session["Vault"];
                    }
                    catch (Exception)
                    {
                    }
                    if (vault != null)
                    {
                        if (vault.LoggedIn)
                        {
                            vault.LogOutSilent();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Инициализация сессии
        /// </summary>
        /// <remarks>Требуется писать не напрямую без создания блокировки на WriteLock</remarks>
        public void InitSession()
        {
            // Quick check outside the write lock for efficiency
            if ((bool)Session.GetOrAdd("isInitialized", _ => false))
            {
                return;
            }
            var returnLock = AcquireWriterLock();
            try
            {
                // Recheck the variable once the write lock has been acquired. There is a chance that another
                // LogicContext has acquired the write lock (e.g. during SSO login)
                if ((bool)Session.GetOrAdd("isInitialized", _ => false))
                {
                    return;
                }
                // Allow writes despite this being a read-lock
                bool isReadOnlySession = ReadOnlySession;
                // Writes must be allowed while defaults are loaded. The previous read-only state
                // is restored inside the registry lock.
                ReadOnlySession = false;
                // Make a lock object that cannot clash with another Session
                var registryLock = new object();
                // Each session gets its own lock object, so sessions never block each other while
                // reading the registry.
                Session["RegistryLock"] = registryLock;
                // Keep lock while the registry is being read
                lock (registryLock)
                {
                    LoadDefaultSessionSettings();
                    Session["isInitialized"] = true;
                    ReadOnlySession = isReadOnlySession;
                }
            }
            finally
            {
                returnLock();
            }
        }

        /// <summary>
        /// Determines whether Windows users (as opposed to CyviRel users) should be given precedence when logging in.
        /// </summary>
        /// <param name="auth">The authentication information.</param>
        /// <returns>The authentication types in the order in which they should be tried.</returns>
        public List<CyviRelAPI.MFAuthType> GetAuthTypePriority(CyviRel.Web.Service.Structs.Input.Authentication auth)
        {
            List<CyviRelAPI.MFAuthType> authTypePriority = new List<CyviRelAPI.MFAuthType>();
            // Automatic mode tries a CyviRel user first, then a Windows user. It reverses that
            // order when the login mode setting is on or the username looks like a Windows name.
            // Every other type gets a single entry: Windows only for Windows, CyviRel otherwise.
            if (auth.authenticationType == CyviRel.Web.Service.Structs.Input.Authentication.AuthType.Automatic)
            {
                // Consider as Windows only if explicitly specified so or when `username` appears to be a Windows username.
                authTypePriority.Add(CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser);
                authTypePriority.Add(CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser);
                if (Settings.SystemLevel.LoginMode || auth.IsWindowsUsername)
                {
                    authTypePriority.Reverse();
                }
            }
            else
            {
                authTypePriority.Add(auth.authenticationType == CyviRel.Web.Service.Structs.Input.Authentication.AuthType.Windows
                    ? CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser
                    : CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser);
            }
            return authTypePriority;
        }

        /// <summary>
        /// Установка подключения к арбитражному серверу
        /// </summary>
        /// <param name="auth">Структура для хранения полей, необходимых для авторизации на сервере</param>
        public CyviRelAPI.MFServerConnection LogIn(CyviRel.Web.Service.Structs.Input.Authentication auth) // http://msdn.microsoft.com/en-us/library/ms177522(v=vs.100).aspx#Web_Application_Request_Flow
        {
            // Try to use the hostname of this request if available
            string computerName = HttpContext.Current.Request.Url.Authority;
            // A SCIM request with an empty token skips this branch and ends up in the basic
            // connection below.
            if (auth.authenticationType == CyviRel.Web.Service.Structs.Input.Authentication.AuthType.Scim && !string.IsNullOrEmpty(auth.AuthenticationData))
            {
                auth.VaultGuid = PRIVITOR.Utils.Helper.GetVaultByURI(this, HttpContext.Current.Request);
                // The GUID is wrapped only when the leading brace is missing, so "abc" becomes
                // "{abc}".
                if (!string.IsNullOrEmpty(auth.VaultGuid) && auth.VaultGuid[0] != '{')
                {
                    auth.VaultGuid = "{" + auth.VaultGuid + "}";
                }
                var plugin = new CyviRelAPI.PluginInfoClass();
                plugin.Name = auth.Plugin;
                plugin.Configuration = new CyviRelAPI.NamedValuesClass();
                plugin.ConfigurationSource = new CyviRelAPI.NamedValuesClass();
                plugin.ConfigurationSource[@"Scope"] = scimScope;
                plugin.ConfigurationSource[@"VaultGUID"] = auth.VaultGuid; 

                string endpoint = this.Options.Endpoint;
                var pluginInstance = new CyviRel.Web.Service.Context.PluginInstance(plugin, null, endpoint);


                CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();

                CyviRelAPI.NamedValues values = new CyviRelAPI.NamedValuesClass();
                values["Token"] = auth.AuthenticationData;

                // Splitting on ':' gives "Windows", "<provisioning>", "scim" and "". Index 2 is
                // "scim" and index 1 is "<provisioning>".
                var param = scimScope.Split(':');
                app.GetAuthenticationPluginInformationEx(param.Length > 2 ? param[2] : "", param[1], auth.VaultGuid, "", CyviRelAPI.MFLoginAccountType.MFLoginAccountTypeCyviRel);
                app.ConnectWithAuthenticationDataEx4(
                    plugin,
                    values,
                    "",
                    null,
                    this.Options.ProtocolSequence,
                    this.Options.Server,
                    this.Options.Endpoint,
                    false,
                    "",
                    false,      // We have CyviRel 9.0 at least, hence no need for backwards compatibility options.
                    computerName,
                    System.Globalization.CultureInfo.CurrentUICulture.Name,
                    PRIVITOR.Utils.Helper.IMLCompatibility
                    );
                var scimConnection = new CyviRel.Web.Service.Context.Connection.PluginConnection(app, this.Options, pluginInstance.PluginInfo, "", values);
                SetConnection(scimConnection);
                // 0 is converted to the enum type. Acquire ignores the return value.
                return 0;
            }
            // Every type other than SSO and Plugin, including Automatic, CyviRel, Windows and
            // token-free SCIM, uses the basic connection.
            if (auth.authenticationType != CyviRel.Web.Service.Structs.Input.Authentication.AuthType.SSO && auth.authenticationType != CyviRel.Web.Service.Structs.Input.Authentication.AuthType.Plugin)
            {
                var connection = new CyviRel.Web.Service.Context.Connection.BasicConnection(computerName, this.Options);
                CyviRelAPI.MFServerConnection result = connection.Connect(auth, isEmbedAuthentication ? EmbedAuthenticationSettings(auth).SystemLevel : Settings.SystemLevel, true);
                SetConnection(connection);
                return result;
            }
            if (auth.authenticationType == CyviRel.Web.Service.Structs.Input.Authentication.AuthType.Plugin &&
                !string.IsNullOrEmpty(auth.AuthenticationData))
            {
                var plugins = CyviRel.Web.Service.Context.PluginCollection.Acquire(this);
                CyviRel.Web.Service.Context.PluginInstance pluginInstance;
                CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();
                StringDictionary parameters = new StringDictionary();
                var values = new CyviRelAPI.NamedValuesClass();

                // A configured plugin receives the token under "Token". An unknown plugin name has
                // its data parsed as "key=value;key=value" pairs instead.
                if (plugins.ContainsKey(auth.Plugin))
                {
                    pluginInstance = plugins[auth.Plugin];
                    parameters.Add("Token", auth.AuthenticationData);
                    for (int i = 0; i < parameters.Keys.Count; i++)
                    {
                        string key = parameters.Keys[i];
                        values[key] = parameters[key];
                    }
                }
                else 
                {
                    var plugin = new CyviRelAPI.PluginInfoClass();
                    plugin.Name = auth.Plugin;
                    plugin.Configuration = new CyviRelAPI.NamedValuesClass();
                    plugin.ConfigurationSource = new CyviRelAPI.NamedValuesClass();
                    pluginInstance = new CyviRel.Web.Service.Context.PluginInstance(plugin, null, this.Options.Endpoint);
                    foreach (var pair in auth.AuthenticationData.Split(';')) {
                        if (pair.Length > 0) 
                        {
                            var keyValue = pair.Split('=');
                            // Pairs without exactly one '=' are dropped. "a=1;;b=2" gives a and b,
                            // while "c=x=" is skipped.
                            if (keyValue.Length == 2)
                            {
                                values[keyValue[0]] = keyValue[1];
                            }
                        }
                    }
                }
                var additionalInfo = PRIVITOR.Utils.Helper.GetAdditionalInfoAsJSON();
                

                app.ConnectWithAuthenticationDataEx5(
                    pluginInstance.PluginInfo,
                    values,
                    "",
                    null,
                    this.Options.ProtocolSequence,
                    this.Options.Server,
                    this.Options.Endpoint,
                    false,
                    "",
                    false,      // We have CyviRel 9.0 at least, hence no need for backwards compatibility options.
                    computerName,
                    System.Globalization.CultureInfo.CurrentUICulture.Name,
                    additionalInfo,
                    PRIVITOR.Utils.Helper.IMLCompatibility
                    );
                var pluginConnection = new CyviRel.Web.Service.Context.Connection.PluginConnection(app, this.Options, pluginInstance.PluginInfo, "", values);
                SetConnection(pluginConnection);

                return 0;
            }

            // SSO without a plugin connects as the Windows user. SSO with a plugin, or Plugin with
            // empty data, throws NotImplementedException.
            if (String.IsNullOrEmpty(auth.Plugin))
            {
                var connection = new CyviRel.Web.Service.Context.Connection.WindowsConnection(computerName, this.Options);
                CyviRelAPI.MFServerConnection result = connection.Connect(auth);
                SetConnection(connection);
                return result;
            }
            throw new NotImplementedException();
        }

        public void SetConnection(CyviRel.Web.Service.Context.Connection.IConnection connection)
        {
            // UsedPlugin is recorded only for plugin connections. LogOut later uses it to find a
            // logout endpoint.
            if (connection != null && connection is CyviRel.Web.Service.Context.Connection.PluginConnection)
            {
                var pluginConnection = (CyviRel.Web.Service.Context.Connection.PluginConnection)connection;
                UsedPlugin = pluginConnection.Plugin;
            }
            else
            {
                UsedPlugin = null;
            }

            // The previous connection's vaults are logged out and the connection is disconnected
            // before it is replaced. LogOut(false) also clears GUID-keyed session entries and
            // SessionMaintainer items.
            LogOut(false);
            Connection = connection;
        }

        protected string ComputerName { get; set; }

        /// <summary>
        /// Log in to specified vault and release CyviRelAPI.Vault
        /// </summary>
        /// <param name="guid">vault guid to log in to</param>
        public void LogInToVault(string guid)
        {
            //Вход в хранилище на арбитражном сервере
            Connection.GetActiveVault(guid);
            if (Vault != null)
            {
                // If this user has not yet registered a locking object in this application, do so now.
                // This happens only when making the first connection in each login.
                object lockObject = new object();
                // One lock object per user ID is registered in application state, only the first
                // time. VaultUserRegistryLock reads it back.
                int currentLoggedInUserID = Vault.CurrentLoggedInUserID;
                if (Application[currentLoggedInUserID.ToString()] == null)
                {
                    Application[currentLoggedInUserID.ToString()] = lockObject;
                }
            }
        }

        /// <summary>
        /// Basic LogOut
        /// </summary>
        /// <param name="resetSession">Determines whether all HTTP session-specific variables should also be cleared</param>
        public void LogOut(bool resetSession)
        {
            bool redirectToLogoutEndpoint = false;
            // The logout endpoint is looked up before disconnecting, because it needs the current
            // connection and UsedPlugin.
            if (resetSession)
            {
                // Advanced CyviRel login from another IDP provider, need to check if there is another login endpoint to be used 
                // If there is - disable session abandon and cookie cleanup, so certain logout routine can be continued
                var pluginConnection = Connection as CyviRel.Web.Service.Context.Connection.PluginConnection;
                if (pluginConnection != null && UsedPlugin != null)
                {
                    CyviRel.Web.Service.Context.PluginInstance plugin;
                    if (Plugins.TryGetValue(UsedPlugin.Name, out plugin) && plugin != null)
                    {
                        var endpoint = plugin.Plugin.GetLogoutEndpoint(plugin.Configuration, plugin.Endpoint);
                        if (!string.IsNullOrEmpty(endpoint))
                        {
                            redirectToLogoutEndpoint = true;
                        }
                    }
                }
            }

            if (IsLoggedOnToVault && Vault.LoggedIn) 
            { 

                var activeVaults = Connection.GetAllActiveVaults();

                foreach (var activeVault in activeVaults)
                {
                    CyviRelAPI.Vault vault = activeVault.Value;
                    if (vault != null && vault.LoggedIn)
                    {
                        vault.LogOutSilent();
                    }
                }
                activeVaults.Clear();
            }
            if (IsLoggedOnToApplication) 
            { 
                CyviRelApplication.Disconnect();
            }

            // Iterating backwards keeps the remaining indexes valid while entries are removed.
            // Keys that parse as GUIDs, with or without braces, are removed from both session and
            // application state.
            for (int i = System.Web.HttpContext.Current.Session.Contents.Count - 1; i >= 0; --i) 
            { 
                var key = System.Web.HttpContext.Current.Session.Contents.Keys[i].ToString();
                Guid guid;
                if (Guid.TryParse(key, out guid))
                {
                    System.Web.HttpContext.Current.Session.Contents.Remove(key);
                    HttpContext.Application.Remove(key);
                }
            }

            var returnLock = AcquireWriterLock();
            try
            {
                bool isReadOnlySession = ReadOnlySession;
                // Writes are allowed temporarily so the connection can be cleared even on a
                // read-only session.
                ReadOnlySession = false;

                Connection = null;
                SessionMaintainer.ClearItems();

                if (resetSession)
                {
                    Options.SetSessionValueNull("IsPasswordChangeAllowed");
                                        
                    // When a plugin logout endpoint exists, the session and cookie are kept so
                    // that logout flow can continue.
                    if (!redirectToLogoutEndpoint)
                    {
                        Session.Clear();
                        HttpContext.Session.Abandon();
                        // Abandoning the ASP session doesn't cause new session cookie ASP.NET_SessionId to be issued until next request. Clear the session cookie manually to force a new one to be issued.
                        System.Web.HttpContext.Current.Response.Cookies.Add(new HttpCookie("ASP.NET_SessionId", ""));
                    }
                }

                ReadOnlySession = isReadOnlySession;
            }
            finally
            {
                returnLock(); 
            }
        }

        /// <summary>
        /// Записывает ключ авторизации, сформированный при входе в хранилище
        /// </summary>
        /// <param name="key">Ключ</param>
        public void SetFileTransferMACKey(byte[] key) 
        { 
            Session["FileTransferMACKey"] = key; 
        }


        public HMAC GetFileTransferMACCipher()
        {
            // Callers need a vault login and a non-empty key from SetFileTransferMACKey. Each call
            // returns a new HMAC that the caller owns.
            if (!IsLoggedOnToVault)
            {
                throw new SystemException();
            }
            else
            {
                byte[] key = (byte[])Session["FileTransferMACKey"];
                if (key == null || key.Length == 0) 
                { 
                    throw new SystemException("Invalid file transfer key."); 
                }
                return new HMACSHA256(key);
            }
        }

        /// <summary>
        /// Применяет настройки по умолчанию для нового юзерконтекста
        /// </summary>
        public void LoadDefaultSessionSettings()
        {
            var session = m_Session;
            //clear session state
            AuthenticationToken = null;
            Connection = null;

            //set session timeout
            if (Options.SessionTimeout > 0)
            {
                System.Web.HttpContext.Current.Session.Timeout = Options.SessionTimeout;
            }

            _ = Options.AutoLoginWindowsUser;
            // RWS 2013.2 Beta relies on this value always being set, so if it's not explicitly defined as a Server string, use the default, which is Yes (for backwards compatibility with 1.2.4 and older).
            _ = Options.IsWindowsLoginAllowed;

            Options.AssociateVaultIDsAndGUIDs();
         

            // The title is the resource string followed by the application version.
            session["szTitle"] = PRIVITOR.Utils.Helper.LoadResourceString(0, 30000, false) + " " + Application["Version"];
            session["bConfirmBeforeOpenFileIfCheckedOutToOtherUser"] = false;
        }

        /// <summary>
        /// Upgrads the lock to write lock from already acquired read lock.
        /// </summary>
        private Action UpgradeToWriter()
        {
            // The read lock is released before the write lock is taken, so another writer can run
            // in between. Callers must recheck their state after acquiring, as InitSession does.
            // The returned action goes back to a read lock, so the caller still holds the read
            // lock afterwards.
            Session.Lock.ExitReadLock();
            Session.Lock.EnterWriteLock();
            return () =>
            {
                DowngradeToReader();
            };
        }

        /// <summary>
        /// Lock is back downgraded to read from write lock.
        /// </summary>
        private void DowngradeToReader()
        {
            Session.Lock.ExitWriteLock();
            Session.Lock.EnterReadLock();
        }

        /// <summary>
        /// Acquires the write lock. Attempts to detect if lock cannot be acquired due to already owning the read lock and upgrades the lock.
        /// </summary>
        public Action AcquireWriterLock()
        {
            // Nesting inside an existing write lock returns a no-op release, so an inner caller
            // never exits the outer holder's lock.
            if (Session.Lock.IsWriteLockHeld)
            {
                // Already have the write lock.
                return () =>
                {
                    // Nothing extra need to be done when releasing the lock
                };
            }
            else if (Session.Lock.IsReadLockHeld)
            {
                // UpgradeToWriter exits the lock releases the read-lock.
                return UpgradeToWriter();
            }
            else
            {
                Session.Lock.EnterWriteLock();

                return () =>
                {
                    Session.Lock.ExitWriteLock();
                };

            }
        }

        public Action AcquireReaderLock()
        {
            Session.Lock.EnterReadLock();
            return () =>
            {
                Session.Lock.ExitReadLock();
            };
        }

        /// <summary>
        /// Perform the specified action with Windows impersonation used to ensure the current user identity is that of the CyviRel session.
        /// Impersonates the current Windows user using ASP.NET default impersonation token (eg. "ASPNET"), and then assumes the user
        /// associated with this session instead.
        /// </summary>
        /// <param name="action">The action to perform</param>
        public void WithImpersonation(Action action)
        {
            // Impersonation happens only when the thread is not already impersonating, and
            // requires a Windows connection token. Any other connection throws.
            if (WindowsIdentity.GetCurrent().ImpersonationLevel == TokenImpersonationLevel.Anonymous || WindowsIdentity.GetCurrent().ImpersonationLevel == TokenImpersonationLevel.None)
            {
                if (Connection is CyviRel.Web.Service.Context.Connection.WindowsConnection)
                {
                    WindowsImpersonationContext wiCxt = null;
                    try
                    {
                        wiCxt = WindowsIdentity.Impersonate(((CyviRel.Web.Service.Context.Connection.WindowsConnection)Connection).Token);

                        action();
                    }
                    finally
                    {
                        wiCxt.Undo();
                    }
                }
                else
                {
                    throw new NotSupportedException("Impersonation isn't supported when without Windows authentication");
                }
            }
            else
            {
                action();
            }
        }
        /// <summary>
        /// Возвращает или устанавливает флаг сессии только для чтения
        /// </summary>
        /// <remarks>
        /// Используется чтобы избежать записей в хранилище блокировки
        /// если значение истина то блокировки не записываются в хранилище
        /// </remarks>
        public bool ReadOnlySession
        {
            get { return Session.IsReadOnly; }
            set { Session.IsReadOnly = value; }
        }

        /// <summary>
        /// Используется для уверенности что кроме чтения ничто в хранилище не пишется
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Options for the context, which should in turn match the request and user settings.
        /// </summary>
        Options m_optionsCache = null;
        public Options Options
        {
            // NOTE: this assumes the options aren't changed during the lifetime of this context object!
            get
            {
                // The options are created once per context and disposed in Dispose.
                if (m_optionsCache is null)
                {
                    m_optionsCache = new Options(this);
                }
                return m_optionsCache;
            }
        }




        /// <summary>
        /// Returns settings of the current vault or default settings if none.
        /// </summary>
        public Settings Settings
        {
            get
            {
                //Return vault settings if issue on vaults
                object settings = null;
                // Vault settings are cached in SessionMaintainer under the vault GUID, and written
                // there only when the session is not read-only. Without a vault login, a fresh
                // default Settings is built on every call. Reading Vault here can trigger a vault
                // login through X-Active-Vault.
                if (Vault != null && Vault.LoggedIn)
                {
                    settings = SessionMaintainer[Vault.GetGUID()];
                }

                //else create and return system settings
                if (settings == null) // i.e. user has not logged in
                {
                    if (Vault == null || !Vault.LoggedIn)
                    {
                        settings = new Settings();
                    }
                    else
                    {
                        settings = new Settings(this, Vault.GetGUID(), true);
                        if (!ReadOnlySession)
                        {
                            SessionMaintainer[Vault.GetGUID()] = settings;
                        }
                    }
                }
                return settings as Settings;
            }
        }

        private Settings EmbedAuthenticationSettings(CyviRel.Web.Service.Structs.Input.Authentication auth)
        {
            return new Settings(this, auth.VaultGuid, true);
        }

        /// <summary>
        /// It stores various session information related to vaults that could be lost when the session is discarded (config files do survive)
        /// </summary>
        public SessionMaintainer SessionMaintainer
        {
            get
            {
                // A new wrapper is created on every access.
                return new SessionMaintainer(this);
            }
        }

        /// <summary>
        /// true если осуществлен вход в одно из хранилищ на арбитражном сервере отличных от сервера A-Files администратора
        /// </summary>
        public bool IsLoggedOnToVault
        {
            get 
            { 
                return Vault != null; 
            }
        }

        /// <summary>
        /// Список хранилищ, запущенных на арбитражном сервере.
        /// </summary>
        public List<CyviRel.Web.Service.Structs.Vault> OnlineVaultList
        {
            get
            {
                return CyviRel.Web.Service.Structs.Vault.parseCollection(CyviRelApplication.GetOnlineVaults());
            }
        }

        /// <summary>
        /// true если осуществлен вход на арбитражный сервер
        /// </summary>
        public bool IsLoggedOnToApplication
        {
            get { return Connection != null && Connection.Application != null; }
        }

        /// <summary>
        /// Класс отвечающий за подключение
        /// </summary>
        public CyviRel.Web.Service.Context.Connection.IConnection Connection
        {
            get
            {
                return (CyviRel.Web.Service.Context.Connection.IConnection)Session["Connection"];
            }
            private set
            {
                Session["Connection"] = value;
            }
        }

        /// <summary>
        /// Get the currently active vault, using PRIVITOR switching or the active vault guid from the active connection
        /// </summary>
        public CyviRelAPI.Vault Vault
        {
            get
            {
                CyviRelAPI.Vault result = null;
                if (Connection != null)
                {
                    // An absent or unparsable X-Active-Vault falls back to the connection's vault.
                    // A valid GUID gains braces, and that vault is used.
                    string guid = PRIVITOR.Utils.Helper.GetRequestParameter(HttpContext, "X-Active-Vault", "active-vault");
                    Guid validGUID;
                    if (!Guid.TryParse(guid, out validGUID)) {
                        result = (Connection.Vault == null ? null : Connection.Vault);
                    }
                    else
                    { 
                        // Use the specified vault, logging in to it if required
                        if (!guid.StartsWith("{"))
                        {
                            guid = "{" + guid;
                        }
                        if (!guid.EndsWith("}"))
                        {
                            guid = guid + "}";
                        }
                        // Lookup failures are swallowed and leave the result null. A vault that is
                        // found but not logged in is logged into, then fetched again.
                        try
                        {
                            result = Connection.GetActiveVault(guid);
                        }
                        catch (Exception)
                        {
                        }
                        
                        if (result != null && !result.LoggedIn)
                        {
                            LogInToVault(guid);
                            result = Connection.GetActiveVault(guid);
                        }

                    
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Get current instance of CyviRelApplication
        /// </summary>
        public CyviRelAPI.CyviRelServerApplication CyviRelApplication
        {
            get
            {
                if (Connection != null)
                {
                    return Connection.Application;
                }
                return null;
            }
        }

        public bool? CanUseMobileSite
        {
            get
            {
                return (Session["canUseMobileSite"] as bool?);
            }
            set
            {
                Session["canUseMobileSite"] = value;
            }
        }

        /// <summary>
        /// Application level state.
        /// </summary>
        public HttpApplicationState Application { get { return m_Application; } }

        /// <summary>
        /// Session state.
        /// </summary>
        public PRIVITOR.Utils.PRIVITORSession Session { get { return m_Session; } }

        HttpApplicationState m_Application;

        PRIVITOR.Utils.PRIVITORSession m_Session;

        public HttpContext HttpContext { get; protected set; }

        public CyviRelAPI.PluginInfo UsedPlugin
        {
            get
            {
                return (CyviRelAPI.PluginInfo)Session["UsedPlugin"];
            }
            private set
            {
                Session["UsedPlugin"] = value;
            }
        }

        /// <summary>
        /// CyviRel authentication plugin.
        /// </summary>
        public CyviRel.Web.Service.Context.PluginCollection Plugins
        {
            get
            {
                return CyviRel.Web.Service.Context.PluginCollection.Acquire(this);
            }
        }

        public CyviRel.Web.Service.Structs.Input.Authentication AuthenticationToken
        {
            get
            {
                return (CyviRel.Web.Service.Structs.Input.Authentication)Session["AuthenticationToken"];
            }
            protected set
            {
                Session["AuthenticationToken"] = value;
            }
        }

        public CyviRel.Web.Service.Structs.Input.Authentication CurrentAuthenticationToken
        {
            get
            {
                if (Connection == null) return null;
                return Connection.AuthenticationToken;
            }
 
        }

        public bool IsDefaultContext
        {
            get
            {
                // This is true only for the shared default session made in the constructor.
                return ((Session["IsDefaultContext"] as bool?)) ?? false;
            }
        }

        /// <summary>
        /// Get the CyviRel Version from the HTTP application.
        /// This works when this object has been created from HTTP context.
        /// </summary>
        public string CyviRelVersion
        {
            get
            {
                return GetCyviRelVersion(Application);
            }
        }


        /// <summary>
        /// Get the CyviRel Version from the HTTP application.
        /// </summary>
        public static string GetCyviRelVersion(HttpApplicationState application)
        {
            // Get the CyviRel version from the HTTP application - this works when this object has been created from HTTP context
            return application["Version"] as string;
        }

        public object VaultUserRegistryLock
        {
            get
            {
                // This requires a logged-in vault. It returns the object LogInToVault stored under
                // the user ID string, or null if none was stored.
                return Application[Vault.SessionInfo.UserID.ToString()];
            }
        }

        public string SessionCacheKey { get; set; }

        public bool DebugMode
        {
            // Only "debug=true" in the query string enables it, compared case-insensitively.
            get { return (HttpContext.Request.QueryString["debug"] ?? "").Equals("true", StringComparison.InvariantCultureIgnoreCase); }
        }

        #region Securestring
        /// <summary>
        /// Sets a string as <see cref="System.Security.SecureString"/> to the session instance.
        /// </summary>
        /// <param name="str">The string to be converted to a secure string.</param>
        /// <param name="key">The session key for the secure string.</param>
        private void SetSecureStringToSession(string str, string key)
        {
            // The previous secure string is disposed before being replaced. A null string stores
            // null.
            System.Security.SecureString oldValue = Session[key] as System.Security.SecureString;
            if (oldValue != null)
            {
                oldValue.Dispose();
            }

            System.Security.SecureString value = null;
            if (str != null)
            {
                value = new System.Security.SecureString();
                foreach (char c in str.ToCharArray())
                {
                    value.AppendChar(c);
                }
                value.MakeReadOnly();
            }

            Session[key] = value;
        }
        /// <summary>
        /// Gets a secure string from the session.
        /// </summary>
        /// <param name="key">The session key of the secure string.</param>
        /// <returns>The string from session or <c>null</c> if doesn't exist.</returns>
        private string GetSecureStringFromSession(string key)
        {
            System.Security.SecureString secureString = Session[key] as System.Security.SecureString;
            if (secureString == null)
            {
                return null;
            }
            // The BSTR is freed in finally, so the unmanaged copy is released even if the
            // conversion throws.
            IntPtr bstr = Marshal.SecureStringToBSTR(secureString);
            try
            {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.FreeBSTR(bstr);
            }
        }
        #endregion Securestring

        public void Dispose()
        {
            if (m_optionsCache != null) m_optionsCache.Dispose();
        }
    }
}
