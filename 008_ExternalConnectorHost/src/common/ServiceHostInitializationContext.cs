// Added for the build: ServiceHostInitializationContext and HostMetadataRequest, written from their callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    using System;

    /// <summary>What the server knows when it asks the host to (re)start the service hosts.</summary>
    [Serializable]
    public class ServiceHostInitializationContext
    {
        /// <summary>Whether the vault's licence includes the intelligent metadata layer.</summary>
        public bool IntelligentMetadataLayerLicenseValid { get; set; }
    }
}

namespace CyviRel.ExternalConnectorHost.IntelligenceServiceHosting
{
    using System;
    using CyviRel.Extensibility.IntelligenceServices;

    /// <summary>A metadata request for intelligence providers: the files, the existing property values and custom data.</summary>
    [Serializable]
    public class HostMetadataRequest : MetadataRequest
    {
        /// <summary>
        /// Stores the three values as given; the Files and CustomData overrides hand back these
        /// same references unchanged.
        /// </summary>
        public HostMetadataRequest(CyviRelAPI.PropertyValues existingPropertyValues, FileContentSourceCollection files, string customData)
        {
            this.ExistingPropertyValues = existingPropertyValues;
            this.files = files;
            this.customData = customData;
        }

        private readonly FileContentSourceCollection files;
        private readonly string customData;

        /// <summary>
        /// Get-only, so the constructor is the one place it is set.
        /// </summary>
        public CyviRelAPI.PropertyValues ExistingPropertyValues { get; }

        public override FileContentSourceCollection Files => this.files;

        public override string CustomData => this.customData;
    }
}

namespace CyviRel.ExternalConnectorHost.ConfigurationHosting
{
    /// <summary>Configuration hosting (named by a using directive in ContextScopeFactory; nothing of it is called).</summary>
    internal static class ConfigurationHostingNamespace { }
}

namespace CyviRel.Common.Definitions.Identity
{
    /// <summary>Identity definitions (named by using directives; nothing of it is called).</summary>
    internal static class IdentityNamespace { }
}

namespace CyviRel.Common.Definitions
{
    /// <summary>Common definitions (named by using directives; nothing of it is called in 008).</summary>
    internal static class DefinitionsNamespace { }
}
