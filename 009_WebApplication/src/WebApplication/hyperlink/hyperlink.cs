/*
 * Holds the parameter names, the action registry and the target pages for hyperlink handling, plus
 * the base class that subclasses build on. A subclass supplies RedirectLink and
 * generateRedirectlink. doRedirect builds the link, appends an auth parameter when one is present
 * and transfers to it on the server, and all parameters are read from the current request's query
 * string.
 */
namespace GARTANO
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Text;
    using System.Web;

    static class hyperlinkConstants
    {
        /// <summary>
        /// Values are type names resolved with Type.GetType in Link, so they must include the
        /// namespace; a new entry needs a Hyperlink subclass with a parameterless constructor.
        /// </summary>
        public static Dictionary<string, string> Actions = new Dictionary<string, string>() { { "download", "GARTANO.DownloadFile" } };
        public static string Vault = "vault";
        public static string Action = "action";
        public static string ObjectID = "objectID";
        public static string ObjectType = "objectType";
        public static string ObjectVersion = "objectVersion";
        public static string FileID = "fileID";
        public static string FileGUID = "fileGUID";
        public static string ObjectGUID = "objectGUID";
        /// <summary>
        /// Used as the version segment when no objectVersion is given.
        /// </summary>
        public static string LatestObjectVersion = "-1";
        public static string ShowOpenDialog = "showOpenDialog";


        public static string DownloadURL = "~/openfile.aspx";
        public static string ErrorPage = "~/errorPage.aspx";
    }


    public abstract class Hyperlink
    {
        public Dictionary<string, bool> actions = new Dictionary<string, bool>();

        // Returns the Target RedirectLink.
        public abstract string RedirectLink { get; }

        // Returns the RedirectLink generated.
        public abstract string generateRedirectlink();

        /// <summary>
        /// The localized Hyperlink.Error text receives the parameter names through its {0}
        /// placeholder.
        /// </summary>
        public static HyperlinkException getHyperlinkException(string info)
        {
            return new HyperlinkException(string.Format(CyviRel.Web.Service.I18n.GetString("Hyperlink.Error"), info));
        }

        /// <summary>
        /// A missing parameter comes back as an empty string, never null.
        /// </summary>
        protected string getParameter(string key)
        {
            string paramValue;
            if (parameterCollection[key] != null)
                paramValue = parameterCollection[key];
            else
                paramValue = string.Empty;

            return paramValue;
        }

        public void doRedirect()
        {
            var redirectLink = generateRedirectlink();
            var authValue = getParameter("auth");
            // The auth value is appended with '&', so the generated link must already contain '?'.
            if (!string.IsNullOrEmpty(authValue)) redirectLink = redirectLink + "&auth=" + authValue;
            HttpContext.Current.Server.Transfer(redirectLink);
        }

        public NameValueCollection parameterCollection
        {
            get
            {
                return HttpContext.Current.Request.QueryString;
            }
        }

        public bool hasValidVault
        {
            get
            {
                if (parameterCollection[hyperlinkConstants.Vault] == null)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Compares the raw value against the registered actions case-sensitively.
        /// </summary>
        public bool hasValidAction
        {
            get
            {
                var actionValue = parameterCollection[hyperlinkConstants.Action];
                if (actionValue != null && hyperlinkConstants.Actions.ContainsKey(actionValue))
                    return true;
                else
                    return false;
            }
        }
    }

}
