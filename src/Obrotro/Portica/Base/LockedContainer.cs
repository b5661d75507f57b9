namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Holds one item behind a lock. GetLockedItem takes the lock until the returned LockedItem is disposed.
    /// The lock is reentrant.
    /// </summary>
    public class LockedContainer<T>
    {
        private readonly object _lock = new object();
        private T _item;

        public void SetItem(T item)
        {
            lock (_lock)
            {
                _item = item;
            }
        }

        public LockedItem<T> GetLockedItem()
        {
            return new LockedItem<T>(_lock, () => _item);
        }
    }
}
