/*
 * Declares a row type that counts mentions in channel messages per tenant, team, channel and
 * mentioned entity, over global, daily and quarter periods, plus a map class that holds its table
 * name. Each property's PeriodicAggregation marker pairs it with a source name and a role:
 * grouping key, date, calculated period or count. GetTableName reads the static name from the map
 * class.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using FluentNHibernate.Mapping;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedChannelMessageMentionsStat
    [AggregationPeriodTypes(PeriodType.GLOBAL, PeriodType.DAILY, PeriodType.QUARTER)]
    public class AggregatedChannelMessageMentionsStat
    {
        [PeriodicAggregation(ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(ProjectionType.Date, "date")]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 tenantId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "TeamId")]
        public virtual Guid teamId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "ChannelId")]
        public virtual String channelId { get; set; }

        /// <summary>
        /// The property is named EntityId, but its marker pairs it with mentionedEntityId; likewise
        /// EntityType pairs with MentionedTeamsEntityType.
        /// </summary>
        [PeriodicAggregation(ProjectionType.GroupBy, "mentionedEntityId")]
        public virtual String EntityId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "MentionedTeamsEntityType")]
        public virtual Int32 EntityType { get; set; }

        /// <summary>
        /// The count is declared over the TenantId name.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Count, "TenantId")]
        public virtual Int64 MentionsCount { get; set; }
        public virtual String GetTableName()
        {
            return AggregatedChannelMessageMentionsStatMap.tableName;
        }

        /// <summary>
        /// Defers to object, so equality is by reference: only the same instance compares equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Joins tenant, team, channel, entity, period and date with "|" and hashes the
            // resulting string. EntityType and MentionsCount are left out, so rows that differ
            // only there hash alike. The date text follows the current culture's DateTime.ToString
            // format.
            return (this.tenantId + "|" + this.teamId + "|" + this.channelId + "|" + this.EntityId + "|" + this.period + "|" + this.date).GetHashCode();
        }
    }

    public class AggregatedChannelMessageMentionsStatMap
    {
        /// <summary>
        /// Built once from the class name through CamelCaseToUnderscroreCase, so renaming
        /// AggregatedChannelMessageMentionsStat changes the table name.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(AggregatedChannelMessageMentionsStat).Name.CamelCaseToUnderscroreCase();
    }
    #endregion AggregatedChannelMessageMentionsStat
}
