/*
 * Re-entrant lock built on Monitor that waits at most 60 seconds to acquire and throws on timeout.
 * It tracks its owning thread and recursion depth itself. Enter returns a disposable token whose
 * Dispose releases one level, so callers use it in a using block. Exit releases one level directly
 * after a successful TryEnter.
 */
using System;
using System.Threading;

namespace Pridavan.Base.Core
{
    public class SafeLock
    {
        // Members
        private static readonly TimeSpan smTimeout = TimeSpan.FromSeconds(60.0);
        private Thread mOwner;
        private object mSync;
        private int mCount;

        // Properties
        public static TimeSpan Timeout
        {
            get { return smTimeout; }
        }

        // Constructors
        public SafeLock()
        {
            mSync = new object();
        }

        /// <summary>
        /// Runs only after Monitor.TryEnter has succeeded, so the current thread already holds the
        /// monitor. A nested entry by the same thread raises the depth: two nested Enter calls give
        /// mCount 2, and the owner is cleared only when both are released.
        /// </summary>
        private void Entered()
        {
            if (mOwner == null)
            {
                this.mOwner = Thread.CurrentThread;
                this.mCount = 1;
            }
            else if (this.mOwner == Thread.CurrentThread)
            {
                this.mCount++;
            }
            else
            {
                throw new Exception("Lock held by another owner");
            }
        }

        /// <summary>
        /// Ownership is checked before Monitor.Exit, so a thread that does not hold the lock gets
        /// this exception instead of Monitor's. Each Release undoes exactly one Monitor entry,
        /// which keeps the monitor in step with mCount.
        /// </summary>
        private void Release()
        {
            if (this.mOwner != Thread.CurrentThread)
            {
                throw new Exception("Need to own the lock to release it.");
            }

            this.mCount--;
            if (this.mCount == 0)
            {
                mOwner = null;
            }
            Monitor.Exit(this.mSync);
        }

        public IDisposable Enter()
        {
            if (!TryEnter())
            {
                throw new Exception("Timeout obtaining lock");
            }
            return new SafeLockDisposable(this);
        }

        public void Exit()
        {
            Release();
        }

        public bool TryEnter()
        {
            if (Monitor.TryEnter(this.mSync, SafeLock.Timeout))
            {
                this.Entered();
                return true;
            }
            return false;
        }

        // Nested types
        private struct SafeLockDisposable : IDisposable
        {
            // Members
            private SafeLock mOwner; 

            // Constructors
            public SafeLockDisposable(SafeLock owner)
            {
                this.mOwner = owner;
            }

            void IDisposable.Dispose()
            {
                this.mOwner.Release();
            }
        }
    }
}
