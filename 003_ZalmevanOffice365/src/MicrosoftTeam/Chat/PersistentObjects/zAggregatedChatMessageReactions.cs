/*
 * Describes one row of the periodic reaction aggregate. The attributes mark tenant, chat, chat
 * type, user and reaction type as grouping columns, period and date as the period projections, and
 * count as the number of source rows in each group. The companion map class only supplies the
 * table name that GetTableName returns.
 */
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class zAggregatedChatMessageReactions
    {
        [PeriodicAggregationAttribute(ProjectionType.GROUP, "TenantId")]
        public virtual int TenantId { get; set; }
        [PeriodicAggregationAttribute(ProjectionType.PERIODIC)]
        public virtual int period { get; set; }

        [PeriodicAggregationAttribute(ProjectionType.PERIOD_DATE, "date")]
        public virtual DateTime date { get; set; }
        [PeriodicAggregationAttribute(ProjectionType.GROUP, "chatId")]
        public virtual string chatId { get; set; }
        [PeriodicAggregationAttribute(ProjectionType.GROUP, "chatType")]
        public virtual int chatType { get; set; }
        [PeriodicAggregationAttribute(ProjectionType.GROUP, "userId")]
        public virtual Guid userid { get; set; }
        [PeriodicAggregationAttribute(ProjectionType.GROUP, "reactionType")]
        public virtual int reactionType { get; set; }
        /// <summary>
        /// COUNT counts the source rows within each group. The result is a long, so large totals do
        /// not overflow an int.
        /// </summary>
        [PeriodicAggregationAttribute(ProjectionType.COUNT, "TeamId")]
        public virtual long count { get; set; }
        /// <summary>
        /// Reads the name from the map class, so the row and its table name always come from the
        /// same type.
        /// </summary>
        public virtual string GetTableName()
        {
            return AggregatedChatMessageReactionsMap.tableName;
        }
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }
        /// <summary>
        /// Joins TenantId, period, date, userid, count and reactionType with "|", for example
        /// 5|1|&lt;date text&gt;|&lt;guid&gt;|12|3, and hashes that string. chatId and chatType are
        /// not part of the hash, and Equals keeps the base reference comparison.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId.ToString() + "|" + period.ToString() + "|" + date.ToString() + "|" + userid.ToString() + "|" + count.ToString() + "|" + reactionType.ToString()).GetHashCode();
        }
    }
    public class AggregatedChatMessageReactionsMap
    {
        /// <summary>
        /// Built from the table prefix and the aggregate type's name in underscore case, so
        /// renaming zAggregatedChatMessageReactions also renames its table.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zAggregatedChatMessageReactions).Name.CamelCaseToUnderscroreCase();

        public AggregatedChatMessageReactionsMap() : base()
        {

        }
    }
}
