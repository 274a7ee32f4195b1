/*
 * Converts raw metadata suggestions from an intelligence service into property value suggestions
 * for an object, driven by the processed declaration given to the constructor.
 * MapToPropertyValueSuggestions validates the suggestion, finds the declarations registered under
 * its Type, and applies each declaration's confidence, length and ignore-list filters. It then has
 * MapToPropertyValueSuggestionsForPropertyDefList produce candidates for every declared property.
 * That method resolves text through pre-mapped value terms, through name search with
 * FilterTypedValueResults scoring partial matches, or by proposing a new value, and maps reference
 * suggestions straight to the referenced item. IsNewMetadataForObject drops candidates the object
 * already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Common.Types;
using PropertyValue = CyviRel.Common.Types.PropertyValue;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    public class IntelligenceServiceResultMapper {
        /// <summary>
        /// Only read in this class; when it is null every mapping call returns an empty list.
        /// </summary>
        IntelligenceServiceProcessedDeclaration providerDeclaration;

        public IntelligenceServiceResultMapper(IntelligenceServiceProcessedDeclaration providerDeclaration)
        {
            this.providerDeclaration = providerDeclaration;
        }

        /// <summary>
        /// ValidateRawSuggestion rejects text suggestions longer than this many characters before
        /// any lookup is made.
        /// </summary>
        readonly int MAXIMUM_LENGTH_FOR_SUGGESTION_VALUE = 10000;

        /// <summary>
        /// Returns a new list on every call. The list is empty when there is no declaration, when
        /// the suggestion fails validation or when no declaration is registered under
        /// suggestion.Type. Results from several declarations for the same type are concatenated in
        /// declaration order, so the same value can appear more than once.
        /// </summary>
        public List<CyviRel.Common.Types.PropertyValueSuggestion> MapToPropertyValueSuggestions(
            IServerVaultDataAccess serverAccess,
            CyviRel.Common.Types.CallInformation callinfo,
            MetadataSuggestion suggestion,
            int objectType,
            CyviRel.Common.Types.PropertyValueCollection existingPropertyValues)            
        {
            var valueSuggestions = new List<CyviRel.Common.Types.PropertyValueSuggestion>();
            if (providerDeclaration == null)
            {
                return valueSuggestions;
            }
   
            if (!ValidateRawSuggestion(suggestion))
                return valueSuggestions;

            List<MetadataSuggestionProcessedDeclaration> declarations = null;
            // TypeTermMap is keyed by the declared term with the default case-sensitive comparer,
            // so the suggestion's Type must equal a term exactly.
            providerDeclaration.TypeTermMap.TryGetValue(suggestion.Type, out declarations);

            if (declarations == null)
            {
                return valueSuggestions;
            }

            var textValueSuggestion = suggestion as TextValueMetadataSuggestion;

            foreach(var dec in declarations)
            {
                // A confidence equal to MinConfidence passes here, although
                // FilterTypedValueResults later requires strictly more than MinConfidence.
                if (suggestion.Confidence < dec.AdvancedSettings.Value.MinConfidence)
                    continue;

                // The length and ignore-list checks apply only to text suggestions; reference
                // suggestions get only the confidence check. Example: MinLength 3 drops "AB", and
                // an ignored value "n/a" drops "N/A" because the comparison ignores case.
                if (textValueSuggestion != null)
                {
                    // If the text is too short, ignore this.
                    if (textValueSuggestion.DisplayValue.Length < dec.AdvancedSettings.Value.MinLength)
                        continue;

                    if (dec.AdvancedSettings.Value.IgnoredValues.Any(ignored => ignored.Equals(textValueSuggestion.DisplayValue, StringComparison.InvariantCultureIgnoreCase)))
                        continue;
                }

                // useFilters is always true on this path, so partial name matches are rescored and
                // new values must clear MinConfidenceForNewValues.
                foreach (var propertyValue in
                    MapToPropertyValueSuggestionsForPropertyDefList(
                        serverAccess,
                        callinfo,
                        suggestion, 
                        dec, 
                        true, 
                        objectType))
                {
                    // Can throw ArgumentException for a malformed lookup suggestion, which aborts
                    // the whole call.
                    if (!IsNewMetadataForObject(serverAccess, callinfo, existingPropertyValues, propertyValue, dec))
                        continue;

                    valueSuggestions.Add(propertyValue);
                }
            }

            return valueSuggestions;
        }
        /// <summary>
        /// Rejects suggestions that cannot be mapped at all: an empty Type, empty or over-long
        /// text, or a reference without ObjId. Suggestions of other subclasses pass as long as they
        /// have a Type.
        /// </summary>
        private bool ValidateRawSuggestion(MetadataSuggestion suggestion)
        {
            if (string.IsNullOrEmpty(suggestion.Type))
            {
                return false;
            }

            var textSuggestion = suggestion as TextValueMetadataSuggestion;
            if (textSuggestion != null)
            {
                if (string.IsNullOrEmpty(textSuggestion.DisplayValue))
                {
                    return false;
                }
                if (textSuggestion.DisplayValue.Length > MAXIMUM_LENGTH_FOR_SUGGESTION_VALUE)
                {
                    return false;
                }
            }           

            var refSuggestion = suggestion as VaultReferenceMetadataSuggestion;
            if (refSuggestion != null)
            {
                if (refSuggestion.ObjId == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false only when the suggestion is a lookup the object already holds in one of
        /// the declaration's properties. New-value suggestions, non-lookup suggestions and calls
        /// without existing values always count as new. Existing values are checked against every
        /// property listed in the declaration, not only the one the suggestion targets, so an item
        /// held under a sibling property also suppresses the suggestion.
        /// </summary>
        private static bool IsNewMetadataForObject(
            IServerVaultDataAccess serverAccess,
            CyviRel.Common.Types.CallInformation callinfo,
            PropertyValueCollection existingPropertyValues, 
            PropertyValueSuggestion suggestionLocal, 
            MetadataSuggestionProcessedDeclaration suggestionDec)
        {
            if (existingPropertyValues == null)
                return true;

            if (suggestionLocal.CreatesNewValue)
            {
                return true;
            }

            if (suggestionLocal.Value != null &&
                suggestionLocal.Value.DataType == DataType.Lookup)
            {
                // These checks throw instead of returning, so a lookup suggestion missing any part
                // of its ObjID reaches the caller as an ArgumentException.
                if (suggestionLocal.Value.Value == null)
                {
                    throw new ArgumentException("Suggestion with missing value.");
                }
                if (suggestionLocal.Value.Value.IsNull)
                {
                    throw new ArgumentException("Suggestion with value marked as null.");
                }
                if (suggestionLocal.Value.Value.Lookup == null)
                {
                    throw new ArgumentException("Suggestion with missing lookup value.");
                }
                if (suggestionLocal.Value.Value.Lookup.ObjID == null)
                {
                    throw new ArgumentException("Suggestion with missing lookup content.");
                }

                foreach (var existingValue in existingPropertyValues)
                {


                    // Existing values that are missing, marked null or outside the declaration's
                    // properties are skipped.
                    if (existingValue.Value != null && 
                        existingValue.Value.Value != null 
                        && !existingValue.Value.Value.IsNull 
                        && suggestionDec.Properties.Contains(existingValue.PropertyDef))
                    {
                        // if its a simple lookup property
                        if (existingValue.Value.DataType == DataType.Lookup)
                        {
                            if (existingValue.Value.Value.Lookup != null &&
                                existingValue.Value.Value.Lookup.ObjID != null &&
                                ItemID.EqualityComparer.Equals(existingValue.Value.Value.Lookup.ObjID, suggestionLocal.Value.Value.Lookup.ObjID))
                            {
                                return false;
                            }
                        }
                        // if its a multiselect property
                        else if (existingValue.Value.DataType == DataType.MultiSelectLookup)
                        {
                            // For a multi-select property, any selected item with the same ObjID
                            // counts as already present.
                            if (existingValue.Value.Value.Lookups != null)
                            {
                                foreach (var lookup in existingValue.Value.Value.Lookups)
                                {
                                    if (ItemID.EqualityComparer.Equals(lookup.ObjID, suggestionLocal.Value.Value.Lookup.ObjID))
                                        return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }




        /// <summary>
        /// Builds candidates for every declared property the MetadataSuggestionMapper allows
        /// suggestions for. Text suggestions go first through the pre-mapped ValueTermMap values
        /// and then, as the advanced settings allow, through name matching and new-value creation.
        /// Reference suggestions map the referenced ObjID directly. With useFilters false, name
        /// matches keep the raw confidence and the new-value threshold drops to 0.
        /// </summary>
        private List<PropertyValueSuggestion> MapToPropertyValueSuggestionsForPropertyDefList(
            IServerVaultDataAccess serverAccess,
            CyviRel.Common.Types.CallInformation callinfo,
            MetadataSuggestion suggestion,
            MetadataSuggestionProcessedDeclaration declaration,
            bool useFilters,
            int objectType
            )
        {
            var valueSuggestions = new List<PropertyValueSuggestion>();

            var properties = declaration.Properties;

            double newValueThreshold = (useFilters) ? declaration.AdvancedSettings.Value.MinConfidenceForNewValues : 0;

            foreach (var property in properties)
            {
                // A new mapper is built for each property, so lookups and value creation apply to
                // that property and the object type.
                var mapper = new MetadataSuggestionMapper(serverAccess, callinfo, property, objectType);
                if (!mapper.CanSuggestValue.Value)
                    continue;

                var textValueSuggestion = suggestion as TextValueMetadataSuggestion;

                if (textValueSuggestion != null)
                {
                    if (!string.IsNullOrWhiteSpace(textValueSuggestion.DisplayValue))
                    {
                        bool termExists = false;

                        if (declaration.ValueTermMap != null)
                        {
                            List<TypedValue> values = null;
                            // The keys were lowercased with ToLower when the map was built, and
                            // the same culture-sensitive ToLower is used here to match them. A key
                            // that is present with an empty list still sets termExists, which
                            // turns off the fallback paths below.
                            declaration.ValueTermMap.TryGetValue(textValueSuggestion.DisplayValue.ToLower(), out values);
                            if (values != null)
                            {
                                termExists = true;
                                foreach (var value in values)
                                {
                                    List<ObjID> objIDs = new List<ObjID>();
                                    // Pre-mapped values must be lookups. A multi-select value
                                    // contributes every selected item, and any other data type
                                    // throws, which aborts the mapping.
                                    if (value.DataType == DataType.Lookup)
                                    {
                                        objIDs.Add(value.Value.Lookup.ObjID);
                                    }
                                    else if (value.DataType == DataType.MultiSelectLookup)
                                    {
                                        objIDs.AddRange(value.Value.Lookups.Select(lookup => lookup.ObjID).ToList());
                                    }
                                    else
                                    {
                                        throw new ArgumentException("Only lookup values accepted");
                                    }

                                    // Set the value.
                                    foreach (ObjID objID in objIDs)
                                    {
                                        // Items the mapper cannot resolve for this property come
                                        // back null and are skipped.
                                        TypedValue typedValue = mapper.GetTypedValue(objID);
                                        if (typedValue != null)
                                            valueSuggestions.Add(new PropertyValueSuggestion(
                                                                    typedValue.GetDisplayValue(),
                                                                    new PropertyValue(property, typedValue),
                                                                    (float)textValueSuggestion.Confidence,
                                                                    textValueSuggestion.IsTrustedByDefault));
                                    }
                                }
                            }
                        }

                        // should we check text-based matching?
                        bool checkTextBasedMatchingAlways =
                            (declaration.ValueTermMap == null && declaration.AdvancedSettings.Value.AllowNewValuesByTextBasedMatchingWithoutPremappedValues);
                        // Without a ValueTermMap, name matching always runs and new values depend
                        // on AllowNewValuesByTextBasedMatchingWithoutPremappedValues. With a map,
                        // name matching runs only for an unmapped term when
                        // AllowTextBasedMatchingAsFallback is set.
                        bool checkTextBasedMatchingAsFallback =
                            (declaration.ValueTermMap != null && !termExists && declaration.AdvancedSettings.Value.AllowTextBasedMatchingAsFallback);
                        // New values on the fallback path also need
                        // AllowNewValuesByTextBasedMatchingAsFallback, and they are offered only
                        // when foundExistingItems stays false.
                        bool checkTextBasedMatchingForNewValueCreationAsFallback =
                            (checkTextBasedMatchingAsFallback && declaration.AdvancedSettings.Value.AllowNewValuesByTextBasedMatchingAsFallback);
                        if (declaration.ValueTermMap == null || checkTextBasedMatchingAsFallback)
                        {
                            // Text-based matching

                            var typedValueSuggestionName = textValueSuggestion.DisplayValue;

                            // Strip the value back.
                            if (typedValueSuggestionName.Length > 100)
                            {
                                // Only lookup-based properties shorten the search name to its
                                // first 100 characters, and the shortened name is also the one
                                // proposed as a new value; text properties keep the full value.
                                if (mapper.PropertyDef.Datatype == DataType.Lookup || mapper.PropertyDef.Datatype == DataType.MultiSelectLookup)
                                {
                                    typedValueSuggestionName = typedValueSuggestionName.Substring(0, 100);
                                }
                            }

                            // Find name.
                            var results = mapper.GetTypedValues(typedValueSuggestionName);

                            // Check if exact match found by above function
                            bool exactMatchFound = false;

                            // exactMatchFound is set only by FilterTypedValueResults, so the
                            // unfiltered branch never blocks new-value creation this way.
                            bool foundExistingItems = false;

                            if (results.Any())
                            {
                                if (useFilters)
                                {
                                    // Example: with PartialMatchIgnoreThreshold 3 and five scored
                                    // matches for "river", only results whose display value equals
                                    // "river" (ignoring case) are kept, which may leave none.
                                    var filtered = FilterTypedValueResults(results, textValueSuggestion, property, declaration, out exactMatchFound);
                                    // If there are a lot of partial matches, ignore them and add suggestion for exact match only
                                    if (filtered.Count() > declaration.AdvancedSettings.Value.PartialMatchIgnoreThreshold)
                                    {
                                        filtered = filtered.Where(y => y.DisplayValue.Equals(textValueSuggestion.DisplayValue, StringComparison.InvariantCultureIgnoreCase));
                                    }
                                    if (filtered.Any())
                                    {
                                        valueSuggestions.AddRange(filtered);
                                        foundExistingItems = true;
                                    }                                    
                                }
                                else
                                {
                                    // Without filters, every name match is kept at the
                                    // suggestion's own confidence.
                                    foreach (var value in results)
                                    {
                                        valueSuggestions.Add(new PropertyValueSuggestion(
                                                    value.GetDisplayValue(),
                                                    new PropertyValue(property, value),
                                                    (float)textValueSuggestion.Confidence,
                                                    textValueSuggestion.IsTrustedByDefault));
                                        foundExistingItems = true;
                                    }
                                }
                            }
                            // Add new item suggestion only if we are allowed to add this term.
                            if ((checkTextBasedMatchingAlways || (checkTextBasedMatchingForNewValueCreationAsFallback && !foundExistingItems)) && 
                                    !exactMatchFound && 
                                    mapper.CanSuggestNewValue.Value && 
                                    ShouldCreateNewItemBasedOnValue(textValueSuggestion, newValueThreshold))
                            {
                                // The final true marks this as a new-value suggestion, which
                                // IsNewMetadataForObject always accepts. Under
                                // checkTextBasedMatchingAlways a new value can be proposed
                                // alongside existing matches, while the fallback path proposes one
                                // only when nothing existing was added.
                                valueSuggestions.Add(new PropertyValueSuggestion(property, typedValueSuggestionName, (float)textValueSuggestion.Confidence, textValueSuggestion.IsTrustedByDefault, true));
                            }
                        }
                    }
                }
                else if (suggestion is VaultReferenceMetadataSuggestion)
                {
                    // Reference suggestions apply only to lookup, multi-select lookup, text and
                    // multi-line text properties; properties of other types yield nothing for
                    // them.
                    var refSuggestion = (VaultReferenceMetadataSuggestion)suggestion;
                    // Make only text and reference suggestions:
                    if (
                            mapper.PropertyDef.Datatype == DataType.Lookup ||
                            mapper.PropertyDef.Datatype == DataType.MultiSelectLookup ||
                            mapper.PropertyDef.Datatype == DataType.Text ||
                            mapper.PropertyDef.Datatype == DataType.MultiLineText)
                    {
                        // GetTypedValue resolves the referenced item for this property. A null
                        // result, or a display value on the ignore list compared ignoring case,
                        // drops the candidate.
                        var typedValue = mapper.GetTypedValue(refSuggestion.ObjId);
                        if (typedValue != null)
                        {
                            if (!declaration.AdvancedSettings.Value.IgnoredValues.Any(ignored => ignored.Equals(typedValue.GetDisplayValue(), StringComparison.InvariantCultureIgnoreCase)))
                            {
                                valueSuggestions.Add(new PropertyValueSuggestion(
                                                            typedValue.GetDisplayValue(),
                                                            new PropertyValue(property, typedValue),
                                                            (float)refSuggestion.Confidence,
                                                            refSuggestion.IsTrustedByDefault));
                            }
                        }
                    }
                }
            }

            return valueSuggestions;
        }

        /// <summary>
        /// Scores name-search results against the suggestion text and keeps those whose adjusted
        /// confidence is strictly above MinConfidence. exactMatchFound becomes true when any lookup
        /// name equals the text ignoring case, or when a returned lookup name does not contain the
        /// text at all; either case blocks a new value in the caller. Non-lookup results keep
        /// multiplier 1.
        /// </summary>
        private IEnumerable<PropertyValueSuggestion> FilterTypedValueResults(IEnumerable<TypedValue> tvs, 
            TextValueMetadataSuggestion suggestion,
            int propertyDef,
            MetadataSuggestionProcessedDeclaration declaration, out bool exactMatchFound)
        {
            var valueConfidenceMapping = new List<PropertyValueSuggestion>();
            exactMatchFound = false;
            foreach (var tv in tvs)
            {
                double multiplier = 1.0;
                if (tv.DataType == DataType.Lookup ||
                    tv.DataType == DataType.MultiSelectLookup)
                {
                    if (!string.IsNullOrEmpty(suggestion.DisplayValue))
                    {
                        // Both sides are lowercased with the invariant culture, unlike the
                        // culture-sensitive ToLower used for ValueTermMap keys.
                        string valLower = tv.Value.Lookup.Name.ToLowerInvariant();
                        string suggestionValue = suggestion.DisplayValue.ToLowerInvariant();
                        if (valLower.Contains(suggestionValue))
                        {
                            if (suggestionValue == valLower)
                            {
                                // An exact match keeps multiplier 1, so it survives only if the
                                // raw confidence is above MinConfidence.
                                exactMatchFound = true;
                            }
                            else
                            {
                                if (!valLower.StartsWith(suggestionValue))
                                {
                                    // A match that does not sit at the start of the name is scaled
                                    // by StartsWithPenalty.
                                    multiplier *= declaration.AdvancedSettings.Value.StartsWithPenalty;
                                }

                                var valueParts = SplitString(valLower);
                                if (declaration.AdvancedSettings.Value.PenaltyOnExtraCharacters)
                                {
                                    // Only the first word that contains the whole text is
                                    // measured. Text spanning several words fits in no single
                                    // word, so it gets no extra-character penalty.
                                    var containingPart = valueParts.FirstOrDefault(str => str.Contains(suggestionValue));
                                    if (containingPart != null)
                                    {
                                        int extraCharacters = containingPart.Length - suggestionValue.Length;
                                        // The constant is about ln 5 / 5, so the penalty is 5
                                        // raised to minus extra/5: 1 for 0 extra characters, about
                                        // 0.525 for 2 and 0.2 for 5.
                                        double penalty = Math.Pow(Math.E, -0.321888 * extraCharacters);
                                        //key assumptions for this log-like function is:
                                        // 1) the penalty should be 1 for zero extra characters
                                        // 2) the penalty should be ~0.5 for 2 extra characters
                                        multiplier *= penalty;
                                    }
                                }

                                // Example: text "river" in the name "north river-office" splits
                                // into one word against three, so extraWords is 2. With a
                                // StartsWithPenalty of 0.8 and an ExtraWordPenalty of 0.9, a
                                // confidence of 0.9 becomes 0.9 × 0.8 × 0.81 ≈ 0.58.
                                int extraWords = valueParts.Count() - SplitString(suggestionValue).Count();
                                multiplier *= Math.Pow(declaration.AdvancedSettings.Value.ExtraWordPenalty, extraWords);
                            }
                        }
                        else
                        {
                            // The value does not contain the suggestion; don't propose a new value.
                            exactMatchFound = true;                            
                        }
                    }
                }
                // The comparison is strict, so a result scored exactly at MinConfidence is
                // dropped.
                double adjustedConfidence = multiplier * suggestion.Confidence;
                if (adjustedConfidence > declaration.AdvancedSettings.Value.MinConfidence)
                {
                    valueConfidenceMapping.Add(new PropertyValueSuggestion(tv.GetDisplayValue(), new PropertyValue(propertyDef, tv), (float)adjustedConfidence, suggestion.IsTrustedByDefault));
                }
            }

            return valueConfidenceMapping;
        }

        /// <summary>
        /// Splits on whitespace and then on hyphens, dropping empty pieces; "north  river-office"
        /// with two spaces gives north, river, office.
        /// </summary>
        private IEnumerable<string> SplitString(string str)
        {
            var splitWithSpaces = str.Split();
            var splitWithDashes = new List<string>();
            foreach (var portion in splitWithSpaces)
            {
                splitWithDashes.AddRange(portion.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return splitWithDashes;
        }

        /// <summary>
        /// Trusted suggestions bypass the threshold. Otherwise confidence must be strictly greater,
        /// so with a threshold of 0 any positive confidence qualifies.
        /// </summary>
        private bool ShouldCreateNewItemBasedOnValue(MetadataSuggestion value, double minConfidenceForNewValues)
        {
            return value.IsTrustedByDefault || value.Confidence > minConfidenceForNewValues;
        }
    }
}
