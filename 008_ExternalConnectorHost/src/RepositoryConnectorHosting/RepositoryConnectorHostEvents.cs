/*
 * Sends object-change notifications from repository connectors to subscribers, with one events
 * object per external repository. The root instance is built with the host and creates child
 * instances keyed by repository name on demand, caching them under a reader-writer lock. Children
 * send both lookups and raised changes back to the root. The root sorts incoming results into new,
 * updated and removed lists. On a background task it then finds the child for the context's
 * connection and raises that child's ObjectsChanged event. If the caller cannot see all objects,
 * removals are not reported directly; they are queued for a visibility check on the host instead.
 */
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using CyviRel.Common.Types;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.ExternalConnectorHost.ApplicationHosting;

    /// <summary>
    /// A set of events for the repository connector host.
    /// </summary>
    public class RepositoryConnectorHostEvents
        : IDisposable
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="host">The host.</param>
        public RepositoryConnectorHostEvents(RepositoryConnectorHost host)
        {
            // The owner stays null, which makes this the root: only it fills the per-system
            // dictionary and uses the lock.
            this.host = host;
        }
        /// <summary>
        /// Private constructor used from <see cref="ForSystem(string)"/> to create instances.
        /// </summary>
        /// <param name="owner">The owning instance.</param>
        /// <param name="externalRepositoryName">The name/GUID of the system.</param>
        private RepositoryConnectorHostEvents(RepositoryConnectorHostEvents owner, string externalRepositoryName)
        {
            // A child shares the root's host and keeps a link back to the root.
            // ExternalRepositoryName is later placed in every ObjectEventArgs this child raises.
            this.host = owner.host;
            this.owner = owner;
            ExternalRepositoryName = externalRepositoryName;
        }

        /// <summary>
        /// This dictionary is filled only on the root. It uses the default string comparer, which
        /// is ordinal and case-sensitive, so "Repo" and "repo" get separate instances.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, RepositoryConnectorHostEvents> eventsBySystem
            = new System.Collections.Generic.Dictionary<string, RepositoryConnectorHostEvents>();
        /// <summary>
        /// Gets an instance of this object that is specific to the given system.
        /// </summary>
        /// <param name="externalRepositoryName">The name/GUID of the system.</param>
        /// <returns>The instance relevant for the given system.</returns>
        public RepositoryConnectorHostEvents ForSystem(string externalRepositoryName)
        {
            // Only the root looks up and creates instances. A child hands the call to its owner,
            // so every caller shares one cache.
            if (owner == null)
            {
                this.eventsLock.EnterReadLock();
                try
                {
                    // Look up an existing instance.
                    RepositoryConnectorHostEvents existing = null;
                    // This is the fast path under a shared read lock, so many threads can find an
                    // existing instance at the same time.
                    if (this.eventsBySystem.TryGetValue(externalRepositoryName, out existing))
                        return existing;
                }
                finally
                {
                    this.eventsLock.ExitReadLock();
                }

                // The read lock is released before the write lock is taken, because a default
                // ReaderWriterLockSlim cannot upgrade from read to write. Another thread may
                // insert the same key in that gap.
                this.eventsLock.EnterWriteLock();
                try
                {
                    // NOTE: Double-checked locking pattern.
                    RepositoryConnectorHostEvents result = null;
                    // Checking again under the write lock means two racing callers get the same
                    // instance instead of each storing its own.
                    if (!this.eventsBySystem.TryGetValue(externalRepositoryName, out result))
                    {
                        // Add a new instance.
                        result = new RepositoryConnectorHostEvents(this, externalRepositoryName);
                        this.eventsBySystem[externalRepositoryName] = result;
                    }
                    return result;
                }
                finally
                {
                    this.eventsLock.ExitWriteLock();
                }
            }
            else
            {
                // Even when called on a child, this returns the root's cached instance for the
                // requested name, which may be a sibling.
                return this.owner.ForSystem(externalRepositoryName);
            }
        }

        /// <summary>
        /// Guards eventsBySystem only; the events themselves are raised without taking it.
        /// </summary>
        private ReaderWriterLockSlim eventsLock = new ReaderWriterLockSlim();

        private RepositoryConnectorHost host;
        private string ExternalRepositoryName { get; set; }
        private RepositoryConnectorHostEvents owner;
        /// <summary>
        /// Subscribers receive the host as the sender, not this events object.
        /// </summary>
        public event EventHandler<ObjectEventArgs> ObjectsChanged;

		/// <summary>
		/// Sorts visibility-check responses into change lists; it never reports new objects from
		/// this path. For example, a successful response with Visible false and a non-null
		/// LatestVisibleVersion becomes an update. The same response with a null
		/// LatestVisibleVersion becomes a removal. Visible responses, and failures with any other
		/// error, are dropped.
		/// </summary>
		internal void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<VersionVisibilityCheckResponse> affectedObjects)
        {
            if (this.owner == null)
            {
                // This happens if the update didn't originate from any repository instance.
                List<ConnectorCallResult> removedObjects = new List<ConnectorCallResult>();
                List<ConnectorCallResult> updatedObjects = new List<ConnectorCallResult>();

                foreach (var gor in affectedObjects)
                {
                    // A NotFoundOnConnector error counts as a removal even though the response is
                    // not successful.
                    if (IsRemoved(gor.Error))
                    {
                        removedObjects.Add(ConnectorCallResult.ConstructFrom(context, gor));
                    }
                    else if (gor.Successful)
                    {
						if (!gor.Visible)
						{
							// The current version is hidden, but an older version is still
							// visible, so the object is reported as changed rather than gone.
							if (gor.LatestVisibleVersion != null)
							{
								updatedObjects.Add(ConnectorCallResult.ConstructFrom(context, gor));
							}
							else
							{
								removedObjects.Add(ConnectorCallResult.ConstructFrom(context, gor));
							}
						}
					}
                }

                // These values are read now so the background task uses the context's state as of
                // this call.
                var externalRepositoryName = context.ConnectionId;
                var canUserSeeAllObjects = context.CanUserSeeAllObjects;
                // The caller does not wait for this. Failures inside the work are passed to
                // ProviderErrorReporting under this repository name, together with the host's
                // server data access.
                Task.Factory.StartNew(() => ProviderErrorReporting.ReportError(
                    externalRepositoryName,
                    () =>
                    {
                        // The event goes out on the per-system child, so only handlers subscribed
                        // through ForSystem for this name receive it.
                        var provider = ForSystem(externalRepositoryName);
                        // If both lists are empty, no event is raised.
                        if (removedObjects.Any() || updatedObjects.Any())
                        {
                            provider.RaiseObjectsChangedEvent(
                                newObjects: new List<ConnectorCallResult>(),
                                probablyRemovedObjects: removedObjects,
                                updatedObjects: updatedObjects,
                                canUserSeeAllObjects: canUserSeeAllObjects);
                        }
                    },
                    this.host.ServerVaultDataAccess));
            }
            else
            {
                // This happens if the update originated from a repository instance (there's a session).
                this.owner.RaiseObjectEvents(context, affectedObjects);
            }
        }

        /// <summary>
        /// Sorts connector call results by comparing the original and current version identities.
        /// Current set and original null means new. Both set, with an original that is not the
        /// latest and differs from the current one, means updated. Current null and original set
        /// means removed. Anything else, such as an original marked IsLatest, is dropped.
        /// </summary>
        internal void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<ConnectorCallResult> affectedObjects)
        {
            if (this.owner == null)
            {
                // This happens if the update didn't originate from any repository instance.
                List<ConnectorCallResult> newObjects = new List<ConnectorCallResult>();
                List<ConnectorCallResult> removedObjects = new List<ConnectorCallResult>();
                List<ConnectorCallResult> updatedObjects = new List<ConnectorCallResult>();

                foreach (var gor in affectedObjects)
                {
                    // Not-found takes priority over the other rules, whatever the identities hold.
                    if (IsRemoved(gor.Error))
                    {
                        removedObjects.Add(gor);
                    }
                    else if (gor.Successful)
                    {
                        if (gor.CurrentObjectVersionIdentity != null
                              && gor.OriginalObjectVersionIdentity == null)
                        {
                            newObjects.Add(gor);
                        }
                        else if (gor.CurrentObjectVersionIdentity != null
                                && gor.OriginalObjectVersionIdentity != null
                                && !gor.OriginalObjectVersionIdentity.IsLatest
                                && gor.CurrentObjectVersionIdentity != gor.OriginalObjectVersionIdentity)
                        {
                            updatedObjects.Add(gor);
                        }
                        else if (gor.CurrentObjectVersionIdentity == null
                                && gor.OriginalObjectVersionIdentity != null)
                        {
                            removedObjects.Add(gor);
                        }
                    }
                }

                // Notify
                var externalRepositoryName = context.ConnectionId;
                var canUserSeeAllObjects = context.CanUserSeeAllObjects;
                Task.Factory.StartNew(() => ProviderErrorReporting.ReportError(
                    externalRepositoryName,
                    () =>
                    {
                        var provider = ForSystem(externalRepositoryName);
                        if (newObjects.Any() || removedObjects.Any() || updatedObjects.Any())
                        {
                            provider.RaiseObjectsChangedEvent(
                                newObjects: newObjects,
                                probablyRemovedObjects: removedObjects,
                                updatedObjects: updatedObjects,
                                canUserSeeAllObjects: canUserSeeAllObjects);
                        }
                    },
                    this.host.ServerVaultDataAccess));
            }
            else
            {
                // This happens if the update originated from a repository instance (there's a session).
                this.owner.RaiseObjectEvents(context, affectedObjects);
            }
        }

        private void RaiseObjectsChangedEvent(IReadOnlyCollection<ConnectorCallResult> newObjects, IReadOnlyCollection<ConnectorCallResult> probablyRemovedObjects, IReadOnlyCollection<ConnectorCallResult> updatedObjects, bool canUserSeeAllObjects)
        {
            // The delegate is copied to a local, so a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = this.ObjectsChanged;
            if (handler != null)
            {
                IReadOnlyCollection<ConnectorCallResult> removedObjects = probablyRemovedObjects;
                // For callers that cannot see everything, a reported removal may only mean the
                // object is hidden from them. Such removals are rechecked instead of being
                // trusted.
                if (!canUserSeeAllObjects && removedObjects.Any())
                {
                    // Each removed object's original ID is checked at its latest version, not at
                    // the version that was reported.
                    var checkObjects = new ObjVerCollection(removedObjects.Select(r => new ObjVer(r.OriginalObjVer, ObjVerVersion.Latest())).ToList());
                    // Check in background threads
                    Task.Factory.StartNew(() => this.host.VerifyVersionVisibility(CallContext.Background, VersionVisibilityCheckContext.External, checkObjects));
                    // Always mark the objects as already removed,
                    // because the above will cause the relevant permission change/deletion events
                    // to trigger and check the objects anyway.
                    removedObjects = new List<ConnectorCallResult>();
                }

                // If the removals were just cleared and nothing else is left, no event is raised.
                if (newObjects.Any() || removedObjects.Any() || updatedObjects.Any())
                {
                    var ea = new ObjectEventArgs(ExternalRepositoryName, newObjects, removedObjects, updatedObjects);
                    handler(this.host, ea);
                }
            }
        }

        /// <summary>
        /// Returns whether an error means removal.
        /// </summary>
        /// <param name="error">The error to check</param>
        /// <returns>Whether an error means removal.</returns>
        private static bool IsRemoved(ErrorInfo error)
        {
            // In external repository API, ErrorType.NotFoundOnConnector error type means
            // that the connector doesn't know the object (like the object was removed).
            return error?.Type == ErrorType.NotFoundOnConnector;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Managed resources are released only on the disposing path: the lock and each
                // cached child, whose own Dispose releases its lock.
                if (disposing)
                {
                    this.eventsLock.Dispose();
                    foreach (var item in eventsBySystem.Values)
                    {
                        item.Dispose();
                    }
                }
                // References are cleared on both paths, so a disposed instance no longer holds the
                // host or the root.
                this.host = null;
                this.owner = null;
                eventsBySystem = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
	}
}
