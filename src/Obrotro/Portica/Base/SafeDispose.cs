using System;
using System.Threading;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// IDisposable whose cleanup (SafeDisposeObj) runs once, however often Dispose is called.
    /// </summary>
    public abstract class SafeDispose : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                SafeDisposeObj(true);
            }
        }

        protected abstract void SafeDisposeObj(bool disposing);
    }
}
