/*
 * Holds one chat's aggregated activity together with chat details, as a plain class with no
 * aggregation attributes. It carries the same key, team, channel, date and counter fields as
 * ChatidActivityStats except syncType. It adds chatTopic, chatCustomTopic, teamName1 and
 * channelName1. Equals and GetHashCode use the same five key fields as ChatidActivityStats, so
 * each row matches a stats row key for key.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;


using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChatidActivityStatsChatInfoView
    {
        /// <summary>
        /// period, TenantId, chatId, chatType and date form the identity used by Equals and
        /// GetHashCode below. Every other field is ignored there.
        /// </summary>
        public virtual int period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual string chatId { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual int chatType { get; set; }
        public virtual Guid teamId { get; set; }
        public virtual string channelId { get; set; }
        public virtual DateTime date { get; set; }
        public virtual long MessageCount { get; set; }
        public virtual long PostMessageCount { get; set; }
        public virtual long ReplyMessageCount { get; set; }
        public virtual long TotalLink { get; set; }
        public virtual long TotalSentWordCount { get; set; }
        public virtual long TotalSentLetterCount { get; set; }
        public virtual long CopyPasteMessageCount { get; set; }
        public virtual long LikeReactionCount { get; set; }
        public virtual long HeartReactionCount { get; set; }
        public virtual long SurprisedReactionCount { get; set; }
        public virtual long SadReactionCount { get; set; }
        public virtual long LaughReactionCount { get; set; }
        public virtual long AngryReactionCount { get; set; }
        public virtual long ReactionsCount { get; set; }
        public virtual long OtherReactionsCount { get; set; }

        public virtual long totalMentionsCount { get; set; }
        public virtual long mentionedToAppCount { get; set; }
        public virtual long mentionedToTeamCount { get; set; }
        public virtual long mentionedToChannelCount { get; set; }
        public virtual long mentionedToTagsCount { get; set; }
        public virtual long mentionedToUsersCount { get; set; }
        public virtual long InfluencedmentionedToCount { get; set; }
        public virtual long attachmentsSentCount { get; set; }
        public virtual long StartedThreadCount { get; set; }
        public virtual long sentHighImportanceMessagesCount { get; set; }
        public virtual long sentUrgentImportanceMessagesCount { get; set; }
        public virtual long message_PositiveScore { get; set; }
        public virtual long message_NegativeScore { get; set; }
        public virtual long message_TotalScore { get; set; }
        public virtual long reaction_positiveScore { get; set; }
        public virtual long reaction_negativeScore { get; set; }
        public virtual long reaction_totalScore { get; set; }
        public virtual int conversationDuration { get; set; }
        public virtual int conversationParticipationCount { get; set; }
        public virtual int callStarted { get; set; }
        public virtual int callParticipated { get; set; }
        public virtual double callTime { get; set; }
        public virtual long readingTime { get; set; }
        public virtual long writingTime { get; set; }
        public virtual long totalTime { get; set; }
		
		
		/// <summary>
		/// These four fields and referenceAttachmentCount have no counterpart among the aggregation
		/// tags. teamName1 and channelName1 sit beside TeamName and ChannelName as separate values.
		/// </summary>
		public virtual string chatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual string teamName1 { get; set; }
        public virtual string channelName1 { get; set; }
        public virtual long referenceAttachmentCount {get; set;}

        /// <summary>
        /// Returns the static viewName of ChatidActivityStatsChatInfoViewMap rather than a table
        /// name from ChatidActivityStatsMap.
        /// </summary>
        public virtual string GetTableName()
        {
            return ChatidActivityStatsChatInfoViewMap.viewName;
        }

        /// <summary>
        /// Null returns false. Any non-null argument is cast to this class, so an object of another
        /// type, including ChatidActivityStats, throws InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            ChatidActivityStatsChatInfoView another = (ChatidActivityStatsChatInfoView)obj;
            if (period == another.period && TenantId == another.TenantId && chatId==another.chatId && chatType == another.chatType && date == another.date) return true;
            return false;
        }

        /// <summary>
        /// Builds the same '|'-joined key string as ChatidActivityStats, so a view row and a stats
        /// row with equal keys hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId + "|" + chatType + "|" + date + "|" + chatId + "|" + period + "|").GetHashCode();
        }
    }
}
