/*
 * Supplies mailbox statistic callbacks: two fixed filter builders and a final pass that rescales
 * byte sizes. The criteria methods ignore both arguments and return one comparison each. The final
 * pass rewrites each listed size property in place on the stat object.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.Common.Utils;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;

using Zalmevan.ProductCore.Persistence;

using Zalmevan.ProductCore.Essentials.StatMapping;

using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;


namespace Zalmevan.Office365.Operations.Statistics.StatisticsCallBack
{
    public class MailboxStatsCallBack
    {
        /// <summary>
        /// Returns a constant filter comparing InactiveDays with int.MaxValue using
        /// GreaterThanEqualTo.
        /// </summary>
        public static Dictionary<string, List<object>> InactiveDaysCriteria(ICrunchedStat statObject, CrunchedStatSouceMappingConfig crunchedStat)
        {
            return new Dictionary<string, List<object>>
            {
                { "InactiveDays", new List<object> { (int)ComparisonType.GreaterThanEqualTo, int.MaxValue } }
            };
        }
        public static void FinalCallBackMailBoxUsage(ICrunchedStat crunchedStat)
        {
            List<string> MailBoxProperties = new List<string> { "totalItemSize", "totalDeletedItemSize", "ArchiveMailbox_TotalItemSize", "ArchiveMailbox_TotalDeletedItemSize", "totalMailboxSize", "totalArchiveSize", "ArchiveMailbox_TotalMailboxSize" };
            Type Type = crunchedStat.GetType();
            // Each property is in its own try, so a missing, null or non-numeric property skips
            // only that property.
            foreach (string properyName in MailBoxProperties)
            {
                try
                {
                    var prop = Type.GetProperty(properyName);
                    long bytes = long.Parse(prop.GetValue(crunchedStat).ToString());
                    if (bytes > 0)
                    {
                        // Integer division by 1048576 (1024 × 1024) truncates, so 5,000,000 bytes
                        // becomes 4. Values of zero or below are left as they are.
                        long MB = bytes / 1048576;
                        prop.SetValue(crunchedStat, MB);
                    }
                }
                catch (Exception e) { }
            }
        }
        public static Dictionary<string, List<object>> SetMonthCriteria(ICrunchedStat statObject, CrunchedStatSouceMappingConfig crunchedStat)
        {
            // Uses the monthly range computed from today's UTC date and passes only its first
            // element with the Between comparison.
            var dateRange = DateRangeUtil.Compute(DateTime.UtcNow.Date).duration[DatePeriod.Monthly];
            return new Dictionary<string, List<object>>
                {
                    { "Date", new List<object> { (int)ComparisonType.Between, dateRange[0] } }
                };
        }
    }
}
