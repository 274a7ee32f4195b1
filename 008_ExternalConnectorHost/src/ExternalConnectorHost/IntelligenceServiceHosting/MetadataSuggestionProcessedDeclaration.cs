/*
 * Holds the resolved form of one metadata suggestion declaration: the property definition IDs it
 * may fill, its advanced settings handle and an optional map from lowercased instance terms to
 * pre-mapped values. IntelligenceServiceProcessedDeclaration sets AdvancedSettings and then calls
 * PopulateProperties and PopulateValueTermMappings. IntelligenceServiceResultMapper reads all
 * three.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Generic;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    public class MetadataSuggestionProcessedDeclaration
    {
        public List<int> Properties { get; internal set; } = new List<int>();

        public MetadataSuggestionProcessedDeclaration()
        {
        }
        public RemoteHandle<MetadataSuggestionAdvancedDeclaration> AdvancedSettings { get; internal set; }
        /// <summary>
        /// Stays null when there are no instance terms, which the result mapper treats as having no
        /// pre-mapped values at all.
        /// </summary>
        public Dictionary<string, List<TypedValue>> ValueTermMap { get; internal set; }

        /// <summary>
        /// Replaces Properties on each call. By object type, a property definition qualifies when
        /// it is based on the value list named by TypeId, is not an owner property and has no
        /// automatic value. By property definition, the single ID qualifies only if it exists and
        /// has no automatic value. Other modes leave the list empty.
        /// </summary>
        public void PopulateProperties(IServerVaultDataAccess serverVaultDataAccess, MetadataSuggestionDeclaration suggestion)
        {
            Properties = new List<int>();
            if (suggestion.Mode == TermMode.ByObjectType && suggestion.TypeId != null)
            {
                foreach (var pd in serverVaultDataAccess.PropertyDefs.Values)
                {
                    if (pd.IsBasedOnValueList && 
                        pd.ValueList == suggestion.TypeId &&
                        !pd.IsOwnerPropertyDef &&
                        pd.AutomaticPropertyValueType == AutomaticPropertyValueType.None)
                    {
                        Properties.Add(pd.ID);
                    }
                }
            }
            else if (suggestion.Mode == TermMode.ByPropertyDefinition && suggestion.PropertyDefId != null)
            {
                PropertyDef propertyDef = null;
                serverVaultDataAccess.PropertyDefs.TryGetValue(suggestion.PropertyDefId.Value, out propertyDef);
                if (propertyDef != null && propertyDef.AutomaticPropertyValueType == AutomaticPropertyValueType.None)
                {
                    Properties.Add(suggestion.PropertyDefId.Value);
                }
            }
        }

        public void PopulateValueTermMappings(IServerVaultDataAccess serverVaultDataAccess, MetadataSuggestionDeclaration suggestion)
        {
            if(suggestion.InstanceTerms != null)
            {
                foreach (var instance in suggestion.InstanceTerms)
                {
                    if (this.ValueTermMap == null)
                    {
                        this.ValueTermMap = new Dictionary<string, List<TypedValue>>();
                    }

                    var termKeyName = instance.Term;
                    List<TypedValue> values;
                    // Keys use culture-sensitive ToLower, so terms that differ only in case share
                    // one list; the result mapper looks them up the same way.
                    if (!ValueTermMap.TryGetValue(termKeyName.ToLower(), out values))
                    {
                        values = new List<TypedValue>();
                        ValueTermMap[termKeyName.ToLower()] = values;
                    }

                    var valueForInstance = serverVaultDataAccess.ConvertTypedValueFromAPIToCommon(instance.GetValue(serverVaultDataAccess.Vault));
                    // The key is created before the value is checked, so a term whose value is
                    // null or uninitialized leaves an empty list. The result mapper still counts
                    // that as a known term and skips its text-matching fallback.
                    if (valueForInstance != null && valueForInstance.DataType != DataType.Uninitialized)
                    {
                        // Set the value.
                        values.Add(valueForInstance);
                    }
                }
            }
        }
    }





}
