/*
 * Maps reaction-interaction aggregates to a table named after the InteractionsByReactions type.
 * The composite key covers period, date, tenant, chat, the reacting and reacted users, and the
 * reaction type. createIndex follows the same tracker-guarded, run-once pattern as the mentions
 * map.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Mapping.ByCode;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class InteractionsByReactionsMap : ClassMapping<InteractionsByReactions>
    {

        /// <summary>
        /// The prefix plus the converted class name, so this table name follows the
        /// InteractionsByReactions type name.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(InteractionsByReactions).Name);

        public InteractionsByReactionsMap()
        {

            Table(tableName);
            // These eight fields together identify an aggregate row. Columns mapped below them,
            // such as basicReactionType, reactionName and the scores, are not part of the key.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.date);
                map.Property(x => x.tenantId);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.userId);
                map.Property(x => x.reactedUserId);
                map.Property(x => x.reactionType);
            });
            Property(x => x.basicReactionType);
            Property(x => x.syncType);
            Property(x => x.reactionName);
            Property(x => x.TeamName);
            Property(x => x.ChannelName);
            Property(x => x.TeamId);
            Property(x => x.channelId);
            Property(x => x.count);
            Property(x => x.positiveScore);
            Property(x => x.negativeScore);
            Property(x => x.totalScore);

        }
        public static bool createIndex()
        {
            // Uses its own tracker name, so this index job is tracked separately from the mentions
            // index.
            var indexTracker = new BatchExecutionTracker("DBIndex_InteractionsByReactions", false);
            if (!indexTracker.HasAnyPendingTask())
                return true;
            bool createIndexResult;
            // The index is on the date column, descending, and named table name plus "_date".
            createIndexResult = indexTracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { "date".CamelCaseToUnderscroreCase() + " desc" }, tableName + "_date"));

            indexTracker.Done();
            return createIndexResult;
        }
    }
}
