using System;
using System.Collections.Concurrent;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types;
using System.Threading;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// A collection for holding all the content indexers.
	/// </summary>
	internal class ContentIndexerCollection
		: IDisposable
	{
		/// <summary>
		/// The host.
		/// </summary>
		private readonly RepositoryConnectorHost host;

		/// <summary>
		/// Set when the collection has been disposed.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Currently configured metadata indexers. Access must be thread-safe.
		/// </summary>
		private ConcurrentDictionary<string, IndexerHandle<MetadataIndexer>> MetadataIndexers
		{
			get;
			set;
		}

		/// <summary>
		/// Currently configured file data indexers. Access must be thread-safe.
		/// </summary>
		private ConcurrentDictionary<string, IndexerHandle<FileDataIndexer>> FileDataIndexers
		{
			get;
			set;
		}

		/// <summary>
		/// Lock for enumerating the collections.
		/// </summary>
		/// <remarks>
		///		<para>
		///			Both of the collections are concurrent so that setting individual objects from external threads is just fine. 
		///			They are also removed and replaced with completely new versions, but that does not matter
		///			as long as the enumeration is completely separated.
		///		</para>
		/// </remarks>
		private object collectionsEnumerationLock = new object();

		/// <summary>
		/// Constructs the collection.
		/// </summary>
		/// <param name="host">The host.</param>
		/// <param name="serverAccess">Object for accessing the server directory.</param>
		public ContentIndexerCollection(RepositoryConnectorHost host, IServerVaultDataAccess serverAccess)
		{
			// The host must be set already for the XCalls to make sense.
			this.host = host;

			// Initialize the concurrent collections.
			MetadataIndexers = new ConcurrentDictionary<string, IndexerHandle<MetadataIndexer>>();
			FileDataIndexers = new ConcurrentDictionary<string, IndexerHandle<FileDataIndexer>>();
		}

		/// <summary>
		/// Gets descriptions for all configured indexers.
		/// </summary>
		/// <returns>Returns an array of indexer descriptors.</returns>
		public RepositoryIndexerOptionsCollection GetConfiguredIndexes(
			)
		{
			RepositoryIndexerOptionsCollection currentIndexes = new RepositoryIndexerOptionsCollection();

			// Lock the collections for enumeration.
			// Only one thread may enumerate/manage the collections, so they are always received in the same order.
			lock (collectionsEnumerationLock)
			{
				// Iterate over the metadata indexers.
				foreach (IndexerHandle<MetadataIndexer> metadataIndexerHandle in MetadataIndexers.Values)
				{
					// Pick the configuration.
					currentIndexes.Add(metadataIndexerHandle.Indexer.RepositoryIndexerOptions);
				}

				// Iterate over the filedata indexers
				foreach (IndexerHandle<FileDataIndexer> fileDataIndexerHandle in FileDataIndexers.Values)
				{
					// Pick the configuration.
					currentIndexes.Add(fileDataIndexerHandle.Indexer.RepositoryIndexerOptions);
				}
			}

			// Return the collection.
			return currentIndexes;
		}

		/// <summary>
		/// Checks if there is more objects in an external system behind the given indexer.
		/// </summary>
		/// <param name="indexingRequest">The ID of the indexer.</param>
		/// <param name="threshold">A threshold value. The return value is capped to this value (to avoid executing "count all" type of queries)."</param>
		/// <returns>A (capped) amount of objects to be indexed.</returns>
		public uint HasMoreObjectsForFiledataIX(IndexingRequest indexingRequest, uint threshold)
		{
			// Default result.
			uint result = 0;

			// Get the indexer.
			IndexerHandle<FileDataIndexer> handle = null;
			// The lookup takes no lock, so the handle may be detached between TryGetValue and
			// AddRef. Detach clears Indexer, which the null check below catches; a reference taken
			// before Detach makes Detach wait until it is released.
			if (FileDataIndexers.TryGetValue(indexingRequest.ExternalRepository, out handle))
			{
				// Process the thing.
				try
				{
					// Hand a reference to the indexer and protect it until the processing is complete.
					handle.AddRef();

					// Check if it exists.
					if (handle.Indexer != null)
						result = handle.Indexer.HasMoreObjects(indexingRequest, threshold);
				}
				// Disregard exceptions due to cancellation.
				catch (OperationCanceledException)
				{
					// Do not report cancelations as errors.
				}
				// Release the reference.
				finally
				{
					// Runs even when the call throws something other than a cancellation, which
					// still propagates. When the count drops to zero, any Detach blocked in
					// UpdateAndDisposeIndexers wakes up.
					handle.RemoveRefAndPulse();
				}
			}
			else
			{
				// Didn't find it.
				string systemName = indexingRequest.ExternalRepository;
				// An unknown connection is not an error: it returns 0 and only logs a warning.
				ProviderErrorReporting.ReportWarning("CyviRel", string.Format("File data indexer was unavailable for the system: \"{0}\".", systemName));
			}
			
			// Return the counter.
			return result;
		}


		/// <summary>
		/// Gets the next indexing batch from the given indexer.
		/// </summary>
		/// <param name="indexingRequest">The indexing request identifying the indexer and the point where to continue from.</param>
		/// <param name="count">Objects to get.</param>
		/// <param name="includeFullSetOfFileIds">Set to true if all file ids should be return regardless if they have changed since the last index</param>
		/// <returns>File data indexing results.</returns>
		public IndexingResults<FileDataIndexingResult> GetNextFilesForFiledataIX(IndexingRequest indexingRequest, uint count, bool includeFullSetOfFileIds)
		{
			// Pick the continuation point.
			LogicalTimestamp lastSeenVersion = indexingRequest.LastVersion;

			// Default the return value
			IndexingResults<FileDataIndexingResult> result = new IndexingResults<FileDataIndexingResult>
			{
				LastSeenVersion = lastSeenVersion
			};

			// Get the indexer.
			IndexerHandle<FileDataIndexer> handle = null;
			// If there is no indexer, the indexer was detached, or the call was cancelled, the
			// default result is returned. Its LastSeenVersion equals the request's, so the caller
			// resumes from the same point.
			if (FileDataIndexers.TryGetValue(indexingRequest.ExternalRepository, out handle))
			{
				// Process the thing.
				try
				{
					// Hand a reference to the indexer and protect it until the processing is complete.
					handle.AddRef();

					// Check if it exists.
					if (handle.Indexer != null)
					{
						// Create the indexing parameters.
						FileDataIndexingParameters indexingParameters = new FileDataIndexingParameters
						{
							RequestedObjects = count,
							ControlFlags = indexingRequest.ControlFlags,
							IncludeAllFileIds = includeFullSetOfFileIds
						};

						// Replaces the default result entirely, including LastSeenVersion.
						result = handle.Indexer.GetNextBatch(indexingRequest, indexingParameters);
					}
				}
				// Disregard exceptions due to cancellation.
				catch (OperationCanceledException)
				{
					// Do not report cancelations as errors.
				}
				// Release the reference.
				finally
				{
					handle.RemoveRefAndPulse();
				}
			}
			else
			{
				// The indexer was not found. Log if log is configured.
				string systemName = indexingRequest.ExternalRepository;
				ProviderErrorReporting.ReportWarning("CyviRel", string.Format("File data indexer was unavailable for the system: \"{0}\".", systemName));
			}

			// Return the results.
			return result;
		}


		/// <summary>
		/// Checks if there is more objects in an external system behind the given indexer.
		/// </summary>
		/// <param name="indexingRequest">The ID of the indexer.</param>
		/// <param name="lastObjectIDForMIX">ID of the object after which we are checking if we have seen everything at some point.</param>
		/// <param name="threshold">A threshold value. The return value is capped to this value (to avoid executing "count all" type of queries)."</param>
		/// <returns>A (capped) amount of objects to be indexed.</returns>
		public uint HasMoreObjectsForMetadataIX(IndexingRequest indexingRequest, ObjID lastObjectIDForMIX, uint threshold)
		{
			// Default result.
			uint result = 0;

			// Get the indexer.
			IndexerHandle<MetadataIndexer> handle = null;
			// Same reference pattern as the file data path. lastObjectIDForMIX is not passed to
			// the indexer here.
			if (MetadataIndexers.TryGetValue(indexingRequest.ExternalRepository, out handle))
			{
				// Process the thing.
				try
				{
					// Hand a reference to the indexer and protect it until the processing is complete.
					handle.AddRef();

					// Check if it exists.
					if (handle.Indexer != null)
						result = handle.Indexer.HasMoreObjects(indexingRequest, threshold);
				}
				// Disregard exceptions due to cancellation.
				catch (OperationCanceledException)
				{
					// Do not report cancelations as errors.
				}
				// Release the reference.
				finally
				{
					// Releases the reference on every path, waking a pending Detach once the count
					// reaches zero.
					handle.RemoveRefAndPulse();
				}
			}
			else
			{
				// Didn't find it.
				string systemName = indexingRequest.ExternalRepository;
				// A missing metadata indexer yields 0 plus a warning, not an exception.
				ProviderErrorReporting.ReportWarning("CyviRel", string.Format("Metadata indexer was unavailable for the system: \"{0}\".", systemName));
			}

			// Return the counter.
			return result;
		}

		/// <summary>
		/// Gets the next indexing batch from the given indexer.
		/// </summary>
		/// <param name="indexingRequest">The indexing request identifying the indexer and the point where to continue from.</param>
		/// <param name="count">Objects to get.</param>
		/// <param name="lastObjectIdForMetadataIndexing">Can be used to get last ID for metadata indexing regardless of possible object type filtering.</param>
		/// <returns>Metadata indexing results.</returns>
		public IndexingResults<MetadataIndexingResult> GetNextObjectsForMetadataIX(IndexingRequest indexingRequest, uint count, ObjID lastObjectIdForMetadataIndexing)
		{
			// Pick the continuation point.
			LogicalTimestamp lastSeenVersion = indexingRequest.LastVersion;

			// Default the return value
			IndexingResults<MetadataIndexingResult> result = new IndexingResults<MetadataIndexingResult>
			{
				LastSeenVersion = lastSeenVersion
			};

			// Get the indexer.
			IndexerHandle<MetadataIndexer> handle = null;
			// Same lookup and AddRef pattern as GetNextFilesForFiledataIX; a detached handle
			// leaves the default result.
			if (MetadataIndexers.TryGetValue(indexingRequest.ExternalRepository, out handle))
			{
				// Process the thing.
				try
				{
					// Hand a reference to the indexer and protect it until the processing is complete.
					handle.AddRef();

					// Check if it exists.
					if (handle.Indexer != null)
					{
						// Create the indexing parameters.
						MetadataIndexingParameters indexingParameters = new MetadataIndexingParameters
						{
							RequestedObjects = count,
							ControlFlags = indexingRequest.ControlFlags,
							LastObjectID = lastObjectIdForMetadataIndexing
						};

						// Get the next handle.
						result = handle.Indexer.GetNextBatch(indexingRequest, indexingParameters);
					}
				}
				// Disregard exceptions due to cancellation.
				catch (OperationCanceledException)
				{
					// Do not report cancelations as errors.
				}
				// Release the reference.
				finally
				{
					// Released on every path so replacing or disposing this connection's indexer
					// can proceed.
					handle.RemoveRefAndPulse();
				}
			}
			else
			{
				// The indexer was not found. Log if log is configured.
				string systemName = indexingRequest.ExternalRepository;
				// The default result carries the request's own LastVersion.
				ProviderErrorReporting.ReportWarning("CyviRel", string.Format("Metadata indexer was unavailable for the system: \"{0}\".", systemName));
			}

			// Return the results.
			return result;
		}

		/// <summary>
		/// Create indexer instance or update existing indexer.
		/// </summary>
		/// <param name="connectionId">Connection ID identifying the external repository plugin.</param>
		/// <param name="connectionHandle">Handle to the connection.</param>
		/// <param name="serverAccess">Handle to use for server operations.</param>
		public void CreateOrUpdateIndexersForConnection(
			string connectionId,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			IServerVaultDataAccess serverAccess
		)
		{
			// Lock the collections for write (enumeration of the collections is not permitted).
			lock (collectionsEnumerationLock)
			{
				// These stay null unless an indexer is fully built. Passing null to
				// UpdateAndDisposeIndexers removes and disposes any existing indexer. A missing
				// connection, disabled indexing, missing authentication or a failed crawler
				// therefore all tear down what was there.
				IndexerHandle<MetadataIndexer> metadataIndexerCBN = null;
				IndexerHandle<FileDataIndexer> fileDataIndexerCBN = null;

				// If connection is present...
				if (connectionHandle != null && connectionHandle.Value.CanOpenSessions)
				{
					// Determine whether to ignore for any reason
					bool createOrUpdateIndexers = true;

					// Create clone of declaration (for logging purposes)
					RemoteHandle<RepositoryConnectorDeclaration> connectionDeclaration = new RemoteHandle<RepositoryConnectorDeclaration>(
						connectionHandle.Value.Declaration,
						connectionHandle.RemoteDomain
					);

					// Get search index options.
					SearchIndexOptions searchIndexOptions = connectionDeclaration.Value.SearchIndexOptions;

					// Check whether any sort of indexing should happen
					if 
					(
						searchIndexOptions.MetadataIndexingOptions.Enabled
						|| searchIndexOptions.FiledataIndexingOptions.Enabled
					)
					{
						// When indexing is enabled, make sure that the authentication is there.
						if (!AuthenticationHelper.IsBackgroundUserAccessible(connectionId, connectionHandle, serverAccess))
						{
							// Reported under the connection's display name. Existing indexers for
							// the connection are then removed, not kept.
							ProviderErrorReporting.ReportWarning(
								connectionDeclaration.Value.DisplayName,
								"Indexing is enabled for this external repository connection but the indexer user has not been authenticated. "
								+ "Either authenticate the indexer user or disable indexing for this connection."
							);

							// Indexing can not be enabled.
							createOrUpdateIndexers = false;
						}
					}
					else if (!searchIndexOptions.MetadataIndexingOptions.Enabled && !searchIndexOptions.FiledataIndexingOptions.Enabled)
					{
						// With both kinds disabled, any indexers created earlier for this
						// connection are removed.
						createOrUpdateIndexers = false;
					}

					// If all is well and good..
					if (createOrUpdateIndexers)
					{
						// Create clone of folder crawler options (for crawler construction on demand)
						RemoteHandle<FolderCrawlerOptions> folderCrawlerOptionsHandle = new RemoteHandle<FolderCrawlerOptions>(
							connectionDeclaration
								.Value
								.SearchIndexOptions
								.MetadataIndexingOptions
								.FolderCrawlerOptions,
							connectionDeclaration
								.RemoteDomain
						);
						
							// If metadata indexing is enabled...
						if (searchIndexOptions.MetadataIndexingOptions.Enabled)
						{
							
							// Get crawler instance itself (i.e. get CBN) - crawl object types
							RepositoryCrawler metadataIndexingCrawler = CreateCrawler(
								connectionHandle,
								connectionId,
								folderCrawlerOptionsHandle,
								serverAccess
							);

							// If there is a crawler, initialize MI indexer.
							if (metadataIndexingCrawler != null)
							{
								// Each indexer gets its own crawler from a separate CreateCrawler
								// call. If crawling is not allowed or creation failed, the crawler
								// is null and no metadata indexer is kept.
								metadataIndexerCBN = new IndexerHandle<MetadataIndexer>(
									new MetadataIndexer(
										connectionId,
										connectionDeclaration,
										metadataIndexingCrawler,
										host
									)
								);
							}
						}

						// If file data indexing is enabled...
						if (searchIndexOptions.FiledataIndexingOptions.Enabled)
						{
							// Get crawler instance itself (i.e. get CBN) - crawl object types
							RepositoryCrawler fileDataIndexingCrawler = CreateCrawler(
								connectionHandle,
								connectionId,
								folderCrawlerOptionsHandle,
								serverAccess
							);

							// If there is a crawler, initialize FDI indexer.
							if (fileDataIndexingCrawler != null)
							{
								// Same as metadata: a null crawler means no file data indexer, and
								// an existing one is removed.
								fileDataIndexerCBN = new IndexerHandle<FileDataIndexer>(
									new FileDataIndexer(
										connectionId,
										connectionDeclaration,
										fileDataIndexingCrawler,
										host
									)
								);
							}
						}
					}
				}

				// Add or update actual instances (while protected.)
				UpdateAndDisposeIndexers(
					connectionId,
					metadataIndexerCBN,
					fileDataIndexerCBN
				);
			}
		}



		/// <summary>
		/// Update and dispose the indexers while protected by locks.
		/// </summary>
		/// <param name="connectionId">ID of the connection the indexers are bound to.</param>
		/// <param name="metadataIndexerCBN">The new metadata indexer or null if no metadata indexer is required.</param>
		/// <param name="filedataIndexerCBN">The new filedata indexer or null if no filedata indexer is required.</param>
		private void UpdateAndDisposeIndexers(
			string connectionId,
			IndexerHandle<MetadataIndexer> metadataIndexerCBN,
			IndexerHandle<FileDataIndexer> filedataIndexerCBN
		)
		{
			// Update the indexers first.
			IndexerHandle<MetadataIndexer> oldMetadataIndexer = null;
			// Only ever called with collectionsEnumerationLock held by both callers, so writes to
			// the dictionaries never race with each other. If the key is absent,
			// oldMetadataIndexer stays null.
			if (metadataIndexerCBN == null)
			{
				MetadataIndexers.TryRemove(connectionId, out oldMetadataIndexer);
			}
			else
			{
				// The update delegate records the replaced handle so it can be cancelled and
				// disposed below. For a fresh key it is not called and old stays null.
				MetadataIndexers.AddOrUpdate(
					connectionId,
					metadataIndexerCBN,
					(key, oldValue) =>
					{
						oldMetadataIndexer = oldValue;
						return metadataIndexerCBN;
					}
				);
			}

			IndexerHandle<FileDataIndexer> oldFileDataIndexer = null;
			if (filedataIndexerCBN == null)
			{
				FileDataIndexers.TryRemove(connectionId, out oldFileDataIndexer);
			}
			else
			{
				FileDataIndexers.AddOrUpdate(
					connectionId,
					filedataIndexerCBN,
					(key, oldValue) =>
					{
						oldFileDataIndexer = oldValue;
						return filedataIndexerCBN;
					}
				);
			}

			// Update the ObjectsChanged subscription.
			bool hadIndexer = (oldMetadataIndexer != null || oldFileDataIndexer != null);
			// Subscribe only on the transition from no indexers to some, and unsubscribe only on
			// the reverse. Replacing an indexer keeps exactly one handler attached.
			bool hasIndexer = (metadataIndexerCBN != null || filedataIndexerCBN != null);

			// Check if we no longer have an indexer in our hands.
			if (!hadIndexer && hasIndexer)
			{
				// This connection has CBNs but did not have anything. Subscribe to the objects changed event.
				host.Events(connectionId).ObjectsChanged += this.RepositoryObjectsChanged;
			}
			else if (hadIndexer && !hasIndexer)
			{
				// The connection has no longer CBNs. Unsubscribe from the change.
				host.Events(connectionId).ObjectsChanged -= this.RepositoryObjectsChanged;
			}

			// Cancel the old indexers with protection.
			if (oldMetadataIndexer != null)
			{
				// Cancel before Detach. Detach blocks while any call holds a reference, and those
				// callers treat OperationCanceledException as a normal end. This runs under
				// collectionsEnumerationLock, so a slow call also blocks enumeration and other
				// updates.
				oldMetadataIndexer.Indexer.CancelIndexing();
				// Detach waits for the reference count to reach zero and clears Indexer. Callers
				// that get the handle later see null and skip it.
				oldMetadataIndexer.Detach().Dispose();
			}
			if (oldFileDataIndexer != null)
			{
				oldFileDataIndexer.Indexer.CancelIndexing();
				oldFileDataIndexer.Detach().Dispose();
			}
		}

		/// <summary>
		/// Called when some objects have changed.
		/// </summary>
		/// <param name="sender">Source of the trigger.</param>
		/// <param name="args">Arguments for the object event.</param>
		void RepositoryObjectsChanged(
			object sender, 
			CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.ObjectEventArgs args
		)
		{
			// Pick the indexer and notify it about the change.
			IndexerHandle<MetadataIndexer> metadataIndexerCBN = null;
			// The dictionaries are null after Dispose, so an event arriving afterwards finds
			// nothing. They are keyed by the same connection ID as the indexers.
			if 
			(
				MetadataIndexers != null 
				&& MetadataIndexers.TryGetValue(args.ExternalRepositoryName, out metadataIndexerCBN)
			)
			{
				try
				{
					// Hand a reference to the indexer and protect it until the processing is complete.
					metadataIndexerCBN.AddRef();
					// Null once the handle has been detached during replacement or disposal.
					if (metadataIndexerCBN.Indexer != null)
						metadataIndexerCBN.Indexer.HandleObjectsChangedEvent(args);
				}
				// Disregard exceptions due to cancellation.
				catch (OperationCanceledException)
				{
					// Do not report cancelations as errors.
				}
				// Release the reference.
				finally
				{
					// Always paired with the AddRef above.
					metadataIndexerCBN.RemoveRefAndPulse();
				}
			}

			// Pick the indexer and notify it about the change.
			IndexerHandle<FileDataIndexer> fileDataIndexerCBN = null;
			if
			(
				FileDataIndexers != null 
				&& FileDataIndexers.TryGetValue(args.ExternalRepositoryName, out fileDataIndexerCBN)
			)
			{
				try
				{
					// Hand a reference to the indexer and protect it until the processing is complete.
					fileDataIndexerCBN.AddRef();
					if (fileDataIndexerCBN.Indexer != null)
						fileDataIndexerCBN.Indexer.HandleObjectsChangedEvent(args);
				}
				// Disregard exceptions due to cancellation.
				catch (OperationCanceledException)
				{
					// Do not report cancelations as errors.
				}
				// Release the reference.
				finally
				{
					fileDataIndexerCBN.RemoveRefAndPulse();
				}
			}
		}

		/// <summary>
		/// Create crawler instance for one repository.
		/// </summary>
		/// <param name="repositoryConnectionHandle">Connection proxy to the repository</param>
		/// <param name="repositoryName">Repository name</param>
		/// <param name="folderCrawlerOptionsHandle">Folder crawler options in the plugin's domain implementation.</param>
		/// <param name="serverAccess">Handle to use for server operations.</param>
		/// <returns>Crawler instance</returns>
		private RepositoryCrawler CreateCrawler(
			RemoteHandle<IRepositoryConnection> repositoryConnectionHandle,
			string repositoryName,
			RemoteHandle<FolderCrawlerOptions> folderCrawlerOptionsHandle,
			IServerVaultDataAccess serverAccess
		)
		{
			// Any failure, including the wrapped crawler errors below, is reported and turned into
			// a null return. A failing connector then ends up with no indexer instead of failing
			// the whole update.
			try
			{
				//get instance of ICustomCrawling interface.
				ICustomCrawling customCrawlingSupported = repositoryConnectionHandle.Value as ICustomCrawling;

				//Check if crawling is allowed.
				if (customCrawlingSupported != null && !customCrawlingSupported.IsCrawlingAllowed(repositoryName))
				{
					//No crawler is needed. Do not create anything.
					return null;
				}

				//Clone declaration instance (protecting the instance that isn't owned by us)
				RemoteHandle<RepositoryConnectorDeclaration> connectionDeclarationCBN = new RemoteHandle<RepositoryConnectorDeclaration>(
					repositoryConnectionHandle.Value.Declaration,
					repositoryConnectionHandle.RemoteDomain
				);

				// Create a new repository connector declaration that will cross-reference cloned values from connection declaration to avoid duplication of these values
				MappedRepositoryConnectorDeclaration mappedRepositoryConnectorDeclaration
					= new MappedRepositoryConnectorDeclaration(
						connectionDeclarationCBN
					);

				//Delta crawler
				IDeltaCrawler deltaCrawler = null;
				// Custom crawlers come only from connections implementing ICustomCrawling and are
				// created as the background user. OnError.Throw makes authentication failures
				// throw, and they are rewrapped with the connection's display name.
				if (customCrawlingSupported != null)
				{
					AuthenticationHelperResult<IDeltaCrawler> deltaAccess;
					try
					{
						deltaAccess = AuthenticationHelper.ForBackgroundUser(
							repositoryName,
							repositoryConnectionHandle,
							serverAccess,
							AuthenticationHelper.OnError.Throw,
							(userConfiguration) => customCrawlingSupported.CreateDeltaCrawler(userConfiguration)
						);
					}
					catch (Exception ex)
					{
						throw new ApplicationException(string.Format(ErrorStrings.CreatingDeltaCrawlerFailed, connectionDeclarationCBN.Value.DisplayName), ex);
					}
					// If this is null, a crawler with only a full crawler is built below.
					deltaCrawler = deltaAccess.Result;
				}

				//Full crawler
				IFullCrawler fullCrawler = null;
				if (customCrawlingSupported != null)
				{
					AuthenticationHelperResult<IFullCrawler> fullAccess;
					try
					{
						fullAccess = AuthenticationHelper.ForBackgroundUser(
							repositoryName,
							repositoryConnectionHandle,
							serverAccess,
							AuthenticationHelper.OnError.Throw,
							(userConfiguration) => customCrawlingSupported.CreateFullCrawler(userConfiguration)
						);
					}
					catch (Exception ex)
					{
						throw new ApplicationException(string.Format(ErrorStrings.CreatingFullCrawlerFailed, connectionDeclarationCBN.Value.DisplayName), ex);
					}
					// A null full crawler falls back to the default FolderCrawler below.
					fullCrawler = fullAccess.Result;
				}

				//If no full crawler received as a result of crawler leases, try to create default one.
				if (fullCrawler == null)
				{
					//Create debug options handle (protecting the instance that isn't owned by us)
					RemoteHandle<DebugOptionsDeclaration> debugOptionsHandle
						= new RemoteHandle<DebugOptionsDeclaration>(
							connectionDeclarationCBN.Value.DebugOptions,
							connectionDeclarationCBN.RemoteDomain
						);

					// The default crawler uses the folder crawler options from the metadata
					// indexing options, even when it serves file data indexing.
					fullCrawler = new FolderCrawler(
						repositoryName,
						host,
						folderCrawlerOptionsHandle,
						debugOptionsHandle
					);
				}

				//Initialize and return crawler instance
				if (deltaCrawler != null)
				{
					// The delta crawler is added alongside the full crawler, which is always
					// present at this point.
					return new RepositoryCrawler(
						mappedRepositoryConnectorDeclaration,
						repositoryName,
						deltaCrawler,
						fullCrawler
					);
				}
				else
				{
					return new RepositoryCrawler(
						mappedRepositoryConnectorDeclaration,
						repositoryName,
						fullCrawler
					);
				}
			}
			catch (Exception exception)
			{
				// Report always.
				ProviderErrorReporting.ReportError(repositoryName, exception, serverAccess);
			}

			//Return null if unable to create the crawler
			return null;
		}

		/// <summary>
		/// Helper class for managing concurrency in one indexer's lifetime.
		/// </summary>
		private class IndexerHandle<T>
			where T : class
		{
			/// <summary>
			/// Lock
			/// </summary>
			private object Lock
			{
				get;
				set;
			}

			/// <summary>
			/// Are we still busy?
			/// </summary>
			private int RefCount
			{
				get;
				set;
			}

			/// <summary>
			/// The indexer in question.
			/// </summary>
			public T Indexer
			{
				get;
				private set;
			}




			/// <summary>
			/// Construct.
			/// </summary>
			public IndexerHandle(T indexer)
			{
				// Must have the instance.
				if (indexer == null)
					throw new ArgumentException("indexer");

				// Pick the instance.
				Lock = new object();
				// Starts with no references, so a Detach before any AddRef returns at once.
				RefCount = 0;
				Indexer = indexer;
			}

			/// <summary>
			/// Increases the reference count.
			/// </summary>
			public void AddRef()
			{
				// Increase the reference count.
				lock (Lock)
				{
					// Every AddRef in this file is matched by RemoveRefAndPulse in a finally
					// block.
					++RefCount;
				}
			}


			/// <summary>
			/// Removes one reference and pulses all the waiters.
			/// </summary>
			public void RemoveRefAndPulse()
			{
				// Waiters are woken only at zero, because Detach waits for exactly that.
				lock (Lock)
				{
					// Decrease counter.
					--RefCount;

					// Release all waiters.
					if (RefCount == 0)
						Monitor.PulseAll(Lock);
				}
			}

			/// <summary>
			/// Makes sure that the instance is no longer being referenced. Pulses all the waiters when done.
			/// </summary>
			/// <returns>The indexer instance.</returns>
			public T Detach()
			{
				// Wait until no references exist and then return the instance.
				T oldValue = default(T);
				// Monitor.Wait releases the lock while waiting, which lets RemoveRefAndPulse run.
				// The loop re-checks because a new AddRef may come in after a pulse. If a
				// reference is never released, this blocks forever.
				lock (Lock)
				{
					// If not at zero, wait until all references are released.
					while (RefCount != 0)
						Monitor.Wait(Lock);

					// Detach the instance.
					oldValue = Indexer;
					// Cleared inside the lock so that callers that AddRef afterwards see null
					// instead of a disposed instance.
					Indexer = default(T);
				}

				// Return instance.
				return oldValue;
			}
		}


		/// <summary>
		/// Standard Dispose pattern implementation
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(
			bool disposing
		)
		{
			// Dispose runs its work only once; repeated calls do nothing.
			if (!disposed)
			{
				disposed = true;
				// Keys go into a set first so that a connection present in both dictionaries is
				// processed once. Each UpdateAndDisposeIndexers call also unsubscribes its event
				// handler.
				if (disposing)
				{
					// Lock while the collections are under enumeration.
					lock (collectionsEnumerationLock)
					{
						// Build a list of used indexers.
						var repositories = new System.Collections.Generic.HashSet<string>();

						// Fetch keys from metadata indexers.
						foreach (var indexerKey in MetadataIndexers.Keys)
							repositories.Add(indexerKey);

						// Or from filedata indexers
						foreach (var indexerKey in FileDataIndexers.Keys)
							repositories.Add(indexerKey);

						// Remove the indexers with protection.
						foreach (var repository in repositories)
							UpdateAndDisposeIndexers(repository, null, null);
					}
				}

				// We are now disposed.
				MetadataIndexers = null;
				// After this, RepositoryObjectsChanged finds null dictionaries and skips its work.
				FileDataIndexers = null;
			}
		}

		/// <summary>
		/// IDispose implementation.
		/// </summary>
		public void Dispose()
		{
			// Call the virtual implementation.
			Dispose(true);
		}
	}
}
