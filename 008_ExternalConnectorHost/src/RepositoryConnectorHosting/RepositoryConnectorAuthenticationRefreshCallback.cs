namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    using CyviRel.Extensibility.Authentication;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CyviRel.Common.Types;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.ExternalRepositories.Exceptions;
    using CyviRel.ExternalConnectorHost.ApplicationHosting;
    using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

	/// <summary>
	/// Forward refresh calls from the extension to the server cache.
	/// </summary>
	internal class RepositoryConnectorAuthenticationRefreshCallback
		: System.MarshalByRefObject, IAuthenticationDataStore
	{
		/// <summary>
		/// Constructor for the authentication callback.
		/// </summary>
		/// <param name="system">The name of the extension connection.</param>
		/// <param name="dataAccess">The server access.</param>
		/// <param name="effectiveUser">The user associated with the extension connection.</param>
		public RepositoryConnectorAuthenticationRefreshCallback(string system, IServerVaultDataAccess dataAccess, EffectiveUser effectiveUser)
		{
			this.ExtensionName = system;
			this.ServerAccess = dataAccess;
			this.ExtensionUser = effectiveUser;
		}

		/// <summary>
		/// The name of the extension connection.
		/// </summary>
		private string ExtensionName { get; }

		/// <summary>
		/// The user associated with the extension connnection.
		/// </summary>
		private EffectiveUser ExtensionUser { get; }

		/// <summary>
		/// The server access.
		/// </summary>
		private IServerVaultDataAccess ServerAccess { get; }

		/// <summary>
		/// Updates the authentication data.
		/// </summary>
		/// <param name="data">The data to update with.</param>
		/// <param name="loginAccount">The login account.</param>
		public void UpdateAuthenticationData(Extensibility.Authentication.AuthenticationData data, string loginAccount)
		{
			// Convert to the correct response type.
			var er = new CyviRel.Common.Types.ExtensionAuthenticationResponse();
			// RetrieveAuthenticationData reads this value back as the authentication provider, so
			// the provider name and ConfigurationName must stay paired in both directions.
			er.ConfigurationName = data.AuthenticationProvider;
			foreach (var kvp in data.Data)
			{
				// Every value is stored as Text. RetrieveAuthenticationData keeps only Text
				// entries, so a value stored here under another data type would not come back.
				er.Output.Add(new CyviRel.Common.Types.NamedValue() { Name = kvp.Key, Value = CyviRel.Common.Types.TypedValue.Text(kvp.Value) });
			}

			// Forward the call to the host.
			this.ServerAccess.AddOrUpdateExtensionAuthentication(
				/* vaultUserId = */ ExtensionUser.UserId,
				/* vaultUserType = */ ExtensionUser.UserType,
				/* extensionName = */ ExtensionName,
				/* externalAccountId = */ loginAccount,
				/* externalData = */ er);
		}

		/// <summary>
		/// Retrieves the authentication data.
		/// </summary>
		/// <param name="plugins">The authentication plugins.</param>
		/// <returns>The authentication data.</returns>
		public Extensibility.Authentication.AuthenticationData RetrieveAuthenticationData(AuthenticationInfoCollection plugins)
		{
			// Convert to types supported by the server.
			var pis = AuthenticationHelper.ConvertPluginInfos(plugins);

			// Request the vault.
			bool denyUserInteraction = false;
			var authData = this.ServerAccess.GetExtensionAuthenticationFromCache(ExtensionUser.UserId, ExtensionUser.UserType, ExtensionName, pis, true, out denyUserInteraction);

			// Construct a response.
			Extensibility.Authentication.AuthenticationData result = null;
			// A null cache result means nothing is stored for this user and extension. The method
			// then returns null rather than empty authentication data.
			if (authData != null)
			{
				var dict = new Dictionary<string, string>();

				foreach (CyviRel.Common.Types.NamedValue nv in authData.Output
					// Filter out not string results.
					.Where(nv => nv.Value.DataType == CyviRel.Common.Types.DataType.Text))
				{
					// The indexer is used instead of Add, so a duplicate name keeps its last value
					// instead of throwing.
					dict[nv.Name] = nv.Value.Value.Text;
				}
				result = new Extensibility.Authentication.AuthenticationData(
					authenticationProvider: authData.ConfigurationName,
					data: new CyviRel.Extensibility.Authentication.AuthenticationProperties(dict));
			}

			// Return the response, if any.
			return result;
		}
	}
}
