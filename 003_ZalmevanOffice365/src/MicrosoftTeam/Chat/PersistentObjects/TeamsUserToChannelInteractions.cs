/*
 * Declares a row type that counts messages per tenant, team, channel and sender over monthly,
 * global, daily and quarter periods. Transform fills one row from one Messages object: it takes
 * the sender from the user when present, otherwise from the application. It then copies tenant,
 * date, team and channel and sets a count of one. Several marker source names, such as
 * createdDateTime and channelIdentity_TeamsId, match Messages properties that Transform reads.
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
    #region TeamsUserToChannelInteractions
    /// <summary>
    /// MONTHLY is listed here in addition to the three period types the stat rows use.
    /// </summary>
    [AggregationPeriodTypes(PeriodType.MONTHLY, PeriodType.GLOBAL, PeriodType.DAILY, PeriodType.QUARTER)]
    public class zTeamsUserToChannelInteractions
    {
        [PeriodicAggregation(ProjectionType.Calculate)]
        public virtual Int32 period { get; set; }

        /// <summary>
        /// date pairs with createdDateTime, the same value Transform copies from the message.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Date, "createdDateTime")]
        public virtual DateTime date { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "TenantId")]
        public virtual Int32 tenantId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "channelIdentity_TeamsId")]
        public virtual Guid teamId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "channelIdentity_channelId")]
        public virtual String channelId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "fromEntityId")]
        public virtual String EntityId { get; set; }

        [PeriodicAggregation(ProjectionType.GroupBy, "fromEntityType")]
        public virtual Int32 teamsEntityType { get; set; }

        [PeriodicAggregation(ProjectionType.Count, "TenantId")]
        public virtual Int64 MessageCount { get; set; }

        public virtual String GetTableName()
        {
            return TeamsUserToChannelInteractionsMap.tableName;
        }

        public override bool Equals(object obj)
        {
            // Reference equality inherited from object.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // teamsEntityType and MessageCount are not hashed. Because date comes from each
            // message's creation time, rows for one sender and channel still hash apart when sent
            // at different times.
            return (this.tenantId + "|" + this.teamId + "|" + this.channelId + "|" + this.EntityId + "|" + this.period + "|" + this.date).GetHashCode();
        }

        /// <summary>
        /// Throws NullReferenceException when obj or obj.from is null.
        /// </summary>
        public virtual void Transform(Messages obj)
        {
            // User wins over application: if both are set, say with user id "u1" and app id "a1",
            // EntityId becomes "u1" and the type becomes user.
            if (obj.from.user != null)
            {
                this.EntityId = obj.from.user.id;
                this.teamsEntityType = (int)TeamsEntityType.user;
            }
            else if (obj.from.application != null)
            {
                this.EntityId = obj.from.application.id;
                this.teamsEntityType = (int)TeamsEntityType.app;
            }
            // If neither user nor application is set, EntityId and teamsEntityType keep their
            // earlier values, which are null and 0 on a fresh instance.
            this.tenantId = obj.TenantId;
            this.date = obj.createdDateTime;
            this.teamId = obj.channelIdentity_TeamsId;
            this.channelId = obj.channelIdentity_channelId;
            // period is not derived from the message; it is set to 0.
            this.period = 0;
            // Each row stands for exactly one message.
            this.MessageCount = 1;
        }
    }

    public class TeamsUserToChannelInteractionsMap
    {
        /// <summary>
        /// Table name derived from the class name at first use of the map class.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zTeamsUserToChannelInteractions).Name.CamelCaseToUnderscroreCase();
    }
    #endregion TeamsUserToChannelInteractions
}
