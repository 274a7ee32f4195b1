/*
 * Implements the authentication-provider interface by passing request authentication data to a
 * CyviRel server application. Authenticate copies the incoming pairs into named values and
 * connects using the server options of the logic context acquired from the HTTP context. It either
 * returns an intermediate result for another round, or stores a plugin connection in the context
 * and returns null. The redirecting overload treats null as completion.
 */
using CyviRel.Web.Service.Context;
using CyviRel.Web.Service.Context.Connection;
using System;
using System.Web;
using CyviRel.Web.Service.Utils;

namespace CyviRel.Web.Service
{
    public class ServerCommunicationProxy : CyviRel.AuthenticationProviders.IServerCommunication
    {
        public ServerCommunicationProxy(CyviRelAPI.PluginInfo pluginInfo)
        {
            this.PluginInfo = pluginInfo;
        }

        public ServerCommunicationProxy(CyviRelAPI.PluginInfo pluginInfo, string GUID)
        {
            this.PluginInfo = pluginInfo;
            this.LoginToGuid = GUID;
        }

        public CyviRelAPI.PluginInfo PluginInfo
        {
            get;
            private set;
        }

        public string Guid { get; private set; }

        public string LoginToGuid { get; set; }


        public CyviRel.AuthenticationProviders.AuthenticationResult Authenticate(HttpContext httpContext, CyviRel.AuthenticationProviders.IStringDictionary authdata, string attempt)
        {
            CyviRelAPI.CyviRelServerApplication app = new CyviRelAPI.CyviRelServerApplicationClass();
            MivaLia.LogicContext logic = MivaLia.LogicContext.Acquire(httpContext);
            CyviRelAPI.NamedValues namedValues = new CyviRelAPI.NamedValuesClass();
            // Copies the entries by key index; the same named values are later handed to the
            // plugin connection.
            for (int i = 0; i < authdata.Keys.Count; i++)
            {
                string item = authdata.Keys[i];
                namedValues.set_Value(item, authdata[item]);
            }

            string additionalInfo = PRIVITOR.Utils.Helper.GetAdditionalInfoAsJSON();

            // The server, endpoint and protocol come from the logic context options, and the
            // request authority and current UI culture are sent along with the attempt.
            var authResult = app.ConnectWithAuthenticationDataEx5(this.PluginInfo, namedValues, attempt, null, logic.Options.ProtocolSequence, logic.Options.Server, logic.Options.Endpoint, false, "", false, httpContext.Request.Url.Authority, System.Globalization.CultureInfo.CurrentUICulture.Name, additionalInfo, PRIVITOR.Utils.Helper.IMLCompatibility);

            // Return an intermediate response
            if (authResult.Intermediate != null)
            {
                // Intermediate data is copied back into a provider dictionary so the caller can
                // continue the exchange under the returned attempt identifier.
                CyviRel.AuthenticationProviders.StringDictionary dict = new CyviRel.AuthenticationProviders.StringDictionary();
                foreach (string key in authResult.Intermediate.AuthenticationData.Names)
                {
                    dict[key] = (string)authResult.Intermediate.AuthenticationData.get_Value(key);
                }
                return new CyviRel.AuthenticationProviders.AuthenticationResult(authResult.Intermediate.AttemptIdentifier, dict);
            }

            PRIVITOR.Utils.Helper.SetApplicationSessionTokens();

            PluginConnection pluginConn = new PluginConnection(app, logic.Options, this.PluginInfo, attempt, namedValues);

            logic.SetConnection(pluginConn);

            // A null or empty LoginToGuid skips the vault login, leaving only the server
            // connection set.
            if (LoginToGuid != null && LoginToGuid.Length > 0)
            {
                logic.LogInToVault(LoginToGuid);
            }
            // Null means authentication completed.
            return null;
        }


        public CyviRel.AuthenticationProviders.AuthenticationResult Authenticate(HttpContext httpContext, CyviRel.AuthenticationProviders.IStringDictionary authdata, string attempt, string redirectUrl)
        {
            CyviRel.AuthenticationProviders.AuthenticationResult retVal = this.Authenticate(httpContext, authdata, attempt);
            if (retVal == null)
            {
                var req = httpContext.Request;
                var uri = req.Url;
                // ApplicationPath goes straight after authority and we still have to add slash
                redirectUrl = uri.Scheme + "://" + uri.Authority + req.ApplicationPath.TrimEnd('/') + "/" + redirectUrl;
                httpContext.Response.Redirect(redirectUrl);
            }
            return retVal;
        }
    }
}
