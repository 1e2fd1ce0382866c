/*
 * Rolls up audit records into count statistics for one tenant at a time, serialising runs that
 * share a tenant. Do takes a per-tenant lock and runs three passes in a fixed order. The first two
 * passes each run two stages. Stage one groups AuditRecord rows by day and counts them. Stage two
 * regroups those daily rows with period types Hourly and Monthly, summing Count. The third pass
 * reads only already-aggregated AggregatedAuditOperation rows.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByConfig;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public class AuditAggregation
    {
        // Have to implement a synchonization mechanism, as there might have multiple aggregation scheduled for same tenant, at almost same time (when hourly & daily aggregation combines)
        static Dictionary<int, object> aggregationLocksByTenant = new Dictionary<int, object>();
        /// <summary>
        /// Runs AllEvents, AdminAllEvents and WorkloadBased in that order under one tenant's lock,
        /// so for a given tenant one full sequence finishes before another begins.
        /// </summary>
        public static void Do(AuditLogAggregationInfo aggregationInfo)
        {
            object typeLock;
            
            // The dictionary itself is the guard for lookups and inserts. Without it, two first
            // calls for a new tenant could both miss, and Add would throw on the duplicate key.
            lock(aggregationLocksByTenant)
            {
                // Entries are never removed. Every later call for the same tenantId reuses the
                // first lock object, while different tenants never block each other here.
                if(!aggregationLocksByTenant.TryGetValue(aggregationInfo.tenantId, out typeLock))
                {
                    typeLock = new object();
                    aggregationLocksByTenant.Add(aggregationInfo.tenantId, typeLock);
                }
            }

            lock (typeLock)
            {
                Aggregator(AggregatedType.AllEvents, aggregationInfo);
                Aggregator(AggregatedType.AdminAllEvents, aggregationInfo);
                Aggregator(AggregatedType.WorkloadBased, aggregationInfo);
            }
        }

        /// <summary>
        /// Each call builds a new criteria dictionary and new builders, so nothing is kept between
        /// calls. Any aggregatedType other than AllEvents or AdminAllEvents takes the final else
        /// branch.
        /// </summary>
        public static void Aggregator(AggregatedType aggregatedType, AuditLogAggregationInfo aggregationInfo)
        {
            // The dictionary maps the staged type to the criteria applied to it. The same
            // dictionary is passed to both stages of a branch.
            var stagingClassesWitHFilterCriterias = new Dictionary<Type, List<ICriterion>>();
            if (aggregatedType == AggregatedType.AllEvents)
            {
                // Records with OperationId 0 are left out of the count.
                stagingClassesWitHFilterCriterias.Add(typeof(AuditRecord), new List<ICriterion> { Restrictions.Not(Restrictions.Eq("OperationId", 0)) });

                var periodicAggregatorBuilder = new PeriodicAggregationConfigurationBuilder<AuditRecord, AggregatedAuditOperation>();
                // Arguments read target name first, then source name: Count comes from Id, and the
                // second stage groups on CreationTime and Count of the aggregated type. For
                // example, three records sharing a tenant, a day and all five grouped values
                // become one row with Count 3.
                periodicAggregatorBuilder.Map(map => map
                    .PeriodTypes(PeriodType.Daily)
                    .Date("CreationTime", "LocalTime")
                    .PeriodProperty("Period")
                    .Scope(aggregationInfo.tenantId, "TenantId", "TenantId")
                    .AddProjection(ProjectionType.GroupBy, "ResultStatusId", "ResultStatusId")
                    .AddProjection(ProjectionType.GroupBy, "WorkloadId", "WorkloadId")
                    .AddProjection(ProjectionType.GroupBy, "CategoryId", "CategoryId")
                    .AddProjection(ProjectionType.GroupBy, "OperationId", "OperationId")
                    .AddProjection(ProjectionType.GroupBy, "RecordType", "RecordType")
                    .AddProjection(ProjectionType.Count, "Count", "Id"));
                periodicAggregatorBuilder.dontSaveCache = true;
                periodicAggregatorBuilder.AggregateStats(stagingClassesWitHFilterCriterias, false, aggregationInfo.startTime, aggregationInfo.endTime);

                // Source and target here are the same type, so each projection names a single
                // property. The rows are regrouped by the period types Hourly and Monthly, and
                // Count is summed. For example, two daily rows with Count 3 and 4 and equal keys
                // give 7.
                var periodicAggregatorBuilderWithHourlyToMonthlyTimeScale = new PeriodicAggregationConfigurationBuilder<AggregatedAuditOperation, AggregatedAuditOperation>();
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.Map(map => map
                    .PeriodTypes(PeriodType.Hourly, PeriodType.Monthly)
                    .Date("CreationTime")
                    .PeriodProperty("Period")
                    .Scope(aggregationInfo.tenantId, "TenantId")
                    .AddProjection(ProjectionType.GroupBy, "ResultStatusId")
                    .AddProjection(ProjectionType.GroupBy, "WorkloadId")
                    .AddProjection(ProjectionType.GroupBy, "CategoryId")
                    .AddProjection(ProjectionType.GroupBy, "OperationId")
                    .AddProjection(ProjectionType.GroupBy, "RecordType")
                    .AddProjection(ProjectionType.Sum, "Count"));
                // Daily is set as the default target period type, matching the period type that
                // stage one writes.
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.defaultTargetPeriodType = PeriodType.Daily;
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.dontSaveCache = true;
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.AggregateStats(stagingClassesWitHFilterCriterias, false, aggregationInfo.startTime, aggregationInfo.endTime);
            }
            else if (aggregatedType == AggregatedType.AdminAllEvents)
            {
                // This is the same exclusion as AllEvents. The output differs in adding per-user
                // grouping.
                stagingClassesWitHFilterCriterias.Add(typeof(AuditRecord), new List<ICriterion> { Restrictions.Not(Restrictions.Eq("OperationId", 0)) });

                var periodicAggregatorBuilder = new PeriodicAggregationConfigurationBuilder<AuditRecord, AggregatedAuditOperationOfUser>();
                periodicAggregatorBuilder.Map(map => map
                    .PeriodTypes(PeriodType.Daily)
                    .Date("CreationTime", "LocalTime")
                    .PeriodProperty("Period")
                    .Scope(aggregationInfo.tenantId, "TenantId", "TenantId")
                    .AddProjection(ProjectionType.GroupBy, "UserGuid", "UserGuid")
                    .AddProjection(ProjectionType.GroupBy, "Name", "UserId")
                    .AddProjection(ProjectionType.GroupBy, "ResultStatusId", "ResultStatusId")
                    .AddProjection(ProjectionType.GroupBy, "WorkloadId", "WorkloadId")
                    .AddProjection(ProjectionType.GroupBy, "CategoryId", "CategoryId")
                    .AddProjection(ProjectionType.GroupBy, "OperationId", "OperationId")
                    .AddProjection(ProjectionType.GroupBy, "RecordType", "RecordType")
                    .AddProjection(ProjectionType.Count, "Count", "Id"));
                periodicAggregatorBuilder.dontSaveCache = true;
                periodicAggregatorBuilder.AggregateStats(stagingClassesWitHFilterCriterias, false, aggregationInfo.startTime, aggregationInfo.endTime);

                // Again a two-stage run. The user columns stay in the grouping so sums remain
                // separate per user.
                var periodicAggregatorBuilderWithHourlyToMonthlyTimeScale = new PeriodicAggregationConfigurationBuilder<AggregatedAuditOperationOfUser, AggregatedAuditOperationOfUser>();
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.Map(map => map
                    .PeriodTypes(PeriodType.Hourly, PeriodType.Monthly)
                    .Date("CreationTime")
                    .PeriodProperty("Period")
                    .Scope(aggregationInfo.tenantId, "TenantId")
                    .AddProjection(ProjectionType.GroupBy, "UserGuid")
                    .AddProjection(ProjectionType.GroupBy, "Name")
                    .AddProjection(ProjectionType.GroupBy, "ResultStatusId")
                    .AddProjection(ProjectionType.GroupBy, "WorkloadId")
                    .AddProjection(ProjectionType.GroupBy, "CategoryId")
                    .AddProjection(ProjectionType.GroupBy, "OperationId")
                    .AddProjection(ProjectionType.GroupBy, "RecordType")
                    .AddProjection(ProjectionType.Sum, "Count"));
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.dontSaveCache = true;
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.defaultTargetPeriodType = PeriodType.Daily;
                periodicAggregatorBuilderWithHourlyToMonthlyTimeScale.AggregateStats(stagingClassesWitHFilterCriterias, false, aggregationInfo.startTime, aggregationInfo.endTime);
            }
            else
            {
                // The staged type here is AggregatedAuditOperation, not AuditRecord, so this pass
                // reads rows that the AllEvents pass writes. Only rows with a nonzero RecordType
                // are staged.
                stagingClassesWitHFilterCriterias.Add(typeof(AggregatedAuditOperation), new List<ICriterion> { Restrictions.Not(Restrictions.Eq("RecordType", 0)) });
                // This separate list selects RecordType 0 and is handed to AggregateStats as its
                // extra argument, distinct from the staging criteria above.
                var filters = new List<ICriterion> { Restrictions.Eq("RecordType", 0) };
                var periodicAggregatorBuilder = new PeriodicAggregationConfigurationBuilder<AggregatedAuditOperation, AggregatedAuditOperation>();
                periodicAggregatorBuilder.isLoadedFromcache = false;
                // Only ResultStatusId and WorkloadId are grouped, so Count is summed across
                // categories, operations and record types. For example, rows with Count 2 and 5
                // that differ only by OperationId give 7.
                periodicAggregatorBuilder.Map(map => map
                    .PeriodTypes(PeriodType.Hourly, PeriodType.Monthly)
                    .Date("CreationTime")
                    .PeriodProperty("Period")
                    .Scope(aggregationInfo.tenantId, "TenantId")
                    .AddProjection(ProjectionType.GroupBy, "ResultStatusId")
                    .AddProjection(ProjectionType.GroupBy, "WorkloadId")
                    .AddProjection(ProjectionType.Sum, "Count"));
                periodicAggregatorBuilder.dontSaveCache = true;
                periodicAggregatorBuilder.useSamePeriodTypeAsTarget = true;
                // Unlike the other calls, this one passes the extra filter list as a fifth
                // argument.
                periodicAggregatorBuilder.AggregateStats(stagingClassesWitHFilterCriterias, false, aggregationInfo.startTime, aggregationInfo.endTime, filters);
            }
        }
    }
}
