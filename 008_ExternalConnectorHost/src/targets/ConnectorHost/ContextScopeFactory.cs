using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ExternalConnectorHost.ConfigurationHosting;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Acl;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Runs delegates inside a RepositoryConnectorContext for a connection's system user. Requests
    /// for many objects are split by repository, repository-specific access is enforced, and
    /// connector responses are routed to the object event delegates.
    /// </summary>
    internal class ContextScopeFactory
    {
        #region Private member variables

        readonly RepositoryConnectorHost host;

        readonly IServerVaultDataAccess serverVaultDataAccess;

        readonly RepositorySessionCache repositorySessions;

        readonly ObjectTracker objectTracker;


        /// <summary>
        /// Maps a response type to the RaiseObjectEvents overload for it. It is filled only in the
        /// constructor, and the SkipEvents methods use its keys to reject result types that are
        /// meant to raise events.
        /// </summary>
        readonly Dictionary<Type, Action<RepositoryConnectorContext, IReadOnlyCollection<IResponse>>> objectEventDelegates = 
            new Dictionary<Type, Action<RepositoryConnectorContext, IReadOnlyCollection<IResponse>>>();
        #endregion

        #region Constructor

        public ContextScopeFactory(RepositoryConnectorHost host, IServerVaultDataAccess dataAccess, ObjectTracker tracker)
        {
            this.host = host;
            this.serverVaultDataAccess = dataAccess;
            this.objectTracker = tracker;

            // The session cache is created here and owned by this factory. Every context created
            // in this class shares it.
            this.repositorySessions = new RepositorySessionCache(this.host);

            // Keys are exact runtime types, matched against the first response in
            // RaiseObjectEvents. Each delegate casts the collection back from IResponse to the
            // element type its overload expects.
            this.objectEventDelegates[typeof(VersionVisibilityCheckResponse)] = (context, affectedObjects) => 
                this.RaiseObjectEvents(context, (IReadOnlyCollection<VersionVisibilityCheckResponse>)affectedObjects);

            // Both response types share one delegate. Inside it the collection is cast to
            // IReadOnlyCollection<ObjectVersionDataResponse>, which succeeds only when the
            // collection's runtime type is covariant-compatible with that element type. Otherwise
            // the cast throws InvalidCastException when the event is raised.
            this.objectEventDelegates[typeof(UpdatedObjectVersionDataResponse)] = this.objectEventDelegates[typeof(ObjectVersionDataResponse)] = 
                (context, affectedObjects) => 
                    this.RaiseObjectEvents(context, (IReadOnlyCollection<ObjectVersionDataResponse>)affectedObjects);

            this.objectEventDelegates[typeof (ConnectorCallResult)] = (context, affectedObjects) =>
                this.RaiseObjectEvents(context, (IReadOnlyCollection<ConnectorCallResult>) affectedObjects);
        }
        #endregion


        #region Public API

        /// <summary>
        /// Executes the <paramref name="handler"/> within a context belonging to the system user.
        /// </summary>
        /// <typeparam name="TResult">The type of result to return.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="connectionId">The ID of the connection that should be used to resolve a system user authentication.</param>
        /// <param name="earData">A json data blob of the extension specific informaiton. For example, this might contain the security token needed to authenticate with a connected service.</param>
        /// <param name="denyUserInteraction">Specifies if user interaction related to authentication is acceptable while executing the <paramref name="handler"/>.</param>
        /// <param name="handler">A delegate to execute within the system user context.</param>
        /// <returns>An instance of the given <typeparamref name="TResult"/> type. The possible exceptions are determined by the <paramref name="handler"/> code.</returns>
        public TResult ForSystem<TResult>(CallContext ctx, string connectionId, ExtensionAuthenticationResponse earData, DenyUserInteraction denyUserInteraction, Func<RepositoryConnectorContext, TResult> handler)
        {
            // The overload without explicitLogin always uses ExplicitLogin.No.
            return this.ForSystem<TResult>(ctx, connectionId, earData, ExplicitLogin.No, denyUserInteraction, handler);
        }

        /// <summary>
        /// Executes the <paramref name="handler"/> within a context belonging to the system user.
        /// </summary>
        /// <typeparam name="TResult">The type of result to return.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="connectionId">The ID of the connection that should be used to resolve a system user authentication.</param>
        /// <param name="earData">A json data blob of the extension specific informaiton. For example, this might contain the security token needed to authenticate with a connected service.</param>
        /// <param name="explicitLogin">Whether or not the user explicitly wants to log in.</param>
        /// <param name="denyUserInteraction">Specifies if user interaction related to authentication is acceptable while executing the <paramref name="handler"/>.</param>
        /// <param name="handler">A delegate to execute within the system user context.</param>
        /// <returns>An instance of the given <typeparamref name="TResult"/> type. The possible exceptions are determined by the <paramref name="handler"/> code.</returns>
        public TResult ForSystem<TResult>(CallContext ctx, string connectionId, ExtensionAuthenticationResponse earData, ExplicitLogin explicitLogin, DenyUserInteraction denyUserInteraction, Func<RepositoryConnectorContext, TResult> handler)
        {
            EffectiveUser effectiveUser = null;
            RemoteHandle<IRepositoryConnection> connectionRemote = null;

            try
            {
                // Fetch correct connection.
                connectionRemote = this.host.GetConnection(connectionId);

                // Resolve effective authentication for the system user.
                bool isImpersonation, isSessionBound;
                // The impersonation and session-binding flags found here are passed into the
                // context and decide how it authenticates.
                effectiveUser = AuthenticationHelper.ResolveEffectiveUser(ctx, connectionId, earData, connectionRemote, out isImpersonation, out isSessionBound);

                // Execute with correct authentication.
                using (RepositoryConnectorContext ctxInContext = RepositoryConnectorContext.CreateContext(effectiveUser, ctx, connectionId, this.repositorySessions, this.serverVaultDataAccess, this.host.NativeConverter, earData, isSessionBound, isImpersonation, explicitLogin, denyUserInteraction))
                {
                    var result = handler(ctxInContext);

                    // Close runs only when the handler succeeds. On an exception, the using block
                    // still disposes the context.
                    ctxInContext.Close();

                    return result;
                }
            }
            catch (ConnectorException e)
            {
                // effectiveUser is still null if GetConnection or ResolveEffectiveUser failed, and
                // the check receives that null. The exception is always rethrown, whether or not
                // credentials are removed.
                if (AuthenticationHelper.CanRemoveInvalidCredentials(effectiveUser, e))
                {
                    AuthenticationHelper.RemoveInvalidCredentials(ctx, effectiveUser, connectionId, connectionRemote);
                }

                throw;
            }
        }

        /// <summary>
        /// Executes the <paramref name="handler"/> within a context belonging to all impersonated users with existing sessions.
        /// Does NOT execute for system user if there are existing sessions for system user.
        /// </summary>
        /// <typeparam name="TResult">The type of result to return.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="connectionId">The ID of the connection that should be used to resolve a system user authentication.</param>
        /// <param name="handler">A delegate to execute within the system user context.</param>
        /// <returns>A collection of instances of the given <typeparamref name="TResult"/> type. The possible exceptions are determined by the <paramref name="handler"/> code.</returns>
        public IEnumerable<TResult> ForSystemByUserExistingOnly<TResult>(CallContext ctx, string connectionId, Func<RepositoryConnectorContext, TResult> handler)
        {
            RemoteHandle<IRepositoryConnection> connectionRemote = null;
            EffectiveUser effectiveUser = null;

            try
            {
                // Fetch correct connection.
                connectionRemote = this.host.GetConnection(connectionId);

                // Resolve effective authentication for the system user.
                bool isSessionBound;
                // This overload takes no earData, so only the existing authentication of the
                // connection is used.
                effectiveUser = AuthenticationHelper.ResolveEffectiveUser(ctx, connectionId, connectionRemote, out isSessionBound);

                // Get sessions of certain user.
                RepositorySessionsOfUser sessions;
                IList<TResult> preResults = null;
                // The user's sessions are taken out of the shared cache for the duration of the
                // handlers. They are put back only if this connection still has sessions;
                // otherwise they stay removed.
                if (this.repositorySessions.TryRemoveSessionsOfUser(effectiveUser, out sessions))
                {
                    IList<RepositoryConnectorContext> ctxList = RepositoryConnectorContext.GetAllExistingContextsByUser(effectiveUser, ctx, connectionId, sessions,
                        this.repositorySessions, this.serverVaultDataAccess, this.host.NativeConverter);
                    preResults = new List<TResult>();
                    // The handler runs once per existing context, in the order
                    // GetAllExistingContextsByUser returns them, and each context is closed before
                    // the next one runs.
                    foreach (RepositoryConnectorContext ctxInContext in ctxList)
                    {
                        var result = handler(ctxInContext);

                        ctxInContext.Close();

                        preResults.Add(result);
                    }
                    // Restore done.
                    // Sessions remain here until expiration.
                    if (sessions.GetSessionCount(connectionId) > 0)
                    {
                        // Restored sessions remain cached until they expire.
                        this.repositorySessions.TryRestoreSessionsOfUser(effectiveUser, sessions);
                    }
                }
                // This is null, not an empty list, when the user has no cached sessions, so
                // callers must handle null.
                return preResults;
            }
            catch (ConnectorException e)
            {
                if (AuthenticationHelper.CanRemoveInvalidCredentials(effectiveUser, e))
                {
                    AuthenticationHelper.RemoveInvalidCredentials(ctx, effectiveUser, connectionId, connectionRemote);
                }

                throw;
            }
        }


        /// <summary>
        /// Executes a <paramref name="handler"/> for all objects specified in <paramref name="objIDs" /> in the context of system user in all repositories.
        /// 
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TMFilesIdentity">The type of identifiers given to the <paramref name="handler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="handler"/> returns.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="objIDs">The objects to execute the <paramref name="handler"/> for.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="denyUserInteraction">Specifies if user interaction related to authentication is acceptable while executing the <paramref name="handler"/>.</param>
        /// <param name="handler">The delegate to execute.</param>
        /// <param name="errorHandler">An error handler, which can tolerate connector errors if needed. If not given, errors are propagated. Only <see cref="ConnectorException"/> can be tolerated.</param>
        /// <returns>Enumerable of results given by the <paramref name="handler"/>.</returns>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository.</exception>
        /// <remarks>This function is only for operations that do not need to access the repository connector. In a case where the function performs many repository connector queries, use the <see cref="ForObjectIdentifiersBySystem{TMFilesId,TConnectorIdentity,TConnectorResult,TMFilesResult}"/> and support restricted user authentication. </remarks>
        public IEnumerable<TMFilesResult> ForLocalProcessingOfObjectsBySystem<TMFilesIdentity, TMFilesResult>(CallContext ctx, IEnumerable<TMFilesIdentity> objIDs, ObjectAccess requiredAccess, DenyUserInteraction denyUserInteraction, Func<IEnumerable<TMFilesIdentity>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> handler, Func<IEnumerable<TMFilesIdentity>, IEnumerable<TMFilesResult>> errorHandler) where TMFilesIdentity : ObjID
        {
            var systemSplitter = new SystemObjectSplitter<TMFilesIdentity, TMFilesResult>(this.objectTracker);
            // The IDs are materialized once so the splitter can group them by repository.
            systemSplitter.SetTargets(objIDs.ToList());
             
            foreach (var objsOfSystem in systemSplitter.TargetIdentities)
            {
                try
                {
                    // We need system context to create the identities in context.
                    var results = this.ForSystem<List<Tuple<TMFilesIdentity, TMFilesResult>>>(ctx, objsOfSystem.Key, null, denyUserInteraction,
                        context =>
                        {
                            this.EnsureObjectAccess(ctx, objsOfSystem.Value.Select(obj => obj.ToIdentity()), requiredAccess, context);

                            // Zip pairs results with identities by position, so the handler must
                            // return its results in input order. Extra items on either side are
                            // dropped. For example, 3 IDs with 2 results give 2 pairs.
                            return handler(objsOfSystem.Value, context).Zip(objsOfSystem.Value, (result, connectorIdentity) => Tuple.Create(connectorIdentity, result)).ToList();
                        });

                    systemSplitter.MergeToResults(objsOfSystem.Key, results.ToList());
                }
                catch (Exception)
                {
                    if (errorHandler == null)
                    {
                        throw;
                    }

                    var results = errorHandler(objsOfSystem.Value);

                    if (results != null)
                    {
                        // The fallback results are paired with IDs by position, like the handler
                        // results above.
                        systemSplitter.MergeToResults(objsOfSystem.Key, results.Zip(objsOfSystem.Value, (cyvirelResult, cyvirelId) => Tuple.Create(cyvirelId, cyvirelResult)).ToList());
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return systemSplitter.ResultObjects;
        }

        /// <summary>
        /// Executes a <paramref name="handler" /> for a single object and raises the object events for its result.
        /// 
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TMFilesId">The type of the CyviRel repository-specific identifier.</typeparam>
        /// <typeparam name="TConnectorResult">The type of result from the <paramref name="handler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="converter" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="objId">The object to execute the <paramref name="handler" /> for.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="handler">The delegate to execute.</param>
        /// <param name="converter">Converts the response to a response of type <see cref="TMFilesResult" />.</param>
        /// <returns>The the ID of the created or modified object.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public TMFilesResult ForObject<TMFilesId, TConnectorResult, TMFilesResult>(CallContext ctx, TMFilesId objId, ObjectAccess requiredAccess, Func<RepositoryConnectorContext, TConnectorResult> handler, Func<RepositoryConnectorContext, TConnectorResult, TMFilesResult> converter) where TConnectorResult : class, IResponse where TMFilesId : ObjID
        {
            // The repository name doubles as the connection ID when resolving the system context.
            return this.ForSystem(ctx, objId.RepositoryName, null, DenyUserInteraction.No, context =>
            {
                this.EnsureObjectAccess(ctx, new[] { objId.ToIdentity() }, requiredAccess, context);

                var connectorResult = handler(context);

                // Raise events with object result.
                RaiseObjectEvents(context, new List<TConnectorResult>() { connectorResult });

                // Throw the exception outside the handler.
                connectorResult.ThrowIfFailed();

                return converter(context, connectorResult);
            });
        }

        /// <summary>
        /// Executes a <paramref name="handler" /> for a single object. This call does NOT result in object type state client events being raised.
        /// 
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TMFilesId">The type of the CyviRel repository-specific identifier.</typeparam>
        /// <typeparam name="TConnectorResult">The type of result from the <paramref name="handler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="converter" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="objId">The object to execute the <paramref name="handler" /> for.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="handler">The delegate to execute.</param>
        /// <param name="converter">Converts the response to a response of type <see cref="TMFilesResult" />.</param>
        /// <returns>The the ID of the created or modified object.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public TMFilesResult ForObjectSkipEvents<TMFilesId, TConnectorResult, TMFilesResult>(CallContext ctx, TMFilesId objId, ObjectAccess requiredAccess, Func<RepositoryConnectorContext, TConnectorResult> handler, Func<RepositoryConnectorContext, TConnectorResult, TMFilesResult> converter) where TMFilesId : ObjID
        {
            return this.ForSystem(ctx, objId.RepositoryName, null, DenyUserInteraction.No, context =>
            {
                this.EnsureObjectAccess(ctx, new[] { objId.ToIdentity() }, requiredAccess, context);

                var result = handler(context);

                // If event is not expected, fail the call if needed.
                if (this.objectEventDelegates.ContainsKey(typeof(TMFilesResult)))
                {
                    throw new InvalidOperationException(string.Format("An event handler has been specified for the type ${0}.", typeof(TConnectorResult)));
                }

                return converter(context, result);
            });
        }


        /// <summary>
        /// Executes a <paramref name="handler" /> for a single object file without any events. This call does NOT result in object type state client events being raised.
        /// 
        /// This function DOES NOT take <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TConnectorResult">The type of result from the <paramref name="handler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="converter" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="fileVersion">The file version to execute the <paramref name="handler" /> for.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="handler">The delegate to execute.</param>
        /// <param name="converter">Converts the response to a response of type <see cref="TMFilesResult" />.</param>
        /// <returns>The the ID of the created or modified object.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="handler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public TMFilesResult ForObjectFileSkipEvents<TConnectorResult, TMFilesResult>(CallContext ctx, ObjFileVer fileVersion, ObjectAccess requiredAccess, Func<RepositoryConnectorContext, TConnectorResult> handler, Func<RepositoryConnectorContext, TConnectorResult, TMFilesResult> converter)
        {
            return this.ForSystem(ctx, fileVersion.ObjId.RepositoryName, null, DenyUserInteraction.No, context =>
            {
                this.EnsureObjectAccess(ctx, new[] { fileVersion.ObjId.ToIdentity() }, requiredAccess, context);

                var result = handler(context);

                // If event is not expected, fail the call if needed.
                if (this.objectEventDelegates.ContainsKey(typeof(TMFilesResult)))
                {
                    throw new InvalidOperationException(string.Format("An event handler has been specified for the type ${0}.", typeof(TConnectorResult)));
                }

                return converter(context, result);
            });
        }

        /// <summary>
        /// Executes a <paramref name="handler" /> for a collection of object files. This call does NOT result in object type state client events being raised.
        /// 
        /// This function DOES NOT take <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TConnectorResult">The type of result from the <paramref name="unorderedHandler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="converter" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="fileVersions">The file versions to execute the <paramref name="unorderedHandler" /> for.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="unorderedHandler">The delegate to execute.</param>
        /// <param name="converter">Converts the response to a response of type <see cref="TMFilesResult" />.</param>
        /// <returns>The the ID of the created or modified object.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="unorderedHandler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="unorderedHandler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="unorderedHandler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public List<TMFilesResult> ForObjectFilesSkipEvents<TConnectorResult, TMFilesResult>(CallContext ctx, IEnumerable<ObjFileVer> fileVersions, ObjectAccess requiredAccess, Func<RepositoryConnectorContext, IReadOnlyCollection<ObjectFileVersionIdentity>, IEnumerable<TConnectorResult>> unorderedHandler, Func<RepositoryConnectorContext, IEnumerable<TConnectorResult>, IEnumerable<TMFilesResult>> converter) where TConnectorResult : IResponse
        {
            // Unlike the object splitters, this one takes no ObjectTracker, so the tracker's
            // retrieval rules do not apply to files.
            var systemSplitter = new SystemObjectFileSplitter<TMFilesResult>();
            systemSplitter.SetTargets(fileVersions.ToList());

            foreach (var objsOfSystem in systemSplitter.TargetIdentities)
            {
                // We need system context to create the identities in context.
                var preResult = this.ForSystem(ctx, objsOfSystem.Key, null, DenyUserInteraction.No, context =>
                {
                    var objIDs = objsOfSystem.Value.Select(obj => obj.ObjId.ToIdentity(false));

                    this.EnsureObjectAccess(ctx, objIDs, requiredAccess, context);

                    var files = objsOfSystem.Value.Select(objfilever => objfilever.ToIdentity()).ToList();
                    var unordered = unorderedHandler(context, files);

                    // Any failed response fails the whole repository batch before ordering. Note
                    // that unordered is enumerated twice, here and in ToDictionary, so it must
                    // yield the same items each time.
                    foreach (var u in unordered)
                    {
                        u.ThrowIfFailed();
                    }

                    // ToDictionary throws ArgumentException if two responses share a
                    // RequestedIdentity.
                    var unorderedByIdentity = unordered.ToDictionary(item => item.RequestedIdentity);

                    // This sequence is lazy, so a missing file result throws only when the
                    // converter enumerates it.
                    var unorderedResult = files.Select((inputId) =>
                    {
                        TConnectorResult outputData;
                        if (unorderedByIdentity.TryGetValue(inputId, out outputData)) return outputData;
                        throw new Exception(string.Format(ErrorStrings.NoResultForObjectFile, inputId.Id));
                    });

                    // If event is not expected, fail the call if needed.
                    if (this.objectEventDelegates.ContainsKey(typeof(TMFilesResult)))
                    {
                        throw new InvalidOperationException(string.Format("An event handler has been specified for the type ${0}.", typeof(TConnectorResult)));
                    }
                    return converter(context, unorderedResult).ToList();
                });

                // The converter's output is paired with the input file versions by position, so it
                // must keep the order of unorderedResult.
                systemSplitter.MergeToResults(preResult.Zip(objsOfSystem.Value, (cyvirelResult, cyvirelId) => Tuple.Create(cyvirelId, cyvirelResult)).ToList());
            }
            return systemSplitter.ResultObjects;
        }

        /// <summary>
        /// Executes an unordered <paramref name="handler"/> for a set of objects in the context of a single external repository.
        /// If the objects are of the same type, they can be handled in a generic way by this function, otherwise
        /// <paramref name="handler"/> should implement a way of separating generic and differentiated handling of objects.
        /// 
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TConnectorIdentity">The type of identifiers given to the <paramref name="handler" />.</typeparam>
        /// <typeparam name="TConnectorResult">The type of result from the <paramref name="handler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="orderedHandler" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="externalRepository">Identifier to the repository.</param>
        /// <param name="objects">Objects of the repository to process.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="locationRequired">Information if the required object data requires locating object versions by identifier.</param>
        /// <param name="unorderedHandler">A handler with result that is not required to be in order with the input objects.</param>
        /// <param name="orderedHandler">A handler to process the results of the unordered handler, maintaining the order.</param>
        /// <returns>Objects corresponding to connector results.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="unorderedHandler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="unorderedHandler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="unorderedHandler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public IEnumerable<TMFilesResult> ForObjects<TConnectorIdentity, TConnectorResult, TMFilesResult>(CallContext ctx, string externalRepository, IReadOnlyCollection<TConnectorIdentity> objects, ObjectAccess requiredAccess, LocationRequired locationRequired, Func<IReadOnlyCollection<TConnectorIdentity>, RepositoryConnectorContext, IEnumerable<TConnectorResult>> unorderedHandler, Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler) where TConnectorResult : class, IResponse where TConnectorIdentity : ObjectIdentity
        {
            // All objects go to one repository, so no splitting is done and externalRepository is
            // used directly as the connection ID.
            var resultProcessor = new ObjectDataResultProcessor<TConnectorIdentity, TConnectorResult, TMFilesResult>(locationRequired);

            return this.ForSystem(ctx, externalRepository, null, DenyUserInteraction.No, context => this.ProcessObjectsOfSystem(ctx, context, resultProcessor, objects, requiredAccess, unorderedHandler, orderedHandler));
        }

        /// <summary>
        /// Executes a <paramref name="handler"/> for all objects specified in <paramref name="objIDs" /> in the context of system user in all repositories.
        /// A helper function that performs all of the object splitting and collecting between context threads and repositories.
        ///
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TMFilesId">The type of the CyviRel repository-specific identifier.</typeparam>
        /// <typeparam name="TConnectorIdentity">The type of identifiers given to the <paramref name="unorderedHandler" />.</typeparam>
        /// <typeparam name="TConnectorResult">The type of result from the <paramref name="unorderedHandler"/>.</typeparam>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="orderedHandler" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="objIDs">The identifiers of objects to process.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="locationRequired">Information if the required object data requires locating object versions by identifier.</param>
        /// <param name="denyUserInteraction">Specifies if user interaction related to authentication is acceptable while executing the <paramref name="unorderedHandler" />.</param>
        /// <param name="unorderedHandler">The delegate to execute in an unspecified order.</param>
        /// <param name="orderedHandler">The delagete to process the results in order.</param>
        /// <param name="errorHandler">An error handler, which can tolerate connector errors if needed. If not given, errors are propagated. Only <see cref="ConnectorException"/> can be tolerated.</param>
        /// <returns>Enumerable of results given by the <paramref name="orderedHandler" />.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository or object class.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="orderedHandler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="orderedHandler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="orderedHandler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public IEnumerable<TMFilesResult> ForObjectIdentifiersBySystem<TMFilesId, TConnectorResult, TMFilesResult>(CallContext ctx, IEnumerable<TMFilesId> objIDs, ObjectAccess requiredAccess, LocationRequired locationRequired, DenyUserInteraction denyUserInteraction, Func<IReadOnlyCollection<ObjectVersionIdentity>, RepositoryConnectorContext, IEnumerable<TConnectorResult>> unorderedHandler, Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler, Func<IEnumerable<TMFilesId>, IEnumerable<TMFilesResult>> errorHandler) where TMFilesId : ObjID where TConnectorResult : class, IResponse
        {
            var systemSplitter = new SystemObjectSplitter<TMFilesId, TMFilesResult>(this.objectTracker);
            // Grouping follows the tracker's rules, so objects it excludes do not reach any
            // handler.
            systemSplitter.SetTargets(objIDs.ToList());

            this.ProcessObjects(ctx, locationRequired, denyUserInteraction, unorderedHandler, orderedHandler, systemSplitter, requiredAccess, errorHandler);

            return systemSplitter.ResultObjects;
        }

        /// <summary>
        /// Executes a <paramref name="handler"/> for all objects specified in <paramref name="objIDs" /> in the context of system user in all repositories.
        /// A helper function that performs all of the object splitting and collecting between context threads and repositories.
        ///
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TMFilesId">The type of the CyviRel repository-specific identifier.</typeparam>
        /// <typeparam name="TConnectorIdentity">The type of identifiers given to the <paramref name="handler" />.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="objIDs">The identifiers of objects to process.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication. The access is checked based on repository logic which may be different than CyviRel access.</param>
        /// <param name="handler">The delegate to execute in an unspecified order.</param>
        public void ForObjectIdentifiersBySystemNoReturn<TMFilesId>(CallContext ctx, IEnumerable<TMFilesId> objIDs, ObjectAccess requiredAccess, Action<IReadOnlyCollection<ObjectVersionIdentity>, RepositoryConnectorContext> handler) where TMFilesId : ObjID
        {
            var systemSplitter = new SystemObjectSplitter<TMFilesId, bool>(this.objectTracker);
            // Each repository runs in its own system context with DenyUserInteraction.No.
            systemSplitter.SetTargets(objIDs.ToList());

            this.ProcessObjectsNoReturn(ctx, handler, systemSplitter, requiredAccess);
        }

        /// <summary>
        /// Executes a <paramref name="handler"/> for all objects specified in <paramref name="objIDs" /> in the context of system user in all repositories.
        /// A helper function that performs all of the object splitting and collecting between context threads and repositories without using special ordering.
        ///
        /// This function also takes <see cref="ObjectTracker.CanRetrieveObjects"/> into account.
        /// </summary>
        /// <typeparam name="TId">The type of the identifier to process.</typeparam>
        /// <typeparam name="TResult">The type of response to return.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="objIDs">The identifiers of the object to process.</param>
        /// <param name="handler">The delegate to execute in an unspecified order.</param>
        /// <returns>Enumerable of results given by the <paramref name="handler"/>, in an unspecified order.</returns>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public IEnumerable<TResult> ForObjectsBySystemUnordered<TId, TResult>(CallContext ctx, IEnumerable<TId> objIDs, Func<IEnumerable<TId>, RepositoryConnectorContext, IEnumerable<TResult>> handler) where TId : ObjID, new()
        {
            var systemSplitter = new SystemObjectSplitter<TId, TResult>(this.objectTracker);
            systemSplitter.SetTargets(objIDs.ToList());

            // Results are appended to this collection, so it must start empty.
            systemSplitter.ResultObjects.Clear(); // Should be empty anyway.

            this.ProcessObjectsUnordered(ctx, handler, systemSplitter);

            return systemSplitter.ResultObjects; // Unordered.
        }

        /// <summary>
        /// A helper function that performs all of the folder splitting and collecting between context threads and repositories.
        /// </summary>
        /// <typeparam name="TMFilesResult">The type of result the <paramref name="orderedHandler" /> returns to CyviRel core.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="ids">The identifiers of folders to process.</param>
        /// <param name="unorderedHandler">The delegate to execute in an unspecified order.</param>
        /// <param name="orderedHandler">A delegate to process the results of the unordered handler, maintaining the order.</param>
        /// <returns>Folders corresponding to <see cref="FolderDataResponse"/> results.</returns>
        /// <exception cref="ConnectorDataException">The repository connector provides corrupted data to the framework.</exception>
        /// <exception cref="CapacityLimitException">The repository connector storage space capacity is full. No writing operations may be accepted.</exception>
        /// <exception cref="AccessDeniedException">The call requires higher access level to access the repository or folder hierarchy.</exception>
        /// <exception cref="DuplicateObjectException">The call failed because of duplicate properties in the <paramref name="orderedHandler" /> return value.</exception>
        /// <exception cref="InvalidPropertyValueException">The call failed because of invalid property values in the <paramref name="orderedHandler" /> return value.</exception>
        /// <exception cref="RequiredPropertyMissingException">The call failed because of missing properties in the <paramref name="orderedHandler" /> return value.</exception>
        /// <exception cref="InvalidOperationException">The event raising code did not found an appropriate event handler to raise an event.</exception>
        public IEnumerable<TMFilesResult> ForFolderIdentifiersBySystem<TMFilesResult>(CallContext ctx, IEnumerable<ExternalRepositoryID> ids, Func<IReadOnlyCollection<FolderIdentity>, RepositoryConnectorContext, IEnumerable<FolderDataResponse>> unorderedHandler, Func<IEnumerable<FolderDataResponse>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler)
        {
            var systemSplitter = new SystemFolderSplitter<TMFilesResult>();
            systemSplitter.SetTargets(ids.ToList());

            // Folders are grouped by repository before processing, and results are merged back per
            // repository.
            this.ProcessFolders(ctx, unorderedHandler, orderedHandler, systemSplitter);

            return systemSplitter.ResultObjects;
        }

        /// <summary>
        /// Invalidates all cached sessions of a certain external repository.
        /// </summary>
        /// <param name="connectionId">The identifier for the external repository.</param>
        public void InvalidateCachedSessions(string connectionId)
        {
            // This affects only the sessions of the given connection; other connections keep their
            // cached sessions.
            this.repositorySessions.InvalidateCachedSessions(connectionId);
        }
        #endregion

        #region Private helpers

        #region Object "processors"
        /// <summary>
        /// Processes all objects given in <paramref name="systemSplitter"/> identifiers.
        /// </summary>
        /// <typeparam name="TMFilesId">Type of CyviRel object identifier</typeparam>
        /// <typeparam name="TConnectorIdentity">Type of repository connector identifier.</typeparam>
        /// <typeparam name="TConnectorResult">Type of handler result.</typeparam>
        /// <typeparam name="TMFilesResult">Type resulting from <paramref name="orderedHandler"/>.</typeparam>
        /// <param name="ctx">The call context of framework invocation.</param>
        /// <param name="locationRequired">Information of required object data from connector.</param>
        /// <param name="denyUserInteraction">Specifies if user interaction related to authentication is acceptable while executing the <paramref name="unorderedHandler"/> or <paramref name="orderedHandler"/>.</param>
        /// <param name="unorderedHandler">The delegate to execute in an unspecified order.</param>
        /// <param name="orderedHandler">The delagete to process the results in order.</param>
        /// <param name="systemSplitter">Object splitter on which to operate.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="errorHandler">An error handler, which can tolerate errors if needed. If not given, errors are propagated.</param>
        private void ProcessObjects<TMFilesId, TConnectorIdentity, TConnectorResult, TMFilesResult>(CallContext ctx, LocationRequired locationRequired, DenyUserInteraction denyUserInteraction, 
            Func<IReadOnlyCollection<TConnectorIdentity>, RepositoryConnectorContext, IEnumerable<TConnectorResult>> unorderedHandler, 
            Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler, SystemObjectSplitter<TMFilesId, TMFilesResult> systemSplitter, ObjectAccess requiredAccess, Func<IEnumerable<TMFilesId>, IEnumerable<TMFilesResult>> errorHandler)
            where TConnectorResult : class, IResponse
            where TConnectorIdentity: ObjectIdentity
            where TMFilesId : ObjID
        {
            foreach (var objsOfSystem in systemSplitter.TargetIdentities)
            {
                try
                {
                    // Perform the request.
                    var resultProcessor = new ObjectDataResultProcessor<TConnectorIdentity, TConnectorResult, TMFilesResult>(locationRequired);

                    // We need system context to create the identities in context.
                    var preResults = this.ForSystem(ctx, objsOfSystem.Key, null, denyUserInteraction, context => this.ProcessObjectsOfSystem(ctx, context, resultProcessor, objsOfSystem.Value.Select(o => o.ToIdentity()).Cast<TConnectorIdentity>().ToList(), requiredAccess, unorderedHandler, orderedHandler));

                    // Strip identity.
                    systemSplitter.MergeToResults(objsOfSystem.Key, preResults.Zip(objsOfSystem.Value, (cyvirelResult, cyvirelId) => Tuple.Create(cyvirelId, cyvirelResult)).ToList());
                }
                catch (Exception)
                {
                    if (errorHandler == null)
                    {
                        throw;
                    }

                    var results = errorHandler(objsOfSystem.Value);

                    if (results != null)
                    {
                        systemSplitter.MergeToResults(objsOfSystem.Key, results.Zip(objsOfSystem.Value, (cyvirelResult, cyvirelId) => Tuple.Create(cyvirelId, cyvirelResult)).ToList());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Processes all objects given in <paramref name="systemSplitter"/> identifiers without returning
        /// </summary>
        /// <typeparam name="TMFilesId">Type of CyviRel object identifier.</typeparam>
        /// <typeparam name="TConnectorIdentity">Type of Connector object identifier.</typeparam>
        /// <param name="ctx">The call context of framework invocation.</param>
        /// <param name="handler">Handler to execute</param>
        /// <param name="systemSplitter">Object splitter on which to operate.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        private void ProcessObjectsNoReturn<TMFilesId, TConnectorIdentity>(CallContext ctx, Action<IReadOnlyCollection<TConnectorIdentity>, RepositoryConnectorContext> handler, SystemObjectSplitter<TMFilesId, bool> systemSplitter, ObjectAccess requiredAccess)
                where TMFilesId : ObjID
                where TConnectorIdentity : ObjectIdentity
        {
            foreach (var objsOfSystem in systemSplitter.TargetIdentities)
            {
                // We need system context to create the identities in context.
                this.ForSystem(ctx, objsOfSystem.Key, null, DenyUserInteraction.No,context => {
                    this.ProcessObjectsOfSystemNoReturn(ctx, context, objsOfSystem.Value.Select(o => o.ToIdentity()).Cast<TConnectorIdentity>().ToList(), requiredAccess, handler);
                    // The value only satisfies ForSystem's Func signature; it is discarded.
                    return true;
                });
            }
        }

        /// <summary>
        /// Processes all folders given in <paramref name="systemSplitter"/> identifiers.
        /// </summary>
        /// <typeparam name="TMFilesResult">Type of the CyviRel return object</typeparam>
        /// <param name="ctx">Cal context</param>
        /// <param name="unorderedHandler">Unordered handler</param>
        /// <param name="orderedHandler">Ordered handler</param>
        /// <param name="systemSplitter">System splitter</param>
        private void ProcessFolders<TMFilesResult>(CallContext ctx, Func<IReadOnlyCollection<FolderIdentity>, RepositoryConnectorContext, IEnumerable<FolderDataResponse>> unorderedHandler, Func<IEnumerable<FolderDataResponse>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler, SystemFolderSplitter<TMFilesResult> systemSplitter)
        {
            foreach (var foldersOfSystem in systemSplitter.TargetIdentities)
            {
                // Each repository gets its own folder processor, so folder results stay separated
                // by connection.
                FolderResultProcessor<TMFilesResult> folderProcessor = new FolderResultProcessor<TMFilesResult>();

                //  We need system context to create the identities in context.
                var preResults = this.ForSystem(ctx, foldersOfSystem.Key, null, DenyUserInteraction.No, context =>
                {
                    var folders = foldersOfSystem.Value.Select(o => o.ToFolderIdentity()).ToList();


                    var fResults = this.ProcessFoldersOfSystem(ctx, context, foldersOfSystem.Key, folderProcessor, folders, unorderedHandler, orderedHandler);


                    return fResults;
                });

                // Strip identity.
                systemSplitter.MergeToResults(preResults.Zip(foldersOfSystem.Value, (cyvirelResult, cyvirelId) => Tuple.Create(cyvirelId, cyvirelResult)).ToList());
            }
        }

        /// <summary>
        /// Processes all objects given in <paramref name="systemSplitter"/> identifiers in an unordered and no-error-handling mode.
        /// </summary>
        /// <typeparam name="TMFilesId">Type of CyviRel object identifier</typeparam>
        /// <typeparam name="TResult">Type resulting from <paramref name="handler"/>.</typeparam>
        /// <param name="ctx">The call context of framework invocation.</param>
        /// <param name="handler">The delegate to execute in an unspecified order.</param>
        /// <param name="systemSplitter">Object splitter on which to operate.</param>
        private void ProcessObjectsUnordered<TMFilesId, TResult>(CallContext ctx, Func<IEnumerable<TMFilesId>, RepositoryConnectorContext, IEnumerable<TResult>> handler, SystemObjectSplitter<TMFilesId, TResult> systemSplitter) where TMFilesId : ObjID
        {
            foreach (var objSet in systemSplitter.TargetIdentities)
            {
                // Select(i => i).ToList() copies the IDs into a list, which satisfies the
                // IReadOnlyCollection parameter.
                var res = this.ProcessObjectsOfSystemUnordered(ctx, objSet.Key, objSet.Value.Select(i => i).ToList(), handler);
                // Results are appended per repository in the order the splitter yields
                // repositories. No order is kept relative to the input IDs.
                systemSplitter.AppendToUnorderedResults(objSet.Key, res.ToList());
            }
        }

        /// <summary>
        /// Processes a set of external repository specific identifier objects.
        /// </summary>
        /// <typeparam name="TConnectorIdentity">The type of external repository specific identifier for objects.</typeparam>
        /// <typeparam name="TConnectorResult">The result type of the handler.</typeparam>
        /// <typeparam name="TMFilesResult">The result type returned by the function.</typeparam>
        /// <param name="ctx">Call context provider.</param>
        /// <param name="context">The context of invocation (including the authentication).</param>
        /// <param name="resultProcessor">Result processor to process the data.</param>
        /// <param name="objects">External repository specific identified objects.</param>
        /// <param name="requiredAccess">Access level required from the connected repository when using a non system authentication.</param>
        /// <param name="unorderedHandler">A handler with result that is not required to be in order with the input objects.</param>
        /// <param name="orderedHandler">A handler to process the results of the unordered handler, maintaining the order.</param>
        /// <returns>Result of the processing.</returns>
        private List<TMFilesResult> ProcessObjectsOfSystem<TConnectorIdentity, TConnectorResult, TMFilesResult>(CallContext ctx, RepositoryConnectorContext context, IResultProcessor<TConnectorIdentity, TConnectorResult, TMFilesResult> resultProcessor, IReadOnlyCollection<TConnectorIdentity> objects, ObjectAccess requiredAccess, Func<IReadOnlyCollection<TConnectorIdentity>, RepositoryConnectorContext, IEnumerable<TConnectorResult>> unorderedHandler, Func<IEnumerable<TConnectorResult>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler)
            where TConnectorResult : class, IResponse where TConnectorIdentity : ObjectIdentity
        {
            // Set data source position.
            resultProcessor.SetContext(context);

            // Access is checked before the unordered handler runs, so objects the user may not
            // reach are never passed to the connector.
            this.EnsureObjectAccess(ctx, objects, requiredAccess, context);

            var unordered = unorderedHandler(objects, context);

            // ToDictionary throws ArgumentException if the connector returns two responses with
            // the same RequestedIdentity.
            var unorderedByIdentity = unordered.ToDictionary(item => item.RequestedIdentity);

            resultProcessor.AddRange(objects.Select(inputId =>
            {
                TConnectorResult outputData;
                if (unorderedByIdentity.TryGetValue(inputId, out outputData)) return outputData;
                throw new Exception(string.Format(ErrorStrings.NoResultForObject, inputId.Id, inputId.Type));
            }));

            // Events are raised before ThrowIfFailed, so failed responses still reach the event
            // handlers before the call reports the failure.
            this.RaiseObjectEvents(context, resultProcessor.Results);

            // Do not throw exception if object still doesn't exist after getting data.
            resultProcessor.ThrowIfFailed(true);

            // Conversion runs only after ThrowIfFailed(true), so the ordered handler never sees a
            // batch that failed in a way that stops the call.
            return resultProcessor.Convert(orderedHandler).ToList();
        }

        /// <summary>
        /// Processes a set of external repository specific identifier objects without any results.
        /// </summary>
        /// <param name="ctx">Call context to use</param>
        /// <param name="context">The context of invocation (including the authentication).</param>
        /// <param name="objects">External repository specific identified objects.</param>
        /// <param name="requiredAccess">Access level required for the objects.</param>
        /// <param name="handler">Handler to execute.</param>
        private void ProcessObjectsOfSystemNoReturn<TConnectorIdentity>(CallContext ctx, RepositoryConnectorContext context, IReadOnlyCollection<TConnectorIdentity> objects, ObjectAccess requiredAccess, Action<IReadOnlyCollection<TConnectorIdentity>, RepositoryConnectorContext> handler)
            where TConnectorIdentity : ObjectIdentity
        {
            // The access check must pass before the handler runs; a denial throws and the handler
            // is skipped.
            this.EnsureObjectAccess(ctx, objects, requiredAccess, context);

            handler(objects, context);
        }

        /// <summary>
        /// Processes a set of external repository specific folder identities.
        /// </summary>
        /// <typeparam name="TMFilesResult">Result type of the processing.</typeparam>
        /// <param name="ctx">Call context to use</param>
        /// <param name="context">Context to use</param>
        /// <param name="externalRepository">External repository's connection identifier</param>
        /// <param name="folderProcessor">Folder processor instance.</param>
        /// <param name="folders">Folders to process</param>
        /// <param name="unorderedHandler">Handler to execute in unspecified order.</param>
        /// <param name="orderedHandler">Handler to process the results in order.</param>
        /// <returns>Result of the execution, <see cref="TMFilesResult"/> results in order.</returns>
        private List<TMFilesResult> ProcessFoldersOfSystem<TMFilesResult>(CallContext ctx, RepositoryConnectorContext context, string externalRepository, FolderResultProcessor<TMFilesResult> folderProcessor, IReadOnlyCollection<FolderIdentity> folders, Func<IReadOnlyCollection<FolderIdentity>, RepositoryConnectorContext, IEnumerable<FolderDataResponse>> unorderedHandler, Func<IEnumerable<FolderDataResponse>, RepositoryConnectorContext, IEnumerable<TMFilesResult>> orderedHandler)
        {
            // Set data source position.
            folderProcessor.SetContext(context);

            var unordered = unorderedHandler(folders, context);
            // Duplicate RequestedIdentity values make ToDictionary throw.
            var unorderedByIdentity = unordered.ToDictionary(item => item.RequestedIdentity);

            // Output follows the input folder order. A folder with no response throws an
            // ArgumentException with no message.
            folderProcessor.AddRange(folders.Select(id =>
            {
                FolderDataResponse outputData;
                if (unorderedByIdentity.TryGetValue(id, out outputData)) return outputData;
                throw new ArgumentException();
            }));

            // We cannot raise folder events, but we can raise object events since folder events do not exist.
            this.RaiseObjectEvents(context, folderProcessor.Objects);

            // Failures are thrown only after events were raised for every folder response.
            folderProcessor.ThrowIfFailed();

            return folderProcessor.Convert(orderedHandler).ToList();
        }
        #endregion

        #region Identification and access checks
        /// <summary>
        /// Ensures the user has access to the folder identified by the given identifiers. If the user does not have access, raises a <see cref="NotFoundException"/>
        /// or <see cref="AccessDeniedException"/> that is preserved through the COM and .NET layers to the framework.
        /// </summary>
        /// <param name="ctx">The call context that required access.</param>
        /// <param name="ids">The identifier of the folder to check.</param>
        /// <param name="requiredAccess">The required access to ensure.</param>
        /// <param name="context">The connector context in use.</param>
        /// <remarks>The current context session is used to retrieve folder data. Ensure the current context is the user that the access is to be checked. If the current context is the system user, the system user is checked for the required access, not the CyviRel user.</remarks>
        public static void EnsureFolderAccess(CallContext ctx, IEnumerable<FolderIdentity> ids, ObjectAccess requiredAccess, RepositoryConnectorContext context)
        {
            // Are we able to skip this check?
            if (!NeedToEnsureAccess(ctx, requiredAccess, context))
            {
                // It is now known that the folder CAN be accessed. We don't know whether the folder exists.
                return;
            }
            
            // Now get the data of the folder.
            // If the folder does not exist, the call may lead to an InvalidOperationException or ObjectNotExistsException 
            // depending on the repository connector. Handle these.
            try
            {
                // The folder source must be acquired before GetFolderDataAndCheckAccess uses this
                // context.
                context.AcquireFolderSource();

                var folderDataRequest =
                    new HostFolderDataRequest(context.Declaration.Value)
                    .SetPermissionsRequest(RequestPartUsage.Required)
                    ;

                var folders = FolderSourceHelper.GetFolderDataAndCheckAccess(ctx, ids.ToList(), folderDataRequest, context);

                // ToList forces the lazy result, so failures from the folder fetch or the access
                // check surface inside this try and go through the not-found mapping.
                var fetchedFolders = folders.Unwrap(r => r.Result).ToList();
            }
            catch (ConnectorException e)
            {
                if (e.IsNotFound())
                {
                    // A folder that does not exist is reported as AccessDenied, so the caller
                    // cannot tell a missing folder from a forbidden one.
                    throw new AccessDeniedException();
                }
                throw;
            }
        }

        /// <summary>
        /// Ensures the user has access to the objects identified by the given identifiers. If the user does not have access, raises a <see cref="NotFoundException"/>
        /// or <see cref="AccessDeniedException"/> that is preserved through the COM and .NET layers to the framework.
        /// </summary>
        /// <typeparam name="TPermissionsCollection">The permissions it.</typeparam>
        /// <param name="ctx">The call context that required access.</param>
        /// <param name="identities">The identifiers of the objects to check.</param>
        /// <param name="permissionData">The permissions of the object versions returned by connector for the <paramref name="identities"/>.</param>
        /// <param name="requiredAccess">The required access to ensure.</param>
        /// <param name="context">The connector context in use.</param>
        public static void EnsureAccess_ObjectVersion <TPermissionsCollection>(CallContext ctx, IEnumerable<ObjectVersionIdentity> identities, IEnumerable<TPermissionsCollection> permissionData, ObjectAccess requiredAccess, RepositoryConnectorContext context) where TPermissionsCollection : IEnumerable<Permissions>
        {
            // throwOnFirst is true, so the first inaccessible version throws instead of being
            // reported.
            ProcessPermissions(ctx, identities, permissionData, requiredAccess, true, context);
        }

        /// <summary>
        /// Resolves access for the objects identified by the given identifiers.
        /// </summary>
        /// <param name="ctx">The call context that required access.</param>
        /// <param name="identities">The identifiers of the object versions to check.</param>
        /// <param name="permissionData">The permissions of the object versions returned by connector for the <paramref name="identities"/>.</param>
        /// <param name="requiredAccess">The required access to ensure.</param>
        /// <param name="context">The connector context in use.</param>
        /// <returns>Access resolved for the given objects.</returns>
        /// <remarks>Accessing object permissions can be slow and therefore <see cref="ExtensionMethods.DeclarationHasInheritedPermissions"/> is advised for deducing whether a call is necessary.</remarks>
        public static IEnumerable<Tuple<ObjectVersionIdentity, bool>> ResolveAccess(CallContext ctx, IEnumerable<ObjectVersionIdentity> identities, IEnumerable<ObjectPermissionsCollection> permissionData, ObjectAccess requiredAccess, RepositoryConnectorContext context)
        {
            // throwOnFirst is false, so every identity is returned with its access result and
            // nothing is thrown for denials.
            return ProcessPermissions(ctx, identities, permissionData, requiredAccess, false, context);
        }

        /// <summary>
        ///  Processes the permissions and returns list of identities and whether they have permissions or not.
        /// </summary>
        /// <typeparam name="TIdentity">Type of identity.</typeparam>
        /// <typeparam name="TPermissionsCollection">Type of permissions.</typeparam>
        /// <param name="ctx">The call context that required access.</param>
        /// <param name="identities">The identifiers of the object versions to check.</param>
        /// <param name="permissionData">The permissions of the object versions returned by connector for the <paramref name="identities"/>.</param>
        /// <param name="requiredAccess">The required access to ensure.</param>
        /// <param name="throwOnFirst">If set to <c>true</c> then throws exception if access cannot be met instead of returning obtained access.</param>
        /// <param name="context">The connector context in use.</param>
        /// <returns>Access resolved for the given objects.</returns>
        public static IEnumerable<Tuple<TIdentity, bool>> ProcessPermissions<TIdentity, TPermissionsCollection>(CallContext ctx, IEnumerable<TIdentity> identities, IEnumerable<TPermissionsCollection> permissionData, ObjectAccess requiredAccess, bool throwOnFirst, RepositoryConnectorContext context) 
            where TPermissionsCollection : IEnumerable<Permissions>
        {
            // Are we able to skip this check?
            if (!NeedToEnsureAccess(ctx, requiredAccess, context))
            {
                // It is now known that the object can be accessed.
                return identities.Select(i => Tuple.Create(i, true));
            }

            // Make sure the user has the right to view the specified objects.
            var acls = MappingHelper.ConvertPermissionsToAcl(ctx, permissionData, context, true);

            // Make sure that all of the objectsToReturn are accessible to the currentUser
            var checks = identities.Zip(acls, (identity, objectAcl) => new { identity, objectAcl });

            var result = new List<Tuple<TIdentity, bool>>();
            foreach (var item in checks)
            {
                // The ACL is evaluated against the framework user in ctx.CallInformation, not the
                // repository account of the context.
                var access = context.ServerAccess.CheckObjectAccess(ctx.CallInformation, item.objectAcl, requiredAccess);

                result.Add(Tuple.Create(item.identity, access));
                // With throwOnFirst false, denied objects are only marked false and the loop goes
                // on. With it true, the first denial ends the call and later objects are not
                // checked.
                if (!access)
                {
                    if (throwOnFirst)
                    {
                        // To avoid security vulnerability, check whether CyviRel user can view the object.
                        // If not, throw access not found instead of access denied error.
                        // Error message for access denied is NOT shown if object is not visible to the user.
                        bool seeAccess = false;
                        // When View itself was denied, the user cannot see the object, so no
                        // second check is needed. Example: if Edit is denied but View is allowed,
                        // the user gets AccessDenied; if View is also denied, the user gets
                        // NotFound.
                        if (requiredAccess == ObjectAccess.View)
                        {
                            // This avoids another check. We can deduce that user cannot view.
                            seeAccess = false;
                        }
                        else
                        {
                            seeAccess = context.ServerAccess.CheckObjectAccess(ctx.CallInformation, item.objectAcl, ObjectAccess.View);
                        }

                        if (!seeAccess)
                        {
                            // NotFound is thrown instead of AccessDenied, so the object's
                            // existence is not revealed to a user who cannot see it.
                            throw new NotFoundException();
                        }

                        throw new AccessDeniedException();
                    }
                }
            }

            // This list holds only the identities paired with an ACL, in the same order.
            return result;
        }
        #endregion

        #region Folder helpers
        /// <summary>
        /// Processes the unordered handler with the proper context.
        /// </summary>
        /// <typeparam name="TId">Id type.</typeparam>
        /// <typeparam name="TResult">handler result type.</typeparam>
        /// <param name="ctx">Framework call context.</param>
        /// <param name="externalRepository">External repository's identifier.</param>
        /// <param name="objects">Objects to process.</param>
        /// <param name="handler">Handler to process.</param>
        /// <returns>Result of the operation.</returns>
        private List<TResult> ProcessObjectsOfSystemUnordered<TId, TResult>(CallContext ctx, string externalRepository, IReadOnlyCollection<TId> objects, Func<IEnumerable<TId>, RepositoryConnectorContext, IEnumerable<TResult>> handler) where TId : ObjID
        {
            // Every repository call gets a fresh system context, and the results are materialized
            // before that context closes.
            return this.ForSystem(ctx, externalRepository, null,DenyUserInteraction.No, context =>
            {
                return handler(objects, context).ToList();
            });
        }
        #endregion

        #region Events
        /// <summary>
        /// Raises proper object events if needed. Casts the result collection to <see cref="IIdentifiableObjectResult" /> if it possible.
        /// </summary>
        /// <typeparam name="TId">Identifier type</typeparam>
        /// <typeparam name="TIdentifiable">Connector result type.</typeparam>
        /// <param name="context">Context used for event raising.</param>
        /// <param name="affectedResults">Results to pass to the class of calls.</param>
        private void RaiseEvents<TId, TIdentifiable>(RepositoryConnectorContext context, IReadOnlyCollection<TIdentifiable> affectedResults) where TId : ExternalRepositoryID where TIdentifiable : class, IResponse
        {
            // Attempt to cast to IIdentifiableObjectResult
            if (affectedResults.Count > 0 && typeof(TIdentifiable).IsAssignableFrom(affectedResults.First().GetType()))
            {
                var identiapplicable = (IReadOnlyCollection<TIdentifiable>)affectedResults;

                // Do raising of object events.
                RaiseObjectEvents(context, identiapplicable);
            }
        }

        /// <summary>
        /// Raises proper object events if needed.
        /// </summary>
        /// <typeparam name="TConnectorResult">Connector result type.</typeparam>
        /// <param name="context">Context used for event raising.</param>
        /// <param name="affectedObjects">Results to pass to the class of calls.</param>
        private void RaiseObjectEvents<TConnectorResult>(RepositoryConnectorContext context, IReadOnlyCollection<TConnectorResult> affectedObjects) where TConnectorResult : class, IResponse
        {
            var firstResponse = affectedObjects.FirstOrDefault();

            // An empty collection raises no event and no error, so a handler that returns nothing
            // passes silently.
            if (firstResponse != null)
            {
                Action<RepositoryConnectorContext, IReadOnlyCollection<IResponse>> eventDelegate;

                // The delegate is found by the runtime type of the first response only, not by
                // TConnectorResult. A whole collection is dispatched by that one element, and a
                // subclass of a registered type with no entry of its own fails here with
                // InvalidOperationException.
                if (this.objectEventDelegates.TryGetValue(firstResponse.GetType(), out eventDelegate))
                {
                    eventDelegate(context, affectedObjects);
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Locating object event handler for type: {0} failed.", firstResponse.GetType()));
                }
            }
        }

        /// <summary>
        /// Raises the object events for <see cref="VersionVisibilityCheckResponse"/> objects.
        /// </summary>
        /// <param name="context">The context for raising the events.</param>
        /// <param name="affectedObjects">The affected version visibility check identifiers.</param>
        private void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<VersionVisibilityCheckResponse> affectedObjects)
        {
            // Events go to the event source of the context's own connection, so results are
            // reported under the repository they came from.
            this.host.Events(context.ConnectionId).RaiseObjectEvents(context, affectedObjects);
        }

        /// <summary>
        /// Raises the object events for <see cref="ObjectVersionDataResponse"/> objects.
        /// </summary>
        /// <param name="context">The context for raising the events.</param>
        /// <param name="affectedObjects">The affected object version data identifiers.</param>
        private void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<ObjectVersionDataResponse> affectedObjects)
        {
            this.host.Events(context.ConnectionId).RaiseObjectEvents(context, affectedObjects);
        }

        /// <summary>
        /// Raises the object events for <see cref="ConnectorCallResult"/> objects.
        /// </summary>
        /// <param name="context">The context for raising the events.</param>
        /// <param name="affectedObjects">The affected connector call results.</param>
        private void RaiseObjectEvents(RepositoryConnectorContext context, IReadOnlyCollection<ConnectorCallResult> affectedObjects)
        {
            this.host.Events(context.ConnectionId).RaiseObjectEvents(context, affectedObjects);
        }
        #endregion

        #region Internal helpers

        int GetObjectType<T>(T item)
        {
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            var objIdentity = item as ObjID;

            // The checks run in a fixed order: ObjID, ObjectVersionEx, ExtObjectInfo, then
            // ObjectLevelInfo. A null item or any other type gives int.MinValue. The cast goes
            // through object because an unconstrained T cannot be cast to a class type directly.
            return objIdentity != null ? 
                objIdentity.Type : 
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                item as ObjectVersionEx != null ? 
                    ((ObjectVersionEx) (object) item).ObjectLevelInfo.ObjID.Type : 
                    // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                    item as ExtObjectInfo != null ?
                        ((ExtObjectInfo)(object)item).ObjectLevelInfo.ObjID.Type :
                        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                        item as ObjectLevelInfo != null ?
                        ((ObjectLevelInfo) (object) item).ObjID.Type : 
                        int.MinValue;
        }
        #endregion

        #region Identification and access checks

        /// <summary>
        /// Checks whether we need to check access separately using repository-specific access checking.
        /// <para>The user authentication is not checked here. It should be done prior to call.</para>
        /// </summary>
        /// <param name="ctx">Framework call information.</param>
        /// <param name="requiredAccess">Required access level.</param>
        /// <param name="context">Connection context.</param>
        /// <returns>Whether to perform a repository-specific access check.</returns>
        public static bool NeedToEnsureAccess(CallContext ctx, ObjectAccess requiredAccess, RepositoryConnectorContext context)
        {
            // Skip those requests that do not need to check for user visibility.
            if (requiredAccess == ObjectAccess.None)
            {
                return false;
            }

            // We should be able to skip if framework does not enforce access.
            if (!context.Declaration.Value.AclOptions.EnforceAcls)
            {
                return false;
            }

            // We should be able to skip if user can see all objects and it is only view operation
            if (ctx.CallInformation.UserCanSeeAllObjects && requiredAccess == ObjectAccess.View)
            {
                return false;
            }

            // We should be able to skip if user can edit&delete all objects.
            if (ctx.CallInformation.UserCanEditAndDeleteAllObjects)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ensures the user has access to the objects identified by the given identifiers. If the user does not have access, raises a <see cref="NotFoundException"/>
        /// or <see cref="AccessDeniedException"/> that is preserved through the COM and .NET layers to the framework.
        /// </summary>
        /// <param name="ctx">The call context that required access.</param>
        /// <param name="ids">The identifiers of the objects to check.</param>
        /// <param name="requiredAccess">The required access to ensure.</param>
        /// <param name="context">The connector context in use.</param>
        void EnsureObjectAccess(CallContext ctx, IEnumerable<ObjectIdentity> ids, ObjectAccess requiredAccess, RepositoryConnectorContext context)
        {
            // Perform a faster way to check whether user can see all or not.

            // Are we able to skip this check?
            if (!NeedToEnsureAccess(ctx, requiredAccess, context))
            {
                // It is now known that the object can be accessed.
                return;
            }

            // This overload repeats the skip check. Checking here first avoids building
            // latest-version identities when no check is needed.
            EnsureObjectAccess(ctx, ids.Select(i => Latest.ObjectVersionIdentity(i)), requiredAccess, context);
        }

        /// <summary>
        /// Ensures the user has access to the objects identified by the given identifiers. If the user does not have access, raises a <see cref="NotFoundException"/>
        /// or <see cref="AccessDeniedException"/> that is preserved through the COM and .NET layers to the framework.
        /// </summary>
        /// <param name="ctx">The call context that required access.</param>
        /// <param name="ids">The identifiers of the objects to check.</param>
        /// <param name="requiredAccess">The required access to ensure.</param>
        /// <param name="context">The connector context in use.</param>
        void EnsureObjectAccess(CallContext ctx, IEnumerable<ObjectVersionIdentity> ids, ObjectAccess requiredAccess, RepositoryConnectorContext context)
        {
            // Perform a faster way to check whether user can see all or not.

            // Are we able to skip this check?
            if (!NeedToEnsureAccess(ctx, requiredAccess, context))
            {
                // It is now known that the object can be accessed.
                return;
            }

            var objectDataRequest =
               new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);

            // Indicate that permission data is required. This is needed by acccess checking later.
            objectDataRequest.SetPermissionsRequest(RequestPartUsage.Required);

            // Request object info only if user cannot see all objects.
            if (!ctx.CallInformation.UserCanSeeAllObjects)
            {
                objectDataRequest.SetObjectInfoRequest(RequestPartUsage.Required);
            }

            // The results are materialized because they are scanned several times below: for
            // nulls, for version info, for deletion and for permissions.
            var objectsResults = ObjectSourceHelper.GetObjectData(ids, objectDataRequest, context).ToList();


            // If user cannot see deleted objects, do a separate check.
            if (!ctx.CallInformation.UserCanSeeDeletedObjects)
            {
                // A missing object fails the whole call with NotFound. The missing responses still
                // go through the ObjectVersionDataResponse event path first.
                if (objectsResults.Exists(p => p.Result == null))
                {
                    var notFound = new List<ObjectVersionDataResponse>(objectsResults.Where(p => p.Result == null));

                    this.RaiseObjectEvents(context, notFound);

                    throw new NotFoundException();
                }

                if (objectsResults.Exists(p => p.Result.ObjectVersionInfo == null))
                {
                    throw new NullReferenceException();
                }

                // If any of those objects exist but are deleted, throw not found exception.
                foreach (var fv in objectsResults.Select(p => p.Result))
                {
                    // A deleted object is reported as NotFound, the same as a missing one, so this
                    // user cannot tell the two apart.
                    if (fv.ObjectVersionInfo.GetIsDeleted())
                    {
                        throw new NotFoundException();
                    }
                }
            }

            // Now perform the actual access check
            EnsureAccess_ObjectVersion(ctx, objectsResults.Select(p => p.Result.Identity), objectsResults.Select(p => p.Result.Permissions), requiredAccess, context);
        }
        #endregion
        #endregion
    }
}
