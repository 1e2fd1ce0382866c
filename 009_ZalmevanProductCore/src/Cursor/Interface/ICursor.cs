using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Cursor.Interface
{
    /// <summary>
    /// Cursor interface for common actions.
    /// </summary>
    public interface ICursor : IDisposable
    {
        /// <summary>
        /// Get the closed status of cursor.
        /// </summary>
        bool IsClosed { get; }

        /// <summary>
        /// Use to fetch the next item.
        /// </summary>
        T FetchNext<T>(out bool hasNext);

        /// <summary>
        /// Use to fetch forward with 500 items in one list. The count can be configured by using fetchForward API.
        /// </summary>
        IList<T> FetchForward<T>();

        /// <summary>
        /// Use to fetch forward with custom size in one list.
        /// </summary>
        IList<T> FetchForward<T>(int size);

        /// <summary>
        /// Use to fetch cursor result set by using foreach() custom rows.
        /// </summary>
        IEnumerable<T> Fetch<T>();

        /// <summary>
        /// Close the cursor.
        /// </summary>
        bool closeCursor();
    }
}
