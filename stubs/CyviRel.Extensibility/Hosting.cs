// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// the requests the host makes of a connector (namespace Hosting.ExternalRepositories), written from 008's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Extensibility.Hosting.ExternalRepositories
{
    /// <summary>Identities of the latest versions.</summary>
    public static class Latest
    {
        public static ObjectVersionIdentity ObjectVersionIdentity(string type, string id) => new ObjectVersionIdentity(type, id, null, 0);

        public static ObjectVersionIdentity ObjectVersionIdentity(ObjectIdentity identity) => ObjectVersionIdentity(identity.Type, identity.Id);

        public static FileVersionIdentity FileVersionIdentity(string id) => new FileVersionIdentity(id, null, 0);
    }

    /// <summary>How a part of a request is to be handled.</summary>
    [Serializable]
    public class RequestPart
    {
        public RequestPartUsage Usage { get; set; } = RequestPartUsage.NotNeeded;
    }

    /// <summary>What the host asks of a connector about object versions.</summary>
    [Serializable]
    public class HostObjectVersionDataRequest
    {
        public HostObjectVersionDataRequest(RepositoryConnectorDeclaration declaration, IReadOnlyCollection<string> types, IReadOnlyCollection<string> properties)
        {
            Types = types?.ToList() ?? new List<string>();
            Properties = properties?.ToList() ?? new List<string>();
        }

        public List<string> Types { get; private set; }
        public List<string> Properties { get; private set; }
        public RequestPart ObjectVersionInfo { get; private set; } = new RequestPart();
        public RequestPart PropertiesPart { get; private set; } = new RequestPart();
        public RequestPart Permissions { get; private set; } = new RequestPart();
        public RequestPart Location { get; private set; } = new RequestPart();
        public RequestPart IndexingInfo { get; private set; } = new RequestPart();

        public bool PermissionsRequired => Permissions.Usage == RequestPartUsage.Required;
        public bool HasRequestedData => new[] { ObjectVersionInfo, PropertiesPart, Permissions, Location, IndexingInfo }.Any(part => part.Usage != RequestPartUsage.NotNeeded);

        public HostObjectVersionDataRequest SetObjectInfoRequest(RequestPartUsage usage) { ObjectVersionInfo.Usage = usage; return this; }
        public HostObjectVersionDataRequest SetPropertiesRequest(RequestPartUsage usage) { PropertiesPart.Usage = usage; return this; }

        /// <summary>Asks for the given properties only.</summary>
        public HostObjectVersionDataRequest SetPropertiesRequest(RequestPartUsage usage, IEnumerable<string> properties)
        {
            PropertiesPart.Usage = usage;
            if (properties != null)
                Properties = properties.ToList();
            return this;
        }
        public HostObjectVersionDataRequest SetPermissionsRequest(RequestPartUsage usage) { Permissions.Usage = usage; return this; }
        public HostObjectVersionDataRequest SetLocationRequest(RequestPartUsage usage) { Location.Usage = usage; return this; }
        public HostObjectVersionDataRequest SetIndexingInfoRequest(RequestPartUsage usage) { IndexingInfo.Usage = usage; return this; }
    }

    [Serializable]
    public class HostFolderDataRequest
    {
        public enum ObjectDataRequestCopyBehaviour
        {
            CopyOriginal = 0,
            CopyOriginalOmitData = 1,
        }

        public HostFolderDataRequest(RepositoryConnectorDeclaration declaration) { }

        public RequestPart FolderInfo { get; private set; } = new RequestPart();
        public RequestPart Permissions { get; private set; } = new RequestPart();
        public RequestPart ObjectData { get; private set; } = new RequestPart();
        public HostObjectVersionDataRequest ObjectDataRequest { get; private set; }

        public bool PermissionsRequired => Permissions.Usage == RequestPartUsage.Required;
        public bool HasRequestedData => FolderInfo.Usage != RequestPartUsage.NotNeeded || Permissions.Usage != RequestPartUsage.NotNeeded || ObjectData.Usage != RequestPartUsage.NotNeeded;

        public HostFolderDataRequest SetFolderInfoRequest(RequestPartUsage usage) { FolderInfo.Usage = usage; return this; }
        public HostFolderDataRequest SetPermissionsRequest(RequestPartUsage usage) { Permissions.Usage = usage; return this; }
        public HostFolderDataRequest SetObjectDataRequest(RequestPartUsage usage, HostObjectVersionDataRequest request)
        {
            ObjectData.Usage = usage;
            ObjectDataRequest = request;
            return this;
        }

        /// <summary>A request with nothing asked; the object data request of the original is copied (with or without its data parts).</summary>
        public static HostFolderDataRequest CreateEmpty(HostFolderDataRequest original, ObjectDataRequestCopyBehaviour behaviour)
        {
            var result = new HostFolderDataRequest(null);
            if (behaviour == ObjectDataRequestCopyBehaviour.CopyOriginal)
                result.SetObjectDataRequest(original.ObjectData.Usage, original.ObjectDataRequest);
            return result;
        }
    }

    [Serializable]
    public class HostFolderContentsRequest
    {
        public HostFolderContentsRequest(RepositoryConnectorDeclaration declaration) { }

        public int? ResultLimit { get; private set; }
        public HostObjectVersionDataRequest ObjectDataRequest { get; set; }

        public HostFolderContentsRequest SetResultLimit(int? limit) { ResultLimit = limit; return this; }
    }

    [Serializable]
    public class HostUserDataRequest
    {
        public RequestPart UserInfo { get; private set; } = new RequestPart();
        public RequestPart AssociationProperties { get; private set; } = new RequestPart();
        public RequestPart GroupMemberships { get; private set; } = new RequestPart();

        public HostUserDataRequest SetGroupMemberships(RequestPartUsage usage) { GroupMemberships.Usage = usage; return this; }

        public HostUserDataRequest SetUserInfo(RequestPartUsage usage) { UserInfo.Usage = usage; return this; }
        public HostUserDataRequest SetAssociationProperties(RequestPartUsage usage) { AssociationProperties.Usage = usage; return this; }
    }

    [Serializable]
    public class HostUserGroupDataRequest
    {
        public HostUserGroupDataRequest(RepositoryConnectorDeclaration declaration) { }

        public RequestPart AssociationProperties { get; private set; } = new RequestPart();
        public RequestPart Members { get; private set; } = new RequestPart();
        public RequestPart UserGroupInfo { get; private set; } = new RequestPart();

        public HostUserGroupDataRequest SetUserGroupInfoRequest(RequestPartUsage usage) { UserGroupInfo.Usage = usage; return this; }
        public HostUserGroupDataRequest SetUserGroupMembersRequest(RequestPartUsage usage) { Members.Usage = usage; return this; }

        public HostUserGroupDataRequest SetAssociationProperties(RequestPartUsage usage) { AssociationProperties.Usage = usage; return this; }
    }

    /// <summary>The vault user behind a session.</summary>
    [Serializable]
    public class HostCyviRelUserInfo
    {
        public HostCyviRelUserInfo(CyviRel.Common.Types.CyviRelUserType userType, int userId) { UserType = userType; UserId = userId; }

        public CyviRel.Common.Types.CyviRelUserType UserType { get; private set; }
        public int UserId { get; private set; }
    }

    [Serializable]
    public class HostRepositorySessionInformation : CyviRel.Extensibility.Authentication.RepositorySessionInformation
    {
        public HostRepositorySessionInformation(CyviRel.Extensibility.Authentication.AuthenticationData authenticationData, AuthenticationReason reason,
            CyviRel.Extensibility.Authentication.IAuthenticationDataStore store, HostCyviRelUserInfo user)
        {
            AuthenticationData = authenticationData;
            AuthenticationReason = reason;
            User = user;
        }

        public HostCyviRelUserInfo User { get; private set; }
    }
}
