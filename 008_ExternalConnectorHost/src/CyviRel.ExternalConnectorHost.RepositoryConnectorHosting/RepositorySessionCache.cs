/*
 * Keeps repository sessions per effective user and passes all per-connection work to a
 * RepositorySessionsOfUser, which is created on first use for each user. GetSession takes a cached
 * session or opens a new one, and ReturnSessionToCache hands it back afterwards.
 * InvalidateCachedSessions bumps the generation for one connection across all users, so older
 * sessions are dropped when returned. TryRemoveSessionsOfUser and TryRestoreSessionsOfUser let a
 * caller detach a user's entry and put it back; the restore fails if another entry was added for
 * that user in the meantime.
 */
using System.Collections.Generic;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System.Collections.Concurrent;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    internal class RepositorySessionCache
    {
        /// <summary>
        /// One entry per effective user; equality of EffectiveUser decides whether two callers
        /// share sessions.
        /// </summary>
        readonly ConcurrentDictionary<EffectiveUser, RepositorySessionsOfUser> repositorySessionsByUser = new ConcurrentDictionary<EffectiveUser, RepositorySessionsOfUser>();

        RepositoryConnectorHost host;

        internal RepositorySessionCache(RepositoryConnectorHost host) =>
            this.host = host;

        /// <summary>
        /// Get a session for the given user and connection.
        /// </summary>
        /// <remarks>This method may emit new external authentication response in its output parameter <paramref name="earData"/>.
        /// The caller should check this output and update extension authentication info maintained by the server
        /// when a response is received.</remarks>
        public CacheableSession GetSession(EffectiveUser user,
            CallContext ctx,
            string connectionId,
            ExtensionAuthenticationResponse earData,
            bool forceDataAuthentication,
            bool forceAnonymousAuthentication,
            ExplicitLogin explicitLogin,
            DenyUserInteraction denyUserInteraction,
            IServerVaultDataAccess serverAccess,
            out RemoteHandle<IRepositoryConnection> connectionHandle)
        {
            // Creates the user's entry if it is missing, then checks that the user matches the
            // entry, resolves the connection, and takes or opens a session.
            return this.GetSessionsOfUser(user)
                .GetSession(user, ctx, connectionId, earData, forceDataAuthentication, forceAnonymousAuthentication,
                    explicitLogin, denyUserInteraction, serverAccess, out connectionHandle);
        }

        /// <summary>
        /// A session is kept only if its generation is still current and the connection's cache is
        /// not full; otherwise it is disposed.
        /// </summary>
        public void ReturnSessionToCache(EffectiveUser user, string connectionId, CacheableSession session) =>
            this.GetSessionsOfUser(user).AddSessionToCache(connectionId, session);

        internal bool TryRemoveSessionsOfUser(EffectiveUser user, out RepositorySessionsOfUser sessionsOfUser) =>
            this.repositorySessionsByUser.TryRemove(user, out sessionsOfUser);

        internal bool TryRestoreSessionsOfUser(EffectiveUser user, RepositorySessionsOfUser sessionsOfUser) =>
            this.repositorySessionsByUser.TryAdd(user, sessionsOfUser);

        /// <summary>
        /// Resolves the effective user from the call context and connection, then reports whether
        /// that user has an idle cached session for the connection. A user without an entry gets
        /// false, and no entry is created.
        /// </summary>
        public bool HasSessionContext(CallContext ctx, string connectionId)
        {
            RemoteHandle<IRepositoryConnection> conn = null;
            EffectiveUser user = null;
            try
            {
                conn = host.GetConnection(connectionId);
                bool dummy;
                user = AuthenticationHelper.ResolveEffectiveUser(ctx, connectionId, conn, out dummy);

                RepositorySessionsOfUser sessionsOfUser = null;
                if (this.repositorySessionsByUser.TryGetValue(user, out sessionsOfUser))
                {
                    return sessionsOfUser.GetSessionCount(connectionId) > 0;
                }
                return false;
            }
            catch (ConnectorException e)
            {
                // If GetConnection failed, user is still null here. Credentials are removed only
                // when the helper allows it, and the exception is always rethrown.
                if (AuthenticationHelper.CanRemoveInvalidCredentials(user, e))
                {
                    AuthenticationHelper.RemoveInvalidCredentials(ctx, user, connectionId, conn);
                }
                throw;
            }
        }

        /// <summary>
        /// Enumerating the concurrent dictionary tolerates concurrent changes; users added during
        /// the loop may or may not be visited.
        /// </summary>
        public void InvalidateCachedSessions(string connectionId)
        {
            foreach (var cache in repositorySessionsByUser)
            {
                cache.Value.InvalidateCachedSessions(connectionId);
            }
        }

        /// <summary>
        /// Under contention the factory may run more than once, but only one instance is stored per
        /// user.
        /// </summary>
        private RepositorySessionsOfUser GetSessionsOfUser(EffectiveUser user) =>
            this.repositorySessionsByUser.GetOrAdd(user, identity => new RepositorySessionsOfUser(identity, host));
    }
}
