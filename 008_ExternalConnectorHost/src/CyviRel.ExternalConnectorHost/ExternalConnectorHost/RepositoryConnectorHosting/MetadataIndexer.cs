/*
 * Converts crawler output for an external repository into metadata indexing results: one result
 * per object found and one per removed object, each holding a single version entry. Found objects
 * get their properties, files and, if enabled, ACLs from the host in one bulk call. Removed
 * objects get empty placeholders marked as destroyed. In both conversions every result carries an
 * "ignored" logical timestamp except the last, which takes the batch's afterBatch timestamp.
 * VerifyBatch then drops later duplicates by identity, and GetObjID returns a result's object ID.
 */
using System.Collections.Generic;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using PropertyValue = CyviRel.Common.Types.PropertyValue;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Represents the metadata indexer. The metadata indexer retrieves information about the vault objects,
    /// like their properties and object version data.
    /// </summary>
    public class MetadataIndexer : IndexerBase<MetadataIndexingResult, MetadataIndexingParameters>
    {
        /// <summary>
        /// The base class receives an IndexInfo tagged as metadata for this repository. It also
        /// receives the declaration's flag for notifying the server about changes during indexing,
        /// which is read through declarationHandle.Value while the constructor runs.
        /// </summary>
        public MetadataIndexer(string externalRepository,
            ApplicationHosting.CrossDomain.RemoteHandle<RepositoryConnectorDeclaration> declarationHandle, RepositoryCrawler crawler, RepositoryConnectorHost host) : base(new IndexInfo {ExternalRepository = externalRepository, IndexedDataType = IndexedDataType.Metadata}, declarationHandle, crawler, host, declarationHandle.Value.SearchIndexOptions.MetadataIndexingOptions.NotifyServerAboutChangesDuringIndexing)
        {}

        protected override IReadOnlyList<MetadataIndexingResult> ConvertToIndexerResults(IReadOnlyList<ObjectVersionIdentity> foundObjects, LogicalTimestamp afterBatch, MetadataIndexingParameters customParameters)
        {
            // One host call fetches data for the whole batch. ACLs are requested for host
            // evaluation only when ACL indexing is enabled in the indexer options, so pd.Acl can
            // be null and is replaced below.
            var propertyData =
                this.Host.GetObjectInfoAndPropertiesFromSingleProviderIfAvailable(
                    CallContext.Background, MissingValues.Ignore, this.RepositoryName, foundObjects.ToList(),
                    RepositoryIndexerOptions.IndexAccessControlLists ? RequestPartUsage.HostEvaluatesThis : RequestPartUsage.NotNeeded,
                    RequestPartUsage.CalledProviderEvaluatesThis
                    ).ToList();

            // Updated versions have a logical timestamp of "ignored":
            var updatedVersionsLogicalTimestamp = LogicalTimestamp.Ignored();

            var result = new List<MetadataIndexingResult>();
            // Null entries from the host call are skipped, so the result can be shorter than
            // foundObjects.
            foreach (var pd in propertyData.Where(pd => pd != null))
            {
                var objectIDInfo = new ObjIDInfoForMIX
                {
                    ObjID = pd.ObjectInfo.ObjectLevelInfo.ObjID,
                    LatestCheckedInVersion = pd.ObjectInfo.Version,
                    VersionForMIX = updatedVersionsLogicalTimestamp,
                    ObjectFlags = pd.ObjectInfo.ObjectLevelInfo.ItemFlags,
                    LastModifiedForIndexing = pd.LastModifiedDateForIndexing
                };

                // A missing ACL becomes an empty AccessControlList instead of staying null.
                var objectVerInfoForMIX = new ObjVerInfoForMIX
                {
                    Acl = pd.Acl ?? new AccessControlList(),
                    ExtIdStatus = ExtIdStatus.NotSet,
                    ExtId = null,
                    Files = pd.ObjectInfo.Files,
                    ObjVer = new ObjVer(pd.ObjectInfo.ObjectLevelInfo.ObjID, pd.ObjectInfo.Version),
                    OriginalObjID = pd.ObjectInfo.ObjectLevelInfo.OriginalObjID
                };

                var objVerData = new ObjVerDataForMIX
                {
                    ObjVerInfoForMIX = objectVerInfoForMIX,
                    ObjectData = pd.ObjectInfo,
                    PropertyValues = pd.Properties,
                    VersionCommnentHistory = new PropertyValue()
                };
                var objectVerDataForMix = new List<ObjVerDataForMIX> { objVerData };
                // The identity is derived from the ObjVer built from the host's data rather than
                // taken from foundObjects, so it reflects what the provider returned.
                var metadataIndexingResult = new MetadataIndexingResult
                {
                    ObjectIdentity = objVerData.ObjVerInfoForMIX.ObjVer.ToIdentity(),
                    Object = objectIDInfo,
                    Versions = objectVerDataForMix
                };

                result.Add(metadataIndexingResult);
            }

            // Set the logical timestamp of the batch:
            if (result.Count > 0)
                result.Last().Object.VersionForMIX = afterBatch;

            // With three results, the first two keep the ignored timestamp and only the third
            // carries afterBatch. If every host entry was null, the list is empty and no result
            // records the batch timestamp.
            return result;
        }


        protected override IReadOnlyList<MetadataIndexingResult> ConvertToRemovedIndexerResults(IReadOnlyList<ConnectorCallResult> removedObjects, LogicalTimestamp afterBatch, MetadataIndexingParameters customParameters)
        {
            // Updated versions have a logical timestamp of "ignored":
            var updatedVersionsLogicalTimestamp = LogicalTimestamp.Ignored();

            var result = new List<MetadataIndexingResult>();
            foreach (var removedObject in removedObjects)
            {
                // A removed object has only its ID, taken by casting OriginalObjVer, so it is
                // marked Destroyed and gets an empty version, empty flags and DateTime.MinValue.
                var objectIDInfo = new ObjIDInfoForMIX
                {
                    ObjID = (ObjID)removedObject.OriginalObjVer,
                    Destroyed = true,
                    LatestCheckedInVersion = new ObjVerVersion(),
                    VersionForMIX = updatedVersionsLogicalTimestamp,
                    ObjectFlags = new ItemFlags(),
                    LastModifiedForIndexing = System.DateTime.MinValue
                };

                // The placeholder version points at the latest version of the removed object and
                // has no ACL entries, files or original ID.
                var objectVerInfoForMIX = new ObjVerInfoForMIX
                {
                    Acl = new AccessControlList(),
                    ExtIdStatus = ExtIdStatus.NotSet,
                    ExtId = null,
                    Files = new ObjectFileCollection(),
                    ObjVer = new ObjVer((ObjID)removedObject.OriginalObjVer, ObjVerVersion.Latest()),
                    OriginalObjID = new ObjID()
                };

                var objVerData = new ObjVerDataForMIX
                {
                    ObjVerInfoForMIX = objectVerInfoForMIX,
                    ObjectData = new ObjectVersionEx(),
                    PropertyValues = new PropertyValueCollection(),
                    VersionCommnentHistory = new PropertyValue()
                };
                var objectVerDataForMix = new List<ObjVerDataForMIX> { objVerData };
                // Unlike found objects, the identity here comes straight from the call result's
                // OriginalObjectVersionIdentity.
                var metadataIndexingResult = new MetadataIndexingResult
                {
                    ObjectIdentity = removedObject.OriginalObjectVersionIdentity,
                    Object = objectIDInfo,
                    Versions = objectVerDataForMix
                };

                result.Add(metadataIndexingResult);
            }

            // Set the logical timestamp of the batch:
            if (result.Count > 0)
                result.Last().Object.VersionForMIX = afterBatch;

            return result;
        }

        /// <summary>
        /// Edits the list in place, so callers see the shortened batch.
        /// </summary>
        protected override void VerifyBatch(IList<MetadataIndexingResult> results)
        {
            // Make sure that the results won't contain multiple objects with the same id, because that would cause an error:
            var existingIds = new HashSet<Identity>();
            int i = 0;
            while (i < results.Count)
            {
                var current = results[i];
                // Checking for existence first keeps the first occurrence of each object and removes the later duplicates.
                if (existingIds.Contains(current.ObjectIdentity))
                {
                    ProviderErrorReporting.ReportWarning(this.RepositoryName, $"Crawler of the vault \"{this.Host.GetVaultGuid()}\" returned a duplicate " +
                        $"of the object: {current.ObjectIdentity.ToString()}.");
                    // Removing at i shifts the later items down, so i is not advanced. For
                    // example, with IDs [A, B, A, A], i = 2 removes A twice in a row, leaving [A,
                    // B].
                    results.RemoveAt(i);
                    continue; 
                }
                // The identity is recorded only after passing the check, so the first occurrence
                // is the one kept.
                i++;
                existingIds.Add(current.ObjectIdentity);
            }
        }

        protected override ObjID GetObjID(MetadataIndexingResult result)
        {
            // For removed objects this is the ID cast from OriginalObjVer.
            return result.Object.ObjID;
        }

    }
}
