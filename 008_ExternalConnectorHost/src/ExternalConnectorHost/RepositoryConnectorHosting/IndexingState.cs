using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// A generic list of indexing results.
	/// </summary>
	public class IndexingResults<TIndexingResult>
	{
		public CyviRel.Common.Types.LogicalTimestamp LastSeenVersion { get ; set ;}

		/// <summary>
		/// A list of indexing results. It should not have any nulls and it should be ordered in the physical
		/// order of the objects.
		/// </summary>
		public IReadOnlyList<TIndexingResult> Results { get ; set ;} = new List<TIndexingResult>();
	}

	/// <summary>
	/// A state for the indexing engine to make indexing restartable.
	/// </summary>
	[DataContract()]
	public class IndexingState
	{
		/// <summary>
		/// The serialized state version. Will be zero if this is missing.
		/// </summary>
		public const int CurrentVersion = 2;

		/// <summary>
		/// The version of the serialized state. Version 0 does not have this field.
		/// </summary>
		[DataMember(Name = "version")]
		public int Version { get; set; }

		/// <summary>
		/// An indexer-specific serialized value that tells the crawler where in the physical
		/// order of objects it is. This is should not be interpretted in any way or used
		/// for anything other than a position state, except zeros, which can be interpretted
		/// as a complete reset state.
		/// </summary>
		[DataMember(Name = "crawlerState")]
		public string CrawlerPosition { get; set; }

		/// <summary>
		/// A list of object identities to index quickly.
		/// </summary>
		[DataMember(Name = "indexQuickly")]
		public List<Identity> IndexQuickly { get; set; }
	}

	/// <summary>
	/// An object that encapsulates information about created, updated or removed object
	/// which are passed as event argument to the downstream integration provider.
	/// </summary>
	public class ObjectEventArgs
		: EventArgs
	{
		/// <summary>
		/// The name of the external repository that is updating.
		/// </summary>
		public string ExternalRepositoryName { get; private set; }

		/// <summary>
		/// A list of new objects.
		/// </summary>
		public IReadOnlyCollection<ConnectorCallResult> NewObjects { get; private set; }

		/// <summary>
		/// A list of removed objects.
		/// </summary>
		public IReadOnlyCollection<ConnectorCallResult> RemovedObjects { get; private set; }

		/// <summary>
		/// A list of updated objects.
		/// </summary>
		public IReadOnlyCollection<ConnectorCallResult> UpdatedObjects { get; private set; }

		/// <summary>
		/// Not used.
		/// </summary>
		public bool CanUserSeeAllObjects { get; private set; }

		/// <summary>
		/// Only code in this assembly creates these. The collections are kept by reference, so
		/// later changes made through the caller's list show through. CanUserSeeAllObjects is not
		/// assigned here and stays false.
		/// </summary>
		internal ObjectEventArgs(
			string externalRepositoryName,
			IReadOnlyCollection<ConnectorCallResult> newObjects,
			IReadOnlyCollection<ConnectorCallResult> removedObjects,
			IReadOnlyCollection<ConnectorCallResult> updatedObjects)
		{
			ExternalRepositoryName = externalRepositoryName;
			NewObjects = newObjects;
			RemovedObjects = removedObjects;
			UpdatedObjects = updatedObjects;
		}
	}
}
