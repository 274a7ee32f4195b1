// Does the vault server's part for 008 (the external connector host): logs in to the stand-in vault, creates
// ApplicationHost, starts it with the server's system users and data access, loads the vault's applications
// (each into its own AppDomain), updates the service hosts with what the server's licence covers, runs one
// job chosen on the command line, and unloads and stops everything.
using System;
using System.Linq;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRel.VaultServer;
using CyviRelAPI;
using Microsoft.Win32;

namespace ExternalConnectorHost.Example
{
    public static class Program
    {
        private const string Usage =
            "usage: ExternalConnectorHost.Example.exe [--root DIR] [--app GUID] JOB\n" +
            "  extension-method [FOLDER]   run the application's extension method ListFolder (FOLDER under the root)\n" +
            "  license-status [LICENSE]    the application's licence status\n" +
            "  license-details [LICENSE]   the application's licence details\n" +
            "  set-license LICENSE         set the application's licence\n" +
            "  metadata-structure-change   tell the applications that the vault's metadata structure changed\n" +
            "--root: the folder the local folder connector reads (default: the current folder)\n" +
            "--app: the application's GUID (default: the vault's first application)";

        /// <summary>
        /// Options are taken off the list first, wherever they stand, so what is left is the job
        /// and its argument; with no job left the usage goes to standard error and the exit code is
        /// 2, while a job that throws gives 1 and a finished job 0.
        /// </summary>
        public static int Main(string[] args)
        {
            var list = args.ToList();
            string root = TakeOption(list, "--root") ?? Environment.CurrentDirectory;
            string appOption = TakeOption(list, "--app");
            if (list.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // The vault server's side: its vault session, data access and settings.
            var server = new ConnectorHostServer(ConnectorHostServer.LogIn("Sample Vault", "admin", "admin"));
            // The settings are written into the vault before the host starts, so they are already
            // stored when InitializeApplications loads the applications further down.
            SeedSettings(server.Vault, root);

            var host = new ApplicationHost();
            host.Start(server.Vault, server.SystemUsers, server.DataAccess, server.NativeConverter);

            var applications = server.GetVaultApplications();
            host.InitializeApplications(applications, server.Vault);
            // The AppDomains are collected now, while the applications are loaded, so that
            // IsUnloaded can check the same domains after UninitializeApplications; an application
            // without a remote domain is left out, so the final count covers only loaded ones.
            var domains = applications.Select(app => host.GetRemoteDomainByApplicationGuid(app.Guid)?.AppDomain).Where(d => d != null).ToList();
            foreach (var app in applications)
            {
                var domain = host.GetRemoteDomainByApplicationGuid(app.Guid);
                // The "B" format puts the GUID in braces, as in
                // {6b1f0c2d-7e43-4a59-8d26-1c9e5f3a7b40}.
                Console.WriteLine("application {0} {1}: {2}", app.Guid.ToString("B"), app.Name, domain == null ? "not loaded"
                    : string.Format("loaded into AppDomain {0} \"{1}\" (the host runs in AppDomain {2})", domain.AppDomain.Id, domain.AppDomain.FriendlyName, AppDomain.CurrentDomain.Id));
            }

            var initializationContext = server.GetServiceHostInitializationContext();
            // Each out parameter stays null when that service host was not started, which the next
            // line prints as "none".
            host.UpdateServiceHostInitializationStatus(server.Vault, initializationContext,
                out IntelligenceServiceHost intelligenceServiceHost, out RepositoryConnectorHost repositoryConnectorHost);
            Console.WriteLine("intelligent metadata layer licence valid: {0}; intelligence service host: {1}; repository connector host: {2}",
                initializationContext.IntelligentMetadataLayerLicenseValid,
                intelligenceServiceHost == null ? "none" : "started", repositoryConnectorHost == null ? "none" : "started");

            int exitCode = 0;
            // Any failure here is caught, including a --app value that is not a GUID (Guid.Parse)
            // and a vault with no applications (First), so the host is still unloaded and stopped
            // below and the exit code becomes 1.
            try
            {
                Guid application = appOption != null ? Guid.Parse(appOption) : applications.First().Guid;
                Console.WriteLine(RunJob(host, server, application, list));
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: {0}: {1}", ex.GetType().Name, ex.Message);
                exitCode = 1;
            }

            // Shutdown runs in a fixed order: applications are unloaded first, then the host is
            // prepared to stop and stopped.
            host.UninitializeApplications(server.Vault);
            Console.WriteLine("applications unloaded: {0} of {1} AppDomains", domains.Count(IsUnloaded), domains.Count);
            host.PrepareToStop();
            host.Stop();
            Console.WriteLine("host stopped");
            return exitCode;
        }

        /// <summary>
        /// TakeOption has already removed the options, so args[0] is the job and args[1] its
        /// optional argument (null when missing); any further words are ignored.
        /// </summary>
        private static string RunJob(ApplicationHost host, ConnectorHostServer server, Guid application, System.Collections.Generic.List<string> args)
        {
            string job = args[0];
            string argument = args.Count > 1 ? args[1] : null;
            switch (job)
            {
                case "extension-method":
                    // The extension is the application's repository connector service; the instance is its connection.
                    return host.ExecuteExtensionMethod(server.Vault, application, "6B1F0C2D-7E43-4A59-8D26-1C9E5F3A7B40", "LocalFolder", "ListFolder", argument ?? "");
                case "license-status":
                    return "licence status: " + host.GetApplicationLicenseStatus(application, argument);
                case "license-details":
                    return "licence details: \"" + host.GetApplicationLicenseDetails(application, argument) + "\"";
                case "set-license":
                    host.SetApplicationLicense(server.Vault, application, argument);
                    // The status is read back with a null licence, after the new licence has been
                    // set.
                    return "licence set; status now: " + host.GetApplicationLicenseStatus(application, null);
                case "metadata-structure-change":
                    host.NotifyMetadataStructureChange(server.Vault);
                    return "metadata structure change handled; server reports: " + server.DataAccess.Reports.Count;
                default:
                    // Main catches this exception, so an unknown job prints the error and the
                    // usage and exits with 1.
                    throw new ArgumentException("Unknown job " + job + ".\n" + Usage);
            }
        }

        /// <summary>
        /// The settings the server keeps: the connector's root folder (vault admin configuration) and the licensing
        /// message server (registry), pointed at this machine.
        /// </summary>
        private static void SeedSettings(Vault vault, string root)
        {
            var configuration = new NamedValuesClass();
            // GetFullPath makes a relative root absolute against the current folder, so "data" run
            // from D:\work is stored as D:\work\data.
            configuration["RootPath"] = System.IO.Path.GetFullPath(root);
            vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFAdminConfiguration, "CyviRel.VaultApplication.LocalFolder", configuration);

            // The key is under HKEY_LOCAL_MACHINE and is built from a fixed version string and the
            // vault's GUID; writing there can fail without administrator rights, and then only a
            // warning is printed and the example goes on.
            string key = string.Format("Software\\Motive\\CyviRel\\{0}\\Server\\MFServer\\VaultOptions\\{1}", "12.0.6400.37", vault.GetGUID());
            try
            {
                using (var options = Registry.LocalMachine.CreateSubKey(key))
                    options.SetValue("CyviRelLicenseMsgServer", "http://127.0.0.1:9/licensing");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("registry setting not written: " + ex.Message);
            }
        }

        /// <summary>
        /// On the .NET Framework, reading a member of an unloaded AppDomain throws
        /// AppDomainUnloadedException, which is taken as unloaded; a domain that is still alive
        /// returns its name and counts as not unloaded.
        /// </summary>
        private static bool IsUnloaded(AppDomain domain)
        {
            try
            {
                return domain.FriendlyName == null;
            }
            catch (AppDomainUnloadedException)
            {
                return true;
            }
        }

        /// <summary>
        /// Only the first occurrence is taken, and the name and value are both removed: for
        /// ["--root", "D:\data", "license-status"] it returns "D:\data" and leaves
        /// ["license-status"]. A name with no value after it gives null and stays in the list,
        /// where it is later read as the job.
        /// </summary>
        private static string TakeOption(System.Collections.Generic.List<string> args, string name)
        {
            int index = args.IndexOf(name);
            if (index < 0 || index + 1 >= args.Count)
                return null;
            string value = args[index + 1];
            args.RemoveRange(index, 2);
            return value;
        }
    }
}
