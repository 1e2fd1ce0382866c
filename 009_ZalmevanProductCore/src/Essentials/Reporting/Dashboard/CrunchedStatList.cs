/*
 * Groups stats of one concrete type that share scope type, scope id, profile and filter, keyed by
 * each stat's sub id. A later stat with the same key replaces the earlier one. The list copies its
 * identity and update time from the stats it holds. It keeps the type's full name in TypeName
 * because type itself is not serialized.
 */
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard
{
    public class CrunchedStatList : CrunchedStat
    {
        public virtual Dictionary<Object, ICrunchedStat> items { get; set; }
        [JsonIgnore]
        public virtual Type type { get; set; }

        public virtual string TypeName { get; set; }

        #region Constructors
        public CrunchedStatList()
        {
        }

        public CrunchedStatList(ICrunchedStat stat)
        {
            scopeType = stat.scopeType;
            scopeId = stat.scopeId;
            scopeName = stat.scopeName;
            profileId = stat.profileId;
            filterId = stat.filterId;
            syncDataUpdateTime = stat.syncDataUpdateTime;
            type = stat.GetType();
            TypeName = stat.GetType().FullName;
            items = new();
            items.Add(GetSubIds(stat), stat);
        }

        #endregion

        /// <summary>
        /// Returns true only when an existing entry was replaced. Both a new key and a stat that
        /// fails the identity check return false, and a failing stat is not stored. Needs items to
        /// exist, as the single-stat constructor creates it.
        /// </summary>
        public bool Add(ICrunchedStat stat)
        {
            if (scopeType == stat.scopeType && scopeId == stat.scopeId && profileId == stat.profileId && filterId == stat.filterId && type == stat.GetType())
            {
                var isUpdating = items.ContainsKey(GetSubIds(stat));
                items[GetSubIds(stat)] = stat;
                syncDataUpdateTime = stat.syncDataUpdateTime;
                return isUpdating;
            }
            return false;
        }

        /// <summary>
        /// Dictionary lookups compare the returned key with its own Equals and GetHashCode, so sub
        /// ids must have value equality to match across calls.
        /// </summary>
        public Object GetSubIds(ICrunchedStat stat)
        {
            if (stat.GetSubId() != null)
                return stat.GetSubId();
            return StatsInfo.GetSubIds(stat);
        }
    }
}
