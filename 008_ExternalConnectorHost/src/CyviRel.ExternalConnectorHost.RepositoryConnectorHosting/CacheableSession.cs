/*
 * Pairs a remote repository session handle with the cache generation it was opened under, so that
 * RepositorySessionsOfUser can dispose the session on return once that connection's cache has been
 * invalidated.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    internal class CacheableSession
    {
        public int Generation { get; }
        public RemoteHandle<IRepositorySession> Session { get; }
        public CacheableSession(int generation, RemoteHandle<IRepositorySession> sessionHandle)
        {
            this.Generation = generation;
            this.Session = sessionHandle;
        }
    }
}
