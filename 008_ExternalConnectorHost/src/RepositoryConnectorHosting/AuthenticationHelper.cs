using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.Exceptions;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionAuthenticationSpecialUserType = CyviRel.Common.Types.ExtensionAuthenticationSpecialUserType;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	/// <summary>
	/// Runs connector calls under the credentials of the effective user. That user may be the
	/// caller, a shared identity, the indexer or permission-retrieval user, or nobody for anonymous
	/// access.
	/// </summary>
	internal static class AuthenticationHelper
	{
		#region [Constants]

		/// <summary>
		/// Caps the handler attempts in ForUser. An attempt that is skipped because no usable
		/// authentication data exists still uses one up.
		/// </summary>
		private const int MaxRetryAttemptsInRow = 10;

		#endregion

		/// <summary>
		/// Detects if the Undefined User is accessible without user interaction.
		/// </summary>
		/// <param name="connectionId">Id of the connection instance</param>
		/// <param name="connectionHandle">Connection instance callable through cross domain calls</param>
		/// <returns>True if the Undefined User can access the interface without user interaction</returns>
		public static bool IsBackgroundUserAccessible(
		          string connectionId,
		          RemoteHandle<IRepositoryConnection> connectionHandle,
				  IServerVaultDataAccess serverVaultDataAccess)
		{
			// in the case of anonymous access no stored authentication is needed
			if (ExtensionAuthenticationMode.AnonymousAccess == connectionHandle.Value.Declaration.AuthenticationMode)
				return true;

			// Reached only for modes other than anonymous. Returns true only if the cache holds
			// valid data for the resolved effective user.
			return IsBackgroundUserSet(connectionId, connectionHandle, serverVaultDataAccess);
		}

		/// <summary>
		/// Background calls never prompt. With no valid cached data and no anonymous mode, the
		/// first attempt throws AuthenticationDeniedException. Null handler results are accepted as
		/// final.
		/// </summary>
		public static AuthenticationHelperResult<TResult> ForBackgroundUser<TResult>(
				string system,
			  RemoteHandle<IRepositoryConnection> connectionHandle,
			  IServerVaultDataAccess serverAccess,
			  OnError onError,
			  Func<RepositorySessionInformation, TResult> handler)
			  where TResult : class
		{
			bool forceAnonymousAuthentication;
			var effectiveUser = ResolveEffectiveUser(
				CallContext.Background,
				system,
				connectionHandle,
				out forceAnonymousAuthentication);

			// The cache read replaces the empty response passed here, unless anonymous
			// authentication is forced. In that case the handler runs with no authentication data.
			return ForUser(
				effectiveUser,
				CallContext.Background,
				system,
				new ExtensionAuthenticationResponse(),
				false,
				forceAnonymousAuthentication,
				ExplicitLogin.No,
				DenyUserInteraction.Yes,
				NullResult.Accept,
				onError,
				connectionHandle,
				serverAccess,
				handler);
		}

		/// <summary>
		/// Interactive variant. Null results and handler exceptions both lead to a fresh attempt
		/// with new authentication data. An exception on the last attempt is rethrown.
		/// </summary>
		public static AuthenticationHelperResult<TResult> ForUser<TResult>(
			EffectiveUser effectiveUser,
			CallContext ctx,
			string system,
			ExtensionAuthenticationResponse earData,
			bool forceDataAuthentication,
			bool forceAnonymousAuthentication,
			ExplicitLogin explicitLogin,
			DenyUserInteraction denyUserInteraction,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			IServerVaultDataAccess serverAccess,
			Func<RepositorySessionInformation, TResult> handler)
			where TResult : class
		{
			return ForUser(
				effectiveUser,
				ctx,
				system,
				earData,
				forceDataAuthentication,
				forceAnonymousAuthentication,
				explicitLogin,
				denyUserInteraction,
				NullResult.Retry,
				OnError.Retry,
				connectionHandle,
				serverAccess,
				handler);
		}

		/// <summary>
		/// Accept ends the loop on a successful null result. Retry drops the authentication data
		/// and tries again.
		/// </summary>
		private enum NullResult
		{
			Accept = 0,
			Retry = 1,
		}

		/// <summary>
		/// Throw rethrows at once, and Retry rethrows only on the last attempt. ReturnNull never
		/// rethrows: the failed attempt still leads to a fresh one unless a force flag ends the
		/// loop, and after the last attempt a null result is returned.
		/// </summary>
		public enum OnError
		{
			Throw = 0,
			Retry = 1,
			ReturnNull = 2,
		}

		private static AuthenticationHelperResult<TResult> ForUser<TResult>(
			EffectiveUser effectiveUser,
			CallContext ctx,
			string system,
			ExtensionAuthenticationResponse earData,
			bool forceDataAuthentication,
			bool forceAnonymousAuthentication,
			ExplicitLogin explicitLogin,
			DenyUserInteraction denyUserInteraction,
			NullResult nullResult,
			OnError onError,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			IServerVaultDataAccess serverAccess,
			Func<RepositorySessionInformation, TResult> handler)
			where TResult : class
		{
			// Under ReturnNull a swallowed error surfaces as a null result, so ReturnNull is only
			// valid together with NullResult.Accept. The public overload passes Retry for both and
			// never reaches this throw.
			if (onError == OnError.ReturnNull && nullResult != NullResult.Accept)
				throw new System.ArgumentException("onError");

			TResult result = default(TResult);
			bool updateAuthenticationDataToCache = false;
			earData = earData ?? new ExtensionAuthenticationResponse();

			PluginInfoCollection pluginInfos = null;
			DenyUserInteraction cachedDenyUserInteraction = DenyUserInteraction.No;
			// When neither flag is forced, the cache read assigns earData outright and any data
			// the caller passed in is discarded. When a flag is forced, the caller's data, or the
			// empty response, is used as is.
			if ((!forceDataAuthentication) &&
				(!forceAnonymousAuthentication))
			{
				// READ EXISTING AUTHENTICATION FROM CACHE
				GetConnectionInfoFromCache(ctx, connectionHandle, effectiveUser, system, out pluginInfos, out earData, out cachedDenyUserInteraction);
			}

			// A deny flag stored in the cache can only tighten the caller's setting, never relax
			// it.
			if (denyUserInteraction == DenyUserInteraction.Yes || cachedDenyUserInteraction == DenyUserInteraction.Yes)
			{
				denyUserInteraction = DenyUserInteraction.Yes;
			}

			// an explicit login always allows asking from the user
			if (explicitLogin == ExplicitLogin.Yes)
			{
				denyUserInteraction = DenyUserInteraction.No;
			}

			// authentication data from the user can be wrong so allow multiple attempts
			for (int i = 0; i < MaxRetryAttemptsInRow; ++i)
			{
				// Reset on every attempt. Only a handler exception sets it, and then the attempt
				// never counts as done.
				bool isUserInputOperationFailed = false;
				// GET ACCESS WITH CURRENT CREDENTIALS

				// get authentication from cache only once because the cached information might be wrong and ask from user.
				// after the initial visit sync with user's latest data
				// NOTE: AUTHENTICATION DATA CAN BE NULL ALSO IN THE CASE OF ANONYMOUS AUTHENTICATION
				if (earData == null || !earData.HasValidAuthenticationData())
				{
					// if anonymous authentication is used we do not want to ask the authentication from the user
					// same goes when authentication data is forced
					if (!forceAnonymousAuthentication &&
						!forceDataAuthentication)
					{
						// FAILED TO FIND EXISTING AUTHENTICATION, CREATE WITH USER INTERACTION
						if (denyUserInteraction == DenyUserInteraction.Yes)
							throw new AuthenticationDeniedException();

						DenyUserInteraction userInputDenyUserInteraction;
						// The prompt runs outside the handler's try block. Its exceptions, such as
						// SharedCredentialsMissingException for special users, leave ForUser
						// without a retry.
						earData = PerformAuthenticationFromUser(
							ctx,
							effectiveUser,
							system,
							connectionHandle,
							pluginInfos,
							explicitLogin,
							out userInputDenyUserInteraction);

						// This differs from the AuthenticationDeniedException above. That one
						// means prompting was not allowed; this one means the user declined during
						// the prompt.
						if (userInputDenyUserInteraction == DenyUserInteraction.Yes)
							throw new InteractiveAuthenticationDeniedException();

						// if the user authentication was successful then cache it
						updateAuthenticationDataToCache = true;
					}
				}

				// force that authentication data is used even if it wasn't in the cache
				if (forceDataAuthentication)
				{
					// Forced data is never read from the cache, so it is marked for writing back
					// even when the handler then fails.
					updateAuthenticationDataToCache = true;
				}

				// Use either interactive or cached or data given authentication. If connection has provided authentication data after authenticated user has used anonymous
				// authentication we cannot use the data because the repostory does not support actually user authentication at all. In other words how could one
				// user authentication if repository doesn't support it.
				AuthenticationData authData = null;
				// Only valid data outside anonymous mode reaches the connector. Otherwise, outside
				// anonymous mode, the attempt is skipped without calling the handler. With forced
				// but invalid data nothing refreshes it, so every attempt is skipped and a null
				// result is returned.
				if (earData != null && earData.HasValidAuthenticationData() && !forceAnonymousAuthentication)
				{
					// get all match fields from output
					var sendOutAuthFields = new Dictionary<string, string>();
					// Output fields of other data types are not passed to the connector.
					foreach(var item in earData.Output.Where(nv => nv.Value.DataType == DataType.Text))
					{
						// If a field name repeats, the last value wins.
						sendOutAuthFields[item.Name] = item.Value.Value.Text;
					}

					// convert plugin data to driver 
					authData = new AuthenticationData(
						earData.ConfigurationName,
						new AuthenticationProperties(sendOutAuthFields));
				}
				// retry only if anonymous authentication is not used.
				// if anonymous authentication is used the connection has provided its authentication data during authentication even
				// though user has asked to use anonymous authentication.
				else if(!forceAnonymousAuthentication)
				{
					// if null and anonymous access is used, continue anyway
					continue;
				}

				// A null authData means anonymous access. The user info comes from the call
				// context, not from the effective user, so the connector sees the real caller even
				// when shared or indexer credentials are used.
				var sessionInfo = new HostRepositorySessionInformation(
					authData,
					effectiveUser.AuthenticationReason,
					new RepositoryConnectorAuthenticationRefreshCallback(system, ctx.ServerAccess, effectiveUser),
					new HostCyviRelUserInfo(ctx.CallInformation.SpecialUserType.ToCyviRelUserType(), ctx.CallInformation.UserID));
				try
				{
					result = handler(sessionInfo);
				}
				catch (ConnectorException ex)
				{
					isUserInputOperationFailed = true;
					// if indexed access failed with invalid credentials then check if the user
					// authentication can be used instead
					if (CanRemoveInvalidCredentials(effectiveUser, ex))
					{
						// This only clears the cache entry. The local earData is cleared after the
						// catch unless a force flag ends the loop, so the next attempt prompts or,
						// with interaction denied, throws.
						RemoveInvalidCredentials(ctx, effectiveUser, system, connectionHandle);
					}

					// cleanup state
					result = default(TResult);

					// NOTE: at time the exception is not logged because we expect errors to happen in multiple first calls, atleast with
					// authentications that need user input. The error is logged in CyviRelServerApplication when the retry count is passed
					// and connector failed completely.
					if (onError == OnError.Throw)
						throw;

					// used rethrows because we do not know that will we try again with user-given authentication data
					if (onError == OnError.Retry && i + 1 >= MaxRetryAttemptsInRow)
						throw;
				}
				catch (Exception)
				{
					// Exceptions other than ConnectorException never clear cached credentials.
					isUserInputOperationFailed = true;
					// cleanup state
					result = default(TResult);

					// throw caught exception out only if onError policy wants so
					// otherwise the result is to be skipped
					// NOTE: at time the exception is not logged because we expect errors to happen in multiple first calls. The error is logged in CyviRelServerApplication
					// when the retry count is passed and connector failed completely.
					// note that because of state (result set to null) we do exit before rethrowing
					if (onError == OnError.Throw)
						throw;

					// used rethrows because we do not know that will we try again with user-given authentication data
					if (onError == OnError.Retry && i + 1 >= MaxRetryAttemptsInRow)
						throw;
				}
				// if handler was successful or null was accepted then we are done
				// but with one exception: if authentication is forced to use given data then
				// cached data shouldn't be used
				// Also, if we're forcing anonymous authentication then we want to do things once
				// anonymously; if we get a "null" result then we want to die, not retry
				if ((!isUserInputOperationFailed && (result != null || nullResult == NullResult.Accept))
					 || forceDataAuthentication || forceAnonymousAuthentication)
					break;

				// retry null with fresh authentication when retry policy is applied
				earData = null;
			}
			// When attempts run out, earData was cleared at the end of the last attempt.
			// UpdatedResponse can then be null even though UpdateAuthenticationDataToCache is set.
			return new AuthenticationHelperResult<TResult>(result, updateAuthenticationDataToCache, earData);
		}

		/// <summary>
		/// True only for a known effective user whose error reports invalid credentials and has no
		/// SharedCredentialsMissingException in its chain.
		/// </summary>
		public static bool CanRemoveInvalidCredentials(EffectiveUser effectiveUser, ConnectorException ex)
		{
			// no use case for cleaning cache if the credentials were not given for something
			if (effectiveUser == null)
				return false;

			// if exception is not about wrong credentials then do not clean cache
			if (!ex.AreCredentialsInvalid())
				return false;

			// no cache cleaning is done if shared credential missing is in the chain
			if (ex.HasExceptionOfType<SharedCredentialsMissingException>())
				return false;

			// otherwise the credentials are invalid and can be removed
			return true;
		}

		/// <summary>
		/// A null connectionHandle skips the declaration's opt-out check, and connectionId is then
		/// used as the display name in the report.
		/// </summary>
		public static void RemoveInvalidCredentials(CallContext ctx, EffectiveUser effectiveUser, string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle)
		{
			RemoteHandle<RepositoryConnectorDeclaration> declarationHandle = null;
			if (connectionHandle != null)
			{
				// The declaration is read through its own handle in the connection's remote
				// domain.
				declarationHandle = new RemoteHandle<RepositoryConnectorDeclaration>(connectionHandle.Value.Declaration, connectionHandle.RemoteDomain);
				// if credentials validation is disabled then extension does not validate invalid credentials
				if (!declarationHandle.Value.RemoveInvalidCredentials)
					return;
			}

			// by detecting that the cached credentials might be wrong the client will drop the credentials on client side
			ctx.ServerAccess.RemoveExtensionAuthentication(
				effectiveUser.UserId,
				effectiveUser.UserType,
				connectionId);

			// if invalid credentials are used with either common or index user, report errors
			if (effectiveUser.UserType.IsSpecialUser())
			{
				string displayName = connectionId;
				if (declarationHandle != null)
					displayName = declarationHandle.Value.DisplayName;

				// add validation error
				string vaultGuid = ctx.ServerAccess.Vault.GetGUID();
				// Special user types get a reported error that names the connection and the vault.
				// For ordinary users, removing the cache entry is the only effect.
				string message = string.Format(ErrorStrings.AuthenticationFailed, displayName, vaultGuid);
				ProviderErrorReporting.ReportError(displayName, message);
			}
		}

		/// <summary>
		/// Resolve effective user by using effective user rules. See also EXRA-39545.
		/// </summary>
		/// <param name="ctx">Current call context.</param>
		/// <param name="system">Connection id.</param>
		/// <param name="earData">External authentication response instance that might contain some data.</param>
		/// <param name="connectionHandle">Handle to the connection instance.</param>
		/// <param name="forceAnonymousAuthentication">Returns true if anonymous authentication must be forced.</param>
		/// <param name="forceDataAuthentication">Returns true if data authentication must be forced.</param>
		/// <returns>Effective user related to authentication.</returns>
		public static EffectiveUser ResolveEffectiveUser(
			CallContext ctx,
			string system,
			ExtensionAuthenticationResponse earData,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			out bool forceAnonymousAuthentication,
			out bool forceDataAuthentication)
		{
			// force that data authentication is used if it is given (but it might be overrided by anonymous authentication below)
			forceDataAuthentication = false;
			// Null means the caller gave no data. Data that is present but invalid is an error,
			// not a fallback to the cache.
			if (earData != null)
			{
				if (earData.HasValidAuthenticationData())
				{
					forceDataAuthentication = true;
				}
				else
				{
					throw new AuthenticationFailedException(ErrorStrings.AuthenticationDetailsInvalid);
				}
			}

			// effective user might need extension authentication or data sharing, anonymous is not possible
			var effectiveUser = ResolveEffectiveUser(ctx, system, connectionHandle, out forceAnonymousAuthentication);

			// if anonymous authentication is used then no authentication data should be used (though we do not want to report missing authentication data error)
			if (forceAnonymousAuthentication)
			{
				earData = null;
				// Anonymous mode overrides supplied data, and ForUser then runs without it.
				forceDataAuthentication = false;
			}
			return effectiveUser;
		}

		/// <summary>
		/// Resolve effective user by using effective user rules. See also EXRA-39545.
		/// </summary>
		/// <param name="ctx">Current call context.</param>
		/// <param name="connectionHandle">Connection instance callable through cross domain calls.</param>
		/// <param name="system">Repository connection id, used for error messages.</param>
		/// <param name="forceAnonymousAuthentication">Returns true if anonymous authentication must be forced.</param>
		/// <returns>Effective user related to authentication.</returns>
		public static EffectiveUser ResolveEffectiveUser(
			CallContext ctx,
			string system,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			out bool forceAnonymousAuthentication)
		{
			// Set only when the normal rules below run and the connection mode is AnonymousAccess.
			forceAnonymousAuthentication = false;
			// Throws InvalidOperationException for a null handle before any branch below runs.
			var authType = GetExtensionAuthenticationType(system, connectionHandle);

			// Effective caching identifier for cached authentication
			int identifierUserId = 0;
			// Cached authentication is basically either indexer user or shared authentication.
			ExtensionAuthenticationSpecialUserType authSpecialUserType =
				ExtensionAuthenticationSpecialUserType.NotDefined;

			// Used for checking whether the background user is resolved
			// by the normal authentication rules instead
			bool abortIndexUser = false;

			// Used to select the authentication reason of special users;
			// otherwise the reason is derived from the user type
			AuthenticationReason? authenticationReason = null;

			// 5.0 indexing user, interactive authentication does not support/accept indexer access
			if (ctx.IsBackgroundUser())
			{
				// This IndexingUser reason is kept even if the identity later falls back to the
				// normal rules.
				authenticationReason = AuthenticationReason.IndexingUser;

				AuthenticationInfoCollection supportedAuthentications = null;
				if (connectionHandle != null)
				{
					supportedAuthentications = 
						connectionHandle.GetSupportedAuthenticationsOrEmpty(authenticationReason.Value);
				}
				else
				{
					throw new InvalidOperationException(
						string.Format(ErrorStrings.InvalidConfigurationForRepository, system));
				}

				var pluginInfosCommon = AuthenticationHelper.ConvertPluginInfos(supportedAuthentications);
				bool denyUserInteraction;

				//
				// Cached indexer user authentication is checked here
				//
				ExtensionAuthenticationResponse cachedAuthentication = 
					ctx.ServerAccess.GetExtensionAuthenticationFromCache(
							int.MinValue,
							ExtensionAuthenticationSpecialUserType.IndexerUser,
							system,
							pluginInfosCommon,
							false,
							out denyUserInteraction);

				// Cached indexer credentials win whatever the connection's mode is.
				if (cachedAuthentication != null)
				{
					// use cached indexer user authentication
					identifierUserId = int.MinValue;
					// int.MinValue is the user id of every cache entry not tied to a real user:
					// indexer, permission-updating and shared entries.
					authSpecialUserType = ExtensionAuthenticationSpecialUserType.IndexerUser;
				}

				// if default indexer user is not to be used
				else if (authType != ExtensionAuthenticationMode.UserDefined)
				{
					// resolve by the normal authentication rules below
					abortIndexUser = true;
				}

				else
				{
					// indexer user
					identifierUserId = int.MinValue;
					// In UserDefined mode the indexer identity is chosen even without cached data.
					// Background calls then have no credentials until indexer credentials are
					// cached.
					authSpecialUserType = ExtensionAuthenticationSpecialUserType.IndexerUser;
				}
			}
			// Permission retrieval user (permission cache updating) always uses
			// cached data; the following identifiers are used to make sure
			// that cached data is used, and thus the authentication process
			// doesn't wait for user to enter credentials
			else if (ctx.IsPermissionRetrievalUser())
			{
				// always use shared authentication
				identifierUserId = int.MinValue;
				// This ignores the connection mode entirely. Its credentials can only come from
				// the cache, because prompting throws for any special user type.
				authSpecialUserType = ExtensionAuthenticationSpecialUserType.PermissionCacheUpdatingUser;
				authenticationReason = AuthenticationReason.PermissionCacheUpdatingUser;
			}

			//
			// Check authentication
			//
			if ((!ctx.IsPermissionRetrievalUser() &&
				 !ctx.IsBackgroundUser()) ||
				 abortIndexUser)
			{
				// just use undefined authentication from the user asking permissions
				if (authType == ExtensionAuthenticationMode.UserDefined)
				{
					// Per-user cache entry, keyed by the caller's id and type.
					identifierUserId = ctx.CallInformation.UserID;
					authSpecialUserType = ctx.CallInformation.SpecialUserType;
				}
				// use shared authentication instead of the user asking data
				else if (authType == ExtensionAuthenticationMode.SharedAuthentication)
				{
					// One shared entry serves all callers.
					identifierUserId = int.MinValue;
					authSpecialUserType = ExtensionAuthenticationSpecialUserType.SharedAuthentication;
				}
				// null results choose the normal user asking data
				else if (authType == ExtensionAuthenticationMode.AnonymousAccess)
				{
					// The caller's identity is kept, but ForUser neither reads the cache nor sends
					// credentials when anonymous is forced.
					identifierUserId = ctx.CallInformation.UserID;
					authSpecialUserType = ctx.CallInformation.SpecialUserType;

					// if user is normal user and the connection forces anonymous authentication
					// for non indexer users then we want to force anonymous authentication.
					forceAnonymousAuthentication = true;
				}
				else
				{
					// Any other mode value is rejected.
					throw new InvalidOperationException();
				}
			}

			// Normal cases for 4.2 and lower configurations
			if (authenticationReason == null)
			{
				// Reached for foreground callers only; the background and permission paths set the
				// reason above.
				authenticationReason = 
					EffectiveUser.ToAuthenticationReason(authSpecialUserType);
			}

			var effectiveUser = new EffectiveUser(
				authSpecialUserType,
				identifierUserId,
				authenticationReason.Value);

			return effectiveUser;
		}

		/// <summary>
		/// Get the actual extension authentication mode.
		/// </summary>
		/// <param name="system">System id, for error messages.</param>
		/// <param name="connectionHandle">Connection instance.</param>
		/// <returns>Authentication mode.</returns>
		public static ExtensionAuthenticationMode GetExtensionAuthenticationType(
			string system,
			RemoteHandle<IRepositoryConnection> connectionHandle)
		{
			if (connectionHandle == null)
			{
				throw new InvalidOperationException(
					string.Format(ErrorStrings.InvalidConfigurationForRepository, system));
			}
			return connectionHandle.Value.Declaration.AuthenticationMode;
		}

		/// <summary>
		/// Prompts only a NotDefined effective user that matches the caller. Every special user
		/// type throws SharedCredentialsMissingException, which CanRemoveInvalidCredentials
		/// excludes from cache clearing.
		/// </summary>
		private static ExtensionAuthenticationResponse PerformAuthenticationFromUser(
			CallContext ctx,
			EffectiveUser effectiveUser,
			string system,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			PluginInfoCollection pluginInfos,
			ExplicitLogin explicitLogin,
			out DenyUserInteraction denyUserInteraction)
		{
			var resultData = default(ExtensionAuthenticationResponse);
			// query user login infomation.
			// undefined user?
			// ask data from user
			if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.NotDefined)
			{
				// make sure only current user information is used
				// contract of 'effective user' is that it cannot define any external user
				if (effectiveUser.UserType != ctx.CallInformation.SpecialUserType || effectiveUser.UserId != ctx.CallInformation.UserID)
				{
					throw new InvalidOperationException(ErrorStrings.InvalidUser);
				}

				// not defined user is allowed only with user specific authentication connections.
				// in other cases effective user for authentication must be defined to indexer user or shared authentication user.
				if (connectionHandle == null)
				{
					throw new InvalidOperationException(string.Format(ErrorStrings.InvalidConfigurationForRepository, system));
				}

				// 4 - authentication plug-in can be a user-specific plug-in instance but the plugin usually connects to a common account.
				if (pluginInfos != null && pluginInfos.Count() > 0)
				{
					string connectorDescription = connectionHandle.Value.Declaration.DisplayName;
					// The prompt itself reports whether the user declined further interaction.
					resultData = ctx.GetAuthenticationData(system, connectorDescription, pluginInfos, explicitLogin, out denyUserInteraction);
				}
				else
				{
					throw new InvalidOperationException(string.Format(ErrorStrings.NoAuthenticationPlugin, system));
				}
			}
			else
			{	// if all authentications from cache are invalid then ask from user, 
				// if any authentications is invalid then indexing can no be done.
				// pre-defined credentials used can be wrong or
				if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.IndexerUser)
				{
					throw new SharedCredentialsMissingException(ErrorStrings.IndexerUserCredentialsNotValid);
				}
				else
				{
					throw new SharedCredentialsMissingException(ErrorStrings.CommonUserCredentialsNotValid);
				}
			}

			return resultData;
		}

		/// <summary>
		/// The provider name maps to AssemblyName, and every configuration value becomes a
		/// Text-typed named value.
		/// </summary>
		internal static PluginInfo ConvertPluginInfo(AuthenticationInfo plugin)
		{
			var result = new PluginInfo();
			result.IsDefault = plugin.IsDefault;
			result.Name = plugin.Name;
			result.AssemblyName = plugin.ProviderName;

			foreach (var item in plugin.Configuration)
			{
				result.Configuration.Add(new NamedValue
				{
					Name = item.Key,
					Value = new TypedValue(DataType.Text, item.Value)
				});
			}
			return result;
		}

		/// <summary>
		/// A null input yields an empty collection, never null.
		/// </summary>
		internal static PluginInfoCollection ConvertPluginInfos(AuthenticationInfoCollection plugins)
		{
			var result = new PluginInfoCollection();
			if (plugins != null)
			{
				foreach (var item in plugins)
				{
					result.Add(ConvertPluginInfo(item));
				}
			}
			return result;
		}

		/// <summary>
		/// Picks the supported plugins by the effective user's type and reads that user's cache
		/// entry. An empty plugin list throws instead of counting as a miss, and because this runs
		/// before ForUser's loop, the throw is not retried.
		/// </summary>
		private static void GetConnectionInfoFromCache(
			CallContext ctx,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			EffectiveUser effectiveUser,
			string connectionId,
			out PluginInfoCollection pluginInfosCommon,
			out ExtensionAuthenticationResponse earData,
			out DenyUserInteraction denyUserInteraction)
		{
			pluginInfosCommon = null;
			earData = null;
			denyUserInteraction = DenyUserInteraction.No;

			if (connectionHandle == null)
			{
				throw new InvalidOperationException(string.Format(ErrorStrings.InvalidConfigurationForRepository, connectionId));
			}

			AuthenticationInfoCollection supportedAuthentications = null;
			// User types outside these four throw NotImplementedException.
			if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.IndexerUser)
			{
				supportedAuthentications = connectionHandle.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.IndexingUser);
			}
			else if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.PermissionCacheUpdatingUser)
			{
				supportedAuthentications = connectionHandle.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.PermissionCacheUpdatingUser);
			}
			else if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.SharedAuthentication)
			{
				supportedAuthentications = connectionHandle.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.SharedAuthentication);
			}
			// null means undefinedUser
			else if (effectiveUser.UserType == ExtensionAuthenticationSpecialUserType.NotDefined)
			{
				// try cached answer for undefined user
				supportedAuthentications = connectionHandle.GetSupportedAuthenticationsOrEmpty(AuthenticationReason.Undefined);
			}
			else
			{
				// Invalid user type!
				throw new NotImplementedException(string.Format(ErrorStrings.AuthenticationForUserTypeNotImplemented, effectiveUser.UserType.ToString()));
			}

			pluginInfosCommon = ConvertPluginInfos(supportedAuthentications);

			// 4 - authentication plug-in can be a user-specific plug-in instance but the plugin usually
			// connects to a common account.
			// READ EXISTING AUTHENTICATION FROM CACHE
			if (pluginInfosCommon != null && pluginInfosCommon.Count() > 0)
			{
				bool denyUserInteractionBool;
				earData = ctx.ServerAccess.GetExtensionAuthenticationFromCache(
					effectiveUser.UserId,
					effectiveUser.UserType,
					connectionId,
					pluginInfosCommon,
					true,
					out denyUserInteractionBool);
				denyUserInteraction = denyUserInteractionBool ? DenyUserInteraction.Yes : DenyUserInteraction.No;
			}
			else
			{
				throw new Exception(string.Format(ErrorStrings.NoAuthPluginConfiguration, connectionId));
			}
		}

		/// <summary>
		/// Returns false on a cache miss, but throws for a null handle, an unsupported user type or
		/// a connection without authentication plugins.
		/// </summary>
		private static bool IsBackgroundUserSet(
			string system,
			RemoteHandle<IRepositoryConnection> connectionHandle,
			IServerVaultDataAccess serverAccess)
		{
			// resolve what the undefined user is allowed to do: authenticate or ask credentials or use anonymous access
			bool forceAnonymousAuthentication;
			var effectiveUser = ResolveEffectiveUser(
				CallContext.Background,
				system,
				connectionHandle,
				out forceAnonymousAuthentication);

			// read the cached authentication
			PluginInfoCollection pluginInfosCommon = null;
			ExtensionAuthenticationResponse earData = null;
			DenyUserInteraction denyUserInteraction;
			GetConnectionInfoFromCache(
				CallContext.Background,
				connectionHandle,
				effectiveUser,
				system,
				out pluginInfosCommon,
				out earData,
				out denyUserInteraction);

			if (earData == null || !earData.HasValidAuthenticationData())
			{
				// Cached authentication data was invalid.
				return false;
			}
			return true;
		}
	}
}
