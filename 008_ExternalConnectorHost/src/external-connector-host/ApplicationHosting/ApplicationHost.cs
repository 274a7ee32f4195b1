namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    using CyviRelAPI;
    using CyviRel.Common.Definitions;
    using CyviRel.Common.Types;
    using CyviRel.Extensibility;
    using CyviRel.Extensibility.Applications;
    using CyviRel.Extensibility.Common;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.Hosting.ExternalRepositories;
    using CyviRel.Extensibility.IntelligenceServices;
    using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
    using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
    using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting.Lifetime;
    using System.Security.Policy;
    using System.Threading;

    /// <summary>
    /// Handles the application lifecycle.
    /// </summary>
    public class ApplicationHost : MarshalByRefObject, IServiceHosts, IRemoteDomainMap
    {
        /// <summary>
        /// License status reported when the requested application is not found.
        /// </summary>
        private const MFApplicationLicenseStatus LicenseStatusApplicationNotFound = 0;

        /// <summary>
        /// License status reported for an application that is not license-controlled.
        /// </summary>
        private const MFApplicationLicenseStatus LicenseStatusNotLicenseControlled = (MFApplicationLicenseStatus)1;

        /// <summary>
        /// License statuses that allow the application to run.
        /// </summary>
        private const MFApplicationLicenseStatus LicenseStatusValid = (MFApplicationLicenseStatus)4;
        /// <summary>
        /// IsValidLicenseStatus accepts only these three values. Applications that are not
        /// license-controlled never reach that check, because it is applied to ILicensedApplication
        /// instances only.
        /// </summary>
        private const MFApplicationLicenseStatus LicenseStatusValidAlternative = (MFApplicationLicenseStatus)7;
        private const MFApplicationLicenseStatus LicenseStatusValidOther = (MFApplicationLicenseStatus)8;

        /// <summary>
        /// Static lock to protect the application list.
        /// </summary>
        public ReaderWriterLockSlim ApplicationLock { get; private set; } = new ReaderWriterLockSlim();

        /// <summary>
        /// Information from running appdomains.
        /// </summary>
        private sealed class RunningApplicationInfo
        {
            /// <summary>
            /// Remote handle for the app domain.
            /// </summary>
            public RemoteDomain Domain { get; set; }

            /// <summary>
            /// Information about the vault in which the application exists.
            /// </summary>
            public VaultApplicationInfo VaultApplicationInfo { get; set; } 

            /// <summary>
            /// The actual application instance within the remote domain.
            /// </summary>
            public RemoteHandle<IApplication> Instance { get; set; }
            /// <summary>
            /// The vault IO context
            /// </summary>
            public ServerAccess ServerAccess { get; set; }
         }

        /// <summary>
        /// All of the initialized applications.
        /// </summary>
        private List<RunningApplicationInfo> applicationInfos = new List<RunningApplicationInfo>();

        /// <summary>
        /// Set by Start and cleared by Stop. Methods that use them assume Start has run.
        /// </summary>
        private IServerVaultDataAccess serverVaultDataAccess;
        private INativeConverter nativeConverter;
        private Vault permanentVault;

        /// <summary>
        /// Host handling intelligence service (if any).
        /// </summary>
        public IntelligenceServiceHost IntelligenceServiceHost { get; private set; } = null;

        /// <summary>
        /// Host handling repository connector service (if any).
        /// </summary>
        public RepositoryConnectorHost RepositoryConnectorHost { get; private set; } = null;

        /// <summary>
        /// Gets all the initialized applications.
        /// </summary>
        public IEnumerable<RemoteHandle<IApplication>> Applications => applicationInfos.Select(info => info.Instance);

        /// <summary>
        /// Initializes this class with the appropriate data.
        /// </summary>
        /// <param name="permanentVault">A permanent vault managed by the host.</param>
        /// <param name="systemUsers">The system users.</param>
        /// <param name="serverVaultDataAccess">The server vault data access.</param>
        /// <param name="nativeConverter">The native converter.</param>
        public void Start(
            Vault permanentVault, 
            IEnumerable<CallInformation> systemUsers,
            IServerVaultDataAccess serverVaultDataAccess,
            INativeConverter nativeConverter)
        {
            // Taken as a writer so no application call runs while the shared dependencies and
            // system contexts are being swapped.
            using (ApplicationLock.Write())
            {
                this.serverVaultDataAccess = serverVaultDataAccess;
                this.permanentVault = permanentVault;
                this.nativeConverter = nativeConverter;
                CallContext.InitializeSystemContexts(systemUsers, this.serverVaultDataAccess);
            }
        }

        /// <summary>
        /// Prepares the service hosts for stopping.
        /// </summary>
        public void PrepareToStop()
        {
            using (ApplicationLock.Write())
            {
                if (null != IntelligenceServiceHost)
                {
                    IntelligenceServiceHost.PrepareToStop();
                }

                if (null != RepositoryConnectorHost)
                {
                    RepositoryConnectorHost.PrepareToStop();
                }
            }
        }

        /// <summary>
        /// Stops the service hosts and releases the vault resources.
        /// </summary>
        public void Stop()
        {
            using (ApplicationLock.Write())
            {
                // The service hosts are stopped with the vault still alive. The vault's COM object
                // is released only afterwards.
                StopIntelligentMetadataLayerServiceHostsNTS(this.permanentVault);
                if (null != RepositoryConnectorHost)
                {
                    // The repository connector host is disposed after Stop; the intelligence
                    // service host is only stopped.
                    RepositoryConnectorHost.Dispose();
                }

                this.IntelligenceServiceHost = null;
                this.RepositoryConnectorHost = null;

                // Release the COM object of the permanent vault.
                if (Marshal.IsComObject(this.permanentVault))
                {
                    // ReleaseComObject throws for objects that are not COM objects, hence the
                    // IsComObject check.
                    Marshal.ReleaseComObject(this.permanentVault);
                }

                this.permanentVault = null;
                this.serverVaultDataAccess = null;
            }
        }

        /// <summary>
        /// Read files from the given list of local paths to find out which applications are available.
        /// </summary>
        /// <param name="applicationsToInitialize">The paths that contain the applications.</param>
        /// <param name="systemAdminVault">A vault with system administrator privileges.</param>
        /// <remarks>Based on
        /// https://msdn.microsoft.com/en-us/library/org09ekb%28v=vs.110%29.aspx
        /// </remarks>
        public void InitializeApplications(List<VaultApplicationInfo> applicationsToInitialize, Vault systemAdminVault)
        {
            // These two assembly names are checked against each application's folder before its
            // domain is created, so nothing has loaded from that folder yet.
            var assembliesToCheck = new[] 
            { 
                typeof(IApplication).Assembly.GetName(),
                typeof(HostRepositorySessionInformation).Assembly.GetName(),
            };
            using (ApplicationLock.Write(25000))
            {
                foreach (var appInfo in applicationsToInitialize)
                {
                    AppDomain domain = null;
                    try
                    {
                        // Each application gets the host's permanent vault and its own
                        // ServerAccess. These are set before appInfo is passed to the new domain,
                        // which receives a serialized copy.
                        appInfo.PermanentVault = this.permanentVault;
                        appInfo.ServerAccess = new ServerAccess(
                            this.serverVaultDataAccess, 
                            this,
                            appInfo);

                        // Create a separate appdomain for the app, unless it's the unit-tests that want to 
                        // use Assert.Inconclusive etc.
                        domain = AppDomain.CurrentDomain;
                        // Under unit tests everything stays in the current domain, and the
                        // resolver setup and host initialization below are skipped.
                        if (UnitTestStatus.NotTesting)
                        {
                            var setup = new AppDomainSetup()
                            {
                                ApplicationBase = appInfo.Path
                            };

                            foreach (var name in assembliesToCheck)
                                AssemblyResolver.DeleteOverridableAssemblyIfOlder(name, appInfo.Path);

                            // Use a configuration file matching the assembly, if one exists.
                            var configFile = appInfo.AssemblyPath + ".config";
                            if (File.Exists(configFile))
                                setup.ConfigurationFile = configFile;

                            // ApplicationBase is the application's folder, so the new domain
                            // probes its assemblies there.
                            domain = AppDomain.CreateDomain(appInfo.Name, null, setup);
                        }

                        var resolver = (AssemblyResolver)domain.CreateInstanceFromAndUnwrap(
                            typeof(AssemblyResolver).Assembly.Location,
                            typeof(AssemblyResolver).FullName);

                        var host = (RemoteHost)domain.CreateInstanceFromAndUnwrap(
                            Assembly.GetExecutingAssembly().Location,
                            typeof(RemoteHost).FullName);

                        if (UnitTestStatus.NotTesting)
                        {
                            resolver.SetAdditionalCodeBases(new[] { appInfo.Path });
                            host.RegisterEvents();
                            // CrossDomainExceptionStorage.Local crosses as a proxy, so both
                            // domains read and write the same per-thread exception frames.
                            host.Initialize(CallContext.SystemUsers, serverVaultDataAccess, CrossDomainExceptionStorage.Local);
                        }

                        var operationContext = new OperationContext()
                        {
                            TransactionVault = systemAdminVault
                        };

                        // Wrapping the domain sponsors the resolver and host proxies created
                        // above.
                        var domainAdapter = new RemoteDomain(domain, resolver, host);
                        var application = host.CreateAndInitializeApplication(
                            appInfo.AssemblyPath,
                            appInfo.ApplicationClassName,
                            appInfo,
                            operationContext);

                        // An application is stored only after it was created and initialized. A
                        // failure leaves applicationInfos unchanged for it.
                        StoreApplicationNTS(domainAdapter, application, appInfo);
                    }
                    catch (Exception ex)
                    {
                        ProviderErrorReporting.ReportError(appInfo.Name, ex, serverVaultDataAccess);
                        // A failing application is reported and the loop goes on with the next
                        // one. Only a domain created for this application is unloaded; the current
                        // domain never is.
                        if (null != domain && domain != AppDomain.CurrentDomain)
                        {
                            try
                            {
                                AppDomain.Unload(domain);
                            }
                            catch (Exception unloadEx)
                            {
                                ProviderErrorReporting.ReportError(appInfo.Name, unloadEx, serverVaultDataAccess);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uninitialize all the loaded applications.
        /// </summary>
        public void UninitializeApplications(Vault systemAdminVault)
        {
            using (ApplicationLock.Write(25000))
            {
                var operationContext = new OperationContext()
                {
                    TransactionVault = systemAdminVault
                };

                foreach (var app in applicationInfos)
                {
                    try
                    {
                        InvalidateAllConnectionsAndProviders(operationContext, app, recreateConnectionsAndProviders: false);
                        // Order matters: connections and providers are invalidated without
                        // recreation, then the application uninitializes, then the handle is
                        // disposed while the domain is still loaded, and only then the domain is
                        // unloaded.
                        app.Instance.Value.Uninitialize(operationContext, app.VaultApplicationInfo);
                        app.Instance.Dispose();

                        // Note that Dispose() releases the instance, hence the null assignment.
                        app.Instance = null;
                        // An exception at any step skips the remaining steps for this application
                        // only. The other applications are still torn down.
                        AppDomain.Unload(app.Domain.AppDomain);
                    }
                    catch (Exception ex)
                    {
                        ProviderErrorReporting.ReportError(app.VaultApplicationInfo.Name, ex, this.serverVaultDataAccess);
                    }
                }

                StopIntelligentMetadataLayerServiceHostsNTS(this.permanentVault);
                if (null != RepositoryConnectorHost)
                {
                    RepositoryConnectorHost.Dispose();
                }

                this.IntelligenceServiceHost = null;
                this.RepositoryConnectorHost = null;
                // The list is cleared even for applications whose teardown failed.
                applicationInfos.Clear();
            }
        }

        /// <summary>
        /// Update initialization status of intelligence service and repository connector hosts.
        /// </summary>
        /// <param name="systemAdminVault">A vault with system administrator privileges.</param>
        /// <param name="initializationContext">Information available at the initialization point.</param>
        /// <param name="intelligenceServiceHost">Intelligence service host</param>
        /// <param name="repositoryConnectorHost">Repository connector host</param>
        public void UpdateServiceHostInitializationStatus(
            Vault systemAdminVault, 
            ServiceHostInitializationContext initializationContext,
            out IntelligenceServiceHost intelligenceServiceHost,
            out RepositoryConnectorHost repositoryConnectorHost)
        {
            using (ApplicationLock.Write(25000))
            {
                var allImlServices = new List<RemoteHandle<IService>>();
                bool imlLicenseValid = initializationContext.IntelligentMetadataLayerLicenseValid;
                foreach (var app in applicationInfos)
                {
                    try
                    {
                        // Applications without services contribute nothing.
                        if (null == app.Instance.Value.Services)
                            continue;

                        // If the application is license-controlled but the status doesn't allow running it,
                        // move on. It is possible to have an invalid license here e.g. if the license was
                        // present when the application was last initialized but then the external configuration task
                        // has removed the license when it's not supported before vault reinitialization (to
                        // add the license back if it's supported).
                        if (app.Instance.Value is ILicensedApplication licensedApplication)
                        {
                            if (!IsValidLicenseStatus(licensedApplication.GetApplicationLicenseStatus(null)))
                                continue;
                        }

                        // If intelligent metadata layer services are not licensed, report the applications that need the license.
                        if (!imlLicenseValid)
                        {
                            // While the intelligent metadata layer is unlicensed, an application
                            // offering any such service is reported and skipped entirely,
                            // including its other services.
                            var servicesNeedingLicense = app.Instance.Value.Services.Where(service =>
                                IsIntelligentMetadataLayerService(service))
                                .ToList();
                            if (servicesNeedingLicense.Count > 0)
                            {
                                ProviderErrorReporting.ReportError(app.VaultApplicationInfo.Name, ErrorStrings.NoLicenseForIML); 
                                continue;
                            }
                        }

                        // Each service is wrapped with its application's domain. The same list is
                        // handed to both hosts.
                        allImlServices.AddRange(app.Instance.Value.Services
                            .Select(s => RemoteHandle.Wrap(s, app.Domain)));
                    }
                    catch (Exception ex)
                    {
                        ProviderErrorReporting.ReportError(app.VaultApplicationInfo.Name, ex, this.serverVaultDataAccess);
                    }
                }

                if (imlLicenseValid)
                { 
                    // Hosts are created only once. When a host already exists it is kept, and the
                    // services gathered in this call are not passed to it.
                    if (null == this.IntelligenceServiceHost)
                    {
                        var newIntelligenceServiceHost = new IntelligenceServiceHosting.IntelligenceServiceHost(this);
                        newIntelligenceServiceHost.Start(
                            systemAdminVault,
                            this.serverVaultDataAccess,
                            this, 
                            new ServerAccess(this.serverVaultDataAccess, this, null),
                            allImlServices);
                        // Assigned only after Start returns, so a throwing Start leaves the
                        // property null and a later call tries again.
                        this.IntelligenceServiceHost = newIntelligenceServiceHost;
                    }

                    if (null == this.RepositoryConnectorHost)
                    {
                        var newRepositoryConnectorHost = new RepositoryConnectorHosting.RepositoryConnectorHost(this);

                        newRepositoryConnectorHost.Start(
                            systemAdminVault,
                            this.nativeConverter,
                            this, 
                            this.serverVaultDataAccess,
                            allImlServices);
                        this.RepositoryConnectorHost = newRepositoryConnectorHost;
                    }
                }
                // Both outputs may be null when the metadata layer is unlicensed and no host was
                // created earlier.
                intelligenceServiceHost = this.IntelligenceServiceHost;
                repositoryConnectorHost = this.RepositoryConnectorHost;
            }
        }

        /// <summary>
        /// Execute the specified extension method on the application specified by the GUID.
        /// </summary>
        /// <param name="vault">CyviRel vault.</param>
        /// <param name="application">GUID of the application that should be asked to execute the method.</param>
        /// <param name="extension">GUID of the extension that the method belongs to.</param>
        /// <param name="instance">Instance to execute the method on.</param>
        /// <param name="method">Method to execute.</param>
        /// <param name="input">The input to the method, may be a xml or json document.</param>
        /// <returns>A json string containing the result of the method. The format depends on the method implementation.</returns>
        /// <exception cref="Exception">If the extension method is not found.</exception>
        /// <exception cref="UnauthorizedAccessException">If the current user is not a System Administrator.</exception>        
        public string ExecuteExtensionMethod(Vault vault, Guid application, string extension, string instance, string method, string input)
        {
            // A read lock lets extension calls run concurrently while still excluding
            // initialization, licensing and teardown.
            using (ApplicationLock.Read())
            {
                IExtensionMethodTarget target = null;

                // Try to find the matching adapter.
                foreach (var info in this.applicationInfos)
                {
                    try
                    {
                        if (info.VaultApplicationInfo.Guid == application)
                        {
                            // A malformed extension GUID throws here and is reported. The loop
                            // then finds no target, so the caller gets the not-found exception.
                            var extensionGuid = Guid.Parse(extension);

                            // This is the application, look for the matching extension adapter.
                            if (info.Instance.Value.Services != null)
                                foreach (var service in info.Instance.Value.Services)
                                {
                                    if (service is IExtensionMethodTarget t &&
                                        service.Guid == extensionGuid)
                                    {
                                        target = t;
                                        break;
                                    }
                                }

                            // The search stops at the first application with a matching GUID, even
                            // if none of its services matched.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProviderErrorReporting.ReportError(info.VaultApplicationInfo.Name, ex, this.serverVaultDataAccess);
                    }
                }

                if (null == target)
                    throw new Exception(string.Format(ErrorStrings.ExtensionMethodNotFound, application.ToString(), extension, method));

                var context = new OperationContext() { TransactionVault = vault };

                // Access is checked before anything is executed. A refusal throws
                // UnauthorizedAccessException and the method does not run.
                if (!target.CheckExtensionMethodAccess(context, instance, method))
                    throw new UnauthorizedAccessException(string.Format(ErrorStrings.NoAdminRights, ((IService)target).Name, method));

                return target.ExecuteExtensionMethod(context, instance, method, input);
            }
        }

        public void NotifyMetadataStructureChange(Vault vault)
        {
            using (ApplicationLock.Write())
            {
                // Caches are cleared before reinitializing so applications see the new structure.
                serverVaultDataAccess.ClearMetadataStructureCaches();

                var operationContext = new OperationContext()
                {
                    TransactionVault = vault
                };

                // Collects every connection id still reported by any application. The repository
                // connector host compares it with its own set to find removed connections.
                var allConnectionIdsCBN = new HashSet<string>();

                foreach (var app in applicationInfos)
                {
                    try
                    {
                        app.Instance.Value.Reinitialize(operationContext, app.VaultApplicationInfo);
                        // Reinitialize runs first, so the connection ids collected reflect the new
                        // configuration.
                        InvalidateAllConnectionsAndProviders(operationContext, app, recreateConnectionsAndProviders: true, allConnectionIdsCBN: allConnectionIdsCBN);
                    }
                    catch (Exception ex)
                    {
                        ProviderErrorReporting.ReportError(app.VaultApplicationInfo.Name, ex, this.serverVaultDataAccess);
                    }
                }

                // Removed connections need special attention to be invalidated.
                foreach (var removedConnectionId in RepositoryConnectorHost?.FindRemovedConnections(allConnectionIdsCBN) ?? Enumerable.Empty<string>())
                {
                    // Removed connections have no owning service, so they are invalidated with a
                    // null service, Guid.Empty and no recreation.
                    RepositoryConnectorHost.InvalidateConnection(
                        operationContext,
                        serviceCBN: null,
                        applicationGuid: Guid.Empty,
                        connectionId: removedConnectionId,
                        recreate: false);
                }
            }
        }

        /// <summary>
        /// Stores the running application info.
        /// </summary>
        /// <param name="domain">Remote domain data.</param>
        /// <param name="application">Instance of the application set to save.</param>
        /// <param name="appInfo">Vault application info.</param>
        /// <remarks>Note: This method should always be called by a function that owns ApplicationLock with a WRITE lock.</remarks>
        private void StoreApplicationNTS(RemoteDomain domain, IApplication application, VaultApplicationInfo appInfo)
        {
            this.applicationInfos.Add(new RunningApplicationInfo
            {
                Domain = domain,
                Instance = RemoteHandle.Wrap(application, domain),
                VaultApplicationInfo = appInfo
            });
        }
        
        /// <summary>
        /// Get application license status as MFApplicationLicenseStatus value.
        /// </summary>
        public MFApplicationLicenseStatus GetApplicationLicenseStatus(Guid application, string license)
        {
            // The first application with a matching GUID decides. No match gives
            // LicenseStatusApplicationNotFound.
            using (ApplicationLock.Read())
            {
                foreach (var appInfo in this.applicationInfos)
                {
                    if (appInfo.VaultApplicationInfo.Guid == application)
                    {
                        var licensedApp = appInfo.Instance.Value as ILicensedApplication;
                        if (null != licensedApp)
                        {
                            return licensedApp.GetApplicationLicenseStatus(license);
                        }
                        else
                        {
                            return LicenseStatusNotLicenseControlled;
                        }
                    }
                }
                return LicenseStatusApplicationNotFound;
            }
        }

        /// <summary>
        /// Get application license details.
        /// </summary>
        public string GetApplicationLicenseDetails(Guid application, string license)
        {
            using (ApplicationLock.Read())
            {
                foreach (var appInfo in this.applicationInfos)
                {
                    if (appInfo.VaultApplicationInfo.Guid == application)
                    {
                        var licensedApp = appInfo.Instance.Value as ILicensedApplication;
                        if (null != licensedApp)
                        {
                            return licensedApp.GetApplicationLicenseDetails(license);
                        }
                        else
                        {
                            // An unlicensed application and an unknown GUID both return an empty
                            // string.
                            return string.Empty;
                        }
                    }
                }

                return string.Empty;
            }
        }
        
        /// <summary>
        /// Set application license.
        /// </summary>
        public void SetApplicationLicense(Vault vault, Guid application, string license)
        {
            using (ApplicationLock.Write())
            {
                foreach (var appInfo in this.applicationInfos)
                {
                    if (appInfo.VaultApplicationInfo.Guid == application)
                    {
                        var licensedApp = appInfo.Instance.Value as ILicensedApplication;
                        if (null != licensedApp)
                        {
                            var operationContext = new OperationContext() { TransactionVault = vault };
                            // Order: invalidate without recreation, uninitialize, store the
                            // license, then reinitialize only if the new status is valid.
                            // Otherwise the application stays uninitialized.
                            InvalidateAllConnectionsAndProviders(operationContext, appInfo, recreateConnectionsAndProviders: false);
                            appInfo.Instance.Value.Uninitialize(operationContext, appInfo.VaultApplicationInfo);

                            licensedApp.SetApplicationLicense(license);
                            // Updated before Initialize, so the application info sent to the
                            // application carries the new code.
                            appInfo.VaultApplicationInfo.LicenseCode = license;
                            var newStatus = licensedApp.GetApplicationLicenseStatus(null);
                            if (IsValidLicenseStatus(newStatus))
                            {
                                appInfo.Instance.Value.Initialize(operationContext, appInfo.VaultApplicationInfo);
                                var currentlyRunningServices = new List<RemoteHandle<IService>>();
                                if (appInfo.Instance.Value.Services != null)
                                {
                                    currentlyRunningServices
                                        .AddRange(appInfo.Instance.Value.Services.Select(
                                            s => RemoteHandle.Wrap(s, appInfo.Domain)));
                                }

                                // The application's current services get their connections and
                                // providers created again.
                                foreach (var service in currentlyRunningServices)
                                {
                                    RepositoryConnectorHost.CreateConnectionsFromService(vault, service);
                                    IntelligenceServiceHost.CreateProvidersFromService(vault, service);
                                }
                            }
                        }

                        // Only the first application with a matching GUID is handled. A matching
                        // application that is not license-controlled is left untouched.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a remote domain by the application guid.
        /// </summary>
        /// <param name="applicationGuid">The guid of the application whose remote domain to get.</param>
        /// <returns>Remote domain or <see langword="null"/> if not found.</returns>
        public RemoteDomain GetRemoteDomainByApplicationGuid(Guid applicationGuid)
        {
            foreach (var app in this.applicationInfos)
                if (app.VaultApplicationInfo.Guid == applicationGuid)
                    return app.Domain;

            return null;
        }

        /// <summary>
        /// Check if the license status indicates that the license is valid enough.
        /// </summary>
        /// <param name="status">The status to check.</param>
        /// <returns>True if valid for application's own usage.</returns>
        private static bool IsValidLicenseStatus(MFApplicationLicenseStatus status)
        {
            return status == LicenseStatusValid
                || status == LicenseStatusValidAlternative
                || status == LicenseStatusValidOther;
        }

        /// <summary>
        /// Stop intelligent metadata layer services if exist.
        /// </summary>
        private void StopIntelligentMetadataLayerServiceHostsNTS(Vault vault)
        {
            if (null != IntelligenceServiceHost)
            {
                IntelligenceServiceHost.Stop(vault);
            }

            if (null != RepositoryConnectorHost)
            {
                RepositoryConnectorHost.Stop(vault);
            }
        }

        /// <summary>
        /// Check if service is intelligent metadata layer service.
        /// </summary>
        private static bool IsIntelligentMetadataLayerService(IService service)
        {
            // In this static method these names bind to the host types, not to the instance
            // properties, so the check works even before any host exists.
            if (IntelligenceServiceHost.IsRecognizableService(service) || RepositoryConnectorHost.IsRecognizableService(service))
            {
                return true;
            }

            return false;
        }

        private void InvalidateAllConnectionsAndProviders(
            IOperationContext operationContext,
            RunningApplicationInfo appInfo,
            bool recreateConnectionsAndProviders,
            HashSet<string> allConnectionIdsCBN = null)
        {
            if (null != appInfo.Instance.Value.Services)
            {
                var applicationGuid = appInfo.VaultApplicationInfo.Guid;
                foreach (var service in appInfo.Instance.Value.Services)
                {
                    var repositoryConnectorService = service as IRepositoryConnectorService;
                    var intelligenceService = service as IIntelligenceService;

                    if (null != repositoryConnectorService)
                    {
                        foreach (var connectionId in repositoryConnectorService.GetRepositoryConnectionIds(operationContext, true))
                        {
                            // The id is recorded before invalidation, so a failed invalidation
                            // does not make the connection look removed.
                            allConnectionIdsCBN?.Add(connectionId);

                            // Failures are caught per connection and per provider so one bad entry
                            // does not stop the rest. Exceptions from listing the ids still reach
                            // the caller.
                            try
                            {
                                // Null-conditional: before the hosts exist nothing is invalidated,
                                // but connection ids are still collected.
                                RepositoryConnectorHost?.InvalidateConnection(
                                    operationContext,
                                    (IRepositoryConnectorService)repositoryConnectorService,
                                    applicationGuid,
                                    connectionId,
                                    recreateConnectionsAndProviders);
                            }
                            catch (Exception ex)
                            {
                                ProviderErrorReporting.ReportError(((IService)repositoryConnectorService).Name, ex, this.serverVaultDataAccess);
                            }
                        }
                    }

                    if (null != intelligenceService)
                    {
                        foreach (var providerId in intelligenceService.GetConfiguredInstances())
                        {
                            try
                            {
                                this.IntelligenceServiceHost?.InvalidateProvider(
                                    operationContext,
                                    intelligenceService,
                                    applicationGuid,
                                    providerId,
                                    recreateConnectionsAndProviders);
                            }
                            catch (Exception ex)
                            {
                                ProviderErrorReporting.ReportError(((IService)intelligenceService).Name, ex, this.serverVaultDataAccess);
                            }
                        }
                    }
                }
            }
        }
    }
}
