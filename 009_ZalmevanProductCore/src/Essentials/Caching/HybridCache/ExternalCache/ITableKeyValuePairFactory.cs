/*
 * Creates TableKeyValuePair instances for the external cache, and reports the concrete type of the
 * instances it creates and the entity name they belong to.
 */
#region namespace
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate.Criterion;
using StackExchange.Redis;
#endregion

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache
{
    public interface ITableKeyValuePairFactory
    {
        System.Type actualInstanceType();
        TableKeyValuePair createInstance();
        string getEntityName();
    }
}
