/*
 * Maps the Notify entity to an NHibernate table. Rows are keyed by three columns together, the
 * rest are plain columns, and four collection properties are each serialized as JSON into a column
 * of SQL type json.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode.Conformist;

#pragma warning disable CS0618 

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    public class NotifyMap : ClassMapping<Notify>
    {
        private string tableName;
        public NotifyMap()
        {
            // The table name is the fixed prefix followed by the Notify class name, converted from
            // camel case to underscore case by StringUtil.
            tableName = $"productcore_{StringUtil.CamelCaseToUnderscroreCase(nameof(Notify))}";
            Table(tableName);

            // No single column is unique: a row is identified only by the combination of
            // profileId, version and draftId.
            ComposedId(map =>
            {
                map.Property(x => x.profileId);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
            });
            Property(x => x.profileType);
            Property(x => x.name);
            // Description is the only property given an explicit length here; the others keep
            // NHibernate's defaults.
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.isDefault);
            Property(x => x.isInternal);
            Property(x => x.isDraft);
            Property(x => x.hasDraft);
            Property(x => x.createdBy);
            Property(x => x.creationTime);
            Property(x => x.updateTime);
            Property(x => x.isLatestVersion);
            // Both id sets use HashSet, so any duplicate profile ids are collapsed before they are
            // stored.
            Property(x => x.BaseProfileIds, map =>
            {
                map.Type<JsonType<HashSet<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.UsedProfiles, map =>
            {
                map.Type<JsonType<HashSet<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.SendNotifyOn, map =>
            {
                map.Type<JsonType<HashSet<NotifyType>>>();
                map.Column(col => col.SqlType("json"));
            });
            // Notifies holds one untyped object per NotifyType, all stored together in a single
            // json column.
            Property(x => x.Notifies, map =>
            {
                map.Type<JsonType<Dictionary<NotifyType, object>>>();
                map.Column(col => col.SqlType("json"));
            });

        }
    }
}
