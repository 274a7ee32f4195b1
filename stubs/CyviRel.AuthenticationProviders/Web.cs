// Stand-in for the maker's CyviRel.AuthenticationProviders (not shipped with these files):
// the server-side plug-in contract that the web service (006) calls.
using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>Talks to the vault server for a server-side authentication plug-in.</summary>
    public interface IServerCommunication
    {
        AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt);
        AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt, string redirectUrl);
    }

    /// <summary>An intermediate step of a plug-in login: the attempt and the data the plug-in asks for next.</summary>
    public class AuthenticationResult
    {
        public AuthenticationResult(string attemptIdentifier, StringDictionary authenticationData)
        {
            AttemptIdentifier = attemptIdentifier;
            AuthenticationData = authenticationData;
        }

        public string AttemptIdentifier { get; private set; }
        public StringDictionary AuthenticationData { get; private set; }
    }

    /// <summary>A server-side authentication plug-in.</summary>
    public interface IAuthenticationPlugin
    {
        /// <summary>The URL to send the user to at logout, or null.</summary>
        string GetLogoutEndpoint(IStringDictionary configuration, string endpoint);
    }
}
