using System;

namespace Zalmevan.ProductCore.Essentials.Certificate.Crypto
{
    /// <summary>
    /// Dispose pattern for the crypto wrappers: CleanUp runs once, with viaDispose true from Dispose
    /// and false from the finalizer.
    /// </summary>
    public abstract class DisposeableObject : IDisposable
    {
        private bool disposed;

        protected bool IsDisposed
        {
            get { return disposed; }
        }

        ~DisposeableObject()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool viaDispose)
        {
            if (disposed) return;
            disposed = true;
            CleanUp(viaDispose);
        }

        protected abstract void CleanUp(bool viaDispose);

        protected void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(GetType().Name);
        }
    }
}
