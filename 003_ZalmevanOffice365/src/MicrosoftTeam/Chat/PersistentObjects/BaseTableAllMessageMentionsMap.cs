/*
 * Maps the Mentions entity onto its own table through NHibernate's by-code mapping, and creates a
 * one-time index on that table. The table name is built from a shared prefix, a fixed stem and the
 * entity's class name converted to underscore case. Each row is keyed by tenant, chat, chat type,
 * mentioned entity, its type and message, and the remaining fields are mapped as plain columns.
 * createIndex adds a descending index on the date column, and a batch tracker keeps it from
 * running once it is no longer pending.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class BaseTableAllMessageMentionsMap : ClassMapping<Mentions>
    {
        /// <summary>
        /// The name is computed once, when the type is initialized, and is shared by Table() and
        /// createIndex, so the index is always created on the same table that the mapping uses.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + "Base_Table_All_Message_" + typeof(Mentions).Name.CamelCaseToUnderscroreCase();
        public BaseTableAllMessageMentionsMap()
        {
            Table(tableName);

            // With this composite key, a message that mentions two entities gives two rows, and
            // repeating the same mention within a tenant and chat maps to one existing row.
            ComposedId(map =>
            {
                    map.Property(x => x.TenantId);
                    map.Property(x => x.chatId);
                    map.Property(x => x.chatType);
                    map.Property(x => x.mentionedEntityId);
                    map.Property(x => x.MentionedTeamsEntityType);
                    map.Property(x => x.messageId);
            });

            Property(x => x.syncType);
            Property(x => x.chatTopic);
            Property(x => x.chatCustomTopic);
            Property(x => x.TeamName);
            Property(x => x.ChannelName);
            Property(x => x.EntityId);
            Property(x => x.userGuid);
            Property(x => x.teamsEntityType);
            Property(x => x.TeamId);
            Property(x => x.ChannelId);
            Property(x => x.date);
            Property(x => x.localDate);
            Property(x => x.mentionedUserUpn);
            Property(x => x.EntityUpn);
            Property(x => x.EntityDisplayName);
            Property(x => x.MentionedEntityDisplayName);
            Property(x => x.importance);
            Property(x => x.message_PositiveScore);
            Property(x => x.message_NegativeScore);
            Property(x => x.message_TotalScore);
            Property(x => x.reaction_PositiveScore);
            Property(x => x.reaction_NegativeScore);
            Property(x => x.reaction_TotalScore);
            Property(x => x.messageLastModifiedDateTime);
        }
        public static bool createIndex()
        {
            BatchExecutionTracker indexCreationTsak = new BatchExecutionTracker("DBIndex_" + nameof(Mentions));
            // When no task is pending, the method returns true without touching the database.
            if (!indexCreationTsak.HasAnyPendingTask()) return true;
            // The trailing " desc" sorts the index newest first by date.
            List<string> colums = new List<string> { nameof(Mentions.date).CamelCaseToUnderscroreCase() + " desc" };
            // The index is named after the table plus "_date", so for each table name it is
            // created under a single fixed name.
            bool result = indexCreationTsak.Execute(tableName + "_" + nameof(Mentions.date), () => DBService.CreateIndex(tableName, colums, tableName + "_" + nameof(Mentions.date)));
            // A failed creation leaves the batch pending, so it is tried again on a later call;
            // the tracker does not throw, so failures surface only through the returned result.
            indexCreationTsak.Done();
            return result;
        }
    }
}
