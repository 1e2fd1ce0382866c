/*
 * One row of reaction interactions, aggregated daily, weekly and monthly. The attributes tell the
 * periodic aggregator which property carries the period and which the timestamp. They also mark
 * the properties that scope the data by tenant and sync type, the grouping keys, and the values
 * that are counted or summed. Equals and GetHashCode define identity over period, date, tenant,
 * chat, chat type, both users and reaction type.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{    
    [AggregationPeriodTypes(PeriodType.Daily, PeriodType.Weekly, PeriodType.Monthly)]
    public class InteractionsByReactions : IChatInfo
    {
        [PeriodicAggregation(ProjectionType.Timeframe)]
        public virtual int period { get; set; }
        [Scope("TenantId")]
        public virtual int tenantId { get; set; }
        [Scope(nameof(syncType))]
        public virtual int syncType { get; set; }
        /// <summary>
        /// The timestamp is taken from the localDate property of Reactions.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Timestamp, nameof(Reactions.localDate))]
        public virtual DateTime date { get; set; }

        #region chat-props
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(chatId))]
        public virtual string chatId { get; set; }
        /// <summary>
        /// TeamName and ChannelName are projected as counts, not grouped, unlike TeamId and
        /// channelId.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Count, nameof(TeamName))]
        public virtual string TeamName { get; set; }
        [PeriodicAggregation(ProjectionType.Count, nameof(ChannelName))]
        public virtual string ChannelName { get; set; }
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(chatType))]
        public virtual int chatType { get; set; }
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(TeamId))]
        public virtual Guid TeamId { get; set; }
        /// <summary>
        /// The source is named by the literal "ChannelId", while the property here is channelId.
        /// </summary>
        [PeriodicAggregation(ProjectionType.GroupByReport, "ChannelId")]
        public virtual string channelId { get; set; }
        
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(userId))]
        public virtual Guid userId { get; set; }
        
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(reactedUserId))]
        public virtual Guid reactedUserId { get; set; }
        #endregion

        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(reactionType))]
        public virtual int reactionType { get; set; }
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(basicReactionType))]
        public virtual int basicReactionType { get; set; }
        [PeriodicAggregation(ProjectionType.GroupByReport, nameof(reactionName))]
        public virtual string reactionName { get; set; }
        
        
        /// <summary>
        /// Row count per report, taken through CountByReport on TeamId; the three scores below are
        /// summed.
        /// </summary>
        [PeriodicAggregation(ProjectionType.CountByReport, nameof(TeamId))]
        public virtual long count { get; set; }
        //Reaction specific attributes
        [PeriodicAggregation(ProjectionType.Sum, nameof(positiveScore))]
        public virtual long positiveScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, nameof(negativeScore))]
        public virtual long negativeScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, nameof(totalScore))]
        public virtual long totalScore { get; set; }

        public virtual string GetTableName() { return InteractionsByReactionsMap.tableName; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // The cast throws InvalidCastException for other types. syncType, team, channel,
            // names, basicReactionType, count and scores play no part in equality.
            InteractionsByReactions ibr = ((InteractionsByReactions)obj);

            if (this.period == ibr.period &&  this.date == ibr.date && this.tenantId == ibr.tenantId && this.chatId == ibr.chatId 
                && this.chatType == ibr.chatType && this.userId == ibr.userId && this.reactedUserId == ibr.reactedUserId
                && this.reactionType == ibr.reactionType)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Omits period and date, which leaves a subset of the fields Equals compares, so equal
            // rows still hash alike.
            return (tenantId + "|" + chatId + "|" + chatType + "|" + userId + "|" + reactionType + "|" + reactedUserId).GetHashCode();
        }
    }
}
