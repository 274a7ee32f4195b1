namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    using CyviRelAPI;
    using CyviRel.Common.Definitions;
    using CyviRel.Extensibility;
    using CyviRel.Extensibility.Applications;
    using CyviRel.Extensibility.Common;
    using System;
    using System.Runtime.Remoting;
    using System.Runtime.Serialization;

    /// <summary>
    /// Information about the vault in which the application is operating.
    /// </summary>
    [Serializable]
    public class VaultApplicationInfo : IApplicationContext
    {
        /// <summary>
        /// The sponsor used.
        /// </summary>
        [NonSerialized]
        private Sponsor Sponsor;

        /// <summary>
        /// The GUID of the application.
        /// </summary>
        public Guid Guid { get; internal set; }

        /// <summary>
        /// The name of the application.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// The path of the main directory of the app-def.
        /// </summary>
        public string Path { get; internal set; }
        /// <summary>
        /// The path of temporary directory for the application.
        /// </summary>
        public string TempPath { get; internal set; }

        /// <summary>
        /// The license code of the app. If null or whitespace, no license code has been set.
        /// </summary>
        public string LicenseCode { get; internal set; }

        /// <summary>
        /// Not set by the constructor. ApplicationHost.InitializeApplications assigns it, together
        /// with ServerAccess, before the info is handed to the application's domain.
        /// </summary>
        public Vault PermanentVault { get; internal set; }

        /// <summary>
        /// The server access for internal applications. 
        /// </summary>
        public IServerAccess ServerAccess { get; internal set; }

        /// <summary>
        /// The full path of the assembly containing the application class.
        /// </summary>
        public string AssemblyPath { get; set; }

        /// <summary>
        /// The class name of the application.
        /// </summary>
        public string ApplicationClassName { get; set; }

        /// <summary>
        /// Creates a new application info.
        /// </summary>
        /// <param name="guid">The GUID of the application.</param>
        /// <param name="name">The name of the application.</param>
        /// <param name="assembly">The relative assembly path of the application.</param>
        /// <param name="className">The class name of the application.</param>
        /// <param name="rootPath">The absolute root path of the application.</param>
        /// <param name="tempPath">The absolute temporary path of the application.</param>
        /// <param name="licenseCode">The license code of the application, if any.</param>
        public VaultApplicationInfo(
            Guid guid, 
            string name,
            string assembly,
            string className,
            string rootPath,
            string tempPath,
            string licenseCode)
        {
            // Every property is assigned here except PermanentVault and ServerAccess; those start
            // as null until the host fills them.
            this.Guid = guid;
            this.Name = name;
            this.AssemblyPath = assembly;
            this.ApplicationClassName = className;
            this.Path = rootPath;
            this.TempPath = tempPath;
            this.LicenseCode = licenseCode;
        }

        /// <summary>
        /// Called when deserialized.
        /// </summary>
        /// <param name="context">The context.</param>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context)
        {
            // The class is [Serializable], so each domain that receives it gets its own copy and
            // the sponsor field is not carried over. A fresh sponsor is built in the receiving
            // domain so the vault and server-access proxies keep their leases there.
            this.Sponsor = new Sponsor();
            // The as-cast yields null for values that are not remoting proxies, e.g. when the
            // application runs in the current domain.
            this.Sponsor.Register(this.PermanentVault as MarshalByRefObject);
            this.Sponsor.Register(this.ServerAccess as MarshalByRefObject);
        }
    }
}
