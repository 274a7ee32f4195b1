namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    using CyviRel.Extensibility.Common;
    using System;
    using System.Runtime.Remoting;

    internal static class RemoteHandle
    {
        /// <summary>
        /// Creates a new lifetime-managed handle with the given reference and domain.
        /// </summary>
        /// <typeparam name="TType">The type of the handle.</typeparam>
        /// <param name="reference">The reference to the handle.</param>
        /// <param name="domain">The remote domain that holds the reference.</param>
        /// <returns>A newly created handle.</returns>
        public static RemoteHandle<TType> Wrap<TType>(this TType reference, RemoteDomain domain)
            where TType : class
        {
            return new RemoteHandle<TType>(reference, domain);
        }
    }

    /// <summary>
    /// A class that will consult the .NET lifetime-management framework with handles
    /// and look up objects from another app-domains and keep them alive for as long
    /// as long there are active proxies hanging around.
    /// </summary>
    /// <typeparam name="TType">The type of the object managed by the handle.</typeparam>
    public class RemoteHandle<TType>
        : MarshalByRefObject, IDisposable
        where TType : class
    {
        public TType Value { get; }
        public RemoteDomain RemoteDomain { get; }

        /// <summary>
        /// Our sponsor for the lifetime-management framework.
        /// </summary>
        private Sponsor Sponsor { get; set; }

        public RemoteHandle(TType reference, RemoteDomain domain)
        {
            if (null == reference)
                throw new ArgumentNullException("reference");

            this.Value = reference;
            // The domain is only stored here. Its sponsorship is owned by the RemoteDomain itself.
            this.RemoteDomain = domain;

            // Register with the lifetime-management system.
            this.Sponsor = new Sponsor();
            // Only the wrapped reference is sponsored, and only when it is a MarshalByRefObject
            // proxy.
            this.Sponsor.Register(reference as MarshalByRefObject);
        }

        ~RemoteHandle()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            try
            {
                // Value is disposed only on an explicit Dispose, not from the finalizer, because
                // finalization order across objects is not defined.
                if (isDisposing && Value is IDisposable disposable)
                    disposable.Dispose();

                Sponsor.UnregisterAll();
            }
            catch (RemotingException) { }
        }
    }
}
