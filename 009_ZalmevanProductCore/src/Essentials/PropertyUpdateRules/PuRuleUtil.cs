/*
 * Replays stored audit rows through the property update rules and then recomputes entity-level
 * trends for the entities or tenants those rows affect. Resync entry points follow the same path.
 * They build a DataAnalyticsContext keyed by entity ids or by tenant and record type, and turn its
 * key properties into NHibernate criteria. They size or clear the time window, feed each matching
 * row to PuRuleExecution.Execute, and then call TriggerEntityTrend. TriggerEntityTrend enqueues a
 * cloned context and starts a single background drain worker, guarded by busy under semaphoreSlim,
 * which runs TriggerSTrendForEntity for each queued context. The static queue and the in-flight
 * context are shared process-wide; DoBackUp writes them to a file and ProcessBackUp reloads them
 * and restarts the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using MaxMind.Db;
using File = System.IO.File;
using System.Threading;
using System.Threading.Tasks;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Npgsql;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

/// <summary>
/// Has only static members, so every field below is shared by all callers and threads in the
/// process.
/// </summary>
public class PuRuleUtil
{
    /// <summary>
    /// Contexts waiting for entity-level trend processing. TriggerEntityTrend and ProcessBackUp add
    /// to it, only the drain worker removes from it, and DoBackUp snapshots it.
    /// </summary>
    public static ConcurrentQueue<DataAnalyticsContext> trendEntityQueue = new ConcurrentQueue<DataAnalyticsContext>();

    /// <summary>
    /// Serialises the check-and-set of busy in TriggerEntityTrend so that concurrent callers start
    /// at most one drain worker.
    /// </summary>
    public static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1);
    public static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);

    /// <summary>
    /// True from the moment a caller claims the drain worker until that worker's task ends. It is
    /// read and set under semaphoreSlim but cleared by the worker without it.
    /// </summary>
    public static bool busy = false;

    public static bool executorRunning = false;

    //in most recent order
    public static List<int> resyncDurations = new List<int> { 180, 150, 120, 90, 60, 45, 30, 15 };

    /// <summary>
    /// Context the drain worker is handling right now, or null between items. DoBackUp puts it back
    /// into the queue so an entity in progress is kept in the backup.
    /// </summary>
    public static DataAnalyticsContext executingTrendContext = null;


    /// <summary>
    /// Returns how many days back from endDateTime to replay so the row count stays at or under
    /// maxProcessCount. It returns 0 when the first count already fits, the first fitting entry of
    /// resyncDurations otherwise, and 7 if none fits. Example: 500000 rows overall, 300000 in 180
    /// days and 190000 in 150 days gives 150. With a null minAllowedDate the first count has no
    /// date bounds. When minAllowedDate is 40 days before endDateTime, entries 180 through 45 are
    /// skipped and 30 is tried first.
    /// </summary>
    public static int FindBestDuration(Type entityType, PropertyInfo dateTimePropInfo, DateTime endDateTime, long maxProcessCount = 200000L, DateTime? minAllowedDate = default,
        ICriterion criteria = null)
    {
        Conjunction conjCriteria = new Conjunction();
        if (minAllowedDate != null)
        {
            // Both bounds are inclusive, and they apply only when minAllowedDate has a value.
            conjCriteria.Add(Restrictions.Ge(dateTimePropInfo.Name, minAllowedDate));
            conjCriteria.Add(Restrictions.Le(dateTimePropInfo.Name, endDateTime));
        }

        if (criteria != null)
        {
            conjCriteria.Add(criteria);
        }

        long count = DBService.GetCount(entityType, conjCriteria);

        // A result of 0 means no trimming is needed; callers turn it into a default start time,
        // which replays everything up to endDateTime.
        if (count <= maxProcessCount)
            return 0;
        // resyncDurations is scanned from its first entry, so 180 days is tried first, then 150
        // and down to 15. Any entry that reaches back past minAllowedDate is skipped.
        foreach (int duration in resyncDurations)
        {
            DateTime allowedStartTime = endDateTime.AddDays(-duration);
            if (minAllowedDate != null && allowedStartTime < minAllowedDate)
            {
                continue;
            }
            Conjunction durationCriteria = new Conjunction();
            durationCriteria.Add(Restrictions.Ge(dateTimePropInfo.Name, allowedStartTime));
            durationCriteria.Add(Restrictions.Le(dateTimePropInfo.Name, endDateTime));
            if (criteria != null)
            {
                durationCriteria.Add(criteria);
            }

            long durationCount = DBService.GetCount(entityType, durationCriteria);

            if (durationCount <= maxProcessCount)
                return duration;
        }

        // Returned without a count, so the 7-day window is not checked against maxProcessCount or
        // minAllowedDate.
        return 7;
    }

    /// <summary>
    /// Acts only when the current context has a trend key that matches a context waiting in
    /// TrendPuRule.entityQueue. For the first match it resets checkCount and adds the key to
    /// IGNORE_ENTITY_KEY. It also sets TotalCountToCheck to an estimate of pending work: queue
    /// count plus 5000 per tracked queue file plus pending file parameters. Example: 120 queued, 3
    /// files and 10 parameters give 120 + 15000 + 10 = 15130.
    /// </summary>
    public static void PrepareFullSyncForMailbox()
    {
        DataAnalyticsContext dataAnalyticsContext = DataAnalyticsContext.GetCurrent();
        if (dataAnalyticsContext.trendEntityKey == null)
            return;
        List<DataAnalyticsContext> currntQueue = TrendPuRule.entityQueue.ToList();
        foreach (DataAnalyticsContext context in currntQueue)
        {
            if (dataAnalyticsContext.trendEntityKey.Equals(context.trendEntityKey))
            {
                PuRuleExecution.checkCount[context.trendEntityKey] = 0;
                PuRuleExecution.TotalCountToCheck[context.trendEntityKey] =
                    PuRuleOrganizer.GetQueue(false).Count + PuRuleOrganizer.puRuleQueueFileTracker.Count * 5000 +
                    PuRuleOrganizer.puRuleParamsForFile.Count;
                PuRuleExecution.IGNORE_ENTITY_KEY.Add(dataAnalyticsContext.trendEntityKey);
                break;
            }
        }

        // WaitForDumpCompletion is async void, so this returns as soon as the polling tasks start,
        // not when the dumps end.
        WaitForDumpCompletion();
    }

    /// <summary>
    /// Polls the dumpOnProgress flags of the aggregation, trend and unique aggregation rules every
    /// 100 ms on three parallel tasks. It finishes once all three have been seen false. Being async
    /// void, callers cannot await it or observe its completion.
    /// </summary>
    public static async void WaitForDumpCompletion()
    {
        Task aggregationTask = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (AggregationPuRule.dumpOnProgress)
            {
                await timer.WaitForNextTickAsync();
            }
        });

        Task trendTask = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (TrendPuRule.dumpOnProgress)
            {
                await timer.WaitForNextTickAsync();
            }
        });

        Task uniqueAggregationTask = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (UniqueAggregationPuRule.dumpOnProgress)
            {
                await timer.WaitForNextTickAsync();
            }
        });

        // Wait for all tasks to complete
        await Task.WhenAll(aggregationTask, trendTask, uniqueAggregationTask);
    }
    
    /// <summary>
    /// Builds an Eq restriction on persistentType for each key property of the context. The Item2
    /// flag is true only when exactly one key matched. When whereCrit is non-null, it also appends
    /// an SQL fragment such as " tenantid= '5'" and then " and alias.col = 'x'" for later keys.
    /// Pass null to skip the fragment and an empty string to start one. aliasTableNameWithDot is
    /// placed in front of each column name.
    /// </summary>
    public static Tuple<ICriterion, bool> CreateCriteriaForDataAnalyticsContext(Type persistentType, DataAnalyticsContext context, ref string whereCrit, Type sourceType = null, string aliasTableNameWithDot = "")
    {
        Conjunction conjCriteria = new Conjunction();
        int keyAdded = 0;
        var customRestriction = false;
        foreach (KeyValuePair<string, object> trendEntityKeyProperty in context.trendEntityKeyProperties)
        {
            string globalKey = trendEntityKeyProperty.Key;
            List<string> globalIdentifierToMatch = new List<string>();
            Attributes attributeInfoDetails = new Attributes();
            // With sourceType, the key is an attribute name on sourceType, and its global
            // identifiers pick the attribute on persistentType. Without it, a key containing a dot
            // is itself treated as a global identifier, and a plain key is an attribute name on
            // persistentType.
            if (sourceType != null)
            {
                // The attribute returned here must be non-null, because its globalIdentifier is
                // read straight away.
                Attributes attribute = AttributesCache.GetAttributeInfoByName(sourceType.FullName, globalKey);
                globalIdentifierToMatch = attribute.globalIdentifier;
                attributeInfoDetails =
                    AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(globalIdentifierToMatch, persistentType.FullName);
            }
            else
            {
                if (globalKey.Contains("."))
                {
                    globalIdentifierToMatch = new List<string> { globalKey };
                    attributeInfoDetails =
                        AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(globalIdentifierToMatch, persistentType.FullName);
                }
                else
                {
                    attributeInfoDetails = AttributesCache.GetAttributeInfoByName(persistentType.FullName, globalKey);
                }
            }

            // Keys with no matching attribute are only logged, so the conjunction can end up with
            // fewer restrictions than keys, or none at all.
            if (attributeInfoDetails != null)
            {
                PropertyInfo propertyInfo = persistentType.GetProperty(attributeInfoDetails.attributeName);
                object value;
                // Guid and nullable Guid properties are parsed from the value's string form; other
                // types go through Convert.ChangeType from that string, which throws if the text
                // does not convert.
                if (propertyInfo.PropertyType.IsGuidOrNullableGuid())
                {
                    value = Guid.Parse(trendEntityKeyProperty.Value.ToString());
                }
                else
                {
                    value = Convert.ChangeType(trendEntityKeyProperty.Value.ToString(), propertyInfo.PropertyType);
                }

                conjCriteria.Add(Restrictions.Eq(attributeInfoDetails.attributeName, value));

                if (whereCrit != null)
                {
                    string attributeActualName = attributeInfoDetails.attributeName;
                    // A column named tenantid in any casing is written in lower case; every other
                    // name goes through StringUtil.CamelCaseToUnderscroreCase.
                    if (attributeActualName.ToLower() == "tenantid")
                        attributeActualName = attributeActualName.ToLower();
                    else
                        attributeActualName = StringUtil.CamelCaseToUnderscroreCase(attributeActualName);
                    // Single quotes in the value are doubled, so O'Neil is written as 'O''Neil'
                    // inside the quoted literal.
                    string safeValue = Convert.ToString(value)?.Replace("'", "''");
                    if (whereCrit == string.Empty)
                        whereCrit += $" {aliasTableNameWithDot}{attributeActualName}= '{safeValue}'";
                    else
                        whereCrit += $" and {aliasTableNameWithDot}{attributeActualName} = '{safeValue}'";
                }

                keyAdded++;
            }
            else
            {
                Log.PuruleDebug("Matching Attribute Did not present while compute custom restriction for " + persistentType.FullName +
                                " attribute is " + globalKey);
            }
        }

        // Two or more matched keys, or none, leave the flag false.
        if (keyAdded == 1)
        {
            customRestriction = true;
        }

        return new Tuple<ICriterion, bool>(conjCriteria, customRestriction);
    }
    
    /// <summary>
    /// Fetches every persistentType row whose dateTimePropInfo value lies in [startTime, endTime],
    /// narrowed by customCritieria when given. Each row is passed to PuRuleExecution.Execute with
    /// the given source and module and a final argument of true.
    /// </summary>
    public static void ResyncForPuRuleProcess(DateTime startTime, DateTime endTime, Type persistentType, AuditDataSource source, AuditDataModule module,
        PropertyInfo dateTimePropInfo, ICriterion customCritieria = null)
    {
        Conjunction criteria = new Conjunction();
        criteria.Add(Restrictions.Ge(dateTimePropInfo.Name, startTime));
        criteria.Add(Restrictions.Le(dateTimePropInfo.Name, endTime));

        if (customCritieria != null)
            criteria.Add(customCritieria);

        List<object> result = DBService.FetchDatabaseItemsForType(persistentType, criteria)?.ToList();
        foreach (var item in result)
        {
            PuRuleExecution.Execute(item, source, module, "", persistentType, persistentType.FullName, 0, null, null, true);
        }
    }
    

    /// <summary>
    /// Finds the property of entityType that carries the "o365.tenant:id" global identifier and
    /// reads it from entity. The unboxing cast requires that property to hold an int; a long or
    /// nullable value would throw.
    /// </summary>
    public static int GetTenantIdFromEntity(object entity, Type entityType)
    {
        Attributes attributeInfo =
            AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { "o365.tenant:id" }, entityType.FullName);
        PropertyInfo prop = entityType.GetProperty(attributeInfo.attributeName);
        return (int)prop.GetValue(entity);
    }

    /// <summary>
    /// Forwards to a static generic ResyncPuRuleForEntity on a type that ReportConfigCache resolves
    /// by name. The method is closed over T and given an extra final argument of false. It contains
    /// no await, so the invoked method runs on the caller's thread. A missing type or method is
    /// logged and ignored.
    /// </summary>
    public static async void ResyncPuRuleForEntity<T>(T entity, Type entityType, DateTime endTime = default, bool sync = true)
        where T : class, ICostableEntity
    {
        MethodInfo? methodInfo = ReportConfigCache.GetPersistentModelType("Zalmevan.Office365.Util.Office365PuRuleUtil")
            ?.GetMethod("ResyncPuRuleForEntity", BindingFlags.Public | BindingFlags.Static)
            ?.MakeGenericMethod(typeof(T));
        if (methodInfo == null)
        {
            Log.Error("FIX MUST : Method not found : ResyncPuRuleForEntity");
            return;
        }

        methodInfo.Invoke(null, new object?[] { entity, entityType, endTime, sync, false });
    }

    /// <summary>
    /// Replays the stored source rows behind one monitored entity and then queues its trend
    /// recomputation. All of it runs under the app delegation context. Any exception, including one
    /// from a missing config, is logged and swallowed, so callers never see a failure.
    /// </summary>
    public static void ResyncEntityExecutor(ResyncEntityParam param)
    {
        try
        {
            using (DelegationContext.App)
            {
                Log.PuruleInfo("Entity came for resync " + param.entity.ToJsonString());

                DataAnalyticsContext context = new DataAnalyticsContext();
                MonitoringEntityConfig monitoringEntityConfig = MonitoringEntityConfig.Get(param.entityType);
                // Only the first related model picks the data source. An entry can be a
                // comma-separated list, and only the name before the first comma is used.
                string sourcePersistent = monitoringEntityConfig.relatedPersistentModelsForFilter[0];
                if (sourcePersistent.Contains(","))
                {
                    sourcePersistent = sourcePersistent.Split(",").First();
                }

                // Uses the first table config whose sourcePersistentModel matches. If none
                // matches, FirstOrDefault yields null and reading dataSource throws into the outer
                // catch.
                AuditDataSource auditDataSource = PuRulesCache.puRuleTableConfigs.Values.Where(config => config.sourcePersistentModel.Equals(sourcePersistent))
                    .FirstOrDefault()
                    .dataSource;
                AuditDataModule module = PuRulesCache.puRuleTableConfigs.Values.Where(config => config.sourcePersistentModel.Equals(sourcePersistent))
                    .FirstOrDefault()
                    .module;

                context.entityPersistentModel = param.entityType.FullName;
                context.resync = true;
                context.auditDataSource = auditDataSource;

                // The entity's id property names become the context's key properties. Because
                // entityType is passed as sourceType below, each related model maps them through
                // the global identifiers of the entity's attributes.
                string[] idProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(param.entityType);
                foreach (string idProperty in idProperties)
                {
                    context.trendEntityKeyProperties.Add(idProperty, param.entityType.GetProperty(idProperty).GetValue(param.entity));
                }

                // The drain worker in TriggerEntityTrend removes only the UnifiedAuditLog entry
                // when it finishes, so an entry added here for another data source stays listed.
                if (!TrendPuRule.restrictRawDataDeletion.Contains(auditDataSource.ToString()))
                {
                    TrendPuRule.restrictRawDataDeletion.Add(auditDataSource.ToString());
                }

                // Setting the task context makes DataAnalyticsContext.GetCurrent return this
                // context inside the block. That matters for the criteria below and for
                // TriggerEntityTrend, which clones it.
                using (DataAnalyticsContext.SetTaskContext(context))
                {
                    foreach (string relatedPersistentModel in monitoringEntityConfig.relatedPersistentModelsForFilter)
                    {
                        string modelName = relatedPersistentModel;
                        if (relatedPersistentModel.Contains(","))
                        {
                            modelName = relatedPersistentModel.Split(",").First();
                        }

                        Type persistentType = ReportConfigCache.GetPersistentModelType(modelName);
                        // Null tells CreateCriteriaForDataAnalyticsContext not to build an SQL
                        // fragment; only the criterion in Item1 is used.
                        string? whereCrit = null;
                        ICriterion crit = CreateCriteriaForDataAnalyticsContext(persistentType, DataAnalyticsContext.GetCurrent(), ref whereCrit,
                            param.entityType).Item1;
                        
                        // Only entities implementing IPuRuleCostableEntity have their rows
                        // replayed; for any other entity the loop does nothing and only the trend
                        // is queued.
                        if (param.entity is IPuRuleCostableEntity costableEntity)
                        {
                            // With a costing status change date, rows are replayed from that date
                            // up to endDateTime, filtered on InsertTime and sent with the
                            // UnifiedAuditLog source and fixed module.
                            if (costableEntity.CostingStatusChangeDateTime != default(DateTime))
                            {
                                int duration = FindBestDuration(persistentType, persistentType.GetProperty("InsertTime"), param.endDateTime, 200000L,
                                    costableEntity.CostingStatusChangeDateTime);
                                DateTime startTime = duration == 0 ? default : param.endDateTime.AddDays(-duration); 
                                ResyncForPuRuleProcess(costableEntity.CostingStatusChangeDateTime, param.endDateTime, persistentType, AuditDataSource.UnifiedAuditLog,
                                    AuditDataModule.M365, persistentType.GetProperty("InsertTime"), crit);
                            }
                            else
                            {
                                // default(DateTime) becomes a non-null DateTime? here, so the
                                // first count is bounded to InsertTime between DateTime.MinValue
                                // and endDateTime, and no duration is skipped. crit is not passed,
                                // so the window is sized by all rows of the table, not only this
                                // entity's. A result of 60 replays the last 60 days, and 0 replays
                                // everything up to endDateTime.
                                int duration = FindBestDuration(persistentType, persistentType.GetProperty("InsertTime"), param.endDateTime, 200000L, default(DateTime));
                                DateTime startTime = duration == 0 ? default : param.endDateTime.AddDays(-duration);
                                ResyncForPuRuleProcess(startTime, param.endDateTime, persistentType, AuditDataSource.UnifiedAuditLog,
                                AuditDataModule.M365, persistentType.GetProperty("InsertTime"), crit);
                            }
                        }
                    }

                    // Clearing the change date after every related model is replayed means the
                    // next resync of this entity falls back to the size-based window in the else
                    // branch, while this one uses the costing window for all of them.
                    if (param.entity is IPuRuleCostableEntity resyncedEntity)
                        resyncedEntity.CostingStatusChangeDateTime = default;

                    // Called while the task context is still set. TriggerEntityTrend clones it
                    // synchronously before its first await, so the queued copy carries this
                    // entity's key.
                    TriggerEntityTrend(param.entity);
                }

                Log.PuruleInfo("Entity finished its resync " + param.entity.ToJsonString());
            }
        }
        catch (Exception ex)
        {
            Log.PuruleError("Resync failed for an entity " + ex.ToJsonString());
        }
    }

    /// <summary>
    /// Unless triggerExecutor is true, this enqueues a JSON clone of the current context; entity is
    /// used only in log text. It then claims the single drain worker, or returns if one is already
    /// running. The worker processes contexts one at a time, waiting for TrendPuRule's queue first.
    /// Async void means callers get control back at the first await and cannot observe completion.
    /// </summary>
    public static async void TriggerEntityTrend(object? entity, bool triggerExecutor = false)
    {
        try
        {
            if (!triggerExecutor)
            {
                // The clone is needed because the worker later writes startTime on the dequeued
                // context, and the caller's context must not change.
                DataAnalyticsContext currentContext = DataAnalyticsContext.GetCurrent().CloneByJson(); //copying so that the current context is not changed
                if (currentContext.trendEntityKey == null)
                {
                    // A context without a trend key returns before the worker check, so contexts
                    // already queued are not drained by this call.
                    Log.PuruleError("DataAnalyticsContext not set for entity " + entity.ToJsonString());
                    return;
                }

                Log.PuruleDebug("Entity added in Queue " + currentContext.trendEntityKey);
                trendEntityQueue.Enqueue(currentContext);
            }

            await semaphoreSlim.WaitAsync();
            try
            {
                // Returning inside the try still runs the finally, so the semaphore is always
                // released.
                if (busy)
                    return;
                busy = true;
            }
            finally
            {
                semaphoreSlim.Release();
            }

            // Fire-and-forget; contexts enqueued while the loop runs are picked up by the same
            // loop.
            _ = Task.Run(async () =>
            {
                if (trendEntityQueue.Count > 0)
                {
                    while (trendEntityQueue.Count > 0)
                    {
                        // Contexts left in the queue when the engine stops remain there for
                        // DoBackUp to save.
                        if (PuRuleOrganizer.engineOff)
                        {
                            // Stop processing if the service stopped.
                            break;
                        }

                        DataAnalyticsContext dac = null;
                        // Only this worker dequeues, so after Count > 0 the dequeue finds an item.
                        trendEntityQueue.TryDequeue(out dac);
                        try
                        {
                            // Set before the wait so that a backup taken while this context waits
                            // or runs still includes it.
                            executingTrendContext = dac;
                            await TrendPuRule.WaitUntilQueueProcessed();
                            TriggerSTrendForEntity(dac);
                        }
                        catch (Exception ex)
                        {
                            Log.PuruleError($"Entity Level Trend Process failed for Entity {dac} {ex.ToJsonString()}");
                        }
                        finally
                        {
                            executingTrendContext = null;
                        }
                    }
                }

                // Always removes the UnifiedAuditLog entry once the loop ends, whichever data
                // sources the drained contexts used.
                if (TrendPuRule.restrictRawDataDeletion.Contains(AuditDataSource.UnifiedAuditLog.ToString()))
                {
                    TrendPuRule.restrictRawDataDeletion.Remove(AuditDataSource.UnifiedAuditLog.ToString());
                }
                
                busy = false;
            });
        }
        catch (Exception ex)
        {
            Log.PuruleError("EntityLevel Trend AddToQueue failed " + ex.ToJsonString());
        }
    }

    //once per entity
    public static void TriggerSTrendForEntity(DataAnalyticsContext dac)
    {
        Log.PuruleInfo("Entity came for Trend  " + dac.trendEntityKey);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            if (TrendPuRule.puRuleTablesByDataSource.ContainsKey(dac.auditDataSource.ToString()))
            {
                foreach (var syncTableConfig in TrendPuRule.puRuleTablesByDataSource[dac.auditDataSource.ToString()])
                {
                    Log.PuruleDebug("Trend Execute for sync tableName : " + syncTableConfig.Key);
                    if (PuRulesCache.trendPeriodicColumnDetailsCache[syncTableConfig.Key][0].entityStartTime.ContainsKey(dac.trendEntityKey))
                    {
                        dac.startTime =
                            PuRulesCache.trendPeriodicColumnDetailsCache[syncTableConfig.Key][0].entityStartTime[dac.trendEntityKey];
                        // Keeps the shared in-flight reference on the context that now carries the
                        // cached start time.
                        executingTrendContext = dac;
                    }

                    PuRuleExecution.ExecutePeriodicAggregation(syncTableConfig.Key, AuditDataModule.M365, null, true,
                        dac, false);
                    PuRuleTableConfig syncConfig = PuRulesCache.puRuleTableConfigs[syncTableConfig.Key];
                    if (syncConfig.primaryKeyCombinationsTableConfig != null && syncConfig.primaryKeyCombinationsTableConfig.Count > 0)
                    {
                        foreach (var pkConfig in syncConfig.primaryKeyCombinationsTableConfig)
                        {
                            if (pkConfig != null && pkConfig.periodicAverage)
                            {
                                PeriodicAveragePuRule.ExecutePeriodicAverage(syncConfig, pkConfig);
                            }
                        }
                    }
                }
            }

            // Runs only after every table for this data source has been aggregated.
            PuRulesCache.contextCache.TryRemove(dac.trendEntityKey, out _);

            LockUtil.LockStatements(() =>
            {
                // Saves the details of all tables, not only those touched for this entity, as one
                // bulk insert-or-update.
                List<TrendPeriodicColumnDetails> tobeSaved = PuRulesCache.trendPeriodicColumnDetailsCache.Values.SelectMany(list => list).ToList();
                DBService.BulkInsertOrUpdate<TrendPeriodicColumnDetails>(tobeSaved);
            }, "trendPeriodicColumnDetailsCache");
        }
        catch (Exception ex)
        {
            Log.PuruleError(ex.ToJsonString());
        }
    }

    /// <summary>
    /// Collects the dependent source models of every table config that depends on recordType,
    /// deduplicated in first-seen order. It then deletes, from every Trend table depending on any
    /// of them, the rows for tenantId with dateTimeAttribute in [startDate, endDate]. Example: if
    /// table T1 depends on A and B and recordType is A, the result is [A, B], and any Trend table
    /// depending on A or B is cleared. The returned list tells the caller which models to replay.
    /// </summary>
    public static List<string> removeDataFromPuRuleTables(int tenantId, DateTime startDate, DateTime endDate, Type recordType, string dateTimeAttribute, AuditDataSource auditDataSource)
    {
        var availableTable =
            PuRulesCache.puRuleTableConfigs.Values.Where((config => config.dependentSourcePersistentModels.Contains(recordType.FullName)));
        var dependentPersistentModels = new List<string>();
        foreach (var table in availableTable)
        {
            foreach (string dependentSourcePersistentModel in table.dependentSourcePersistentModels)
            {
                if (!dependentPersistentModels.Contains(dependentSourcePersistentModel))
                {
                    dependentPersistentModels.Add(dependentSourcePersistentModel);
                }
            }
        }

        var tables = PuRulesCache.puRuleTableConfigs.Values.Where(config => dependentPersistentModels.Any(source => config.dependentSourcePersistentModels.Contains(source)) && config.dataRecordingType == PURecordingTypes.Trend).ToList();

        foreach (PuRuleTableConfig tableConfig in tables)
        {
            Conjunction conjCriteria = new Conjunction();
            conjCriteria.Add(Restrictions.Ge(dateTimeAttribute, startDate));
            conjCriteria.Add(Restrictions.Le(dateTimeAttribute, endDate));
            // Each Trend table must have an attribute tagged "o365.tenant:id" and a column named
            // by dateTimeAttribute; otherwise building the restriction fails.
            var tenantIdAttribute =
                AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { "o365.tenant:id" }, tableConfig.puRuleTableName);
            conjCriteria.Add(Restrictions.Eq(tenantIdAttribute.attributeName, tenantId));
            int deleteCount = DBService.DeleteDatabaseItemsUsingType(ReportConfigCache.GetPersistentModelType(tableConfig.puRuleTableName), conjCriteria);
            Log.PuruleInfo($"{tableConfig.puRuleTableName}  data cleared due to audit resync : {deleteCount}");
        }

        return dependentPersistentModels;
    }



    /// <summary>
    /// Rebuilds trend data for one tenant and one audit record type over [startDate, endDate]. It
    /// clears the affected Trend tables first and then replays the stored rows of every dependent
    /// model for the tenant. Only rows accepted by isAllowedToTrack are replayed, for the
    /// aggregation, unique aggregation, change tracking and audit recording types. Last, it queues
    /// the tenant-level trend run. Failures are written to both the general and trend logs and not
    /// rethrown.
    /// </summary>
    public static void resyncForAuditRecordType(int tenantId, DateTime startDate, DateTime endDate, Type recordType, string dateTimeAttribute, AuditDataSource auditDataSource)
    {
        try
        {
            TrendPuRule.trendLog.Info($"Audit ReSync came for recordType :{recordType.FullName} startDate {startDate} endDate {endDate}");

            DataAnalyticsContext context = new DataAnalyticsContext();
            // Resolved by name through reflection. If the type is missing, GetMethod is called on
            // null and the resulting exception lands in the catch below.
            var method = ReportConfigCache.GetPersistentModelType("Zalmevan.Office365.MonitoringEntities.TrackedEntityFilter")
                .GetMethod("isAllowedToTrack");

            context.auditDataSource = auditDataSource;
            context.module = AuditDataModule.M365;
            // The key combines tenant and record type name; tenant 42 with a type named Foo gives
            // "42-Foo".
            context.trendEntityKey = $"{tenantId}-{recordType.Name}";
            Conjunction conjCriteria = new Conjunction();
            conjCriteria.Add(Restrictions.Ge(dateTimeAttribute, startDate));
            conjCriteria.Add(Restrictions.Le(dateTimeAttribute, endDate));
            // The key contains a dot, so CreateCriteriaForDataAnalyticsContext resolves it as a
            // global identifier when called without a sourceType.
            context.trendEntityKeyProperties.Add("o365.tenant:id", $"{tenantId}");
            context.endTime = endDate;

            context.resync = true;

            // The delete runs first, so the Trend tables hold only what this replay and the trend
            // run below produce for this tenant and range.
            var dependentPersistentModels = removeDataFromPuRuleTables(tenantId, startDate, endDate, recordType, dateTimeAttribute, auditDataSource);

            using (DataAnalyticsContext.SetTaskContext(context))
            {
                foreach (var dependentPersistentModel in dependentPersistentModels)
                {
                    var source = ReportConfigCache.GetPersistentModelType(dependentPersistentModel);
                    var tenantIdAttribute =
                        AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { "o365.tenant:id" }, dependentPersistentModel);
                    conjCriteria.Add(Restrictions.Eq(tenantIdAttribute.attributeName, tenantId));
                    List<object> result = DBService.FetchDatabaseItemsForType(source, conjCriteria)?.ToList();
                    foreach (var item in result)
                    {
                        // isAllowedToTrack must return a bool, since the result is unboxed
                        // directly; the default DateTime is passed as its third argument.
                        bool trackingAllowed = (bool)method.Invoke(null, new object[] { item, source, default(DateTime) });
                        if (trackingAllowed)
                            PuRuleExecution.Execute(item, context.auditDataSource, context.module, "", source, source.FullName, 0, null, new List<PURecordingTypes>
                            {
                                PURecordingTypes.Aggregation, PURecordingTypes.UniqueAggregation, PURecordingTypes.ChangeTrack,
                                PURecordingTypes.AdvanceDroidAudit
                            }, true);
                    }
                }

                // The key string is passed as the entity argument, where it is only used in log
                // text.
                TriggerEntityTrend(context.trendEntityKey);
            }
        }
        catch (Exception ex)
        {
            Log.PuruleError("Resync failed for recordType " + recordType.FullName + " .." + ex.ToJsonString());
            TrendPuRule.trendLog.Info("Resync failed for recordType " + recordType.FullName + " .." + ex.ToJsonString());
        }
    }

    /// <summary>
    /// Schedules the recomputation on a background task and returns true at once. The surrounding
    /// try only covers scheduling, so errors inside the task are not logged here. The task holds
    /// one named lock for the whole run and walks every cached table's TrendPeriodicColumnDetails.
    /// Each config's startTime is reset to the earliest dateColumn value whose periodColumn is 12,
    /// and the config is then run through a periodic data cruncher.
    /// </summary>
    public static bool ReComputePuRuleTrendFromHalfHourly()
    {
        try
        {
            Log.PuruleInfo("patch started for trend recompute");
            Task.Run(() =>
            {
                lock (LockUtil.GetLockObject(nameof(TrendPeriodicColumnDetails)))
                {
                    foreach (var t in PuRulesCache.trendPeriodicColumnDetailsCache.Keys.ToList())
                    {
                        Log.PuruleInfo("patch Executing  table " + t + " 2");
                        // Copies the list so the loop iterates a fixed snapshot of the cached
                        // configs for this table.
                        List<TrendPeriodicColumnDetails> reCalculateConfig = PuRulesCache.trendPeriodicColumnDetailsCache[t].ToList();
                        var model = ReportConfigCache.GetPersistentModelType(t);
                        for (int i = 0; i < reCalculateConfig.Count; i++)
                        {
                            TrendPeriodicColumnDetails historyData = reCalculateConfig[i];
                            Log.PuruleInfo("patch Executing  config " + historyData.keyName);
                            
                            // Earliest date where the period column is 12
                            using (NHibernate.ISession session = DBService.GetSession())
                            {
                                // Reuses the type already resolved for the cache key when the
                                // config's table is the same one.
                                Type persistentType = historyData.tableName.Equals(t) ? model : ReportConfigCache.GetPersistentModelType(historyData.tableName);
                                NHibernate.ICriteria transformCriteria = session.CreateCriteria(persistentType).Add(Restrictions.Eq(historyData.periodColumn, 12))
                                    .SetProjection(Projections.Min(historyData.dateColumn));
                                DateTime? min = transformCriteria.UniqueResult<DateTime?>();
                                historyData.startTime = min.HasValue ? min.Value : default;
                            }

                            // A config with no matching row keeps the default start time and is
                            // not recrunched.
                            if (historyData.startTime == default)
                            {
                                continue;
                            }

                            Type fromModel = ReportConfigCache.GetPersistentModelType(historyData.tableName);

                            // A config with a target table uses the two-model
                            // SubPeriodicDataCruncher from its table to that target; without one
                            // it uses the single-model PeriodicDataCruncher over its own table.
                            if (!historyData.toTableName.IsNullOrEmpty())
                            {
                                Type cruncherGeneric = typeof(SubPeriodicDataCruncher<,>);
                                Type toModel = ReportConfigCache.GetPersistentModelType(historyData.toTableName);

                                Type[] modelArgs = { fromModel, toModel };
                                Type constructed = cruncherGeneric.MakeGenericType(modelArgs);
                                List<ICriterion> criteria = new List<ICriterion>();
                                if (historyData.startTime != default)
                                {
                                    Dictionary<Type, List<ICriterion>> fromModelCriteria = new Dictionary<Type, List<ICriterion>>();
                                    // The cruncher's returned start time is stored back on the
                                    // cached config object.
                                    historyData.startTime = PuRuleExecution.ExecutePeriodicDataCruncher(historyData, fromModel, constructed, 
                                        t, fromModelCriteria, criteria, AuditDataModule.M365);
                                }
                            }
                            else
                            {
                                Type cruncherGeneric = typeof(PeriodicDataCruncher<>);
                                Type[] modelArgs = { fromModel };
                                Type constructed = cruncherGeneric.MakeGenericType(modelArgs);
                                List<ICriterion> criteria = new List<ICriterion>();
                                if (historyData.startTime != default)
                                {
                                    Dictionary<Type, List<ICriterion>> fromModelCriteria = new Dictionary<Type, List<ICriterion>>();
                                    historyData.startTime = PuRuleExecution.ExecutePeriodicDataCruncher(historyData, fromModel, constructed, 
                                        t, fromModelCriteria, criteria, AuditDataModule.M365);
                                }
                            }
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        return true;
    }
    
    /// <summary>
    /// Passes null criteria to DeleteDatabaseItems for PuRuleTableAttributes, then raises
    /// PuRule.loadAllPuRuleAttributes.
    /// </summary>
    public static void LoadAllPuRuleAttributes()
    {
        DBService.DeleteDatabaseItems<PuRuleTableAttributes>(null);
        PuRule.loadAllPuRuleAttributes = true;
    }

    /// <summary>
    /// Writes the trend queue under the name "trendEntityQueue" to the rule cache backup path. When
    /// the queue is empty it writes null. It then invokes a static backup method found by
    /// reflection on a type resolved by name, if that method exists. Errors, including a type that
    /// does not resolve, are logged and swallowed.
    /// </summary>
    public static void DoBackUp()
    {
        try
        {
            // Re-enqueuing the in-flight context puts it in the snapshot; if the worker is still
            // running, it will dequeue that context a second time.
            if (executingTrendContext != null)
            {
                trendEntityQueue.Enqueue(executingTrendContext);
            }

            PuRuleExecution.ProcessedDataBackupToFile("trendEntityQueue",
                trendEntityQueue.Count > 0 ? trendEntityQueue.ToList<DataAnalyticsContext>() : null,
                AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
            MethodInfo? persistCache =
                ReportConfigCache.GetPersistentModelType("Zalmevan.Office365.Util.Office365PuRuleUtil")
                    .GetMethod("Office365PuRuleBackUp");
            if (persistCache != null)
            {
                persistCache.Invoke(null, new object[]{});
            }
        }
        catch (Exception ex)
        {
            Log.PuruleError("PuRuleUtil Backup failed " + ex.ToJsonString());
        }
    }

    /// <summary>
    /// Refills trendEntityQueue from the "trendEntityQueue" backup and invokes the matching restore
    /// method found by reflection, if present. It then starts the drain worker. Any failure is
    /// logged and the rest of the restore is skipped.
    /// </summary>
    public static void ProcessBackUp()
    {
        try
        {
            var entities = PuRuleExecution.ReadFromFile<List<DataAnalyticsContext>>("trendEntityQueue").ToList();
            foreach (var dataAnalyticsContext in entities)
            {
                trendEntityQueue.Enqueue(dataAnalyticsContext);
            }
            MethodInfo? persistCache =
                ReportConfigCache.GetPersistentModelType("Zalmevan.Office365.Util.Office365PuRuleUtil")
                    .GetMethod("ProcessOffice365BackUp");
            
            persistCache?.Invoke(null, new object[]{});

            // triggerExecutor true skips cloning a current context, which may not exist here, and
            // only claims and starts the drain worker over the restored items.
            TriggerEntityTrend(null, true);
        }
        catch (Exception ex)
        {
            Log.Error("Exception while process backup for PuRuleUtil : " + ex.ToJsonString());
        }
    }
}
