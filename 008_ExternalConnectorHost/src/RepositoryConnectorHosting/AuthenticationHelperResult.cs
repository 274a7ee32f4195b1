/*
 * Carries what the authentication retry loop hands back: the handler's result, whether the
 * authentication response should be written to the cache, and that response.
 */
using CyviRel.Common.Types;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
	internal class AuthenticationHelperResult<TResult>
		where TResult : class
	{
		internal TResult Result { get; private set; }

		internal bool UpdateAuthenticationDataToCache { get; private set; }

		/// <summary>
		/// Null when the last attempt cleared the response before retrying.
		/// </summary>
		internal ExtensionAuthenticationResponse UpdatedResponse { get; private set; }

		internal AuthenticationHelperResult(
			TResult result,
			bool updateAuthenticationDataToCache,
			ExtensionAuthenticationResponse updatedResponse)
		{
			this.Result = result;
			this.UpdateAuthenticationDataToCache = updateAuthenticationDataToCache;
			this.UpdatedResponse = updatedResponse;
		}
	}
}
