namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
    using CyviRel.Extensibility.ExternalRepositories;

    /// <summary>
    /// Maps the external connector declaration
    /// to an object that is used in internal connector declaration
    /// and to help translate data back and forth.
    /// </summary>
    public class MappedRepositoryConnectorDeclaration
    {
        /// <summary>
        /// Mapping of external type names to descriptions of those object types.
        /// </summary>
        public Dictionary<string, MappedObjectTypeDeclaration> ObjectTypeNameMap { get; } = new Dictionary<string, MappedObjectTypeDeclaration>();

        /// <summary>
        /// List of external properties that are mapped in the object type declarations.
        /// </summary>
        public ReadOnlyCollection<string> Properties { get; private set; } = null;

        /// <summary>
        /// List of external types that are mapped in the object type declarations.
        /// </summary>
        public ReadOnlyCollection<string> Types { get; private set; } = null;

        /// <summary>
        /// Constructor for containing mapping information from the external repository connector
        /// declaration sent to the host.
        /// </summary>
        /// <param name="declarationHandle">Handle the connector declaration.</param>
        public MappedRepositoryConnectorDeclaration(RemoteHandle<RepositoryConnectorDeclaration> declarationHandle)
        {
            this.BuildMappings(declarationHandle);
        }

        /// <summary>
        /// Checks if the given external type name has been mapped to an actual CyviRel object type.
        /// </summary>
        /// <param name="externalTypeName">External type name as a string.</param>
        /// <returns>Is mapped or not.</returns>
        public bool IsExternalTypeMapped(string externalTypeName)
        {
            // Only the found/not-found result is needed, so the resolved declaration is discarded.
            MappedObjectTypeDeclaration ignore = null;
            return this.TryResolveObjectType(externalTypeName, out ignore);
        }

        /// <summary>
        /// Get the matching object type declaration from external type name.
        /// Supports wildcard matching.
        /// </summary>
        /// <param name="objectType">The object type id or name in external repo.</param>
        /// <param name="resolvedObjectType">The outupt declaration if resolved or null if not.</param>
        /// <returns>Return true if this mapping contains the object type or false if not.</returns>
        public bool TryResolveObjectType(string objectType, out MappedObjectTypeDeclaration resolvedObjectType)
        {
            // Null or empty throws instead of returning false. IsExternalTypeMapped therefore
            // throws on such input too.
            if(string.IsNullOrEmpty(objectType))
            {
                throw new System.ArgumentException("Connector returned empty object type.");
            }

            MappedObjectTypeDeclaration info = null;
            if (!this.ObjectTypeNameMap.TryGetValue(objectType, out info))
            {
                // A declared external type of "*" acts as a catch-all. It is consulted only after
                // an exact match fails, so a specific mapping always wins over the wildcard.
                this.ObjectTypeNameMap.TryGetValue("*", out info);
            }

            if(info != null)
            {
                resolvedObjectType = info;
                return true;
            }
            else
            {
                resolvedObjectType = null;
                return false;
            }
        }

        /// <summary>
        /// Build mappings from the externa connector declaration to an object
        /// this class instance could use in the future.
        /// </summary>
        /// <param name="declarationHandle">The external connector declaration.</param>
        protected void BuildMappings(RemoteHandle<RepositoryConnectorDeclaration> declarationHandle)
        {
            if(declarationHandle.Value.ObjectTypes == null)
            {
                throw new NullReferenceException();
            }

            // Clearing first means a rebuild starts empty, so the duplicate check below only sees
            // entries from this declaration.
            this.ObjectTypeNameMap.Clear();

            // Sets collapse property names shared by several types into one entry. The resulting
            // lists have no guaranteed order.
            var propertyNames = new HashSet<string>();
            var typeNames = new HashSet<string>();
            foreach(var objectType in declarationHandle.Value.ObjectTypes)
            {
                // Entries without an object type id or an external type are skipped without error.
                // They appear neither in the map nor in Types or Properties.
                if(objectType.ObjectTypeId == null || string.IsNullOrEmpty(objectType.ExternalType))
                {
                    continue;
                }

                // Do not allow the same mapping to be added twice
                if (this.ObjectTypeNameMap.ContainsKey(objectType.ExternalType))
                {
                    throw new ApplicationException($"The external type \"{objectType.ExternalType}\" has been mapped to an " +
                            "CyviRel object type more than once. Remove the duplicate mappings to resolve the issue.");
                }

                // Create index entry
                var info = new MappedObjectTypeDeclaration(objectType.ObjectTypeId.Value, objectType);
                this.ObjectTypeNameMap.Add(objectType.ExternalType, info);
                typeNames.Add(objectType.ExternalType);

                // Gether property mapping names
                propertyNames.UnionWith(info.ExtPropertyNameToPropertyDefId.Keys);
            }

            // Types and Properties are assigned only after the loop finishes. If a duplicate
            // throws, they keep their previous values (null on the first build), while the map
            // keeps the entries added before the throw.
            this.Types = new ReadOnlyCollection<string>(typeNames.ToList());
            this.Properties = new ReadOnlyCollection<string>(propertyNames.ToList());
        }
    }
}
