using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Provides helper methods for requesting various object version data from a source.
	/// </summary>
	public static class ObjectSourceHelper
	{
		/// <summary>
		/// Is visible verification required for the results?
		/// </summary>
		private enum VerifyVisibilityBehaviour
		{
			DoNotVerify = 0,
			Verify,
		}

		/// <summary>
		/// Gets object data for the requested identities.
		/// </summary>
		internal static IEnumerable<ObjectVersionDataResponse> GetObjectData(
			IEnumerable<ObjectVersionIdentity> itemIds,
			HostObjectVersionDataRequest request,
			RepositoryConnectorContext context)
		{
			// A dedicated permissions context is used only when it is configured and the request
			// asks for permissions. Otherwise a single call on the main session returns
			// everything, without a visibility check.
			if (context.UseDedicatedContextForPermissions && request.PermissionsRequired)
			{
				return GetObjectDataAndPermissionsSeparately(itemIds, request, context);
			}

			return GetObjectData(itemIds, request, VerifyVisibilityBehaviour.DoNotVerify, context.Session);
		}

		/// <summary>
		/// Gets the object data and permissions separately.
		/// </summary>
		private static IEnumerable<ObjectVersionDataResponse> GetObjectDataAndPermissionsSeparately(
			IEnumerable<ObjectVersionIdentity> itemIds,
			HostObjectVersionDataRequest request,
			RepositoryConnectorContext context)
		{
			var requests = AuthorizationHelper.SeparatePermissionsRequest(request);
			var objectRequest = requests.Item1;
			var permissionsRequest = requests.Item2;

			// This is an iterator, so neither task starts until the caller begins enumerating.
			Task<List<ObjectVersionDataResponse>> objectData;
			Task<Dictionary<ObjectVersionIdentity, ObjectVersionDataResponse>> permissionsByIdentity;
			using (var permissionsContext = context.CreateContextForFetchingPermissions())
			{
				var itemIdsList = itemIds.ToReadOnlyList();

				// Start tasks for fetching object and permission data.
				objectData = Task.Run(() => GetObjectData(itemIds, objectRequest, VerifyVisibilityBehaviour.Verify, context.Session).ToList());
				// Keyed by requested identity so each object response can find its permissions. A
				// duplicate identity makes ToDictionary throw. Authentication failures of the
				// permissions context are reported as access denied.
				permissionsByIdentity = Task.Run(() => GetObjectData(itemIds, permissionsRequest, VerifyVisibilityBehaviour.DoNotVerify, permissionsContext.Session).ToDictionary(key => key.RequestedIdentity, value => value))
					.ConvertAuthenticationFailureToAccessDenied(ErrorStrings.AuthenticatingPermissionsContextFailed);

				// Wait for the tasks to finish.
				try
				{
					// Both tasks must finish inside the using block, because the permissions task
					// reads a session owned by permissionsContext.
					Task.WaitAll(objectData, permissionsByIdentity);
				}
				catch (AggregateException exception)
				{
					// If there's only one exception, forward that.
					if (exception.InnerExceptions.Count == 1)
					{
						// A single failure is rethrown as a plain ConnectorException, with the
						// error type parsed from the aggregate.
						throw new ConnectorException(AggregateConnectorException.ParseErrorType(exception), "", exception.InnerException);
					}

					throw new AggregateConnectorException(exception);
				}

				permissionsContext.Close();
			}

			// Process responses.
			foreach (var objectResponse in objectData.Result)
			{
				// Throws KeyNotFoundException if the permissions results lack this identity.
				var permissions = permissionsByIdentity.Result[objectResponse.RequestedIdentity];
				// An object error takes precedence. A permissions error is only reported when the
				// object request itself succeeded.
				var objectOrPermissionsError = objectResponse.Successful ? permissions.Error : objectResponse.Error;
				if (objectOrPermissionsError != null)
				{
					yield return new ObjectVersionDataResponse(objectResponse.RequestedIdentity, objectOrPermissionsError);
					continue;
				}

				// Merge the data into one.
				AuthorizationHelper.SetPermissions(request, objectResponse.Result, permissions.Result);
				yield return objectResponse;
			}
		}

		/// <summary>
		/// Gets the object data from the source.
		/// </summary>
		/// <returns>Mapping between the requested identity and the resulting data.</returns>
		private static IEnumerable<ObjectVersionDataResponse> GetObjectData(
			IEnumerable<ObjectVersionIdentity> itemIds,
			HostObjectVersionDataRequest request,
			VerifyVisibilityBehaviour visibilityRequirement,
			IRepositorySession session)
		{
			// Only the object-data path is not fully guarded by visibility handling.
			if (request.HasRequestedData)
			{
				foreach (var objectResult in session.GetObjectData(itemIds.ToReadOnlyList(), request))
				{
					yield return objectResult;
				}
			}
			else if (visibilityRequirement == VerifyVisibilityBehaviour.Verify)
			{
				// Used when no data is requested but visibility must be proven. The returned
				// identity is the latest visible version, which may differ from the requested one.
				foreach (var result in session.GetVersionVisibilityToUser(itemIds.ToReadOnlyList()))
				{
					// Note that visibility data is kind of first-class citizen in the object source, and it should return an empty set for non-existent items, instead of throwing.
					if (result.Visible)
					{
						yield return new ObjectVersionDataResponse(result.RequestedIdentity, new ObjectVersionData(result.LatestVisibleVersionIdentity));
					}
					else
					{
						yield return new ObjectVersionDataResponse(result.RequestedIdentity, ErrorType.AccessDenied);
					}
				}
			}
			else
			{
				// We already know the visibility exists and the last visible version is the requested version.
				foreach (var id in itemIds.Select(id => new ObjectVersionDataResponse(id, new ObjectVersionData(id))))
				{
					yield return id;
				}
			}
		}
	}
}
