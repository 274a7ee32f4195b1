/*
 * Records object versions by the logical size of their files, but only for connections whose
 * declaration turns on file tracking. UpdateTrackingState is called per connection to add or drop
 * that connection from the enabled set. TrackObject consults that set under a read lock and then
 * files each of the version's files into a two-level concurrent map: file size, then ObjVer to
 * object version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyviRel.Common.Types;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    public class ObjectTracker
        : IDisposable
    {
        private bool enabled = false;
        /// <summary>
        /// Holds the connection ids currently tracking files; it is read and changed only under
        /// rwLock.
        /// </summary>
        private readonly HashSet<string> enabledForSystems = new HashSet<string>();

        /// <summary>
        /// Keyed first by file LogicalSize, then by ObjVer, so one version with several files of
        /// different sizes appears under several sizes.
        /// </summary>
        private ConcurrentDictionary<long, ConcurrentDictionary<ObjVer,  CyviRel.Common.Types.ObjectVersion>> ObjectsByFileSize { get; set; }

        private ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();

        public ObjectTracker()
        {
            ObjectsByFileSize = new ConcurrentDictionary<long, ConcurrentDictionary<ObjVer,  CyviRel.Common.Types.ObjectVersion>>();
        }

        /// <summary>
        /// The id is always removed first and added back only when the handle is usable and
        /// TrackFiles is on; enabled then mirrors whether any id is left. A null handle, a null
        /// value or a connection that cannot open sessions simply drops the id.
        /// </summary>
        public void UpdateTrackingState(string connectionId, RemoteHandle<IRepositoryConnection> connectionHandle)
        {
            rwLock.EnterWriteLock();
            try
            {
                enabledForSystems.Remove(connectionId);

                if ((connectionHandle == null) || (connectionHandle.Value == null) || !connectionHandle.Value.CanOpenSessions)
                {
                    if (enabledForSystems.Count == 0)
                    {
                        this.enabled = false;
                    }
                    else
                    {
                        this.enabled = true;
                    }

                    return;
                }

                if (connectionHandle.Value.Declaration.DebugOptions.TrackFiles)
                {
                    enabledForSystems.Add(connectionId);
                }

                if (enabledForSystems.Count > 0)
                {
                    this.enabled = true;
                    return;
                }

                this.enabled = false;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        internal void TrackObject(string system, ObjectVersionEx objectVersion)
        {
            rwLock.EnterReadLock();
            try
            {
                // This quick flag check lets calls return early when no connection tracks files.
                if (!this.enabled)
                    return;


                if (!enabledForSystems.Contains(system))
                    return;
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            // The map work happens outside the lock because the concurrent dictionaries handle
            // their own synchronization.
            foreach(var file in objectVersion.Files)
                this.TrackFile(objectVersion, file);
        }

        private void TrackFile(ObjectVersionEx objectVersion, ObjectFile file)
        {
            var fileSetBySize = ObjectsByFileSize.GetOrAdd(file.LogicalSize, key => new ConcurrentDictionary<ObjVer, CyviRel.Common.Types.ObjectVersion>());

            ObjVer objver = new ObjVer(objectVersion.ObjectLevelInfo.ObjID, objectVersion.Version);

            // TryAdd keeps the first entry stored for an ObjVer, so tracking the same version
            // again changes nothing.
            fileSetBySize.TryAdd(objver, objectVersion);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    rwLock.Dispose();
                }

                // The lock is disposed only when called through Dispose, but the reference is
                // cleared either way; disposedValue makes repeat calls do nothing.
                rwLock = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
