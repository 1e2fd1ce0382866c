/*
 * Minimal table cache contract that exposes only a settable string id.
 */
#region namespace
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate.Criterion;
using StackExchange.Redis;
#endregion

namespace Zalmevan.ProductCore.Essentials.Caching;

public interface ITableCache
{
    string id { get; set; }

}
