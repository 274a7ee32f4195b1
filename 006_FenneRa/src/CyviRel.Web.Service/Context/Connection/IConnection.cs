/*
 * Contract for a connection that takes a computer name and reaches vaults by GUID string, exposing
 * the server application, the vaults on the server, the current vault and an authentication token.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CyviRelAPI;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Context.Connection
{
    public interface IConnection
    {
        void SetComputerName(string name);
        Vault LogInToVault(string guid);
        Vault GetVault(string guid);
        Vault GetActiveVault(string guid);
        /// <summary>
        /// Returned as a ConcurrentDictionary keyed by string, so callers on several threads can
        /// read and update it without their own locking.
        /// </summary>
        ConcurrentDictionary<string, Vault> GetAllActiveVaults();
        CyviRelServerApplication Application { get; }
        IEnumerable<VaultOnServer> Vaults { get; }
        Vault Vault { get; }
        Authentication AuthenticationToken { get; }
    }
}
