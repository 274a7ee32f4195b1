/*
 * Tests the external connector host against a local vault server in three areas. The first is a
 * vault application loaded in its own AppDomain and called through its extension method until it
 * is unloaded. The others are the restoring of exceptions that failed to cross a domain boundary,
 * and the JSON form of the indexing state. StartHost and TempRepository give each test its own
 * host and small folder repository, and each test tears down what it started.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.Json;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRel.VaultServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.Tests
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel, so these tests do not overlap
    /// with the other ApplicationHost tests.
    /// </summary>
    [Collection("ApplicationHost")]
    public class ExternalConnectorHostTests
    {
        /// <summary>
        /// Passed as the service argument of ExecuteExtensionMethod.
        /// </summary>
        const string ConnectorService = "6B1F0C2D-7E43-4A59-8D26-1C9E5F3A7B40";

        /// <summary>The vault server's part, as the example does it: a started host with the vault's applications loaded.</summary>
        static (ApplicationHost host, ConnectorHostServer server, Guid application) StartHost(string root)
        {
            var server = new ConnectorHostServer(ConnectorHostServer.LogIn("Sample Vault", "admin", "admin"));
            var configuration = new CyviRelAPI.NamedValuesClass();
            configuration["RootPath"] = root;
            server.Vault.NamedValueStorageOperations.SetNamedValues(CyviRelAPI.MFNamedValueType.MFAdminConfiguration, "CyviRel.VaultApplication.LocalFolder", configuration);
            var host = new ApplicationHost();
            host.Start(server.Vault, server.SystemUsers, server.DataAccess, server.NativeConverter);
            var applications = server.GetVaultApplications();
            host.InitializeApplications(applications, server.Vault);
            // The test takes the first loaded application to be the folder connector that the
            // configuration points at root.
            return (host, server, applications.First().Guid);
        }

        static string TempRepository()
        {
            string root = Path.Combine(Path.GetTempPath(), "cyvirel-connector-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            // "hello" is 5 bytes and "world!" is 6 bytes; the listing test checks the 6.
            File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "world!");
            return root;
        }

        [Fact]
        public void VaultApplicationRunsInItsOwnDomainAndServesItsExtensionMethodUntilUnloaded()
        {
            string root = TempRepository();
            var (host, server, application) = StartHost(root);
            var domain = host.GetRemoteDomainByApplicationGuid(application).AppDomain;
            // The application's domain id differs from the test's own domain id, which shows that
            // the application was loaded apart from the test.
            Assert.NotEqual(AppDomain.CurrentDomain.Id, domain.Id);

            // Without the intelligent metadata layer licence no service host starts.
            var context = server.GetServiceHostInitializationContext();
            Assert.False(context.IntelligentMetadataLayerLicenseValid);
            // Both out values come back null, and the host's own RepositoryConnectorHost stays
            // null as well.
            host.UpdateServiceHostInitializationStatus(server.Vault, context,
                out IntelligenceServiceHost intelligenceServiceHost, out RepositoryConnectorHost repositoryConnectorHost);
            Assert.Null(intelligenceServiceHost);
            Assert.Null(repositoryConnectorHost);
            Assert.Null(host.RepositoryConnectorHost);

            // Listing "sub" returns ids relative to the root with forward slashes, so b.txt
            // appears as "sub/b.txt" with a size of 6, the bytes in "world!".
            var listing = JObject.Parse(host.ExecuteExtensionMethod(server.Vault, application, ConnectorService, "LocalFolder", "ListFolder", "sub"));
            Assert.Equal("sub/b.txt", (string)listing["objects"][0]["id"]);
            Assert.Equal(6, (int)listing["objects"][0]["size"]);
            Assert.Equal(CyviRelAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusNotLicenseControlled, host.GetApplicationLicenseStatus(application, null));

            // The mistake the code checks for: an application GUID that no loaded application has.
            var unknown = Assert.Throws<Exception>(() => host.ExecuteExtensionMethod(server.Vault, Guid.Empty, ConnectorService, "LocalFolder", "ListFolder", ""));
            Assert.Contains("not found", unknown.Message);

            host.UninitializeApplications(server.Vault);
            host.PrepareToStop();
            host.Stop();
            // After Stop the application's domain is unloaded, so any access to it throws
            // AppDomainUnloadedException.
            Assert.Throws<AppDomainUnloadedException>(() => domain.FriendlyName);
            Assert.Empty(server.DataAccess.Reports);
            Directory.Delete(root, true);
        }

        [Fact]
        public void CrossDomainExceptionIsRestoredFromTheStoredSerializationOfTheCapturedFrame()
        {
            var storage = new CrossDomainExceptionStorage();
            var original = new InvalidOperationException("lost across the domain boundary");
            // Uses the CrossAppDomain streaming context, so the stored bytes match what a domain
            // crossing would produce.
            var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain));
            var stream = new MemoryStream();
            formatter.Serialize(stream, original);

            var restored = storage.Capture(() =>
            {
                // Push and Pop frame the stored bytes for this call; Set and Clean must run
                // between them.
                CrossDomainExceptionStorage.Local.Push();
                try
                {
                    CrossDomainExceptionStorage.Local.Set(stream.ToArray());
                    // Clean replaces the SerializationException with the exception deserialized
                    // from the stored bytes, so Capture returns the original type and message.
                    return CrossDomainException.Clean(new SerializationException("could not cross"));
                }
                finally
                {
                    CrossDomainExceptionStorage.Local.Pop();
                }
            });

            Assert.IsType<InvalidOperationException>(restored);
            Assert.Equal(original.Message, restored.Message);
            // After Pop, nothing remains stored.
            Assert.Null(CrossDomainExceptionStorage.Local.Get());
            var other = new ArgumentException("kept");
            // An exception that needs no restoring comes back as the same instance.
            Assert.Same(other, CrossDomainException.Clean(other));
            // Format starts with the full type name and the message, in the same way as
            // Exception.ToString.
            Assert.StartsWith("System.ArgumentException: kept", CrossDomainException.Format(other));
            // A type that cannot be resolved binds to CrossDomainException, so deserializing an
            // unknown exception still yields an object.
            Assert.Equal(typeof(CrossDomainException), new ExceptionBinder().BindToType("No.Such.Assembly", "No.Such.Type"));
        }

        [Fact]
        public void JsonUtilitiesUseDataMemberNamesAndOmitNulls()
        {
            string json = JsonUtilities.ToJSON(new IndexingState { Version = IndexingState.CurrentVersion, CrawlerPosition = "{\"folders\":[]}" });
            // The JSON uses the DataMember names "version" and "crawlerState", leaves out the null
            // IndexQuickly, and stores CrawlerPosition as an escaped string; the version number 2
            // is CurrentVersion.
            Assert.Equal("{\"version\":2,\"crawlerState\":\"{\\\"folders\\\":[]}\"}", json);
            var state = JsonUtilities.FromJSON<IndexingState>(json);
            Assert.Equal(2, state.Version);
            Assert.Equal("{\"folders\":[]}", state.CrawlerPosition);
            // The omitted field reads back as null.
            Assert.Null(state.IndexQuickly);
        }
    }
}
