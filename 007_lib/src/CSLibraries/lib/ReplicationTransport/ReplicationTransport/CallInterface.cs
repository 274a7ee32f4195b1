/*
 * Exposes the replication operations to COM clients under fixed GUIDs, with each method passing
 * its arguments unchanged to one ReplicationClass held by the object. That instance, and the
 * transport plugin it stores, lives as long as the COM object, so Cancel only reaches a transfer
 * started through the same object. ClassInterfaceType.None means clients see only
 * IReplicationTransport, not a generated class interface.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviRel.ReplicationTransport
{
    [Guid("41325682-DDD7-55C4-97E7-8075E5BF7F8B")]
    [ComVisible(true)]
    public interface IReplicationTransport
    {
        void ProcessDirectory(string directoryString, string passkey, string connectionString);

        void ProcessPackages(string directoryString, string passkey, string connectionString, string vaultGuid, string vaultName);

        void ProcessPackagesFinalize(string directorySelected, string connectionString);

        void Cancel();
    }


    [ClassInterface(ClassInterfaceType.None)]
    [Guid("5D2B425D-42B4-57DF-8C98-EBCFDF6248BB")]
    [ComVisible(true)]
    public class CallInterface : IReplicationTransport
    {
        /// <summary>
        /// Created with the object and shared by all four methods.
        /// </summary>
        IntermediateReplication.ReplicationClass rc = new IntermediateReplication.ReplicationClass();

        #region IReplicationTransport Members

        public void ProcessDirectory(string directoryString, string passkey, string connectionString)
        {
            rc.ProcessDirectory(directoryString, passkey, connectionString);
        }

        public void ProcessPackages(string directoryString, string passkey, string connectionString, string vaultGuid, string vaultName)
        {
            rc.ProcessPackages(directoryString, passkey, connectionString, vaultGuid, vaultName);
        }

        public void ProcessPackagesFinalize(string directorySelected, string connectionString)
        {
            rc.ProcessPackagesFinalize(directorySelected, connectionString);
        }

        public void Cancel()
        {
            rc.Cancel();
        }

        #endregion
    }
}
