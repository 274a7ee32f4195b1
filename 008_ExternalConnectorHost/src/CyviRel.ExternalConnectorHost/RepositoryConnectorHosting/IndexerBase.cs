using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// A base class for indexers.
    /// </summary>
    /// <typeparam name="TResultObject">
    /// The type of object returned by the enumeration.
    /// </typeparam>
    /// <typeparam name="TAdditionalParameters">
    /// The type to be used for additional parameters given by the server as a part
    /// of the indexing request.
    /// </typeparam>
    public abstract class IndexerBase<TResultObject, TAdditionalParameters>
        : IDisposable where TResultObject : IndexingResult where TAdditionalParameters : IndexerParameterBase
    {
        /// <summary>
        /// Capture for results found with a crawler or quick crawling.
        /// </summary>
        private class CrawlingResults
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="CrawlingResults"/> class.
            /// </summary>
            /// <param name="timestampAfterCrawling">
            /// The timestamp after execution. Must not be null.
            /// </param>
            internal CrawlingResults(LogicalTimestamp timestampAfterCrawling)
            {
                // MergeFrom reads this timestamp, so it must be present from the start.
                if (timestampAfterCrawling == null)
                {
                    throw new ArgumentNullException();
                }

                this.Results = new List<TResultObject>();
                this.Errors = new List<Exception>();

                this.TimestampAfterCrawling = timestampAfterCrawling;
            }


            /// <summary>
            /// Gets or sets the enumerated results.
            /// </summary>
            internal List<TResultObject> Results { get; set; }

            /// <summary>
            /// Gets or sets the errors encountered in the enumeration.
            /// </summary>
            internal IReadOnlyList<Exception> Errors { get; set; }

            /// <summary>
            /// Gets or sets the first version that was not included in the 
            /// crawling process.
            /// </summary>
            internal LogicalTimestamp TimestampAfterCrawling { get; private set; }

            /// <summary>
            /// Merges the results from the given instance and adds them these results.
            /// </summary>
            /// <param name="resultsToMerge">
            /// Results that should be merged in to these results. Must not be null.
            /// </param>
            internal void MergeFrom(CrawlingResults resultsToMerge)
            {
                // Merges must go forward in time. The incoming timestamp becomes the new end
                // point, so merging an earlier result into a later one would move it backwards.
                if (this.TimestampAfterCrawling.Value.String.CreatedAtUtc
                    > resultsToMerge.TimestampAfterCrawling.Value.String.CreatedAtUtc)
                {
                    throw new ArgumentException();
                }

                List<Exception> errors = new List<Exception>();
                errors.AddRange(this.Errors);
                errors.AddRange(resultsToMerge.Errors);
                this.Errors = errors;

                // The timestamp is taken over even when the merged instance brings no results, so
                // an empty quick or crawl pass still advances the position.
                this.TimestampAfterCrawling = resultsToMerge.TimestampAfterCrawling;

                // With nothing here, the merged list is used as it is, with no copy and no
                // de-duplication.
                if (!this.Results.Any())
                {
                    // Take the results from the given instance if there is nothing in this instance.
                    this.Results = resultsToMerge.Results;
                    return;
                }

                Dictionary<string, int> mapping = CrawlingResults.CreateIndexMapping(resultsToMerge.Results);

                // Create a new array for the results where everything from both instances is included.
                List<TResultObject> newResults = new List<TResultObject>();

                // Merge the results in this instance.
                foreach (TResultObject item in this.Results)
                {
                    int index = 0;
                    if (mapping.TryGetValue(item.ObjectIdentity.Id, out index))
                    {
                        // If the merged version's sort key is lower, this item is newer. It is
                        // kept, and its id leaves the mapping so the older copy is not added in
                        // the second loop. On an equal or higher sort key this item is dropped and
                        // the merged copy wins, so ties go to the merged instance.
                        if (resultsToMerge.Results[index].ObjectIdentity.SortKey < item.ObjectIdentity.SortKey)
                        {
                            newResults.Add(item);      // Keep this version since the change is newer.
                            mapping.Remove(item.ObjectIdentity.Id); // Remove results in order to get the results that are only in the given results.
                        }
                    }
                    else
                    {
                        newResults.Add(item);  // Keep this version since it didn't exist in the results to merge.
                    }
                }

                // Merge the results from the given instance
                foreach (TResultObject item in resultsToMerge.Results)
                {
                    // Only ids still in the mapping get here: those missing from this instance, or
                    // those whose merged version won. Every entry with such an id is added, so
                    // duplicates in the merged list are all kept.
                    if (mapping.ContainsKey(item.ObjectIdentity.Id))
                    {
                        // The object was not remaining in the results, add it now.
                        newResults.Add(item);
                    }
                }

                // Set the new results.
                this.Results = newResults;
            }

            /// <summary>
            /// Creates a mapping from identity (without version) to index of version in
            /// the given list. Only the first versions will be in the index.
            /// </summary>
            /// <param name="forMapping">
            /// The indexing result that is the source of the mapping.
            /// </param>
            /// <returns>
            /// A mapping from identity to position.
            /// </returns>
            private static Dictionary<string, int> CreateIndexMapping(IList<TResultObject> forMapping)
            {
                Dictionary<string, int> mapping = new Dictionary<string, int>();
                for (int i = 0; i < forMapping.Count; i++)
                {
                    TResultObject item = forMapping[i];
                    // The first index wins. For ids [a, b, a] the mapping is a→0, b→1.
                    if (!mapping.ContainsKey(item.ObjectIdentity.Id))
                    {
                        // Add only when it isn't there
                        mapping[item.ObjectIdentity.Id] = i;
                    }
                }

                return mapping;
            }
        }

        /// <summary>
        /// An object that wraps a requested change to be processed in quick indexing.
        /// </summary>
        private class QuickUpdateCapture
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="QuickUpdateCapture"/> class.
            /// </summary>
            /// <param name="capture">
            /// The result that contains information about the object.
            /// </param>
            /// <param name="timestamp">
            /// When the object was captured, based on local system timestamp.
            /// </param>
            public QuickUpdateCapture(ConnectorCallResult capture, DateTime timestamp)
            {
                this.Capture = capture;
                this.Timestamp = timestamp;
            }

            /// <summary>
            /// Gets or sets the result that contains information about the object.
            /// </summary>
            public ConnectorCallResult Capture { get; private set; }

            /// <summary>
            /// Gets or sets the timestamp.
            /// </summary>
            public DateTime Timestamp { get; private set; }
        }

        /// <summary>
        /// Wrapper for results that can be included among results.
        /// </summary>
        private class QuickUpdateResult 
        {
            /// <summary>
            /// Gets or sets the new timestamp after capturing.
            /// </summary>
            public LogicalTimestamp TimestampAfterCapture { get; set; }

            /// <summary>
            /// Gets or sets the captured objects.
            /// </summary>
            public IReadOnlyList<ConnectorCallResult> CapturedObjects { get; set; }

            /// <summary>
            /// Query whether there are any objects in the result.
            /// </summary>
            /// <returns>
            /// True when there are objects and false when there's nothing captured.
            /// </returns>
            public bool Any()
            {
                return this.CapturedObjects.Any();
            }
        }

        /// <summary>
        /// Possible states on how we were resumed.
        /// </summary>
        private enum ResumeOutcome
        {
            /// <summary>
            /// Tasks were resumed, the crawler resumed in context of this operation.
            /// </summary>
            Resumed,

            /// <summary>
            /// Tasks were resumed, but the crawler had to retrace its steps from the first object.
            /// </summary>
            CrawlerPositionReset,

            /// <summary>
            /// Restarted from beginning.
            /// </summary>
            Restarted
        }

        /// <summary>
        /// Captures the information about the indexing.
        /// </summary>
        private IndexInfo indexInfo;

        /// <summary>
        /// The capture for additional parameters.
        /// </summary>
        private TAdditionalParameters PreviousParameters { get; set; }

        /// <summary>
        /// Gets the name of the external repository.
        /// </summary>
        /// <value>
        /// The name of the external repository.
        /// </value>
        /// <remarks>
        /// This is not equal to the external repository name shown to the user, since
        /// the name could be set by the user. This returns the identifier set to used while configuring a program
        /// instance.
        /// </remarks>
        protected string RepositoryName
        {
            get
            {
                return this.indexInfo.ExternalRepository;
            }
        }

        /// <summary>
        /// A capture of declaration handle from the underlying provider.
        /// </summary>
        private RemoteHandle<RepositoryConnectorDeclaration> declarationHandle;

        /// <summary>
        /// Declaration usable by the host.
        /// </summary>
        private MappedRepositoryConnectorDeclaration mappedDeclaration;

        /// <summary>
        /// The source for timestamp for this indexer.
        /// </summary>
        private HighResolutionTimestampSource timestampSource;

        /// <summary>
        /// Gets the host for this indexer.
        /// </summary>
        protected RepositoryConnectorHost Host { get; private set; }

        /// <summary>
        /// Gets the crawler context made available for this indexer.
        /// </summary>
        IRepositoryCrawler Crawler { get; set; }

        /// <summary>
        /// Cancellation indicates whether this indexer should still run.
        /// </summary>
        /// <remarks>
        /// This is to be used to stopping this indexer from the external sources.
        /// </remarks>
        private CancellationTokenSource cancelToken = new CancellationTokenSource();

        /// <summary>
        /// Stoppage indicates whether this indexer should still run.
        /// </summary>
        /// <remarks>
        /// This is merged in the external connector host's internal cancellation token,
        /// so it can be used to indicate that this indexer should be cancelled when the host does
        /// not like to run (or more detailed causes).
        /// </remarks>
        private CancellationToken stopToken;

        /// <summary>
        /// Indicates whether changes in quick indexing should be reported to the server.
        /// </summary>
        private bool notifyChangesToServer;

        /// <summary>
        /// Reacting to changes.
        /// </summary>
        private readonly object quickIndexLock = new object();

        /// <summary>
        /// Objects to be updated quickly.
        /// </summary>
        private Dictionary<ObjectIdentity, QuickUpdateCapture> updateQuickly
            = new Dictionary<ObjectIdentity, QuickUpdateCapture>(ObjectIdentity.EqualityComparer);

        /// <summary>
        /// Objects to be removed quickly.
        /// </summary>
        private Dictionary<ObjectIdentity, QuickUpdateCapture> removeQuickly
            = new Dictionary<ObjectIdentity, QuickUpdateCapture>(ObjectIdentity.EqualityComparer);

        /// <summary>
        /// Lock object for indexing (mostly about crawler).
        /// </summary>
        private readonly object indexingLock = new object();

        /// <summary>
        /// A task for an succeding call, it is is running or has still unreported result.
        /// </summary>
        private volatile Task<CrawlingResults> crawlerTask;

        /// <summary>
        /// The indexing request that this task is processing.
        /// </summary>
        private IndexingRequest currentTaskRequest;

        /// <summary>
        /// Gets the error limit in single batch.
        /// </summary>
        private int ErrorLimitInOneBatch
        {
            get
            {
                return this.declarationHandle.Value.SearchIndexOptions.ErrorLimitInOneBatch;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:IndexerBase"/> class.
        /// </summary>
        /// <param name="indexInfo">
        /// Information on the index that this class serves.
        /// </param>
        /// <param name="declarationHandle">
        /// A handle to the declaration.
        /// </param>
        /// <param name="crawler">
        /// A crawler.
        /// </param>
        /// <param name="host">
        /// The host for this indexer.
        /// </param>
        /// <param name="notifyChangesToServer">
        /// True if observed changes should be notified to the server.
        /// </param>
        protected IndexerBase(
            IndexInfo indexInfo,
            RemoteHandle<RepositoryConnectorDeclaration> declarationHandle,
            RepositoryCrawler crawler,
            RepositoryConnectorHost host,
            bool notifyChangesToServer)
        {
            if (null == declarationHandle)
            {
                throw new ArgumentNullException("declarationHandle");
            }

            if (null == crawler)
            {
                throw new ArgumentNullException("crawler");
            }

            this.indexInfo = indexInfo;

            this.declarationHandle = declarationHandle;
            this.mappedDeclaration = new MappedRepositoryConnectorDeclaration(declarationHandle);
            this.timestampSource = new HighResolutionTimestampSource();

            this.Host = host;
            this.Crawler = crawler;

            // The linked token fires on a host stop or on CancelIndexing.
            this.stopToken = CancellationTokenSource.CreateLinkedTokenSource(
                host.StopToken, this.cancelToken.Token).Token;

            this.notifyChangesToServer = notifyChangesToServer;
            // The crawler and declaration handle are checked above, and the options are built from
            // the declaration.
            this.RepositoryIndexerOptions =
                new RepositoryIndexerOptions()
                {
                    IndexInfo = this.indexInfo,
                    IndexAccessControlLists = this.declarationHandle.Value.SearchIndexOptions.IndexAccessControlLists
                };
        }

        /// <summary>
        /// Gets or sets the repository indexer options.
        /// </summary>
        public RepositoryIndexerOptions RepositoryIndexerOptions { get; set; }

        /// <summary>
        /// Verifies whether there are more objects to be processed.
        /// </summary>
        /// <param name="request">
        /// The indexing request with which this request is resumed.
        /// </param>
        /// <param name="threshold">
        /// The minimum number of indexing results this method can answer "true" to.
        /// Omitting this information (or setting it to an overly large number) may
        /// result in unnecessary indexer calls that return nothing in total.
        /// </param>
        /// <returns>
        /// The number of objects that might be indexed on the next batch.
        /// If the value is above <paramref name="threshold"/>, the method
        /// may return a dummy value.
        /// </returns>
        public virtual uint HasMoreObjects(
            IndexingRequest request,
            uint threshold)
        {
            if (!IsTimestampValid(request.LastVersion))
            {
                throw new ArgumentException(
                    String.Format(
                        "Invalid logical timestamp type: {0}.",
                        request.LastVersion?.TimestampType),
                    "request");
            }

            bool hasMoreContent = false;

            lock (this.indexingLock)
            {
                {
                    // Quick-index queues are checked under both locks, in the order indexingLock
                    // then quickIndexLock, the same order ProcessQuickIndexing uses.
                    this.stopToken.ThrowIfCancellationRequested();

                    // Check quick index collections.
                    lock (this.quickIndexLock)
                    {
                        IndexingRequestFlags flags = request.ControlFlags;
                        if (!hasMoreContent
                            && flags.AcceptModifications
                            && this.updateQuickly.Count > 0)
                        {
                            hasMoreContent = true;
                        }

                        if (!hasMoreContent
                            && flags.AcceptDestructions
                            && this.removeQuickly.Count > 0)
                        {
                            hasMoreContent = true;
                        }
                    }

                    // Check whether this task is already running.
                    if (!hasMoreContent && this.crawlerTask != null)
                    {
                        hasMoreContent = true;
                    }

                    // Try to see if we can resume this task following the request.
                    if (!hasMoreContent && this.ResumeNTS(request) == ResumeOutcome.Restarted)
                    {
                        hasMoreContent = true;
                    }

                    // No? Maybe the crawler can figure something for us next.
                    if (!hasMoreContent && this.Crawler.HasMoreObjectsForRequest(request))
                    {
                        hasMoreContent = true;
                    }
                }
            } // lock(indexingLock)

            // The answer is all or nothing: UInt32.MaxValue means "call GetNextBatch", 0 means
            // nothing is pending.
            return (hasMoreContent ? UInt32.MaxValue : 0);
        }

        /// <summary>
        /// Gets objects that have changed in some given logical time
        /// stamp. Not all capable indexers support this query.
        /// </summary>
        /// <param name="request">
        /// The length and continuation of indexing request.
        /// </param>
        /// <param name="customParameters">
        /// Service specific additional instructions.
        /// </param>
        /// <returns>
        /// Indexing results found.
        /// </returns>
        /// <remarks>
        /// Each result item at least must contain the object and version identity and 
        /// object type.
        /// </remarks>
        public IndexingResults<TResultObject> GetNextBatch(
            IndexingRequest request,
            TAdditionalParameters customParameters)
        {
            if (!IsTimestampValid(request.LastVersion))
            {
                throw new ArgumentException(
                    String.Format(
                        "Invalid logical timestamp type: {0}.",
                        request.LastVersion?.TimestampType),
                    "request");
            }

            // Create/resume the async task to get the next crawling results.
            this.ResumeIndexing(request, customParameters);

            // Acquire the task to execute (as set by this or the previous operation).
            Task<CrawlingResults> myTask = null;
            // crawlerTask is volatile and read once into a local. Later changes made under the
            // lock do not affect the task being waited on here.
            myTask = this.crawlerTask;

            if (null == myTask)
            {
                throw new InvalidOperationException("Crawler state not initialized");
            }

            CrawlingResults results = null;
            try
            {
                // Wait for the crawler to finish its task.
                myTask.Wait(this.stopToken);
                results = myTask.Result;
            }
            catch (OperationCanceledException)
            {
                results = new CrawlingResults(request.LastVersion);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format(
                        ErrorStrings.ExtRepIndexingFailed, 
                        this.RepositoryName, 
                        this.Host.GetVaultGuid()),
                    CrossDomainException.Clean(ex.InnerException));
            }

            // Report encountered errors (to server event log).
            IEnumerable<Exception> errorsToBeReported;
            // An ErrorLimitInOneBatch of -1 means no limit.
            if (this.ErrorLimitInOneBatch == -1)
            {
                errorsToBeReported = results.Errors;
            }
            else
            {
                errorsToBeReported = results.Errors.Take(this.ErrorLimitInOneBatch);
            }

            // Report encountered errors.
            foreach (Exception e in errorsToBeReported)
            {
                ProviderErrorReporting.ReportError(
                    this.RepositoryName,
                    new ApplicationException(
                        string.Format(
                            ErrorStrings.ExtRepIndexingFailedMsg, 
                            this.RepositoryName, 
                            this.Host.GetVaultGuid(), 
                            e.Message), 
                        e),
                    this.Host.ServerVaultDataAccess);
            }

            // Report a warning if there were too many errors that could not be reported.
            if (false == this.CanReportErrorTS(results.Errors.Count))
            {
                ProviderErrorReporting.ReportWarning(
                    this.RepositoryName,
                    string.Format(
                        ErrorStrings.TooManyErrorsInIndexing, 
                        this.RepositoryName, 
                        this.Host.GetVaultGuid()));
            }

            lock (this.indexingLock)
            {
                // Create a logical timestamp.
                IndexingRequest requestAfter =
                    new IndexingRequest(
                        request,
                        results.TimestampAfterCrawling);

                // Mark as processed from the task archive...
                if (false == this.stopToken.IsCancellationRequested
                    && this.Crawler.HasMoreObjectsForRequest(requestAfter))
                {
                    this.StartNextBatchNTS(requestAfter, customParameters);
                }
                else
                {
                    // With no more work, or after a stop, the task is dropped so the next request
                    // starts or resumes on its own.
                    this.ResetCrawlerTaskNTS();
                }
            }

            // Compile results to the result contract.
            var outputResults = new IndexingResults<TResultObject>();
            outputResults.Results = results.Results;
            outputResults.LastSeenVersion = results.TimestampAfterCrawling;
            return outputResults;
        }

        /// <summary>
        /// Handles event object objects changed in repository (that may or may not affect the
        /// configured repository index if using some search index that does not span
        /// whole database).
        /// </summary>
        /// <param name="args">
        /// Information about events that were caught. Must not be null.
        /// </param>
        public void HandleObjectsChangedEvent(ObjectEventArgs args)
        {
            if (false == this.declarationHandle.Value.SearchIndexOptions.ReactToChangesInObjects)
            {
                // Don't do anything in the case that the index info mentions that crawling based indexing is
                // _not_ configured to react to changes in the repository.
                return;
            }

            // One capture time is taken for the whole event, so all of its objects sort together
            // in the quick queues.
            DateTime captureTime = this.timestampSource.GetTimestamp();

            bool notifyUpdate = false;
            bool notifyRemove = false;

            lock (this.quickIndexLock)
            {
                {
                    foreach (ConnectorCallResult o in args.NewObjects)
                    {
                        this.TryAddObjectToCollectedList(
                            this.updateQuickly,
                            o.CurrentObjectVersionIdentity,
                            o,
                            captureTime);
                    }

                    foreach (ConnectorCallResult o in args.UpdatedObjects)
                    {
                        this.TryAddObjectToCollectedList(
                            this.updateQuickly,
                            o.CurrentObjectVersionIdentity,
                            o,
                            captureTime);

                        // Remove in case of ID reassignment.
                        if (o.HasIdentityChanged)
                        {
                            this.TryAddObjectToCollectedList(
                                this.removeQuickly,
                                o.OriginalObjectVersionIdentity,
                                o,
                                captureTime);
                        }
                    }

                    foreach (ConnectorCallResult o in args.RemovedObjects)
                    {
                        this.TryAddObjectToCollectedList(
                            this.removeQuickly,
                            o.OriginalObjectVersionIdentity,
                            o,
                            captureTime);
                    }

                    // The flags reflect the whole queue, not just this event. Pending items
                    // trigger another notification.
                    notifyUpdate = this.updateQuickly.Any();
                    notifyRemove = this.removeQuickly.Any();
                }
            }

            // The host is notified outside quickIndexLock.
            if (notifyUpdate)
            {
                this.Host.NotifyIndexers(
                    this.indexInfo,
                    IndexerEventType.IndexerEvent_QuickUpdateNeeded);
            }

            if (notifyRemove)
            {
                this.Host.NotifyIndexers(
                    this.indexInfo,
                    IndexerEventType.IndexerEvent_QuickRemoveNeeded);
            }
        }

        /// <summary>
        /// Cancels indexing.
        /// </summary>
        public void CancelIndexing()
        {
            this.cancelToken.Cancel();
        }

        /// <summary>
        /// Converts the given found objects into indexing results.
        /// </summary>
        /// <param name="foundObjects">Found objects.</param>
        /// <param name="afterBatch">Timestamp for the given batch.</param>
        /// <param name="customParameters">Service specific additional instructions.</param>
        /// <returns>Indexing results found.</returns>
        /// <remarks>Each result item at least must contain the object and version identity and 
        /// object type.</remarks>
        protected abstract IReadOnlyList<TResultObject> ConvertToIndexerResults(
            IReadOnlyList<ObjectVersionIdentity> foundObjects,
            LogicalTimestamp afterBatch,
            TAdditionalParameters customParameters);

        /// <summary>
        /// Converts the given connector results of removed objects
        /// into indexing results.
        /// </summary>
        /// <param name="removedObjects">
        /// Removed objects.
        /// </param>
        /// <param name="afterBatch">
        /// Timestamp for the given batch.
        /// </param>
        /// <param name="customParameters">
        /// Custom parameters used to specify the output.
        /// </param>
        /// <returns>
        /// The given parameters in indexing results.
        /// </returns>
        protected abstract IReadOnlyList<TResultObject> ConvertToRemovedIndexerResults(
            IReadOnlyList<ConnectorCallResult> removedObjects,
            LogicalTimestamp afterBatch,
            TAdditionalParameters customParameters);

        /// <summary>
        /// Gets the object ID of the given indexing result.
        /// </summary>
        /// <param name="result">
        /// The indexing result.
        /// </param>
        /// <returns>
        /// The object ID of the result.
        /// </returns>
        protected abstract ObjID GetObjID(TResultObject result);

        /// <summary>
        /// Verifies whether the given batch contains a valid result.
        /// </summary>
        /// <param name="results">The results in the batch.</param>
        /// <remarks>
        /// <para>An exception can be thrown for invalid batches.</para>
        /// </remarks>
        protected virtual void VerifyBatch(IList<TResultObject> results)
        {
            // Nothing to verify by default.
        }

        /// <summary>
        /// Resume indexing based on the given input.
        /// </summary>
        /// <param name="request">Next indexing request in a pipeline of successive requests.</param>
        /// <param name="customParameters">
        /// The parameters given in the indexing request.
        /// </param>
        private void ResumeIndexing(IndexingRequest request, TAdditionalParameters customParameters)
        {
            lock (this.indexingLock)
            {
                // Throw if this is not valid at this point anymore.
                stopToken.ThrowIfCancellationRequested();

                // Do the correct thing depending on the type of the request.
                switch (request.LastVersion.TimestampType)
                {
                    case LogicalTimestampType.FromBeginning:
                        {
                            // For first start, we might not have any versions at all.
                            this.StartNTS();
                        }
                        break;

                    case LogicalTimestampType.Baseline:
                    case LogicalTimestampType.AbsoluteTimestamp:
                        {
                            // Resume the crawler with the timestamp it gave out in the previous call.
                            this.ResumeNTS(request);
                        }
                        break;

                    case LogicalTimestampType.QueryId:
                    default:
                        {
                            throw new ArgumentException(
                                String.Format(
                                    "Unkown format {0}.",
                                    request.LastVersion.TimestampType.ToString()));
                        }
                }

                // If there is no task currently running, start it...
                if (this.crawlerTask == null)
                {
                    this.StartNextBatchNTS(request, customParameters);
                }
            }
        }

        /// <summary>
        /// Resumes operations based on the fact that given indexing request is the next one.
        /// </summary>
        /// <param name="indexingRequest">
        /// The indexing request being the next one in the series.
        /// </param>
        /// <returns>
        /// Outcome of the resume operation related to state of this instance.
        /// </returns>
        private ResumeOutcome ResumeNTS(IndexingRequest indexingRequest)
        {
            this.stopToken.ThrowIfCancellationRequested();

            // Requests for which IsBaseline(AbsoluteTimestamp) is true always go to a full restart
            // below.
            if (!indexingRequest.LastVersion.IsBaseline(LogicalTimestampType.AbsoluteTimestamp))
            {
                if (indexingRequest.LastVersion.TimestampType == LogicalTimestampType.QueryId)
                {
                    // Indexer does not support incremental indexing.
                    throw new ArgumentException(ErrorStrings.InvalidIndexingRequest, "request");
                }

                // A matching prefetched task is reused as it is, and the crawler is not moved.
                if (false == this.IsCurrentTaskValidNts(indexingRequest))
                {
                    IndexingState indexingState =
                        JsonUtilities.FromJSON<IndexingState>(indexingRequest.LastVersion.GetTimestampAsString());

                    // Saved states with no crawler position, or from another IndexingState
                    // version, are not used. Such requests restart from the first object.
                    if (IsCompatible(indexingState))
                    {
                        this.ResetCrawlerTaskNTS();

                        // Move the crawler to the next position, if the next part
                        // in the chain isn't the next one being processed
                        // (maybe because of quick update or some other reason).
                        if (this.Crawler.MoveToPosition(indexingState.CrawlerPosition))
                        {
                            return ResumeOutcome.CrawlerPositionReset;
                        }
                    }
                }
                else
                {
                    return ResumeOutcome.Resumed;
                }
            }

            // Finally, there's a possibility that we will
            // be forced to start from scratch, in this event
            // the whole thing...
            this.StartNTS();
            return ResumeOutcome.Restarted;
        }

        /// <summary>
        /// Starts a new indexing session, resetting state, as needed.
        /// </summary>
        private void StartNTS()
        {
            // Rewind.
            this.stopToken.ThrowIfCancellationRequested();
            this.Crawler.MoveToFirstPosition();
            this.ResetCrawlerTaskNTS();

            // Forget anything we might know about previous parameters.
            this.PreviousParameters = null;
        }

        /// <summary>
        /// Starts the next batch with the given context.
        /// </summary>
        /// <param name="request">
        /// The indexing request. 
        /// </param>
        private void StartNextBatchNTS(IndexingRequest request, TAdditionalParameters customParameters)
        {
            stopToken.ThrowIfCancellationRequested();

            // We can afford the luxury to ignore changes in parameters, since it should
            // never change...
            if (this.PreviousParameters != null && false == this.PreviousParameters.Equals(customParameters))
            {
                throw new ArgumentException(ErrorStrings.IndexerParametersChanged);
            }

            this.PreviousParameters = customParameters;
            // currentTaskRequest is set before the task starts. The task body checks it through
            // IsCurrentTaskValidNts to find out whether it has been replaced.
            this.currentTaskRequest = request;

            // The count is read once, outside the task body.
            uint objectsRequested = customParameters.RequestedObjects;

            Task<CrawlingResults> myTask = Task.Factory.StartNew(() =>
            {
                return CrossDomainExceptionStorage.Local.Capture(() =>
                {
                    CrawlingResults results = new CrawlingResults(request.LastVersion);

                    // Process quick indexing results.
                    CrawlingResults quickIndexResults = this.ProcessQuickIndexing(request, customParameters);

                    if (null != quickIndexResults)
                    {
                        results.MergeFrom(quickIndexResults);
                    }

                    // Use the full repository look-ups to make sure we comply with the
                    // record count limit.
                    if (results.Results.Count < objectsRequested)
                    {
                        // We solve the rest of the thing by
                        CrawlingResults crawlingResults = this.GetResultsFromCrawler(
                            request,
                            checked(objectsRequested - (uint)(results.Results.Count)),
                            customParameters);

                        if (crawlingResults != null)
                        {
                            results.MergeFrom(crawlingResults);
                        }
                    }

                    // Derived classes can reject the combined batch here. The exception then
                    // faults the task and comes out of GetNextBatch.
                    this.VerifyBatch(results.Results);
                    return results;
                });
            }, this.stopToken);

            // The task is published only after all request state above is set. Readers outside the
            // lock go through the volatile field.
            this.crawlerTask = myTask;
        }

        /// <summary>
        /// Processes quick index resutlsz.
        /// </summary>
        private CrawlingResults ProcessQuickIndexing(IndexingRequest request, TAdditionalParameters customParameters)
        {
            // The requested count is a uint and is clamped for int arithmetic, for example
            // 5,000,000,000 becomes Int32.MaxValue.
            int maxObjects =
                customParameters.RequestedObjects > Int32.MaxValue ?
                    Int32.MaxValue : (int)customParameters.RequestedObjects;

            LogicalTimestamp newLogicalTime = request.LastVersion;

            QuickUpdateResult updateResults = null;
            QuickUpdateResult deleteResults = null;

            // Obtain the affected bounds of search.
            // Note that the start does never get updated since
            // the crawler will (in addition to obtaining changes made in same
            // period) create an additional chunk in between.
            lock (indexingLock)
            {
                {
                    lock (quickIndexLock)
                    {
                        // Queues are drained only for the task's current request, so a replaced
                        // task takes nothing away from the next one.
                        if (this.IsCurrentTaskValidNts(request))
                        {
                            if (customParameters.ControlFlags.AcceptModifications)
                            {
                                updateResults = CaptureForQuickIndexingNts(maxObjects, updateQuickly);
                                if (updateResults != null)
                                {
                                    // Removals get only what is left of the budget after updates.
                                    maxObjects -= updateResults.CapturedObjects.Count;
                                    newLogicalTime = updateResults.TimestampAfterCapture;
                                }
                            }

                            if (customParameters.ControlFlags.AcceptDestructions)
                            {
                                deleteResults = CaptureForQuickIndexingNts(maxObjects, removeQuickly);
                                if (deleteResults != null)
                                {
                                    // The last capture's timestamp is the latest one, because each
                                    // capture moves the timestamp source forward.
                                    newLogicalTime = deleteResults.TimestampAfterCapture;
                                }
                            }
                        }
                    }
                }
            }

            List<TResultObject> results = new List<TResultObject>();
            List<Exception> errors = new List<Exception>();

            // The captured entries have already been taken out of the queues at this point.
            try
            {
                // Observe the changes made in this time period. Often
                // this will yield a startling result about the
                // content of the repository.
                if (updateResults != null && updateResults.Any())
                {
                    results.AddRange(
                            this.ConvertToIndexerResults(
                                updateResults.CapturedObjects.Select(r => r.CurrentObjectVersionIdentity).ToList(),
                                updateResults.TimestampAfterCapture,
                                customParameters));
                }

                if (deleteResults != null && deleteResults.Any())
                {
                    results.AddRange(
                            this.ConvertToRemovedIndexerResults(
                                deleteResults.CapturedObjects,
                                deleteResults.TimestampAfterCapture,
                                customParameters));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Record errors we obtained from the initial update step.
                if (this.CanReportErrorTS(errors.Count))
                {
                    errors.Add(CrossDomainException.Clean(ex));
                }
            }

            // null tells the caller there is nothing to merge.
            if (results.Any() || errors.Any())
            {
                // Create an indexing request to merge what we might've found in quick
                // results and what we might've found with the crawler.
                return new CrawlingResults(newLogicalTime)
                {
                    Results = results,
                    Errors = errors
                };

            }

            return null;
        }

        /// <summary>
        /// Captures up to certain number of objects from the given quick index collection to be processed.
        /// </summary>
        /// <param name="requestedObjects">
        /// The requested number of objects to capture.
        /// </param>
        /// <param name="quickIndexCollection">
        /// The queued items.
        /// </param>
        private QuickUpdateResult CaptureForQuickIndexingNts(int requestedObjects, 
            Dictionary<ObjectIdentity, QuickUpdateCapture> quickIndexCollection)
        {
            if (quickIndexCollection.Count == 0)
            {
                // Nothing for us to capture, assuming lack of changed events.
                return null;
            }

            LogicalTimestamp timestampForTheOperation = this.GetLogicalTimestampNTS();


            List<ConnectorCallResult> capturedResults = new List<ConnectorCallResult>();
            // ToList makes a snapshot before the loop. Removing from the dictionary while
            // enumerating it directly would throw.
            foreach (var item in
                quickIndexCollection.OrderBy<KeyValuePair<ObjectIdentity, QuickUpdateCapture>, DateTime>(o => o.Value.Timestamp)
                    .Take(requestedObjects).ToList())
            {
                // Remove from the collection.
                quickIndexCollection.Remove(item.Key);

                // Add to the captured results.
                capturedResults.Add(item.Value.Capture);
            }

            // Move time forward so changes will be caught on next crawling.
            this.timestampSource.SleepResolutionTick();

            // Create the logical timestamp for each batch.
            LogicalTimestamp newLogicalTime = this.GetLogicalTimestampNTS();

            // A non-null result comes back even when requestedObjects is 0 and nothing was taken.
            // Callers must check Any() and not just null.
            return new QuickUpdateResult()
            {
                TimestampAfterCapture = newLogicalTime,
                CapturedObjects = capturedResults
            };
        }

        /// <summary>
        /// Computes results from the crawler.
        /// </summary>
        /// <param name="request">
        /// The request. Must not be null.
        /// </param>
        /// <param name="requestedObjects">
        /// Number of objects requested.
        /// </param>
        /// <param name="customParameters">
        /// Additional parameters given to the request.
        /// </param>
        /// <returns>
        /// Results computed from the crawler.
        /// </returns>
        private CrawlingResults GetResultsFromCrawler(
            IndexingRequest request,
            uint requestedObjects,
            TAdditionalParameters customParameters)
        {
            // The count is later cast to int for the crawler call, so values above Int32.MaxValue
            // are rejected up front.
            if (requestedObjects > Int32.MaxValue)
            {
                throw new ArgumentException();
            }

            List<TResultObject> results
                = new List<TResultObject>();

            List<Exception> exceptions
                = new List<Exception>();

            bool hasMoreObjects = false;
            LogicalTimestamp newLogicalTime = request.LastVersion;

            // The limit counts consecutive failures, because a success resets errorCount. With a
            // per-batch limit of 5 the crawler gets 50 tries. With -1 or 0 it gets as many tries
            // as objects requested, for example 100.
            int errorLimit
                = (int)(this.ErrorLimitInOneBatch > 0 ?
                    (uint)(this.ErrorLimitInOneBatch * 10) :
                    requestedObjects);

            int errorCount = 0;

            // If we can't get what we requested in the first iteration,
            // we might want to attempt again, resuming the internal state
            // of the crawler until this request has been processed succesfully.
            do
            {
                CrawlerResponse crawlerResults;
                LogicalTimestamp failureTimestamp;
                List<TResultObject> results2;

                try
                {
                    // Get the results from the crawler.
                    crawlerResults = new CrawlerResponse();
                    failureTimestamp = null;
                    hasMoreObjects = false;

                    lock (this.indexingLock)
                    {
                        {
                            this.stopToken.ThrowIfCancellationRequested();

                            // Verify we're still valid and that the crawler has stuff for us.
                            if (this.IsCurrentTaskValidNts(request))
                            {
                                if (true == this.Crawler.HasMoreObjectsForRequest(request))
                                {
                                    crawlerResults =
                                        this.Crawler.GetNextBatchForRequest(
                                            request,
                                            checked((int)requestedObjects - results.Count));
                                }

                                // Ensure the following results are always given the later timestamp.
                                this.timestampSource.SleepResolutionTick();

                                // Create an updated logical timestamp.
                                failureTimestamp = this.GetLogicalTimestampNTS();

                                // If there is no more objects to crawl, exit here.
                                hasMoreObjects = this.Crawler.HasMoreObjectsForRequest(request);
                            }
                        }
                    }

                    
                    // Let's report the feast we just had even so we stay off the locks.
                    results2 =
                        new List<TResultObject>();

                    // Convert the new or modified objects to results.
                    if (crawlerResults.NewAndModifiedObjects.Any())
                    {
                        IReadOnlyList<TResultObject> itemsToReport
                            = this.ConvertToIndexerResults(
                                crawlerResults.GetUniqueNewAndModifiedObjects().ToList(),
                                failureTimestamp,
                                customParameters);

                        results.AddRange(itemsToReport);

                        // Only one-time iterations of new or modified objects are sent to the
                        // server. Removed objects are always sent.
                        if (crawlerResults.Iteration == CrawlerResponse.CrawlerIteration.OneTime)
                        {
                            results2.AddRange(itemsToReport);
                        }
                    }

                    // Convert the removed objects to results.
                    if (crawlerResults.RemovedObjects.Any())
                    {
                        IReadOnlyList<TResultObject> convertedToResults
                            = this.ConvertToRemovedIndexerResults(
                                crawlerResults.GetRemovedObjectsAsCallResults(this.mappedDeclaration, RepositoryName).ToList(),
                                failureTimestamp,
                                customParameters);

                        results.AddRange(
                            convertedToResults);
                        results2.AddRange(
                            convertedToResults);
                    }

                    // Cater for interesting cases where something in .NET
                    // intervenes underways...
                    RepositoryConnectorHost hostCapture = this.Host;
                    CancellationToken stopTokenCapture = this.stopToken;

                    // Crawler found something new, notify server of this fact.
                    if (this.notifyChangesToServer
                        && results2.Any()
                        && hostCapture != null
                        )
                    {
                        this.stopToken.ThrowIfCancellationRequested();

                        string repositoryName = RepositoryName;
                        // The notification runs without being awaited. Its continuation runs only
                        // on fault, and does not report the fault once a stop was requested.
                        Task.Factory.StartNew(
                            () =>
                            {
                                hostCapture.NotifyObjectsChangedInRepository(
                                    results2.Select(i => i.ObjectIdentity.ToObjID(this.mappedDeclaration, repositoryName)).ToList());
                            })
                            .ContinueWith(
                                (resultingTask =>
                                    {
                                        if (stopTokenCapture.IsCancellationRequested)
                                        {
                                            return;
                                        }

                                        ProviderErrorReporting.ReportError(
                                            repositoryName,
                                            resultingTask.Exception,
                                            hostCapture.ServerVaultDataAccess);
                                    }),
                            TaskContinuationOptions.OnlyOnFaulted);
                    }

                    // Since we've made it this far (haven't throw, at least),
                    // and since the crawler has already moved on a step, we want
                    // to take note of the fact that the crawler has produced
                    // results for us.
                    newLogicalTime = failureTimestamp ?? newLogicalTime;
                    errorCount = 0;
                }
                catch (OperationCanceledException)
                {
                    hasMoreObjects = false;
                    // In a do/while, continue jumps to the loop condition. Because hasMoreObjects
                    // was just set to false, the loop ends and returns the results gathered so far
                    // with the last good timestamp.
                    continue;
                }
                catch (Exception ex)
                {
                    // Record errors we encountered.
                    if (this.CanReportErrorTS(exceptions.Count))
                    {
                        exceptions.Add(CrossDomainException.Clean(ex));
                    }

                    hasMoreObjects = false;

                    // While under the limit, the loop goes on only if the crawler still reports
                    // objects for this request.
                    if (errorCount < errorLimit)
                    {
                        // Though it might be prudent to retain the state prior to calling the enumerator
                        // to ensure that it will be applied again for the next batch even if it got applied
                        // to the crawler before issuing the exception for some reason.
                        lock (this.indexingLock)
                        {
                            if (this.IsCurrentTaskValidNts(request))
                            {
                                hasMoreObjects = this.Crawler.HasMoreObjectsForRequest(request);
                                // With the crawler out of objects after a failure, a fresh
                                // timestamp records the crawler's current position so the next
                                // request does not start before it.
                                if (false == hasMoreObjects)
                                {
                                    // Safety against any actions taken by the crawler.
                                    newLogicalTime = this.GetLogicalTimestampNTS();
                                }
                            }
                        }
                    }
                    else
                    {
                        ProviderErrorReporting.ReportError(
                            this.RepositoryName,
                            String.Format(
                                ErrorStrings.RetryLimitExceededInIndexing,
                                errorLimit,
                                this.RepositoryName,
                                this.Host.GetVaultGuid()));

                        lock (this.indexingLock)
                        {
                            if (this.IsCurrentTaskValidNts(request))
                            {
                                // Past the retry limit the current crawler position is still
                                // recorded. hasMoreObjects stays false, which ends the loop.
                                newLogicalTime = this.GetLogicalTimestampNTS();
                            }
                        }
                    }

                    errorCount++;
                }
            } while (results.Count < requestedObjects && hasMoreObjects);

            // Package the results so the outer method can handle our results.
            return new CrawlingResults(newLogicalTime)
            {
                Results = results,
                Errors = exceptions
            };
        }

        /// <summary>
        /// Creates a new logical timestamp and updates internal value in this
        /// indexer.
        /// </summary>
        /// <returns>
        /// Logical timestamp on where this indexer is.
        /// </returns>
        private LogicalTimestamp GetLogicalTimestampNTS()
        {
            // The crawler position is the only state stored in the timestamp. ResumeNTS reads it
            // back through IndexingState, and IsCompatible rejects other versions.
            string position = this.Crawler.GetCurrentPositionAsString();

            if (position == null)
            {
                throw new Exception(
                    string.Format(
                        "Crawler position must not be null. External repository: {0}.",
                        this.RepositoryName));
            }

            string indexingState
                = JsonUtilities.ToJSON(new IndexingState()
                {
                    Version = IndexingState.CurrentVersion,
                    CrawlerPosition = position
                });

            LogicalTimestamp lt =
                new LogicalTimestamp(
                    new CyviRel.Common.Types.LogicalTimestampString()
                    {
                        CreatedAtUtc = this.timestampSource.GetTimestamp(),
                        Timestamp = indexingState
                    });

            return lt;
        }

        /// <summary>
        /// Resets state of crawling task.
        /// </summary>
        private void ResetCrawlerTaskNTS()
        {
            this.crawlerTask = null;
            this.currentTaskRequest = null;
        }

        /// <summary>
        /// Verifies whether the currently running task is valid.
        /// </summary>
        /// <param name="request">
        /// The request in the context of which to verify the thing.
        /// </param>
        /// <returns>
        /// True if the task is valid and false if it is not.
        /// </returns>
        private bool IsCurrentTaskValidNts(IndexingRequest request)
        {
            // A task is valid only for a request equal to the one it was started with, under the
            // CompareRequestProperities comparison. After ResetCrawlerTaskNTS no request matches.
            return (null != this.currentTaskRequest
                && this.currentTaskRequest.Equals(
                    request, LogicalTimestamp.TimestampComparison.CompareRequestProperities));
        }

        /// <summary>
        /// Queries whether this indexer can report more errors to the host...
        /// </summary>
        /// <param name="collectedErrors">
        /// How many errors have been collected for an operation.
        /// </param>
        /// <returns>True if so, false if not...</returns>
        private bool CanReportErrorTS(int collectedErrors)
        {
            // -1 means no limit. Otherwise errors are accepted while fewer than the limit have
            // been collected, so with a limit of 0 none are accepted.
            if (-1 == this.ErrorLimitInOneBatch || collectedErrors < this.ErrorLimitInOneBatch)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verified timestamp's validity.
        /// </summary>
        /// <param name="timestamp">The timestamp to be verified.</param>
        /// <returns>True if valid.</returns>
        private static bool IsTimestampValid(LogicalTimestamp timestamp)
        {
            return
                timestamp != null &&
                (timestamp.TimestampType == LogicalTimestampType.Baseline ||
                 timestamp.TimestampType == LogicalTimestampType.AbsoluteTimestamp ||
                 timestamp.TimestampType == LogicalTimestampType.FromBeginning);
        }

        /// <summary>
        /// Verifies whether the given indexing state is compatible with this indexer.
        /// </summary>
        /// <param name="indexingState">
        /// The indexing state which should be verified.
        /// </param>
        /// <returns>
        /// True if the given indexing state should work with this indexer. False if not.
        /// </returns>
        private static bool IsCompatible(IndexingState indexingState)
        {
            // No info?
            if (indexingState.CrawlerPosition == null)
            {
                return false;
            }

            // Incompatible revision.
            if (indexingState.Version != IndexingState.CurrentVersion)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries to add object to given list, only recording it in a case where
        /// this object has not been yet updated or removed.
        /// </summary>
        /// <param name="dictionary">
        /// The dictionary to be used.
        /// </param>
        /// <param name="versionIdentity">
        /// Identity used as a substitute in the collection.
        /// </param>
        /// <param name="newObject">
        /// The object to be added.
        /// </param>
        /// <param name="captureTime">
        /// Time to be used for sorting the result.
        /// </param>
        private void TryAddObjectToCollectedList(
            Dictionary<ObjectIdentity, QuickUpdateCapture> dictionary,
            ObjectVersionIdentity versionIdentity,
            ConnectorCallResult newObject,
            DateTime captureTime)
        {
            QuickUpdateCapture oldCapture = null;
            // The key is the version identity, matched with the comparer the dictionary was built
            // with.
            if (false == dictionary.TryGetValue(versionIdentity, out oldCapture))
            {
                dictionary.Add(
                    versionIdentity,
                    new QuickUpdateCapture(newObject, captureTime));
            }
            else
            {
                long oldVersion;
                // A removed object may carry no current identity, so its original identity's sort
                // key is used.
                if (oldCapture.Capture.CurrentObjectVersionIdentity != null)
                {
                    oldVersion = oldCapture.Capture.CurrentObjectVersionIdentity.SortKey;
                }
                else
                {
                    oldVersion = oldCapture.Capture.OriginalObjectVersionIdentity.SortKey;
                }

                // Only a strictly higher sort key replaces an entry. The replacement takes the new
                // capture time and so moves later in capture order.
                if (versionIdentity.SortKey > oldVersion)
                {
                    dictionary[versionIdentity] =
                        new QuickUpdateCapture(newObject, captureTime);
                }
            }
        }

        /// <summary>
        /// Dispose pattern flag disposed
        /// </summary>
        /// <remarks>Shared code should call on the same instance simultaneously.</remarks>
        private bool disposed;

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        /// <param name="disposing">Indicate whether to rerun all resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Did we do this already?
            if (this.disposed)
            {
                return;
            }

            // The flag is set first, so a second call returns at once.
            this.disposed = true;

            // Free temporarily stored resources.
            if (disposing)
            {
                Task<CrawlingResults> task;
                lock (this.indexingLock)
                {
                    // Cancel running tasks.
                    if (!this.cancelToken.IsCancellationRequested)
                    {
                        this.cancelToken.Cancel();
                    }

                    // Take this task as our own to the end.
                    task = this.crawlerTask;
                    // Clearing the field under the lock keeps later callers from picking up this
                    // task. Whatever result it holds is dropped.
                    this.crawlerTask = null;
                }

                if (task != null)
                {
                    try
                    {
                        // Wait on this one so that we don't close any files we need.
                        task.Wait();
                    }
                    catch (Exception)
                    {
                    }
                }

                this.cancelToken.Dispose();

                // The crawler is disposed only after the task has finished, so a batch still
                // running never sees a disposed crawler.
                if (this.Crawler != null)
                {
                    this.Crawler.Dispose();
                }

                if (task != null)
                {
                    task.Dispose();
                }
            }

            this.Crawler = null;
            this.Host = null;
        }

        /// <summary>
        /// Public dispose method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
