/*
 * Holds one object that has been mapped from a repository response. It keeps the object's type,
 * identities, search result, properties, access control list and last change time. Only the search
 * result supplies the object ID and repository ID. The access control list is kept apart from the
 * properties so that it can be handled separately.
 */
using CyviRel.Common.Types;
using System;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Every member except Response can be replaced after construction.
	/// </summary>
	public class MappedObjectInfoAndProperties
	{
		/// <summary>
		/// Original response from the provider. Is NULL if this object does not originate from the provider.
		/// </summary>
		public CyviRel.Extensibility.ExternalRepositories.ObjectVersionDataResponse Response { get; private set; }
		public int ObjectType { get; set; }
		/// <summary>
		/// Kept next to CurrentIdentity, so a changed identity can be detected by comparing the
		/// two.
		/// </summary>
		public CyviRel.Extensibility.ExternalRepositories.Identity OriginalIdentity { get; set; }
		
		public CyviRel.Extensibility.ExternalRepositories.Identity CurrentIdentity { get; set; }
		public CyviRel.Common.Types.SearchResultsItem ObjectInfo { get; set; }
		public PropertyValueCollection Properties { get; set; }
		/// <summary>
		/// Read from ObjectInfo each time it is used, so it throws if ObjectInfo is null.
		/// </summary>
		public ObjID ObjID => ObjectInfo.ObjID;
		public ExternalRepositoryID ExternalRepositoryID => ObjectInfo.ExternalRepositoryID;

		// Store ACL separately, since we know better than the provider whether it should be updated
		public AccessControlList Acl { get; set; }

		/// <summary>
		/// The time used when deciding whether the object changed after an earlier point in time.
		/// </summary>
		public DateTime LastModifiedDateForIndexing { get; set; }

		public MappedObjectInfoAndProperties(int objectType, 
			CyviRel.Extensibility.ExternalRepositories.Identity originalIdentity,
			CyviRel.Extensibility.ExternalRepositories.Identity currentIdentity,
			CyviRel.Common.Types.SearchResultsItem objectInfo, 
			PropertyValueCollection properties,
			AccessControlList acl,
			DateTime lastModifiedDateForIndexing,
			CyviRel.Extensibility.ExternalRepositories.ObjectVersionDataResponse response)
		{
			this.ObjectType = objectType;
			this.OriginalIdentity = originalIdentity;
			this.CurrentIdentity = currentIdentity;
			this.ObjectInfo = objectInfo;
			this.Properties = properties;
			this.Acl = acl;
			this.LastModifiedDateForIndexing = lastModifiedDateForIndexing;
			this.Response = response;
		}

		/// <summary>
		/// Returns the object type, the original identity and the properties. It leaves out the
		/// current identity and the access control list.
		/// </summary>
		public Tuple<int, CyviRel.Extensibility.ExternalRepositories.Identity, CyviRel.Common.Types.PropertyValueCollection> GetAsPropertyValueTuple()
			=> Tuple.Create(this.ObjectType, this.OriginalIdentity, this.Properties);
	}
}
