using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;
using System.Linq;
using ConnectorCallResult = CyviRel.Extensibility.ExternalRepositories.CallResult<CyviRel.Common.Types.ObjID>;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	public class FileDataIndexer : IndexerBase<FileDataIndexingResult, FileDataIndexingParameters>
	{
		/// <summary>
		/// The notify-about-changes flag comes from the file-data indexing options in the
		/// declaration.
		/// </summary>
		public FileDataIndexer(
			string externalRepository,
			ApplicationHosting.CrossDomain.RemoteHandle<RepositoryConnectorDeclaration> declarationHandle,
			RepositoryCrawler crawler,
			RepositoryConnectorHost host
			) :
			base(new IndexInfo { ExternalRepository = externalRepository, IndexedDataType = IndexedDataType.File },
				declarationHandle, crawler, host,
				declarationHandle.Value.SearchIndexOptions.FiledataIndexingOptions.NotifyServerAboutChangesDuringIndexing)
		{ }

		protected override IReadOnlyList<FileDataIndexingResult> ConvertToIndexerResults(
			IReadOnlyList<ObjectVersionIdentity> foundObjects, LogicalTimestamp afterBatch, FileDataIndexingParameters customParameters)
		{
			List<FileDataIndexingResult> fileResults = new List<FileDataIndexingResult>();

			// Results must line up by index with foundObjects. A null entry means that object is
			// unavailable and is skipped. ACLs are requested from cache only when ACL indexing is
			// on.
			var objectVersionDataList =
				Host.GetObjectInfosFromSingleProviderIfAvailable(CallContext.Background,
					new List<ObjectVersionIdentity>(foundObjects), RepositoryName,
					RepositoryIndexerOptions.IndexAccessControlLists ? RequestPartUsage.Cached : RequestPartUsage.Unnecessary,
					RequestPartUsage.Valid)
				.ToList();

			LogicalTimestamp fileLogicalTimestamp = LogicalTimestamp.Ignored();

			for (int i = 0; i < objectVersionDataList.Count; i++)
			{
				if (objectVersionDataList[i] == null) continue;
				var objectIdentity = foundObjects[i];
				ObjectVersionExWithProperties objectVersionExWithProperties = objectVersionDataList[i].Item1;
				ObjectVersionData objectVersionData = objectVersionDataList[i].Item2;

				fileResults.AddRange(objectVersionExWithProperties
					.GetAsFileInfoForFIX(false, fileLogicalTimestamp,
						customParameters.IncludeAllFileIds,
						objectVersionData.GetLastChangeForIndexing(ExtensionMethods.LastChangeUnavailable.UseDateTimeDefault))
					.Select(file => new FileDataIndexingResult { ObjectIdentity = objectIdentity, File = file }));
			}

			// Only the last result carries the batch's logical timestamp. Earlier results keep the
			// ignored timestamp.
			if (fileResults.Count > 0)
			{
				// Set the latest state
				fileResults.Last().File.LogicalVersion = afterBatch;
			}

			return fileResults;
		}

		protected override IReadOnlyList<FileDataIndexingResult> ConvertToRemovedIndexerResults(
			IReadOnlyList<ConnectorCallResult> removedObjects, LogicalTimestamp afterBatch, FileDataIndexingParameters customParameters)
		{
			// ToDictionary throws if two removed objects share an ObjID. The lookup below throws
			// for any search result whose ObjID is not among the removed objects.
			var removedObjectsById = removedObjects.ToDictionary(key => key.OriginalObjVer, ObjID.EqualityComparer);
			SearchResultsItemCollection objectInfoSearchResults =
				Host.SearchForObjectsById(CallContext.Background.CallInformation, removedObjects.Select(ro => ro.OriginalObjVer));

			LogicalTimestamp fileLogicalTimestamp = LogicalTimestamp.Ignored();
			List<FileDataIndexingResult> fileResults = new List<FileDataIndexingResult>();
			fileResults.AddRange(objectInfoSearchResults.SelectMany(r => r.GetAsFileInfoForFIX(true, fileLogicalTimestamp, customParameters.IncludeAllFileIds).ToList())
				.Select(file => new FileDataIndexingResult { ObjectIdentity = removedObjectsById[file.ObjFileVersion.ObjId].OriginalObjectVersionIdentity, File = file }));

			if (fileResults.Count > 0)
				fileResults.Last().File.LogicalVersion = afterBatch;

			return fileResults;
		}

		/// <summary>
		/// Requires File.ObjectData to be an ObjectVersionEx. Otherwise the cast throws.
		/// </summary>
		protected override ObjID GetObjID(FileDataIndexingResult result)
			=> ((ObjectVersionEx)result.File.ObjectData).ObjectLevelInfo.ObjID;
	}
}
