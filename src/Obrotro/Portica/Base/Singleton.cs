namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The one instance of T, created on first use (thread-safe). Release forgets it; the next Instance makes a new one.
    /// Each T has its own lock, so T's constructor may use other singletons.
    /// </summary>
    public static class Singleton<T> where T : class, new()
    {
        private static readonly object _lock = new object();
        private static volatile T _instance;

        public static T Instance
        {
            get
            {
                T instance = _instance;
                if (instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new T();
                        }
                        instance = _instance;
                    }
                }
                return instance;
            }
        }

        public static void Release()
        {
            lock (_lock)
            {
                _instance = null;
            }
        }
    }
}
