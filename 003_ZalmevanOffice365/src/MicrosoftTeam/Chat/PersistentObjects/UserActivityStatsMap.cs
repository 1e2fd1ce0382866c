/*
 * Maps UserActivityStats to a database table through NHibernate's by-code mapping, and can also
 * create a one-time index on that table. The table name joins a shared prefix with a converted
 * form of the entity name. It is held in one static field, so the mapping and createIndex always
 * refer to the same table. Rows are identified by a six-part composite key, and every other
 * statistic is mapped as a plain column. createIndex runs the index build as a tracked batch task
 * and then marks the tracker done.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;

public class UserActivityStatsMap : ClassMapping<UserActivityStats>
{
/// <summary>
/// Computed once when the class is first used, from BaseObject.tablePrefix and the result of
/// StringUtil.CamelCaseToUnderscroreCase for the entity name.
/// </summary>
public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(UserActivityStats));
public UserActivityStatsMap()
{
Table(tableName);
// No single id column exists. A row's identity is the full combination of period, TenantId,
// EntityId, EntityType, chatType and date, so two objects that share all six values map to the
// same row.
ComposedId(map =>
{
map.Property(x => x.period);
map.Property(x => x.TenantId);
map.Property(x => x.EntityId);
map.Property(x => x.EntityType);
map.Property(x => x.chatType);
map.Property(x => x.date);
});

        // Everything below is a non-key column mapped with NHibernate's default naming and type
        // inference.
        Property(x => x.syncType);
        Property(x => x.MessageCount);
        Property(x => x.PostMessageCount);
        Property(x=>x.oneToOnereceivedMessageCount);
        Property(x=>x.oneToOneTotalMessageCount);
        Property(x=>x.ReplyMessageCount);
        Property(x=>x.TotalLinkSent);
        Property(x=>x.TotalSentWordCount);
        Property(x=>x.TotalSentLetterCount);
        Property(x => x.CopyPasteMessageCount);
        Property(x=>x.AsMentioneeCount);
        Property(x => x.mentionedToCount);
        Property(x=>x.mentionedToUsersCount);
        Property(x=>x.mentionedToAppCount);
        Property(x=>x.mentionedToTeamCount);
        Property(x=>x.mentionedToChannelCount);
        Property(x=>x.mentionedToTagsCount);
        Property(x => x.InfluencedmentionedToCount);
        Property(x=>x.sentLikeCount);
        Property(x=>x.sentSadCount);
        Property(x=>x.sentSurprisedCount);
        Property(x=>x.sentLaughCount);
        Property(x=>x.sentHeartCount);
        Property(x=>x.sentAngryCount);
        Property(x => x.sentReactionsCount);
        Property(x => x.sentOtherReactionsCount);
        Property(x=>x.attachmentsSentCount);
        Property(x => x.StartedThreadCount);
        Property(x => x.sentHighImpartanceMessagesCount);
        Property(x => x.sentUrgentImpartanceMessagesCount);
        Property(x=>x.receivedHeartReactionsCount);
        Property(x=>x.receivedLikeReactionsCount);
        Property(x=>x.receivedAngryReactionsCount);
        Property(x=>x.receivedSadReactionsCount);
        Property(x=>x.receivedSurprisedReactionsCount);
        Property(x=>x.receivedLaughReactionsCount);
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

        Property(x => x.totalMentionsCount);
        Property(x => x.totalReactionsCount);

        Property(x => x.callStarted);
        Property(x => x.callParticipated);
        Property(x => x.callTime);

        Property(x => x.writingTime);
        Property(x => x.readingTime);
        Property(x => x.totalTime);
        Property(x => x.referenceAttachmentCount);
    }

    /// <summary>
    /// Returns true straight away when the tracker reports no pending task, so repeated calls skip
    /// the index work. Otherwise it returns the result of the single Execute call.
    /// </summary>
    public static bool createIndex()
    {

        // The tracker is keyed by "DBIndex_" plus the entity name, and that key is what
        // HasAnyPendingTask and Done apply to.
        BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_" + nameof(UserActivityStats), false);

        if (!batchExecutionTracker.HasAnyPendingTask())
        {
            return true;
        }

        // The string tableName + "_" + converted "date" serves both as the task key given to
        // Execute and as the index name passed to CreateIndex. The " desc" suffix sorts the index
        // on date in descending order.
        bool executionResult = batchExecutionTracker.Execute(tableName + "_" + StringUtil.CamelCaseToUnderscroreCase(nameof(UserActivityStats.date)), () =>
            DBService.CreateIndex(tableName, new List<string>{StringUtil.CamelCaseToUnderscroreCase(nameof(UserActivityStats.date)) + " " + "desc"}, tableName + "_" + StringUtil.CamelCaseToUnderscroreCase(nameof(UserActivityStats.date)), false));

        // Done is called whatever executionResult is, and before that result is returned.
        batchExecutionTracker.Done();

        return executionResult;
    }
}
