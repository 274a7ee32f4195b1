namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
    using System;

    using CyviRelAPI;
    using CyviRel.Extensibility.Applications;

    /// <summary>
    /// Information about the vault in which the application is operating.
    /// </summary>
    [Serializable]
    class OperationContext : IOperationContext
    {
        /// <summary>
        /// The vault OR a transaction within it.
        /// </summary>
        public Vault TransactionVault { get; internal set; }
    }
}
