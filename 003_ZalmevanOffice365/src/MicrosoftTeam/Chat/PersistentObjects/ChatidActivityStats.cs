/*
 * Defines a per-chat activity row for a tenant, tagged with periodic-aggregation attributes, and
 * its NHibernate mapping-by-code. The class attribute declares day, week and month periods. Each
 * property carries either a scope marker or a projection kind with a source name, while
 * ChatidActivityStatsMap maps the same properties to a table. Row identity is the five fields
 * period, TenantId, chatId, chatType and date: the composite id, Equals and GetHashCode all use
 * exactly these, so changing one means changing all three.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;

using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;


namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// period is part of the composite key, so rows that differ only in period stay separate
    /// records.
    /// </summary>
    [AggregationPeriodTypes(PeriodType.Days,PeriodType.Weeks,PeriodType.Months)]
    public class ChatidActivityStats
    {
        [PeriodicAggregation(ProjectionType.None)]
		/// <summary>
        /// period
		/// </summary>
        public virtual int period { get; set; }
        /// <summary>
        /// TenantId and syncType are scope tags rather than projections. TenantId is also a key
        /// field, but syncType is not.
        /// </summary>
        [Scope("TenantId")]
        public virtual int TenantId { get; set; }
        [Scope("syncType")]
        public virtual int syncType { get; set; }
        /// <summary>
        /// Ungrouped columns (chatId, chatType, teamId, channelId) differ from grouped ones
        /// (TeamName, ChannelName) only in the ProjectionType passed. The string is the source
        /// name, which for teamId and channelId is capitalised differently from the property.
        /// </summary>
        [PeriodicAggregation(ProjectionType.UngroupedColumn, "chatId")]
        public virtual string chatId { get; set; }
        [PeriodicAggregation(ProjectionType.GroupedColumn, "TeamName")]
        public virtual string TeamName { get; set; }
        [PeriodicAggregation(ProjectionType.GroupedColumn, "ChannelName")]
        public virtual string ChannelName { get; set; }
        [PeriodicAggregation(ProjectionType.UngroupedColumn,"chatType")]
        public virtual int chatType { get; set; }
        [PeriodicAggregation(ProjectionType.UngroupedColumn,"TeamId")]
        public virtual Guid teamId { get; set; }
        [PeriodicAggregation(ProjectionType.UngroupedColumn,"ChannelId")]
        public virtual string channelId { get; set; }
        /// <summary>
        /// date is the only MaxDate projection and the last key field, and createIndex indexes this
        /// column in descending order.
        /// </summary>
        [PeriodicAggregation(ProjectionType.MaxDate, "date")]
        public virtual DateTime date { get; set; }
        /// <summary>
        /// Every property below is a Calculation projection. The name passed with it need not match
        /// the property, as with TotalLink and TotalLinkSent or LikeReactionCount and
        /// sentLikeCount.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Calculation,"MessageCount")]
        public virtual long MessageCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "PostMessageCount")]
        public virtual long PostMessageCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "ReplyMessageCount")]
        public virtual long ReplyMessageCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "TotalLinkSent")]
        public virtual long TotalLink { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "SentWordCount")]
        public virtual long TotalSentWordCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "SentLetterCount")]
        public virtual long TotalSentLetterCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "CopyPasteMessageCount")]
        public virtual long CopyPasteMessageCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation,"sentLikeCount")]
        public virtual long LikeReactionCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentHeartCount")]
        public virtual long HeartReactionCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentSurprisedCount")]
        public virtual long SurprisedReactionCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentSadCount")]
        public virtual long SadReactionCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentLaughCount")]
        public virtual long LaughReactionCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentAngryCount")]
        public virtual long AngryReactionCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentReactionsCount")]
        public virtual long ReactionsCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentOtherReactionsCount")]
        public virtual long OtherReactionsCount { get; set; }

        /// <summary>
        /// The source name AsMentioneeCount is spelled unlike totalMentionsCount, so a rename on
        /// either side must keep this pairing.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Calculation,"AsMentioneeCount")]
        public virtual long totalMentionsCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation,"mentionedToAppCount")]
        public virtual long mentionedToAppCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation,"mentionedToTeamCount")]
        public virtual long mentionedToTeamCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation,"mentionedToChannelCount")]
        public virtual long mentionedToChannelCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "mentionedToTagsCount")]
        public virtual long mentionedToTagsCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation,"mentionedToUsersCount")]
        public virtual long mentionedToUsersCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "InfluencedmentionedToCount")]
        public virtual long InfluencedmentionedToCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "attachmentsSentCount")]
        public virtual long attachmentsSentCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "StartedThreadCount")]
        public virtual long StartedThreadCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentHighImportanceMessagesCount")]
        public virtual long sentHighImportanceMessagesCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentUrgentImportanceMessagesCount")]
        public virtual long sentUrgentImportanceMessagesCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "message_PositiveScore")]
        public virtual long message_PositiveScore { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "message_NegativeScore")]
        public virtual long message_NegativeScore { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "message_TotalScore")]
        public virtual long message_TotalScore { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentReaction_positiveScore")]
        public virtual long reaction_positiveScore { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentReaction_negativeScore")]
        public virtual long reaction_negativeScore { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "sentReaction_totalScore")]
        public virtual long reaction_totalScore { get; set; }
        /// <summary>
        /// conversationDuration through callParticipated are int and callTime is double, so they
        /// have different ranges from the long counters around them.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Calculation, "conversationDuration")]
        public virtual int conversationDuration { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "conversationParticipationCount")]
        public virtual int conversationParticipationCount { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "callStarted")]
        public virtual int callStarted { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "callParticipated")]
        public virtual int callParticipated { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "callTime")]
        public virtual double callTime { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "readingTime")]
        public virtual long readingTime { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "writingTime")]
        public virtual long writingTime { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "totalTime")]
        public virtual long totalTime { get; set; }
        [PeriodicAggregation(ProjectionType.Calculation, "referenceAttachmentCount")]
        public virtual long referenceAttachmentCount { get; set; }


        /// <summary>
        /// Reads the static ChatidActivityStatsMap.tableName, so the entity and its map share one
        /// computed name.
        /// </summary>
        public virtual string GetTableName()
        {
            return ChatidActivityStatsMap.tableName;
        }

        /// <summary>
        /// Compares only the five key fields declared in ComposedId. Counters and syncType are
        /// ignored, so rows with the same key but different totals are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // A null argument has already returned false. An argument of another type fails here
            // with InvalidCastException instead of returning false.
            ChatidActivityStats another = (ChatidActivityStats)obj;
            // The string == on chatId compares contents and treats two null chatIds as equal.
            // DateTime == compares ticks and ignores Kind.
            if (period == another.period && TenantId == another.TenantId && chatId==another.chatId && chatType == another.chatType && date == another.date) return true;
            return false;
        }

        /// <summary>
        /// Hashes the five key fields joined with '|', so equal objects build equal strings and
        /// hash codes. For example, TenantId 7, chatType 1, chatId a1 and period 2 give
        /// "7|1|&lt;date text&gt;|a1|2|". The date text comes from the current culture, and a null
        /// chatId becomes an empty segment.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId + "|" + chatType + "|" + date + "|" + chatId + "|" + period + "|").GetHashCode();
        }

    }

    /// <summary>
    /// Maps ChatidActivityStats as one table with a five-part composite id and a Property call for
    /// every other property of the class. A property added to the class is persisted only once it
    /// is also listed here.
    /// </summary>
    public class ChatidActivityStatsMap : ClassMapping<ChatidActivityStats>
    {
        /// <summary>
        /// Set once at type initialisation from BaseObject.tablePrefix and the class name converted
        /// from camel case. GetTableName and createIndex both read it.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ChatidActivityStats).Name);
        public ChatidActivityStatsMap()
        {
            this.Table(tableName);
            // NHibernate relies on the Equals and GetHashCode overrides to identify composite-id
            // entities, so these five fields must match the ones those methods use.
            this.ComposedId(map =>
            {
                
				map.Property(x => x.period);
                map.Property(x => x.TenantId);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.date);
            });

            // syncType is a scope on the class but a plain column here, so it plays no part in row
            // identity.
            this.Property(x => x.syncType);
            this.Property(x => x.TeamName);
            this.Property(x => x.ChannelName);
            this.Property(x => x.teamId);
            this.Property(x => x.channelId);
            this.Property(x => x.MessageCount);
            this.Property(x => x.PostMessageCount);
            this.Property(x => x.ReplyMessageCount);
            this.Property(x => x.TotalLink);
            this.Property(x => x.TotalSentWordCount);
            this.Property(x => x.TotalSentLetterCount);
            this.Property(x => x.CopyPasteMessageCount);
            this.Property(x => x.totalMentionsCount);
            this.Property(x => x.mentionedToUsersCount);
            this.Property(x => x.mentionedToAppCount);
            this.Property(x => x.mentionedToTeamCount);
            this.Property(x => x.mentionedToChannelCount);
            this.Property(x => x.mentionedToTagsCount);
            this.Property(x => x.InfluencedmentionedToCount);
            this.Property(x => x.LikeReactionCount);
            this.Property(x => x.SadReactionCount);
            this.Property(x => x.SurprisedReactionCount);
            this.Property(x => x.LaughReactionCount);
            this.Property(x => x.HeartReactionCount);
            this.Property(x => x.AngryReactionCount);
            this.Property(x => x.ReactionsCount);
            this.Property(x => x.OtherReactionsCount);
            this.Property(x => x.attachmentsSentCount);
            this.Property(x => x.StartedThreadCount);
            this.Property(x => x.sentHighImportanceMessagesCount);
            this.Property(x => x.sentUrgentImportanceMessagesCount);
            this.Property(x => x.message_PositiveScore);
            this.Property(x => x.message_NegativeScore);
            this.Property(x => x.message_TotalScore);
            this.Property(x => x.reaction_positiveScore);
            this.Property(x => x.reaction_negativeScore);
            this.Property(x => x.reaction_totalScore);
            this.Property(x => x.conversationDuration);
            this.Property(x => x.conversationParticipationCount);
            this.Property(x => x.callStarted);
            this.Property(x => x.callParticipated);
            this.Property(x => x.callTime);
            this.Property(x => x.writingTime);
            this.Property(x => x.readingTime);
            this.Property(x => x.totalTime);
            this.Property(x => x.referenceAttachmentCount);

        }

        /// <summary>
        /// Returns true with no work when the tracker reports nothing pending. Otherwise it returns
        /// the outcome of the single index step.
        /// </summary>
        public static bool createIndex()
        {

            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_ChatidActivityStats", false);

            // This early return skips both Execute and Done, so the tracker is left untouched.
            if (!tracker.HasAnyPendingTask()) return true;


            // The step is keyed by the index name tableName_date. It asks DBService for a BTree
            // index on the date column, with the name converted by the same camel-case helper as
            // the table and the order set to descending.
            bool result = tracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase("date") + "  desc" }, tableName + "_date", false, null, "BTree", false), 0);

            // Done runs after Execute whatever its result.
            tracker.Done(false, false);

            return result;
        }
    }
}
