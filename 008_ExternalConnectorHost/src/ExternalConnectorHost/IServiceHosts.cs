/*
 * Exposes the intelligence service host and the repository connector host together, so callers can
 * reach either one through a single reference.
 */
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    /// <summary>
    /// Access to both service hosts.
    /// </summary>
    public interface IServiceHosts
    {
        IntelligenceServiceHost IntelligenceServiceHost { get; }
        RepositoryConnectorHost RepositoryConnectorHost { get; }
    }
}
