/*
 * Finds the remote domain hosting an application, by application GUID.
 */
using CyviRel.Extensibility.Common;
using System;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    public interface IRemoteDomainMap
    {
        RemoteDomain GetRemoteDomainByApplicationGuid(Guid applicationGuid);
    }
}
