/*
 * Bundles an AppDomain with the resolver and host objects created in it. Both objects are
 * registered with a Sponsor, so their remoting leases are renewed while this object lives. Dispose
 * or the finalizer unregisters them, but neither unloads the AppDomain.
 */
namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    using CyviRel.Common.Definitions;
    using CyviRel.Extensibility.Common;
    using System;

    public class RemoteDomain
        : MarshalByRefObject, IDisposable
    {
        private Sponsor Sponsor { get; } = new Sponsor();
        public AppDomain AppDomain { get; }
        internal AssemblyResolver AssemblyResolver { get; }
        internal RemoteHost Host { get; }

        public RemoteDomain(AppDomain domain, AssemblyResolver assemblyResolver, RemoteHost host)
        {
            this.AppDomain = domain;
            this.AssemblyResolver = assemblyResolver;
            this.Host = host;
            this.Sponsor.Register(assemblyResolver);
            this.Sponsor.Register(host);
        }

        ~RemoteDomain()
        {
            // The finalizer also calls UnregisterAll, so the leases are released even if Dispose
            // is never called.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            // Unregister the domain with the lease for its lifetime management from the lease manager and release the lease.
            this.Sponsor.UnregisterAll();
        }
    }
}
