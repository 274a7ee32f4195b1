// Added for the build: the constructors of FolderCrawler and FolderCrawlerPosition and the RaiseObjectEvents overload
// for object data responses, written from their callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

    public partial class FolderCrawler
    {
        /// <summary>A crawler that walks the folders of a repository (for connections that bring no crawler of their own).</summary>
        public FolderCrawler(string externalRepositoryName, RepositoryConnectorHost host,
            RemoteHandle<FolderCrawlerOptions> optionsHandle, RemoteHandle<DebugOptionsDeclaration> debugOptionsHandle)
        {
            this.ExternalRepositoryName = externalRepositoryName;
            this.Host = host;
            this.optionsHandle = optionsHandle;
            this.debugOptionsHandle = debugOptionsHandle;
            // Starts with an empty folder stack and an empty object queue.
            this.Folders = new Stack<FolderIdentity>();
            this.KnownObjects = new Queue<ObjectVersionIdentity>();
        }
    }

    public partial class FolderCrawlerPosition
    {
        /// <summary>The position of a folder crawler: its timings, the folders still to walk (bottom of the stack first) and the objects still to check.</summary>
        public FolderCrawlerPosition(DateTime crawlingStartedUtc, DateTime? previousCrawlingStartedUtc, DateTime? previousNewObjectCheckStartedUtc,
            DateTime? crawlingCompletedUtc, Stack<FolderIdentity> folders, Queue<ObjectVersionIdentity> objects)
        {
            // CreatedAtUtc is the moment this position is built, not the start of the crawl.
            this.CreatedAtUtc = DateTime.UtcNow;
            this.CrawlingStartedUtc = crawlingStartedUtc;
            this.PreviousCrawlingStartedUtc = previousCrawlingStartedUtc;
            this.PreviousNewObjectCheckStartedUtc = previousNewObjectCheckStartedUtc;
            this.CrawlingCompletedUtc = crawlingCompletedUtc;
            // A stack enumerates from the top, so Reverse puts the bottom first. For example,
            // pushing A and then B gives the array [A, B], and pushing the array in order rebuilds
            // the same stack. A null stack gives an empty array.
            this.Folders = (folders ?? new Stack<FolderIdentity>()).Reverse().ToArray();
            // A queue enumerates in dequeue order, so the array keeps the order in which objects
            // are checked.
            this.Objects = (objects ?? new Queue<ObjectVersionIdentity>()).ToArray();
        }
    }

    internal static class RepositoryConnectorHostEventsExtensions
    {
        /// <summary>Raises the object events for object data read from the connector.</summary>
        internal static void RaiseObjectEvents(this RepositoryConnectorHostEvents events, RepositoryConnectorContext context, IReadOnlyCollection<ObjectVersionDataResponse> affectedObjects)
        {
            // ToList converts every response before the events are raised, so the handlers get a
            // complete list.
            events.RaiseObjectEvents(context, affectedObjects.Select(response => ConnectorCallResult.ConstructFrom(context, response)).ToList());
        }
    }
}
