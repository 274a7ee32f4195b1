// Added for the build: ReaderWriterLockSlim extensions, written from their callers (not in the first commit).
namespace CyviRel.ExternalConnectorHost
{
    using System;
    using System.Threading;

    /// <summary>Read and write locks as IDisposable scopes: <c>using (rwLock.Read()) { ... }</c>.</summary>
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// The lock is taken before the scope exists, so if Enter throws there is nothing to
        /// release. The scope must be disposed on the thread that took the lock.
        /// </summary>
        public static IDisposable Read(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterReadLock();
            return new Scope(rwLock.ExitReadLock);
        }

        public static IDisposable Write(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterWriteLock();
            return new Scope(rwLock.ExitWriteLock);
        }

        /// <summary>Takes the write lock, waiting at most the given time.</summary>
        public static IDisposable Write(this ReaderWriterLockSlim rwLock, int millisecondsTimeout)
        {
            // On timeout no lock is held and no scope is returned; the caller gets a
            // TimeoutException.
            if (!rwLock.TryEnterWriteLock(millisecondsTimeout))
                throw new TimeoutException("The write lock was not acquired in " + millisecondsTimeout + " ms.");
            return new Scope(rwLock.ExitWriteLock);
        }

        private sealed class Scope : IDisposable
        {
            private Action exit;

            public Scope(Action exit) { this.exit = exit; }

            /// <summary>
            /// Dispose is idempotent: clearing the action stops a second Dispose from exiting the
            /// lock twice.
            /// </summary>
            public void Dispose()
            {
                this.exit?.Invoke();
                this.exit = null;
            }
        }
    }
}
