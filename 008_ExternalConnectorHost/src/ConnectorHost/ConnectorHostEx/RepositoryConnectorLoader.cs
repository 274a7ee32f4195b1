using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using CyviRelAPI;
using System.Linq;
using CyviRel.ExternalConnectorHost.Json;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// A loader for loading repository connectors from an application
    /// </summary>
    public class RepositoryConnectorLoader
    {
    }
}
