/*
 * Maps the UserToChatidActivityStats entity to its database table through NHibernate's code-based
 * mapping, and creates a descending index on the date column. The constructor registers the table
 * name, an eight-part composite key and the remaining stored columns, which take their names from
 * the properties. createIndex is separate from the mapping. It runs the index creation through a
 * batch tracker and reuses the static table name, which is computed when the class is first used.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Each instance describes the whole table layout at once. Adding a property to the entity
    /// without a matching Property call leaves that value unstored.
    /// </summary>
    public class UserToChatidActivityStatsMap : ClassMapping<UserToChatidActivityStats>
    {
        /// <summary>
        /// Computed once, when the type is initialised. It is the shared prefix followed by the
        /// entity's class name passed through CamelCaseToUnderscroreCase. Both the mapping and the
        /// index name derive from it, so changing it moves the table and renames the index.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(UserToChatidActivityStats).Name) ;
        public UserToChatidActivityStatsMap()
        {
            Table(tableName);

            // Eight properties together identify one row, so a given tenant, period, date, chat,
            // chat type, entity, entity type and activity type holds at most one set of counters.
            // Two objects with the same eight values refer to the same row.
            ComposedId(map => {
                map.Property(x => x.TenantId);
                map.Property(x => x.period);
                map.Property(x => x.date);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.EntityId);
                map.Property(x => x.EntityType);
                map.Property(x => x.activityType);
            });

            // All remaining properties are plain columns outside the key, so updating them changes
            // a stored row without changing its identity.
            Property(x => x.syncType);
            Property(x => x.TeamName);
            Property(x => x.ChannelName);
            Property(x => x.TeamId);
            Property(x => x.ChannelId);
            Property(x => x.MessageCount);
            Property(x => x.PostMessageCount);
            Property(x => x.oneToOnereceivedMessageCount);
            Property(x => x.oneToOneTotalMessageCount);
            Property(x => x.ReplyMessageCount);
            Property(x => x.TotalLinkSent);
            Property(x => x.SentWordCount);
            Property(x => x.SentLetterCount);
            Property(x => x.CopyPasteMessageCount);
            Property(x => x.AsMentioneeCount);
            Property(x => x.mentionedToCount);
            Property(x => x.mentionedToUsersCount);
            Property(x => x.mentionedToAppCount);
            Property(x => x.mentionedToTeamCount);
            Property(x => x.mentionedToChannelCount);
            Property(x => x.mentionedToTagsCount);
            Property(x => x.InfluencedmentionedToCount);
            Property(x => x.sentLikeCount);
            Property(x => x.sentSadCount);
            Property(x => x.sentSurprisedCount);
            Property(x => x.sentLaughCount);
            Property(x => x.sentHeartCount);
            Property(x => x.sentAngryCount);
            Property(x => x.sentReactionsCount);
            Property(x => x.sentOtherReactionsCount);
            Property(x => x.attachmentsSentCount);
            Property(x => x.StartedThreadCount);
            Property(x => x.sentHighImportanceMessagesCount);
            Property(x => x.sentUrgentImportanceMessagesCount);
            Property(x => x.receivedHeartReactionsCount);
            Property(x => x.receivedLikeReactionsCount);
            Property(x => x.receivedAngryReactionsCount);
            Property(x => x.receivedSadReactionsCount);
            Property(x => x.receivedSurprisedReactionsCount);
            Property(x => x.receivedLaughReactionsCount);
            Property(x => x.receivedReactionsCount);
            Property(x => x.receivedOtherReactionsCount);
            Property(x => x.message_PositiveScore);
            Property(x => x.message_NegativeScore);
            Property(x => x.message_TotalScore);
            Property(x => x.AsMentionee_mention_PositiveScore);
            Property(x => x.AsMentionee_mention_NegativeScore);
            Property(x => x.AsMentionee_mention_TotalScore);
            Property(x => x.AsMentionee_reaction_PositiveScore);
            Property(x => x.AsMentionee_reaction_NegativeScore);
            Property(x => x.AsMentionee_reaction_TotalScore);
            Property(x => x.sentReaction_positiveScore);
            Property(x => x.sentReaction_negativeScore);
            Property(x => x.sentReaction_totalScore);
            Property(x => x.receivedReaction_positiveScore);
            Property(x => x.receivedReaction_negativeScore);
            Property(x => x.receivedReaction_totalScore);
            Property(x => x.conversationDuration);
            Property(x => x.conversationParticipationCount);
            Property(x => x.totalReactionsCount);
            Property(x => x.totalMentionsCount);
            Property(x => x.callStarted);
            Property(x => x.callParticipated);
            Property(x => x.callTime);
            Property(x => x.writingTime);
            Property(x => x.readingTime);
            Property(x => x.totalTime);
            Property(x => x.referenceAttachmentCount);
        }

        /// <summary>
        /// Returns true when the tracker reports no pending task; otherwise it returns the status
        /// the tracker gives back for the index step.
        /// </summary>
        public static bool createIndex()
        {
            var tracker = new Zalmevan.ProductCore.Essentials.Tracking.BatchExecutionTracker("DBIndex_UserToChatidActivityStats", false);
            if (!tracker.HasAnyPendingTask())
                return true;
            // The index is named after the table plus "_date". It lists the date column, converted
            // by the same case helper as the table name, followed by "  desc" so entries are
            // ordered newest first.
            var status = tracker.Execute(tableName + "_date", () => Zalmevan.ProductCore.Persistence.DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase("date") + "  desc" }, tableName + "_date", false));
            // A failed index attempt leaves the batch pending, so the pending-task check retries it.
            tracker.Done();
            return status;
        }
    }
}
