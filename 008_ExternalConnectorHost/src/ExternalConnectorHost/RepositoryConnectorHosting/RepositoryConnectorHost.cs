using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System.Collections.Concurrent;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using System.Runtime.ExceptionServices;
using CyviRel.ExternalConnectorHost;
using CyviRel.Common.Definitions.Identity;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.IO;
using Extensibility = CyviRel.Extensibility.ExternalRepositories;
using Exceptions = CyviRel.Extensibility.ExternalRepositories.Exceptions;
using PropertyValue = CyviRel.Common.Types.PropertyValue;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Registry of available repository connectors. This class is used to access the
    /// repository connectors that are currently available. It takes care of authentication
    /// logic for the repository connectors. One connector can have multiple connections
    /// with differing authentication information.
    /// </summary>
    /// <remarks>
    /// The class is marked with <see cref="MarshalByRefObject"/> to be consistent with other
    /// active objects of the system. It has an infinite lifetime similarly to, for instance,
    /// <see cref="ApplicationHost"/>.
    /// </remarks>
    public class RepositoryConnectorHost
        : MarshalByRefObject
        , IDisposable
    {

        /// <summary>
        /// Checks if a service is a repository connector service.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <returns>True if the service is a repository connector service.</returns>
        internal static bool IsRecognizableService(CyviRel.Extensibility.Applications.IService service)
        {
            return service is IRepositoryConnectorService;
        }

        internal static bool CheckPermissionsAgainstFixedPermissions(
            CallContext ctx,
            RepositoryConnectorContext context,
            CyviRel.Common.Types.Acl.ObjectAccess requiredAccess)
        {
            var aclOptions = context.Declaration.Value.AclOptions;
            // Only a declaration using a fixed named ACL that has an id can be checked this way.
            // Any other configuration throws rather than returning false.
            if (aclOptions.NamedAclUsage != NamedAclUsage.FixedAcl || !aclOptions.NamedAclId.HasValue)
            {
                throw new ArgumentException(ErrorStrings.UseCyviRelACLs);
            }
            var nacl = context.ServerAccess.GetNaclAsAccessControlList((int)aclOptions.NamedAclId);
            return context.ServerAccess.CheckObjectAccess(ctx.CallInformation, nacl, requiredAccess);
        }

        /// <summary>
        /// The container for cached data.
        /// </summary>
        private ContentIndexerCollection contentIndexers;

        /// <summary>
        /// Handles data required to track objects.
        /// </summary>
        private ObjectTracker objectTracker;

        /// <summary>
        /// An access to interface to convert query from DTO to native query types.
        /// </summary>
        internal INativeConverter NativeConverter { get; set; }

        /// <summary>
        /// An access to interface to access the server specific part of indexer. This is the responsibility of server side and should be kept in mind
        /// when considering the efficiency of operations of this interface.
        /// </summary>
        public IServerVaultDataAccess ServerVaultDataAccess { get; private set; }

        /// <summary>
        /// Scope factory for repository scoping.
        /// </summary>
        private ContextScopeFactory Scope { get; set; }

        /// <summary>
        /// The cancellation token source for the registry.
        /// </summary>
        private CancellationTokenSource stop;

        /// <summary>
        /// The token used to cancel running operations when the host is shut down.
        /// </summary>
        internal CancellationToken StopToken => stop.Token;

        /// <summary>
        /// Returns connection control events. Register for these events to be notified of the connection control actions.
        /// </summary>
        /// <param name="externalRepositoryName">Determines which system the actions are related to.</param>
        /// <returns>External connection control event.</returns>
        public RepositoryConnectorHostEvents Events(string externalRepositoryName)
        {
            return this.events.ForSystem(externalRepositoryName);
        }

        /// <summary>
        /// The handler for repository connector.
        /// </summary>
        private RepositoryConnectorHostEvents events;

        /// <summary>
        /// All of the repository connections that are registered in the host — i.e. the possibly failed repository connection initializations as well as the successful ones.
        /// </summary>
        /// <remarks>
        /// This is ordered by the name while <see cref="connectionIdsByService"/> and <see cref="contentIndexers"/> is
        /// ordered by the service guid.
        /// The service guid is an unique identifier for the repository connector.
        /// Various handles are stored to a wrapper class that will handle the handle cleanup, and provide value access only if the remote domain is running.
        /// </remarks>
        private ConcurrentDictionary<string, RemoteHandle<IRepositoryConnection>> connectionHandles =
            new ConcurrentDictionary<string, RemoteHandle<IRepositoryConnection>>();

        /// <summary>
        /// Listing of repository connections in the current factory service instance (one instance wraps the connections in one dll).
        /// This is used to track existing items.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> connectionIdsByService =
            new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// The application host, in which host this class is exposed to the application domain with.
        /// </summary>
        private ApplicationHosting.ApplicationHost applicationHost;

        /// <summary>
        /// Required for remote handle wrapping and unwrapping.
        /// </summary>
        private IRemoteDomainMap domainMap;

        /// <summary>
        /// Constructor for the external connection registry.
        /// </summary>
        public RepositoryConnectorHost(ApplicationHosting.ApplicationHost applicationHost)
        {
            this.applicationHost = applicationHost;
        }


        /// <summary>
        /// To start the registration from external connections.
        /// </summary>
        /// <param name="adminVault">A vault created by the host to be used as a transaction vault in operation contexts when constructing repository connections.</param>
        public void Start(CyviRelAPI.Vault adminVault, INativeConverter nativeConverter, IRemoteDomainMap domainMap, IServerVaultDataAccess serverVaultDataAccess, IEnumerable<RemoteHandle<CyviRel.Extensibility.Applications.IService>> factoryServices)
        {
            // Start may run more than once. The previous token source is disposed and all per-run
            // state is rebuilt. connectionIdsByService is not cleared; each service's entry is
            // overwritten as that service is processed.
            if (this.stop != null)
            {
                this.stop.Dispose();
            }

            this.stop = new CancellationTokenSource();
            this.ServerVaultDataAccess = serverVaultDataAccess;
            this.NativeConverter = nativeConverter;
            this.events = new RepositoryConnectorHostEvents(this);
            this.objectTracker = new ObjectTracker();
            this.Scope = new ContextScopeFactory(this, serverVaultDataAccess, objectTracker);

            this.contentIndexers = new ContentIndexerCollection(this, this.ServerVaultDataAccess);
            this.domainMap = domainMap;
            //deleting the previous set of connectors
            this.connectionHandles = new ConcurrentDictionary<string, RemoteHandle<IRepositoryConnection>>();

            // Connections are created only after events, tracker, scope and indexers exist,
            // because creating a connection updates all of them.
            foreach (var serviceHandle in factoryServices)
            {
                this.CreateConnectionsFromService(adminVault, serviceHandle);
            }
        }

        /// <summary>
        /// Gets the number of open connections.
        /// </summary>
        public int GetConnectionCount()
        {
            return this.connectionHandles.Count;
        }

        /// <summary>
        /// Tries to get a repository connection.
        /// </summary>
        /// <param name="connectionId">Identifier for the repository connection to get.</param>
        /// <param name="connection">Connection if found.</param>
        /// <returns>A served connection if found, null otherwise.</returns>
        public bool TryGetConnection(string connectionId, out RemoteHandle<IRepositoryConnection> connection)
        {
            // Returns false and a null connection for unknown ids. Unlike GetConnection, it does
            // not check whether the connection can open sessions.
            return this.connectionHandles.TryGetValue(connectionId, out connection);
        }

        /// <summary>
        /// Preparing to stopping the external connection registry.
        /// Any long running calls being made during that time, can still be completed. Issues new calls to this registry will fail.
        /// </summary>
        public void PrepareToStop()
        {
            // Only cancels StopToken. The registry and its connections stay in place until Stop.
            stop.Cancel();
        }

        /// <summary>
        /// Stop the external connection registry. To do that, disconnect all the repository connections
        /// that have been instanced by different factories. Issues new calls to this registry will fail.
        /// </summary>
        public void Stop(CyviRelAPI.Vault permanentVault)
        {
            // Cancels as PrepareToStop does, then removes every admin configuration value stored
            // under storageLocation in the permanent vault. ServerVaultDataAccess is null
            // afterwards, so members that go through it need Start again.
            stop.Cancel();

            //do the external repository specific cleanup. At this point, only the permanent vault connection (not this
            // server's host, i.e. one that requires authentication for it to work) should remain
            const string storageLocation = "CyviRel.Configuration.ConnectorDomains";
            var namedValues = permanentVault.NamedValueStorageOperations.GetNamedValues(CyviRelAPI.MFNamedValueType.MFAdminConfiguration, storageLocation);
            permanentVault.NamedValueStorageOperations.RemoveNamedValues(CyviRelAPI.MFNamedValueType.MFAdminConfiguration, storageLocation, namedValues.Names);
            this.ServerVaultDataAccess = null;
        }

        public CallContext CreateCallContext(CallInformation information)
        {
            return new CallContext(information, this.ServerVaultDataAccess);
        }

        /// <summary>
        /// Get folder contents for a folder, limited by a specific count.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="folderId">Identifier for the folder.</param>
        /// <param name="limit">A limit for the number of items returned. If zero, no limit is set.</param>
        /// <returns>
        /// The folder contents, limited by <paramref name="limit"/>.
        /// Deleted objects are included only if the user can see deleted objects.
        /// </returns>
        public CyviRel.Common.Types.FolderContents GetFolderContents(CallContext ctx, ExternalRepositoryID folderId, int limit)
        {
            return Scope.ForSystem(ctx, folderId.RepositoryName, null, DenyUserInteraction.No, context =>
            {
                // Get the raw data from the connector.
                var folder = folderId.ToFolderIdentity();
                var extFolderContents = this.GetFolderContents(ctx, context, folder, limit);
                // The folder's own location is passed to the view conversion. Single throws unless
                // exactly one location comes back for the folder.
                var folderInfo = context.AcquireFolderSource().GetFoldersAsLocations(
                    new List<FolderIdentity> { folder })
                    .Single();

                // Convert it into CyviRel data.
                CyviRel.Common.Types.FolderContents folderData = new CyviRel.Common.Types.FolderContents();
                List<ObjectVersionDataResponse> results = new List<ObjectVersionDataResponse>();

				// The limit is applied to folders and objects separately, so up to twice the limit
				// can come back. Example: a limit of 10 allows 10 folders plus 10 objects. Zero
				// takes everything. The same limit was also passed to the connector as its result
				// limit.
				var folders =
					limit == 0
					? extFolderContents.Folders.ToList()
					: extFolderContents.Folders.Take(limit).ToList();

				var objects = 
					limit == 0 
					? extFolderContents.Objects.ToList() 
					: extFolderContents.Objects.Take(limit).ToList();
				foreach (var extView in MappingHelper.ConvertExternalViews(ctx, folders, folderInfo, context))
                {
                    folderData.ExternalViewFolders.Add(extView);
                }

                // An object that fails validation or lacks object info throws and aborts the whole
                // listing rather than being skipped.
                foreach (var o in objects)
                {
                    CyviRel.Extensibility.Validation.AssertValidity(o);
                    if (o.ObjectVersionInfo == null)
                    {
                        throw new NullReferenceException();
                    }
                    // Deleted objects are left out unless the user may see them, and objects the
                    // mapping cannot convert are left out too.
                    if (ctx.CallInformation.UserCanSeeDeletedObjects || !o.ObjectVersionInfo.GetIsDeleted())
					{
						var mfObject = MappingHelper.ConvertExternalObjectToSearchResultItem(o.ObjectVersionInfo, context);
						if (mfObject != null)
						{
							folderData.Objects.Add(mfObject);
							// results holds only the objects actually returned, so the events
							// raised below cover exactly the listed objects.
							results.Add(new ObjectVersionDataResponse(o.Identity, o));
						}
					}
				}
				
				Events(context.ConnectionId).RaiseObjectEvents(context, results);
				
				return folderData;
            });
        }
		
        /// <summary>
        /// Get the properties for a set of CyviRel object version identifiers.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="objVers">The list of external multi-object-file identifiers.</param>
        /// <param name="propertyIds">The required properties to retrieve a value for.</param>
        /// <param name="denyUserInteraction">Whether user interaction is not allowed in the authentication process</param>
        /// <param name="allowIncompleteObjectProperties">Whether incomplete properties should be returned or exceptions thrown</param>
        /// <returns>
        /// An enumerable list of property values.
        /// Invalid identifiers should result in null entries at their corresponding indices in the output list.
        /// Only those properties explicitly requested will be provided in the output, and in the requested order.
        /// <para>
        /// Note that this method is different to all of the other methods in that some Required and Optional properties are actually sourced locally.
        /// Therefore the lifetime of the returned enumerable is not tied to the repository connector service's session.
        /// </para>
        /// </returns>
        public IEnumerable<PropertyValueCollection> GetObjectProperties(
            CallContext ctx,
            ObjVerCollection objVers,
            IList<int> propertyIds,
            bool denyUserInteraction,
            bool allowIncompleteObjectProperties)
        {
            if (CanGetPropertiesLocally(propertyIds))
            {
				// On the local path each object gets exactly one property, the repository
				// information built from the connection id, display name and root icon, whatever
				// else was asked. The connector is not called for object data.
				return this.Scope.ForLocalProcessingOfObjectsBySystem(
					ctx,
					objVers,
                    CyviRel.Common.Types.Acl.ObjectAccess.None,
					denyUserInteraction ? DenyUserInteraction.Yes : DenyUserInteraction.No,
					(result, context) => {
                        // The debug option turns incomplete results off for this connection, so
                        // failures surface as errors instead of placeholder metadata. The &=
                        // writes to the captured parameter, which the failure callback below also
                        // reads.
                        allowIncompleteObjectProperties &= !context.Declaration.Value.DebugOptions.ShowErrorsInsteadOfIncompleteMetadata;
                        var rootIconId = GetIconId(context.ConnectionId);
                        return result.Select(obj =>
                        {
                            var collection = new PropertyValueCollection();
                            collection.Add(
                                ObjectBaseProperties.GetRepositoryInformation(
                                    context.ConnectionId,
                                    context.Declaration.Value.DisplayName,
                                    rootIconId));
                            return collection;
                        });
                    },
                    ids => {
                    // When incomplete results are allowed, each failed id gets an
                    // incomplete-properties placeholder. Returning null supplies no substitutes.
                    if (allowIncompleteObjectProperties)
                    {
                        return ids.Select(
                        id =>
                        {
                            return MappingHelper.MapErrorToCyviRelIncompleteProperties();
                        });
                    }
                    else
                    {
                        return null;
                    }
                }
                );
            }
            else
            {
				return this.Scope.ForObjectIdentifiersBySystem(
					ctx,
					objVers,
                    CyviRel.Common.Types.Acl.ObjectAccess.None,
                    LocationRequired.Yes,
                    denyUserInteraction ? DenyUserInteraction.Yes : DenyUserInteraction.No,
                    (ids, context) => {
                        // Same override as on the local path: the debug option can only turn
                        // incomplete results off, never on.
                        allowIncompleteObjectProperties &= !context.Declaration.Value.DebugOptions.ShowErrorsInsteadOfIncompleteMetadata;
                        return GetObjectInfoAndPropertiesFromSingleProvider(
                            ids.ToList(),
                            propertyIds,
                            RequestPartUsage.Optional,
                            context,
                            ctx).ToList();
                    },
                    (result, context) => result.Select(item => {
                        return MappingHelper.MapExternalPropertiesToCyviRelProperties(
                            context,
                            item,
                            allowIncompleteObjectProperties);
                    }),
                    ids => {
                    if (allowIncompleteObjectProperties)
                    {
                        return ids.Select(
                        id =>
                        {
                            return MappingHelper.MapErrorToCyviRelIncompleteProperties();
                        });
                    }
                    else
                    {
                        return null;
                    }
                }
                );
            }
        }

        /// <summary>
        /// Get object information for a set of CyviRel object version identifiers.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="objVers">The list of external multi-object-file identifiers.</param>
        /// <returns>
        /// List of <see cref="ObjectVersionEx"/>.
        /// Invalid identifiers should result in null entries at their corresponding indices in the output list.
        /// </returns>
        public IEnumerable<ObjectVersionEx> GetObjectInfo(CallContext ctx, ObjVerCollection objVers)
        {
            return this.Scope.ForObjectIdentifiersBySystem(
                ctx,
                objVers,
                CyviRel.Common.Types.Acl.ObjectAccess.Read,
                LocationRequired.No,
                DenyUserInteraction.No,
                (ids, context) => {
                    var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).
                        SetObjectInfoRequest(RequestPartUsage.Required);
                        var results = ObjectSourceHelper.GetObjectData(ids, request, context);
                        return results;
                },
				(results, context) => results.Select(r => MappingHelper.ConvertExternalObjectToSearchResultItem(r, context)),
                null
            );
        }

        /// <summary>
        /// Get object information for indexing. Requests the indexing information and falls back to the object information
        /// if the connector does not provide indexing information.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="externalRepositoryName">The repository connection.</param>
        /// <param name="ids">The object versions.</param>
        /// <returns>The object data responses.</returns>
        public List<ObjectVersionDataResponse> GetObjectInfoForIndexing(CallContext ctx, string externalRepositoryName, IReadOnlyList<ObjectVersionIdentity> ids)
        {
            return this.Scope.ForSystem(
                ctx,
                externalRepositoryName,
                null,
                DenyUserInteraction.Yes,
                context =>
                {
                    var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);
                    request.SetIndexingInfoRequest(RequestPartUsage.Required);
                    var results = context.Session.GetObjectData(ids, request).ToList();

                    // The connector provides indexing information.
                    if (results.Any(o => o.Result?.IndexingInfo != null))
                    {
                        return results;
                    }

                    // Nothing could be retrieved.
                    if (!results.Any(o => o.Successful))
                    {
                        return results;
                    }

                    // No indexing information available, request the object information instead.
                    if (results.All(o => o.Result?.IndexingInfo == null))
                    {
                        // A fresh request replaces the indexing one, so the second call below asks
                        // only for object info. The whole id list is fetched again.
                        request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);
                    }
                    request.SetObjectInfoRequest(RequestPartUsage.Required);
                    return context.Session.GetObjectData(ids, request).ToList();
                });
        }


		/// <summary>
		/// Check the permissions of a set of CyviRel object version identifiers.
		/// </summary>
		/// <param name="ctx">Call information.</param>
		/// <param name="objVers">A collection of CyviRel object version identifiers.</param>
		/// <returns>The list of Css.AccessControlList. Invalid identifiers should result in null entries at their corresponding indices in the output list.
        /// A null Css.AccessControlList (instead of an item in the list) could be used to degrade this call to <see cref="GetObjectData(CallContext, ObjectDataRequestFlags, ObjectDataRequestFlags, ObjVerCollection)"/> by clients.</returns>
        public IEnumerable<AccessControlList> GetObjectPermissions(CallContext ctx, ObjVerCollection objVers)
        {
            return this.Scope.ForObjectIdentifiersBySystem(
                ctx,
                objVers,
                CyviRel.Common.Types.Acl.ObjectAccess.Read,
                LocationRequired.No,
                DenyUserInteraction.No,
                (ids, context) => {
                    var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).
                        SetPermissionsRequest(RequestPartUsage.Required);
                    var results = ObjectSourceHelper.GetObjectData(ids, request, context);
					return results;
                },
                (results, context) =>
                {
                    var acl = results.Select(r => r.Result?.Permissions);
                    return MappingHelper.ConvertPermissionsToAcl<ObjectPermissionsCollection>(
                        ctx,
                        acl,
                        context,
                        true);
                },
                null
            );
        }


        /// <summary>
        /// Get object information for a set of CyviRel object version identifiers.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="requiredData">Serialized <see cref="ObjectDataRequestFlags"/>.</param>
        /// <param name="optionalData">Serialized <see cref="ObjectDataRequestFlags"/>.</param>
        /// <param name="objVers">The CyviRel object version identifier.</param>
        /// <returns>
        /// List of <see cref="ObjectVersionExWithProperties"/>.
        /// Invalid identifiers should result in null entries at their corresponding indices in the output list.
        /// </returns>
        public IEnumerable<ObjectVersionExWithProperties> GetObjectData(
            CallContext ctx,
            ObjectDataRequestFlags requiredData,
            ObjectDataRequestFlags optionalData,
            ObjVerCollection objVers)
        {
            return this.Scope.ForObjectIdentifiersBySystem(
                ctx,
                objVers,
                CyviRel.Common.Types.Acl.ObjectAccess.Read,
                LocationRequired.Yes,
                DenyUserInteraction.No,
                (ids, context) => {
                    var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);
                    // For each part, Required wins over Optional. A part set in neither flag set
                    // is not requested at all.
                    if (requiredData.ObjectInfoRequested)
                    {
                        request.SetObjectInfoRequest(RequestPartUsage.Required);
                    }
                    else if (optionalData.ObjectInfoRequested)
                    {
                        request.SetObjectInfoRequest(RequestPartUsage.Optional);
                    }

                    if (requiredData.PropertyValuesRequested)
                    {
                        request.SetPropertiesRequest(RequestPartUsage.Required);
                    }
                    else if (optionalData.PropertyValuesRequested)
                    {
                        request.SetPropertiesRequest(RequestPartUsage.Optional);
                    }

                    if (requiredData.AclRequested)
                    {
                        request.SetPermissionsRequest(RequestPartUsage.Required);
                    }
                    else if (optionalData.AclRequested)
                    {
                        request.SetPermissionsRequest(RequestPartUsage.Optional);
                    }

                    var results = ObjectSourceHelper.GetObjectData(ids, request, context);
                    return results;
                },
                (results, context) => MappingHelper.ConvertExternalObjectsToObjectVersionExWithProperties(
                    ctx,
                    context,
                    results,
                    requiredData.AclRequested,
                    MappingHelper.MissingMappings.Fail).Select(r => r.Item1),
                null
            );
        }


        /// <summary>
        /// Get object information for a set of CyviRel object version identifiers. Objects that the user is unable to view the backers twin for are disregarded.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="requiredData">Serialized <see cref="ObjectDataRequestFlags"/>.</param>
        /// <param name="optionalData">Serialized <see cref="ObjectDataRequestFlags"/>.</param>
        /// <param name="objVers">The CyviRel object version identifier.</param>
        /// <returns>
        /// List of <see cref="ObjectVersionExWithProperties"/>.
        /// </returns>
        public IEnumerable<ObjectVersionExWithProperties> GetObjectDataIfAvailable(
            CallContext ctx,
            ObjectDataRequestFlags requiredData,
            ObjectDataRequestFlags optionalData,
            ObjVerCollection objVers)
        {
            return this.Scope.ForObjectIdentifiersBySystem(
                ctx,
                objVers,
                CyviRel.Common.Types.Acl.ObjectAccess.Read,
                LocationRequired.Yes,
                DenyUserInteraction.No,
                (ids, context) => {
                    var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);
                    // Same precedence as GetObjectData: Required over Optional, and a part in
                    // neither set is not requested.
                    if (requiredData.ObjectInfoRequested)
                    {
                        request.SetObjectInfoRequest(RequestPartUsage.Required);
                    }
                    else if (optionalData.ObjectInfoRequested)
                    {
                        request.SetObjectInfoRequest(RequestPartUsage.Optional);
                    }

                    if (requiredData.PropertyValuesRequested)
                    {
                        request.SetPropertiesRequest(RequestPartUsage.Required);
                    }
                    else if (optionalData.PropertyValuesRequested)
                    {
                        request.SetPropertiesRequest(RequestPartUsage.Optional);
                    }

                    if (requiredData.AclRequested)
                    {
                        request.SetPermissionsRequest(RequestPartUsage.Required);
                    }
                    else if (optionalData.AclRequested)
                    {
                        request.SetPermissionsRequest(RequestPartUsage.Optional);
                    }

                    // Unlike GetObjectData, missing mappings are ignored below, and items without
                    // a converted result become null entries.
                    var results = ObjectSourceHelper.GetObjectData(ids, request, context);
                    return results;

                },
                (results, context) => MappingHelper.ConvertExternalObjectsToObjectVersionExWithProperties(
                    ctx,
                    context,
                    results,
                    requiredData.AclRequested,
                    MappingHelper.MissingMappings.Ignore).
                Select(r => r?.Item1),
                null
            );
        }


        /// <summary>
        /// Verifies the relative visibility of the specific versions of objects.
        /// </summary>
        /// <param name="ctx">Call information.</param>
        /// <param name="checkContext">Context of the version visibility check.</param>
        /// <param name="objVers">Versions of objects to check.</param>
        /// <returns>
        /// Results corresponding to <paramref name="objVers"/>.
        /// </returns>
        public IEnumerable<VersionVisibilityCheckResult> VerifyVersionVisibility(CallContext ctx, VersionVisibilityCheckContext checkContext, ObjVerCollection objVers)
        {
            return this.Scope.ForObjectIdentifiersBySystem(
                ctx,
                objVers,
                CyviRel.Common.Types.Acl.ObjectAccess.None,
                LocationRequired.No,
                DenyUserInteraction.No,
                (ids, context) => VerifyVersionVisibilityFromSingleProvider(ctx, checkContext, ids, context).ToList(),
                (result, context) => result.Select(item => item.GetAsCyviRelType(context)),
                null
            );
        }

        /// <summary>
        /// Verify the read access to the file versions.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="fileVers">Identifiers that have the file version provider part.</param>
        /// <returns>
        /// The list of booleans indicating the read access.
        /// </returns>
        public IEnumerable<bool> VerifyObjectFileVersionReadAccess(CallContext ctx, List<ObjFileVer> fileVers)
        {
            return this.Scope.ForObjectFilesSkipEvents(ctx, fileVers, CyviRel.Common.Types.Acl.ObjectAccess.None, (context, ids) => context.Session.GetFileReadAccessForUser(ids.ToList()),
                (context, result) => result.Select(r => r.ReadAccessAllowed));
        }

        /// <summary>
        /// Finds all of the connections that have been marked as removed externally to this class.
        /// </summary>
        /// <param name="existingConnections">Connections that currently exist.</param>
        /// <returns>Registered connections that are not among the existing connections.</returns>
        public IEnumerable<string> FindRemovedConnections(HashSet<string> existingConnections)
        {
            List<string> connectionsToRemove = new List<string>();
            // Keys of a ConcurrentDictionary is already a snapshot. The lock also keeps this from
            // reading while InvalidateConnection is changing entries.
            lock (this.connectionHandles)
            {
                connectionsToRemove = this.connectionHandles.Keys.ToList();
            }
            var removedConnections = new List<string>();
            foreach (var removedConnection in connectionsToRemove)
            {
                // check the id's of the current connections instead of comparing the entire declarations
                if (!existingConnections.Contains(removedConnection))
                {
                    removedConnections.Add(removedConnection);
                }
            }
            return removedConnections;

        }

        /// <summary>
        /// Invalidate a connection, either just killing it or killing and recreating it.
        /// </summary>
        /// <param name="operationContext">The operation context for the service calls.</param>
        /// <param name="serviceCBN">A callback to the service to recreate a connection.</param>
        /// <param name="applicationGuid">Guid of the Application.</param>
        /// <param name="connectionId">Id of the connection to invalidate.</param>
        /// <param name="recreate">Whether or not to recreate.</param>
        public void InvalidateConnection(
            CyviRel.Extensibility.Applications.IOperationContext operationContext,
            IRepositoryConnectorService serviceCBN,
            Guid applicationGuid,
            string connectionId,
            bool recreate)
        {
            // The lock on connectionHandles serializes this with other invalidations and with
            // FindRemovedConnections. The steps below therefore see one consistent entry per
            // connection id.
            lock (this.connectionHandles)
            {
                // Any exception from here on removes the connection together with its events,
                // tracking and indexers before it is rethrown to the caller.
                try
                {
                    RemoteHandle<IRepositoryConnection> newConnection = null;
                    // A failed recreate is reported but not thrown. newConnection then stays null,
                    // and the connection is torn down below as if recreate were false.
                    if (recreate)
                    {
                        var remoteDomain = this.domainMap.GetRemoteDomainByApplicationGuid(applicationGuid);
                        try
                        {
                            if (remoteDomain == null)
                            {
                                throw new ArgumentNullException(nameof(remoteDomain));
                            }
                            else if (serviceCBN == null)
                            {
                                throw new ArgumentNullException(nameof(serviceCBN));
                            }

                            newConnection = serviceCBN.CreateRepositoryConnection(operationContext, connectionId).Wrap(remoteDomain);
                        }
                        catch (Exception e)
                        {
                            ProviderErrorReporting.ReportError(connectionId, string.Format("Reloading repository failed.\n\n{0}", e.ToString()));
                        }
                    }

                    RemoteHandle<IRepositoryConnection> oldConnection = null;
                    bool connectionFound = this.connectionHandles.TryGetValue(connectionId, out oldConnection);

                    // Without recreate the entry is not replaced here. It is removed further down
                    // because newConnection is null.
                    if (recreate)
                    {
                        if (connectionFound)
                        {
                            this.connectionHandles.TryUpdate(connectionId, newConnection, oldConnection);
                        }
                        else
                        {
                            this.connectionHandles.TryAdd(connectionId, newConnection);
                        }
                    }

                    // Unsubscribe to events
                    if (oldConnection != null && oldConnection.Value.CanOpenSessions)
                    {
                        this.Events(connectionId).ObjectsChanged -= this.HandleObjectsChanged;
                    }

                    // Bind events
                    if (newConnection != null && newConnection.Value.CanOpenSessions)
                    {
                        this.Events(connectionId).ObjectsChanged += this.HandleObjectsChanged;
                    }

                    // Handle destroying...
                    if (newConnection == null)
                    {
                        this.connectionHandles.TryRemove(connectionId, out oldConnection);
                    }

                    // Handle object tracking updates
                    this.objectTracker.UpdateTrackingState(connectionId, newConnection);

                    this.contentIndexers.CreateOrUpdateIndexersForConnection(connectionId, newConnection, ServerVaultDataAccess);

                    // Drop / recreate sessions
                    this.Scope.InvalidateCachedSessions(connectionId);

                    // Notify indexers if indexers are implemented or are un-implemented
                    if (newConnection != null && newConnection.Value.CanOpenSessions)
                    {
                        this.ServerVaultDataAccess.NotifyIndexingOptionsChange(CallContext.Background.CallInformation, connectionId);
                    }

                    // As a final step, update the id cache for the current service
                    if (serviceCBN != null)
                    {
                        var connectionIDs = serviceCBN.GetRepositoryConnectionIds(operationContext, getAllConnectionIds: false);
                        this.connectionIdsByService.AddOrUpdate(
                                    serviceCBN.Guid.ToString(),
                                    connectionIDs.ToList(),
                                    (key, oldValue) => connectionIDs.ToList());
                    }
                }
                catch (Exception)
                {
                    // destroy everything related to the connection
                    this.CleanConnectionDependencies(connectionId);
                    // cast it up the line
                    throw;
                }
            }
        }

        public DownloadSession DownloadFile(CallContext ctx, ObjFileVer fileVersion)
        {
            return Scope.ForObjectFileSkipEvents(
                ctx,
                fileVersion,
                CyviRel.Common.Types.Acl.ObjectAccess.Read,
                context => {
                    var objInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                        .SetObjectInfoRequest(RequestPartUsage.Required);
                    var id = fileVersion.ObjId.ToIdentity();
                    var fileVerId = fileVersion.FileVer.ToIdentity();
                    var file = context.Session.DownloadFile(id, fileVerId, objInfo.ObjectVersionInfo);
                    // The detached context is handed to the DownloadSession, which outlives this
                    // call. StopToken lets host shutdown end the download.
                    return new DownloadSession(context.Detach(), this.StopToken, file, this.objectTracker);
                },
                (context, downloadSession) => downloadSession
            );
        }


        public UploadSession UploadFile(CallContext ctx, ObjVer objVer, ObjectFile file)
        {
            return this.Scope.ForObjectSkipEvents(
                ctx,
                objVer,
                CyviRel.Common.Types.Acl.ObjectAccess.Write,
                context => {
                    var objId = objVer.ToIdentity();
                    // The upload gets the token source itself as well as its token. StartUpload
                    // begins the transfer before the session is returned.
                    var uploadSession = new UploadSession(context.Detach(), this.StopToken, objId, objVer, file, this.stop);
                    uploadSession.StartUpload();
                    return uploadSession;
                },
                (context, uploadSession) => uploadSession
            );
        }

        public void DeleteObjects(CallContext ctx, ObjVerCollection objVers, bool destroyPermanently, bool cancellable, out IEnumerable<ExtObjectInfo> extObjectInfos, out Exception error)
        {
            var errorTrap = new ErrorTrap();
            var extObjectInfo = Scope.ForObjectsBySystemUnordered(
                ctx,
                objVers,
                (ids, context) =>
                {
                    // Once any batch has trapped an error, the remaining batches of a cancellable
                    // call do nothing and add no results. Without cancellable every batch runs.
                    if (errorTrap.HasError && cancellable)
                    {
                        // cancel execution to fulfill the given contract
                        return new List<ExtObjectInfo>();
                    }
                    var controller = context.AcquireObjectController();
					var objectVersions = ids.Select(t => t.ToIdentity()).ToList();
                    ObjectOperationResult output = null;

                    try
                    {
                        var requestInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                            .SetObjectInfoRequest(RequestPartUsage.Required)
                            .SetPermissionsRequest(RequestPartUsage.Required)
                            .SetPropertiesRequest(RequestPartUsage.Required);
                        if (destroyPermanently)
                        {
                            output = controller.DestroyObjects(objectVersions, cancellable, requestInfo);
                        }
                        else
                        {
                            output = controller.DeleteObjects(objectVersions, cancellable, requestInfo);
                        }
                        // Errors in the result and thrown errors go to the same trap. The error is
                        // handed out through the out parameter instead of aborting the other
                        // batches.
                        errorTrap.TrapError(output.Exception);
                    }
                    catch (Exception e)
                    {
                        errorTrap.TrapError(e);
                    }
                    List<ExtObjectInfo> outputCollection;
                    if (output != null && output.ObjectVersionData != null)
                    {
                        // Locations are filled in before conversion. A parent folder without a
                        // location throws here.
                        RepositoryConnectorHost.EnsureLocationsAreSet(context, output.ObjectVersionData);
                        // Failed items are trapped and left out, so extObjectInfos holds only the
                        // successful ones.
                        var successCases = output.ObjectVersionData.TrapErrors(errorTrap);
                        outputCollection = successCases.Select(item =>
                        {
                            return MappingHelper.ConvertUpdateInfoToExtObjectInfo(ctx, item, context, updateUnsetPermissions: true);
                        }).ToList();
                    }
                    else
                    {
                        outputCollection = new List<ExtObjectInfo>();
                    }

                    return outputCollection;
                });
            // Results come from an unordered scope, so their order need not follow objVers.
            extObjectInfos = extObjectInfo;
            error = errorTrap.Error;
        }

        public void UndeleteObjects(CallContext ctx, ObjVerCollection objVers, bool cancellable, out IEnumerable<ExtObjectInfo> extObjectInfos, out Exception error)
        {
            var errorTrap = new ErrorTrap();
            var extObjectInfo = Scope.ForObjectsBySystemUnordered(
                ctx,
                objVers,
                (ids, context) =>
                {
                    // As in DeleteObjects, a trapped error stops the remaining batches only when
                    // the call is cancellable.
                    if (errorTrap.HasError && cancellable)
                    {
                        // cancel execution to fulfill the given contract
                        return new List<ExtObjectInfo>();
                    }
                    var controller = context.AcquireObjectController();
					var objectVersions = ids.Select(t => t.ToIdentity()).ToList();
                    ObjectOperationResult output = null;

                    try
                    {
                        var requestInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                            .SetObjectInfoRequest(RequestPartUsage.Required)
                            .SetPermissionsRequest(RequestPartUsage.Required)
                            .SetPropertiesRequest(RequestPartUsage.Required);
                            output = controller.UndeleteObjects(objectVersions, cancellable, requestInfo);
                            errorTrap.TrapError(output.Exception);
                    }
                    catch (Exception e)
                    {
                        errorTrap.TrapError(e);
                    }

                    List<ExtObjectInfo> outputCollection;
                    if (output != null && output.ObjectVersionData != null)
                    {
                        RepositoryConnectorHost.EnsureLocationsAreSet(context, output.ObjectVersionData);
                        // Only successful undeletes are converted; failed items stay in the trap.
                        var successCases = output.ObjectVersionData.TrapErrors(errorTrap);
                        outputCollection = successCases.Select(item =>
                        {
                            return MappingHelper.ConvertUpdateInfoToExtObjectInfo(ctx, item, context, updateUnsetPermissions: true);
                        }).ToList();
                    }
                    else
                    {
                        outputCollection = new List<ExtObjectInfo>();
                    }

                    return outputCollection;
                });
            extObjectInfos = extObjectInfo;
            error = errorTrap.Error;
        }

		/// <summary>
		/// Renames an object with a new name. Only submits name, does not modify an object file version.
		/// </summary>
		/// <param name="ctx">Call context information.</param>
		/// <param name="objVer">Describes the object.</param>
		/// <param name="newName">New name for the object.</param>
		/// <returns>The updated version of the object.</returns>
		public ObjVer RenameObject(CallContext ctx, ObjVer objVer, string newName)
        {
            return this.Scope.ForObject(
                ctx,
                objVer,
                CyviRel.Common.Types.Acl.ObjectAccess.Write,
                context =>
                {
                    var controller = context.AcquireObjectController();
                    var identity = objVer.ToIdentity();
                    var extInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).
                                SetObjectInfoRequest(RequestPartUsage.Optional);
                    var data = controller.RenameObject(identity, newName, extInfo);
                    return ConnectorCallResult.ConstructFrom(context, identity, data.Identity);
                },
                (context, connectorCallResult) => connectorCallResult.CurrentObjVer
            );
        }

		/// <summary>
		/// Renames a file but does not rename the object.
		/// </summary>
		/// <param name="ctx">Call context information.</param>
		/// <param name="objectVersion">The object that contains the file.</param>
		/// <param name="fileVersion">The file to rename.</param>
		/// <param name="newName">New name for the file, without any extension.</param>
		/// <param name="newExtension">New extension for the file.</param>
		/// <returns>The resulting object version after the update.</returns>
		public ObjVer RenameFile(CallContext ctx, ObjVer objectVersion, FileVer fileVersion, string newName, string newExtension)
        {
            return this.Scope.ForObject(
                ctx,
                objectVersion,
                CyviRel.Common.Types.Acl.ObjectAccess.Write,
                context =>
                {
                    var controller = context.AcquireObjectController();
                    var objectV = objectVersion.ToIdentity();
                    var fileV = fileVersion.ToIdentity();
                    var extInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).
                                SetObjectInfoRequest(RequestPartUsage.Optional);

                    var data = controller.RenameFile(
                        objectV,
                        fileV,
                        newName,
                        newExtension,
                        extInfo);
                    return ConnectorCallResult.ConstructFrom(context, objectV, data.Identity);
                },
                (context, connectorCallResult) => connectorCallResult.CurrentObjVer
            );
        }

        public void VerifyObjectLock(CallContext ctx, ObjVerCollection objectVers)
        {
            Scope.ForObjectIdentifiersBySystemNoReturn(
                ctx,
                objectVers,
                CyviRel.Common.Types.Acl.ObjectAccess.Write,
                (ids, context) =>
                {
                    // A single object that is not checked out fails the whole batch with
                    // LockOverriddenException.
                    if (!context.AcquireObjectController().VerifyCheckedOut(ids.ToList()))
                    {
                        throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.LockOverriddenException();
                    }
                });
        }

        /// <summary>
        /// Locks all the given objects in the given list.
        /// </summary>
        /// <param name="objectVers">The identifiers of multiple objects.</param>
        /// <param name="cancellable">Whether or not this function can return only part of the objects processed (prematurely)</param>
        /// <param name="ctx">Call information.</param>
        /// <remarks>If the <paramref name="cancellable"/> is false, the system expects to process all the objects.</remarks>
        public void LockObjects(CallContext ctx, ObjVerCollection objectVers, bool cancellable, out ObjVerCollection affectedObjectVers, out Exception error)
        {
            var errorTrap = new ErrorTrap();
            var results = Scope.ForObjectsBySystemUnordered(
                ctx,
                objectVers,
                (ids, context) =>
                {
                    if (errorTrap.HasError && cancellable)
                    {
                        // cancel execution to fulfill the given contract
                        return new List<ObjVer>();
                    }
                    var controller = context.AcquireObjectController();
					var originalObjectVersions = ids.Select(t => t.ToIdentity());
                    IEnumerable<ObjectVersionIdentity> ovis = null;
                    try
                    {
                        var requestInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).SetObjectInfoRequest(RequestPartUsage.Required);
                        var output = controller.CheckOut(originalObjectVersions.ToList(), cancellable, requestInfo);
                        errorTrap.TrapError(output.Exception);
                        // Only successful check-outs count as affected; per-item errors go into
                        // the trap.
                        ovis = output.ObjectVersionData.TrapErrors(errorTrap).WhereSuccessful().Select(i => i.Result.Identity);
                    }
                    catch (Exception e)
                    {
                        // A thrown call marks no object of this batch as affected.
                        ovis = new List<ObjectVersionIdentity>();
                        errorTrap.TrapError(e);
                    }

                    return ovis.Select(t => t.ToObjVer(context)).ToList();
                });
            // The order follows the unordered scope, not objectVers.
            affectedObjectVers = new ObjVerCollection(results.ToList());
            error = errorTrap.Error;
        }

        /// <summary>
        /// Releases all the given objects in the given list.
        /// </summary>
        /// <param name="objectVers">The identifiers of multiple objects.</param>
        /// <param name="cancellable">Whether or not this function can return only part of the objects processed (prematurely)</param>
        /// <param name="ctx">Call information.</param>
        /// <remarks>If the <paramref name="cancellable"/> is false, the system expects to process all the objects.</remarks>
        public void ReleaseLockForObjects(CallContext ctx, ObjVerCollection objectVers, bool cancellable, out ObjVerCollection affectedObjectVers, out Exception error)
        {
            var errorTrap = new ErrorTrap();
            var results = Scope.ForObjectsBySystemUnordered(
                ctx,
                objectVers,
                (ids, context) =>
                {
                    if (errorTrap.HasError && cancellable)
                    {
                        // cancel execution to fulfill the given contract
                        return new List<ObjVer>();
                    }
                    var controller = context.AcquireObjectController();
					var originalObjectVersions = ids.Select(t => t.ToIdentity());
                    IEnumerable<ObjectVersionIdentity> ovis = null;
                    try
                    {
                        var requestInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).SetObjectInfoRequest(RequestPartUsage.Required);
                        var output = controller.CheckIn(originalObjectVersions.ToList(), cancellable, requestInfo);
                        errorTrap.TrapError(output.Exception);
                        // Only successful check-ins count as affected; per-item errors go into the
                        // trap.
                        ovis = output.ObjectVersionData.TrapErrors(errorTrap).WhereSuccessful().Select(i => i.Result.Identity);
                    }
                    catch (Exception e)
                    {
                        ovis = new List<ObjectVersionIdentity>();
                        errorTrap.TrapError(e);
                    }

                    return ovis.Select(t => t.ToObjVer(context)).ToList();
                });

            affectedObjectVers = new ObjVerCollection(results.ToList());
            error = errorTrap.Error;
        }

        /// <summary>
        /// Releases all the given objects in the given list, possibly undoing a check out that has not been committed to a file.
        /// </summary>
        /// <param name="objectVers">The identifiers of multiple objects.</param>
        /// <param name="cancellable">Whether or not this function can return only part of the objects processed (prematurely)</param>
        /// <param name="ctx">Call information.</param>
        /// <remarks>If the <paramref name="cancellable"/> is false, the system expects to process all the objects.</remarks>
        public void DiscardLockForObjects(CallContext ctx, ObjVerCollection objectVers, bool force, bool cancellable, out ObjVerCollection affectedObjectVers, out Exception error)
        {
            var errorTrap = new ErrorTrap();
            var results = Scope.ForObjectsBySystemUnordered(
                ctx,
                objectVers,
                (ids, context) =>
                {
                    if (errorTrap.HasError && cancellable)
                    {
                        // cancel execution to fulfill the given contract
                        return new List<ObjVer>();
                    }
                    var controller = context.AcquireObjectController();
                    var originalObjectVersions = ids.Select(t => t.ToIdentity());
                    IEnumerable<ObjectVersionIdentity> ovis = null;
                    // ObjectNotFound and FileObjectNotCheckedOut mean nothing was left to undo.
                    // They are not trapped and are reported as affected with the requested
                    // identity. Any other error fails the item.
                    var ignoredErrors = new HashSet<ErrorType> { ErrorType.ObjectNotFound, ErrorType.FileObjectNotCheckedOut };
                    try
                    {
                        var requestInfo = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties).SetObjectInfoRequest(RequestPartUsage.Required);
                        var output = controller.UndoCheckout(originalObjectVersions.ToList(), force, cancellable, requestInfo);
                        errorTrap.TrapError(output.Exception);
                        // If some error was raised which is not in the ignored list, regard it as a failed operation.
                        // If initially not found / not checked out, regard it as successful non-operation.
                        ovis = output.ObjectVersionData.TrapErrorsExcept(errorTrap, ignoredErrors).Where(i => i.Successful || ignoredErrors.Contains(i.Error.Type)).
                            Select(i => i.Successful ? i.Result.Identity : i.RequestedIdentity);
                    }
                    catch (Exception e)
                    {
                        ovis = new List<ObjectVersionIdentity>();
                        errorTrap.TrapError(e);
                    }

                    return ovis.Select(t => t.ToObjVer(context)).ToList();
                });
            affectedObjectVers = new ObjVerCollection(results.ToList());
            error = errorTrap.Error;
        }
		
		/// <summary>
		/// Get the relationships of an object version to objects in other repositories.
		/// </summary>
		/// <param name="ctx">Call information.</param>
		/// <param name="objver">Object version for which to retrieve the relationships for.</param>
		/// <returns>Relationship type and information pairs. Always empty.</returns>
		public List<System.Tuple<RelationshipType, ObjectVersionEx>> GetRelationshipsForObject(
            CallContext ctx,
            ObjVer objver,
            RelationshipType relationshipType)
        {
            return new List<System.Tuple<RelationshipType, ObjectVersionEx>>();
        }

        /// <summary>
        /// Gets all external view folders for the external connection registry.
        /// </summary>
        /// <returns>All of the external view folders for all of the enabled external connections.</returns>
        public ExternalViewCollection GetExternalViewFolders(CallContext ctx)
        {
            var externalViewFolderCollection = new ExternalViewCollection();
            //go through all the repository connections and get the external views
            foreach (var repositoryConnection in this.connectionHandles)
            {
                var repositoryConnectorDeclaration = repositoryConnection.Value.Value.Declaration;
                // Connections without a declaration, and disabled ones, get no view folder.
                if (repositoryConnectorDeclaration != null && repositoryConnectorDeclaration.Enabled == true)
                {
                    var connectorInfo = repositoryConnection.Value.Value.GetConnectionInfo();
                    var externalViewFolder = new ExternalView();
                    // Id is set first because the display name fallback below reads RepositoryName
                    // from it.
                    externalViewFolder.Id = new ExternalRepositoryID(repositoryConnection.Key, connectorInfo.RootFolderId);
                    externalViewFolder.IconId = connectorInfo.IconId;
                    externalViewFolder.DisplayName = repositoryConnectorDeclaration.DisplayName;
                    if (string.IsNullOrEmpty(externalViewFolder.DisplayName))
                    {
                        externalViewFolder.DisplayName = string.Format("{0}", externalViewFolder.RepositoryName);
                    }
                    externalViewFolder.ObjectData = null;
                    externalViewFolderCollection.Add(externalViewFolder);
                }
            }
            return externalViewFolderCollection;
        }

        /// <summary>
        /// Gets the contents of external view folders.
        /// </summary>
        /// <param name="ctx">Call from the Server.</param>
        /// <param name="requiredData">Required data to process the resulting folder data.</param>
        /// <param name="optionalData">Optional data to process the resulting folder data.</param>
        /// <param name="folderIds">The list of external multi-object-file identifiers.</param>
        /// <returns>
        /// List of <see cref="CyviRel.Common.Types.FolderData"/> items.
        /// Invalid identifiers should result in null entries at their corresponding indices in the output list.
        /// </returns>
        public IEnumerable<CyviRel.Common.Types.FolderData> GetExternalViewFolders(
            CallContext ctx,
            FolderDataRequestFlags requiredData,
            FolderDataRequestFlags optionalData,
            ExternalRepositoryIDCollection folderIds)
        {
            return Scope.ForFolderIdentifiersBySystem(
                ctx,
                folderIds,
                (ids, context) => {
                    context.AcquireFolderSource();

                    var objectRequest = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);
                    objectRequest.SetObjectInfoRequest(RequestPartUsage.Required);

                    var request = new HostFolderDataRequest(context.Declaration.Value);
                    request.SetFolderInfoRequest(RequestPartUsage.Required);
                    request.SetObjectDataRequest(RequestPartUsage.Required, objectRequest);

                    return FolderSourceHelper.GetFolderDataAndCheckAccess(ctx, ids.ToList(), request, context);
                },
                (results, context) => MappingHelper.ConvertToFolderData(ctx, results.Unwrap(r => r.Result), context));
        }

        /// <summary>
        /// Gets the configured indexes of the content indexers.
        /// </summary>
        public RepositoryIndexerOptionsCollection GetConfiguredIndexes()
        {
            return this.contentIndexers.GetConfiguredIndexes();
        }

        /// <summary>
        /// Checks whether there are more objects for file data indexing.
        /// </summary>
        public uint HasMoreObjectsForFiledataIX(IndexingRequest indexingRequest, uint threshold)
        {
            return this.contentIndexers.HasMoreObjectsForFiledataIX(indexingRequest, threshold);
        }

        /// <summary>
        /// Gets the next files for file data indexing.
        /// </summary>
        public IndexingResults<FileDataIndexingResult> GetNextFilesForFIX(IndexingRequest indexingRequest, uint count, bool includeFullSetOfFileIDs)
        {
            return this.contentIndexers.GetNextFilesForFiledataIX(indexingRequest, count, includeFullSetOfFileIDs);
        }

        /// <summary>
        /// Checks whether there are more objects for metadata indexing.
        /// </summary>
        public uint HasMoreObjectsForMetadataIX(IndexingRequest indexingRequest, ObjID lastObjectIDForMIX, uint threshold)
        {
            return this.contentIndexers.HasMoreObjectsForMetadataIX(indexingRequest, lastObjectIDForMIX, threshold);
        }

        /// <summary>
        /// Gets the next objects for metadata indexing.
        /// </summary>
        public IndexingResults<MetadataIndexingResult> GetNextObjectsForMIX(IndexingRequest indexingRequest, uint count, ObjID lastObjectIdForMetadataIndexing)
        {
            return this.contentIndexers.GetNextObjectsForMetadataIX(indexingRequest, count, lastObjectIdForMetadataIndexing);
        }

        /// <summary>
        /// Gets icons from the repository connections.
        /// </summary>
        /// <param name="ctx">Call information.</param>
        /// <param name="iconIdsWithRepositories">The icon identifiers together with their repositories.</param>
        /// <param name="png">Whether the icons are converted to PNG images.</param>
        /// <param name="size">The size of the PNG images.</param>
        /// <returns>The icons.</returns>
        public IEnumerable<RepositoryIconBytes> GetIcons(CallContext ctx, IEnumerable<ExternalRepositoryID> iconIdsWithRepositories, bool png, long size)
        {
            // Group the icon ids by repository.
            var iconIdsByRepository = new SortedDictionary<string, List<string>>();
            // Icon ids are grouped by repository so each connection is asked once.
            // SortedDictionary processes the repositories in name order. Duplicate ids within a
            // repository are kept.
            foreach (var iconIdWithRepository in iconIdsWithRepositories)
            {
                string repositoryName = iconIdWithRepository.RepositoryName;
                List<string> iconIds = null;
                if (iconIdsByRepository.TryGetValue(repositoryName, out iconIds))
                {
                    iconIds.Add(iconIdWithRepository.RepositoryItemId);
                }
                else
                {
                    iconIds = new List<string>();
                    iconIds.Add(iconIdWithRepository.RepositoryItemId);
                    iconIdsByRepository.Add(repositoryName, iconIds);
                }
            }

            var icons = new List<RepositoryIconBytes>();
            foreach (var repositoryIconIds in iconIdsByRepository)
            {
                RemoteHandle<IRepositoryConnection> connection = null;
                this.TryGetConnection(repositoryIconIds.Key, out connection);
                // An unknown repository throws, and the icons already gathered for other
                // repositories are discarded.
                if (connection == null)
                {
                    throw new ApplicationException(string.Format("The external repository \"{0}\" could not be found.", repositoryIconIds.Key));
                }
                icons.AddRange(this.GetIcons(ctx, repositoryIconIds.Key, connection.Value, repositoryIconIds.Value, png, size));
            }
            return icons;
        }

        private IEnumerable<RepositoryIconBytes> GetIcons(CallContext ctx, string connectionId, IRepositoryConnection connection, IEnumerable<string> iconIds, bool png, long size)
        {
            var icons = new List<RepositoryIconBytes>();
            var connectorInfo = connection.GetConnectionInfo();
            // This query is lazy and is enumerated both by Any and again when the list is built.
            var iconIdsToGetFromConnectorInstance = iconIds.Where(iconId => iconId != connectorInfo.IconId);

            // The connection icon is provided by the connection itself.
            if (iconIds.Any(iconId => iconId.Equals(connectorInfo.IconId)))
            {
                var connectionIcon = connection.GetConnectionIcon();
                if (connectionIcon != null)
                {
                    icons.Add(this.GetRepositoryIconBytes(connectionId, connectionIcon, png, size));
                }
            }

            // Other icons are provided by the connector instance.
            if (iconIdsToGetFromConnectorInstance.Any())
            {
                var instanceIcons = this.Scope.ForSystem<IList<RepositoryIconBytes>>(
                    ctx,
                    connectionId,
                    null,
                    DenyUserInteraction.No,
                    context =>
                    {
                        IEnumerable<RepositoryIcon> repositoryIcons = null;
                        // A failing resource provider is reported and yields no icons for this
                        // connection instead of failing the call. The null list becomes an empty
                        // one in GetRepositoryIconBytesCollection.
                        try
                        {
                            repositoryIcons = context.AcquireResourceProvider().GetIcons(iconIdsToGetFromConnectorInstance.ToList());
                        }
                        catch (Exception e)
                        {
                            ProviderErrorReporting.ReportError(connectionId, string.Format("Icons could not be retrieved.\n\n{0}", e.ToString()));
                        }
                        return this.GetRepositoryIconBytesCollection(connectionId, repositoryIcons, png, size);
                    });
                icons.AddRange(instanceIcons);
            }
            return icons;
        }

        /// <summary>
        /// Converts the icons into byte form and disposes them.
        /// </summary>
        public IList<RepositoryIconBytes> GetRepositoryIconBytesCollection(string externalRepositoryName, IEnumerable<RepositoryIcon> icons, bool png, long size)
        {
            IList<RepositoryIconBytes> byteformIcons = new List<RepositoryIconBytes>();
            if (icons != null)
            {
                // The list is materialized once so the same icon objects are converted and then
                // disposed. The finally disposes all of them even if one conversion throws.
                var iconList = icons.ToList();
                try
                {
                    iconList.ForEach(icon => byteformIcons.Add(this.GetRepositoryIconBytes(externalRepositoryName, icon, png, size)));
                }
                finally
                {
                    iconList.ForEach(icon => icon.Dispose());
                }
            }
            return byteformIcons;
        }

        /// <summary>
        /// Converts an icon into byte form, either as an icon or as a PNG image.
        /// </summary>
        public RepositoryIconBytes GetRepositoryIconBytes(string externalRepositoryName, RepositoryIcon icon, bool png, long size)
        {
            using (var iconStream = new MemoryStream())
            {
                icon.Icon.Save(iconStream);
                if (png)
                {
                    return new RepositoryIconBytes(externalRepositoryName, icon.IconId, this.GetIconAsPng(iconStream, (int)size));
                }
                return new RepositoryIconBytes(externalRepositoryName, icon.IconId, iconStream.ToArray());
            }
        }

        private byte[] GetIconAsPng(MemoryStream iconStream, int size)
        {
            // Sizes above 512 are rejected. Example: a size of 256 returns a 256 by 256 PNG.
            if (size > 512)
            {
                throw new ArgumentException(ErrorStrings.MaxIconSizeExceeded);
            }

            // Save left the position at the end of the stream, and the Icon constructor reads from
            // the current position.
            iconStream.Position = 0;
            // The Icon constructor picks the image in the icon closest to the requested size. It
            // is scaled only when that image is not exactly that size.
            using (var icon = new System.Drawing.Icon(iconStream, size, size))
            using (var bitmap = icon.ToBitmap())
            using (var pngStream = new MemoryStream())
            {
                if (icon.Width != size || icon.Height != size)
                {
                    // Scale the closest available icon to the requested size.
                    using (var scaledBitmap = new Bitmap(size, size))
                    using (var graphics = Graphics.FromImage(scaledBitmap))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = SmoothingMode.HighSpeed;
                        graphics.CompositingQuality = CompositingQuality.HighSpeed;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                        // Clearing to transparent keeps any area the drawn image does not cover
                        // transparent in the PNG.
                        graphics.FillRectangle(Brushes.Transparent, 0, 0, size, size);
                        graphics.DrawImage(bitmap, 0, 0, size, size);
                        scaledBitmap.Save(pngStream, ImageFormat.Png);
                    }
                }
                else
                {
                    bitmap.Save(pngStream, ImageFormat.Png);
                }
                return pngStream.ToArray();
            }
        }

        /// <summary>
        /// Gets the root folder of a repository connection.
        /// </summary>
        internal CyviRel.Extensibility.ExternalRepositories.FolderInfo GetRootFolder(CallContext ctx, string system)
        {
            return this.Scope.ForSystem(
                ctx,
                system,
                null,
                DenyUserInteraction.No,
                context =>
                {
                    context.AcquireFolderSource();
                    var rootFolderId = context.Connection.Value.GetConnectionInfo().RootFolderId;
                    var request = new HostFolderDataRequest(context.Declaration.Value).SetFolderInfoRequest(RequestPartUsage.Required);
                    // The root folder must come back as exactly one result, or Single throws.
                    return FolderSourceHelper.GetFolderDataAndCheckAccess(ctx, new[] { new FolderIdentity(rootFolderId) }, request, context)
                        .Unwrap(r => r.Result)
                        .Single()
                        .FolderInfo;
                });
        }

        internal CyviRel.Extensibility.ExternalRepositories.FolderContents GetFolderContents(CallContext ctx, string system, FolderIdentity folder, int limit)
        {
            return this.Scope.ForSystem(
                ctx,
                system,
                null,
                DenyUserInteraction.No,
                context => this.GetFolderContents(ctx, context, folder, limit));
        }

        internal CyviRel.Extensibility.ExternalRepositories.FolderContents GetFolderContentsForIndexing(CallContext ctx, string system, FolderIdentity folder)
        {
            // Runs with user interaction denied. The object request is passed on with no parts
            // set.
            return this.Scope.ForSystem(
                ctx,
                system,
                null,
                DenyUserInteraction.Yes,
                context =>
                {
                    var objectRequest = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties);
                    var folderRequest = new HostFolderDataRequest(context.Declaration.Value).SetObjectDataRequest(RequestPartUsage.Required, objectRequest);
                    var contentsRequest = new HostFolderContentsRequest(context.Declaration.Value);
                    return context.AcquireFolderSource().GetFolderContents(folder, contentsRequest, objectRequest, folderRequest);
                });
        }

        private CyviRel.Extensibility.ExternalRepositories.FolderContents GetFolderContents(CallContext ctx, RepositoryConnectorContext context, FolderIdentity folder, int limit)
        {
            var objectRequest = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                .SetObjectInfoRequest(RequestPartUsage.Required)
                .SetPropertiesRequest(RequestPartUsage.Optional)
                .SetPermissionsRequest(RequestPartUsage.Optional);
            var folderRequest = new HostFolderDataRequest(context.Declaration.Value)
                .SetFolderInfoRequest(RequestPartUsage.Required)
                .SetObjectDataRequest(RequestPartUsage.Required, objectRequest)
                .SetPermissionsRequest(RequestPartUsage.Optional);
            var contentsRequest = new HostFolderContentsRequest(context.Declaration.Value).SetResultLimit(limit);
            return FolderSourceHelper.GetFolderContentsAndCheckAccess(ctx, folder, contentsRequest, objectRequest, folderRequest, context);
        }

        internal List<Tuple<ObjectVersionExWithProperties, ObjectVersionData>> GetObjectInfosFromSingleProviderIfAvailable(
            CallContext ctx,
            List<ObjectVersionIdentity> externalIds,
            string system,
            RequestPartUsage permissionsUsage,
            RequestPartUsage indexInfoUsage)
        {
            return this.Scope.ForSystem(
                ctx,
                system,
                null,
                DenyUserInteraction.No,
                context =>
                {
                    var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                        .SetObjectInfoRequest(RequestPartUsage.Required)
                        .SetLocationRequest(RequestPartUsage.Required)
                        .SetPermissionsRequest(permissionsUsage)
                        .SetIndexingInfoRequest(indexInfoUsage);
                    var results = ObjectSourceHelper.GetObjectData(externalIds, request, context);
                    // Permissions go into the conversion only when they were requested as
                    // required.
                    return MappingHelper.ConvertExternalObjectsToObjectVersionExWithProperties(
                        ctx,
                        context,
                        results,
                        permissionsUsage == RequestPartUsage.Required,
                        MappingHelper.MissingMappings.Ignore).ToList();
                });
        }

        internal void NotifyIndexers(IndexInfo indexInfo, IndexerEventType eventType)
        {
            this.ServerVaultDataAccess.NotifyIndexers(indexInfo, eventType);
        }

        internal void NotifyObjectsChangedInRepository(List<ObjID> changedIdentities)
        {
            this.ServerVaultDataAccess.NotifyObjectChangedInRepository(changedIdentities);
        }

        internal SearchResultsItemCollection SearchForObjectsById(CallInformation callInformation, IEnumerable<ObjID> objects)
        {
            return this.ServerVaultDataAccess.SearchForObjectsById(callInformation, objects);
        }

        internal string GetVaultGuid()
        {
            return this.ServerVaultDataAccess.Vault.GetGUID();
        }

        /// <summary>
        /// Verifies the visibility of object versions in a single repository connection, including the access rights when ACLs are enforced.
        /// </summary>
        private IEnumerable<VersionVisibilityCheckResponse> VerifyVersionVisibilityFromSingleProvider(
            CallContext ctx,
            VersionVisibilityCheckContext checkContext,
            IReadOnlyCollection<ObjectVersionIdentity> externalIds,
            RepositoryConnectorContext connectorContext)
        {
            // Searches skip the connector's visibility check unless the declaration enforces it.
            // In that case every requested id is reported visible and no ACL is checked. Every
            // other check context always asks the connector.
            if (connectorContext.Declaration.Value.SearchIndexOptions.EnforceVersionVisibilityToUserInSearches ||
                checkContext != VersionVisibilityCheckContext.Search)
            {
                var visibilityResults = connectorContext.Session.GetVersionVisibilityToUser(externalIds.ToList()).ToList();
                // ACLs are applied on top of the connector's visibility answer only when the
                // declaration enforces them. Otherwise the connector's answer stands as it is.
                if (connectorContext.Declaration.Value.AclOptions.EnforceAcls)
                {
                    var request = new HostObjectVersionDataRequest(connectorContext.Declaration.Value, connectorContext.MappedDeclaration.Types, connectorContext.MappedDeclaration.Properties)
                        .SetPermissionsRequest(RequestPartUsage.Required);
                    // Deleted status comes from the object info, so object info is requested only
                    // when deleted objects must be filtered out for this user.
                    if (!ctx.CallInformation.UserCanSeeDeletedObjects)
                    {
                        request.SetObjectInfoRequest(RequestPartUsage.Required);
                    }

                    // If the request carries no data, read access is decided once for the whole
                    // batch against the connection's fixed named ACL. A denial turns every result
                    // into not visible, including ones the connector had already hidden.
                    if (request.HasRequestedData)
                    {
                        var visibleVersions = visibilityResults
                            .Where(result => result.Visible)
                            .Select(item => item.LatestVisibleVersionIdentity)
                            .ToList();
                        // Only the visible versions are fetched, using the latest visible identity
                        // the connector reported rather than the identity originally requested.
                        var visibleObjects = ObjectSourceHelper.GetObjectData(visibleVersions, request, connectorContext)
                            .Where(objectResponse => objectResponse.Successful);

                        IEnumerable<ObjectVersionDataResponse> checkedObjects = null;
                        if (ctx.CallInformation.UserCanSeeDeletedObjects)
                        {
                            checkedObjects = visibleObjects;
                        }
                        else
                        {
                            // GetIsDeleted needs the object info. A successful response without it
                            // stops the whole check instead of passing or failing the deleted
                            // filter on a guess.
                            if (visibleObjects.Where(o => o.Result.ObjectVersionInfo == null).Any())
                            {
                                throw new NullReferenceException();
                            }
                            checkedObjects = visibleObjects.Where(o => !o.Result.ObjectVersionInfo.GetIsDeleted());
                        }

                        var accessByVersion = ContextScopeFactory.ResolveAccess(
                            ctx,
                            checkedObjects.Select(data => data.Result.Identity),
                            checkedObjects.Select(data => data.Result.Permissions),
                            CyviRel.Common.Types.Acl.ObjectAccess.Read,
                            connectorContext).ToDictionary(p => p.Item1, p => p.Item2);

                        var visibleIndices = visibilityResults
                            .Select((item, index) => new { Item = item, Index = index })
                            .Where(tuple => tuple.Item.Visible)
                            .Select(visibleTuple => visibleTuple.Index)
                            .ToList();

                        // visibleVersions was built by filtering visibilityResults on Visible in
                        // their original order, so position i here matches visibleIndices[i] in
                        // visibilityResults. Both lists must keep the same filter and order, or
                        // the wrong result gets replaced. Example: results [visible, hidden,
                        // visible] give visibleIndices [0, 2], so the second visible version (i =
                        // 1) writes back to index 2.
                        for (int i = 0; i < visibleVersions.Count; i++)
                        {
                            var version = visibleVersions[i];
                            var versionToCheck = version;
                            // accessByVersion is keyed by the identities the connector returned. A
                            // request for the latest version names no concrete version, so it is
                            // matched by type and id to the returned one. With zero or several
                            // matches the requested identity is kept, and it normally finds no
                            // entry below.
                            if (version.IsLatest)
                            {
                                // Resolve the latest version to the actual version returned by the connector.
                                string id = version.Id;
                                string type = version.Type;
                                var matchingVersions = visibleObjects
                                    .Select(r => r.Result.Identity)
                                    .Where(v => v.Type == type && v.Id == id);
                                if (matchingVersions.Count() == 1)
                                {
                                    versionToCheck = matchingVersions.Single();
                                }
                            }

                            // A version missing from accessByVersion counts as not readable. That
                            // covers a failed data call, a version dropped as deleted, or a latest
                            // version that did not resolve. Such a version is replaced with a
                            // not-visible response for the requested identity.
                            bool hasAccess = false;
                            if (!accessByVersion.TryGetValue(versionToCheck, out hasAccess))
                            {
                                hasAccess = false;
                            }
                            if (!hasAccess)
                            {
                                visibilityResults[visibleIndices[i]] = VersionVisibilityCheckResponse.CreateObjectNotVisible(version);
                            }
                        }
                    }
                    else if (!CheckPermissionsAgainstFixedPermissions(ctx, connectorContext, CyviRel.Common.Types.Acl.ObjectAccess.Read))
                    {
                        visibilityResults = visibilityResults
                            .Select(response => VersionVisibilityCheckResponse.CreateObjectNotVisible(response.RequestedIdentity))
                            .ToList();
                    }
                }

                // This method is an iterator. The connector calls and the exceptions above run
                // only when the caller enumerates, and they run again on each enumeration. The
                // callers here materialize it with ToList.
                foreach (var visibilityResult in visibilityResults)
                {
                    yield return visibilityResult;
                }
            }
            else
            {
                foreach (var externalId in externalIds)
                {
                    yield return VersionVisibilityCheckResponse.CreateVisible(externalId);
                }
            }
        }

        internal IEnumerable<MappedObjectInfoAndProperties> GetObjectInfoAndPropertiesFromSingleProviderIfAvailable(
            CallContext ctx,
            MissingValues missingValues,
            string externalRepository,
            List<ObjectVersionIdentity> externalIds,
            RequestPartUsage permissionUsage,
            RequestPartUsage indexingInfoUsage)
        {
            return this.Scope.ForObjects(
                ctx,
                externalRepository,
                externalIds,
                CyviRel.Common.Types.Acl.ObjectAccess.None,
                LocationRequired.Yes,
                (ids, context) => this.GetObjectInfoAndPropertiesWithPermissionsFromSingleProvider(
                    ids.ToList(),
                    new List<string>(),
                    RequestPartUsage.Optional,
                    permissionUsage,
                    indexingInfoUsage,
                    context).ToList(),
                (result, context) => MappingHelper.MapObjectDataToCyviRel(
                    ctx,
                    context,
                    result.Select(r =>
                    {
                        // Objects that were not found are skipped when missing values are ignored.
                        if (!r.Successful && missingValues == MissingValues.Ignore && r.Error.Type == ErrorType.ObjectNotFound)
                        {
                            return null;
                        }
                        return r;
                    }).Where(r => r != null),
                    permissionUsage == RequestPartUsage.Required,
                    MappingHelper.MissingMappings.Ignore));
        }

        private IEnumerable<ObjectVersionDataResponse> GetObjectInfoAndPropertiesFromSingleProvider(
            List<ObjectVersionIdentity> externalIds,
            IEnumerable<int> propertyIds,
            RequestPartUsage locationUsage,
            RepositoryConnectorContext context,
            CallContext ctx)
        {
            var objectTypes = new HashSet<string>();
            foreach (var externalId in externalIds)
            {
                objectTypes.Add(externalId.Type);
            }

            // This is a set, so a property shared by several object types in the batch is
            // requested once. One request covers all types in the batch.
            var propertiesToGet = new HashSet<string>();
            foreach (var objectType in objectTypes)
            {
                MappedObjectTypeDeclaration mappedType = null;
                // The exact type name is tried first, then the "*" entry as a mapping for any
                // type. A type matched by neither contributes no properties.
                if (context.MappedDeclaration.ObjectTypeNameMap.TryGetValue(objectType, out mappedType) ||
                    context.MappedDeclaration.ObjectTypeNameMap.TryGetValue("*", out mappedType))
                {
                    // Null or empty propertyIds means every mapped external property of the type,
                    // and continue skips the per-id lookup below. Requested ids with no mapping
                    // for the type are dropped without error.
                    if (propertyIds == null || propertyIds.Count() == 0)
                    {
                        // No specific properties requested, get all of the mapped properties.
                        foreach (var mappedPropertyName in mappedType.ExtPropertyNameToPropertyDefId.Keys)
                        {
                            propertiesToGet.Add(mappedPropertyName);
                        }
                        continue;
                    }

                    foreach (var propertyId in propertyIds)
                    {
                        string extPropertyName = "";
                        if (mappedType.PropertyDefIdToExtPropertyName.TryGetValue(propertyId, out extPropertyName))
                        {
                            propertiesToGet.Add(extPropertyName);
                        }
                    }
                }
            }

            return this.GetObjectInfoAndPropertiesFromSingleProvider(externalIds, propertiesToGet.ToList(), locationUsage, context, ctx);
        }

        private IEnumerable<ObjectVersionDataResponse> GetObjectInfoAndPropertiesFromSingleProvider(
            List<ObjectVersionIdentity> externalIds,
            IEnumerable<string> propertiesToGet,
            RequestPartUsage locationUsage,
            RepositoryConnectorContext context,
            CallContext ctx)
        {
            // Visibility is checked first so hidden versions never reach the data call. They come
            // back as ObjectNotFound responses appended after the visible results, so the output
            // lists visible ids first rather than in the order of externalIds.
            var visibility = this.VerifyVersionVisibilityFromSingleProvider(ctx, VersionVisibilityCheckContext.Default, externalIds, context).ToList();

            // Versions that are not visible are reported as not found.
            var notVisible = visibility
                .Where(r => !r.Visible)
                .Select(r => new ObjectVersionDataResponse(
                    r.RequestedIdentity,
                    new CyviRel.Extensibility.ExternalRepositories.ErrorInfo(ErrorType.ObjectNotFound, new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException())));
            var visibleIds = visibility
                .Where(r => r.Visible)
                .Select(r => r.RequestedIdentity)
                .ToList();

            var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                .SetObjectInfoRequest(RequestPartUsage.Required)
                .SetPropertiesRequest(RequestPartUsage.Required, propertiesToGet)
                .SetLocationRequest(locationUsage);
            return ObjectSourceHelper.GetObjectData(visibleIds, request, context).Concat(notVisible);
        }

        private IEnumerable<ObjectVersionDataResponse> GetObjectInfoAndPropertiesWithPermissionsFromSingleProvider(
            List<ObjectVersionIdentity> externalIds,
            IEnumerable<string> propertiesToGet,
            RequestPartUsage locationUsage,
            RequestPartUsage permissionsUsage,
            RequestPartUsage indexingInfoUsage,
            RepositoryConnectorContext context)
        {
            var request = new HostObjectVersionDataRequest(context.Declaration.Value, context.MappedDeclaration.Types, context.MappedDeclaration.Properties)
                .SetObjectInfoRequest(RequestPartUsage.Required)
                .SetPropertiesRequest(RequestPartUsage.Required, propertiesToGet)
                .SetLocationRequest(locationUsage)
                .SetPermissionsRequest(permissionsUsage)
                .SetIndexingInfoRequest(indexingInfoUsage);
            return ObjectSourceHelper.GetObjectData(externalIds, request, context);
        }

        /// <summary>
        /// Sets the locations of the successfully returned objects that lack a location, based on their parent folders.
        /// </summary>
        internal static void EnsureLocationsAreSet(RepositoryConnectorContext context, IEnumerable<IResponse> responses)
        {
            // Only successful responses that have no location are collected. Updated responses
            // count only when no unavailability reason is set.
            var objectsWithoutLocation = responses
                .OfType<ObjectVersionDataResponse>()
                .WhereSuccessful()
                .Where(objData => !(objData is UpdatedObjectVersionDataResponse) ||
                    ((UpdatedObjectVersionDataResponse)objData).UnavailabilityReason == UnavailabilityReason.None)
                .Unwrap(r => r.Result)
                .Where(objData => objData.Location == null)
                .ToList();

            if (objectsWithoutLocation.Count > 0)
            {
                // Each parent folder is asked for once.
                var parentFolders = objectsWithoutLocation.Select(objData => objData.ObjectVersionInfo.ParentFolderId).Distinct();
                // Locations are keyed by the last folder on their path, which is the parent folder
                // itself. Two locations ending in the same folder make ToDictionary throw.
                var locationsByFolderId = context.AcquireFolderSource()
                    .GetFoldersAsLocations(parentFolders.ToList())
                    .ToDictionary(location => location.Path.Folders.Last().Id);
                foreach (var objectData in objectsWithoutLocation)
                {
                    // A parent folder the folder source returned no location for throws
                    // KeyNotFoundException.
                    objectData.Location = locationsByFolderId[objectData.ObjectVersionInfo.ParentFolderId.Id];
                }
            }
        }

        /// <summary>
        /// Gets a collection of termnames supported by a specific repository.
        /// </summary>
        /// <param name="callContext">Call information.</param>
        /// <param name="repositoryName">Repository name/ID.</param>
        /// <param name="baseTerm">Name of the term which defines the hierarchy of allowed terms / begin term.</param>
        /// <param name="flags">Relativeness of returned terms.</param>
        /// <returns>Collection of names of terms that are supported by the repository.</returns>
        public IEnumerable<CyviRel.Extensibility.Terminologies.Term> GetSupportedTerms(CallContext callContext, string repositoryName, string baseTerm, CyviRel.Extensibility.Terminologies.TermRelationFlags flags)
        {
            return this.Scope.ForSystem<List<CyviRel.Extensibility.Terminologies.Term>>(
                callContext,
                repositoryName,
                null,
                DenyUserInteraction.No,
                context =>
                {
                    var terms = new List<CyviRel.Extensibility.Terminologies.Term>();

                    // A null base term, or a connection without a terminology or thesaurus, gives
                    // an empty list rather than an error.
                    if (baseTerm == null)
                    {
                        return terms;
                    }

                    var terminology = context.Connection.Value.GetTerminology(null);
                    if (terminology == null)
                    {
                        return terms;
                    }

                    var thesaurus = terminology.Thesaurus;
                    if (thesaurus == null)
                    {
                        return terms;
                    }

                    terms = TerminologyProviderHosting.TermHelper.GetTerms(baseTerm, flags, thesaurus);

                    return terms;
                });
        }

        /// <summary>
        /// Tests the authentication for a repository.
        /// </summary>
        /// <param name="callContext">Call context information.</param>
        /// <param name="userId">The user's ID.</param>
        /// <param name="easut">What kind of special user the authentication is for.</param>
        /// <param name="target">The ID of the authentication target.</param>
        /// <param name="earData">What data was retrieved from the authentication.</param>
        public void TestAuthentication(
            CallContext callContext,
            int userId,
            ExtensionAuthenticationSpecialUserType easut,
            string target,
            ExtensionAuthenticationResponse earData)
        {
            // Null or invalid authentication data throws ArgumentException before any connection
            // is looked up.
            if ((earData != null) && (earData.HasValidAuthenticationData()))
            {
                RemoteHandle<IRepositoryConnection> repoConnection = null;
                this.TryGetConnection(target, out repoConnection);
                if (repoConnection == null)
                {
                    throw new ApplicationException(String.Format("The repository connection \"{0}\" could not be found.", target));
                }

                var earDataToCheck = new Dictionary<string, string>();
                // Only text-valued outputs are passed on to the connector. If a name repeats, the
                // last value wins.
                foreach (var nv in earData.Output.Where(nv => nv.Value.DataType == DataType.Text))
                {
                    earDataToCheck[nv.Name] = nv.Value.Value.Text;
                }

                var effUser = new EffectiveUser(easut, userId, EffectiveUser.ToAuthenticationReason(easut));
                var userInfo = new HostCyviRelUserInfo(
                    callContext.CallInformation.SpecialUserType.ToCyviRelUserType(),
                    callContext.CallInformation.UserID);

                var sessionInfo = new HostRepositorySessionInformation(
                    new CyviRel.Extensibility.Authentication.AuthenticationData(
                        earData.ConfigurationName,
                        new CyviRel.Extensibility.Authentication.AuthenticationProperties(earDataToCheck)),
                    effUser.AuthenticationReason,
                    new RepositoryConnectorAuthenticationRefreshCallback(target, ServerVaultDataAccess, effUser),
                    userInfo);

                // A session opened with the given data is the test itself, and a connection that
                // returns no session throws. The user name read from the session is stored with
                // the authentication data below.
                var session = repoConnection.Value.Open(sessionInfo);
                if (session == null)
                {
                    throw new InvalidOperationException(ErrorStrings.FailedToCreateSession);
                }

                var userReq = new HostUserDataRequest().SetUserInfo(RequestPartUsage.Required);
                var result = session.GetCurrentUserData(userReq);

                var userName = result.UserInfo.UserName;

                // Update the AuthenticationData also locally
                this.ServerVaultDataAccess.AddOrUpdateExtensionAuthentication(userId, easut, target, userName, earData);

                // if CALL was for indexing user then recreate other indexing for that particular connection
                if (easut == ExtensionAuthenticationSpecialUserType.IndexingUser)
                {
                    // For the indexing user the indexers are rebuilt with the new credentials, and
                    // the server is told that indexing options may have changed.
                    this.contentIndexers.CreateOrUpdateIndexersForConnection(target, repoConnection, this.ServerVaultDataAccess);
                    // Notify indexers about indexing options (format map etc change)
                    this.ServerVaultDataAccess.NotifyIndexingOptionsChange(CallContext.Background.CallInformation, target);
                }

                (session as IDisposable)?.Dispose();
            }
            else
            {
                throw new ArgumentException(ErrorStrings.NoAuthenticationData);
            }
        }


        /// <summary>
        /// Gets data about useful authentication targets.
        /// </summary>
        /// <param name="callContext">Call context information.</param>
        /// <returns>Authentication target information.</returns>
        public IEnumerable<ExtensionAuthenticationTarget> GetAuthenticationTargets(CallContext callContext)
        {
            var targets = new List<ExtensionAuthenticationTarget>();
            foreach (var repositoryConnection in this.connectionHandles)
            {
                var declaration = repositoryConnection.Value.Value.Declaration;
                if (declaration.Enabled)
                {
                    var externalAuthenticationTarget = new ExtensionAuthenticationTarget();
                    if (declaration.AuthenticationMode == Extensibility.ExternalRepositories.ExtensionAuthenticationMode.RepositorySpecificCredentials)
                    {
                        externalAuthenticationTarget.RequiresUserSpecificAuthentication = true;
                    }
                    else
                    {
                        externalAuthenticationTarget.RequiresUserSpecificAuthentication = false;
                    }
                    // Background callers always get the connector-user plugins, whatever the mode.
                    // Otherwise the mode picks the reason, and a mode matching neither branch
                    // leaves PluginInfos unset.
                    if (callContext.IsBackgroundUser())
                    {
                        externalAuthenticationTarget.PluginInfos = AuthenticationHelper.ConvertPluginInfos(repositoryConnection.Value.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.ConnectorUser));
                    }
                    else if (declaration.AuthenticationMode == Extensibility.ExternalRepositories.ExtensionAuthenticationMode.InteractiveIndexingAccount)
                    {
                        externalAuthenticationTarget.PluginInfos = AuthenticationHelper.ConvertPluginInfos(repositoryConnection.Value.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.IndexingUser));
                    }
                    else if (declaration.AuthenticationMode == Extensibility.ExternalRepositories.ExtensionAuthenticationMode.RepositorySpecificCredentials)
                    {
                        externalAuthenticationTarget.PluginInfos = AuthenticationHelper.ConvertPluginInfos(repositoryConnection.Value.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.UserAuthentication));
                    }

                    var connectorInfo = repositoryConnection.Value.Value.GetConnectionInfo();
                    externalAuthenticationTarget.DisplayName = declaration.DisplayName;
                    externalAuthenticationTarget.ID = repositoryConnection.Key;
                    externalAuthenticationTarget.IconID = connectorInfo.IconId;
                    targets.Add(externalAuthenticationTarget);
                }
            }
            return targets;
        }


        /// <summary>
        /// Logins with different credentials to the external system.
        /// </summary>
        /// <param name="callContext">Call context information.</param>
        /// <param name="target">The ID of the authentication target.</param>
        public void LoginAsDifferentUser(CallContext callContext, string target)
        {
            // The callback does no work; opening the scope with ExplicitLogin.Yes is the whole
            // operation.
            this.Scope.ForSystem(
                callContext,
                target,
                null,
                ExplicitLogin.Yes,
                DenyUserInteraction.No,
                _ => true);
        }


        /// <summary>
        /// Logins with the specified credentials to the external system.
        /// </summary>
        /// <param name="callContext">Call context information.</param>
        /// <param name="target">The ID of the authentication target.</param>
        /// <param name="earData">The credential information.</param>
        public void LoginWithExtensionAuthentication(
            CallContext callContext,
            string target,
            ExtensionAuthenticationResponse earData)
        {
            // The credentials are handed to the scope, and the callback does no work.
            this.Scope.ForSystem(
                callContext,
                target,
                earData,
                DenyUserInteraction.No,
                _ => true);
        }


        /// <summary>
        /// Logs out from the external system.
        /// </summary>
        /// <param name="callContext">Call context information.</param>
        /// <param name="target">The ID of the authentication target.</param>
        /// <param name="userId">The user's ID.</param>
        /// <param name="easut">What kind of special user the logout is for.</param>
        public void Logout(CallContext callContext, string target, int userId, ExtensionAuthenticationSpecialUserType easut)
        {
            RemoteHandle<IRepositoryConnection> repoConnection;
            this.TryGetConnection(target, out repoConnection);
            // Logout is allowed only for connections using repository-specific credentials.
            // repoConnection is null here when target is unknown.
            if (AuthenticationHelper.GetExtensionAuthenticationType(target, repoConnection) != Extensibility.ExternalRepositories.ExtensionAuthenticationMode.RepositorySpecificCredentials)
            {
                throw new InvalidOperationException(ErrorStrings.NoLoginWithoutUserSpecificAuthentication);
            }

            // The common, indexing and permissions special users are refused, each with its own
            // error.
            var calleeSpecialUserType = callContext.CallInformation.SpecialUserType;
            if (calleeSpecialUserType == ExtensionAuthenticationSpecialUserType.CommonUser)
            {
                throw new InvalidOperationException(ErrorStrings.NoLogoutAsCommonUser);
            }

            if (calleeSpecialUserType == ExtensionAuthenticationSpecialUserType.IndexingUser)
            {
                throw new InvalidOperationException(ErrorStrings.NoLogoutAsIndexerUser);
            }

            if (calleeSpecialUserType == ExtensionAuthenticationSpecialUserType.PermissionsUser)
            {
                throw new InvalidOperationException(ErrorStrings.NoLogoutAsPermissionsUser);
            }

            this.Scope.ForSystemByUserExistingOnly(callContext, target, context =>
            {
                // The detached context is disposed here instead of being left to the scope.
                var detachedContext = context.Detach();
                detachedContext.Dispose();
                return true; // no return value
            });
        }

        /// <summary>
        /// Checks if user is actually logged in.
        /// </summary>
        /// <param name="callContext">Information about the call.</param>
        /// <param name="target">Target repository ID, for the connection.</param>
        /// <returns>Whether thisuser is logged in. If false, calling <see cref="LoginWithExtensionAuthentication"/> for the user might succeed.</returns>
        public bool IsLoggedIn(CallContext callContext, string target)
        {
            try {
                // DenyUserInteraction.Yes means no login prompt. Any exception, not only an
                // authentication failure, reads as not logged in.
                return Scope.ForSystem(callContext, target, null, DenyUserInteraction.Yes, _ => true);
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Determines whether the given properties array can be retrieved locally.
        /// </summary>
        /// <param name="propertyIds">The list of property ids which need to be serviced.</param>
        /// <returns><c>false</c> when any external <see cref="GetObjectInfo"/> call needs to be created; <c>true</c> otherwise.</returns>
        private bool CanGetPropertiesLocally(IList<int> propertyIds)
        {
            // Only a list made up solely of RepositoryRootProperty ids can be served without the
            // connector. All is true for an empty list, so an empty list is served locally while
            // null goes to the connector.
            const int RepositoryRootProperty = 102;

            return propertyIds != null && propertyIds.All(id => id == RepositoryRootProperty);
        }


        /// <summary>
        /// Return repository IconID.
        /// </summary>
        /// <param name="connectionId">Connection-id to return IconID for.</param>
        private string GetIconId(string connectionId)
        {
            // Goes through GetConnection, so an unknown or unusable connection throws here.
            return GetConnection(connectionId).Value.GetConnectionInfo().IconId;
        }


        /// <summary>
        /// Exports the user groups from all connectors to the CyviRel server.
        /// </summary>
        /// <param name="ctx">Call context information.</param>
        public void UpdateGroups(CallContext ctx)
        {
            try
            {
                this.UpdateGroupsIfRunning(ctx);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is swallowed only when the host's own stop token was cancelled. A
                // cancellation from anywhere else is rethrown.
                if (this.StopToken.IsCancellationRequested)
                {
                    return; // ignore cancellation if it is called by the host's shut down as the import just does not continue
                }
                else
                {
                    throw; // cancellation is not from the host shut down
                }
            }
        }

        /// <summary>
        /// Retrieves additional information about a user by referring to the original identification method, its value and automatic association data keys.
        /// </summary>
        /// <param name="ctx">Call context information.</param>
        /// <param name="subject">Information about user's name, display etc.</param>
        /// <returns>Additional identification information about the subject as dictionary.</returns>
        public Dictionary<string, string> GetSubjectProperties(CallContext ctx, RepositoryAclSubject subject)
        {
            // For the indexing user, a known connection the background user cannot access returns
            // an empty dictionary without opening a session. An unknown connection goes on to the
            // scope below.
            if (ctx.SpecialUserType == ExtensionAuthenticationSpecialUserType.IndexingUser)
            {
                RemoteHandle<IRepositoryConnection> connection = null;
                if (this.TryGetConnection(subject.RepositoryName, out connection))
                {
                    if (!AuthenticationHelper.IsBackgroundUserAccessible(subject.RepositoryName, connection, this.ServerVaultDataAccess))
                    {
                        return new Dictionary<string, string>();
                    }
                }
            }

            return Scope.ForSystem(
                ctx,
                subject.RepositoryName,
                null,
                DenyUserInteraction.No,
                context =>
                {
                    var automaticKeys =
                        context.Declaration.Value.AssociationOptions.AssociationMethods.Where(method => method.Enabled)
                        .Select(method => method.Name).ToList();

                    var session = context.Session as IUserDataSource;

                    // No enabled association methods, or a session that is not a user data source,
                    // gives an empty result.
                    if (automaticKeys.Count == 0 || session == null)
                    {
                        return new Dictionary<string, string>();
                    }

                    SubjectAssociationPropertyCollection properties = null;
                    if (subject.RepositorySubjectType == CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.User)
                    {
                        var hostRequest = new HostUserDataRequest().SetAssociationProperties(RequestPartUsage.Required);
                        var userData = session.GetUserData(new[] { new UserIdentity(subject.RepositorySubjectId) }, hostRequest).FirstOrDefault();
                        properties = userData?.Result?.AssociationProperties;
                    }
                    else if (subject.RepositorySubjectType == CyviRel.Common.Types.Acl.AccessControlEntrySubjectType.UserGroup)
                    {
                        var hostRequest = new HostUserGroupDataRequest(context.Declaration.Value).SetAssociationProperties(RequestPartUsage.Required);
                        var userGroupData = session.GetUserGroupData(new[] { new UserGroupIdentity(subject.RepositorySubjectId) }, hostRequest).FirstOrDefault();

                        properties = userGroupData?.Result?.AssociationProperties;
                    }

                    if (properties == null)
                    {
                        return new Dictionary<string, string>();
                    }
                    // Only properties named after an enabled association method are returned. Two
                    // properties with the same name make ToDictionary throw.
                    return properties
                        .Where(prop => automaticKeys.Contains(prop.Name))
                        .ToDictionary(prop => prop.Name, prop => prop.Value);
                });
        }


        /// <summary>
        /// Exports the user groups from all connectors to the CyviRel server.
        /// </summary>
        /// <param name="ctx">Call context information.</param>
        private void UpdateGroupsIfRunning(CallContext ctx)
        {
            foreach (var repositoryConnection in this.connectionHandles)
            {
                //This will affect only to those repository connectors that have been enabled and are accessible for the background user
                if (repositoryConnection.Value.Value.Declaration.Enabled)
                {

                    string repositoryName = repositoryConnection.Key;
                    if (AuthenticationHelper.IsBackgroundUserAccessible(repositoryName, repositoryConnection.Value, this.ServerVaultDataAccess))
                    {
                        // Checked before each connection, so shutdown stops the export between
                        // connections, not within one.
                        this.StopToken.ThrowIfCancellationRequested();

                        // Test GroupReplication value from context
                        this.Scope.ForSystem(ctx, repositoryName, null, DenyUserInteraction.No, context =>
                        {
                            // Groups are exported only when replication is on and the session can
                            // serve user data. Otherwise the connection is skipped.
                            if (!context.Declaration.Value.AssociationOptions.GroupReplication)
                            {
                                return false;
                            }

                            var session = context.Session as IUserDataSource;
                            if (session == null)
                            {
                                // Not a user data source
                                return false;
                            }

                            var requestForAllUserGroups = new HostUserGroupDataRequest(context.Declaration.Value).
                                                                        SetUserGroupInfoRequest(RequestPartUsage.Required).
                                                                        SetUserGroupMembersRequest(RequestPartUsage.Required);
                            var response = session.GetAllUserGroupData(requestForAllUserGroups);
                            // This is lazy: each group is converted as UpdateGroups enumerates it.
                            var groups = response.Select(gd => this.GroupDataToRepositoryGroupInfo(context, gd));

                            ServerVaultDataAccess.UpdateGroups(ctx.CallInformation, repositoryName, groups);
                            return true;
                        });
                    }
                }
            }

        }

        private RepositoryUserGroup GroupDataToRepositoryGroupInfo(
            RepositoryConnectorContext context,
            UserGroupData groupData)
        {
            var result = new RepositoryUserGroup();
            result.RepositoryName = context.ConnectionId;
            result.RepositoryDisplayName = context.Declaration.Value.DisplayName;
            result.RepositoryGroupId = groupData.UserGroupInfo.Identity.Id;
            result.RepositoryGroupName = groupData.UserGroupInfo.Name;
            result.RepositoryGroupType = Common.Types.Acl.AccessControlEntrySubjectType.UserGroup;
            // Member groups are listed before member users.
            foreach (var subjectInfo in groupData.Members.Groups)
            {
                result.Members.Add(SubjectToRepositorySubject(context, subjectInfo));
            }

            foreach (var subjectInfo in groupData.Members.Users)
            {
                result.Members.Add(SubjectToRepositorySubject(context, subjectInfo));
            }
            return result;
        }

        private RepositoryAclSubject SubjectToRepositorySubject(RepositoryConnectorContext context, Subject subject)
        {
            // Any subject type other than User is mapped to UserGroup.
            return new RepositoryAclSubject()
            {
                RepositoryName = context.ConnectionId,
                RepositoryDisplayName = context.Declaration.Value.DisplayName,
                RepositorySubjectId = subject.Identity.Id,
                RepositorySubjectType = subject.SubjectType == Extensibility.ExternalRepositories.SubjectType.User ?
                        Common.Types.Acl.AccessControlEntrySubjectType.User : Common.Types.Acl.AccessControlEntrySubjectType.UserGroup,
                RepositorySubjectName = subject.Name,
            };
        }

        /// <summary>
        /// Causes cache updates to the given repository and objects within it.
        /// </summary>
        private void HandleObjectsChanged(object source, ObjectEventArgs args)
        {
            // Only removed objects are acted on; they are removed on the server by their original
            // versions.
            this.ServerVaultDataAccess.RemoveObjects(CallContext.Background.CallInformation, 
                args.RemovedObjects.Select(ro => ro.OriginalObjVer));
        }

        private void ReportConnectionConfigurationValidity(string connectionId, RemoteHandle<IRepositoryConnection> connection)
        {
            RepositoryConnectorDeclaration declaration = connection.Value.Declaration;
            // Association methods need the background user. A connection without such access only
            // gets a warning and is still used.
            if (!AuthenticationHelper.IsBackgroundUserAccessible(connectionId, connection, this.ServerVaultDataAccess))
            {
                if (declaration.AssociationOptions.AssociationMethods.Any(method => method.Enabled))
                {
                    ProviderErrorReporting.ReportWarning(declaration.DisplayName, "Using automatic user association methods requires the indexer user to be authenticated. Either authenticate the indexer user or disable the association methods for this connection.");
                }
            }
        }

        /// <summary>
        /// Creates the repository connections of a repository connector service and registers them in the host.
        /// </summary>
        /// <param name="adminVault">A vault to be used as a transaction vault when constructing the repository connections.</param>
        /// <param name="serviceHandle">Handle to the service.</param>
        public void CreateConnectionsFromService(CyviRelAPI.Vault adminVault, RemoteHandle<CyviRel.Extensibility.Applications.IService> serviceHandle)
        {
            // Services that are not repository connector services are skipped without touching any
            // state.
            var service = serviceHandle.Value as IRepositoryConnectorService;

            if (service == null)
            {
                return;
            }

            var connectionIDs = service.GetRepositoryConnectionIds(
                new ApplicationHosting.OperationContext { TransactionVault = adminVault },
                getAllConnectionIds: true);
            var connectionsForCurrentService = new Dictionary<string, RemoteHandle<IRepositoryConnection>>();
            foreach (var connectionId in connectionIDs)
            {
                try
                {
                    var vaultForConnection = adminVault;
                    // Outside unit tests each connection gets its own clone of the admin vault as
                    // its transaction vault. Under test all connections share adminVault.
                    if (UnitTestStatus.NotTesting)
                    {
                        vaultForConnection = new CyviRelAPI.VaultClass();
                        vaultForConnection.CloneFrom(adminVault);  // give each connector its own admin vault
                    }
                    var operationContext = new ApplicationHosting.OperationContext
                        { TransactionVault = vaultForConnection };
                    var connection = service.CreateRepositoryConnection(operationContext, connectionId).Wrap(serviceHandle.RemoteDomain);
                    // Connections that cannot open sessions are not registered and get no
                    // tracking, indexers or events. Their ids still go into the service cache
                    // below, so GetConnection reports them as unavailable rather than not found.
                    if (!connection.Value.CanOpenSessions)
                    {
                        continue;
                    }
                    // This only reports a warning; the connection is still registered.
                    this.ReportConnectionConfigurationValidity(connectionId, connection);

                    // Update tracker value
                    this.objectTracker.UpdateTrackingState(connectionId, connection);

                    // Create potential indexer
                    this.contentIndexers.CreateOrUpdateIndexersForConnection(
                        connectionId,
                        connection,
                        this.ServerVaultDataAccess);

                    // Bind events
                    this.Events(connectionId).ObjectsChanged += this.HandleObjectsChanged;

                    // Propagate list of valid connections
                    connectionsForCurrentService.Add(connectionId, connection);
                }
                catch (Exception e)
                {
                    // Clean up and report the failed connection.
                    this.CleanConnectionDependencies(connectionId);
                    // A failing connection is cleaned up and reported under the service name, and
                    // the loop goes on with the remaining ids.
                    ProviderErrorReporting.ReportError(serviceHandle.Value.Name, String.Format(ErrorStrings.NoExtRepConnectionMsg, connectionId, CrossDomainException.Format(e)));
                }
            }
            // Connections are registered only after all of them were built. TryAdd keeps an entry
            // already present under the same id, so a second service with a clashing id does not
            // replace the first. The service cache then lists every id the service reported,
            // including failed and skipped ones.
            foreach (var cfsConnection in connectionsForCurrentService)
            {
                this.connectionHandles.TryAdd(cfsConnection.Key, cfsConnection.Value);
            }

            // As a final step, update the id cache for the current service
            this.connectionIdsByService.AddOrUpdate(
                    service.Guid.ToString(),
                    connectionIDs.ToList(),
                    (key, oldValue) => connectionIDs.ToList());
        }

        private void CleanConnectionDependencies(string connectionId)
        {
            // Cleanup binding dependencies
            RemoteHandle<IRepositoryConnection> _ = null;
            this.connectionHandles.TryRemove(connectionId, out _);

            // Unsubscribe events
            this.Events(connectionId).ObjectsChanged -= this.HandleObjectsChanged;


            // Cleanup object tracker
            this.objectTracker.UpdateTrackingState(connectionId, null);

            // Update content indexer
            this.contentIndexers.CreateOrUpdateIndexersForConnection(connectionId, null, this.ServerVaultDataAccess);
        }

        /// <summary>
        /// Throws NotFoundException when no service lists the id. Throws AccessDeniedException when
        /// a service lists it but it is not registered or cannot open sessions. Only a usable
        /// connection is returned.
        /// </summary>
        public RemoteHandle<IRepositoryConnection> GetConnection(string connectionId)
        {
            // Validate that the requested connection exists
            RemoteHandle<IRepositoryConnection> result = null;

            this.TryGetConnection(connectionId, out result);

            var existsInLatestService = true;
            if (result == null)
            {
                existsInLatestService = false;
                // Any service listing the id counts, not only the service that created the
                // connection.
                foreach (var cacheValue in this.connectionIdsByService)
                {
                    if (cacheValue.Value.ToList().Where(c => c == connectionId).ToList().Count > 0)
                    {
                        existsInLatestService = true;
                    }
                }
            }
            if (!existsInLatestService)
            {
                throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException(string.Format(ErrorStrings.ConnectionNotFound, connectionId));
            }
            else if (result == null || !result.Value.CanOpenSessions)
            {
                // Guard against requesting and using a disabled connection.
                throw new AccessDeniedException(string.Format(ErrorStrings.ConnectionUnavailableOrDisabled, connectionId));
            }
            return result;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // After the first call, repeated calls do nothing.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.contentIndexers.Dispose();
                    this.events.Dispose();
                    this.stop.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Compares property values by their property definitions.
        /// </summary>
        private class PropertyDefEqualityComparer : IEqualityComparer<PropertyValue>
        {
            public bool Equals(PropertyValue x, PropertyValue y)
            {
                // Two values are equal when their property definitions match, whatever their
                // values. The hash follows the definition alone so it stays consistent with
                // Equals.
                return x.PropertyDef == y.PropertyDef;
            }

            public int GetHashCode(PropertyValue obj)
            {
                return obj.PropertyDef.GetHashCode();
            }
        }
    }
}
