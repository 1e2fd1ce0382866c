/*
 * Describes one row of a Teams mention-interaction aggregate and how it is stored. Attributes on
 * the class and its properties drive periodic roll-ups: key fields are grouped, names take a
 * maximum, scores are summed and rows are counted. The paired ClassMapping maps the same
 * properties to a table whose composite key matches the fields that Equals compares. The static
 * createIndex adds a descending date index at most once per pending tracker task.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{

    /// <summary>
    /// Rows are aggregated at monthly, weekly and daily granularity; period records which of these
    /// a row belongs to.
    /// </summary>
    [AggregationPeriodTypes(PeriodType.Monthly, PeriodType.Weekly, PeriodType.Daily)]
    public class InteractionsByMentions : IChatInfo
    {
        [Scope("TenantId")]
        public virtual int tenantId { get; set; }
        [Scope("syncType")]
        public virtual int syncType { get; set; }
        [PeriodicAggregation(ProjectionType.Period)]
        public virtual int period { get; set; }
        [PeriodicAggregation(ProjectionType.LocalDate, "localDate")] 
        public virtual DateTime date { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "chatId")]
        public virtual string chatId { get; set; }
        [PeriodicAggregation(ProjectionType.DDMax, "TeamName")]
        public virtual string TeamName { get; set; }
        [PeriodicAggregation(ProjectionType.DDMax, "ChannelName")]
        public virtual string ChannelName { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "chatType")]
        public virtual int chatType { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "TeamId")]
        public virtual Guid TeamId { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "ChannelId")]
        public virtual string channelId { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "EntityId")]
        public virtual string EntityId { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "userGuid")]
        public virtual Guid userGuid { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "teamsEntityType")]
        public virtual int EntityType { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "mentionedEntityId")]
        public virtual string MentionedEntityId { get; set; }
        [PeriodicAggregation(ProjectionType.GroupBy, "MentionedTeamsEntityType")]
        public virtual int MentionedEntityType { get; set; }
        /// <summary>
        /// The Count projection is given the tenant column, so count holds the number of source
        /// rows folded into this aggregate row.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Count, "TenantId")]
        public virtual long count { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "message_PositiveScore")]
        public virtual long message_PositiveScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "message_NegativeScore")]
        public virtual long message_NegativeScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "message_TotalScore")]
        public virtual long message_TotalScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "reaction_PositiveScore")]
        public virtual long reaction_PositiveScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "reaction_NegativeScore")]
        public virtual long reaction_NegativeScore { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "reaction_TotalScore")]
        public virtual long reaction_TotalScore { get; set; }

        public virtual string GetTableName()
        {
            return InteractionsByMentionsMap.tableName;
        }
        /// <summary>
        /// Compares exactly the nine fields that make up the composite id in the mapping below. Two
        /// rows that differ only in names, scores or userGuid therefore count as the same record.
        /// The argument is cast straight to InteractionsByMentions, with no type test first.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var mentions = (InteractionsByMentions)obj;
            if ((period == mentions.period) &&
                (date == mentions.date) &&
                (tenantId == mentions.tenantId) &&
                (chatId == mentions.chatId) &&
                (chatType == mentions.chatType) &&
                (EntityId == mentions.EntityId) &&
                (EntityType == mentions.EntityType) &&
                (MentionedEntityId == mentions.MentionedEntityId) &&
                (MentionedEntityType == mentions.MentionedEntityType))
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Builds a pipe-joined string from tenant, chat, chat type, team, channel, mentioned
            // entity and entity, then hashes that string. Period, date and the entity types are
            // not included, while TeamId and channelId are included even though Equals does not
            // compare them.
            return (tenantId.ToString() + "|" + chatId + "|" + chatType.ToString() + "|" + TeamId.ToString() + "|" + channelId + "|" + MentionedEntityId + "|" + EntityId).GetHashCode();
        }
    }
    public class InteractionsByMentionsMap : ClassMapping<InteractionsByMentions>
    {
        /// <summary>
        /// Built from the class name with a prefix and an underscore-case conversion, so renaming
        /// the class also renames the table.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(InteractionsByMentions).Name);

        public InteractionsByMentionsMap()
        {

            Table(tableName);
            // The key order here is the column order of the composite id and must match the fields
            // compared in InteractionsByMentions.Equals.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.date);
                map.Property(x => x.tenantId);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.EntityId);
                map.Property(x => x.EntityType);
                map.Property(x => x.MentionedEntityId);
                map.Property(x => x.MentionedEntityType);
            });
            // The properties mapped here are outside the key. They are plain columns that
            // aggregation fills from GroupBy, DDMax, Count or Sum projections.
            Property(x => x.userGuid);
            Property(x => x.syncType);
            Property(x => x.TeamName);
            Property(x => x.ChannelName);
            Property(x => x.TeamId);
            Property(x => x.channelId);
            Property(x => x.count);
            Property(x => x.message_PositiveScore);
            Property(x => x.message_NegativeScore);
            Property(x => x.message_TotalScore);
            Property(x => x.reaction_PositiveScore);
            Property(x => x.reaction_NegativeScore);
            Property(x => x.reaction_TotalScore);
        }
        public static bool createIndex()
        {
            // The tracker name identifies this one-time job. When the tracker reports no pending
            // task, the index is taken to exist already and the method returns true without
            // touching the database.
            var indexTracker = new BatchExecutionTracker("DBIndex_InteractionsByMentions", false);
            if (!indexTracker.HasAnyPendingTask())
                return true;
            bool createIndexResult;
            // Creates a descending index on the date column, named table name plus "_date". The
            // result of the Execute call becomes the return value.
            createIndexResult = indexTracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { "date".CamelCaseToUnderscroreCase() + " desc" }, tableName + "_date"));

            // Done is called whatever createIndexResult turned out to be.
            indexTracker.Done();
            return createIndexResult;
        }
    }
}
