/*
 * Holds one row of chat activity counters for a tenant, keyed by chat, team, channel and entity.
 * Each property is tagged with a projection for the periodic aggregator: BY properties form the
 * grouping key, SUM properties are added, MIN and MAX keep one extreme value, and PERIOD carries
 * the period type. TenantId and syncType are tagged Scope rather than projected. Create builds a
 * row with its key fields and the derived syncType filled in, and leaves every counter at its
 * default of zero. Equals and GetHashCode give rows a value identity over the key fields, so two
 * separately built rows with the same key compare equal.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Only the weekly, monthly and yearly period types are listed for aggregation; period records
    /// which one a row belongs to.
    /// </summary>
    [AggregationPeriodTypes(PeriodType.Weekly, PeriodType.Monthly,PeriodType.Yearly)]

    public class UserToChatidActivityStats : IChatInfo
    {
        /// <summary>
        /// Set by Create from (int)periodType, so its value follows the PeriodType enum's
        /// numbering.
        /// </summary>
        [PeriodicAggregation(ProjectionType.PERIOD)]
        public virtual int period { get; set; }

        [Scope]
        public virtual int TenantId { get; set; }

        /// <summary>
        /// Tagged Scope like TenantId; callers of Create do not pass it, because Create derives it
        /// from chatType.
        /// </summary>
        [Scope] 
        public virtual int syncType { get; set; }
        /// <summary>
        /// chatId, chatType, TeamId, ChannelId, EntityId and EntityType are all BY projections, so
        /// rows that differ in any of them stay separate after aggregation.
        /// </summary>
        [PeriodicAggregation(ProjectionType.BY)]
        public virtual string chatId { get; set; }

        /// <summary>
        /// Create does not set TeamName or ChannelName; taking the MAX keeps a single value per
        /// group when contributing rows carry different names.
        /// </summary>
        [PeriodicAggregation(ProjectionType.MAX)]
        public virtual string TeamName { get; set; }

        [PeriodicAggregation(ProjectionType.MAX)]
        public virtual string ChannelName { get; set; }
        [PeriodicAggregation(ProjectionType.BY)]
         public virtual int chatType { get; set; }

        [PeriodicAggregation(ProjectionType.BY)]
        public virtual Guid TeamId { get; set; }

        [PeriodicAggregation(ProjectionType.BY)]
        public virtual string ChannelId { get; set; }

        /// <summary>
        /// MIN keeps the earliest date among the rolled-up rows, so an aggregated row carries its
        /// earliest contributing date.
        /// </summary>
        [PeriodicAggregation(ProjectionType.MIN)]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(ProjectionType.BY)]
        public virtual string EntityId { get; set; }

        [PeriodicAggregation(ProjectionType.BY)]
        public virtual int EntityType { get; set; }

        /// <summary>
        /// Has no aggregation attribute, yet Create sets it and Equals and GetHashCode compare it,
        /// so it is part of a row's identity without being a listed projection.
        /// </summary>
        public virtual int activityType { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long MessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long PostMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long oneToOnereceivedMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long oneToOneTotalMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long ReplyMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long TotalLinkSent { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long attachmentsSentCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long SentWordCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long SentLetterCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long CopyPasteMessageCount { get; set; }

        /// <summary>
        /// Computed as AsMentioneeCount plus mentionedToCount, and the setter discards any assigned
        /// value. For example, 3 as mentionee and 5 mentioned-to always reads 8.
        /// InfluencedmentionedToCount and the per-target mention counts are not included.
        /// </summary>
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long totalMentionsCount { get { return AsMentioneeCount + mentionedToCount; } set { } }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentioneeCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long mentionedToCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long mentionedToAppCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long mentionedToTeamCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long mentionedToChannelCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long mentionedToTagsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long mentionedToUsersCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long InfluencedmentionedToCount { get; set; }

        /// <summary>
        /// Computed as sentReactionsCount plus receivedReactionsCount, and the setter ignores
        /// assignments. The per-kind counts such as sentLikeCount are not added here: 4 sent and 6
        /// received reads 10 even if every per-kind field is 0.
        /// </summary>
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long totalReactionsCount { get { return sentReactionsCount + receivedReactionsCount; } set { } }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentLikeCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentHeartCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentSurprisedCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentSadCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentLaughCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentAngryCount { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentOtherReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long StartedThreadCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentHighImportanceMessagesCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentUrgentImportanceMessagesCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedHeartReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedLikeReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedSadReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedSurprisedReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedLaughReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedAngryReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedOtherReactionsCount { get; set; }

        /// <summary>
        /// Sentiment scores are longs summed like counters, so positive, negative and total scores
        /// remain independent sums per group rather than being recomputed from each other.
        /// </summary>
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long message_PositiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long message_NegativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long message_TotalScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentionee_mention_PositiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentionee_mention_NegativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentionee_mention_TotalScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentionee_reaction_PositiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentionee_reaction_NegativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long AsMentionee_reaction_TotalScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentReaction_positiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentReaction_negativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long sentReaction_totalScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedReaction_positiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedReaction_negativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long receivedReaction_totalScore { get; set; }

        /// <summary>
        /// conversationDuration, conversationParticipationCount and the call counters are int
        /// rather than long, and callTime is a double, so their sums are bounded by those types.
        /// </summary>
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual int conversationDuration { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual int conversationParticipationCount { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual int callStarted { get; set; }
        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual int callParticipated { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual double callTime { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long writingTime { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long readingTime { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long totalTime { get; set; }

        [PeriodicAggregation(ProjectionType.SUM)]
        public virtual long referenceAttachmentCount { get; set; }
        /// <summary>
        /// Returns the constant table name held on UserToChatidActivityStatsMap, the same value for
        /// every instance.
        /// </summary>
        public virtual string GetTableName()
        {
            return UserToChatidActivityStatsMap.tableName;
        }

        /// <summary>
        /// Sets only the key fields and the derived syncType; TeamName, ChannelName and all
        /// counters keep their defaults (null or zero) until the caller sets them.
        /// </summary>
        public static UserToChatidActivityStats Create(int tenantId, DateTime localDateTime, PeriodType periodType, TeamsActivityType activityType, string chatId, int chatType, Guid teamId, string channelId, string entityId, Guid userGuid, TeamsEntityType entityType)
        {
            UserToChatidActivityStats stats = new UserToChatidActivityStats();
            stats.TenantId = tenantId;
            // Enum arguments are stored as their integer values, matching the int-typed properties
            // that Equals compares.
            stats.period = (int)periodType;
            stats.date = localDateTime;
            stats.activityType = (int)activityType;
            stats.chatId = chatId;
            stats.chatType = chatType;
            stats.EntityId = entityId;
            stats.EntityType = (int)entityType;
            stats.TeamId = teamId;
            stats.ChannelId = channelId;
            // For example, chatType 4 yields syncType 2, while chatType 0 or 1 yields syncType 1.
            if (chatType == 4)
                stats.syncType = 2;
            else
                stats.syncType = 1;

            return stats;
        }

        /// <summary>
        /// Two rows are equal when tenant, period, date, chat, chat type, entity, entity type and
        /// activity type all match. TeamId, ChannelId, syncType and every counter are ignored, so
        /// rows that differ only in their counts compare equal. A null argument returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            UserToChatidActivityStats other = (UserToChatidActivityStats)obj;
            if (TenantId == other.TenantId
                && period == other.period
                && date == other.date
                && chatId == other.chatId
                && chatType == other.chatType
                && EntityId == other.EntityId
                && EntityType == other.EntityType
                && activityType == other.activityType)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Hashes a string built from a subset of the fields Equals compares, leaving out period
        /// and chatType. Equal rows therefore always hash alike, and rows that differ only in those
        /// two fields share a hash and are told apart by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // For example, tenant 7, chat "c1", entity "e1", EntityType 2 and activityType 3 give
            // "7|c1|<date text>|e1|2|3". A null chatId or EntityId contributes an empty segment,
            // because string concatenation treats null as empty.
            return (TenantId.ToString() + "|" + chatId + "|" + date.ToString() + "|" + EntityId+ "|" + EntityType.ToString() + "|" + activityType.ToString()).GetHashCode();
        }
    }
}
