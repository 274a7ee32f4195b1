/*
 * Collects the connections gathered by Authenticator.Connect and merges their vault lists.
 * AddResult files each connection as authenticated or anonymous. PopulateVaults must run after all
 * adds, because it rebuilds the GUID index and the vault list and picks ActiveResult. LogIn then
 * tries each connection that offers the vault until one succeeds, and makes that connection
 * active.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.API.Authentication
{
	public class CombinedAuthenticationResult
	{
		List<AuthenticationResult> authenticatedResults = new List<AuthenticationResult>();
		List<AuthenticationResult> anonymousResults = new List<AuthenticationResult>();
		List<CyviRelAPI.VaultOnServer> vaults = new List<CyviRelAPI.VaultOnServer>();
		/// <summary>
		/// Maps each upper-cased vault GUID to every (connection, vault) pair offering it,
		/// authenticated connections first; filled by PopulateVaults.
		/// </summary>
		Dictionary<string, List<KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>>> vaultsByGuid = new Dictionary<string, List<KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>>>();
		List<CyviRelAPI.VaultOnServer> authenticatedVaults = new List<CyviRelAPI.VaultOnServer>();
		List<CyviRelAPI.VaultOnServer> anonymousVaults = new List<CyviRelAPI.VaultOnServer>();

		public AuthenticationResult ActiveResult { get; protected set; }
		public CyviRelAPI.CyviRelServerApplication Application
		{
			get
			{
				return ActiveResult == null ? null : ActiveResult.Application;
			}
		}

		public void AddResult(AuthenticationResult result)
		{
			(result.ConnectionType == CyviRelAPI.MFServerConnection.MFServerConnectionAuthenticated ? authenticatedResults : anonymousResults).Add(result);
		}

		public void PopulateVaults()
		{
			this.vaultsByGuid.Clear();
			this.vaults.Clear();

			foreach (var result in this.Results)
			{
				foreach (var vault in result.Vaults)
				{
					// Upper-casing makes "abc" and "ABC" count as the same vault.
					var guid = vault.GUID.ToUpperInvariant();

					if (!this.vaultsByGuid.ContainsKey(guid))
					{
						this.vaultsByGuid[guid] = new List<KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>>();
					}

					this.vaultsByGuid[guid].Add(new KeyValuePair<AuthenticationResult, CyviRelAPI.VaultOnServer>(result, vault));
				}
			}

			foreach (var vault in this.vaultsByGuid)
			{
				// Keeps one vault object per GUID, taken from the first connection that offered
				// it.
				this.vaults.Add(vault.Value.First().Value);
			}

			if (this.Results.Count() > 0)
			{
				// Authenticated results come first in Results, so an authenticated connection is
				// preferred as the active one.
				ActiveResult = this.Results.First();
			}
		}

		public IEnumerable<AuthenticationResult> Results
		{
			get
			{
				// Authenticated results always come before anonymous ones, and Union drops a
				// result that was added twice.
				return authenticatedResults.Union(anonymousResults);
			}
		}

		public IEnumerable<CyviRelAPI.VaultOnServer> Vaults { get { return this.vaults; } }

		public bool Anonymous
		{
			get
			{
				// True when there are no results at all.
				return this.Results.All(r => r.ConnectionType != CyviRelAPI.MFServerConnection.MFServerConnectionAuthenticated);
			}
		}

		public CyviRelAPI.VaultOnServer GetVault(string guid)
		{
			// Throws KeyNotFoundException for a GUID that PopulateVaults did not see.
			return vaultsByGuid[guid.ToUpperInvariant()][0].Value;
		}

		public CyviRelAPI.Vault LogIn(string guid)
		{
			var exceptions = new List<Exception>();
			guid = guid.ToUpperInvariant();

			if (this.vaultsByGuid.ContainsKey(guid))
			{
				foreach (var vaultPair in vaultsByGuid[guid])
				{
					try
					{
						var vault = vaultPair.Value.LogInEx(false);
						this.ActiveResult = vaultPair.Key;
						return vault;
					}
					catch (Exception e)
					{
						exceptions.Add(e);
					}
				}
			}
			else
			{
				// An unknown GUID produces a localized vault-not-found message from the server's
				// resource manager.
				var rm = (CyviRelAPI.MFResourceManager)ComClass.Create(new Guid("BC385A01-2C55-57AE-88F3-77DDB82F1E6D"));
				var resource = rm.LoadResourceString(CyviRelAPI.__MIDL___MIDL_itf_CyviRelServer_0234_0020.MFBuiltInDomains.MFBuiltInDomainVault, CyviRelAPI.MFBuiltInStringResources.MFBuiltInStringResourceConnectionsTxtVaultNotFound);

				exceptions.Add(new Exception(resource));
			}

			// Reached only when every login attempt failed or the GUID is unknown.
			throw new CombinedAuthenticationException(exceptions);
		}
	}

}
