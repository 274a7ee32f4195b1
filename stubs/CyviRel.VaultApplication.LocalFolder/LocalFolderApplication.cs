// Stand-in for a third-party vault application (not shipped with these files): a repository connector
// over a local folder. Files become objects (type "file", id = path under the root) and subfolders become
// folders. The root folder is the vault's admin configuration value "RootPath" in the named value namespace
// "CyviRel.VaultApplication.LocalFolder". One extension method, "ListFolder", lists a folder as the
// connector sees it. The external connector host loads this assembly into the application's own AppDomain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.VaultApplication.LocalFolder
{
    public class LocalFolderApplication : MarshalByRefObject, IApplication
    {
        internal const string ConfigurationNamespace = "CyviRel.VaultApplication.LocalFolder";

        private LocalFolderService service;

        public IEnumerable<IService> Services => this.service == null ? null : new List<IService> { this.service };

        public void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            var configuration = operationContext.TransactionVault.NamedValueStorageOperations
                .GetNamedValues(MFNamedValueType.MFAdminConfiguration, ConfigurationNamespace);
            string root = configuration.Contains("RootPath") ? Convert.ToString(configuration["RootPath"]) : null;
            this.service = new LocalFolderService(applicationContext.Name, root);
        }

        public void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
            => Initialize(operationContext, applicationContext);

        public void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
            => this.service = null;

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The repository connector service: one connection, "LocalFolder", when a root folder is configured.</summary>
    public class LocalFolderService : MarshalByRefObject, IRepositoryConnectorService, IExtensionMethodTarget
    {
        public const string ConnectionId = "LocalFolder";

        private readonly string root;

        public LocalFolderService(string applicationName, string root)
        {
            this.Name = applicationName;
            this.root = root;
        }

        public Guid Guid { get; } = new Guid("6B1F0C2D-7E43-4A59-8D26-1C9E5F3A7B40");

        public string Name { get; }

        public IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool getAllConnectionIds)
            => Directory.Exists(this.root ?? "") ? new List<string> { ConnectionId } : new List<string>();

        public IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId)
        {
            if (connectionId != ConnectionId || !Directory.Exists(this.root ?? ""))
                throw new ArgumentException("No repository connection " + connectionId + ".");
            return new LocalFolderConnection(this.root);
        }

        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
            => instance == ConnectionId && method == "ListFolder";

        /// <summary>
        /// ListFolder: the input is a folder path under the root ("" or "/" for the root); the result lists its
        /// subfolders and files as the connector reports them (identities, names, sizes) in JSON.
        /// </summary>
        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            if (method != "ListFolder")
                throw new NotSupportedException("Unknown extension method " + method + ".");
            var connection = (LocalFolderConnection)CreateRepositoryConnection(operationContext, instance);
            var session = connection.OpenForApplication();
            var folder = new FolderIdentity(LocalFolderSession.ToId((input ?? "").Trim().Trim('/')));
            var contents = session.GetFolderContents(folder, null, null, null);
            var result = new JObject
            {
                ["folder"] = folder.Id,
                ["folders"] = new JArray(contents.Folders.Select(f => new JObject { ["id"] = f.Identity.Id, ["name"] = f.FolderInfo.Name })),
                ["objects"] = new JArray(contents.Objects.Select(o => new JObject
                {
                    ["type"] = o.ObjectVersionInfo.Type,
                    ["id"] = o.Identity.Id,
                    ["version"] = o.Identity.VersionId,
                    ["name"] = o.ObjectVersionInfo.Name,
                    ["size"] = o.ObjectVersionInfo.Files.Sum(f => f.Size),
                })),
            };
            return result.ToString(Formatting.None);
        }

        public override object InitializeLifetimeService() => null;
    }
}
