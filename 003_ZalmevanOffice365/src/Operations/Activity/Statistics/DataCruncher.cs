/*
 * Builds audit-activity statistics for a tenant by running NHibernate criteria queries that group
 * and count or sum audit rows, then storing each result row as an aggregated record. Do first
 * builds daily counts straight from raw AuditRecord rows, then runs SecondaryCrunch.
 * SecondaryCrunch rolls the stored daily rows up into per-user, weekly, monthly and workload-level
 * statistics. Every query goes through Aggregator, which replaces matching older aggregates
 * through RemoveStaleStat before inserting new ones. The steps run in sequence because each one
 * reads rows stored by earlier passes.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using System.Diagnostics;
using Zalmevan.Common.Constants;
using Zalmevan.Common;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate.Type;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public class DataCruncher
    {
        DateRangeUtil dateRange;

        static int timZoneOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).Minutes;
        /// <summary>
        /// Builds the daily all-event and failed-event counts from raw audit rows, then runs the
        /// secondary rollups. Those rollups need these daily rows, so this order must be kept.
        /// </summary>
        public static void Do(AuditLogAggregationInfo aggregationInfo)
        {
            Aggregator(AggregatedType.AllEvents, PeriodType.Date, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);

            Aggregator(AggregatedType.FailedEvents, PeriodType.Date, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);

            SecondaryCrunch(aggregationInfo);
            QueueSecondaryCrunchJob(aggregationInfo);//Requires UserId Cache, which Initialiazed only once. So running this in a seperate thread after UserCache initializaion. 

        }
        /// <summary>
        /// Runs only when the tenant's UserIdCache has not finished loading. It registers
        /// SecondaryCrunch to run once loading completes, so the run made in Do is followed by a
        /// second one. If the cache is already loaded, nothing is queued.
        /// </summary>
        public static void QueueSecondaryCrunchJob(AuditLogAggregationInfo aggregationInfo)
        {
            if (!UserIdCache.HasLoaded(aggregationInfo.tenantId))
            {
                Common.Utils.Log.Info("UserIdCache: Registering in ExecuteAfterLoading as UserIdCache has not inititalized yet");
                UserIdCache.ExecuteAfterLoading(aggregationInfo.tenantId, () =>
                {
                    Common.Utils.Log.Info("UserIdCache: Started Audit Data Crunching After UserIdCache Initialization");
                    SecondaryCrunch(aggregationInfo);
                    
                    return true;
                }, "SecondaryCrunch");
            }
        }


        /// <summary>
        /// The order of these calls matters. The admin daily rows and the daily rows from Do must
        /// exist before the weekly and monthly passes, because those passes read Period = Date
        /// rows. The workload passes come last because each one reads the stored rows of its own
        /// period.
        /// </summary>
        public static void SecondaryCrunch(AuditLogAggregationInfo aggregationInfo)
        {
            DataCruncher.Aggregator(AggregatedType.AdminAllEvents, PeriodType.Date, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);
            DataCruncher.Aggregator(AggregatedType.AdminFailedEvents, PeriodType.Date, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);

            //After Date Aggregation :
            foreach (var weekStartEnd in DateRangeUtil.GetWeeklyDuration(aggregationInfo.startTime, DateTime.UtcNow))
            {
                // Weeks run from the start time up to the current UTC time, not the given end
                // time. Each week is aggregated on its own because the Week branch of Aggregator
                // does not group by time.
                DataCruncher.Aggregator(AggregatedType.AllEvents, PeriodType.Week, aggregationInfo.tenantId, weekStartEnd.Key, weekStartEnd.Value);
                DataCruncher.Aggregator(AggregatedType.AdminAllEvents, PeriodType.Week, aggregationInfo.tenantId, weekStartEnd.Key, weekStartEnd.Value);
            }

            DataCruncher.Aggregator(AggregatedType.AllEvents, PeriodType.Month, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);
            DataCruncher.Aggregator(AggregatedType.AdminAllEvents, PeriodType.Month, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);

            //For Workload Aggregation
            DataCruncher.Aggregator(AggregatedType.WorkloadBased, PeriodType.Date, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);
            DataCruncher.Aggregator(AggregatedType.WorkloadBased, PeriodType.Week, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);
            DataCruncher.Aggregator(AggregatedType.WorkloadBased, PeriodType.Month, aggregationInfo.tenantId, aggregationInfo.startTime, aggregationInfo.endTime);
        }

        /// <summary>
        /// Gets rows by building one projection list and one criteria set whose shape depends on
        /// the aggregation type and the period. The first projection is a count or sum and the
        /// second is the earliest timestamp. Each row comes back as object[] in the order the
        /// projections were added, and AggregatedAuditOperation.Create receives that order. Errors
        /// are logged and swallowed.
        /// </summary>
        public static void Aggregator(AggregatedType aggregatedType, PeriodType datePeriod, int tenantId, DateTime startTime, DateTime endTime)
        {
            try
            {
                // Only the non-workload Date pass reads raw AuditRecord rows, so it counts rows on
                // LocalTime. Every other pass reads stored aggregates, so it sums their Count on
                // CreationTime.
                String timeColumn = aggregatedType != AggregatedType.WorkloadBased && datePeriod == PeriodType.Date ? "LocalTime" : "CreationTime";
                ProjectionList projectionList = Projections.ProjectionList()
                    .Add((datePeriod == PeriodType.Date && aggregatedType != AggregatedType.WorkloadBased) ? Projections.Count(timeColumn) : Projections.Sum("Count"))
                       .Add(Projections.Min(timeColumn));

                if (datePeriod == PeriodType.Date)
                {
                    projectionList.Add(Projections.GroupProperty(Projections.SqlFunction("date", NHibernateUtil.Date, Projections.GroupProperty(timeColumn))));
                    // The start is truncated to midnight so that the first day's bucket is
                    // complete. For example, 14:30 becomes 00:00 of the same day.
                    startTime = startTime.Date;
                }
                else if (datePeriod == PeriodType.Week)
                {

                    if (aggregatedType == AggregatedType.WorkloadBased)
                    {
                        DateRangeUtil dateRangeUtil = DateRangeUtil.Compute(startTime);

                        startTime = dateRangeUtil.firstDayOfThisWeek;
                    }

                    // A week has no time group, so the whole range collapses into one bucket per
                    // grouping key. The latest timestamp is added alongside the earliest one.
                    projectionList.Add(Projections.Max(timeColumn));
                }
                else if (datePeriod == PeriodType.Month)
                {
                    projectionList.Add(Projections.GroupProperty(Projections.SqlFunction("month", NHibernateUtil.Int32, Projections.GroupProperty(timeColumn))));
                    // The start moves back to the first day of its month so that the first month's
                    // bucket is complete.
                    startTime = DateRangeUtil.Compute(startTime).firstDayOfThisMonth;
                }

                projectionList.Add(Projections.GroupProperty("WorkloadId"));
                if (aggregatedType != AggregatedType.WorkloadBased)
                {
                    projectionList.Add(Projections.GroupProperty("OperationId"));
                }

                // Admin weekly and monthly passes keep the result status as a grouping key, and so
                // does every workload pass. For admin passes the user's Name is also grouped. For
                // workload passes the smallest UserId is taken.
                if (aggregatedType.EqualsAnyOf(AggregatedType.AdminAllEvents, AggregatedType.AdminFailedEvents) && datePeriod.EqualsAnyOf(PeriodType.Week, PeriodType.Month) || aggregatedType == AggregatedType.WorkloadBased)
                {
                    projectionList.Add(Projections.GroupProperty("ResultStatusId"));

                    if (aggregatedType.EqualsAnyOf(AggregatedType.AdminAllEvents, AggregatedType.AdminFailedEvents))
                    {
                        // Admin activities includes all result status ids
                        // GROUP BY for result status id is needed for FAILED EVENTS
                        projectionList.Add(Projections.GroupProperty(datePeriod == PeriodType.Date ? "UserId" : "Name"));
                    }
                    else
                    {
                        projectionList.Add(Projections.Min("UserId"));
                    }
                }

                using (var session = DBService.GetSession())
                {
                    // This chooses the source table. Raw AuditRecord rows feed the non-workload
                    // Date pass, per-user aggregates feed the other admin passes, and general
                    // aggregates feed the rest.
                    ICriteria criteria = datePeriod == PeriodType.Date && aggregatedType != AggregatedType.WorkloadBased
                        ? session.CreateCriteria<AuditRecord>()
                        : aggregatedType.EqualsAnyOf(AggregatedType.AdminAllEvents, AggregatedType.AdminFailedEvents)
                            ? session.CreateCriteria<AggregatedAuditOperationOfUser>()
                            : session.CreateCriteria<AggregatedAuditOperation>();

                    criteria = criteria
                        .Add(Restrictions.Eq("TenantId", tenantId))
                        .Add(Restrictions.Ge(timeColumn, startTime));

                    if (aggregatedType != AggregatedType.WorkloadBased)
                    {
                        // Non-workload passes leave out rows with OperationId 0. Workload passes
                        // instead read rows of their own period and leave out RecordType 999,
                        // which RemoveStaleStat treats as the workload rows' own marker.
                        criteria = criteria.Add(!Restrictions.Eq("OperationId", 0));
                    }
                    else
                    {
                        criteria = criteria.Add(Restrictions.Eq("Period", (int)datePeriod));
                        criteria = criteria.Add(!Restrictions.Eq("RecordType", 999));
                    }

                    // A default end time leaves the range open-ended.
                    if (endTime != default)
                    {
                        criteria = criteria.Add(Restrictions.Le(timeColumn, endTime));
                    }


                    if (datePeriod == PeriodType.Week || datePeriod == PeriodType.Month)
                    {
                        // Weekly and monthly non-workload totals are built only from stored daily
                        // rows.
                        if (aggregatedType != AggregatedType.WorkloadBased)
                            criteria = criteria.Add(Restrictions.Eq("Period", (int)PeriodType.Date));
                    }

                    // Failed types keep status 0 and all-event types keep status 1. Workload
                    // passes keep every status.
                    if (aggregatedType.EqualsAnyOf(AggregatedType.FailedEvents, AggregatedType.AdminFailedEvents))
                    {
                        criteria = criteria.Add(Restrictions.Eq("ResultStatusId", 0));
                    }
                    else if (aggregatedType.EqualsAnyOf(AggregatedType.AllEvents, AggregatedType.AdminAllEvents))
                    {
                        criteria = criteria.Add(Restrictions.Eq("ResultStatusId", 1));
                    }

                    if (datePeriod.EqualsAnyOf(PeriodType.Week, PeriodType.Month) || aggregatedType == AggregatedType.WorkloadBased)
                    {
                        projectionList.Add(Projections.GroupProperty("ResultStatusId"));
                    }

                    if (aggregatedType.EqualsAnyOf(AggregatedType.AdminAllEvents, AggregatedType.AdminFailedEvents) && datePeriod == PeriodType.Date)
                    {
                        projectionList.Add(Projections.GroupProperty("UserId"));
                    }

                    criteria.SetProjection(projectionList);

                    var result = criteria.List<object>();

                    // Old aggregates are deleted only when the query returns rows, so an empty
                    // result keeps the existing statistics. The adjusted start time is used, which
                    // covers the whole first day, week or month.
                    if (result.Count > 0)
                    {
                        RemoveStaleStat(datePeriod, aggregatedType, tenantId, startTime, endTime);
                    }

                    foreach (var aggregatedStat in result)
                    {
                        // Each result row becomes one aggregated record, and each record is
                        // inserted separately.
                        IAggregatedAuditOperation aggregatedAuditOperation = AggregatedAuditOperation.Create((int)aggregatedType, 0, datePeriod, 0, tenantId, (object[])aggregatedStat);
                        // Persist the result in aggregated table
                        DBService.Insert(aggregatedAuditOperation, true);
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Removes Stale Stat Data to Avoid Data Duplication
        /// </summary>
        public static void RemoveStaleStat(PeriodType period, AggregatedType aggregatedType, int tenantId, DateTime startTime, DateTime endTime)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // Deletes the aggregates that one Aggregator pass would recreate. Admin types
                    // use the per-user table and every other type uses the general table.
                    ICriteria deleteCriteria = aggregatedType.EqualsAnyOf(AggregatedType.AdminFailedEvents, AggregatedType.AdminAllEvents)
                        ? session.CreateCriteria<AggregatedAuditOperationOfUser>()
                        : session.CreateCriteria<AggregatedAuditOperation>();

                    // The && operators combine the restrictions into a single AND condition on
                    // tenant, period and the CreationTime range.
                    deleteCriteria = deleteCriteria
                        .Add(Restrictions.Eq("TenantId", tenantId)
                        && Restrictions.Eq("Period", (int)period)
                            && Restrictions.Ge("CreationTime", startTime)
                            && Restrictions.Le("CreationTime", endTime));

                    // RecordType 999 separates workload rows from the others. Non-workload deletes
                    // also match the status the pass writes: 0 for failed types and 1 otherwise.
                    if (aggregatedType == AggregatedType.WorkloadBased)
                        deleteCriteria = deleteCriteria.Add(Restrictions.Eq("RecordType", 999));
                    else
                    {
                        deleteCriteria = deleteCriteria.Add(Restrictions.Not(Restrictions.Eq("RecordType", 999)));
                        if (aggregatedType.EqualsAnyOf(AggregatedType.AdminFailedEvents, AggregatedType.FailedEvents))
                            deleteCriteria = deleteCriteria.Add(Restrictions.Eq("ResultStatusId", 0));
                        else
                            deleteCriteria = deleteCriteria.Add(Restrictions.Eq("ResultStatusId", 1));
                    }

                    // The number of deleted rows is logged so that replacements can be traced.
                    int staleCount = deleteCriteria.Delete();
                    Log.Info($"T:{tenantId}, Period:{period}, AggregatedType:{aggregatedType}, StartTime:{startTime}, EndTime:{endTime}, StaleStat removed count:{staleCount}");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }


}
