/*
 * Database row for one queued payload, with static helpers that PersistentQueue uses to insert,
 * delete and read rows by id, and an NHibernate mapping for the row.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Queue;

public class PersistentQueueItem
{
    /// <summary>
    /// Properties are virtual so NHibernate can create proxies for the entity.
    /// </summary>
    public virtual long id { get; set; }
    public virtual string type { get; set; }
    public virtual string value { get; set; }
    public virtual DateTime addedTime { get; set; }

    public PersistentQueueItem()
    {
    }

    public PersistentQueueItem(string type, string value)
    {
        this.type = type;
        this.value = value;
        // The added time is stamped in UTC when a new item is built.
        addedTime = DateTime.UtcNow;
    }

    public static long Add(string typeName, string value)
    {
        PersistentQueueItem item = new PersistentQueueItem(typeName, value);
        DBService.Insert(item);
        // The identity generator fills in id during Insert, so it is read afterwards.
        return item.id;
    }

    public static void Delete(long id)
    {
        // Delete needs only the key, so a stub holding just the id is enough.
        PersistentQueueItem item = new PersistentQueueItem();
        item.id = id;
        DBService.Delete(item);
    }

    public static PersistentQueueItem Get(long id)
    {
        var item = DBService.FetchDatabaseFirstItem<PersistentQueueItem>(Restrictions.Eq("id", id));
        return item;
    }
}

public class PersistentQueueItemMap : ClassMapping<PersistentQueueItem>
{
    public PersistentQueueItemMap()
    {
        Id(x => x.id, map =>
        {
            // The database assigns ids, which is why AddItem can treat 0 as "not yet stored".
            map.Generator(Generators.Identity);
        });
        Property(x => x.type);
        Property(x => x.value, mapping =>
        {
            mapping.Length(4001);
        });
        Property(x => x.addedTime);
    }
}
