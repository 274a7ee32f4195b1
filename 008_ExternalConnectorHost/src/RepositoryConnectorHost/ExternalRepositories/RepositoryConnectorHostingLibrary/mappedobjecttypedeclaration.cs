using System;
using System.Collections.Generic;
using System.Linq;
using CyviRelAPI;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Holds the external property to property definition mapping information for a single
    /// external type which has been mapped to an object type.
    /// </summary>
    public class MappedObjectTypeDeclaration
    {
        /// <summary>
        /// The object type.
        /// </summary>
        public int ObjectTypeId { get; private set; }
        /// <summary>
        /// The external property name to property def ID mapping.
        /// </summary>
        public Dictionary<string, int> ExtPropertyNameToPropertyDefId { get; protected internal set; } = new Dictionary<string, int>();
        /// <summary>
        /// The property def ID to external property name mapping.
        /// </summary>
        public Dictionary<int, string> PropertyDefIdToExtPropertyName { get; protected internal set; } = new Dictionary<int, string>();

        /// <summary>
        /// Creates the mapping information for the object type.
        /// </summary>
        /// <param name="objectTypeId">The CyviRel object type.</param>
        /// <param name="objectTypeDeclaration">The external type declaration.</param>
        public MappedObjectTypeDeclaration(int objectTypeId, ObjectTypeDeclaration objectTypeDeclaration)
        {
            // The ID is set before the mappings are built, because BuildMappings can throw on a
            // missing external type or on duplicate mappings.
            this.ObjectTypeId = objectTypeId;
            this.BuildMappings(objectTypeDeclaration);
        }

        /// <summary>
        /// Builds the property mappings from the ext type.
        /// </summary>
        /// <param name="objectTypeDeclaration"></param>
        protected void BuildMappings(ObjectTypeDeclaration objectTypeDeclaration)
        {
            // Sanity.
            if(string.IsNullOrEmpty(objectTypeDeclaration.ExternalType))
                throw new System.ApplicationException($"External type must be specified.");

            // Store the mappings.
            this.ExtPropertyNameToPropertyDefId.Clear();
            // Both maps are rebuilt from scratch so they stay exact inverses of each other.
            this.PropertyDefIdToExtPropertyName.Clear();
            // If Properties is null, both maps stay empty.
            if (objectTypeDeclaration.Properties != null)
            {
                foreach(var prop in objectTypeDeclaration.Properties)
                {
                    // Skip properties that are not mapped.
                    if (string.IsNullOrEmpty(prop.ExternalProperty))
                        continue;
                    // A property is mapped only when it has both an external name and a property
                    // def ID; entries missing either are skipped silently.
                    if (false == prop.PropertyDefId.HasValue)
                        continue;
                    // Make sure we don't have a mapping already.
                    if (this.ExtPropertyNameToPropertyDefId.ContainsKey(prop.ExternalProperty))
                        throw new System.ApplicationException($"The external property \"{prop.ExternalProperty}\" has been mapped to an " +
                            "CyviRel property more than once. Remove the duplicate mappings to resolve the issue.");
                    // The mapping must be one-to-one in both directions. A throw here leaves both
                    // maps filled up to the duplicate.
                    if (this.PropertyDefIdToExtPropertyName.ContainsKey(prop.PropertyDefId.Value))
                        throw new System.ApplicationException($"The CyviRel property (ID: {prop.PropertyDefId.Value}) has been mapped to an " +
                            "external property more than once. Remove the duplicate mappings to resolve the issue.");
                    // Add the mapping.
                    this.ExtPropertyNameToPropertyDefId.Add(prop.ExternalProperty, prop.PropertyDefId.Value);
                    this.PropertyDefIdToExtPropertyName.Add(prop.PropertyDefId.Value, prop.ExternalProperty);
                }
            }
        }
    }
}
