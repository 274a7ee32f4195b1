using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVITOR.Utils;
using System.Diagnostics;
using System.Web;

namespace GARTANO
{
    /// <summary>
    /// We require at most one lock per session. That lock is pooled.
    /// </summary>
    static class SessionLockPool
    {
        /// <summary>
        /// Released locks waiting for reuse. AddFirst on release and RemoveFirst on allocate hand
        /// out the most recently released lock first.
        /// </summary>
        static LinkedList<RefCountedReaderWriteLock> lockPool
            = new LinkedList<RefCountedReaderWriteLock>();
        /// <summary>
        /// Locks in use, one entry per session however many callers share it. This dictionary is
        /// also the monitor that guards both collections.
        /// </summary>
        static Dictionary<string, RefCountedReaderWriteLock> activeLocks
            = new Dictionary<string, RefCountedReaderWriteLock>();

        /// <summary>
        /// Allocate an GARTANO lock for given session.
        /// </summary>
        /// <param name="sessionId">
        /// Session id for the sessions whose lock is allocated for.
        /// </param>
        /// <returns>
        /// A ReaderWriterLock instance for use with session files.
        /// </returns>
        public static ReaderWriterLock AllocateLock(string sessionId)
        {
            RefCountedReaderWriteLock holder = null;

            // Both collections change under this one lock, so a holder is never in the pool and
            // the map at the same time.
            lock(activeLocks)
            {
                // Increase ref count if needed
                if(activeLocks.TryGetValue(sessionId, out holder))
                {
                    // Another caller of the same session already holds this lock, so the same
                    // ReaderWriterLock is shared and only the count grows.
                    ++holder.refCount;
                }
                else
                {
                    if(lockPool.Count > 0)
                    {
                        holder = lockPool.First.Value;
                        lockPool.RemoveFirst();
                    }
                    else
                    {
                        holder = new RefCountedReaderWriteLock();
                    }

                    holder.refCount = 1;
                    activeLocks[sessionId] = holder;
                }
            }

            return holder.rwLock;
        }

        /// <summary>
        /// Release a previously allocated lock from the pool.
        /// </summary>
        /// <param name="sessionId">Session id for the session whose lock is released.</param>
        public static void ReleaseLock(string sessionId)
        {
            RefCountedReaderWriteLock holder = null;
            lock(activeLocks)
            {
                // Releasing an id that has no active lock is a no-op. This includes releasing more
                // times than allocated, because the entry is removed at zero.
                if(activeLocks.TryGetValue(sessionId, out holder))
                    --holder.refCount;
                else
                    return;

                // A lock still held at release time is logged as fatal and released, so it does
                // not go back into the pool held.
                if (holder.rwLock.IsReaderLockHeld || holder.rwLock.IsWriterLockHeld)
                {
                    Helper.WriteToApplicationLog("FATAL. Lock pooled before release: "
                        + HttpContext.Current.Request.RawUrl, EventLogEntryType.Error, true, "");

                    holder.rwLock.ReleaseLock();
                }

                // Only the last release returns the lock to the pool. The session then has no lock
                // until it is allocated again.
                if(holder.refCount == 0)
                {
                    lockPool.AddFirst(holder);
                    activeLocks.Remove(sessionId);
                }
            }
        }

        class RefCountedReaderWriteLock
        {
            public int refCount;
            public ReaderWriterLock rwLock = new ReaderWriterLock();
        }
    }
}
