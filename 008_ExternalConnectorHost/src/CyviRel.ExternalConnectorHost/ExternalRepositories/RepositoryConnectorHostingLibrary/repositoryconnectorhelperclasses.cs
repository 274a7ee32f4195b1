/*
 * Fetches folder contents or folder data from a connector's folder source. When the call needs
 * read access, it filters the results through access checks. If the context has a dedicated
 * permissions context and permissions are requested, each request is split into a data half and a
 * permissions half. The two halves are fetched in parallel from two folder sources and merged by
 * identity. If either parallel fetch fails, the failure is rethrown as a connector exception.
 * Results that come back with permissions the caller marked as ignored have those permissions
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public static class FolderSourceHelper
    {
        /// <summary>
        /// Checks read access to the requested folder itself first. Item-by-item filtering of the
        /// contents also needs AclOptions.EnforceAclsForFolderContents to be set. The ignore flags
        /// are read from the caller's requests before those requests may be replaced by prepared
        /// ones. This way the caller's original choice decides whether permissions are cleared
        /// afterwards.
        /// </summary>
        internal static FolderContents GetFolderContentsAndCheckAccess(CallContext ctx, FolderIdentity folderIdentity, HostFolderContentsRequest folderContentsRequest, HostObjectVersionDataRequest objectDataRequest, HostFolderDataRequest folderDataRequest, RepositoryConnectorContext context)
        {
            var accessNeedsChecking = ContextScopeFactory.NeedToEnsureAccess(ctx, CyviRel.Common.Types.Acl.ObjectAccess.Read, context);
            if (accessNeedsChecking)
            {
                ContextScopeFactory.EnsureFolderAccess(ctx, new FolderIdentity[] { folderIdentity }, CyviRel.Common.Types.Acl.ObjectAccess.Read, context);
            }

            var ignorePermissionsForObjects = objectDataRequest.Permissions.Usage == RequestPartUsage.Ignored;
            var ignorePermissionsForFolders = folderDataRequest.Permissions.Usage == RequestPartUsage.Ignored;

            // If access checking is not needed, or contents ACLs are not enforced, the contents
            // are returned exactly as the folder source produced them.
            var doAccessCheck = accessNeedsChecking && context.Declaration.Value.AclOptions.EnforceAclsForFolderContents;
            if (doAccessCheck)
            {
                objectDataRequest = AuthorizationHelper.PrepareForAccessCheck(ctx, objectDataRequest, context);
                folderDataRequest = AuthorizationHelper.PrepareForAccessCheck(ctx, folderDataRequest, context);
            }
            FolderContents contents;
            contents = GetFolderContents(folderIdentity, folderContentsRequest, objectDataRequest, folderDataRequest, context);
            if (doAccessCheck)
            {
                // The result is rebuilt from only the items that DoAccessCheck yields. Permissions
                // are nulled when the caller marked them ignored, so data fetched only for the
                // check is not handed back.
                var contentsAfterAccessCheck = new FolderContents();
                foreach (var version in AuthorizationHelper.DoAccessCheck(ctx, contents.Objects, context))
                {
                    if (ignorePermissionsForObjects)
                        version.Permissions = null;
                    contentsAfterAccessCheck.Objects.Add(version);
                }
                foreach (var folder in AuthorizationHelper.DoAccessCheck(ctx, contents.Folders, context))
                {
                    if(ignorePermissionsForFolders)
                        folder.Permissions = null;
                    contentsAfterAccessCheck.Folders.Add(folder);
                }
                contents = contentsAfterAccessCheck;
            }
            return contents;
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the result is enumerated, including the
        /// NeedToEnsureAccess call. Unlike the contents path, it does not call EnsureFolderAccess
        /// and does not consult EnforceAclsForFolderContents. Filtering depends only on
        /// NeedToEnsureAccess.
        /// </summary>
        internal static IEnumerable<FolderDataResponse> GetFolderDataAndCheckAccess(CallContext ctx, IEnumerable<FolderIdentity> itemIds, HostFolderDataRequest request, RepositoryConnectorContext context)
        {
            var permissionsIgnored = request.Permissions.Usage == RequestPartUsage.Ignored;
            var needToEnsureAccess = ContextScopeFactory.NeedToEnsureAccess(ctx, CyviRel.Common.Types.Acl.ObjectAccess.Read, context);
            if (needToEnsureAccess)
            {
                request = AuthorizationHelper.PrepareForAccessCheck(ctx, request, context);
            }
            IEnumerable<FolderDataResponse> responses;
            responses = GetFolderData(itemIds, request, context);
            if (needToEnsureAccess)
            {
                foreach (var response in AuthorizationHelper.DoAccessCheck(ctx, responses, context))
                {
                    // Only successful responses carry a Result, so failed ones are passed through
                    // untouched.
                    if (permissionsIgnored && response.Successful)
                    {
                        response.Result.Permissions = null;
                    }

                    yield return response;
                }
            }
            else
            {
                foreach (var response in responses)
                    yield return response;
            }
        }

        /// <summary>
        /// The split path is taken only when the context uses a dedicated permissions context and
        /// at least one of the two requests needs permissions. Otherwise a single call goes to the
        /// main folder source.
        /// </summary>
        private static FolderContents GetFolderContents(FolderIdentity folderIdentity, HostFolderContentsRequest folderContentsRequest, HostObjectVersionDataRequest objectDataRequest, HostFolderDataRequest folderDataRequest, RepositoryConnectorContext context)
        {
            if (context.UseDedicatedContextForPermissions)
            {
                // Do we need permissions.
                if (objectDataRequest.PermissionsRequired || folderDataRequest.PermissionsRequired)
                {
                    return GetFolderContentsAndPermissionsSeparately(folderIdentity, folderContentsRequest, objectDataRequest, folderDataRequest, context);
                }
            }

            return GetFolderContents(folderIdentity, folderContentsRequest, objectDataRequest, folderDataRequest, context.AcquireFolderSource());
        }

        private static IEnumerable<FolderDataResponse> GetFolderData(IEnumerable<FolderIdentity> itemIds, HostFolderDataRequest request, RepositoryConnectorContext context)
        {
            // Same choice as for contents, but with a single folder request. The single-source
            // path skips visibility verification.
            if (context.UseDedicatedContextForPermissions && request.PermissionsRequired)
            {
                return GetFolderDataAndPermissionsSeparately(itemIds, request, context);
            }

            return GetFolderData(itemIds, request, VerifyVisibilityBehaviour.DoNotVerify, context.AcquireFolderSource());
        }

        /// <summary>
        /// Runs the data half against the main folder source and the permissions half against a
        /// separate permissions context, both for the same folder. Each returned object or folder
        /// then gets its permissions copied from the matching permissions result. Items with no
        /// matching permissions result are dropped from the returned contents.
        /// </summary>
        private static FolderContents GetFolderContentsAndPermissionsSeparately(FolderIdentity folderIdentity, HostFolderContentsRequest folderContentsRequest, HostObjectVersionDataRequest objectDataRequest, HostFolderDataRequest folderDataRequest, RepositoryConnectorContext context)
        {
            // Split the object data request into other data and permissions.
            var objectDataRequestSplit = AuthorizationHelper.SeparatePermissionsRequest(objectDataRequest);
            HostObjectVersionDataRequest objectOtherDataRequest = objectDataRequestSplit.Item1;
            HostObjectVersionDataRequest objectPermissionsRequest = objectDataRequestSplit.Item2;

            // Split the folder data request into other data and permissions.
            var folderDataRequestSplit = AuthorizationHelper.SeparatePermissionsRequest(folderDataRequest);
            HostFolderDataRequest folderOtherDataRequest = folderDataRequestSplit.Item1;
            HostFolderDataRequest folderPermissionsRequest = folderDataRequestSplit.Item2;

            FolderContents contents;
            FolderContentsByIdentity permissionsByIdentity;
            // Open new permissions context
            using (var permissionsContext = context.CreateContextForFetchingPermissions())
            {
                // Get other data parts.
                var dataTask = Task.Run(() => GetFolderContents(folderIdentity, folderContentsRequest, objectOtherDataRequest, folderOtherDataRequest, context.AcquireFolderSource()));
                // Get permissions part.
                var permissionsTask = Task.Run(() => new FolderContentsByIdentity(GetFolderContents(folderIdentity, folderContentsRequest, objectPermissionsRequest, folderPermissionsRequest, permissionsContext.AcquireFolderSource()))).ConvertAuthenticationFailureToAccessDenied(ErrorStrings.AuthenticatingPermissionsContextFailed);
                // Task.WaitAll waits for both tasks even if one fails, and reports failures as an
                // AggregateException. One inner exception becomes a ConnectorException with the
                // parsed error type. Several inner exceptions are wrapped together in an
                // AggregateConnectorException.
                try
                {
                    Task.WaitAll(dataTask, permissionsTask);
                }
                catch(AggregateException ex)
                {
                    if (ex.InnerExceptions.Count == 1)
                    {
                        // It seems that none of the tasks ran completely - each has at most a single inner exception.
                        // Let's convert the inner task exception to a connector exception and re-throw it.
                        throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(CyviRel.Extensibility.ExternalRepositories.Exceptions.AggregateConnectorException.ParseErrorType(ex), "", ex.InnerException);
                    }
                    else
                    {
                        throw new AggregateConnectorException(ex);
                    }
                }

                // Both tasks have finished without error at this point, so reading Result neither
                // blocks nor throws. The permissions context is closed before the using block
                // disposes it.
                contents = dataTask.Result;
                permissionsByIdentity = permissionsTask.Result;
                permissionsContext.Close();
            }

            // Example: the data half lists three objects but the permissions half only has entries
            // for two of them. The third object is reported (if the debug option is on), recorded
            // here, and removed from the result below.
            var ignoredObjects = new HashSet<ObjectVersionIdentity>();
            foreach (var objVer in contents.Objects)
            {
                ObjectVersionData permissionsData;
                if (permissionsByIdentity.Objects.TryGetValue(objVer.Identity, out permissionsData))
                {
                    // The original combined request is passed in, not the split one, so
                    // SetPermissions sees what the caller actually asked for.
                    AuthorizationHelper.SetPermissions(objectDataRequest, objVer, permissionsData);
                }
                else
                {
                    if (context.Declaration.Value.DebugOptions.ReportMissingPermissionsWhenRetrievingFolderContents)
                    {
                        ProviderErrorReporting.ReportError(context.ConnectionId, string.Format(ErrorStrings.ObjectPermissionsMissingWhenFetchingFolderContents, objVer.Identity, folderIdentity));
                    }
                    ignoredObjects.Add(objVer.Identity);
                }
            }
            var ignoredFolders = new HashSet<FolderIdentity>();
            foreach (var folder in contents.Folders)
            {
                FolderData permissionsData;
                if (permissionsByIdentity.Folders.TryGetValue(folder.Identity, out permissionsData))
                {
                    AuthorizationHelper.SetPermissions(folderDataRequest, folder, permissionsData);
                }
                else
                {
                    if (context.Declaration.Value.DebugOptions.ReportMissingPermissionsWhenRetrievingFolderContents)
                    {
                        ProviderErrorReporting.ReportError(context.ConnectionId, string.Format(ErrorStrings.FolderPermissionsMissingWhenFetchingFolderContents, folder.Identity, folderIdentity));
                    }
                    ignoredFolders.Add(folder.Identity);
                }
            }
            // The contents are rebuilt only when something was dropped; otherwise the data-half
            // result is returned as is.
            if(ignoredObjects.Any() || ignoredFolders.Any())
            {
                // Ignore those objects & folders for which we couldn't find permissions
                var objects = contents.Objects.Where(o => !ignoredObjects.Contains(o.Identity));
                var folders = contents.Folders.Where(f => !ignoredFolders.Contains(f.Identity));
                contents = new FolderContents(objects, folders);
            }

            return contents;
        }

        /// <summary>
        /// An iterator that fetches the data half and the permissions half in parallel, then merges
        /// them per requested identity. Because results are yielded lazily, the parallel fetch
        /// starts on first enumeration.
        /// </summary>
        private static IEnumerable<FolderDataResponse> GetFolderDataAndPermissionsSeparately(IEnumerable<FolderIdentity> itemIds, HostFolderDataRequest request, RepositoryConnectorContext context)
        {
            var folderRequestSplit = AuthorizationHelper.SeparatePermissionsRequest(request);
            HostFolderDataRequest folderRequest = folderRequestSplit.Item1;
            HostFolderDataRequest permissionsRequest = folderRequestSplit.Item2;

            // Open new permissions context
            Dictionary<FolderIdentity, FolderDataResponse> permissionsByIdentity;
            List<FolderDataResponse> responses;
            using (var permissionsContext = context.CreateContextForFetchingPermissions())
            {
                var itemIdsList = itemIds.ToReadOnlyList();
                // The data half uses Verify, so even a request with nothing left after the split
                // still makes a minimal call that confirms the folder is visible. The permissions
                // half uses DoNotVerify.
                var dataTask = Task.Run(() => GetFolderData(itemIds, folderRequest, VerifyVisibilityBehaviour.Verify, context.AcquireFolderSource()).ToList());
                // The permissions responses are keyed by RequestedIdentity. A duplicate identity
                // in itemIds makes ToDictionary throw inside the task, and that surfaces through
                // the catch below.
                var permissionsTask = Task.Run(() => GetFolderData(itemIds, permissionsRequest, VerifyVisibilityBehaviour.DoNotVerify, permissionsContext.AcquireFolderSource()).ToDictionary(key => key.RequestedIdentity, value => value)).ConvertAuthenticationFailureToAccessDenied(ErrorStrings.AuthenticatingPermissionsContextFailed);
                try
                {
                    Task.WaitAll(dataTask, permissionsTask);
                }
                catch (AggregateException ex)
                {
                    if (ex.InnerExceptions.Count == 1)
                    {
                        // It seems that none of the tasks ran completely - each has at most a single inner exception.
                        // Let's convert the inner task exception to a connector exception and re-throw it.
                        throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(CyviRel.Extensibility.ExternalRepositories.Exceptions.AggregateConnectorException.ParseErrorType(ex), "", ex.InnerException);
                    }
                    else
                    {
                        throw new AggregateConnectorException(ex);
                    }
                }

                responses = dataTask.Result;
                permissionsByIdentity = permissionsTask.Result;
                permissionsContext.Close();
            }

            foreach (var dataResponse in responses)
            {
                // The indexer throws KeyNotFoundException if a data response's identity has no
                // permissions response.
                var permittedIdentity = permissionsByIdentity[dataResponse.RequestedIdentity];
                // A data failure takes precedence. If the data succeeded but the permissions
                // lookup failed, the permissions error is used instead. Example: data succeeded
                // and permissions returned an access error, so an error response is yielded for
                // that folder.
                var error = dataResponse.Successful ? permittedIdentity.Error : dataResponse.Error;
                if(error != null)
                {
                    yield return new FolderDataResponse(dataResponse.RequestedIdentity, error);
                }
                else
                {
                    // Permissions are merged into the successful data result in place, using the
                    // caller's original request.
                    AuthorizationHelper.SetPermissions(request, dataResponse.Result, permittedIdentity.Result);
                    yield return dataResponse;
                }
            }
        }

        /// <summary>
        /// Delegates straight to the given folder source, which may be either the main source or
        /// the permissions context's source.
        /// </summary>
        private static FolderContents GetFolderContents(FolderIdentity folderIdentity, HostFolderContentsRequest folderContentsRequest,
            HostObjectVersionDataRequest objectDataRequest, HostFolderDataRequest folderDataRequest,
            IFolderSource session)
        {
            return session.GetFolderContents(folderIdentity, folderContentsRequest, objectDataRequest, folderDataRequest);
        }

        /// <summary>
        /// There are three outcomes. A non-empty request is forwarded unchanged. An empty request
        /// with Verify is replaced by a minimal folder-info request. An empty request without
        /// Verify makes no call and yields one empty FolderData per id.
        /// </summary>
        private static IEnumerable<FolderDataResponse> GetFolderData(IEnumerable<FolderIdentity> itemIds, HostFolderDataRequest request, VerifyVisibilityBehaviour visibilityRequirement, IFolderSource session)
        {
            // itemIds is enumerated again on each call, so a lazy sequence passed in is
            // re-evaluated for each source.
            if(request.HasRequestedData)
            {
                foreach (var data in session.GetFolderData(itemIds.ToReadOnlyList(), request))
                    yield return data;
            }
            else if (visibilityRequirement == VerifyVisibilityBehaviour.Verify)
            {
                // The request was empty. We need to request at least something or we
                // may end up returning 'no error' even if the folder is not visible.
                request = HostFolderDataRequest.CreateEmpty(request, HostFolderDataRequest.ObjectDataRequestCopyBehaviour.CopyOriginalOmitData);
                request.SetFolderInfoRequest(RequestPartUsage.Required); // Just get the minimum.
                foreach (var data in session.GetFolderData(itemIds.ToReadOnlyList(), request))
                    yield return data;
            }
            else
            {
                // Return an empty response.
                foreach (var data in itemIds.Select(id => new FolderDataResponse(id, new FolderData(id))))
                    yield return data;
            }
        }

        /// <summary>
        /// Indexes a FolderContents by identity so permissions can be looked up per item. A
        /// duplicate identity among the objects or folders makes ToDictionary throw
        /// ArgumentException.
        /// </summary>
        class FolderContentsByIdentity
        {
            public Dictionary<ObjectVersionIdentity, ObjectVersionData> Objects { get; private set; }
            public Dictionary<FolderIdentity, FolderData> Folders { get; private set; }

            public FolderContentsByIdentity(FolderContents contents)
            {
                this.Objects = contents.Objects.ToDictionary(key => key.Identity, value => value);
                this.Folders = contents.Folders.ToDictionary(key => key.Identity, value => value);
            }
        }

        /// <summary>
        /// Controls whether an empty folder data request still contacts the source to confirm
        /// visibility. Only the data half of a split request uses Verify.
        /// </summary>
        private enum VerifyVisibilityBehaviour
        {
            DoNotVerify,
            Verify
        }
    }
}
