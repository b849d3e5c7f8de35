/*
 * Abstract base that gives each derived instance its own SafeLock, exposed to subclasses as
 * SyncRoot.
 */
namespace Pridavan.Base.Core
{
    public abstract class BaseSynchronised
    {
        protected SafeLock SyncRoot { get; private set; }

        protected BaseSynchronised()
        {
            this.SyncRoot = new SafeLock();
        }
    }
}
