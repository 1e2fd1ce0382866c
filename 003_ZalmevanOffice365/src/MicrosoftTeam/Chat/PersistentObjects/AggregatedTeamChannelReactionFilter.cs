/*
 * Declares a row type that counts reactions in channels, grouped by tenant, team, channel, user,
 * reacted user and reaction type, over global, daily and quarter periods. Its source names userId,
 * reactedUserId, reactionType and date match properties that zTeamChannelMessageReactions
 * declares. GetTableName returns the name held by the map class.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using FluentNHibernate.Mapping;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedInteractionsByChannelMessageReactions
    [AggregationPeriodTypes(Common.Constants.PeriodType.GLOBAL, Common.Constants.PeriodType.DAILY, Common.Constants.PeriodType.QUARTER)]
    public class zInteractionsByChannelMessageReactions
    {
        [PeriodicAggregation(Common.Constants.ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 tenantId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.Date, "date")]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "TeamId")]
        public virtual Guid TeamId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "ChannelId")]
        public virtual String channelId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "userId")]
        public virtual Guid userId { get; set; }

        /// <summary>
        /// Both user ids are separate grouping keys, so swapping the two values gives a different
        /// group.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "reactedUserId")]
        public virtual Guid reactedUserId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "reactionType")]
        public virtual Int32 reactionType { get; set; }

        /// <summary>
        /// The count is declared over reactionType, which is also a grouping key.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.Count, "reactionType")]
        public virtual Int64 count { get; set; }

        public virtual String GetTableName()
        {
            return InteractionsByChannelMessageReactionsMap.tableName;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // The hash covers the six grouping keys but not period or date, so one user pair with
            // one reaction type hashes alike across periods.
            return (this.tenantId + "|" + this.TeamId + "|" + this.channelId + "|" + this.userId + "|" + this.reactionType + "|" + this.reactedUserId).GetHashCode();
        }
    }

    public class InteractionsByChannelMessageReactionsMap
    {
        /// <summary>
        /// Built from the class name, leading z included, so renaming the class renames the table.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zInteractionsByChannelMessageReactions).Name.CamelCaseToUnderscroreCase();
    }
    #endregion AggregatedInteractionsByChannelMessageReactions
}
