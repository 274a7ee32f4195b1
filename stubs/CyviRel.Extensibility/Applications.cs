// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// the vault application contract (applications, services, server access) that 008 hosts, written from its callers.
using System;
using System.Collections.Generic;
using CyviRelAPI;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>The vault (or a transaction of it) in which an application operation runs.</summary>
    public interface IOperationContext
    {
        Vault TransactionVault { get; }
    }

    /// <summary>What the host tells an application about itself and its vault.</summary>
    public interface IApplicationContext
    {
        Guid Guid { get; }
        string Name { get; }
        string Path { get; }
        string TempPath { get; }
        string LicenseCode { get; }
        Vault PermanentVault { get; }
        IServerAccess ServerAccess { get; }
    }

    /// <summary>A vault application: the class that the host creates in the application's AppDomain.</summary>
    public interface IApplication
    {
        void Initialize(IOperationContext operationContext, IApplicationContext applicationContext);
        void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext);
        void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext);

        /// <summary>The services of the application; null when it offers none.</summary>
        IEnumerable<IService> Services { get; }
    }

    /// <summary>An application whose use is controlled by its own licence.</summary>
    public interface ILicensedApplication
    {
        MFApplicationLicenseStatus GetApplicationLicenseStatus(string license);
        string GetApplicationLicenseDetails(string license);
        void SetApplicationLicense(string license);
    }

    /// <summary>A service offered by an application.</summary>
    public interface IService
    {
        Guid Guid { get; }
        string Name { get; }
    }

    /// <summary>A service with extension methods that the vault's clients can call.</summary>
    public interface IExtensionMethodTarget
    {
        bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method);
        string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input);
    }

    /// <summary>The server's operations that applications may call.</summary>
    public interface IServerAccess
    {
        ILicenseOperations License { get; }
        ILogOperations Log { get; }
        ITerminologyOperations Terminology { get; }
        IIntelligenceServiceOperations IntelligenceServices { get; }
        IExternalRepositoryOperations RepositoryConnectors { get; }
    }

    public interface ILicenseOperations
    {
        string GetLicenseSerialNumber();
        void SubmitLicensingMessage(string msgType, string senderName, string message);
    }

    public interface ILogOperations
    {
        void WriteToEventLog(string source, Exception ex);
    }

    public interface ITerminologyOperations
    {
        IEnumerable<Term> GetTerms(IOperationContext operationContext, IService service, string instance, string baseTerm, TermRelationFlags relationFlags);
    }

    public interface IIntelligenceServiceOperations
    {
        string GetTextContent(string filePath, int iMaxLength);
        void InvalidateIntelligenceProvider(IOperationContext operationContext, IIntelligenceService service, string providerId, bool recreate);
    }

    public interface IExternalRepositoryOperations
    {
        bool IsExtensionAuthenticationSet(string instance, CyviRel.Extensibility.Authentication.ExtensionAuthenticationSpecialUserType easut);
        void InvalidateRepositoryConnection(IOperationContext operationContext, IRepositoryConnectorService service, string connectionId, bool recreate);
        void NotifyIndexingOptionsChange(string repositoryName);
        void NotifyVaultStructureChange(string repositoryName);
    }
}

namespace CyviRel.Extensibility.Authentication
{
    /// <summary>The special users an application may ask about.</summary>
    public enum ExtensionAuthenticationSpecialUserType
    {
        None = 0,
        CommonUser = 1,
        Indexer = 2,
        Permissions = 3,
    }
}
