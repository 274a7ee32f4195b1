using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Context.Login;
using CyviRel.Web.Service.Context.Connection;
using CyviRel.Web.Service.Context.Objects;
using System.Runtime.InteropServices;
using CyviRelAPI;
using MivaLia;
using static MivaLia.Settings;
using PRIVITOR.Utils;

using CyviRel.Web.Service.Common.Enums;
using System.Web.Configuration;      // For web.config

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GARTANO
{
	public partial class login : System.Web.UI.Page
    {
        /// <summary>
        /// The markup reads these public fields; the string flags hold "true"/"false" text.
        /// </summary>
        public string IsRedirectToOpenfile = "";
        public string paramsForRedirect = "";
        public string targetVault = "";
        public string targetSiteAfterLogin = "";

        public string paramsForRedirectWithoutVaultAsUriEncoded = "";

		public string showError = "";
		public string errorMessageAsHtmlEncoded = "";
        public string VaultFromUrl = "";

        public bool minified = false;

        protected bool IsAllCharactersEncodeEnabled;
        /// <summary>
        /// [ThreadStatic] gives each thread its own copy. Page_Load assigns it and
        /// Page_LoadComplete reads it on the same request thread.
        /// </summary>
        [ThreadStatic]
        public static LogicContext LogicContext;

        public string IsRedirectToLoginPage;

        public string gartano_csrf_token;

        protected void Page_Load(object sender, EventArgs e)
		{
            Helper.HasValidRedirectURL(Request);

            // HTML's minified?
            minified = ConfigurationManager.AppSettings["Minified"] == "true";
            // Only the exact strings "true" and "false" override the Minified app setting.
            var minifiedQueryStringValue = Request["minifiedJs"];
            if (minifiedQueryStringValue == "true")
            {
                minified = true;
            }
            else if (minifiedQueryStringValue == "false")
            {
                minified = false;
            }

            // A missing or unparsable setting leaves the field false.
            bool.TryParse(ConfigurationManager.AppSettings["EncodeAllCharacters"], out IsAllCharactersEncodeEnabled);

            // Set login page encoding value (used in alertify.min.js) for first time login
            string loginPageEncoding = Request.QueryString["redirectToLoginPage"];
            if (!string.IsNullOrEmpty(loginPageEncoding))
            {
                // Any non-empty value sets it, which also stops the automatic Windows login in
                // Page_LoadComplete.
                IsRedirectToLoginPage = loginPageEncoding.ToLower();
            }

            Response.AppendHeader("X-UA-Compatible", "IE=9,requiresActiveX=true");

            // If a docid parameter exists, we want to redirect to open the document.
            bool hasDocIdParameter = !string.IsNullOrEmpty(Request["docid"]) || !string.IsNullOrEmpty(Request["fileid"]);
            // A url pointing at openfile.aspx counts the same as a docid.
            if (Request.QueryString["url"] != null && Request.QueryString["url"].Contains("openfile.aspx"))
            {
                hasDocIdParameter = true;
            }

            IList<string> urlEncodableParams = new List<string>();
            urlEncodableParams.Add("vault");
            urlEncodableParams.Add("vaultid");
            paramsForRedirectWithoutVaultAsUriEncoded = Helper.GetRedirectableParamsForURL(Request, urlEncodableParams, true);

            // Get the LogicContext
			LogicContext = LogicContext.Acquire(Context);
			// Any non-empty LoginRequired value sets the flag.
			LogicContext.Session["loginRequired"] = !string.IsNullOrEmpty(Request.Params["LoginRequired"]);  // Collision with reverse proxies That may also use "loginRequired" in querystring etc.

			// When not logged on, the flag is cleared so Application_BeginRequest stops enforcing
			// the token.
			if (LogicContext.IsLoggedOnToApplication)
			{
			    if (LogicContext.IsLoggedOnToVault)
			    {
			        // This is the flag Application_BeginRequest checks, so token validation starts
			        // only once a vault is logged on.
			        Application[Session.SessionID + "-Validate_CSRF_Token"] = true.ToString();
			    }

			    // Empty when no token has been stored for the session.
			    gartano_csrf_token = Application[Session.SessionID + "CSRF_TOKEN"] != null
			        ? Application[Session.SessionID + "CSRF_TOKEN"].ToString()
			        : string.Empty;
			}
			else
			{
				// If LogicContext is not logged on, CSRF_TOKEN_V is no longer valid
				Application[Session.SessionID + "-Validate_CSRF_Token"] = null;
			}

            targetVault = Server.HtmlEncode(Helper.ParseVaultGUIDFromRequest(Request, LogicContext));

            // vault GUID attached by 3L
            if (String.IsNullOrEmpty(targetVault))
            {
                // Tried only when the request itself named no vault.
                targetVault = Helper.GetVaultByURI(LogicContext, Request);
            }

            if (hasDocIdParameter)      // Redirect to openfile.aspx if we have docid parameter.
            {
                paramsForRedirect = Helper.GetRedirectableParamsForURL(Request, true);

                // Preferably not in URL, we have probably clicked some link in the wider world that always lacks vault-ID even if available in QS.
                if (targetVault == null || targetVault.Length == 0)
                {
                    targetVault = Helper.GetVaultGUID(LogicContext, Request);
                }

                targetSiteAfterLogin = "openfile.aspx?" + paramsForRedirect;
                IsRedirectToOpenfile = "true";
            }
            else    // Redirect to url if we have URL parameter. Otherwise redirect to Default.aspx.
            {
                if (Request.QueryString["url"] != null)
                {
                    //Permalink parsing for login.aspx
                    string extractedParams = Request.QueryString.ToString();
                    if (extractedParams.Contains("&"))
                    {
                        string[] extractedParamsSplit = extractedParams.Split('&');
                        string permaLinkParams = "";
                        for (int i = 1; i <= extractedParamsSplit.Length - 1; i++)
                        {
                            permaLinkParams = permaLinkParams + extractedParamsSplit[i];
                            if (i != extractedParamsSplit.Length - 1)
                            {
                                permaLinkParams = permaLinkParams + "&";
                            }
                        }
                        // With v present, the target is the referrer's last path segment, or the
                        // url value when there is no referrer. Only the first non-empty v is
                        // appended, as "#" plus its value, and only if the part before '/' parses
                        // as a GUID once braces are removed.
                        if (!String.IsNullOrEmpty(Request["v"]))
                        {
                            bool vValueAddedToTargetSite = false;
                            bool isFirstQueryStringPair = true;

                            // If we have a reverse proxy webadress (first [i.e. index: 0] returned segment through [.Segments]) we want to use it, otherwise we are handling a permalink which doesn't have by default this segment (as opposed to QueryString [["url"]]) based on permalink logic
                            if (Request.UrlReferrer != null)
                                targetSiteAfterLogin = Request.UrlReferrer.Segments != null ? Request.UrlReferrer.Segments[Request.UrlReferrer.Segments.Length - 1] : "";
                            else
                                targetSiteAfterLogin = Request.QueryString["url"];

                            foreach (string key in Request.QueryString.AllKeys)
                            {
                                if (key != null && !key.Equals("url")) // Disregard redirection address
                                {
                                    // Normally we don't want to treat the given v= value (i.e. specific object) at all, since TS component might freeze as 'unable to access Properties.TYPE in... e.g. Validation Security component due to fast and direct approach
                                    if (key.Equals("v") && !vValueAddedToTargetSite)
                                    {
                                        string[] vs = Request.Params.GetValues("v");
                                        if (vs != null)
                                        {
                                            foreach (string vST in vs)
                                            {
                                                if (vST.Length > 0)
                                                {
                                                    Guid tempGuid;
                                                    if (Guid.TryParse(vST.Split('/')[0].Replace("{", "").Replace("}", ""), out tempGuid))
                                                        targetSiteAfterLogin = targetSiteAfterLogin + "#" + vST;

                                                    if (targetVault == null || targetVault.Length == 0)
                                                        targetVault = Helper.GetVaultGUID(LogicContext, Request);

                                                    vValueAddedToTargetSite = true;
                                                    break;
                                                }
                                            }
                                            // After v, later pairs start with '&':
                                            // "url=x&v={guid}/1&a=2" yields
                                            // "<segment>#{guid}/1&a=2".
                                            isFirstQueryStringPair = false;
                                        }
                                    }
                                    else
                                    {
                                        // Request.Params also searches form, cookies and server
                                        // variables, and joins repeated values with commas.
                                        targetSiteAfterLogin = targetSiteAfterLogin + (isFirstQueryStringPair ? "?" : "&") + key + "=" + Request.Params[key];
                                        isFirstQueryStringPair = false;
                                    }
                                }
                            }
                        }
                        else
                            targetSiteAfterLogin = Request.QueryString["url"] + "?" + permaLinkParams;
                    }
                    else
                        targetSiteAfterLogin = Request.QueryString["url"];
                }
                else
                    targetSiteAfterLogin = "Default.aspx";

                IsRedirectToOpenfile = "false";
            }

            targetSiteAfterLogin = targetSiteAfterLogin.Trim();

			// Construct valid redirection URL based on found anchor or query mark; encode anchor or query parameter values for POST binding safety
			string encodedTargetSiteAfterLogin = "";
			string[] targetSiteAfterLoginSplitted = null;

			// Splits at whichever of '?' and '#' comes first. Only the part before it is
			// URL-encoded and the rest is rejoined unchanged: "Default.aspx?a=1#b" encodes
			// "Default.aspx" and appends "?a=1#b".
			int targetSiteAfterLoginQueryStringMarkIndex = targetSiteAfterLogin.IndexOf('?');
			int targetSiteAfterLoginAnchorMarkIndex = targetSiteAfterLogin.IndexOf('#');

			char charToCutWith = '?';

			// we search for '?'
			// if there no ? parameter
			// or if we found ? parameter but anchor parameter it's smaller - it happens when we are redirected by anchor
			if (targetSiteAfterLoginAnchorMarkIndex > -1)
			{
				if (targetSiteAfterLoginQueryStringMarkIndex < 0 || (targetSiteAfterLoginQueryStringMarkIndex > -1 && targetSiteAfterLoginAnchorMarkIndex < targetSiteAfterLoginQueryStringMarkIndex))
				{
					charToCutWith = '#';
				}
			}

			targetSiteAfterLoginSplitted = targetSiteAfterLogin.Split(charToCutWith);

			if (targetSiteAfterLoginSplitted.Length != 0)
			{
				// First set the targetSiteAfterLogin param to page param - so URL wont contain invalid chars/parse
				targetSiteAfterLogin = encodedTargetSiteAfterLogin = Helper.UrlEncode(targetSiteAfterLoginSplitted[0]);

				if (targetSiteAfterLoginSplitted.Length > 1)
				{
					for (int n = 1; n < targetSiteAfterLoginSplitted.Length; n++)
					{
						targetSiteAfterLogin = string.Concat(targetSiteAfterLogin, charToCutWith.ToString(), targetSiteAfterLoginSplitted[n]); // add the rest of the url back to its parameter
					}
				}
			}

			// Display error box, if page is requested with error set to true.
			if (Request["error"] == "true")
			{
				// Lookup order: this session, then the LogicContext session, then
				// Application["lastError"].
				var lastError = Session["LastError"] as Exception;
				if (lastError == null)
				{
					// Some exceptions end up not in our session (index.aspx can both redirect and throw).
					lastError = LogicContext.Session["LastError"] as Exception ?? Application["lastError"] as Exception;
				}

				if (lastError != null && (lastError is WebAccessException || lastError is COMException))
				{
					// Only these two exception types show their own message; others show
					// Application["lastError"] or the generic text.
					errorMessageAsHtmlEncoded = Helper.HtmlEncode(ErrorHelper.GetShortMessage(lastError));
				}
				else
				{
					if (Application["lastError"] != null)
					    errorMessageAsHtmlEncoded = Application["lastError"].ToString();
					else
					    errorMessageAsHtmlEncoded = Helper.HtmlEncode(I18n.GetString("Alerts.InternalServerError"));
				}
				showError = "true";
				// Application state is shared, so this clears the message for every session.
				Application["lastError"] = null;	// Clear it so it's not presented on next login attempt.

				// Keeps the error page out of server and browser caches.
				Response.Cache.SetNoServerCaching();
				Response.Cache.SetNoStore();

			}
			else
			{
				showError = "false";
			}

            if (!string.IsNullOrEmpty(Request["v"]))
            {
                VaultFromUrl = Request["v"];

                if (VaultFromUrl.Contains("/"))
                {
                    // Keeps only the part before the first '/', so "{guid}/123" becomes "{guid}".
                    VaultFromUrl = VaultFromUrl.Substring(0, VaultFromUrl.IndexOf("/", StringComparison.Ordinal));
                }
            }           
		}

        protected void Page_LoadComplete(object sender, EventArgs e)
        {
            // Forwards the whole query to WindowsLogin.aspx unless redirectToLoginPage or target
            // is present; Response.Redirect ends the response.
            if (LogicContext.Settings.SystemLevel.WindowsSSO == "UseAutomatically")
            {
                if (IsRedirectToLoginPage == null)
                {
                    if(Request.QueryString["target"] == null)   // Don't do automatic Windows login for WindowsLogin
                    {
                        if (Request.QueryString.Count > 0)
                        {
                            Response.Redirect("WindowsLogin.aspx?" + Request.QueryString);
                        }
                        else
                        {
                            Response.Redirect("WindowsLogin.aspx");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Failures are swallowed. The application disconnects only when logged on, and default
        /// session settings are reloaded unless an earlier step throws.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static void Logout()
        {
            try
            {
                // Disconnecting is sufficient since the whole page is reloaded in JS code anyway.

                var logicContext = LogicContext.Acquire(HttpContext.Current);

                if (logicContext.IsLoggedOnToApplication)
					logicContext.CyviRelApplication.Disconnect();

                logicContext.LoadDefaultSessionSettings();
            }
            catch
            {
                // Okay, fail silently and let the user log in.
            }
        }
    }
}
