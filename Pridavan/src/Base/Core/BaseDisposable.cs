/*
 * Abstract base that routes IDisposable.Dispose through a per-instance SafeLock, so the derived
 * Dispose(bool) runs at most once per object. IsDisposing and IsDisposed are both set under that
 * lock, which makes a repeated or re-entrant call return early. Derived classes implement
 * Dispose(bool) and can call DisposeObject to release their members while ignoring any exceptions
 * those members throw.
 */
using System;

using Pridavan.Base.Logging;

namespace Pridavan.Base.Core
{
    public abstract class BaseDisposable : IDisposable
    {
        // Properties
        protected SafeLock SyncRoot { get; private set; }
        public bool IsDisposed { get; private set; }
        public bool IsDisposing { get; private set; }

        // Constructor
        public BaseDisposable()
        {
            this.SyncRoot = new SafeLock();
        }

        // Actual dispose method
        protected abstract void Dispose(bool disposing);

        // Dispose an object
        protected T DisposeObject<T>(T obj) where T : IDisposable
        {
            // After disposing a non-null object it returns default(T), so callers write field =
            // DisposeObject(field) to clear the field in the same step.
            if (null != obj)
            {
                try
                {
                    obj.Dispose();
                }
                catch { }
                finally
                {
                    obj = default(T);
                }
            }

            return obj;
        }

        // Dispose
        public void Dispose()
        {
            LOG.DEBUG("Disposing {0}", GetType().FullName);
            using (SyncRoot.Enter())
            {
                if (this.IsDisposed || this.IsDisposing)
                    return;

                this.IsDisposing = true;

                try
                {
                    // IsDisposed is set only if Dispose(true) returns normally. On failure the
                    // error is logged and rethrown while IsDisposing stays true, so later calls
                    // return without retrying.
                    Dispose(true);
                    this.IsDisposed = true;
                }
                catch (Exception ex)
                {
                    LOG.ERROR("Failed to dipose!", ex);
                    throw ex;
                }
            }
        }
    }
}
