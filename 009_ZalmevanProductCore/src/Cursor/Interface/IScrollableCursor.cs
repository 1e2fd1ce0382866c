using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Cursor.Interface
{
    /// <summary>
    /// Cursor interface for scrollable cursor.
    /// </summary>
    public interface IScrollableCursor : ICursor, IDisposable
    {
        /// <summary>
        /// Use to fetch the previous item.
        /// </summary>
        T FetchBack<T>();

        /// <summary>
        /// Use to fetch the back side with specified count of items in one list.
        /// </summary>
        IList<T> FetchBackWard<T>(int size);

        /// <summary>
        /// Use to fetch list of item from back.
        /// </summary>
        IList<T> FetchBackWard<T>();
    }
}
