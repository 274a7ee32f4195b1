/*
 * Bundles the remote service and provider handles with the declaration processed for them, so they
 * travel together and Dispose releases them together. Populate fills the declaration and wraps the
 * advanced settings in the provider handle's remote domain.
 */
using System;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    /// <summary>
    /// convenience class to pass around a remote provider handle and the processed declaration
    /// </summary>
    sealed class IntelligenceProviderWithProcessedDeclaration
        : IDisposable
    {
        public IntelligenceProviderWithProcessedDeclaration(
            RemoteHandle<IIntelligenceService> serviceHandle, 
            RemoteHandle<IIntelligenceProvider> providerHandle, 
            RemoteDomain domain)
        {
            this.Service = serviceHandle;
            this.Provider = providerHandle;
            this.ProcessedDeclaration = new IntelligenceServiceProcessedDeclaration();
        }

        // Keep alive!
        public RemoteHandle<IIntelligenceService> Service { get; internal set; }
        public RemoteHandle<IIntelligenceProvider> Provider { get; internal set; }
        public IntelligenceServiceProcessedDeclaration ProcessedDeclaration { get; internal set; }

        public void Populate(IServerVaultDataAccess serverVaultDataAccess, IntelligenceServiceDeclaration declaration)
        {
            // Provider must be set before this call, because its RemoteDomain is read here.
            ProcessedDeclaration.Populate(serverVaultDataAccess, declaration, Provider.RemoteDomain);
        }

        public void Dispose()
        {
            // Either handle may be null; each is disposed on its own, service first.
            Service?.Dispose();
            Provider?.Dispose();
        }
    }
}
