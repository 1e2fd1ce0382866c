/*
 * Defines a flat row type that holds per-entity activity statistics alongside user profile
 * columns, read through NHibernate. Each row is identified by period, tenant, entity id, entity
 * type, chat type and date, and both Equals and GetHashCode work from those six fields only. As a
 * result, rows with the same key compare equal and hash alike even when their counters differ. The
 * counters cover messages, mentions, sent and received reactions, sentiment scores, calls and
 * media sessions. After them come the user's principal name, department, guest flag, directory
 * deletion flags, photos and domain. GetTableName returns the view name held on the map class.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Utils = Zalmevan.Common.Utils;
using System.Linq.Expressions;
using Zalmevan.Office365.MicrosoftTeam.Chat;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Views
{
    /// <summary>
    /// Properties are virtual so NHibernate can proxy the class. The only behaviour is identity and
    /// the table-name lookup.
    /// </summary>
    public class UserActivityStatsUserInfoView
    {
        public virtual int period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual int chatType { get; set; }
        public virtual DateTime date { get; set; }
        /// <summary>
        /// EntityId together with EntityType is part of the row key. userGuid is stored beside them
        /// but is not part of identity.
        /// </summary>
        public virtual string EntityId { get; set; }
        public virtual Guid userGuid { get; set; }
        public virtual int EntityType { get; set; }
        /// <summary>
        /// Message-level counters. Each is a 64-bit count, so large per-period totals do not
        /// overflow an int.
        /// </summary>
        public virtual Int64 MessageCount { get; set; }
        public virtual Int64 PostMessageCount { get; set; }
        public virtual Int64 oneToOnereceivedMessageCount { get; set; }
        public virtual Int64 oneToOneTotalMessageCount { get; set; }
        public virtual Int64 ReplyMessageCount { get; set; }
        public virtual Int64 TotalLinkSent { get; set; }
        public virtual Int64 TotalSentWordCount { get; set; }
        public virtual Int64 TotalSentLetterCount { get; set; }
        public virtual Int64 CopyPasteMessageCount { get; set; }
        public virtual Int64 AsMentioneeCount { get; set; }
        /// <summary>
        /// Reaction counters: sent reactions split per kind with their own aggregate fields,
        /// followed further down by the received reactions split the same way.
        /// </summary>
        public virtual Int64 totalReactionsCount { get; set; }
        public virtual Int64 sentLikeCount { get; set; }
        public virtual Int64 sentHeartCount { get; set; }
        public virtual Int64 sentSurprisedCount { get; set; }
        public virtual Int64 sentSadCount { get; set; }
        public virtual Int64 sentLaughCount { get; set; }
        public virtual Int64 sentAngryCount { get; set; }
        public virtual Int64 sentReactionsCount { get; set; }
        public virtual Int64 sentOtherReactionsCount { get; set; }
        /// <summary>
        /// Mention counters, split by the kind of target named in each property.
        /// </summary>
        public virtual Int64 totalMentionsCount { get; set; }
        public virtual Int64 mentionedToCount { get; set; }
        public virtual Int64 mentionedToAppCount { get; set; }
        public virtual Int64 mentionedToTeamCount { get; set; }
        public virtual Int64 mentionedToChannelCount { get; set; }
         
        public virtual Int64 mentionedToTagsCount { get; set; }
        public virtual Int64 mentionedToUsersCount { get; set; }
        public virtual Int64 InfluencedmentionedToCount { get; set; }
        public virtual Int64 attachmentsSentCount { get; set; }
        public virtual Int64 StartedThreadCount { get; set; }
        public virtual Int64 sentHighImpartanceMessagesCount { get; set; }
        public virtual Int64 sentUrgentImpartanceMessagesCount { get; set; }
        public virtual Int64 receivedHeartReactionsCount { get; set; }
        public virtual Int64 receivedLikeReactionsCount { get; set; }
        public virtual Int64 receivedSadReactionsCount { get; set; }
        public virtual Int64 receivedSurprisedReactionsCount { get; set; }
        public virtual Int64 receivedLaughReactionsCount { get; set; }
        public virtual Int64 receivedAngryReactionsCount { get; set; }
        public virtual Int64 receivedReactionsCount { get; set; }
        public virtual Int64 receivedOtherReactionsCount { get; set; }
        /// <summary>
        /// Score triples, each with positive, negative and total values, for messages, mentions and
        /// reactions as mentionee, sent reactions and received reactions.
        /// </summary>
        public virtual Int64 message_PositiveScore { get; set; }
        public virtual Int64 message_NegativeScore { get; set; }
        public virtual Int64 message_TotalScore { get; set; }
        public virtual Int64 AsMentionee_mention_PositiveScore { get; set; }
        public virtual Int64 AsMentionee_mention_NegativeScore { get; set; }
        public virtual Int64 AsMentionee_mention_TotalScore { get; set; }
        public virtual Int64 AsMentionee_reaction_PositiveScore { get; set; }
        public virtual Int64 AsMentionee_reaction_NegativeScore { get; set; }
        public virtual Int64 AsMentionee_reaction_TotalScore { get; set; }
        public virtual Int64 sentReaction_positiveScore { get; set; }
        public virtual Int64 sentReaction_negativeScore { get; set; }
        public virtual Int64 sentReaction_totalScore { get; set; }
        public virtual Int64 receivedReaction_positiveScore { get; set; }
        public virtual Int64 receivedReaction_negativeScore { get; set; }
        public virtual Int64 receivedReaction_totalScore { get; set; }
        /// <summary>
        /// Conversation and call figures. callTime is the only double here, so it can hold
        /// fractional values, whereas the other durations are whole Int64 or int values.
        /// </summary>
        public virtual int conversationDuration { get; set; }
        public virtual int conversationParticipationCount { get; set; }
        public virtual int callStarted { get; set; }
        public virtual int callParticipated { get; set; }
        public virtual double callTime { get; set; }
        public virtual Int64 readingTime { get; set; }
        public virtual Int64 writingTime { get; set; }
        public virtual Int64 totalTime { get; set; }
        public virtual Int64 referenceAttachmentCount { get; set; }
        /// <summary>
        /// Profile columns for the user the row belongs to.
        /// </summary>
        public virtual string userDomain { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string department { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        /// <summary>
        /// Call totals, then external-call counts and their durations in seconds, kept separately
        /// for initiated and participated calls.
        /// </summary>
        public virtual int totalCallInitiated { get; set; }
        public virtual int totalCallParticipated { get; set; }
        public virtual Int64 avgTimePerCall { get; set; }
        public virtual Int64 timeSpentInSecs { get; set; }
        public virtual int initiatedToExternalUsersCallCount { get; set; }
        public virtual int participationCountByExternalPresence { get; set; }
        public virtual int participationCountByExternalInitiatedcalls { get; set; }
        public virtual Int64 initiatedtoExternalTimeInSecs { get; set; }
        public virtual Int64 participatedinExternalTimeInSecs { get; set; }
        public virtual Int64 participatedInExternalInitiatedTimeInSecs { get; set; }
        public virtual Int64 audioTimeInSecs { get; set; }
        public virtual Int64 videoTimeInSecs { get; set; }
        public virtual Int64 videoBasedScreenSharingTimeInSecs { get; set; }
        public virtual Int64 screenSharingTimeInSecs { get; set; }
        public virtual Int64 dataTimeInSecs { get; set; }
        /// <summary>
        /// Session quality counts per media kind, each split into poor, good and unknown.
        /// </summary>
        public virtual int audioPoorSessions { get; set; }
        public virtual int audioGoodSessions { get; set; }
        public virtual int audioUnknownSessions { get; set; }
        public virtual int videoPoorSessions { get; set; }
        public virtual int videoGoodSessions { get; set; }
        public virtual int videoUnknownSessions { get; set; }
        public virtual int vbssPoorSessions { get; set; }
        public virtual int vbssGoodSessions { get; set; }
        public virtual int vbssUnknownSessions { get; set; }
        /// <summary>
        /// Call and session outcome counts, followed by per-network and per-platform session
        /// counts.
        /// </summary>
        public virtual int voiceCallCount { get; set; }
        public virtual int missedCallCount { get; set; }
        public virtual int failedSessionCount { get; set; }
        public virtual int midCallFailedSessionCount { get; set; }
        public virtual int setupFailedSessionCount { get; set; }
        public virtual int wifiSessionCount { get; set; }
        public virtual int wiredSessionCount { get; set; }
        public virtual int mobileNetworkSessionCount { get; set; }
        public virtual int tunnelSessionCount { get; set; }
        public virtual int androidSessionCount { get; set; }
        public virtual int hololensSesionCount { get; set; }
        public virtual int iosSessionCount { get; set; }
        public virtual int ipPhoneSessionCount { get; set; }
        public virtual int macOsSessionCount { get; set; }
        public virtual int roomSystemSessionCount { get; set; }
        public virtual int surfaceHubSessionCount { get; set; }
        public virtual int webSessionCount { get; set; }
        public virtual int windowsSessionCount { get; set; }

        public virtual string GetTableName()
        {
            // Returns the name stored on UserActivityStatsUserInfoViewMap, so callers use the same
            // name as the mapping.
            return UserActivityStatsUserInfoViewMap.viewName;
        }

        /// <summary>
        /// Returns false for null. Otherwise it compares the six key fields and ignores userGuid,
        /// every counter and every profile column.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            UserActivityStatsUserInfoView stat = (UserActivityStatsUserInfoView)obj;
            if (period == stat.period && TenantId == stat.TenantId && EntityId == stat.EntityId && EntityType == stat.EntityType && chatType == stat.chatType && date == stat.date) return true;
            else return false;
        }

        public override int GetHashCode()
        {
            // Joins the same six fields as Equals with '|' separators. For example, tenant 5, chat
            // type 1, entity "abc", entity type 2 and period 7 give "5|1|<date>|abc|2|7". The date
            // part uses DateTime.ToString, which follows the current culture, so the string is
            // only consistent while that culture stays the same.
            string value = TenantId.ToString() + "|" + chatType.ToString() + "|" + date.ToString() + "|" + EntityId + "|" + EntityType.ToString() + "|" + period.ToString();
            return value.GetHashCode();
        }
    }
}
