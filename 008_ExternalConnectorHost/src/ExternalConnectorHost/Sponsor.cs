// Added for the build: Sponsor and AssemblyResolver, written from their callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;

    /// <summary>
    /// Keeps objects of another AppDomain alive: registers itself as the sponsor of their leases
    /// and renews them until unregistered.
    /// </summary>
    public class Sponsor : MarshalByRefObject, ISponsor
    {
        private readonly List<ILease> leases = new List<ILease>();

        public void Register(MarshalByRefObject obj)
        {
            // Only transparent proxies, which are objects of another AppDomain, carry remote
            // leases. Local objects and null are ignored.
            if (obj == null || !RemotingServices.IsTransparentProxy(obj))
                return;
            // Objects whose lifetime service is not a lease, such as those with an infinite
            // lifetime, are skipped.
            if (RemotingServices.GetLifetimeService(obj) is ILease lease)
            {
                // The list is locked because Register and UnregisterAll may run on different
                // threads.
                lock (this.leases)
                {
                    lease.Register(this);
                    this.leases.Add(lease);
                }
            }
        }

        public void UnregisterAll()
        {
            lock (this.leases)
            {
                foreach (var lease in this.leases)
                {
                    // A lease whose domain is already gone may throw. The error is ignored so that
                    // the remaining leases are still unregistered and the list is cleared.
                    try { lease.Unregister(this); }
                    catch (RemotingException) { }
                }
                this.leases.Clear();
            }
        }

        /// <summary>
        /// Every renewal extends the lease by two minutes, as long as this sponsor stays
        /// registered.
        /// </summary>
        public TimeSpan Renewal(ILease lease) => TimeSpan.FromMinutes(2);

        /// <summary>The sponsor itself lives as long as its owner.</summary>
        public override object InitializeLifetimeService() => null;
    }

    /// <summary>
    /// Resolves assemblies in an application's AppDomain: the host's own assemblies from the host's folder,
    /// the rest from the additional code bases (the application's folder).
    /// </summary>
    public class AssemblyResolver : MarshalByRefObject
    {
        private readonly List<string> codeBases = new List<string>();

        public AssemblyResolver()
        {
            // The host's folder is searched first, so its copies win over the application's
            // copies.
            this.codeBases.Add(Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location));
            // The handler serves the AppDomain in which this resolver is constructed.
            AppDomain.CurrentDomain.AssemblyResolve += this.Resolve;
        }

        public void SetAdditionalCodeBases(IEnumerable<string> paths)
        {
            // Null and empty paths are skipped. The added paths are searched after the host's
            // folder, in the order given.
            this.codeBases.AddRange(paths.Where(p => !string.IsNullOrEmpty(p)));
        }

        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            // An already loaded assembly is matched by simple name only, whatever its version.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null)
                return loaded;
            foreach (var codeBase in this.codeBases)
            {
                // Looks only for "<Name>.dll" in each folder. Returning null lets the resolution
                // fail or fall to other handlers.
                var path = Path.Combine(codeBase, name.Name + ".dll");
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            return null;
        }

        /// <summary>
        /// An application may ship its own copy of a host assembly (the SDK). If that copy is older than
        /// the host's, it is deleted, so that the host's copy is used.
        /// </summary>
        public static void DeleteOverridableAssemblyIfOlder(AssemblyName hostAssembly, string applicationPath)
        {
            // Only a strictly older version is deleted; an equal or newer one is kept. A file that
            // is not an assembly makes GetAssemblyName throw.
            if (string.IsNullOrEmpty(applicationPath))
                return;
            var path = Path.Combine(applicationPath, hostAssembly.Name + ".dll");
            if (!File.Exists(path))
                return;
            var own = AssemblyName.GetAssemblyName(path);
            if (own.Version < hostAssembly.Version)
                File.Delete(path);
        }

        /// <summary>
        /// A null lease gives this object an infinite lifetime, so it lives until its domain is
        /// unloaded.
        /// </summary>
        public override object InitializeLifetimeService() => null;
    }
}
