/*
 * Serves the host-side operation interfaces that applications call, routing each call to the
 * server vault data access object or to the intelligence service and repository connector hosts
 * given at construction. The five operation properties all return this same instance, so one
 * object answers license, log, terminology, intelligence service and repository calls. License and
 * log calls go to the vault data access. Term lookups and invalidations dispatch on the kind of
 * service to whichever host exists, and notification calls go straight to the vault. The
 * constructor requires the vault access and the hosts; the application info may be null and is
 * checked only by the invalidation methods.
 */
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.Json;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ExternalRepositories;
using System.Net.Http;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Provides an implementation of <see cref="Extensibility.Applications.IServerAccess"/>.
    /// </summary>
    /// <remarks>
    /// This object provides the mediator access to the server layer calls.
    /// </remarks>
    public class ServerAccess : MarshalByRefObject, IServerAccess, ILicenseOperations, ILogOperations,
                                ITerminologyOperations, IIntelligenceServiceOperations, IExternalRepositoryOperations
    {

        /// HttpClient is already thread safe and can be reused for all HTTP calls, and it is explicitly recommended to reuse it to use connection pools propely.
        private HttpClient HttpClient { get; } = new HttpClient();

        /// <summary>
        /// Application info from the constructor. It may be null; only the two invalidation methods
        /// use it, for its Guid.
        /// </summary>
        VaultApplicationInfo appInfo;

        /// <summary>
        /// Checked for null in the constructor and set only there, so it is non-null for the
        /// object's lifetime.
        /// </summary>
        IServerVaultDataAccess serverVaultDataAccess;
        /// <summary>
        /// Holds the intelligence service host and the repository connector host. Either host may
        /// be null, which GetTerms and the invalidation methods check.
        /// </summary>
        IServiceHosts hosts;

        /// <summary>
        /// Initializes the object and the interface to access CyviRel server side objects easily.
        /// </summary>
        /// <param name="serverVaultDataAccess">Server side resources interface.</param>
        public ServerAccess(
            IServerVaultDataAccess serverVaultDataAccess,
            IServiceHosts hosts,
            VaultApplicationInfo appInfo)
        {
            // A null vault access or a null hosts object throws ArgumentException with the
            // parameter name as its message. appInfo is not checked here.
            if (serverVaultDataAccess == null)
                throw new ArgumentException("serverVaultDataAccess");

            if (hosts == null)
                throw new ArgumentException("hosts");
            this.serverVaultDataAccess = serverVaultDataAccess;
            this.hosts = hosts;
            this.appInfo = appInfo;
        }

        /// <summary>
        /// Each operation property returns this instance typed as the interface, so all callers
        /// share one object and its single HTTP client.
        /// </summary>
        public ILicenseOperations License { get { return this; } }

        public ILogOperations Log { get { return this; } }

        public ITerminologyOperations Terminology { get { return this; } }

        public IIntelligenceServiceOperations IntelligenceServices { get { return this; } }

        public IExternalRepositoryOperations RepositoryConnectors { get { return this; } }

        /// <summary>
        /// Gets the file text content for the given file path.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="iMaxLength"></param>
        /// <returns></returns>
        public string GetTextContent(string filePath, int iMaxLength)
        {
            // The maximum length is passed unchanged to the vault access, which produces the text.
            return this.serverVaultDataAccess.GetTextContentForFile(filePath, iMaxLength);
        }

        /// <summary>
        /// Get the serial number
        /// </summary>
        /// <returns>Serial number</returns>
        public string GetLicenseSerialNumber()
        {
            bool trial;
            bool ceased;
            string serialNumber;
            string msgaddr;
            // Only the third out value, the serial number, is returned; the other three are
            // discarded.
            serverVaultDataAccess.GetLicenseDetails(out trial, out ceased, out serialNumber, out msgaddr);

            return serialNumber;
        }

        /// <summary>
        /// Submit licensing message
        /// </summary>
        public void SubmitLicensingMessage(string msgType, string senderName, string message)
        {
            // URL cannot be changed without a version number on the provider side
            string msgAddr = "https://stats.licensing.example/api/HttpTriggerCSharp1?code=<FUNCTION_KEY>&action=add";

            // Reading override from the registry
            try
            {
                // The registry path is built per vault from the vault's GUID. A value found under
                // it can replace the default message address.
                string registryDataLocation = string.Format("Software\\Motive\\CyviRel\\{0}\\Server\\MFServer\\VaultOptions\\{1}", "12.0.6400.37", this.serverVaultDataAccess.Vault.GetGUID());

                var msgRegKeyValue = CyviRel.Common.RegistryHelper.ReadRegValue(
                    CyviRel.Common.RegistryHelper.HKEY_LOCAL_MACHINE,
                    CyviRel.Common.RegistryHelper.enumRegistryAccessFlags.KEY_QUERY_VALUE,
                    registryDataLocation,
                    "CyviRelLicenseMsgServer");


                // If the key result or its value is null, or the value is an empty string, the
                // default address stays. Any exception while reading the registry is swallowed and
                // also keeps the default.
                if (msgRegKeyValue != null && msgRegKeyValue.GetValue() != null)
                {
                    var regMsgAddr = msgRegKeyValue.GetValue().ToString();
                    if (!string.IsNullOrEmpty(regMsgAddr))
                    {
                        msgAddr = regMsgAddr;
                    }
                }
            }
            catch (Exception)
            {

            }

            // The customer name is always sent as N/A.
            var customerName = "N/A";
            
            bool testMode;
            bool trial;
            string serialNumber;
            string msgaddr;

            // The third and fourth out values fill the licSerNumber and licCode fields below. The
            // first two are not used.
            serverVaultDataAccess.GetLicenseDetails(out testMode, out trial, out serialNumber, out msgaddr);
            
            var vaultGUID = this.serverVaultDataAccess.Vault.GetGUID();
            var vaultName = this.serverVaultDataAccess.Vault.Name;

            // Form-encoded fields. dateTimeCreated is the current UTC time in the sortable "s"
            // format, which has no time zone and no fractional seconds.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("type", msgType),
                new KeyValuePair<string, string>("senderName", senderName),
                new KeyValuePair<string, string>("licSerNumber", serialNumber),
                new KeyValuePair<string, string>("licCode", msgaddr),
                new KeyValuePair<string, string>("customerName", customerName),
                new KeyValuePair<string, string>("vaultGUID", vaultGUID),
                new KeyValuePair<string, string>("vaultName", vaultName),
                new KeyValuePair<string, string>("dateTimeCreated", DateTime.UtcNow.ToString("s")),
                new KeyValuePair<string, string>("message", message),
            });

            try
            {
                // The returned task is not awaited, so the method returns without waiting for the
                // response.
                HttpClient.PostAsync(msgAddr, content);
            }
            catch (Exception)
            {
                // Consume all exceptions otherwise VaultCommon would think licensing is down.
            }
        }

        /// <summary>
        /// Logs an exception to the event log.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="ex"></param>
        public void WriteToEventLog(string source, Exception ex)
        {
            // Passes the exception to the vault's ReportException with false as its flag, through
            // ProviderErrorReporting.
            ProviderErrorReporting.ReportError(source, ex, serverVaultDataAccess);
        }

        /// <summary>
        /// Returns whether the extension authentication has been set for the given instance and special user type.
        /// </summary>
        /// <param name="instance">The instance ID.</param>
        /// <param name="easut">The special user type.</param>
        /// <returns>Whether authentication has been set.</returns>
        public bool IsExtensionAuthenticationSet(
            string instance,
            Extensibility.Authentication.ExtensionAuthenticationSpecialUserType
                easut)
        {
            // Convert to our type
            Common.Types.ExtensionAuthenticationSpecialUserType cType = Common.Types.ExtensionAuthenticationSpecialUserType.None;
            // Maps each extensibility enum member to the common member of the same name. Any other
            // value, such as an integer cast outside the enum, throws ApplicationException before
            // the server is called.
            switch (easut)
            {
                // Map without making a new enum explicitly.
                case Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.Indexer:
                    cType = Common.Types.ExtensionAuthenticationSpecialUserType.Indexer;
                    break;
                case Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.Permissions:
                    cType = Common.Types.ExtensionAuthenticationSpecialUserType.Permissions;
                    break;
                case Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.CommonUser:
                    cType = Common.Types.ExtensionAuthenticationSpecialUserType.CommonUser;
                    break;
                case Extensibility.Authentication.ExtensionAuthenticationSpecialUserType.None:
                    cType = Common.Types.ExtensionAuthenticationSpecialUserType.None;
                    break;
                default:
                    // Always handle unknown values.
                    throw new ApplicationException("Unknown ExtensionAuthenticationSpecialUserType");
            }
            // Uses the call information of CallContext.Background, not a context supplied by the
            // caller.
            return serverVaultDataAccess.IsExtensionAuthenticationSet(
                CallContext.Background.CallInformation,
                cType,
                instance);
        }

        /// <summary>
        /// Dispatches on the runtime type of service: intelligence services go to the intelligence
        /// host and repository connectors to the repository host. Any other service, or a missing
        /// host, gives an empty list.
        /// </summary>
        public IEnumerable<Term> GetTerms(
            IOperationContext operationContext,
            IService service,
            string instance,
            string baseTerm,
            TermRelationFlags relationFlags)
        {
            // A null service throws ArgumentException; baseTerm is passed on without any check.
            if (service == null)
            {
                throw new ArgumentException("service");
            }
            // A null or empty instance also throws, before either host is asked.
            if (string.IsNullOrEmpty(instance))
            {
                throw new ArgumentException("instance");
            }
            // The intelligence check comes first, so a service that implements both interfaces
            // goes to the intelligence host when one exists. If that host is null, the repository
            // branch is tried next.
            if (service is IIntelligenceService && this.hosts.IntelligenceServiceHost != null)
            {
                return this.hosts.IntelligenceServiceHost.GetSupportedTerms(
                    operationContext,
                    instance,
                    baseTerm,
                    relationFlags);
            }
            else if (service is IRepositoryConnectorService && this.hosts.RepositoryConnectorHost != null)
            {
                // This branch passes CallContext.Background instead of the operationContext
                // argument.
                return this.hosts.RepositoryConnectorHost.GetSupportedTerms(
                    CallContext.Background,
                    instance,
                    baseTerm,
                    relationFlags);
            }
            else
            {
                // Returns a new empty list rather than null, so callers can enumerate the result
                // directly.
                return new List<Term>();
            }
        }

        public void InvalidateIntelligenceProvider(
            IOperationContext operationContext,
            IIntelligenceService service,
            string providerId,
            bool recreate)
        {
            // A null appInfo throws ArgumentNullException even when no intelligence host exists,
            // because the host call needs appInfo.Guid.
            if (appInfo == null)
            {
                throw new System.ArgumentNullException();
            }
            // The null-conditional call makes this a no-op when there is no intelligence host. The
            // application's Guid tells the host whose provider to invalidate.
            this.hosts.IntelligenceServiceHost?.InvalidateProvider(
                    operationContext,
                    service,
                    appInfo.Guid,
                    providerId,
                    recreate);
        }

        public void InvalidateRepositoryConnection(IOperationContext operationContext, IRepositoryConnectorService service, string connectionId, bool recreate)
        {
            // As for intelligence providers, a null appInfo throws before the host is checked.
            if (appInfo == null)
            {
                throw new System.ArgumentNullException();
            }
            // Does nothing when there is no repository host. Otherwise it passes the application's
            // Guid along with the connection ID and the recreate flag.
            this.hosts.RepositoryConnectorHost?.InvalidateConnection(
                    operationContext,
                    service,
                    appInfo.Guid,
                    connectionId,
                    recreate);
        }

        public void NotifyIndexingOptionsChange(string repositoryName)
        {
            // Forwards the repository name together with the background call information.
            this.serverVaultDataAccess.NotifyIndexingOptionsChange(
                CallContext.Background.CallInformation,
                repositoryName);
        }

        public void NotifyVaultStructureChange(string repositoryName)
        {
            this.serverVaultDataAccess.NotifyVaultStructureChange();
        }

    }
}
