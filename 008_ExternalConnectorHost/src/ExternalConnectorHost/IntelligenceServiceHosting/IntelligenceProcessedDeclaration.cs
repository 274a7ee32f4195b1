/*
 * Turns an intelligence service declaration into the lookup structures used when mapping
 * suggestions: TypeTermMap groups processed suggestion declarations by their term, and the timeout
 * and per-term limit are copied across. Populate walks the declared suggestions and skips any that
 * are null, lack the ID their mode needs or have no term. For each remaining one it wraps the
 * advanced settings for the given remote domain and lets MetadataSuggestionProcessedDeclaration
 * resolve its properties and value terms. A second call adds to the existing lists rather than
 * replacing them.
 */
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Common.Types;
using CyviRel.Common;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System.Runtime.Remoting;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
   public class IntelligenceServiceProcessedDeclaration       
   {
        public Dictionary<string, List<MetadataSuggestionProcessedDeclaration>> TypeTermMap { get; internal set; } = new Dictionary<string, List<MetadataSuggestionProcessedDeclaration>>();
        /// <summary>
        /// Holds 10 until Populate copies the declared value.
        /// </summary>
        public uint MaxNumberOfSuggestionsPerTerm { get; internal set; } = 10;

        public IntelligenceServiceProcessedDeclaration()
        {
        }

        public uint TimeoutSeconds { get; internal set; }

        public void Populate(IServerVaultDataAccess serverVaultDataAccess, IntelligenceServiceDeclaration declaration, RemoteDomain domain)
        {
           // Set the values.
            foreach (var suggestion in declaration.Suggestions)
            {
                // Skip empty points.
                if (suggestion == null)
                    continue;
                // Check the constraint...
                if (suggestion.Mode == TermMode.ByObjectType)
                {
                    // ... we must have property or type ID...
                    if (suggestion.TypeId == null)
                        continue;
                }
                // Suggestions in modes other than these two pass the ID checks unfiltered.
                if (suggestion.Mode == TermMode.ByPropertyDefinition)
                {
                    if (suggestion.PropertyDefId == null)
                        continue;
                }
                var term = suggestion.Term;
                if (string.IsNullOrEmpty(term))
                    continue;

                MetadataSuggestionProcessedDeclaration processed = new MetadataSuggestionProcessedDeclaration();
                processed.AdvancedSettings = RemoteHandle.Wrap(suggestion.AdvancedSettings, domain);
                // A missing settings handle throws and ends Populate; suggestions already added
                // stay in the map, and the timeout and limit are not copied.
                if (processed.AdvancedSettings == null)
                {
                    throw new ApplicationException("Missing 'suggestion.AdvancedSettings'.");
                }
                processed.PopulateProperties(serverVaultDataAccess, suggestion);
                processed.PopulateValueTermMappings(serverVaultDataAccess, suggestion);

                List<MetadataSuggestionProcessedDeclaration> values;
                // Suggestions that share a term keep their declaration order in one list.
                if (!this.TypeTermMap.TryGetValue(term, out values))
                {
                    values = new List<MetadataSuggestionProcessedDeclaration>();
                    this.TypeTermMap[term] = values;
                }
                values.Add(processed);
            }
            TimeoutSeconds = declaration.TimeoutInSeconds;
            MaxNumberOfSuggestionsPerTerm = declaration.MaxNumberOfSuggestionsPerTerm;
        }
    }
}
