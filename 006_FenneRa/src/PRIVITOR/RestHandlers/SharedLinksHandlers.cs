/*
 * Exposes REST endpoints that list, create and delete shared links through the caller's logged-in
 * vault. It also has a method that reads one link over a separate connection authenticated only by
 * the link's access key. That path runs GetConnectionWithAccessKey, which connects the app field
 * and stores the plugin connection in a field, then calls getShareLinks. It then logs out and
 * disconnects in a finally block, so it relies on both fields having been set on the same handler
 * instance.
 */
using PRIVITOR.RestFilters;
using System;
using System.Collections.Generic;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Context.Connection;
using System.Web;
using CyviRel.Web.Service;
using CyviRelAPI;
using CyviRel.Web.Service.Context;
using System.Globalization;

namespace PRIVITOR.RestHandlers
{
    public class SharedLinksHandlers : RestHandler
    {
        #region private fields

        /// <summary>
        /// Set by GetConnectionWithAccessKey and checked in GetShareLinks' finally block to decide
        /// whether app needs disconnecting.
        /// </summary>
        private PluginConnection pluginConnection;
        /// <summary>
        /// One server application object per handler instance; GetConnectionWithAccessKey connects
        /// it and GetShareLinks disconnects it, so both steps must run on the same instance.
        /// </summary>
        private CyviRelServerApplication app = new CyviRelServerApplicationClass();

        #endregion

        /// <summary>
        /// Make CyviRel-connection to given vault GUID with given access key.
        /// </summary>
        /// <param name="VaultGUID"></param>
        /// <param name="accessKey"></param>
        /// <returns></returns>
        private CyviRelAPI.Vault GetConnectionWithAccessKey(string VaultGUID, string accessKey)
        {
            // Adds either brace if it is missing, so "abc" and "{abc}" both become "{abc}" before
            // the GUID goes into authData and LogInToVault.
            if (!VaultGUID.StartsWith("{"))
                VaultGUID = "{" + VaultGUID;

            if (!VaultGUID.EndsWith("}"))
                VaultGUID += "}";

            PluginInfoClass plugin = new PluginInfoClass
            {
                Name = "CyviRel AccessKey",
                Configuration = new NamedValuesClass(),
                ConfigurationSource = new NamedValuesClass()
            };

            PluginInstance pluginInstance = new PluginInstance(plugin, null, MivaLia.Options.Default.Endpoint);

            NamedValuesClass authData = new NamedValuesClass();
            authData["VaultGUID"] = VaultGUID;
            authData["AccessKey"] = accessKey;

            var additionalInfo = PRIVITOR.Utils.Helper.GetAdditionalInfoAsJSON();

            // The client UID is the request's host-and-port authority, and the language is the
            // current UI culture name.
            app.ConnectWithAuthenticationDataEx5(
                pluginInstance.PluginInfo,
                authData, "", null,
                MivaLia.Options.Default.ProtocolSequence,
                MivaLia.Options.Default.Server,
                MivaLia.Options.Default.Endpoint,
                isServerDependentPlugin: false,
                clientUID: HttpContext.Current.Request.Url.Authority,
                language: CultureInfo.CurrentUICulture.Name,
                additionalInfo: additionalInfo,
                isIMLCompatibility: PRIVITOR.Utils.Helper.IMLCompatibility);

            // Wraps the connected app with the same plugin info and authData; LogInToVault returns
            // the vault session the caller must log out of.
            pluginConnection = new PluginConnection(app, MivaLia.Options.Default, pluginInfo: pluginInstance.PluginInfo, pluginInfoIdentifier: "", authenticationData: authData);
            return pluginConnection.LogInToVault(VaultGUID);
        }

        /// <summary>
        /// Gets all shared links.
        /// </summary>
        /// <returns>All shared links.</returns>
        [RestMethod("/sharedlinks")]
        public List<CyviRel.Web.Service.Structs.SharedLinkInfo> GetAllShareLinks()
        {
            List<CyviRel.Web.Service.Structs.SharedLinkInfo> sharedLinkList = new List<CyviRel.Web.Service.Structs.SharedLinkInfo>();

            SharedLinkInfos sharedLinks = LogicContext.Vault.SharedLinkOperations.GetSharedLinks(-1);
            // The collection is read from index 1 through Count inclusive, so with 3 links the
            // loop visits 1, 2 and 3.
            for (int i = 1, n = sharedLinks.Count + 1; i < n; i++)
            {
                CyviRelAPI.SharedLinkInfo sharedLink = sharedLinks[i]; 
               
                //Find user which created the link 
                ValueListItem valueListItem = LogicContext.Vault.ValueListItemOperations.GetValueListItemByID( (int)MFBuiltInValueList.MFBuiltInValueListUsers, sharedLink.CreatedByUser);
                
                // Each API link is converted to the web struct, and its creator's display name is
                // taken from the built-in users value list by the CreatedByUser ID.
                CyviRel.Web.Service.Structs.SharedLinkInfo result = new CyviRel.Web.Service.Structs.SharedLinkInfo(sharedLink);
                result.CreatedByUserName = valueListItem.Name; 
                sharedLinkList.Add(result); 
            }
            return sharedLinkList;
        }

        /// <summary>
        /// Creates new shared link.
        /// </summary>
        /// <param name="shareLinkInfo">Share link information.</param>
        /// <returns>Created shared link.</returns>
        [RestMethod("/sharedlinks", Method = "POST")]
        public CyviRel.Web.Service.Structs.SharedLinkInfo CreateShareLinks(CyviRel.Web.Service.Structs.SharedLinkInfo shareLinkInfo)
        {
            return new CyviRel.Web.Service.Structs.SharedLinkInfo(
                LogicContext.Vault.SharedLinkOperations.CreateSharedLink(
                    shareLinkInfo.toMFType()));
        }

        /// <summary>
        /// Gets the share links by vault GUID and access key.
        /// </summary>
        /// <param name="VaultGUID">The vault guid.</param>
        /// <param name="accessKey">The access key.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Invalida accessKey</exception>
        public CyviRel.Web.Service.Structs.SharedLinkInfo GetShareLinks(string VaultGUID, string accessKey)
        {
            // Rejects null, empty or whitespace keys before any connection is opened.
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrWhiteSpace(accessKey))
                throw new Exception("Invalida accessKey");

            var vault = GetConnectionWithAccessKey(VaultGUID, accessKey);
            CyviRel.Web.Service.Structs.SharedLinkInfo res;
            try
            {
                res = getShareLinks(VaultGUID, accessKey, vault);
            }
            finally
            {
                // Runs even if getShareLinks throws, so the access-key session is logged out and
                // the app disconnected on failure too.
                vault.LogOutSilent();

                if (pluginConnection != null && pluginConnection.Application != null)
                {
                    app.Disconnect();
                }
            }

            return res;
        }

        /// <summary>
        /// Get the share links
        /// </summary>
        /// <param name="VaultGUID">Vault GUID</param>
        /// <param name="accessKey">Access key</param>
        /// <param name="vault">Connection to the vault</param>
        /// <returns></returns>
        private CyviRel.Web.Service.Structs.SharedLinkInfo getShareLinks(string VaultGUID, string accessKey, CyviRelAPI.Vault vault)
        {
            CyviRelAPI.SharedLinkInfo sharedLink = vault.SharedLinkOperations.GetSharedLink(accessKey);
            var objID = sharedLink.ObjVer;
            var ov = vault.ObjectOperations.GetObjectInfo(objID, objID.IsLatest(), false);

            // Besides the link's own fields, the returned struct carries the object info for the
            // version the link points to.
            return new CyviRel.Web.Service.Structs.SharedLinkInfo(sharedLink) { objectVersion = ov};
        }

        /// <summary>
        /// The path segment after /sharedlinks/ arrives as the access key of the link to delete,
        /// and the delete runs in the caller's own vault session.
        /// </summary>
        [RestMethod("/sharedlinks/(:path)", Method = "DELETE")]
        public void DeleteShareLinks(string accessKey)
        {
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrWhiteSpace(accessKey))
                throw new Exception("Invalida accessKey");

            LogicContext.Vault.SharedLinkOperations.DeleteSharedLink(accessKey);
        }

    }
}
