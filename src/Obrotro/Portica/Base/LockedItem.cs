using System;
using System.Threading;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The item of a LockedContainer, with the container's lock held until Dispose. Item may be null.
    /// </summary>
    public sealed class LockedItem<T> : IDisposable
    {
        private object _lock;
        private readonly T _item;

        internal LockedItem(object containerLock, Func<T> read)
        {
            Monitor.Enter(containerLock);
            _lock = containerLock;
            _item = read();
        }

        public T Item
        {
            get { return _item; }
        }

        public void Dispose()
        {
            object containerLock = _lock;
            if (containerLock != null)
            {
                _lock = null;
                Monitor.Exit(containerLock);
            }
        }
    }
}
