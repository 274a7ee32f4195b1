// Added for the build: AuthorizationHelper, written from its callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CyviRel.Common.Types.Acl;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.Hosting.ExternalRepositories;

    /// <summary>
    /// Permission handling of connector requests: splits a request into its data part and its permissions part
    /// (when permissions are fetched in a dedicated context), merges the permissions back, and checks the
    /// user's read access to the returned objects and folders.
    /// </summary>
    internal static class AuthorizationHelper
    {
        /// <summary>The request without permissions (Item1) and a request for the permissions only (Item2).</summary>
        internal static Tuple<HostObjectVersionDataRequest, HostObjectVersionDataRequest> SeparatePermissionsRequest(HostObjectVersionDataRequest request)
        {
            // The data request keeps every part except permissions. The permissions request asks
            // for permissions alone, with the same usage, types and properties.
            var data = CopyObjectRequest(request, includePermissions: false);
            var permissions = new HostObjectVersionDataRequest(null, request.Types, request.Properties)
                .SetPermissionsRequest(request.Permissions.Usage);
            return Tuple.Create(data, permissions);
        }

        /// <summary>The request without permissions (Item1) and a request for the permissions only (Item2).</summary>
        internal static Tuple<HostFolderDataRequest, HostFolderDataRequest> SeparatePermissionsRequest(HostFolderDataRequest request)
        {
            // The folder data request keeps folder info and any object data part. The permissions
            // request carries only the permissions part.
            var data = new HostFolderDataRequest(null).SetFolderInfoRequest(request.FolderInfo.Usage);
            if (request.ObjectDataRequest != null)
                data.SetObjectDataRequest(request.ObjectData.Usage, request.ObjectDataRequest);
            var permissions = new HostFolderDataRequest(null).SetPermissionsRequest(request.Permissions.Usage);
            return Tuple.Create(data, permissions);
        }

        /// <summary>Puts the permissions fetched separately into the data, if the request asked for them.</summary>
        internal static void SetPermissions(HostObjectVersionDataRequest request, ObjectVersionData target, ObjectVersionData permissionsSource)
        {
            // A null target is ignored, and NotNeeded leaves the target as it is. A null source
            // clears the target's permissions.
            if (target != null && request.Permissions.Usage != RequestPartUsage.NotNeeded)
                target.Permissions = permissionsSource?.Permissions;
        }

        /// <summary>Puts the permissions fetched separately into the data, if the request asked for them.</summary>
        internal static void SetPermissions(HostFolderDataRequest request, FolderData target, FolderData permissionsSource)
        {
            if (target != null && request.Permissions.Usage != RequestPartUsage.NotNeeded)
                target.Permissions = permissionsSource?.Permissions;
        }

        /// <summary>A copy of the request that also asks for what the access check needs (permissions, and object info to see deletions).</summary>
        internal static HostObjectVersionDataRequest PrepareForAccessCheck(CallContext ctx, HostObjectVersionDataRequest request, RepositoryConnectorContext context)
        {
            // The request is copied, so the caller's request is never changed. Permissions become
            // Required whatever the original usage was.
            var result = CopyObjectRequest(request, includePermissions: true);
            result.SetPermissionsRequest(RequestPartUsage.Required);
            // Object info is needed so that DoAccessCheck can see deletions. It is added only for
            // users who may not see deleted objects and only when the request did not already ask
            // for it.
            if (!ctx.CallInformation.UserCanSeeDeletedObjects && result.ObjectVersionInfo.Usage == RequestPartUsage.NotNeeded)
                result.SetObjectInfoRequest(RequestPartUsage.Required);
            return result;
        }

        /// <summary>A copy of the request that also asks for the permissions.</summary>
        internal static HostFolderDataRequest PrepareForAccessCheck(CallContext ctx, HostFolderDataRequest request, RepositoryConnectorContext context)
        {
            var result = new HostFolderDataRequest(null).SetFolderInfoRequest(request.FolderInfo.Usage).SetPermissionsRequest(RequestPartUsage.Required);
            if (request.ObjectDataRequest != null)
                result.SetObjectDataRequest(request.ObjectData.Usage, request.ObjectDataRequest);
            return result;
        }

        /// <summary>The objects that the user may read (deleted ones only if the user may see deleted objects).</summary>
        internal static IEnumerable<ObjectVersionData> DoAccessCheck(CallContext ctx, IEnumerable<ObjectVersionData> objects, RepositoryConnectorContext context)
        {
            // Deleted objects are removed before the permission check. Objects without object info
            // are kept.
            var list = objects.Where(o => ctx.CallInformation.UserCanSeeDeletedObjects || o.ObjectVersionInfo == null || !o.ObjectVersionInfo.GetIsDeleted()).ToList();
            // Objects without permissions are checked against an empty collection rather than
            // skipped.
            var access = ContextScopeFactory.ProcessPermissions(ctx, list, list.Select(o => o.Permissions ?? new ObjectPermissionsCollection()), ObjectAccess.Read, false, context);
            // Item2 holds the read decision. Only the readable objects are returned, in the order
            // ProcessPermissions gives.
            return access.Where(a => a.Item2).Select(a => a.Item1).ToList();
        }

        /// <summary>The folders that the user may read.</summary>
        internal static IEnumerable<FolderData> DoAccessCheck(CallContext ctx, IEnumerable<FolderData> folders, RepositoryConnectorContext context)
        {
            var list = folders.ToList();
            var access = ContextScopeFactory.ProcessPermissions(ctx, list, list.Select(f => f.Permissions ?? new FolderPermissionsCollection()), ObjectAccess.Read, false, context);
            return access.Where(a => a.Item2).Select(a => a.Item1).ToList();
        }

        /// <summary>The responses, with those the user may not read turned into access-denied errors.</summary>
        internal static IEnumerable<FolderDataResponse> DoAccessCheck(CallContext ctx, IEnumerable<FolderDataResponse> responses, RepositoryConnectorContext context)
        {
            // This runs lazily, so the permission check happens on the first enumeration. The
            // output has the same count and order as the input. Failed responses pass unchanged,
            // and unreadable ones become AccessDenied errors under the same requested identity.
            var list = responses.ToList();
            var successful = list.Where(r => r.Successful).ToList();
            var readable = new HashSet<FolderDataResponse>(
                ContextScopeFactory.ProcessPermissions(ctx, successful, successful.Select(r => r.Result.Permissions ?? new FolderPermissionsCollection()), ObjectAccess.Read, false, context)
                    .Where(a => a.Item2).Select(a => a.Item1));
            foreach (var response in list)
            {
                if (!response.Successful || readable.Contains(response))
                    yield return response;
                else
                    yield return new FolderDataResponse(response.RequestedIdentity, new ErrorInfo(ErrorType.AccessDenied, "Access denied."));
            }
        }

        /// <summary>
        /// Copies the usage of each part but not the identity. Permissions are copied only when
        /// asked for.
        /// </summary>
        private static HostObjectVersionDataRequest CopyObjectRequest(HostObjectVersionDataRequest request, bool includePermissions)
        {
            var copy = new HostObjectVersionDataRequest(null, request.Types, request.Properties)
                .SetObjectInfoRequest(request.ObjectVersionInfo.Usage)
                .SetPropertiesRequest(request.PropertiesPart.Usage)
                .SetLocationRequest(request.Location.Usage)
                .SetIndexingInfoRequest(request.IndexingInfo.Usage);
            if (includePermissions)
                copy.SetPermissionsRequest(request.Permissions.Usage);
            return copy;
        }
    }
}
