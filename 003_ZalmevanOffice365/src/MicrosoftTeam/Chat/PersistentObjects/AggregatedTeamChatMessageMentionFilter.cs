/*
 * Declares a row type that counts mentions in chats, grouped by tenant, entity, mentioned entity,
 * their types and chat type, with a date and a calculated period. It has no team or channel keys,
 * and only its properties carry PeriodicAggregation markers. GetTableName returns the map's static
 * name.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using FluentNHibernate.Mapping;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedInteractionsByChannelMessageMentions
    public class zInteractionsByChatMessageMentions
    {
        [PeriodicAggregation(Common.Constants.ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 TenantId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "EntityId")]
        public virtual String EntityId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "teamsEntityType")]
        public virtual Int32 EntityType { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "mentionedEntityId")]
        public virtual String MentionedEntityId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "MentionedTeamsEntityType")]
        public virtual Int32 MentionedEntityType { get; set; }

        /// <summary>
        /// Having chatType as a grouping key keeps counts for different chat types apart.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "chatType")]
        public virtual Int32 chatType { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.Date, "date")]
        public virtual DateTime date { get; set; }

        /// <summary>
        /// Declared over TenantId; the property is named Count here, while the channel rows use
        /// count.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.Count, "TenantId")]
        public virtual Int64 Count { get; set; }
        public virtual String GetTableName()
        {
            return InteractionsByChatMessageMentionsMap.tableName;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes tenant, entity, mentioned entity, date and period. Both entity types and
            // chatType are left out, so rows that differ only in chat type hash alike.
            return (this.TenantId + "|" + this.EntityId + "|" + this.MentionedEntityId + "|" + this.date + "|" + this.period).GetHashCode();
        }
    }

    public class InteractionsByChatMessageMentionsMap
    {
        /// <summary>
        /// Table name derived from the class name at first use of the map class.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zInteractionsByChatMessageMentions).Name.CamelCaseToUnderscroreCase();
    }
    #endregion AggregatedInteractionsByChannelMessageMentions
}
