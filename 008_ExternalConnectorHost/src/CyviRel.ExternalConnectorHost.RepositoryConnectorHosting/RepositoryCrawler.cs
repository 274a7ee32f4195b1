/*
 * Crawls an external repository in two phases: a full crawl first, then, if a delta crawler was
 * supplied, delta crawling once the full crawler reports no more objects. CurrentCrawler routes
 * HasMoreObjects, CanReturnRemovedObjects and GetNextBatch to whichever crawler Type selects.
 * TrySwitchCrawler runs after each batch and after a successful MoveToPosition.
 * GetNextBatchForRequest buffers new/modified and removed identities separately, so a request that
 * accepts only one kind receives that kind while the other stays pending. GetCurrentPosition
 * stores the phase, both sub-crawler positions and the pending buffers in a
 * RepositoryCrawlerPosition, which MoveToPosition reads back.
 */
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using System.Collections.Generic;
using System.Linq;
using MFIndexing = CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public class RepositoryCrawler : CustomCrawler<RepositoryCrawlerPosition>, IRepositoryCrawler
    {
        /// <summary>
        /// Above this buffer size, HasMoreObjectsForRequest reports false for a request that does
        /// not accept that kind of pending result. For example, 2001 buffered removals with
        /// AcceptDestructions false stop further batches from piling into the buffers.
        /// </summary>
        const int CachedResultLimit = 2000;

        private MappedRepositoryConnectorDeclaration Declaration { get; set; }
        private string RepositoryName { get; set; }
        private RepositoryCrawlerPosition.CrawlerType Type { get; set; }
        private string DeltaCrawlerPosition { get; set; }
        private string FullCrawlerPosition { get; set; }
        /// <summary>
        /// Iteration state merged over every batch added to the pending new/modified list; it is
        /// reset to Complete when that list is handed out.
        /// </summary>
        private CrawlerResponse.CrawlerIteration NewAndModifiedObjectIteration { get; set; }
        private CrawlerResponse.CrawlerIteration RemovedObjectIteration { get; set; }

        /// <summary>
        /// Chains to the full-crawler constructor, so the null check on fullCrawler and its sponsor
        /// registration run before the delta crawler is stored.
        /// </summary>
        public RepositoryCrawler(MappedRepositoryConnectorDeclaration declaration, string repositoryName, IDeltaCrawler deltaCrawler, IFullCrawler fullCrawler)
            : this(declaration, repositoryName, fullCrawler)
        {
            DeltaCrawler = deltaCrawler;

            // Registers the delta crawler with the same Sponsor instance the chained constructor
            // used for the full crawler.
            Sponsor.Register(deltaCrawler as System.MarshalByRefObject);
        }

        private IDeltaCrawler DeltaCrawler { get; set; }
        private IFullCrawler FullCrawler { get; set; }
        private List<ObjectVersionIdentity> NewAndModifiedObjects { get; set; } = new List<ObjectVersionIdentity>();
        private List<ObjectIdentity> RemovedObjects { get; set; } = new List<ObjectIdentity>();

        private Sponsor Sponsor { get; } = new Sponsor();

        /// <summary>
        /// Active crawler for the current phase; an unknown Type throws, so every member that
        /// delegates here depends on Type being FullCrawler or Delta.
        /// </summary>
        private ICrawler CurrentCrawler
        {
            get
            {
                switch (Type)
                {
                    case RepositoryCrawlerPosition.CrawlerType.FullCrawler:
                        return FullCrawler;
                    case RepositoryCrawlerPosition.CrawlerType.Delta:
                        return DeltaCrawler;
                    default:
                        throw new System.Exception($"Unexpected crawler type: {Type}.");
                }
            }
        }

        public RepositoryCrawler(MappedRepositoryConnectorDeclaration declaration, string repositoryName, IFullCrawler fullCrawler)
        {
            if (fullCrawler == null)
            {
                throw new System.ArgumentNullException(nameof(fullCrawler));
            }

            Declaration = declaration;
            RepositoryName = repositoryName;
            FullCrawler = fullCrawler;

            Sponsor.Register(fullCrawler as System.MarshalByRefObject);
        }

        /// <summary>
        /// Checks run in order, and the first match wins. Pending results of an accepted kind
        /// return true. A buffer of an unaccepted kind over CachedResultLimit returns false. A
        /// request that does not accept modifications returns false when the active crawler cannot
        /// return removals. Otherwise the active crawler decides. Example: AcceptModifications
        /// false, AcceptDestructions true, no pending removals and 2500 pending changes returns
        /// false.
        /// </summary>
        public bool HasMoreObjectsForRequest(MFIndexing.IndexingRequest request)
        {
            if (request.ControlFlags.AcceptModifications && NewAndModifiedObjects.Any())
            {
                return true;
            }

            if (request.ControlFlags.AcceptDestructions && RemovedObjects.Any())
            {
                return true;
            }

            if (!request.ControlFlags.AcceptModifications && NewAndModifiedObjects.Count > CachedResultLimit)
            {
                return false;
            }

            if (!request.ControlFlags.AcceptDestructions && RemovedObjects.Count > CachedResultLimit)
            {
                return false;
            }

            if(!request.ControlFlags.AcceptModifications && !this.CanReturnRemovedObjects)
            {
                return false;
            }

            return HasMoreObjects;
        }
        /// <summary>
        /// Pulls at most one batch from the active crawler into both buffers, then hands out and
        /// resets only the buffers the request accepts. The rest carry over to later requests and
        /// into GetCurrentPosition.
        /// </summary>
        public CrawlerResponse GetNextBatchForRequest(MFIndexing.IndexingRequest request, int preferredBatchSize)
        {
            if (HasMoreObjects)
            {
                // GetNextBatch may switch the phase from full to delta after this batch.
                CrawlerResponse newResults = GetNextBatch(preferredBatchSize);

                NewAndModifiedObjects.AddRange(newResults.NewAndModifiedObjects);
                NewAndModifiedObjectIteration = GetBroaderIterationForCombinedResponse(NewAndModifiedObjectIteration, newResults.Iteration);

                RemovedObjects.AddRange(newResults.RemovedObjects);
                RemovedObjectIteration = GetBroaderIterationForCombinedResponse(RemovedObjectIteration, newResults.Iteration);
            }

            var crawlerResponse = new CrawlerResponse();

            if (request.ControlFlags.AcceptModifications)
            {
                crawlerResponse.NewAndModifiedObjects = NewAndModifiedObjects;
                // The response Iteration is combined with GetBroaderIterationForCombinedResponse,
                // so InProgress from either handed-out buffer stays in the response.
                crawlerResponse.Iteration = GetBroaderIterationForCombinedResponse(crawlerResponse.Iteration, NewAndModifiedObjectIteration);

                // The list is replaced rather than cleared because the response now holds this
                // same list instance.
                NewAndModifiedObjects = new List<ObjectVersionIdentity>();
                NewAndModifiedObjectIteration = CrawlerResponse.CrawlerIteration.Complete;
            }

            if (request.ControlFlags.AcceptDestructions)
            {
                crawlerResponse.RemovedObjects = RemovedObjects;
                crawlerResponse.Iteration = GetBroaderIterationForCombinedResponse(crawlerResponse.Iteration, RemovedObjectIteration);

                RemovedObjects = new List<ObjectIdentity>();
                RemovedObjectIteration = CrawlerResponse.CrawlerIteration.Complete;
            }

            return crawlerResponse;
        }


        public override bool HasMoreObjects => CurrentCrawler.HasMoreObjects;


        public override bool CanReturnRemovedObjects => CurrentCrawler.CanReturnRemovedObjects;

        /// <summary>
        /// Restores the phase, both position strings and the pending buffers, but moves only the
        /// crawler of the restored phase. With Type Delta and no delta crawler, nothing moves and
        /// false is returned; the buffers are restored either way. On success, an already exhausted
        /// full crawl switches straight to delta.
        /// </summary>
        public override bool MoveToPosition(RepositoryCrawlerPosition position)
        {
            Type = position.Type;
            DeltaCrawlerPosition = position.DeltaCrawlerPosition;
            FullCrawlerPosition = position.FolderCrawlerPosition;
            // Inverse of the ToObjVer and ToObjID conversions used in GetCurrentPosition.
            NewAndModifiedObjects = position.ChangedObjects.Select(o => o.ToIdentity()).ToList();
            RemovedObjects = position.RemovedObjects.Select(o => o.ToIdentity(false)).ToList();

            var result = false;

            if (DeltaCrawler != null && Type == RepositoryCrawlerPosition.CrawlerType.Delta)
            {
                result = DeltaCrawler.MoveToPosition(DeltaCrawlerPosition);
            }

            if (Type == RepositoryCrawlerPosition.CrawlerType.FullCrawler)
            {
                result = FullCrawler.MoveToPosition(FullCrawlerPosition);
            }

            if (result)
            {
                TrySwitchCrawler();
            }

            return result;
        }

        /// <summary>
        /// The delta crawler is moved to its latest position and that position is stored before the
        /// full crawl starts. TrySwitchCrawler later resumes delta crawling from this stored
        /// string.
        /// </summary>
        public override void MoveToFirstPosition()
        {
            ResetPosition();

            if (DeltaCrawler != null)
            {
                DeltaCrawler.MoveToLatestPosition(); 
                DeltaCrawlerPosition = DeltaCrawler.GetCurrentPositionAsString();
            }

            FullCrawler.MoveToFirstPosition();
            FullCrawlerPosition = FullCrawler.GetCurrentPositionAsString();
        }

        /// <summary>
        /// Refreshes only the active crawler's position string. The other keeps its last stored
        /// value, such as the delta position captured in MoveToFirstPosition while the full crawl
        /// runs.
        /// </summary>
        public override RepositoryCrawlerPosition GetCurrentPosition()
        {
            switch (Type)
            {
                case RepositoryCrawlerPosition.CrawlerType.FullCrawler:
                    FullCrawlerPosition = FullCrawler.GetCurrentPositionAsString();
                    break;
                case RepositoryCrawlerPosition.CrawlerType.Delta:
                    DeltaCrawlerPosition = DeltaCrawler.GetCurrentPositionAsString();
                    break;
                default:
                    throw new System.Exception($"Unexpected crawler type ${Type}.");
            }

            return new RepositoryCrawlerPosition
            {
                Type = Type,
                DeltaCrawlerPosition = DeltaCrawlerPosition,
                FolderCrawlerPosition = FullCrawlerPosition,
                ChangedObjects = NewAndModifiedObjects.Select(o => o.ToObjVer(Declaration, RepositoryName)).ToList(),
                RemovedObjects = RemovedObjects.Select(o => o.ToObjID(Declaration, RepositoryName)).ToList()
            };
        }

        /// <summary>
        /// Each batch is followed by a phase check, so the call that drains the full crawler also
        /// moves to delta.
        /// </summary>
        public override CrawlerResponse GetNextBatch(int preferredBatchSize)
        {
            CrawlerResponse result = CurrentCrawler.GetNextBatch(preferredBatchSize);
            TrySwitchCrawler();

            return result;
        }

        #region IDisposable Support

        bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Sub-crawlers are disposed only when disposing is true. They and the buffers are nulled
        /// in both cases, disposedValue prevents a second pass, and the base Dispose is always
        /// called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DeltaCrawler?.Dispose();
                    FullCrawler.Dispose();
                }

                DeltaCrawler = null;
                FullCrawler = null;

                NewAndModifiedObjects = null;
                RemovedObjects = null;

                disposedValue = true;
            }

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Switches only from full to delta, and only when a delta crawler exists and the full
        /// crawler has no more objects. The delta crawler is moved to the stored
        /// DeltaCrawlerPosition and the full position is set to an empty string. Both callers
        /// ignore the returned flag.
        /// </summary>
        private bool TrySwitchCrawler()
        {
            if (Type == RepositoryCrawlerPosition.CrawlerType.FullCrawler && DeltaCrawler != null)
            {
                if (!FullCrawler.HasMoreObjects)
                {
                    Type = RepositoryCrawlerPosition.CrawlerType.Delta;
                    DeltaCrawler.MoveToPosition(DeltaCrawlerPosition);

                    FullCrawlerPosition = "";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns to the full phase with no positions and empty buffers. The lists are cleared in
        /// place rather than replaced.
        /// </summary>
        private void ResetPosition()
        {
            Type = RepositoryCrawlerPosition.CrawlerType.FullCrawler;
            DeltaCrawlerPosition = null;
            FullCrawlerPosition = null;
            NewAndModifiedObjects.Clear();
            RemovedObjects.Clear();
        }

        /// <summary>
        /// InProgress is sticky: an InProgress original is kept, otherwise the new value wins. For
        /// example, (InProgress, Complete) gives InProgress, (Complete, InProgress) gives
        /// InProgress, and (Complete, Complete) gives Complete.
        /// </summary>
        private CrawlerResponse.CrawlerIteration GetBroaderIterationForCombinedResponse(CrawlerResponse.CrawlerIteration iterationOriginal, CrawlerResponse.CrawlerIteration iterationNew)
        {
            if(iterationOriginal == CrawlerResponse.CrawlerIteration.InProgress)
            {
                return iterationOriginal;
            }

            return iterationNew;
        }
    }
}
