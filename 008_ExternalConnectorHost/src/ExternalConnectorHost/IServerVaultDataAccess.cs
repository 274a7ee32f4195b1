using System;
using System.Collections.Generic;
using System.Linq;

using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Vault-side services and metadata lookups that the connector host calls back into.
    /// </summary>
    public interface IServerVaultDataAccess
    {
        /// <summary>
        /// Gets a dictionary containing the provider's extension keys (for name) and CLSIDs (for value).
        /// </summary>
        /// <returns>The dictionary. Contained extension keys and CLSIDs should be unique, so this dictionary's keys and values should also be unique.</returns>
        /// <remarks>Throws an exception if an HKCR key extension registration (i.e only extension key and CLSID) cannot be found in the machine wide registry for extension point MFES-Providers.</remarks>
        System.Collections.Generic.Dictionary<string, string> GetProviderRegistrations();


        /// <summary>
        /// Resolves an upload session number to the path of its file for the calling user.
        /// </summary>
        string GetFilePathOfUploadSession(CallInformation callinfo, int uploadSession);
        List<ItemInfo> SearchForItems(CallInformation callinfo, int propertyDef, string searchString);

        /// <summary>
        /// Looks up the given object IDs as a batch rather than one per call.
        /// </summary>
        SearchResultsItemCollection SearchForObjectsById(CallInformation callinfo, IEnumerable<ObjID> objects);

        /// <summary>
        /// Both the value list and the property definition are passed, so an item is resolved in
        /// the context of the property that refers to it.
        /// </summary>
        ItemInfo GetValueListItem(CallInformation callinfo, int valueList, int propertyDef, int valueListItemId);

        PropertyDef GetPropertyDefinitionInfo(int propertyDef);

        string GetVaultApplicationLocalPath(Guid guidVaultApplication);
        void NotifyIndexers(IndexInfo indexInfo, IndexerEventType eventType);
        /// <summary>
        /// maxLength caps the length of the extracted text.
        /// </summary>
        string GetTextContentForFile(string filePath, int maxLength);
        /// <summary>
        /// The Guid and alias lookups all turn an external identifier into the vault's numeric ID.
        /// </summary>
        int GetValueListItemByGuid(int valueList, string guid);
        int GetPropertyDefIdByGuid(string guid);
        int GetPropertyDefIdByAlias(string alias);
        int GetValueListIdByGuid(string guid);
        int GetValueListIdByAlias(string alias);

        int GetClassIdByAlias(string alias);

        int GetWorkflowIdByAlias(string alias);
        int GetStateIdByAlias(string alias);
        int GetStateTransitionIdByAlias(string alias);
        int GetUserGroupIdByAlias(string alias);
        /// <summary>
        /// Get the native ACL and convert it to MFES native ACL object. 
        /// </summary>
        AccessControlList GetNaclAsAccessControlList(int naclId);

        /// <summary>
        /// Get extension authentication information either from the cache or from the user (via UI if allowed)
        /// </summary>
        /// <param name="callInfo">Current user information, e.g. user to request for and user interaction permission.</param>
        /// <param name="repositoryId">Repository id to get authentication for</param>
        /// <param name="extensionDisplayName">Extension display name to get authentication for</param>
        /// <param name="authPluginConfigurations">Authentication plugin configurations, as configured by server settings</param>
        /// <param name="explicitLogin">Do we request for explicit login</param>
        /// <param name="denyUserInteraction">Is user interaction denied</param>
        /// <returns>Authentication data, if found</returns>
        ExtensionAuthenticationResponse GetExtensionAuthenticationFromUser(CallInformation callInfo, string repositoryId, string extensionDisplayName,
            PluginInfoCollection authPluginConfigurations, bool explicitLogin, out bool denyUserInteraction);

        /// <summary>
        /// Get extension authentication from cache.
        /// </summary>
        /// <param name="userId">Vault user's id.</param>
        /// <param name="easut">Extension authentication special user</param>
        /// <param name="target">Extension authentication target (e.g. repository name)</param>
        /// <param name="authPluginConfigurations">User's extension authentication configurations</param>
        /// <param name="removeIfNotSupported">if true, extension authentication will be removed, if the configurations are not found</param>
        /// <param name="denyUserInteraction">Will always return true, if there was special user context</param>
        /// <returns>Extension authentication data, empty if no data</returns>
        ExtensionAuthenticationResponse GetExtensionAuthenticationFromCache(int userId, ExtensionAuthenticationSpecialUserType easut, string target, PluginInfoCollection authPluginConfigurations, bool removeIfNotSupported, out bool denyUserInteraction);

        /// <summary>
        /// Is extension authentication set for given user+extension target
        /// </summary>
        /// <param name="callInfo">User information, CallInformation.UserID will be used to query authentication cache</param>
        /// <param name="easut">Extension authentication special user type</param>
        /// <param name="target">Extension authentication target, e.g. repository name</param>
        /// <returns>True, if extension authentication has already been set</returns>
        bool IsExtensionAuthenticationSet(CallInformation callInfo, ExtensionAuthenticationSpecialUserType easut, string target);
        /// <summary>
        /// Returns the subjects after resolution against the vault for the calling user.
        /// </summary>
        List<RepositoryAclSubject> ResolveRepositoryAclSubjects(CallInformation callInfo, List<RepositoryAclSubject> subjectsToResolve);
        /// <summary>
        /// Read-only lookup of property definitions by ID, alongside Classes and ObjectTypes below.
        /// </summary>
        IReadOnlyDictionary<int, PropertyDef> PropertyDefs { get; }
        /// <summary>
        /// Lookup table to find a class by its ID.
        /// </summary>
        IReadOnlyDictionary<int, Class> Classes { get; }
        /// <summary>
        /// Lookup dictionary to find an object type by its ID.
        /// </summary>
        IReadOnlyDictionary<int, ObjectTypeBasic> ObjectTypes { get; }
        void ClearMetadataStructureCaches();
        /// <summary>
        /// Raw COM API objects, used where the common types don't cover a need.
        /// </summary>
        CyviRelAPI.Vault Vault { get; }
        CyviRelAPI.UserAccount GetUserAccount(int id);
        /// <summary>
        /// Remove the given objects from this vault.
        /// </summary>
        /// <param name="callinfo">The calling context.</param>
        /// <param name="objects">The items to remove.</param>
        /// <remarks>
        /// <para>Users and user groups will be removed as if using User Management.</para>
        /// </remarks>
        void RemoveObjects(CallInformation callinfo, IEnumerable<ObjID> objects);
        /// <summary>
        /// All four license values come back through out parameters in one call.
        /// </summary>
        void GetLicenseDetails(out bool evaluationMode, out bool evaluationExpired, out string serialNumber, out string licenseCode);
        /// <summary>
        /// These three checks take the same caller and ACL and differ only in which kind of access
        /// is required; each returns whether it is granted.
        /// </summary>
        bool CheckObjectAccess(CallInformation callInfo, AccessControlList acl, CyviRel.Common.Types.Acl.ObjectAccess requiredAccess);
        bool CheckObjectTypeAccess(CallInformation callInfo, AccessControlList acl, CyviRel.Common.Types.Acl.ObjectTypeAccess requiredAccess);
        bool CheckPropertyDefAccess(CallInformation callInfo, AccessControlList acl, CyviRel.Common.Types.Acl.PropertyDefAccess requiredAccess);
        /// <summary>
        /// Add or update extension authentication to server's cache
        /// </summary>
        /// <param name="userId">User to set extension authentication for, ignored if easut is given</param>
        /// <param name="easut">Special user type, if other than none, user id will be ignored</param>
        /// <param name="system">Extension authentication system where authentication is given for</param>
        /// <param name="userLoginAccount">User login account, e.g. username that user has entered to login. If the authentication response did not have user login account in the response, this value will be used.</param>
        /// <param name="earData">Authentication response data</param>
        /// <returns>True, if add/update was successful.</returns>
        bool AddOrUpdateExtensionAuthentication(int userId, ExtensionAuthenticationSpecialUserType easut, string system,
            string userLoginAccount, ExtensionAuthenticationResponse earData);

        /// <summary>
        /// Keyed by the same user, special user type and system as
        /// AddOrUpdateExtensionAuthentication.
        /// </summary>
        bool RemoveExtensionAuthentication(int userId,
            ExtensionAuthenticationSpecialUserType easut, string system);


        /// <summary>
        /// Converts a COM API TypedValue into the common TypedValue type.
        /// </summary>
        TypedValue ConvertTypedValueFromAPIToCommon(CyviRelAPI.TypedValue tv);
        /// <summary>
        /// Links one user identity to its group identities within the named repository.
        /// </summary>
        void AssociateUser(CallInformation callinfo, string repositoryName, RepositoryAclSubject userIdentity, IEnumerable<RepositoryAclSubject> groupIdentities);

        /// <summary>
        /// Pushes the repository's user groups to the vault for the named repository.
        /// </summary>
        void UpdateGroups(CallInformation callinfo, string repositoryName, IEnumerable<RepositoryUserGroup> groups);

        void NotifyIndexingOptionsChange(CallInformation callInfo, string repositoryName);

        /// <summary>
        /// Takes the identities of objects that changed in the external repository.
        /// </summary>
        void NotifyObjectChangedInRepository(List<ObjID> changedIdentities);

        /// <summary>
        /// reportAsWarning selects warning rather than error severity for the report.
        /// </summary>
        void ReportException(string authorIdentity, Exception exception, bool reportAsWarning);

        void NotifyVaultStructureChange();
    }
}
