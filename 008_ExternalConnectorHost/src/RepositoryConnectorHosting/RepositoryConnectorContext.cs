namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using System;
    using System.Linq;

    using CyviRel.Common.Types;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.ExternalRepositories.Exceptions;
    using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

    /// <summary>
    /// Defines the context class for external repository operations.
    /// </summary>
    internal class RepositoryConnectorContext : IDisposable
    {
        private RepositorySessionCache Cache { get; set; }

        private CacheableSession CacheableSession { get; set; }

        private EffectiveUser SessionUser { get; set; }

        /// <summary>
        /// This is null once Close has cleared CacheableSession. Close relies on that to detect a
        /// second call.
        /// </summary>
        public IRepositorySession Session => this.CacheableSession?.Session?.Value;

        /// <summary>
        /// A detached context neither returns its session to the cache on Close nor disposes it.
        /// The copy returned by Detach takes over both duties.
        /// </summary>
        public bool IsDetached { get; set; }
        public bool CanUserSeeAllObjects { get; private set; }
        public bool UseDedicatedContextForPermissions { get; private set; }

        /// <summary>
        /// Creates a context for provider use with the given external system and user combination.
        /// </summary>
        /// <param name="effectiveUser">The effective user and authentication options.</param>
        /// <param name="ctx">The calling context.</param>
        /// <param name="system">The system to create a context for.</param>
        /// <param name="sessionCache">The session cache to use for context instances.</param>
        /// <param name="forceDataAuthentication">Whether explicit authentication is required.</param>
        /// <param name="forceAnonymousAuthentication">Whether data authentication should be omitted from the process.</param>
        /// <param name="explicitLogin">Whether the login is explicit.</param>
        /// <param name="denyUserInteraction">Whether user interaction should be denied for this login.</param>
        /// <returns>Created connection instance.</returns>
        public static RepositoryConnectorContext CreateContext(
            EffectiveUser effectiveUser,
            CallContext ctx,
            string system,
            RepositorySessionCache sessionCache,
            IServerVaultDataAccess serverAccess,
            INativeConverter nativeConverter,
            ExtensionAuthenticationResponse earData,
            bool forceDataAuthentication,
            bool forceAnonymousAuthentication,
            ExplicitLogin explicitLogin,
            DenyUserInteraction denyUserInteraction)
        {
            RemoteHandle<IRepositoryConnection> connectionHandle;
            var sessionProvider = sessionCache.GetSession(
                /* user = */ effectiveUser,
                /* callContext = */ ctx,
                /* originHost = */ system,
                /* earData = */ earData,
                /* authenticateDataFirst = */ forceDataAuthentication,
                /* allowAnonymousAuthentication = */ forceAnonymousAuthentication,
                /* explicitLogin = */ explicitLogin,
                /* denyUserInteraction = */ denyUserInteraction,
                serverAccess,
                /* connectorHandle = */ out connectionHandle);

            // Create the context.
            return new RepositoryConnectorContext(
                /* connectionId = */ system,
                /* connectionHandle = */ connectionHandle,
                /* sessionUser = */ effectiveUser,
                /* session = */ sessionProvider,
                /* providers = */ sessionCache,
                serverAccess,
                nativeConverter,
                canUserSeeAllObjects: ctx.IsBackgroundUser());
        }

        /// <summary>
        /// Gets all existing existing contexts for a given user.
        /// </summary>
        /// <param name="ctx">The calling context.</param>
        /// <param name="connectionId">The id of a connection to get contexts from.</param>
        /// <param name="sessions">The index containing all sessions.</param>
        /// <param name="sessionCache">The session cache to use for context instances.</param>
        /// <param name="serverAccess">The server data access.</param>
        /// <param name="nativeConverter">INative converter.</param>
        public static System.Collections.Generic.IList<RepositoryConnectorContext> GetAllExistingContextsByUser(
            EffectiveUser effectiveUser,
            CallContext ctx,
            string connectionId,
            RepositorySessionsOfUser sessions,
            RepositorySessionCache sessionCache,
            IServerVaultDataAccess serverAccess,
            INativeConverter nativeConverter)
        {
            RemoteHandle<IRepositoryConnection> connectionHandle;

            // Try to get the session cache
            var sessionCacheForConnection = sessions.GetSessionCacheForConnection(effectiveUser, ctx, connectionId, out connectionHandle);

            // Create the context.
            var result = new System.Collections.Generic.List<RepositoryConnectorContext>();
            // This drains the per-connection session collection, so ownership of each taken
            // session passes to the returned contexts. When TryTake returns false because another
            // caller took the item first, the loop rechecks Count. It ends once the collection is
            // empty, which may produce an empty list.
            while (sessionCacheForConnection.Sessions.Count > 0)
            {
                if (sessionCacheForConnection.Sessions.TryTake(out CacheableSession provider))
                {
                    result.Add(new RepositoryConnectorContext(
                        /* connectionId = */ connectionId,
                        /* connectionHandle = */ connectionHandle,
                        /* sessionUser = */ effectiveUser,
                        /* session = */ provider,
                        /* providers = */ sessionCache,
                        serverAccess: serverAccess,
                        nativeConverter: nativeConverter,
                        canUserSeeAllObjects: ctx.IsBackgroundUser()));
                }
            }
            return result;
        }

        /// <summary>
        /// The RepositoryConnectorContext constructor.
        /// </summary>
        private RepositoryConnectorContext(
            string connectionId,
            RemoteHandle<IRepositoryConnection> connectionHandle,
            EffectiveUser sessionUser,
            CacheableSession session,
            RepositorySessionCache providers,
            IServerVaultDataAccess serverAccess,
            INativeConverter nativeConverter,
            bool canUserSeeAllObjects)
        {
            // A null session is rejected up front. Session, Close and the Acquire methods all
            // assume CacheableSession was set at construction.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            this.ConnectionId = connectionId;
            this.Cache = providers;
            
            this.Connection = connectionHandle;
            // Connection must be assigned before this call. ConnectionInfo is then needed below to
            // decide UseDedicatedContextForPermissions.
            this.ConnectionInfo = this.Connection.Value.GetConnectionInfo();

            this.SessionUser = sessionUser;
            this.CacheableSession = session;

            this.ServerAccess = serverAccess;
            this.CanUserSeeAllObjects = canUserSeeAllObjects;
            this.NativeConverter = nativeConverter;
            // Determine whether the user needs to change for permissions/metadata structure operations.
            this.UseDedicatedContextForPermissions = !this.ConnectionInfo.AccountCapabilities.AnyAccountCanFetchAllPermissions;

            // The declaration handle is built eagerly and the Lazy only returns the captured
            // value. The non-thread-safe mode therefore cannot run any expensive work twice.
            var declarationHandle = new RemoteHandle<RepositoryConnectorDeclaration>(Connection.Value.Declaration, Connection.RemoteDomain);
            this.lazyDeclaration = new Lazy<RemoteHandle<RepositoryConnectorDeclaration>>(() => declarationHandle, false);
            this.MappedDeclaration = new MappedRepositoryConnectorDeclaration(declarationHandle);
        }

        public IServerVaultDataAccess ServerAccess { get; private set; }
        public INativeConverter NativeConverter { get; private set; }

        private readonly Lazy<RemoteHandle<RepositoryConnectorDeclaration>> lazyDeclaration;
        public RemoteHandle<RepositoryConnectorDeclaration> Declaration => this.lazyDeclaration.Value;
        public MappedRepositoryConnectorDeclaration MappedDeclaration { get; private set; }

        public RemoteHandle<IRepositoryConnection> Connection { get; }
        public ConnectionInfo ConnectionInfo { get; private set; }

        public string ConnectionId { get; }

        /// <summary>
        /// Whether the provider supports folder source.
        /// </summary>
        public bool ImplementsFolderSource => this.Session is IFolderSource;

        /// <summary>
        /// Create another context for passing between domains etc.
        /// </summary>
        /// <remarks>Returned object is detached!</remarks>
        /// <param name="ctx">The context to create the new context for.</param>
        public RepositoryConnectorContext CreateContext(CallContext ctx)
        {
            // Determine the user.
            var udata = AuthenticationHelper.ResolveEffectiveUser(ctx, this.ConnectionId, null, this.Connection, out bool ea, out bool da);
            
            // Create the new context.
            RemoteHandle<IRepositoryConnection> connectorHandle;
            // The new context never uses an explicit login, passes no authentication response data
            // and always denies user interaction. It can therefore only succeed with
            // authentication the cache can resolve without prompting.
            var session = this.Cache.GetSession(
                /* user = */ udata, 
                /* callContext = */ ctx, 
                /* originHost = */ this.ConnectionId, 
                /* eraData = */ null, 
                /* authenticateDataFirst = */ da, 
                /* allowAnonymousAuthentication = */ ea, 
                /* explicitLogin = */ ExplicitLogin.No, 
                /* denyUserInteraction = */ DenyUserInteraction.Yes, 
                this.ServerAccess, 
                /* externalSessionKey = */ out connectorHandle);
            return new RepositoryConnectorContext(
                /* connectionId = */ this.ConnectionId,
                /* connectionHandle = */ connectorHandle,
                /* sessionUser = */ udata, 
                session, this.Cache, 
                this.ServerAccess, 
                this.NativeConverter, 
                canUserSeeAllObjects: ctx.IsBackgroundUser());
        }

        /// <summary>
        /// Create another context for passing between domains etc that fetches permissions.
        /// </summary>
        /// <remarks>Returned object is detached!</remarks>
        /// <returns>new context.</returns>
        public RepositoryConnectorContext CreateContextForFetchingPermissions()
        {
            try
            {
                // Access-denied and failed user authentication are mapped to
                // AccessDeniedException. Any other ConnectorException is rethrown with its
                // original stack by the bare throw.
                return this.CreateContext(CallContext.Permissions);
            }
            catch (ConnectorException ce)
            {
                if (ce.HasErrorOfType(ErrorType.ExtensionAccessDenied, ErrorType.UserAuthenticationFailed))
                {
                    // Map more specific errors to AccessDeniedException
                    throw new AccessDeniedException(ErrorStrings.AuthenticatingPermissionsContextFailed, ce);
                }
                throw;
            }
        }

        /// <summary>
        /// Acquires the resource provider.
        /// </summary>
        public IIconProvider AcquireResourceProvider()
        {
            var prov = this.Session as IIconProvider;
            if (prov == null)
            {
                throw new NotSupportedException($"{this.Session.GetType().Name} is not a resource provider.");
            }
            return prov;
        }

        /// <summary>
        /// Acquires the folder source.
        /// </summary>
        public IFolderSource AcquireFolderSource()
        {
            var source = this.Session as IFolderSource;
            if (source == null)
            {
                throw new NotSupportedException($"{this.Session.GetType().Name} is not a folder source.");
            }
            return source;
        }

        /// <summary>
        /// Acquires the object controller.
        /// </summary>
        /// <returns>The editable controller.</returns>
        /// <exception cref="ReadOnlyException">External repository is read-only.</exception>
        public IObjectController AcquireObjectController()
        {
            var source = this.Session as IObjectController;
            if (source == null)
            {
                // A session that does not implement IObjectController is treated as a read-only
                // repository.
                throw new ReadOnlyException();
            }
            return source;
        }

        /// <summary>
        /// Close the context.
        /// </summary>
        public void Close()
        {
            // Close may succeed only once per context. A second call throws because Session was
            // cleared by the first.
            if (this.Session == null)
            {
                throw new InvalidOperationException("The context provider context has been closed already.");
            }

            if (!this.IsDetached)
            {
                // Only the non-detached owner returns the session to the cache. For a detached
                // context, the copy from Detach returns it.
                this.Cache.ReturnSessionToCache(this.SessionUser, this.ConnectionId, this.CacheableSession);
            }

            this.CacheableSession = null;
        }

        /// <summary>
        /// This context is marked detached and a new, non-detached context sharing the same session
        /// is returned. From then on, Close and Dispose on the copy handle the session, and this
        /// instance leaves it alone. The copy calls GetConnectionInfo again in its constructor.
        /// </summary>
        public RepositoryConnectorContext Detach()
        {
            if (this.IsDetached)
            {
                throw new InvalidOperationException("Cannot double-detach.");
            }
            this.IsDetached = true;
            return new RepositoryConnectorContext(this.ConnectionId, this.Connection, this.SessionUser, this.CacheableSession, this.Cache, this.ServerAccess, this.NativeConverter, this.CanUserSeeAllObjects);
        }

        /// <summary>
        /// Disposes the session if it is disposable and the context is not detached; use <see cref="Close"/> to return it to the cache.
        /// </summary>
        public void Dispose()
        {
            // Only the non-detached owner disposes the session, so a detached context cannot
            // dispose a session its copy is still using.
            if (!this.IsDetached)
            {
                (this.Session as IDisposable)?.Dispose();
            }
        }
    }
}
