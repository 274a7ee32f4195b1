/*
 * Connects a client to a CyviRel server by trying several login paths and gathering every
 * connection that succeeds. The combined Connect first tries a plugin login, then direct
 * CyviRel-user and Windows-user logins in an order set by the Include and Prefer flags. Each
 * success is wrapped in an AuthenticationResult, has its vaults loaded, and is added to a
 * CombinedAuthenticationResult. A plugin login runs a loop that passes data between a client-side
 * plugin type, loaded from the install directory, and the server until the server stops returning
 * intermediate data. TryPluginConnect clears the Include flag for the login kind it handles, so it
 * must run before the list of direct logins is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Security.Principal;

namespace CyviRel.API.Authentication
{
	/// <summary>
	/// Resolves an assembly request by looking for a DLL with the requested simple name under the
	/// install directory's bin\anycpu folder. It derives from MarshalByRefObject, so its handler
	/// can be called across application domains.
	/// </summary>
	[Serializable]
	internal class AssemblyResolver : MarshalByRefObject
	{
		private readonly string installDir;

		public AssemblyResolver(string installDir)
		{
			this.installDir = installDir;
		}

		public Assembly AssemblyResolve(object sender, ResolveEventArgs args)
		{
			var path = Path.Combine(installDir, "bin\\anycpu", new AssemblyName(args.Name).Name + ".dll");
			if (File.Exists(path))
			{
				return Assembly.LoadFrom(path);
			}
			else
			{
				// Returning null tells the runtime that this handler could not resolve the name.
				return null;
			}
		}
	}
	
	/// <summary>
	/// Holds one server connection, its connection type, the vaults that connection exposes keyed
	/// by GUID, and the credentials used to obtain it.
	/// </summary>
	public class AuthenticationResult
	{
        /// <summary>
        /// Empty until LoadVaults runs; keys are GUID strings exactly as the server returns them,
        /// so lookups through GetVault are case-sensitive.
        /// </summary>
        internal Dictionary<string, CyviRelAPI.VaultOnServer> vaults = new Dictionary<string, CyviRelAPI.VaultOnServer>();

		public AuthenticationResult(CyviRelAPI.CyviRelServerApplication application, CyviRelAPI.MFServerConnection connectionType)
        {
			this.Application = application;
			this.ConnectionType = connectionType;
        }

        /// <summary>
        /// Safe to repeat: a vault whose GUID is already present is overwritten, not duplicated.
        /// </summary>
        public void LoadVaults()
        {
			foreach (CyviRelAPI.VaultOnServer vault in Application.GetVaults())
			{
				vaults[vault.GUID] = vault;
			}
        }

		public CyviRelAPI.CyviRelServerApplication Application { get; protected set; }
		public CyviRelAPI.MFServerConnection ConnectionType { get; protected set; }
		public IEnumerable<CyviRelAPI.VaultOnServer> Vaults { get { return vaults.Values; } }
		public CyviRelAPI.MFAuthType AuthType { get; protected set; }
		public string Username { get; protected set; }
		public string Password { get; protected set; }
		public string Domain { get; protected set; }
		public string Plugin { get; protected set; }

		public void StoreCredentials(CyviRelAPI.MFAuthType authType, string username, string password, string domain)
		{
			this.AuthType = authType;
			this.Username = username;
			this.Password = password;
			this.Domain = domain;
		}

		/// <summary>
		/// Throws KeyNotFoundException unless the dictionary has UserName, Password and Domain
		/// keys; AuthType keeps its previous value.
		/// </summary>
		public void StoreCredentials(string pluginName, Dictionary<string, string> credentials)
		{
			this.Plugin = pluginName;
			this.Username = credentials["UserName"];
			this.Password = credentials["Password"];
			this.Domain = credentials["Domain"];
		}

		public CyviRelAPI.VaultOnServer GetVault(string guid)
        {
			// Throws KeyNotFoundException for an unknown GUID, and for any GUID before LoadVaults
			// has run.
			return vaults[guid];
        }
	}

	public class Authenticator
	{
		public Authenticator(string serverAddress, string endpoint, string protocolSequence, AuthenticatorSide side)
			: this(serverAddress, endpoint, protocolSequence, side, null)
		{
		}

		/// <summary>
		/// By default both direct login kinds are tried, CyviRel login first, and plugin
		/// authentication is off.
		/// </summary>
		public Authenticator(string serverAddress, string endpoint, string protocolSequence, AuthenticatorSide side, string computerName)
		{
			this.ServerAddress = serverAddress;
			this.Endpoint = endpoint;
			this.ProtocolSequence = protocolSequence;
			this.Side = side;
			this.ComputerName = computerName;
			this.PreferWindowsLogin = false;
			this.IncludeWindowsLogin = true;
			this.IncludeCyviRelLogin = true;
		}
		public CyviRelAPI.TimeZoneInformation TimeZoneInformation { get; set; }
		public string ServerAddress { get; protected set; }
		public string ProtocolSequence { get; protected set; }
		public string Endpoint { get; protected set; }

		public AuthenticatorSide Side { get; protected set; }
		public string ComputerName { get; set; }
		public bool AllowPluginAuth { get; set; }
		public bool PreferWindowsLogin { get; set; }
		public bool IncludeWindowsLogin { get; set; }
		public bool IncludeCyviRelLogin { get; set; }

		public CombinedAuthenticationResult Connect(
			string username,
			string password,
			bool returnUnmanagedContent,
			bool anonymousLogin = true)
		{
			return Connect(username, password, "", null, returnUnmanagedContent, anonymousLogin);
		}

		public CombinedAuthenticationResult Connect(
			string username,
			string password,
			string hostname,
			string additionalInfoAsJSON,
			bool returnUnmanagedContent,
			bool anonymousLogin = true)
		{
			return Connect(username, password, "", hostname, additionalInfoAsJSON, returnUnmanagedContent, anonymousLogin);
		}

		public CombinedAuthenticationResult Connect(
			string username,
			string password,
			string domain,
			string hostname,
			string additionalInfoAsJSON,
			bool returnUnmanagedContent,
			bool anonymousLogin = true)
		{
			var results = new CombinedAuthenticationResult();
			var exceptions = new List<Exception>();

			var winUsername = username;

			if (username.Contains('\\'))
			{
				domain = username.Substring(0, username.IndexOf('\\'));
				winUsername = username.Substring(domain.Length + 1);
			}

			try
			{
				// This must run before the method list is built, because a plugin attempt clears
				// IncludeWindowsLogin or IncludeCyviRelLogin and so removes that direct login
				// below. A plugin failure is recorded rather than thrown, so the direct logins
				// still run.
				var pluginResult = TryPluginConnect(winUsername, password, domain, hostname, additionalInfoAsJSON, returnUnmanagedContent);

				if (pluginResult != null)
				{
					pluginResult.LoadVaults();
					results.AddResult(pluginResult);
				}
			}
			catch (Exception e)
			{
				exceptions.Add(e);
			}

			var methods = new List<Func<AuthenticationResult>>();

			if (IncludeCyviRelLogin)
			{
				methods.Add(() => Connect(
					CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser,
					winUsername,
					password,
					domain,
					hostname,
					additionalInfoAsJSON,
					returnUnmanagedContent,
					anonymousLogin));
			}

			if (IncludeWindowsLogin)
			{
				methods.Add(() => Connect(
					CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser,
					winUsername,
					password,
					domain,
					hostname,
					additionalInfoAsJSON,
					returnUnmanagedContent,
					anonymousLogin));
			}

			if (PreferWindowsLogin)
			{
				// With both kinds included this puts Windows login first; with only one kind it
				// changes nothing.
				methods.Reverse();
			}

			// Every method is tried even after one succeeds, so the result may hold several
			// connections.
			foreach (var method in methods)
			{
				try
				{
					var res = method();
					res.LoadVaults();
					results.AddResult(res);
				}
				catch (Exception e)
				{
					exceptions.Add(e);
				}
			}

			results.PopulateVaults();

			// Throws only when no connection is authenticated and no vault was found. An empty
			// Results also counts as anonymous, so a total failure throws with every collected
			// exception. An authenticated connection with no vaults is still returned.
			if (results.Anonymous && !results.Vaults.Any())
			{
				throw new CombinedAuthenticationException(exceptions);
			}

			return results;
		}

		public AuthenticationResult Connect(
			CyviRelAPI.MFAuthType authType,
			string username,
			string password,
			string domain,
			string hostname,
			string additionalInfoAsJSON,
			bool returnUnmanagedContent,
			bool anonymousLogin)
		{
			// Each attempt creates its own server application object, so separate results do not
			// share one connection object.
			var app = (CyviRelAPI.CyviRelServerApplication)ComClass.Create(new Guid("B4B2403D-0C03-58A3-BA1B-CDE61D4BCA91"));
			// A null value becomes an empty string, so the server call always receives a string.
			additionalInfoAsJSON = additionalInfoAsJSON != null ? additionalInfoAsJSON.Trim() : string.Empty;
			var connType = app.ConnectEx6(TimeZoneInformation, authType, username, password, domain, null, ProtocolSequence, ServerAddress, Endpoint, false, ComputerName, anonymousLogin, AllowPluginAuth, hostname, CultureInfo.CurrentUICulture.Name, additionalInfoAsJSON, returnUnmanagedContent);
			var authResult =new AuthenticationResult(app, connType);
			authResult.StoreCredentials(authType, username, password, domain);
			return authResult;
		}

		/// <summary>
		/// Returns null when neither account type has exactly one plugin; zero plugins and several
		/// plugins both skip plugin login.
		/// </summary>
		protected AuthenticationResult TryPluginConnect(string username, string password, string domain, string hostname, string additionalInfoAsJSON, bool returnUnmanagedContent)
		{
			var app = (CyviRelAPI.CyviRelServerApplication)ComClass.Create(new Guid("B4B2403D-0C03-58A3-BA1B-CDE61D4BCA91"));

			var winPlugins = app.GetAuthenticationPluginInformation(null, domain, null, hostname, CyviRelAPI.MFLoginAccountType.MFLoginAccountTypeWindows, null, ProtocolSequence, ServerAddress, Endpoint);
			var mfPlugins = app.GetAuthenticationPluginInformation(null, domain, null, hostname, CyviRelAPI.MFLoginAccountType.MFLoginAccountTypeCyviRel, null, ProtocolSequence, ServerAddress, Endpoint);

			if (winPlugins.Count == 1 || mfPlugins.Count == 1)
			{
				var credentials = new Dictionary<string, string>
				{
					{ "UserName", username },
					{ "Password", password },
					{ "Domain", domain },
				};

				if (winPlugins.Count == 1)
				{
					try
					{
						IncludeWindowsLogin = false;
						// COM collections are indexed from 1, so [1] is the single plugin. The
						// flag is cleared before the attempt, so even a failed Windows plugin
						// login removes the direct Windows login.
						return Connect(app, winPlugins[1], credentials, hostname, additionalInfoAsJSON, returnUnmanagedContent);
					}
					catch (Exception e)
					{
						if (mfPlugins.Count == 1)
						{
							// Try CyviRel authentication if Windows authentication fails
							IncludeCyviRelLogin = false;
							return Connect(app, mfPlugins[1], credentials, hostname, additionalInfoAsJSON, returnUnmanagedContent);
						}
						else
						{
							throw e;
						}
					}
				}
				else
				{
					// If only CyviRel authentication works, just try it
					IncludeCyviRelLogin = false;
					return Connect(app, mfPlugins[1], credentials, hostname, additionalInfoAsJSON, returnUnmanagedContent);
				}
			}
			else
			{
				// Allow connecting without a plugin if no plugins are installed.
				return null;
			}
		}

		public AuthenticationResult Connect(
			CyviRelAPI.CyviRelServerApplication app,
			CyviRelAPI.PluginInfo pluginInfo,
			Dictionary<string, string> credentials,
			string hostname,
			string additionalInfoAsJSON,
			bool returnUnmanagedContent)
		{
			// The API version's display string picks the registry key whose InstallDir value
			// locates Bin\anycpu. Single throws unless the plugin assembly has exactly one type
			// that implements IClientAuthentication.
			var ver = app.GetAPIVersion();
			var id = string.Format(@"Software\Motive\CyviRel\{0}", ver.Display);
			var asmType = Assembly.LoadFrom(Path.Combine(
				(string)CyviRel.Common.RegistryHelper.ReadRegValue(
					CyviRel.Common.RegistryHelper.HKEY_LOCAL_MACHINE,
					CyviRel.Common.RegistryHelper.enumRegistryAccessFlags.RegistryAccessFlags_Read,
					id,
					"InstallDir").GetValue(),

					@"Bin\anycpu",
					pluginInfo.AssemblyName + ".dll"
			)).GetTypes().Single(t => typeof(CyviRel.AuthenticationProviders.IClientAuthentication).IsAssignableFrom(t));

			var configuration = GetDictionary(pluginInfo.Configuration);
			// Client-side plugin use is on by default; it is off only when UseClientSidePlugin is
			// present and is not "true" in any letter case.
			bool useClientSidePlugin = !configuration.Contains("UseClientSidePlugin") || configuration["UseClientSidePlugin"].ToLower() == "true";

			// This is set after the UseClientSidePlugin check and before any Authenticate call, so
			// the plugin always sees CurrentWindowsUser as "false".
			configuration["CurrentWindowsUser"] = "false";

			// Requires a public parameterless constructor; without one GetConstructor returns null
			// and the Invoke call fails.
			var plugin = (CyviRel.AuthenticationProviders.IClientAuthentication)asmType.GetConstructor(Type.EmptyTypes).Invoke(null);

			string attemptIdentifier = "";
			CyviRel.AuthenticationProviders.IStringDictionary loginData = GetDictionary(credentials);

			CyviRelAPI.NamedValues valuesData = null;

			CyviRelAPI.AuthenticationResult result = null;

			int step = 0;

			// Each round sends data to the server. While the server answers with intermediate
			// data, that data and its attempt identifier feed the next round; the first round
			// sends the caller's credentials with an empty identifier.
			do
			{
				if (result != null)
				{
					loginData = GetDictionary(result.Intermediate.AuthenticationData);
					attemptIdentifier = result.Intermediate.AttemptIdentifier;
				}

				bool useStandardLoginDialog = configuration.Contains("UseStandardCyviRelLoginDialog") && configuration["UseStandardCyviRelLoginDialog"].ToLower() == "true";

				// The plugin transforms the data only when both settings allow it; otherwise the
				// data goes to the server unchanged.
				if (useClientSidePlugin && useStandardLoginDialog)
				{
					bool successfulAuthentication = false;
					var finalData = plugin.Authenticate(loginData, configuration, ref successfulAuthentication);
					valuesData = GetValues(finalData);
				}
				else
				{
					valuesData = GetValues(loginData);
				}

				additionalInfoAsJSON = additionalInfoAsJSON != null ? additionalInfoAsJSON.Trim() : string.Empty;
				result = app.ConnectWithAuthenticationDataEx5(pluginInfo, valuesData, attemptIdentifier, TimeZoneInformation, ProtocolSequence, ServerAddress, Endpoint, false, ComputerName, true, hostname, CultureInfo.CurrentUICulture.Name, additionalInfoAsJSON, returnUnmanagedContent);

				// The loop ends when the server returns no intermediate data, or after 100 rounds.
				step++;
			}
			while (result.Intermediate != null && step < 100);

			// A null ServerFinal after the loop raises the step-limit exception; this includes the
			// case where round 100 still ended with intermediate data.
			if (result.ServerFinal == null)
			{
				throw new Exception("Step limit exceeded");
			}

			var authResult = new AuthenticationResult(app, result.ServerFinal.ServerConnection);
			// The stored credentials are the originals from the first round, not any later
			// intermediate data.
			authResult.StoreCredentials(pluginInfo.Name, credentials);
			return authResult;
		}

		private CyviRel.AuthenticationProviders.StringDictionary GetDictionary(Dictionary<string, string> dict)
		{
			var stringDict = new CyviRel.AuthenticationProviders.StringDictionary();

			foreach (var kv in dict)
			{
				stringDict[kv.Key] = kv.Value;
			}

			return stringDict;
		}

		private CyviRel.AuthenticationProviders.IStringDictionary GetDictionary(CyviRelAPI.NamedValues values)
		{
			var stringDict = new CyviRel.AuthenticationProviders.StringDictionary();

			// NamedValues.Names is indexed from 1, hence i + 1. Each value must be a string or the
			// cast throws.
			for (int i = 0; i < values.Names.Count; i++)
			{
				var key = values.Names[i + 1];
				stringDict[key] = (string)values[key];
			}

			return stringDict;
		}

		private CyviRelAPI.NamedValues GetValues(CyviRel.AuthenticationProviders.IStringDictionary dictionary)
		{
			// Builds a new COM NamedValues and copies each value by key; Keys here is indexed from
			// 0.
			var values = (CyviRelAPI.NamedValues)ComClass.Create(new Guid("C37D7149-C6BC-5D92-9924-7C7CBF27319B"));

			for (int i = 0; i < dictionary.Keys.Count; i++)
			{
				var key = dictionary.Keys[i];
				var value = dictionary[key];
				values[key] = value;
			}

			return values;
		}
	}
}
