/*
 * Holds one row of a user-to-user interaction view. Each row carries per-period chat activity
 * counters, sentiment scores and time totals for an entity paired with a target user, plus
 * descriptive fields about both users, the chat, and its team and channel. GetTableName points at
 * the view name kept on UserToUserInteractionViewMap. Equals and GetHashCode both work from the
 * same eight fields: tenant, period, date, chat id, chat type, entity id, entity type and target
 * user id. Objects loaded from the view therefore compare and hash by that key alone, ignoring
 * every counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Helpers;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Every member is virtual, which NHibernate needs to build proxies for a mapped class.
    /// Dropping virtual from a property breaks that.
    /// </summary>
    public class UserToUserInteractionView
    {
        /// <summary>
        /// Together with TenantId, date, chatId, chatType, EntityId, EntityType and targetUserId,
        /// this field forms the identity used by Equals and GetHashCode. No other property affects
        /// equality.
        /// </summary>
        public virtual int period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual string chatId { get; set; }
        public virtual string chatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual int chatType { get; set; }
        public virtual DateTime date { get; set; }
        public virtual string EntityId { get; set; }
        public virtual Guid userGuid { get; set; }
        public virtual string EntityUpn { get; set; }
        public virtual int EntityType { get; set; }
        public virtual long MessageCount { get; set; }
        public virtual long PostMessageCount { get; set; }
        public virtual long ReplyMessageCount { get; set; }
        public virtual long TotalLinkSent { get;  set; }
        public virtual long attachmentsSentCount { get;  set; }
        public virtual long SentWordCount { get; set; }
        public virtual long SentLetterCount { get; set; }
        public virtual long CopyPasteMessageCount { get; set; }
        public virtual long totalMentionsCount { get; set; }
        public virtual long AsMentioneeCount { get; set; }
        public virtual long mentionedToCount { get; set; }
        public virtual long mentionedToAppCount { get; set; }
        public virtual long mentionedToTeamCount { get; set; }
        public virtual long mentionedToChannelCount { get; set; }
        public virtual long mentionedToTagsCount { get; set; }
        public virtual long mentionedToUsersCount { get; set; }
        public virtual long InfluencedmentionedToCount { get; set; }
        public virtual long totalReactionsCount { get; set; }
        public virtual long sentLikeCount { get; set; }
        public virtual long sentHeartCount { get; set; }
        public virtual long sentSurprisedCount { get; set; }
        public virtual long sentSadCount { get; set; }
        public virtual long sentLaughCount { get; set; }
        public virtual long sentAngryCount { get; set; }
        public virtual long sentReactionsCount { get; set; }
        public virtual long sentOtherReactionsCount { get; set; }
        public virtual long StartedThreadCount { get; set; }
        public virtual long sentHighImportanceMessagesCount { get; set; }
        public virtual long sentUrgentImportanceMessagesCount { get; set; }
        public virtual long receivedHeartReactionsCount { get; set; }
        public virtual long receivedLikeReactionsCount { get; set; }
        public virtual long receivedSadReactionsCount { get; set; }
        public virtual long receivedSurprisedReactionsCount { get; set; }
        public virtual long receivedLaughReactionsCount { get; set; }
        public virtual long receivedAngryReactionsCount { get; set; }
        public virtual long receivedReactionsCount { get; set; }
        public virtual long receivedOtherReactionsCount { get; set; }
        /// <summary>
        /// The other side of the pair. The activity stats key ends with the activity type, but this
        /// view's identity ends with targetUserId, so rows for the same entity and chat are told
        /// apart by target user.
        /// </summary>
        public virtual string targetUserId { get; set; }
        public virtual string targetUserUpn { get; set; }
        public virtual string targetUserDomain { get; set; }
        public virtual long oneToOnereceivedMessageCount { get; set; }
        public virtual long oneToOneTotalMessageCount { get; set; }
        public virtual Guid TeamId { get; set; }
        public virtual string ChannelId { get; set; }
        public virtual string teamName1 { get; set; }
        public virtual string channelName1 { get; set; }
        public virtual string userDomain { get; set; }
        public virtual bool IsUserGuestUser { get;  set; }
        public virtual bool isUserIsExternalUser { get; set; }
        public virtual bool isTargetExternalUser { get; set; }
        public virtual bool IsTargetGuestUser { get;  set; }
        public virtual bool IsTargetRemovedMember { get; set; }
        public virtual int ExternalUserCount { get;  set; }
        public virtual int GuestUserCount { get;  set; }
        public virtual int totalMembersCount { get;  set; }
        public virtual int callStarted { get; set; }
        public virtual int callParticipated { get; set; }
        /// <summary>
        /// Unlike the other counters, call time is a double, so fractional values are kept here.
        /// </summary>
        public virtual double callTime { get; set; }
        public virtual long message_PositiveScore { get; set; }
        public virtual long message_NegativeScore { get; set; }
        public virtual long message_TotalScore { get; set; }
        public virtual long AsMentionee_mention_PositiveScore { get; set; }
        public virtual long AsMentionee_mention_NegativeScore { get; set; }
        public virtual long AsMentionee_mention_TotalScore { get; set; }
        public virtual long AsMentionee_reaction_PositiveScore { get; set; }
        public virtual long AsMentionee_reaction_NegativeScore { get; set; }
        public virtual long AsMentionee_reaction_TotalScore { get; set; }
        public virtual long sentReaction_positiveScore { get; set; }
        public virtual long sentReaction_negativeScore { get; set; }
        public virtual long sentReaction_totalScore { get; set; }
        public virtual long receivedReaction_positiveScore { get; set; }
        public virtual long receivedReaction_negativeScore { get; set; }
        public virtual long receivedReaction_totalScore { get; set; }
        public virtual long readingTime { get; set; }
        public virtual long writingTime { get; set; }
        public virtual long totalTime { get; set; }
        public virtual long referenceAttachmentCount { get; set; }
        public virtual bool isExternalUserPresentInaChat { get; set; }
        public virtual bool isGuestUserPresentInaChat { get; set; }
        public virtual string targetUserDepartment { get; set; }
        public virtual string entityUserDepartment { get; set; }
        /// <summary>
        /// These flags and the photo fields below describe the two users rather than the activity.
        /// They take no part in equality or hashing.
        /// </summary>
        public virtual bool user_aad_isDeleted { get;  set; }
        public virtual bool user_aad_isSoftDeleted { get;  set; }
        public virtual bool targetUser_aad_isDeleted { get;  set; }
        public virtual bool targetUser_aad_isSoftDeleted { get;  set; }
        public virtual string userPhoto48 { get;  set; }
        public virtual string userPhoto96 { get;  set; }
        public virtual string targetUserPhoto48 { get; set; }
        public virtual string targetUserPhoto96 { get; set; }

        /// <summary>
        /// Returns the view name defined on the mapping class rather than a table name of its own,
        /// so callers that build queries from this name read the view.
        /// </summary>
        public virtual string GetTableName()
        {
            return UserToUserInteractionViewMap.viewName;
        }

        /// <summary>
        /// Compares only the identity fields also listed in the GetHashCode join. Two objects with
        /// different counters but the same key are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Null is never equal. Any non-null argument must be a UserToUserInteractionView,
            // because the direct cast below throws for other types.
            if (obj == null)
                return false;

            var rhs = (UserToUserInteractionView)obj;

            // Strings compare by value with ==, so two null chatIds are equal while a null and an
            // empty chatId are not.
            if (TenantId == rhs.TenantId &&
                period == rhs.period &&
                date == rhs.date &&
                chatId == rhs.chatId &&
                chatType == rhs.chatType &&
                EntityId == rhs.EntityId &&
                EntityType == rhs.EntityType &&
                targetUserId == rhs.targetUserId 
                )
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Must stay in step with Equals. Adding a field to one without the other lets equal
        /// objects land in different hash buckets.
        /// </summary>
        public override int GetHashCode()
        {

            // Builds a hash from the same eight values Equals checks, so equal objects always hash
            // alike. The "|" separator keeps fields apart: without it, tenant 12 with period 3
            // would give the same text as tenant 1 with period 23. String.Join writes null as an
            // empty string, so a null and an empty chatId share a hash. That is allowed, because
            // Equals still separates them.
            return String.Join("|", new List<object>() {
                TenantId,
                period,
                date,
                chatId,
                chatType,
                EntityId,
                EntityType,
                targetUserId}
            ).GetHashCode();
        }

    }
}
