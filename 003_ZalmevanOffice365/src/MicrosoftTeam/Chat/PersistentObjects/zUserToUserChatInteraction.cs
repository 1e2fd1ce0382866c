/*
 * Declares a row type that counts chat messages per tenant, sender and chat over monthly, global,
 * daily and quarter periods. TransForm fills one row from one Messages object: it takes the user
 * as sender when present, otherwise the application. It then copies date, tenant, chat id and chat
 * type and sets a count of one. Unlike the channel counterpart it has no team or channel keys.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{

    #region UserToUserChatInteraction

    [AggregationPeriodTypes(PeriodType.MONTHLY, PeriodType.GLOBAL, PeriodType.DAILY, PeriodType.QUARTER)]
    public class zUserToUserChatInteraction
    {
        [PeriodicAggregation(ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        [PeriodicAggregation(ProjectionType.Date, "createdDateTime")]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 TenantId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "fromEntityId")]
        public virtual String EntityId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "fromEntityType")]
        public virtual Int32 teamsEntityType { get; set; }

        /// <summary>
        /// chatId keys each chat separately, so counts are per sender per chat.
        /// </summary>
        [PeriodicAggregation(ProjectionType.GroupBy, "chatId")]
        public virtual String chatId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "chatType")]
        public virtual Int32 chatType { get; set; }

        [PeriodicAggregation(ProjectionType.Count, "TenantId")]
        public virtual Int64 messageCount { get; set; }

        public virtual String GetTableName()
        {
            return UserToUserChatInteractionMap.tableName;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes tenant, sender, chat, date and period; teamsEntityType, chatType and
            // messageCount are left out.
            return (this.TenantId + "|" + this.EntityId + "|" + this.chatId + "|" + this.date + "|" + this.period).GetHashCode();
        }

        /// <summary>
        /// Spelled TransForm here, unlike Transform on the channel type. It throws
        /// NullReferenceException when msg or msg.from is null.
        /// </summary>
        public virtual void TransForm(Messages msg)
        {
            // User takes precedence over application. With neither set, EntityId and
            // teamsEntityType keep their prior values, null and 0 on a fresh instance.
            if (msg.from.user != null)
            {
                this.EntityId = msg.from.user.id;
                this.teamsEntityType = (int)TeamsEntityType.user;
            }
            else if (msg.from.application != null)
            {
                this.EntityId = msg.from.application.id;
                this.teamsEntityType = (int)TeamsEntityType.app;
            }
            // period is set to 0, not derived from the message.
            this.period = 0;
            this.date = msg.createdDateTime;
            this.TenantId = msg.TenantId;
            this.chatId = msg.chatId;
            this.chatType = msg.chatType;
            // Each row stands for one message.
            this.messageCount = 1;
        }
    }
    #endregion UserToUserChatInteraction
}
