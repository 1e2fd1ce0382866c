/*
 * Turns off NHibernate's second-level and query caches on a Configuration by setting both
 * properties to "false" inside ExceptionUtil.Try.
 */
using Zalmevan.Common.Utils;
using NHibernate.Cfg;

namespace Zalmevan.Common.Extensions;

public static class NhibernateConfigurationExtensions
{
    public static void DisableNHibernateSecondLevelCache(this Configuration configuration)
    {
        ExceptionUtil.Try(() =>
        {
            configuration.SetProperty("cache.use_second_level_cache", "false");
            configuration.SetProperty("cache.use_query_cache", "false");
        });
    }
}
