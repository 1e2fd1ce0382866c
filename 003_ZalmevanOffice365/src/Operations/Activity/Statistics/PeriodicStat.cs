/*
 * Serves dashboard statistics for a tenant and a named date period, using the stored daily
 * aggregates. GetPeriodicStat works out the period's start and end from the current local time. It
 * returns a dictionary with the per-workload trend, the top operations and that start and end.
 * Both queries use only daily rows where UserId is 0 and can be limited to failed events.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public class PeriodicStat
    {
        public static Object GetPeriodicStat(int tenantId, AggregatedType aggregatedType, DatePeriod datePeriod)
        {
            // Adds the server's local UTC offset to the current UTC time so that the period
            // boundaries are taken in local time.
            DateTime presentDateTime = DateTime.UtcNow.AddTicks(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).Ticks);
            var duration = DateRangeUtil.Compute(presentDateTime).duration[datePeriod];
            var startTime = duration[0];
            var endTime = duration[1];

            return new Dictionary<string, object>() {
                { "trend", GetTrendData(tenantId, aggregatedType, startTime, endTime) },
                { "top", GetTopOperations(tenantId, aggregatedType, startTime, endTime) },
                { "duration", new List<DateTime>() { startTime, endTime } },
            };
        }

        private static Object GetTrendData(int tenantId, AggregatedType aggregatedType, DateTime startTime, DateTime endTime)
        {
            try
            {
                int period = (int)PeriodType.Date;

                using (var session = DBService.GetSession())
                {
                    var criteria = session
                        .CreateCriteria<AggregatedAuditOperation>();

                    // Each trend row is an object[] of WorkloadId, CreationTime and the summed
                    // Count. For AllEvents a second WorkloadId column is appended.
                    ProjectionList projectionList = Projections.ProjectionList()
                        .Add(Projections.GroupProperty("WorkloadId"))
                        .Add(Projections.GroupProperty("CreationTime"))
                        .Add(Projections.Sum("Count"));

                    if(aggregatedType == AggregatedType.AllEvents)
                        projectionList.Add(Projections.GroupProperty("WorkloadId"));

                    // OperationId 0 with UserId 0 selects the per-workload total rows rather than
                    // per-operation rows. Any type other than FailedEvents keeps every result
                    // status.
                    criteria.Add(Restrictions.Eq("TenantId", tenantId))
                        .Add(Restrictions.Ge("CreationTime", startTime))
                        .Add(Restrictions.Le("CreationTime", endTime))
                        .Add(Restrictions.Eq("Period", period))
                        .Add(Restrictions.Eq("OperationId", 0))
                        .Add(Restrictions.Eq("UserId", 0));

                    if (aggregatedType == AggregatedType.FailedEvents)
                        criteria.Add(Restrictions.Eq("ResultStatusId", 0));

                    criteria.AddOrder(Order.Asc("WorkloadId"));
                    criteria.AddOrder(Order.Asc("CreationTime"));

                    criteria.SetProjection(projectionList);

                    return criteria.List<object>();
                }
            }
            catch (Exception e)
            {
                // A failed trend query yields a null "trend" entry instead of an error.
                Log.Exception(e);

                return null;
            }
        }

        private static Object GetTopOperations(int tenantId, AggregatedType aggregatedType, DateTime startTime, DateTime endTime)
        {
            int period = (int)PeriodType.Date;

            using (var session = DBService.GetSession())
            {
                var criteria = session
                    .CreateCriteria<AggregatedAuditOperation>();

                var projectionList = Projections.ProjectionList()
                    .Add(Projections.GroupProperty("WorkloadId"))
                    .Add(Projections.GroupProperty("OperationId"))
                    .Add(Projections.Sum("Count"), "_count");

                if (aggregatedType == AggregatedType.AllEvents)
                    projectionList.Add(Projections.GroupProperty("WorkloadId"));

                // Only per-operation rows count here. The query has no try/catch, so a database
                // error reaches the caller of GetPeriodicStat.
                criteria.Add(Restrictions.Eq("TenantId", tenantId))
                        .Add(Restrictions.Ge("CreationTime", startTime))
                        .Add(Restrictions.Le("CreationTime", endTime))
                        .Add(Restrictions.Eq("Period", period))
                        .Add(!Restrictions.Eq("OperationId", 0))
                        .Add(Restrictions.Eq("UserId", 0));

                if (aggregatedType == AggregatedType.FailedEvents)
                    criteria.Add(Restrictions.Eq("ResultStatusId", 0));

                criteria.AddOrder(Order.Asc("WorkloadId"));
                // The sum is given the alias _count so the ordering can refer to it. Within each
                // workload the busiest operations come first.
                criteria.AddOrder(Order.Desc("_count"));

                criteria.SetProjection(projectionList);

                return criteria.List<object>();
            }
        }
    }
}
