/*
 * Defines a key-value record that stores any object as JSON together with its assembly-qualified
 * type name, so a reader can deserialize it to the original type. It is serializable with
 * MessagePack and mapped by NHibernate to table productcore_persistent_cache, with key as the
 * primary id.
 */
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using MessagePack;
using Newtonsoft.Json;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using ZalmeVan.Essentials.Core.TableConfigurations;

namespace Zalmevan.ProductCore.Essentials.Caching;

[Backup("ProductInfo")]
[MessagePackObject]
public class PersistentCache: ITenant, IApp
{
    [Key(0)]
    public virtual string key { get; set; }
    [Key(1)]
    public virtual string value { get; set; }
    [Key(2)]
    public virtual string type { get; set; }

    public PersistentCache()
    {
    }

    /// <summary>
    /// The value is serialized with Json.NET. A null value throws at GetType, so callers must pass
    /// a non-null object.
    /// </summary>
    public PersistentCache(string key, object value)
    {
        this.key = key;
        this.value = JsonConvert.SerializeObject(value);
        type = value.GetType().AssemblyQualifiedName;
    }

}

public class PersistentCacheMap : ClassMapping<PersistentCache>, ITenant, IApp
{
    public PersistentCacheMap()
    {
        Table("productcore_persistent_cache");
        // Key is the identifier, so each key holds exactly one row and value.
        Id(x => x.key);
        Property(x => x.value, mapping => {
            mapping.Length(PostgresDataTypeLimits.MAX_VARCHAR_LENGTH+1);
        });
        Property(x => x.type, mapping => {
            mapping.Length(PostgresDataTypeLimits.MAX_VARCHAR_LENGTH+1);
        });
    }
}
