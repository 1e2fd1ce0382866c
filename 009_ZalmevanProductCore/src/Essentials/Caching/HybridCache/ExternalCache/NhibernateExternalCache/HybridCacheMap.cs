/*
 * Maps the cache row entity to the table named by HybridCache2.TABLE_NAME, with a
 * database-generated identity id and the key, value and type columns each set to length 4001.
 */
using System;
namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.NhibernateExternalCache
{
  public class HybridCacheMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<HybridCache2>
  {
    private static readonly String PREFIX = "Custom_Dictionary";
    public HybridCacheMap()
    {
      this.Table(HybridCache2.TABLE_NAME);
      this.Id(x => x.id, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Identity));
      this.Property(x => x.objectIdentifer);
      this.Property(x => x.key, mapping => mapping.Length(4001));
      this.Property(x => x.value, mapping => mapping.Length(4001));
      this.Property(x => x.type, mapping => mapping.Length(4001));
    }

    public static void dropTable()
    {

    }
  }
}
