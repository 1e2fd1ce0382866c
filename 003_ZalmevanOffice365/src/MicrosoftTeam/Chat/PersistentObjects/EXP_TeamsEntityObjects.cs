/*
 * Tracks one Teams team per tenant, with its display name and the time of the last fetched
 * message. The table name is the shared prefix plus the underscore form of the class name.
 * AddValueToObject appends the values in a fixed order. Two records count as equal when tenant and
 * team match.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.EntityTracking;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq.Expressions;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class EXP_TeamsEntityObjectsMap
    {
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EXP_TeamsEntityObjects).Name);
    }
    public class EXP_TeamsEntityObjects : EntityTracking
    {
        public virtual int TenantId { get; set; }
        public virtual Guid TeamId { get; set; }
        public virtual string TeamDisplayName { get; set; }
        public virtual DateTime lastFetchedMessageDateTime { get; set; }

        public virtual string GetTableName() { return EXP_TeamsEntityObjectsMap.tableName; }

        /// <summary>
        /// Appends this team's values in declaration order.
        /// </summary>
        public override List<object> AddValueToObject(List<object> list)
        {
            list.Add(TenantId);
            list.Add(TeamId);
            list.Add(TeamDisplayName);
            list.Add(lastFetchedMessageDateTime);
            return list;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // The direct cast throws InvalidCastException when obj is not this type. Display name
            // and timestamp play no part in equality.
            EXP_TeamsEntityObjects ie = ((EXP_TeamsEntityObjects)obj);

            if (this.TenantId == ie.TenantId && this.TeamId == ie.TeamId)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal records hash alike.
            return (this.TenantId + "|" + this.TeamId).GetHashCode();
        }
    }
}
