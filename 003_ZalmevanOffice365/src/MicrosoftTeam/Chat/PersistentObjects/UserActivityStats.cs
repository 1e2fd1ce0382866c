/*
 * Holds one row of chat activity figures for a tenant entity, which the periodic aggregator rolls
 * up daily, weekly and monthly as the class attribute declares. Each property's attribute tells
 * the aggregator its role: the period slot, a scope that splits rows, a local projection such as
 * the date, or a sum that is added across the rows of a period. The identity properties drive
 * Equals and GetHashCode, so two rows with the same period, tenant, entity, chat type and date
 * count as one row, whatever their totals.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
    using Zalmevan.Common.Constants;

    /// <summary>
    /// The three period types listed here are the periods the aggregator produces for this class;
    /// the period property below records which one a row belongs to.
    /// </summary>
    [AggregationPeriodTypes(PeriodType.Daily, PeriodType.Weekly, PeriodType.Monthly)]
    public class UserActivityStats
    {

		#region Scopes

		/// <summary>
		/// Marked as the period-type projection rather than a scope, so it records which
		/// aggregation period the row was built for. It is part of the identity used by Equals and
		/// GetHashCode.
		/// </summary>
		[PeriodicAggregation(ProjectionType.PeriodType)]
		public virtual int period { get; set; }

		/// <summary>
		/// TenantId and syncType use the plain Scope attribute, not PeriodicAggregation, yet rows
		/// are still split by them. Only TenantId takes part in Equals and GetHashCode.
		/// </summary>
		[Scope("TenantId")]
		public virtual int TenantId { get; set; }

		/// <summary>
		/// syncType is a scope but is left out of Equals and GetHashCode. Two rows that differ only
		/// in syncType therefore compare equal and hash alike.
		/// </summary>
		[Scope("syncType")]
		public virtual int syncType { get; set; }

		/// <summary>
		/// Declared as a scope through PeriodicAggregation, unlike TenantId and syncType above. It
		/// is one of the six identity fields.
		/// </summary>
		[PeriodicAggregation(ProjectionType.Scope, "chatType")]
        public virtual int chatType { get; set; }

		#endregion

		#region Local Projections

		/// <summary>
		/// The only Local projection. It is also part of the row identity, so rows for different
		/// dates never compare equal.
		/// </summary>
		[PeriodicAggregation(ProjectionType.Local, "date")]
        public virtual DateTime date { get; set; }

        /// <summary>
        /// EntityId and EntityType are scope projections even though they sit in the Local
        /// Projections region. Together with TenantId they pick out the entity whose activity the
        /// row counts.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Scope, "EntityId")]
        public virtual string EntityId { get; set; }

        [PeriodicAggregation(ProjectionType.Scope, "EntityType")]
        public virtual int EntityType { get; set; }

        /// <summary>
        /// From here on, every Sum-projected property is added across the rows that fall into the
        /// same period and scopes. None of them take part in equality or hashing.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Sum, "MessageCount")]
        public virtual long MessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "PostMessageCount")]
        public virtual long PostMessageCount { get; set; }


        [PeriodicAggregation(ProjectionType.Sum, "oneToOnereceivedMessageCount")]
        public virtual long oneToOnereceivedMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "oneToOneTotalMessageCount")]
        public virtual long oneToOneTotalMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "ReplyMessageCount")]
        public virtual long ReplyMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "TotalLinkSent")]
        public virtual long TotalLinkSent { get; set; }

        /// <summary>
        /// The attribute string here differs from the property name. Renaming the property leaves
        /// the aggregation name "SentWordCount" unchanged, and the same holds for the next property
        /// and its "SentLetterCount".
        /// </summary>
        [PeriodicAggregation(ProjectionType.Sum, "SentWordCount")]
        public virtual long TotalSentWordCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "SentLetterCount")]
        public virtual long TotalSentLetterCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "CopyPasteMessageCount")]
        public virtual long CopyPasteMessageCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentioneeCount")]
        public virtual long AsMentioneeCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "totalReactionsCount")]
        public virtual long totalReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentLikeCount")]
        public virtual long sentLikeCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentHeartCount")]
        public virtual long sentHeartCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentSurprisedCount")]
        public virtual long sentSurprisedCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentSadCount")]
        public virtual long sentSadCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentLaughCount")]
        public virtual long sentLaughCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentAngryCount")]
        public virtual long sentAngryCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentReactionsCount")]
        public virtual long sentReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentOtherReactionsCount")]
        public virtual long sentOtherReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "totalMentionsCount")]
        public virtual long totalMentionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "mentionedToCount")]
        public virtual long mentionedToCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "mentionedToAppCount")]
        public virtual long mentionedToAppCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "mentionedToTeamCount")]
        public virtual long mentionedToTeamCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "mentionedToChannelCount")]
        public virtual long mentionedToChannelCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "mentionedToTagsCount")]
        public virtual long mentionedToTagsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "mentionedToUsersCount")]
        public virtual long mentionedToUsersCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "InfluencedmentionedToCount")]
        public virtual long InfluencedmentionedToCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "attachmentsSentCount")]
        public virtual long attachmentsSentCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "StartedThreadCount")]
        public virtual long StartedThreadCount { get; set; }

        /// <summary>
        /// The attribute string and the property name are spelled differently, here and on the next
        /// property. Any code that looks the property up by name must use the property's own
        /// spelling.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Sum, "sentHighImportanceMessagesCount")]
        public virtual long sentHighImpartanceMessagesCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentUrgentImportanceMessagesCount")]
        public virtual long sentUrgentImpartanceMessagesCount { get; set; }


        [PeriodicAggregation(ProjectionType.Sum, "receivedHeartReactionsCount")]
        public virtual long receivedHeartReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedLikeReactionsCount")]
        public virtual long receivedLikeReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedSadReactionsCount")]
        public virtual long receivedSadReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedSurprisedReactionsCount")]
        public virtual long receivedSurprisedReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedLaughReactionsCount")]
        public virtual long receivedLaughReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedAngryReactionsCount")]
        public virtual long receivedAngryReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedReactionsCount")]
        public virtual long receivedReactionsCount { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedOtherReactionsCount")]
        public virtual long receivedOtherReactionsCount { get; set; }

        /// <summary>
        /// The score sums are signed long values, so positive and negative figures are kept apart
        /// and each sum is added separately. The totals are stored on their own rather than derived
        /// here.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Sum, "message_PositiveScore")]
        public virtual long message_PositiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "message_NegativeScore")]
        public virtual long message_NegativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "message_TotalScore")]
        public virtual long message_TotalScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentionee_mention_PositiveScore")]
        public virtual long AsMentionee_mention_PositiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentionee_mention_NegativeScore")]
        public virtual long AsMentionee_mention_NegativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentionee_mention_TotalScore")]
        public virtual long AsMentionee_mention_TotalScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentionee_reaction_PositiveScore")]
        public virtual long AsMentionee_reaction_PositiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentionee_reaction_NegativeScore")]
        public virtual long AsMentionee_reaction_NegativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "AsMentionee_reaction_TotalScore")]
        public virtual long AsMentionee_reaction_TotalScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentReaction_positiveScore")]
        public virtual long sentReaction_positiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentReaction_negativeScore")]
        public virtual long sentReaction_negativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "sentReaction_totalScore")]
        public virtual long sentReaction_totalScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedReaction_positiveScore")]
        public virtual long receivedReaction_positiveScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedReaction_negativeScore")]
        public virtual long receivedReaction_negativeScore { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "receivedReaction_totalScore")]
        public virtual long receivedReaction_totalScore { get; set; }

        /// <summary>
        /// conversationDuration through callParticipated are int, not long, so their sums have the
        /// range of int.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Sum, "conversationDuration")]
        public virtual int conversationDuration { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "conversationParticipationCount")]
        public virtual int conversationParticipationCount { get; set; }




        [PeriodicAggregation(ProjectionType.Sum, "callStarted")]
        public virtual int callStarted { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "callParticipated")]
        public virtual int callParticipated { get; set; }

        /// <summary>
        /// callTime is the only double sum, so fractional values add without rounding.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Sum, "callTime")]
        public virtual double callTime { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "readingTime")]
        public virtual long readingTime { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "writingTime")]
        public virtual long writingTime { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "totalTime")]
        public virtual long totalTime { get; set; }

        [PeriodicAggregation(ProjectionType.Sum, "referenceAttachmentCount")]
        public virtual long referenceAttachmentCount { get; set; }


        #endregion
        /// <summary>
        /// Virtual so a subclass can point at another table. The name comes from the static
        /// tableName field on UserActivityStatsMap, not from this class.
        /// </summary>
        public virtual string GetTableName()
        {
            return UserActivityStatsMap.tableName;
        }

        /// <summary>
        /// Two rows are equal when period, TenantId, EntityId, EntityType, chatType and date all
        /// match. syncType and every summed value are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            // null is never equal to a row. Any other non-null argument must be a
            // UserActivityStats, because the cast below is a direct cast with no type check.
            if (obj == null)
                return false;

            UserActivityStats userActivityStats = (UserActivityStats)obj;

            // EntityId is compared with the string == operator, so two null EntityIds count as
            // equal and ordinal text equality decides the rest.
            if ((this.period == userActivityStats.period) && (this.TenantId == userActivityStats.TenantId) && (this.EntityId == userActivityStats.EntityId) && (this.EntityType == userActivityStats.EntityType) && (this.chatType == userActivityStats.chatType) && (this.date == userActivityStats.date))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Joins the same six identity fields that Equals compares into one string and hashes that
        /// string, so rows that are equal always hash alike. For example, TenantId 5, chatType 1,
        /// EntityId "abc", EntityType 2 and period 0 give "5|1|&lt;date text&gt;|abc|2|0". A null
        /// EntityId adds nothing between its separators.
        /// </summary>
        public override int GetHashCode()
        {
            // The date is turned into text with DateTime.ToString under the current culture. Both
            // rows in a comparison format the same way, so equal dates still give the same string.
            return (TenantId.ToString() + "|" + chatType + "|" + date + "|" + EntityId + "|" + EntityType + "|" + period).GetHashCode();
        }

    }
}
