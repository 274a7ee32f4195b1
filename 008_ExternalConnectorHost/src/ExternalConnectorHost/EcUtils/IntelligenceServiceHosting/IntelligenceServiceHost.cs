/*
 * Hosts automatic metadata providers built from loaded intelligence services and answers
 * suggestion requests by querying every provider in parallel. Start keeps only the intelligence
 * services, stores the vault data, server access and domain map objects that later calls read, and
 * then builds each service's enabled providers. The provider list is guarded by a reader-writer
 * lock: creation, replacement and Stop take it for writing, while request and status paths read it
 * inside the application host's read lock. A request is passed to each provider, each provider's
 * output is capped and mapped to property value suggestions, and the combined results are
 * deduplicated and sorted by quality.
 */
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.TerminologyProviderHosting;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Types = CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    public class IntelligenceServiceHost : MarshalByRefObject
    {
        /// <summary>
        /// These stay null until Start assigns them, and Stop sets the vault data access back to
        /// null.
        /// </summary>
        IServerVaultDataAccess serverVaultDataAccess = null;
        IServerAccess serverAccess = null;
        /// <summary>
        /// Supplies ApplicationLock, which the request and status paths hold for reading around
        /// their work.
        /// </summary>
        ApplicationHost applicationHost = null;
        /// <summary>
        /// InvalidateProvider uses this to find the remote domain of the application that owns a
        /// service.
        /// </summary>
        IRemoteDomainMap domainMap = null;

        public IntelligenceServiceHost(ApplicationHost applicationHost)
        {
            this.applicationHost = applicationHost;
        }

        /// <summary>Validates whether the automatic metadata service is implemented correctly.</summary>
        /// <result>True is the service implements the correct interface; false if not.</result>
        internal static bool IsRecognizableService(IService service)
        {
            // The as-cast yields null for any other service type, so such a service is reported as
            // not recognizable.
            return (service as IIntelligenceService != null);
        }

        /// <summary>
        /// Taken for writing whenever the provider list changes and for reading while it is
        /// enumerated.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim intelligenceProvidersRWLock = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Each entry pairs a provider handle with its processed declaration, which carries the
        /// per-provider timeout and the per-term suggestion cap. InvalidateProvider replaces this
        /// list with a filtered copy rather than editing it in place.
        /// </summary>
        List<IntelligenceProviderWithProcessedDeclaration> intelligenceProviders = new List<IntelligenceProviderWithProcessedDeclaration>();
        /// <summary>
        /// One handle per intelligence service, kept even when none of its providers is enabled, so
        /// GetSupportedTerms can still find the service by provider name.
        /// </summary>
        private List<RemoteHandle<IIntelligenceService>> services = new List<RemoteHandle<IIntelligenceService>>();

        public void Start(CyviRelAPI.Vault adminVault, IServerVaultDataAccess serverVaultDataAccess, IRemoteDomainMap domainMap, IServerAccess serverAccess, IEnumerable<RemoteHandle<IService>> serviceHandles)
        {
            // The handles are filtered first, and the fields are assigned before any provider is
            // created, because provider population and error reporting read serverVaultDataAccess.
            List<RemoteHandle<IService>> supportingServiceHandles = new List<RemoteHandle<IService>>();

            foreach (var serviceHandle in serviceHandles)
            {
                if (serviceHandle.Value is IIntelligenceService)
                {
                    supportingServiceHandles.Add(serviceHandle);
                }
            }

            this.serverVaultDataAccess = serverVaultDataAccess;
            this.serverAccess = serverAccess;
            this.domainMap = domainMap;

            foreach (var serviceHandle in supportingServiceHandles)
            {
                CreateProvidersFromService(adminVault, serviceHandle);
            }
        }

        /// <summary>
        /// Creates the enabled automatic metadata suggestion provider instances of a service.
        /// </summary>
        /// <param name="adminVault">The vault used for the operations.</param>
        /// <param name="service">The automatic metadata suggestion service.</param>
        public void CreateProvidersFromService(CyviRelAPI.Vault adminVault, RemoteHandle<IService> service)
        {
            // A handle that is not an intelligence service is ignored and nothing is added.
            var service_ = service.Value as IIntelligenceService;
            if (service_ == null)
                return;

            // The whole service is processed under the write lock, so a request never sees only
            // some of the service's providers.
            using (this.intelligenceProvidersRWLock.Write())
            {
                this.services.Add(RemoteHandle.Wrap(service_, service.RemoteDomain));

                foreach (var providerName in service_.GetConfiguredInstances())
                {
                    // Each provider gets its own try block, so one failing provider is reported
                    // and skipped while the rest are still created.
                    try
                    {
                        // The admin vault serves as the transaction vault both for the enabled
                        // check and for creating the provider.
                        IOperationContext operationContext = new OperationContext() { TransactionVault = adminVault };

                        if (!service_.IsProviderEnabled(operationContext, providerName))
                            continue;

                        // The provider is tied to the same remote domain as the service that
                        // created it.
                        var provider = new RemoteHandle<IIntelligenceProvider>(service_.CreateProvider(operationContext, providerName), service.RemoteDomain);

                        var providerWithProcessed = new IntelligenceProviderWithProcessedDeclaration(RemoteHandle.Wrap(service_, service.RemoteDomain), provider, service.RemoteDomain);

                        // Populate derives the processed declaration from the provider's
                        // declaration. If it throws, the provider is reported and never added to
                        // the list.
                        providerWithProcessed.Populate(this.serverVaultDataAccess, provider.Value.Declaration);

                        this.intelligenceProviders.Add(providerWithProcessed);
                    }
                    catch (Exception ex)
                    {
                        ProviderErrorReporting.ReportError(providerName, ex, this.serverVaultDataAccess);
                    }
                }
            }
        }

        /// <summary>Instructs the intelligence service host that it is about to stopped.</summary>
        public void PrepareToStop()
        {
        }

        /// <summary>Stops the intelligence service host using the specified vault for a transaction.</summary>
        /// <param name="permanentVault"> The vault. </param>
        public void Stop(CyviRelAPI.Vault permanentVault)
        {
            // Holding the write lock makes in-flight requests finish, and keeps new ones waiting,
            // until disposal and clearing are done.
            using (this.intelligenceProvidersRWLock.Write())
            {
                foreach (var provider in this.intelligenceProviders)
                {
                    var disposableProvider = provider.Provider as IDisposable;
                    if (disposableProvider != null)
                    {
                        // Exceptions from Dispose are swallowed so that the remaining providers
                        // are still disposed and the named values are still removed.
                        try
                        {
                            disposableProvider.Dispose();
                        }
                        catch
                        { }
                    }
                }

                // All JSON named values under this namespace are read and then removed by name
                // through the vault passed to Stop.
                var namedValueName = "CyviRel.Configuration.ProviderDomains";
                var namedValues = permanentVault.NamedValueStorageOperations.GetNamedValues(CyviRelAPI.MFNamedValueType.MFValueTypeJson, namedValueName);
                permanentVault.NamedValueStorageOperations.RemoveNamedValues(CyviRelAPI.MFNamedValueType.MFValueTypeJson, namedValueName, namedValues.Names);

                this.serverVaultDataAccess = null;
                // Once cleared, requests return an empty result and HasActiveServices reports
                // false until providers are created again.
                this.intelligenceProviders.Clear();
            }
        }

        public Types.AutomaticMetadataResult GetAutomaticMetadataForFiles(CyviRelAPI.Vault vault, Types.CallInformation callinfo, Types.AutomaticMetadataRequest request, CyviRelAPI.PropertyValues existingPropertyValues, IList<string> files)
        {
            // The application read lock is held for the whole request, including the parallel wait
            // and the post-processing.
            using (this.applicationHost.ApplicationLock.Read())
            {
                // With no providers, an empty result is returned at once and no files are wrapped.
                if (this.intelligenceProviders.Count == 0)
                    return new Types.AutomaticMetadataResult();

                var providerResourceCollection = new FileContentSourceCollection();

                // A null or empty file list gives an empty content collection. Each path becomes
                // an on-disk content source read through serverAccess.
                if (files != null && files.Any())
                {
                    foreach (var file in files)
                    {
                        providerResourceCollection.Add(new FileContentSourceOnDisk(this.serverAccess, file));
                    }
                }

                // One request object is shared by all providers running in parallel.
                var providerRequest = new HostMetadataRequest(existingPropertyValues, providerResourceCollection, request.CustomData);

                // A concurrent bag is needed because providers add items from several threads. Its
                // order carries no meaning, and the final sort orders the results.
                ConcurrentBag<Types.PropertyValueSuggestion> propertyValueSuggestionsTS = new ConcurrentBag<Types.PropertyValueSuggestion>();

                using (this.intelligenceProvidersRWLock.Read())
                {
                    // Running the parallel loop inside a task lets the caller bound the wait
                    // without blocking on the slowest provider indefinitely.
                    var task = Task.Factory.StartNew(() =>
                    {
                        Parallel.ForEach(this.intelligenceProviders, providerInstance =>
                        {
                            foreach (var item in GetAutomaticMetadataForFilesForSingleProvider(providerInstance, vault, callinfo, request, providerRequest))
                            {
                                propertyValueSuggestionsTS.Add(item);
                            }
                        });
                    });

                    // Add one second to the maximum timeout, we don't want to break the functionality on the provider timeout
                    var maximumTimeout = this.intelligenceProviders.Select(p => p.ProcessedDeclaration.TimeoutSeconds).Max() + 1;

                    // The boolean result of Wait is ignored. After the timeout, whatever
                    // suggestions are already in the bag are used, and unfinished provider calls
                    // keep running in the background. For example, providers with 10 and 30 second
                    // timeouts give a 31 second wait.
                    task.Wait(TimeSpan.FromSeconds(maximumTimeout));
                }

                // The bag's contents are copied into the result so that post-processing can
                // regroup them.
                var result = new Types.AutomaticMetadataResult();
                foreach (var item in propertyValueSuggestionsTS)
                {
                    result.PropertyValueSuggestions.Add(item);
                }

                PostProcessPropertyValueSuggestions(result);

                return result;
            }
        }

        /// <summary>
        /// Returns an empty list when the provider is not targeted, is disabled, or declares no
        /// suggestions. Otherwise it extracts metadata, caps it per type, maps it to property
        /// suggestions and optionally adds a diagnostics suggestion.
        /// </summary>
        private IList<Types.PropertyValueSuggestion> GetAutomaticMetadataForFilesForSingleProvider(IntelligenceProviderWithProcessedDeclaration providerInstance, CyviRelAPI.Vault vault, Types.CallInformation callinfo, Types.AutomaticMetadataRequest request, MetadataRequest providerRequest)
        {
            List<Types.PropertyValueSuggestion> suggestions_providerInstance = new List<Types.PropertyValueSuggestion>();

            // Skip providers that aren't specifically targeted in the request.
            if (!this.IsTargetProvider(providerInstance.Provider.Value, request))
                return suggestions_providerInstance;

            // Skip the provider, if it is not enabled.
            if (!providerInstance.Provider.Value.Declaration.Enabled)
                return suggestions_providerInstance;

            // Also, the provider must support some automatic metadata suggestions.
            if (!(providerInstance.Provider.Value.Declaration.Suggestions.Any()))
                return suggestions_providerInstance;

            // Any exception is reported, and the suggestions gathered before the failure are still
            // returned, so one provider cannot fail the whole request.
            try
            {
                // Call the automatic metadata processing function in the provider.
                var operationContext = new OperationContext() { TransactionVault = vault };

                // Get the automatic metadata from the provider instance.
                var suggestionResponse = providerInstance.Provider.Value.ExtractMetadata(operationContext, providerRequest);

                // Pick only maximum number of suggestions from the result.
                var suggestions = new List<MetadataSuggestion>();
                // Each suggestion type keeps only its highest-confidence entries. With a cap of 2
                // and confidences 0.9, 0.5 and 0.7 for one type, the 0.9 and 0.7 entries are kept.
                foreach (var grp in suggestionResponse.Suggestions.GroupBy(s => s.Type))
                {
                    suggestions.AddRange(grp
                        .OrderByDescending(s => s.Confidence)
                        .Take((int)providerInstance.ProcessedDeclaration.MaxNumberOfSuggestionsPerTerm)
                        .ToList());
                }

                // Map metadata suggestions into PropertyValueSuggestions
                var suggestionMapper = new IntelligenceServiceResultMapper(providerInstance.ProcessedDeclaration);

                // The diagnostics text is appended only when the declaration names a diagnostics
                // property.
                string diagnosticsOutput = "";
                foreach (var suggestion in suggestions)
                {
                    // Suggestion kinds other than text and vault reference show an empty value in
                    // the diagnostics text.
                    string suggestionValue = "";

                    if (suggestion is TextValueMetadataSuggestion)
                    {
                        suggestionValue = ((TextValueMetadataSuggestion)suggestion).DisplayValue.Trim();
                    }
                    else if (suggestion is VaultReferenceMetadataSuggestion)
                    {
                        var suggestion2 = (VaultReferenceMetadataSuggestion)suggestion;
                        // A vault reference is shown by its object type and id, because it has no
                        // display text.
                        suggestionValue = $@"Type: {suggestion2.ObjId.Type}, Id: {suggestion2.ObjId.ID}";
                    }

                    // One metadata suggestion may map to zero, one or several property value
                    // suggestions.
                    var propertySuggestions = suggestionMapper.MapToPropertyValueSuggestions(this.serverVaultDataAccess, callinfo, suggestion, request.ObjectType, request.PropertyValues);

                    foreach (var item in propertySuggestions)
                    {
                        suggestions_providerInstance.Add(item);
                    }

                    if (providerInstance.Provider.Value.Declaration.DiagnosticsOutputPropertyDefId != null)
                    {
                        // Each source suggestion yields a line of type, value and confidence with
                        // two decimals, such as "Type: value (0.87)", followed by one indented
                        // line per mapped property.
                        diagnosticsOutput += $"{suggestion.Type}: {suggestionValue} ({suggestion.Confidence:F2})\n";
                        foreach (var propertySuggestion in propertySuggestions)
                        {
                            string propertyDef = "<empty>";
                            // The property definition name is looked up in the vault data. When
                            // the lookup gives null, "<empty>" is shown.
                            var pd = this.serverVaultDataAccess.PropertyDefs[propertySuggestion.PropertyDef];
                            if (pd != null)
                                propertyDef = pd.Name;

                            // An asterisk after the value marks a suggestion that would create a
                            // new value.
                            var newIndicator = propertySuggestion.CreatesNewValue ? "*" : "";

                            diagnosticsOutput += $" --> {propertyDef}: {propertySuggestion.DisplayValue}{newIndicator} ({propertySuggestion.Quality:F2})\n";
                        }

                        diagnosticsOutput += "\n";
                    }
                }

                if (providerInstance.Provider.Value.Declaration.DiagnosticsOutputPropertyDefId != null)
                {
                    // Create a diagnostics property
                    var diagnosticsPropertyValue = new Types.TypedValue(Types.DataType.MultiLineText, diagnosticsOutput);
                    // The diagnostics suggestion carries the full text as its display value,
                    // quality 1, and false for creating a new value. It is added even when no
                    // suggestions produced any text.
                    var suggestion = new Types.PropertyValueSuggestion(diagnosticsOutput, new Types.PropertyValue(providerInstance.Provider.Value.Declaration.DiagnosticsOutputPropertyDefId.Value, diagnosticsPropertyValue), 1, false);

                    suggestions_providerInstance.Add(suggestion);
                }
            }
            catch (Exception e)
            {
                ProviderErrorReporting.ReportError(providerInstance.Provider.Value.Name, e, this.serverVaultDataAccess);
                // A second, host-level warning records the provider name and the calling user's
                // id.
                ProviderErrorReporting.ReportWarning("CyviRel", "Unexpected failure in processing the metadata " +
                    $" suggestions from '{providerInstance.Provider.Value.Name}' for user '{callinfo.UserID}'");
            }

            return suggestions_providerInstance;
        }

        public IEnumerable<Term> GetSupportedTerms(IOperationContext operationContext, string providerName, string baseTerm, TermRelationFlags flags)
        {
            List<Term> terms = new List<Term>();
            // The first service whose configured instances include the provider name is used. Each
            // candidate service is asked for its instance list during the search.
            var service = this.services.Find(o => o.Value.GetConfiguredInstances().Contains(providerName));
            if (service != null)
            {
                var terminology = service.Value.GetTerminology(operationContext, providerName);
                if (terminology != null)
                {
                    var thesaurus = terminology.Thesaurus;
                    if (thesaurus != null)
                    {
                        // An empty list is returned when no service matches or when the
                        // terminology or its thesaurus is null.
                        terms = TermHelper.GetTerms(baseTerm, flags, thesaurus);
                    }
                }
            }
            return terms;
        }

        /// <summary>
        /// Gets whether there are active automatic metadata services.
        /// </summary>
        /// <param name="hasActiveServices">Is there an active service.</param>
        public void HasActiveServices(out bool hasActiveServices)
        {
            // The result starts as false and becomes true at the first enabled provider. Returning
            // from inside the using blocks still releases both locks.
            using (this.applicationHost.ApplicationLock.Read())
            {
                hasActiveServices = false;

                using (this.intelligenceProvidersRWLock.Read())
                {
                    foreach (var providerInstance in this.intelligenceProviders)
                    {
                        if (providerInstance.Provider.Value.Declaration.Enabled)
                        {
                            hasActiveServices = true;
                            return;
                        }
                    }
                }
            }
        }

        private void PostProcessPropertyValueSuggestions(Types.AutomaticMetadataResult result)
        {
            // Lookup and non-lookup suggestions are split, and each set is grouped by property,
            // case-insensitive display value and normalized value through GroupingKey.
            var groupedByValue = result.PropertyValueSuggestions.Where(x => x.Value.DataType == Types.DataType.Lookup).GroupBy(x => new GroupingKey(x.Value, x.PropertyDef, x.DisplayValue));
            var groupedByValue2 = result.PropertyValueSuggestions.Where(x => x.Value.DataType != Types.DataType.Lookup).GroupBy(x => new GroupingKey(x.Value, x.PropertyDef, x.DisplayValue));

            // The collection is replaced, so the grouped queries above are enumerated before the
            // new collection is filled.
            result.PropertyValueSuggestions = new Types.PropertyValueSuggestionCollection();

            foreach (var suggestionGroup in groupedByValue2)
            {
                // For non-lookup values, only the highest-quality suggestion of each group is
                // kept.
                result.PropertyValueSuggestions.Add(suggestionGroup.OrderByDescending(i => i.Quality).FirstOrDefault());
            }

            foreach (var suggestionGroup in groupedByValue)
            {
                // A lone lookup suggestion is kept as is.
                if (suggestionGroup.Count() == 1)
                {
                    result.PropertyValueSuggestions.Add(suggestionGroup.FirstOrDefault());
                }
                else if (suggestionGroup.Count() > 1)
                {
                    // Several lookup suggestions are kept only when their values compare equal as
                    // typed values, and then only the highest-quality one survives. Two lookups
                    // with the same name but different items fall into one group under the
                    // name-based key and differ here, so the whole group is dropped.
                    if (suggestionGroup.GroupBy(g => g.Value).Count() == 1)
                    {
                        result.PropertyValueSuggestions.Add(suggestionGroup.OrderByDescending(i => i.Quality).FirstOrDefault());
                    }
                }
            }

            // The final list is ordered by quality, highest first, whatever order the groups were
            // added in.
            result.PropertyValueSuggestions = new Types.PropertyValueSuggestionCollection(result.PropertyValueSuggestions.OrderByDescending(x => x.Quality).ToList());
        }

        /// <summary>
        /// Gives suggestions value equality for GroupBy by comparing a normalized tuple of value,
        /// property and display value.
        /// </summary>
        private class GroupingKey
        {
            public GroupingKey(Types.TypedValue value, int propertyDef, string displayValue)
            {
                this.Value = value;
                this.PropertyDef = propertyDef;
                this.DisplayValue = displayValue;
            }

            private Types.TypedValue Value { get; set; }

            private int PropertyDef { get; set; }

            private string DisplayValue { get; set; }

            public override bool Equals(object obj)
            {
                // Reference equality short-circuits, and a non-GroupingKey argument is never
                // equal.
                if (obj == this) return true;
                return !(obj is GroupingKey other) ? false : this.GetComparisonKey().Equals(other.GetComparisonKey());
            }

            public override int GetHashCode()
            {
                // The hash code comes from the same tuple that Equals compares, so equal keys
                // always land in the same group.
                return this.GetComparisonKey().GetHashCode();
            }

            private Tuple<Types.TypedValue, int, string> GetComparisonKey()
            {
                // The display value is lowercased so that display text differing only in case
                // groups together. A null display value stays null.
                var ciDisplayValue = this.DisplayValue?.ToLower();

                if (this.Value == null)
                {
                    return new Tuple<Types.TypedValue, int, string>(null, this.PropertyDef, ciDisplayValue);
                }
                else
                {
                    Types.TypedValue typedValue;
                    switch (this.Value.DataType)
                    {
                        case Types.DataType.Lookup:
                            // Lookups are compared only by the lookup's name, as text, so distinct
                            // items with the same name share a key.
                            typedValue = new Types.TypedValue(Types.DataType.Text, this.Value.Value.Lookup.Name);
                            break;
                        case Types.DataType.MultiLineText:
                        case Types.DataType.Text:
                            // Text values are lowercased so that they compare without regard to
                            // case.
                            typedValue = new Types.TypedValue(this.Value.DataType, this.Value.Value?.Text?.ToLower());
                            break;
                        default:
                            // Other data types fall back to the typed value's own equality.
                            typedValue = this.Value;
                            break;
                    }

                    return new Tuple<Types.TypedValue, int, string>(typedValue, this.PropertyDef, ciDisplayValue);
                }
            }
        }

        private bool IsTargetProvider(IIntelligenceProvider providerInstance, Types.AutomaticMetadataRequest request)
        {
            // If the request doesn't specify providers, then all providers are targeted.
            if (request.IntelligenceServices == null || request.IntelligenceServices.Count == 0)
                return true;

            // Otherwise, only the listed providers are targeted.
            foreach (var providerName in request.IntelligenceServices)
            {
                // The match on provider name is exact and case-sensitive.
                if (providerName == providerInstance.Name)
                    return true;
            }

            // Unspecified providers are skipped.
            return false;
        }

        /// <summary>
        /// Called when a service (typically) has changed.  Either creates a new provider
        /// instance or replaces an existing instance.
        /// </summary>
        public void InvalidateProvider(IOperationContext operationContext, IIntelligenceService service, Guid applicationGuid, string providerName, bool recreate)
        {
            // Removal and recreation happen under one write lock, so no request sees the provider
            // missing without its replacement.
            using (this.intelligenceProvidersRWLock.Write())
            {
                // Try to find an existing one.
                var existing = this.intelligenceProviders.FirstOrDefault(o => o.Provider.Value.Name == providerName);

                // Clear out the existing provider if it exists - either it has been removed/disabled or it will be replaced.
                this.intelligenceProviders = this.intelligenceProviders.Where(o => o.Provider.Value.Name != providerName).ToList();

                // The old instance is disposed only after it has left the list, so a new
                // enumeration never reaches a disposed provider.
                if (existing != null)
                    existing.Dispose();

                // Recreate the provider instance.
                if (recreate && service.IsProviderEnabled(operationContext, providerName))
                {
                    // The provider is bound to the remote domain of the owning application, not to
                    // the domain of the original service handle.
                    var domain = this.domainMap.GetRemoteDomainByApplicationGuid(applicationGuid);

                    if (domain == null)
                    {
                        // At this point the old provider is already removed and disposed, so a
                        // missing domain leaves no provider under that name.
                        throw new ArgumentNullException(nameof(domain));
                    }

                    var provider = RemoteHandle.Wrap(service.CreateProvider(operationContext, providerName), domain);

                    var providerWithPackage = new IntelligenceProviderWithProcessedDeclaration(RemoteHandle.Wrap(service, domain), provider, domain);
                    // If Populate throws, the exception propagates and the new provider is not
                    // added.
                    providerWithPackage.Populate(this.serverVaultDataAccess, provider.Value.Declaration);

                    this.intelligenceProviders.Add(providerWithPackage);
                }
            }
        }
    }
}
