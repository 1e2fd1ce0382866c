/*
 * Declares a disposable cache connection with a configure step and a typed accessor for the
 * underlying connection.
 */
using System;

namespace ZalmeVan.Essentials.Core.Caching.Abstract
{
    public interface ICacheConnection : IDisposable
    {
        void Configure();
        T GetConnection<T>();
    }
}
