/*
 * Provides the web service's message texts from one built-in English table keyed by dotted names.
 * A LocalizedResources object records the requested culture and whether English suits it, but
 * GetString and TranslatedResources return the same English texts for every culture.
 * I18n.CreateTranslations only constructs one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyviRel.Web.Resources
{
    /// <summary>
    /// The web service's texts in one language. English is the language these files carry; other cultures get the
    /// English texts and are reported as not translated.
    /// </summary>
    public class LocalizedResources
    {
        /// <summary>
        /// A static table shared by all instances; it is only read, and callers receive copies
        /// through TranslatedResources. Texts containing {0} expect one format argument.
        /// </summary>
        private static readonly Dictionary<string, string> english = new Dictionary<string, string>
        {
            { "Alerts.ErrorReference", "Error reference:" },
            { "Alerts.InternalServerError", "An internal server error occurred." },
            { "Alerts.OperationFailed", "The operation failed." },
            { "Chrome.PluginError", "The browser plug-in could not be started." },
            { "CookiePolicyMessage", "This site uses cookies to keep you logged in." },
            { "EventLog.BrowserInformation", "Browser information:" },
            { "EventLog.BrowserName", "Browser: " },
            { "EventLog.CSRFTokenMissing", "The request has no CSRF token." },
            { "EventLog.CyviRelVersion", "CyviRel version: " },
            { "EventLog.ErrorDescription", "An error occurred (reference {0})." },
            { "EventLog.ExceptionInformation", "Exception information:" },
            { "EventLog.MajorVersion", "Major version: " },
            { "EventLog.Message", "Message: " },
            { "EventLog.Method", "Method: " },
            { "EventLog.Name", "Name: " },
            { "EventLog.OperatingSystemPlatform", "Platform: " },
            { "EventLog.StackTrace", "Stack trace:" },
            { "EventLog.StatusCode", "Status code: " },
            { "EventLog.SupportsCookies", "Supports cookies: " },
            { "EventLog.SupportsFrames", "Supports frames: " },
            { "EventLog.SupportsJavaApplets", "Supports Java applets: " },
            { "EventLog.SupportsJavascript", "Supports JavaScript: " },
            { "EventLog.SupportsTables", "Supports tables: " },
            { "EventLog.SystemInformation", "System information:" },
            { "EventLog.URL", "URL: " },
            { "ExportToFile.Name", "Search results" },
            { "ExportToFile.ResultsExceedsMessage", "The results exceed the export limit; the rest were not exported." },
            { "ExportToFile.SuccessMessage", "{0} search results were exported." },
            { "Hyperlink.Error", "The link is not valid." },
            { "Login.ErrorAuthenticationFailed", "Authentication failed. Check the user name and the password." },
            { "Login.ErrorCurrentWindowsUserAuthenticationNotEnabled", "Logging in as the current Windows user is not enabled." },
            { "Login.ErrorTokenBasedAuthenticationFailed", "The authentication token was not accepted." },
            { "Login.NoLoginAccount", "There is no login account for the user." },
            { "Login.NoLoginVault", "The user has no access to the vault." },
            { "Login.NoVaultsForCurrentUser", "The user has no access to any vault." },
            { "Login_LoginFailed", "Login failed." },
            { "SessionNotEstablished", "The session has not been established." },
            { "SharedLinkInvalid", "The shared link is not valid or has expired." },
        };

        public LocalizedResources(string culture)
        {
            // A null culture becomes "", which counts as English.
            Culture = culture ?? "";
            // Only the start of the culture name is tested: "en-GB" and "EN" count as translated,
            // "fi-FI" does not.
            Translated = Culture.Length == 0 || Culture.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        }

        public string Culture { get; private set; }

        /// <summary>Whether the texts are in the culture's language.</summary>
        public bool Translated { get; private set; }

        /// <summary>
        /// Each read makes a new copy, so changing the returned dictionary leaves the shared table
        /// untouched.
        /// </summary>
        public Dictionary<string, string> TranslatedResources { get { return new Dictionary<string, string>(english); } }

        /// <summary>The text of a key; an unknown key gives the key itself.</summary>
        public string GetString(string path)
        {
            string text;
            // An unknown key such as "Missing.Key" comes back as "Missing.Key", so a non-null key
            // never yields null.
            return english.TryGetValue(path, out text) ? text : path;
        }
    }

    public static class I18n
    {
        /// <summary>
        /// Returns a new object on each call.
        /// </summary>
        public static LocalizedResources CreateTranslations(string culture)
        {
            return new LocalizedResources(culture);
        }
    }
}
