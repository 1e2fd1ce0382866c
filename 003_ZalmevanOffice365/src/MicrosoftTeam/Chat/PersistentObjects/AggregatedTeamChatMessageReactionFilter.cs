/*
 * Declares a row type that counts chat reactions, grouped by tenant, user, reacted user, reaction
 * type and chat type, with a date and a calculated period. A map class holds its table name, and
 * only the properties carry PeriodicAggregation markers.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using FluentNHibernate.Mapping;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region AggregatedInteractionsByChatMessageReactions
    public class zInteractionsByChatMessageReactions
    {
        [PeriodicAggregation(Common.Constants.ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 TenantId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "userId")]
        public virtual Guid userId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "reactedUserId")]
        public virtual Guid reactedUserId { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "reactionType")]
        public virtual Int32 reactionType { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.GroupBy, "chatType")]
        public virtual Int32 chatType { get; set; }

        [PeriodicAggregation(Common.Constants.ProjectionType.Date, "date")]
        public virtual DateTime date { get; set; }

        /// <summary>
        /// The count is declared over reactionType, which is also a grouping key.
        /// </summary>
        [PeriodicAggregation(Common.Constants.ProjectionType.Count, "reactionType")]
        public virtual Int64 Count { get; set; }
        public virtual String GetTableName()
        {
            return InteractionsByChatMessageReactionsMap.tableName;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // The hash leaves out reactionType and chatType, so rows for the same user pair,
            // period and date hash alike even when their reactions or chat types differ. With
            // tenant 4 and period 0 the hashed string is "4|<user guid>|<reacted guid>|0|<date>".
            return (this.TenantId + "|" + this.userId + "|" + this.reactedUserId + "|" + this.period + "|" + this.date).GetHashCode();
        }
    }

    public class InteractionsByChatMessageReactionsMap
    {
        /// <summary>
        /// Table name derived from the class name, leading z included.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zInteractionsByChatMessageReactions).Name.CamelCaseToUnderscroreCase();
    }
    #endregion AggregatedInteractionsByChatMessageReactions
}
