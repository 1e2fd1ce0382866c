/*
 * Declares a row type that counts mentions between entities in channel messages, grouped by
 * tenant, team and channel, over global, daily and quarter periods. EntityId and EntityType pair
 * with the source names EntityId and teamsEntityType. MentionedEntityId and MentionedEntityType
 * pair with mentionedEntityId and MentionedTeamsEntityType. The map class holds the table name
 * that GetTableName returns.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using FluentNHibernate.Mapping;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedInteractionsByChannelMessageMentions
    [AggregationPeriodTypes(Common.Constants.PeriodType.GLOBAL, Common.Constants.PeriodType.DAILY, Common.Constants.PeriodType.QUARTER)]
    public class zInteractionsByChannelMessageMentions
    {
        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 tenantId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.Date, "date")]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "TeamId")]
        public virtual Guid TeamId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "ChannelId")]
        public virtual String channelId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "EntityId")]
        public virtual String EntityId { get; set; }

        /// <summary>
        /// The property EntityType pairs with the name teamsEntityType, not with EntityType.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "teamsEntityType")]
        public virtual Int32 EntityType { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "mentionedEntityId")]
        public virtual String MentionedEntityId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "MentionedTeamsEntityType")]
        public virtual Int32 MentionedEntityType { get; set; }

        /// <summary>
        /// As in the mentions stat, the count is declared over TenantId.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.Count, "TenantId")]
        public virtual Int64 count { get; set; }
        public virtual String GetTableName()
        {
            return InteractionsByChannelMessageMentionsMap.tableName;
        }

        public override bool Equals(object obj)
        {
            // Reference equality inherited from object.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes tenant, team, channel, mentioned entity and entity, joined by "|". Period,
            // date and both entity types are not part of it, so the same pair of entities hashes
            // alike across periods and dates.
            return (this.tenantId + "|" + this.TeamId + "|" + this.channelId + "|" + this.MentionedEntityId + "|" + this.EntityId).GetHashCode();
        }
    }

    public class InteractionsByChannelMessageMentionsMap
    {
        /// <summary>
        /// The name passed in is zInteractionsByChannelMessageMentions, leading z included, while
        /// the map class itself is named without the z.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zInteractionsByChannelMessageMentions).Name.CamelCaseToUnderscroreCase();
    }
    #endregion AggregatedInteractionsByChannelMessageMentions
}
