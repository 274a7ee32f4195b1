/*
 * Gates and prepares every request to the web application and keeps its shared state in
 * Application storage. At start it stores the configured version, reads the preshared-key settings
 * from the registry, adds an auto-login REST filter and tries to load the two report viewer
 * assemblies, which the AssemblyResolve handler later hands out from an in-memory map. Each
 * request must first pass the preshared-key check. Next, an access_token query value may swap the
 * session cookie, and unless a bypass applies, the anti-forgery cookie pair and CSRF token are
 * checked. Both are stored under session-id-prefixed Application keys, the validation flag being
 * set by the login page. Last, the UI culture is set. Outgoing headers get framing rules, errors
 * are logged and sent to the login page, and session end logs out a default session's connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Connector.Sessions;
using CyviRel.Web.Service.Connector.Objects;
using CyviRel.Web.Service.Context.Connection;
using CyviRel.Web.Service.Context.Login;
using CyviRel.Web.Service.Context.Objects;
using PRIVITOR.Utils;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Web.Routing;
using System.Web.SessionState;
using PRIVITOR;
using PRIVITOR.RestFilters;
using System.Web.Configuration;
using static MivaLia.Settings;
using Newtonsoft.Json.Linq;

namespace GARTANO
{
    public class Global : HttpApplication
	{
		private IContainer components;
        /// <summary>
        /// Keyed by simple assembly name, for example "Microsoft.ReportViewer.Common". It is filled
        /// by TryLoadingReportViewerAssemblies and read by CurrentDomain_AssemblyResolve. The
        /// resolve handler is bound to the instance that ran Application_Start, so that instance's
        /// map is the one consulted.
        /// </summary>
        private Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

		public Global()
		{
			InitializeComponent();
		}

		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new Container();
		}

		public override void Init()
		{
			base.Init();
		}

		protected void Session_Start(Object sender, EventArgs e)
		{
			// Helper.IsSecureURL decides whether the request counts as secure; only then is the
			// session cookie flagged Secure, so browsers send it over HTTPS only.
			if(Helper.IsSecureURL(HttpContext.Current.Request))
			{
				// Ensure HTTPS-only cookies.
				Response.Cookies["ASP.NET_SessionID"].Secure = true;
			}
		}

        public void Application_Start(Object sender, EventArgs e)
        {
            // Version must be stored first: I18n.MFVersion calls ToString on it and
            // TryLoadingReportViewerAssemblies uses it to find the install directory.
            Application["Version"] = WebConfigurationManager.AppSettings["MFVersion"];
            ReadPresharedKeySettings();
            I18n.MFVersion = Application["Version"].ToString();
			RestHandlerFactory.PrependFilter(new AutoLoginFilter());
			// Starts false so that any failed assembly load leaves it false; the loader sets it to
			// true only after both assemblies load.
			Application["ReportingLoaded"] = false;
            TryLoadingReportViewerAssemblies();
			// Registered after loading, so resolution requests for the report viewer names are
			// answered from the map that was just filled.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			var name = args.Name.Substring(0, args.Name.IndexOf(','));
			if(assemblies.ContainsKey(name))
			{
				return assemblies[name];
			}
			return null;
		}

        void NotifyBeginRequest(object sender, EventArgs e)
        {
            var ctx = System.Web.HttpContext.Current;

            var systemLevelSettings = new MivaLia.Settings.SystemLevelSettings();
            // Settings are reloaded on every request from the site-specific key, so a language
            // change takes effect without restarting the application.
            systemLevelSettings.SetKeyPath(Helper.GetSiteSpecificKey(MivaLia.LogicContext.GetCyviRelVersion(ctx.Application), ctx.Request));
            systemLevelSettings.Load(null, null);
            string systemlanguage = systemLevelSettings.Language;
            // "auto" in any letter case follows the browser's Accept-Language list; any other
            // value is used as a culture name, with user overrides of the machine culture ignored.
            if (systemlanguage.ToLower() != "auto")
            {
                var newCulture = new System.Globalization.CultureInfo(systemlanguage, false);
                System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
            }
            else
            {
                //Set the current UI Culture to the language set by user's parameters
                CyviRel.Web.Service.I18n.SetCurrentUICulture(ctx.Request.UserLanguages);
            }

            //.NET chooses TaiwanCalendar for traditional Chinese (zh-hant), and other non-Gregorian calendars for some cultures.
            //Default back to the Gregorian calendar whenever the culture offers it.
            var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            // Cached cultures are read-only, so the calendar can only be swapped on a writable
            // instance. The first Gregorian calendar among the optional ones wins; otherwise the
            // culture keeps its own default calendar.
            if (!cultureInfo.DateTimeFormat.IsReadOnly)
            {
                var gc = cultureInfo.OptionalCalendars.FirstOrDefault(c => c is System.Globalization.GregorianCalendar);
                cultureInfo.DateTimeFormat.Calendar =  gc ?? cultureInfo.Calendar;
            }
        }

        void NotifyEndRequest(object sender, EventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
        }

        public void Application_BeginRequest(Object sender, EventArgs e)
        {
            #region Block all requests if there is a key missing

            // Runs before any token or cookie handling, so a request without a valid key gets 403
            // and Response.End stops the rest of the pipeline.
            if (!IsPresharedKeyValid(HttpContext.Current))
            {
                Response.StatusCode = 403;
                Response.End();
                return;
            }

            #endregion

            bool bypassCSRFFilter = false;
            // Requests carrying a bearer Authorization header or an X-Authentication header skip
            // the CSRF checks. For example "Bearer xyz" lowercases to "bearer xyz" and matches.
            if ((!String.IsNullOrEmpty(HttpContext.Current.Request.Headers["Authorization"]) && HttpContext.Current.Request.Headers["Authorization"].ToLower().StartsWith("bearer"))
				|| !string.IsNullOrEmpty(HttpContext.Current.Request.Headers["X-Authentication"]))
            {
                bypassCSRFFilter = true;
            }

            string accessToken = HttpContext.Current.Request.QueryString["access_token"];
            if (accessToken != null)
            {
                // The token is a key into Application state whose value is a JSON string with a
                // "sessionID" field; an unknown token leaves the request untouched.
                var data = (string)HttpContext.Current.Application[accessToken];
                if (data != null)
                {
                    bypassCSRFFilter = true;
                    var json = JObject.Parse(data);
                    var sessionId = (string)json["sessionID"];
                    // BeginRequest runs before session state is acquired, so replacing the
                    // request's session cookie here makes the rest of the request use the session
                    // named in the JSON.
                    HttpContext.Current.Request.Cookies.Remove("ASP.NET_SessionId");

                    if (Helper.IsSecureURL(HttpContext.Current.Request))
                    {
                        HttpContext.Current.Request.Cookies.Add(new HttpCookie("ASP.NET_SessionId", sessionId) { Secure=true });
                    }
                    else
                    {
                        HttpContext.Current.Request.Cookies.Add(new HttpCookie("ASP.NET_SessionId", sessionId));
                    }

                    if (!string.IsNullOrEmpty(HttpContext.Current.Request.Headers["Authorization"]) && HttpContext.Current.Request.Headers["Authorization"].ToLower().StartsWith("bearer"))
                    {
                        HttpContext.Current.Request.Headers.RemoveHeader("Authorization");
                    }
                }
            }

			var url = HttpContext.Current.Request.Url.AbsolutePath;

			// Paths under /Authentication/ and the report viewer handler and page are exempt from
			// the anti-forgery and CSRF checks.
			if(url.StartsWith("/Authentication/", StringComparison.InvariantCultureIgnoreCase))
			{
				bypassCSRFFilter = true;
			}

			// Bypass the check if the request is towards the reportViewer path or if loading a web page:
			if(url.EndsWith("ReportViewerWebControl.axd", StringComparison.InvariantCultureIgnoreCase) 
				|| url.EndsWith("report.aspx", StringComparison.InvariantCultureIgnoreCase))
			{
				bypassCSRFFilter = true;
			}

            // Checks apply only to requests that carry a session cookie and have no bypass.
            if (Request.Cookies["ASP.NET_SessionId"] != null && !bypassCSRFFilter)
            {
                string existingSessionId = Request.Cookies["ASP.NET_SessionId"].Value;

                #region Web Application Firewall: Session Identifier == Application[AFT_Key]

                // See if the browser has Application["existingSessionId_AFT_KEY"]
                if (Application[existingSessionId + "AFT_KEY"] != null)
                {
                    // Application[sid + "AFT_KEY"] holds the name of a companion cookie and
                    // Application[sid + "AFT_Value"] its expected value. A missing or differing
                    // cookie removes the session cookie, so the request proceeds without that
                    // session.
                    string AFT_KEY = (string)Application[existingSessionId + "AFT_KEY"];
                    HttpCookie cookie = HttpContext.Current.Request.Cookies[AFT_KEY];

                    // If the current request message does not have the "-AFT_KEY(random)" cookie, destroy the "ASP.NET_SessionId" cookie
                    if (cookie == null)
                    {
                        Request.Cookies.Remove("ASP.NET_SessionId");
                    }

                    // If the cookie does not match Application["existingSessionId_AFT_Value"], destroy the "ASP.NET_SessionId" cookie
                    else
                    {
                        string Value = cookie.Value;
                        // Condition: No "-AFT_KEY(random)" cookies added by the attacker
                        if (Application[existingSessionId + "AFT_Value"].ToString() != Value)
                        {
                            Request.Cookies.Remove("ASP.NET_SessionId");
                        }
                    }
                }

                #endregion

                #region CSRF Token Validation

                // Other than GET methods will be checked

                var httpMethod = HttpContext.Current.Request.HttpMethod;
                // PUT requests have the "_method" parameter to denote the action
                if (!string.IsNullOrEmpty(HttpContext.Current.Request["_method"]) &&
                    !string.Equals("GET", HttpContext.Current.Request["_method"], StringComparison.InvariantCultureIgnoreCase))
                {
                    // Lets a form POST with _method=PUT be checked as PUT. A _method of GET is
                    // ignored, so such a POST is still checked as POST.
                    httpMethod = HttpContext.Current.Request["_method"];
                }

                // Only non-GET requests are checked, and only while the login page has set the
                // validation flag for this session id (it sets "True" once logged on to a vault
                // and clears it when not logged on).
                if (!string.Equals("GET", httpMethod, StringComparison.InvariantCultureIgnoreCase) &&
                    Application[existingSessionId + "-Validate_CSRF_Token"] != null)
                {
                    // if CSRF token validation is enabled, then CSRF token has to be sent in the request header or form field gartano-csrftoken else kill the request
                    if (Request.Headers.AllKeys.Contains("gartano-csrftoken", StringComparer.OrdinalIgnoreCase) || Request.Form["gartano-csrftoken"] != null)
                    {
                        string requestToken = "";
                        string serverToken = "";
                        // The header wins over the form field. Each KillRequestOnCSRF call ends
                        // the response, so code after it does not run for that request.
                        if (!string.IsNullOrEmpty(Request.Headers["gartano-csrftoken"]))
                        {
                            requestToken = Request.Headers["gartano-csrftoken"];
                        }
                        else if (!string.IsNullOrEmpty(Request.Form["gartano-csrftoken"]))
                        {
                            requestToken = Request.Form["gartano-csrftoken"];
                        }
                        else
                        {
                            KillRequestOnCSRF(httpMethod);
                        }

                        // CSRF token embedded into the HTML page 
                        if (Application[existingSessionId + "CSRF_TOKEN"] != null)
                        {
                            serverToken = (string)Application[existingSessionId + "CSRF_TOKEN"];
                        }
                        else
                        {
                            KillRequestOnCSRF(httpMethod);
                        }

                        // if token in request != token in session, destroy request
                        if (!string.IsNullOrEmpty(requestToken) && !string.IsNullOrEmpty(serverToken) && !serverToken.Equals(requestToken, StringComparison.InvariantCultureIgnoreCase))
                        {
                            KillRequestOnCSRF(httpMethod);
                        }
                    }
                    else
                    {
                        KillRequestOnCSRF(httpMethod);
                    }
                }

                #endregion
            }

            NotifyBeginRequest(sender, e);
        }

        #region KillRequestOnCSRF - Ends request if 'Application[Session.SessionID + "-Validate_CSRF_Token"]' is enabled and the session's CSRF token does not match the gartano-csrftoken

        /// <summary>
        /// Logs the rejected request to the application log under a fresh GUID, then answers 403
        /// and ends the response.
        /// </summary>
        private void KillRequestOnCSRF(string httpMethod)
        {
            //******************************  Exception Logging  **********************************//
            string requestBody = "";
            if (Request.ContentLength > 0 && Request.ContentEncoding == System.Text.Encoding.UTF8)
            {
                try
                {
                    using (var stream = new System.IO.StreamReader(Request.InputStream, System.Text.Encoding.UTF8))
                    {
                        requestBody = stream.ReadToEnd();
                    }
                }
                catch (Exception) { }
            }
            var error = new RESTError();
            error.URL = Request.Path;
            error.Method = httpMethod;
            error.Status = 403;
            // && binds tighter than ||, so this reads: (header present and non-empty) or form
            // field non-empty. A supplied token yields "Invalid CSRF token."; otherwise the
            // localized "missing" text is logged.
            if (Request.Headers.AllKeys.Contains("gartano-csrftoken", StringComparer.OrdinalIgnoreCase) && !String.IsNullOrEmpty(Request.Headers["gartano-csrftoken"]) || !string.IsNullOrEmpty(Request.Form["gartano-csrftoken"]))
            {
                error.Stack = "Invalid CSRF token.";
            }
            else
            {
                error.Stack = I18n.GetString("EventLog.CSRFTokenMissing");
            }
            error.Exception = new RESTException();
            error.Exception.Name = error.Exception.Message = "403 Forbidden";
            var errorIdentifier = Guid.NewGuid().ToString();
            // The same identifier is passed both into the formatted text and as the entry
            // identifier, so the log line can be matched to this rejection.
            Helper.WriteToApplicationLog(Helper.FormatExceptionDetailsForEventLog(error, errorIdentifier.ToString(), ""), EventLogEntryType.Information, true, errorIdentifier.ToString());
            //***********************************************************************************//

            Response.StatusCode = 403;
            Response.End();

        }

        #endregion

        public void Application_EndRequest(Object sender, EventArgs e)
        {
            NotifyEndRequest(sender, e);
        }

        /// <summary>
        /// Framing rules apply only when CrossFrameDisabled is set. With an empty site list, the
        /// header is SAMEORIGIN.
        /// </summary>
        public void Application_PreSendRequestHeaders(Object sender, EventArgs e)
        {
            // Allow cross frame sites (in compatibility web site)
            if (MivaLia.Options.Default.CrossFrameDisabled)
            {
                // set 'X-Frame-Options' to override the default web.config settings
                if (MivaLia.Options.Default.AllowCrossFrameSites != string.Empty)
                {
                    string[] arrAllowedSites = MivaLia.Options.Default.AllowCrossFrameSites.Split(',');
                    if (arrAllowedSites.Length > 0)
                    {
                        // Browsers whose name contains "internetexplorer", or whose user agent
                        // contains "Edge", get X-Frame-Options Deny when the referrer's host is
                        // not listed. No referrer means no header is set.
                        if (Request.Browser.Browser.ToLower().Contains("internetexplorer"))
                        {
                            if (Request.UrlReferrer != null)
                            {
                                string urlReferrerAbsoluteUri = GetHostName(Request.UrlReferrer.AbsoluteUri);
                                if (!arrAllowedSites.Contains(urlReferrerAbsoluteUri))
                                    Response.Headers.Set("X-Frame-Options", "Deny");
                            }
                        }
                        else if (Request.UserAgent != null && Request.UserAgent.IndexOf("Edge") > -1)
                        {
                            if (Request.UrlReferrer != null)
                            {
                                string urlReferrerAbsoluteUri = GetHostName(Request.UrlReferrer.AbsoluteUri);
                                if (!arrAllowedSites.Contains(urlReferrerAbsoluteUri))
                                    Response.Headers.Set("X-Frame-Options", "Deny");
                            }
                        }
                        else
                            Response.Headers.Set("Content-Security-Policy", "frame-ancestors " + string.Join(" ", arrAllowedSites));
                    }
                }
                else
                    Response.Headers.Set("X-Frame-Options", "SAMEORIGIN");
            }

            // Removed from every response, whatever the framing branch did.
            Response.Headers.Remove("Server");
            Response.Headers.Remove("X-AspNet-Version");
            Response.Headers.Remove("X-Powered-By");
        }

        string GetHostName(string absoluteUri)
        {
            // http://<hostname>/<path...>/default.aspx
            int firstSlashLocation = absoluteUri.IndexOf('/', (absoluteUri.IndexOf('/') + 2));
            return absoluteUri.Substring(0, firstSlashLocation);
        }

        public void Application_Error(object sender, EventArgs e)
        {
			var lastError = Server.GetLastError();
			// Unwraps only one level, and only when the inner exception is a WebAccessException.
			lastError = lastError.InnerException as WebAccessException ?? lastError;	// Exceptions are often wrapped by AppDomain exceptions and we are only interested in the inner-most wrapped exception.

            // WebAccessException and messages containing "does not exist." are not written to the
            // application log.
            if (!(lastError is WebAccessException) && !lastError.Message.Contains("does not exist."))
                 Helper.WriteToApplicationLog("Uncaught exception in Northwind Web:\n\n" + lastError, EventLogEntryType.Error, true, "");

            // Avoid trying to load a no-regs user session if unable to At all with full regs (eg vault not found)
			if (Request.Url.PathAndQuery.Contains("login.aspx?error=true"))
		    {
			    return;
		    }

			var logicContext = MivaLia.LogicContext.Acquire(Context);

            // Avoid locking HttpContext if never acquired. Prevents out-of-memory publishing.
			if(logicContext.Session != null && logicContext.Session.Lock != null)
			{
				// The returned delegate releases the writer lock; finally ensures that happens
				// even if storing the error throws.
				var releaseLock = logicContext.AcquireWriterLock();
				try
				{
					// The login page reads Session["LastError"] first and falls back to this
					// LogicContext session entry.
					logicContext.Session["LastError"] = lastError;
					Session["error"] = lastError;	// Used to pass useful information to login page exactly once.
					if(lastError is WebAccessException)
					{
						// Clearing the error stops the standard error page for access errors, so
						// the redirect below takes over.
						Context.ClearError();	// Prevent redirection to standard error page
					}
				}
				finally
				{
					releaseLock();
				}
			}

			// Redirect to login page with error set.
			Response.Redirect("~/login.aspx?error=true", true);
        }

        /// <summary>
        /// Acts only on a stored "defaultSession" whose IsDefaultContext is true. It logs out its
        /// vault silently, disconnects its application and drops the connection reference.
        /// </summary>
        public void Session_End(Object sender, EventArgs e)
        {
            // Clean-up the default, "global" session used indirectly by x-file-access page (and other system code?).
            PRIVITORSession defaultSession = (PRIVITORSession)Session["defaultSession"];
            if (defaultSession == null)
                return;

            System.Nullable<bool> isDefaultContext = defaultSession["IsDefaultContext"] as System.Nullable<bool>;
            if (isDefaultContext == null || isDefaultContext == false)
                return;

            IConnection connection = (IConnection)defaultSession["Connection"];
            if (connection != null && connection.Vault != null)
                connection.Vault.LogOutSilent();
            if (connection != null && connection.Application != null)
                connection.Application.Disconnect();
            defaultSession["Connection"] = null;
        }

        public void Application_End(Object sender, EventArgs e)
        {
            try
            {
                // Failures are swallowed so shutdown continues.
                RSAKeyManager.AccessKeyManager(Application).Uninit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tries each candidate directory in order: the install dir's Bin\anycpu when
        /// Helper.GetInstallDir succeeds, then two paths relative to this assembly. The first
        /// directory that loads an assembly wins for that assembly.
        /// </summary>
        private void TryLoadingReportViewerAssemblies()
        {
            var assemblyNames = new List<string> { "Microsoft.ReportViewer.Common", "Microsoft.ReportViewer.WebForms" };
            string reportViewerVersion = "11.0.0.0";
            // Joined with the version into the strong name; Assembly.Load only accepts a file
            // whose identity matches it.
            string pkt = "89845dcd8080cc91";

            List<string> reportViewerAssemblyPathCandidates = new List<string>();

            try
            {
                string instDir = Helper.GetInstallDir(Application["Version"].ToString());
                string reportingGUIFromInst = Path.Combine(instDir, "Bin\\anycpu");

                reportViewerAssemblyPathCandidates.Add(reportingGUIFromInst);
            }
            catch (Exception) { }

            // Handle local development: use Reporting.GUI in redist.
            string reportingGUIRelBin = Path.Combine(System.Reflection.Assembly.GetExecutingAssembly().CodeBase.Substring(8), @"..\..\..\bin\anycpu");
            reportViewerAssemblyPathCandidates.Add(reportingGUIRelBin);
            string reportViewerRelRedist = Path.Combine(System.Reflection.Assembly.GetExecutingAssembly().CodeBase.Substring(8), @"..\..\..\..\..\redist\ReportViewer");
            reportViewerAssemblyPathCandidates.Add(reportViewerRelRedist);

            foreach (string assemblyName in assemblyNames)
            {
                AssemblyName assemblyInfo = new AssemblyName(
                    string.Format("{0}, Version={1}, PublicKeyToken={2}", assemblyName, reportViewerVersion, pkt));

                Assembly asm = null;

                foreach (string reportViewerAssemblyPathCandidate in reportViewerAssemblyPathCandidates)
                {
                    assemblyInfo.CodeBase = Path.GetFullPath(Path.Combine(reportViewerAssemblyPathCandidate, assemblyName + ".dll"));

                    try
                    {
                        // A missing file quietly moves on to the next candidate; other load errors
                        // are logged and also move on.
                        asm = Assembly.Load(assemblyInfo);
                        assemblies[assemblyName] = asm;
                        break;
                    }
                    catch (System.IO.FileNotFoundException) { }
                    catch (Exception e)
                    {
                        Helper.WriteToApplicationLog("Error while loading assembly.\n\n" + e.ToString(), EventLogEntryType.Error, true, "");
                    }
                }

                if (asm == null)
                {
                    Helper.WriteToApplicationLog("Could not load assembly: " + assemblyName, EventLogEntryType.Warning, true, "");
                    // Returns at the first assembly no candidate could load, so later assemblies
                    // are not tried and ReportingLoaded stays false.
                    return;
                }
            }

            Application["ReportingLoaded"] = true;
        }

        private void ReadPresharedKeySettings()
        {
			bool presharedKeyRequired = false;
			List<String> presharedKeys = new List<string>();

            string registryKey = Helper.GetSiteSpecificKey(MivaLia.LogicContext.GetCyviRelVersion(Application));
            // Reads from the 64-bit registry view. If the site-specific key lacks the value, the
            // global key is tried, and the key that was last read is reused for the PresharedKey
            // values.
            RegValue regvalue = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.KEY_READ | RegistryHelper.enumRegistryAccessFlags.KEY_WOW64_64KEY, registryKey, "PresharedKeyRequired");
            if (regvalue == null)
            {
                registryKey = Helper.GetGlobalKey(MivaLia.LogicContext.GetCyviRelVersion(Application));
                regvalue = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.KEY_READ | RegistryHelper.enumRegistryAccessFlags.KEY_WOW64_64KEY, registryKey, "PresharedKeyRequired");
            }
            
            if (regvalue != null)
                presharedKeyRequired = (int)regvalue.GetValue() == 0 ? false : true;

            if (presharedKeyRequired)
            {
                // Check existing key to read
                for (int i = 1; i <= 5; i++)
                {
                    RegValue val = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.KEY_READ | RegistryHelper.enumRegistryAccessFlags.KEY_WOW64_64KEY, registryKey, "PresharedKey" + i);
                    string value = null;
					if(val != null)
						value = val.GetValue().ToString();
					if(!String.IsNullOrEmpty(value))
						presharedKeys.Add(value);
                }
            }

            // IsPresharedKeyValid unboxes both entries on every request, so this must run in
            // Application_Start before requests arrive.
            Application["PresharedKeyRequired"] = presharedKeyRequired;
            Application["PresharedKeys"] = presharedKeys;
        }

        /// <summary>
        /// Returns true when keys are not required. Otherwise the request passes if it hits a
        /// bypass path or carries one of the stored keys.
        /// </summary>
        private static bool IsPresharedKeyValid(System.Web.HttpContext context)
        {
            bool allowAccess = true;
            if ((bool)context.Application["PresharedKeyRequired"])
            {
                // Bypassable filename mapping (lower cased and relative to the GARTANO virtual root, for easy comparison)
                Dictionary<string, bool> bypassableFileNames = new Dictionary<string, bool>();
                Dictionary<string, bool> bypassableURLRegexMapping = new Dictionary<string, bool>();

                bypassableFileNames.Add("SetPresharedKey.ashx".ToLower(), true);
                bypassableFileNames.Add("SharedLinks.aspx".ToLower(), true);
                bypassableFileNames.Add("wopi.ashx".ToLower(), true);

                // Check if the request should pass
                string requestPath = context.Request.AppRelativeCurrentExecutionFilePath.ToLower();
                // "~/SharedLinks.aspx" becomes "sharedlinks.aspx", matching the lowercased names
                // above.
                requestPath = requestPath.Replace("~/", "");
                if (bypassableFileNames.ContainsKey(requestPath))
                    return true;

                // Consider the following filename/folder structures to be commutative
                bypassableURLRegexMapping.Add(
                    @"^/structure/filetypes/([^/]+)/icon$",
                    true);

                // .../sharedlinks/{00000000-0000-0000-0000-000000000000}/Example.doc/sharedfileinfo
                bypassableURLRegexMapping.Add(
                    @"^/sharedlinks/((?:\x7B|%7B)[A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12}(?:\x7D|%7D)|[A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12})/([^/]+)/content$",
                    true);
                bypassableURLRegexMapping.Add(
                    @"^/sharedlinks/((?:\x7B|%7B)[A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12}(?:\x7D|%7D)|[A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12})/([^/]+)/sharedfileinfo$",
                    true);

                // The regex bypass is tried only when the path contains "rest".
                // "rest/structure/filetypes/5/icon" keeps its leading slash after Substring(4),
                // giving "/structure/filetypes/5/icon". Any other path uses PathInfo instead.
                if (requestPath.Contains("rest"))
                {
                    requestPath = requestPath.StartsWith("rest/") ? requestPath.Substring(4) : context.Request.PathInfo;
                    // Strips exactly the trailing ".aspx", so
                    // "/sharedlinks/{guid}/a.doc/content.aspx" ends in "/content" and can match.
                    if (requestPath.EndsWith(".aspx"))
                        requestPath = requestPath.Substring(0, requestPath.LastIndexOf('.'));

                    foreach (string potential in bypassableURLRegexMapping.Keys)
                    {
                        // IgnoreCase lets lowercase GUID hex digits match the uppercase ranges.
                        // The GUID may be bare, in braces, or in %7B/%7D-encoded braces.
                        System.Text.RegularExpressions.Regex expression = new System.Text.RegularExpressions.Regex(potential,
                            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            
                        if (expression.Match(requestPath).Success)
                            return true;
                    }
                }

                string presharedKey = Helper.GetRequestParameter(context, "X-PresharedKey", "presharedKey");

				// enable loading javascript, css, fonts and other files required to
				// render the login page with shared key cookie
				if(presharedKey == null)
				{
					// Lets the login page's scripts and styles load with the key kept in a cookie
					// when no header or parameter carries it.
					var presharedKeyCookie = context.Request.Cookies["gartano-presharedkey"];
					if(presharedKeyCookie != null)
					{
						presharedKey = presharedKeyCookie.Value;
					}
				}

                // Empty keys are never stored, so a request with no key at all is refused.
                if (!(context.Application["PresharedKeys"] as List<string>).Contains(presharedKey))
                    allowAccess = false;
            }

            return allowAccess;
        }
    }
}
