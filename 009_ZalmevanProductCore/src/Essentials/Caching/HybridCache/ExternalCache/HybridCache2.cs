/*
 * Describes a stored cache row as key, value, object identifier and value type name, and provides
 * a concrete NHibernate-mapped row type that also acts as its own factory, handing out fresh empty
 * instances and the table name.
 */
using System;
using Zalmevan.Common.Utils;
namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache
{
  public abstract class TableKeyValuePair
  {
    public virtual String key { get; set; }
    public virtual String value { get; set; }
    public virtual Guid objectIdentifer { get; set; }
    public virtual String type { get; set; }

    public virtual string getKey()
    {
      return key;
    }

    public virtual Guid getObjectIdentifier()
    {
      return objectIdentifer;
    }
    public virtual string GetValue()
    {
      return value;
    }
    /// <summary>
    /// Type.GetType returns null when the stored name cannot be resolved, so callers must expect
    /// null.
    /// </summary>
    public virtual Type getValueType()
    {
      return Type.GetType(type);
    }
  }
}
namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.ExternalCache.NhibernateExternalCache
{
  public class HybridCache2 : TableKeyValuePair, ITableKeyValuePairFactory
  {
    private static readonly String PREFIX = "Custom_Dictionary";
    /// <summary>
    /// HybridCacheMap reads this same field, so the entity and its table name change together.
    /// </summary>
    public static readonly String TABLE_NAME = PREFIX + StringUtil.CamelCaseToUnderscroreCase(nameof(HybridCache2));
    public virtual int id { get; set; }
    public virtual Type actualInstanceType()
    {
      return GetType();
    }

    public virtual TableKeyValuePair createInstance()
    {
      return new HybridCache2();
    }

    public virtual String getEntityName()
    {
      return TABLE_NAME;
    }
  }
}
