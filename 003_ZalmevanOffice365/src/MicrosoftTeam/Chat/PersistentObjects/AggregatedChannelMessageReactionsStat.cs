/*
 * Declares a row type that counts reactions per tenant, team, channel, user and reaction type over
 * global, daily and quarter periods, plus a map class that holds its table name. The
 * PeriodicAggregation markers pair each property with a source name and a role, and GetTableName
 * returns the map's static name.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedChannelMessageReactionsStat
    [AggregationPeriodTypes(PeriodType.GLOBAL, PeriodType.DAILY, PeriodType.QUARTER)]
    public class AggregatedChannelMessageReactionsStat
    {
        [PeriodicAggregation(ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(ProjectionType.Date, "date")]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 tenantId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "TeamId")]
        public virtual Guid teamId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "ChannelId")]
        public virtual String channelId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "userId")]
        public virtual Guid userId { get; set; }

        /// <summary>
        /// The property is spelled reactiontype, while its marker pairs it with reactionType.
        /// </summary>
        [PeriodicAggregation(ProjectionType.GroupBy, "reactionType")]
        public virtual Int32 reactiontype { get; set; }

        /// <summary>
        /// Unlike the mentions stat, this count is declared over TeamId.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Count, "TeamId")]
        public virtual Int64 count { get; set; }

        public virtual String GetTableName()
        {
            return AggregatedChannelMessageReactionsStatMap.tableName;
        }

        public override bool Equals(object obj)
        {
            // Reference equality inherited from object.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Includes the reaction type and leaves out only count. A null channelId adds an empty
            // segment, for example "3|<team guid>||<user guid>|2|0|<date>".
            return (this.tenantId + "|" + this.teamId + "|" + this.channelId + "|" + this.userId + "|" + this.reactiontype + "|" + this.period + "|" + this.date).GetHashCode();
        }
    }

    public class AggregatedChannelMessageReactionsStatMap
    {
        /// <summary>
        /// Derived from the class name when the map class is first used, so renaming the class
        /// renames the table.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(AggregatedChannelMessageReactionsStat).Name.CamelCaseToUnderscroreCase();
    }
    #endregion AggregatedChannelMessageReactionsStat
}
