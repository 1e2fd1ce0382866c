using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Provides details on the total external and internal Yammer gtoups, and calculates and displays whether the gtoups are active or inactive based on whether users are viewing, posting or liking in the group.
    /// </summary> 
    public class YammerGroupsActivityGroupCounts : UsageReport
    {
        /// <summary>
        /// The total number of yammer groups.
        /// </summary> 
        public virtual int? total { get; set; }

        /// <summary>
        /// The total number of active yammer groups.
        /// </summary> 
        public virtual int? active { get; set; }

        /// <summary>
        /// The total number of inactive yammer groups.
        /// </summary>
        public virtual int? inactive { get; set; }

        /// <summary>
        /// The percentage of total active yammer groups.
        /// </summary> 
        public virtual double? activePercent { get; set; }

        /// <summary>
        /// The percentage of total inactive yammer groups.
        /// </summary>
        public virtual double? inactivePercent { get; set; }

        /// <summary>
        /// The report period.
        /// </summary>
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Equality uses tenantId and reportRefreshDate, matching GetHashCode, so equal records
        /// always hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // A null or non-matching argument becomes null here; it then either fails the
                // tenant comparison or throws on the dereference and is caught as false.
                YammerGroupsActivityGroupCounts objYammerGroupsActivityGroupCounts = obj as YammerGroupsActivityGroupCounts;
                if (tenantId == objYammerGroupsActivityGroupCounts?.tenantId
                    && reportRefreshDate == objYammerGroupsActivityGroupCounts.reportRefreshDate)
                    return true;
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Hashes the joined key "tenant|refreshDate"; a null key contributes an empty segment.
        /// </summary>
        public override int GetHashCode()
        {
            List<Object> keys = new List<Object> { tenantId, reportRefreshDate };
            string cacheKey = string.Join("|", keys);

            // String hash codes vary between process runs on .NET 6, so this value is only valid
            // in memory.
            return cacheKey.GetHashCode();
        }

        /// <summary>
        /// Derives inactive and both percentages from total and active, overriding any incoming
        /// values when total is positive.
        /// </summary>
        public override void Transform()
        {
            // Defaults come first so the total > 0 test and the casts below never see null.
            total = total ?? 0;
            active = active ?? 0;
            activePercent = activePercent ?? 0;
            inactivePercent = inactivePercent ?? 0;
            // Guards the divisions; with total 0 the percentages stay 0 and inactive keeps its
            // incoming value.
            if (total > 0)
            {
                int _total = (int)total;
                active = active ?? 0;
                int _active = (int)active;
                // Inactive is always total minus active. Example: total 8, active 3 gives inactive
                // 5.
                inactive = _total - _active;

                // Rounded to two decimals: 3 of 8 gives 37.5 and 62.5; 1 of 3 gives 33.33 and
                // 66.67, so the pair need not sum to exactly 100.
                activePercent = Math.Round((double)_active / (double)_total * 100, 2);
                inactivePercent = Math.Round((double)inactive / (double)_total * 100, 2);
            }
        }
    }

    public class YammerGroupsActivityGroupCountsMap : ClassMapping<YammerGroupsActivityGroupCounts>
    {
        /// <summary>
        /// Prefix plus underscore-cased class name; renaming the class renames the table.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + typeof(YammerGroupsActivityGroupCounts).Name.CamelCaseToUnderscroreCase();

        public YammerGroupsActivityGroupCountsMap()
        {
            Table(tableName);

            // Rows are keyed by tenant and report date; reportDate is not filled in by Transform
            // here.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });

            // reportPeriod is not mapped and is never persisted.
            Property(x => x.total);
            Property(x => x.active);
            Property(x => x.inactive);
            Property(x => x.activePercent);
            Property(x => x.inactivePercent);
        }
    }
}
