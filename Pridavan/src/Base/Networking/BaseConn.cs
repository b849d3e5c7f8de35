/*
 * Abstract named connection that inherits the lock-guarded disposal of BaseDisposable and supplies
 * an empty Dispose(bool) for subclasses to extend.
 */
using Pridavan.Base.Core;

namespace Pridavan.Base.Networking
{
    public abstract class BaseConn : BaseDisposable
    {
        // Properties
        public string Name { get; private set; }

        protected BaseConn(string name)
        {
            this.Name = name;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
