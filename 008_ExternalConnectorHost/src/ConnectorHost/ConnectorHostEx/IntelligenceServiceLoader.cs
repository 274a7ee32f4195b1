using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.IntelligenceServiceHosting;
using CyviRelAPI;
using System.Linq;
using CyviRel.ExternalConnectorHost.Json;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// A loader for loading intelligence services from an application
    /// </summary>
    public class IntelligenceServiceLoader
    {
    }
}
