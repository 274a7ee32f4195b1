/*
 * Holds one user's idle repository sessions in one SessionCache per connection id, each cache
 * stamped with a generation number. GetSession first tries to take an idle session. If none is
 * available, it opens one through AuthenticationHelper, may store updated authentication data, and
 * for user-name-and-password connectors with login association registers the repository user, and
 * optionally its groups, with the server. AddSessionToCache accepts a session back only while its
 * generation matches the cache and the cache holds fewer than MaxCachedInstancesPerConnection;
 * otherwise the handle is disposed. InvalidateCachedSessions swaps in a cache with the next
 * generation and disposes the old cache's idle sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Common.Types.Acl;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    internal class RepositorySessionsOfUser
    {
        /// <summary>
        /// With 10 sessions already idle for a connection, an eleventh returned session is disposed
        /// instead of cached.
        /// </summary>
        const int MaxCachedInstancesPerConnection = 10;

        RepositoryConnectorHost host;

        EffectiveUser User { get; }

        ConcurrentDictionary<string, SessionCache> sessionCaches = new ConcurrentDictionary<string, SessionCache>();

        public RepositorySessionsOfUser(EffectiveUser user, RepositoryConnectorHost host)
        {
            User = user;
            this.host = host;
        }


        public CacheableSession GetSession(EffectiveUser effectiveUser,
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
            connectionHandle = null;
            RemoteHandle<IRepositoryConnection> connectionLocal = null;
            // Throws if the user does not match this entry or the connection id is unknown.
            var cache = GetSessionCacheForConnection(effectiveUser, ctx, connectionId, out connectionLocal);
            CacheableSession session = null;
            // A cached session is returned as it is, with no re-authentication or user
            // association; only a newly opened session goes through the steps below.
            if (!cache.Sessions.TryTake(out session))
            {
                // The callback opens the session on the resolved connection with whatever user
                // configuration the helper produces.
                var sessionResult = AuthenticationHelper.ForUser(
                    effectiveUser,
                    ctx,
                    connectionId,
                    earData,
                    forceDataAuthentication,
                    forceAnonymousAuthentication,
                    explicitLogin,
                    denyUserInteraction,
                    connectionLocal,
                    serverAccess,
                    userConfiguration => connectionLocal.Value.Open(userConfiguration)
                );

                // There are certain conditions that would automatically trigger an exception.
                // But all other failures are just API signaling that the session is not valid.
                // If we find that session could not be created, trigger a failure.
                if (sessionResult.Result == null && forceAnonymousAuthentication)
                {
                    // When both force flags are set, the anonymous message wins because it is
                    // checked first.
                    throw new InvalidOperationException(ErrorStrings.UnableToConnectAsAnonymous);
                }

                if (sessionResult.Result == null && forceDataAuthentication)
                {
                    throw new InvalidOperationException(ErrorStrings.UnableToConnectWithAuthenticationDetails);
                }

                if (sessionResult.Result == null)
                {
                    throw new InvalidOperationException(ErrorStrings.FailedToCreateSession);
                }

                // The new session is wrapped in the connection's remote domain so it can be used
                // across that boundary.
                var sessionHandle = RemoteHandle.Wrap(sessionResult.Result, connectionLocal.RemoteDomain);

                var userDataRequest = new HostUserDataRequest()
                                        .SetUserInfo(RequestPartUsage.Desired)
                                        .SetGroupMemberships(RequestPartUsage.Desired);
                // The same user data is used both for the cached authentication update and for the
                // ACL subjects below.
                var userData = sessionHandle.Value.GetCurrentUserData(userDataRequest);

                string userName = userData.UserInfo.UserName;
                // Only an ordinary user (special type None) is updated, and only when the helper
                // signals that the authentication data changed.
                if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.None && sessionResult.UpdateAuthenticationDataToCache)
                {
                    ctx.AddOrUpdateExtensionAuthentication(effectiveUser.UserId, effectiveUser.UserType, connectionId, userName, sessionResult.UpdatedResponse);
                }

                // Stamped with the generation of the cache taken above. If that cache is
                // invalidated before the session comes back, AddSessionToCache disposes it.
                session = new CacheableSession(cache.Generation, sessionHandle);

                var declarationHandle = new RemoteHandle<RepositoryConnectorDeclaration>(connectionLocal.Value.Declaration, connectionLocal.RemoteDomain);
                // Association runs only with login user association on, user-name-and-password
                // authentication, and an ordinary user.
                if (declarationHandle.Value.AssociationOptions.LoginUserAssociation && declarationHandle.Value.AuthenticationMode == ExtensionAuthenticationMode.UserNameAndPassword && effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.None)
                {
                    var userAclSubject = new RepositoryAclSubject
                    {
                        RepositoryDisplayName = declarationHandle.Value.DisplayName,
                        RepositoryName = connectionId,
                        RepositorySubjectId = userData.Identity.Id,
                        RepositorySubjectName = userData.UserInfo.UserName,
                        RepositorySubjectType = AccessControlEntrySubjectType.User
                    };

                    bool extensionAuthenticationAllUsersIsSet = host.ServerVaultDataAccess.IsExtensionAuthenticationSet(CallContext.Background.CallInformation, ExtensionAuthenticationSpecialUserType.AllVaultUsers, connectionId);
                    var loginGroupAssociation = declarationHandle.Value.AssociationOptions.LoginGroupAssociation;
                    // Example: LoginGroupAssociation IfNotAvailableFromOtherSources, a session
                    // that implements IUserDataSource, GroupReplication on, and all-vault-users
                    // authentication set give ignoreGroupAssociation true, so no groups are sent.
                    // Yes always sends groups; other values never do.
                    bool ignoreGroupAssociation = (sessionHandle.Value is IUserDataSource) && declarationHandle.Value.AssociationOptions.GroupReplication && extensionAuthenticationAllUsersIsSet;
                    bool useGroupAssociation = loginGroupAssociation == LoginGroupAssociation.Yes || (loginGroupAssociation == LoginGroupAssociation.IfNotAvailableFromOtherSources && !ignoreGroupAssociation);
                    List<RepositoryAclSubject> groupAclSubjects = null;
                    // groupAclSubjects stays null when no membership data came back or groups are
                    // not used.
                    if (userData.Memberships != null && useGroupAssociation)
                    {
                        groupAclSubjects = userData.Memberships.UserGroups.Select(ug => new RepositoryAclSubject
                        {
                            RepositoryDisplayName = declarationHandle.Value.DisplayName,
                            RepositoryName = connectionId,
                            RepositorySubjectId = ug.Identity.Id,
                            RepositorySubjectName = ug.Name,
                            RepositorySubjectType = AccessControlEntrySubjectType.UserGroup
                        }).ToList();
                    }
                    serverAccess.AssociateUser(ctx.CallInformation, connectionId, userAclSubject, groupAclSubjects);
                }
            }
            // Assigned only on success; every exception path leaves it null.
            connectionHandle = connectionLocal;
            return session;
        }

        /// <summary>
        /// Special user types match on type alone, so two callers of the same special type share
        /// this entry whatever their UserId. Type None also requires equal ids.
        /// </summary>
        public SessionCache GetSessionCacheForConnection(EffectiveUser effectiveUser,
            CallContext ctx,
            string connectionId,
            out RemoteHandle<IRepositoryConnection> connectionHandle)
        {
            // Make sure we are dealing with the user this cache belongs to.
            if (effectiveUser.UserType != User.UserType ||
                effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.None &&
                    effectiveUser.UserId != User.UserId)
            {
                throw new InvalidOperationException("Cannot take repository session from the cache of another user.");
            }

            // Resolve the repository connection.
            RemoteHandle<IRepositoryConnection> connection = null;
            if (!host.TryGetConnection(connectionId, out connection))
            {
                throw new ApplicationException($@"Repository connection ""{connectionId}"" does not exist.");
            }

            // Resolve session cache.
            var cache = this.sessionCaches.GetOrAdd(connectionId, new SessionCache(0));

            connectionHandle = connection;
            return cache;
        }

        /// <summary>
        /// A missing connection, a stale generation or a full cache all lead to the session being
        /// disposed. A session stamped 0 is accepted if no cache existed yet, because GetOrAdd then
        /// creates one at generation 0.
        /// </summary>
        public void AddSessionToCache(string connectionId, CacheableSession session)
        {
            RemoteHandle<IRepositoryConnection> dummy = null;
            if (host.TryGetConnection(connectionId, out dummy))
            {
                // Resolve session cache.
                var cache = this.sessionCaches.GetOrAdd(connectionId, new SessionCache(0));
                if (cache.Generation == session.Generation &&
                    cache.Sessions.Count < MaxCachedInstancesPerConnection)
                {
                    cache.Sessions.Add(session);
                    // Clearing the local marks the session as kept, so the disposal that follows
                    // skips it.
                    session = null;
                }
            }

            (session?.Session as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Generation is set only in the constructor; invalidation replaces the whole SessionCache
        /// rather than changing it.
        /// </summary>
        public class SessionCache
        {
            public int Generation { get; private set; }
            public ConcurrentBag<CacheableSession> Sessions { get; } = new ConcurrentBag<CacheableSession>();
            public SessionCache(int generation)
            {
                this.Generation = generation;
            }
        }


        /// <summary>
        /// Counts idle cached sessions only; sessions currently handed out are not included.
        /// </summary>
        public int GetSessionCount(string connectionId)
        {
            SessionCache cache = null;
            if (this.sessionCaches.TryGetValue(connectionId, out cache))
            {
                return cache.Sessions.Count;
            }
            return 0;
        }

        /// <summary>
        /// No other method here takes this lock, so it serializes invalidations only. TryUpdate
        /// replaces the cache only if it is still the instance read above, and throws otherwise.
        /// </summary>
        public void InvalidateCachedSessions(string connectionId)
        {
            lock (this.sessionCaches)
            {
                // Update cache generation.
                SessionCache cache = null;
                if (this.sessionCaches.TryGetValue(connectionId, out cache))
                {
                    // For example, generation 3 becomes 4, and a session stamped 3 that is still
                    // in use is disposed when returned.
                    SessionCache newCache = new SessionCache(cache.Generation + 1);
                    if (!this.sessionCaches.TryUpdate(connectionId, newCache, cache))
                    {
                        throw new ApplicationException($@"Session cache update failed for connection {connectionId}.");
                    }

                    CacheableSession session = null;
                    // Sessions idle in the old cache are disposed here; the new cache starts
                    // empty.
                    while (cache.Sessions.TryTake(out session))
                    {
                        (session.Session as IDisposable)?.Dispose();
                    }
                }
            }
        }
    }
}
