/*
 * Re-runs stored audit rows through the rule engine for one entity, for one audit record type over
 * a date range, or for a SharePoint or OneDrive entity. Entity requests pass through
 * ResyncPuRuleForEntity, which either parks them per tenant in entityForResync or adds them to
 * entityResyncQueue, where a single executor guarded by _semaphoreSlim and executorRunning drains
 * the queue. Each resync builds a DataAnalyticsContext and sets it as the task context. It then
 * fetches matching rows with NHibernate criteria, passes each to PuRuleExecution.Execute, records
 * processed ids through AuditRecordProcessStatus, and finishes with PuRuleUtil.TriggerEntityTrend.
 * removeDataFromPuRuleTables clears derived rule tables before the record-type and
 * SharePoint/OneDrive resyncs. Office365PuRuleBackUp saves the pending queue and buffered audit
 * ids to files, and ProcessOffice365BackUp reads them back and restarts the executor.
 */
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Microsoft.SharePoint.Client;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.AutomatedDataCollection;
using System.Linq;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using NHibernate.Criterion;
using System.Collections.Generic;
using System;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.MonitoringEntities;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Entity.Costing;
using DotLiquid.Util;
using System.Threading;
using NHibernate.Id;

namespace Zalmevan.Office365.Util
{
    /// <summary>
    /// Holds only static members, so the queues, buffers and flags below are shared by every caller
    /// in the process and persist between resync runs.
    /// </summary>
    public class Office365PuRuleUtil
    {
        public static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1);
        public static bool busy = false;
        /// <summary>
        /// Set to true by the first ResyncPuRuleForEntity call that finds it false while holding
        /// _semaphoreSlim, and cleared in that call's finally block, so at most one caller drains
        /// entityResyncQueue at a time.
        /// </summary>
        public static bool executorRunning = false;

        /// <summary>
        /// Works from the current task's DataAnalyticsContext and does nothing when that context
        /// has no trendEntityKey. If an ongoing trend task has the same key, it resets that key's
        /// check counters, puts the key in the ignore set and returns without dumping. Otherwise it
        /// forces a dump and blocks until the dump completes.
        /// </summary>
        public static void PrepareFullSyncForMailbox()
        {   
            var context = DataAnalyticsContext.GetCurrent();
            if (context.trendEntityKey == null) return;
            // Takes a snapshot with ToList so the loop does not enumerate the live queue while
            // other threads change it.
            var currentOngoingTasks = TrendPuRule.entityQueue.ToList();
            foreach (var ongoingTask in currentOngoingTasks)
            {
                // Only consider the current running syncs
                if (context.trendEntityKey.Equals(ongoingTask.trendEntityKey))
                {
                    PuRuleExecution.checkCount[ongoingTask.trendEntityKey] = 0;
                    // Estimates the remaining work as queued items plus 5000 per tracked queue
                    // file plus file parameters; for example, 120 queued items, 3 tracked files
                    // and 40 parameters give 120 + 15000 + 40 = 15160.
                    PuRuleExecution.TotalCountToCheck[ongoingTask.trendEntityKey] = PuRuleOrganizer.GetQueue().Count + PuRuleOrganizer.puRuleQueueFileTracker.Count * 5000 + PuRuleOrganizer.puRuleParamsForFile.Count;
                    PuRuleExecution.IGNORE_ENTITY_KEY.Add(context.trendEntityKey);
                    return;
                }
            }
            PuRuleExecution.CheckAndDump(true);
            PuRuleUtil.WaitForDumpCompletion();
        }
        /// <summary>
        /// Maps tenant id to entity to requested end time. ResyncPuRuleForEntity fills it while the
        /// tenant's AuditSyncJob is in run status 3 or 7, and resynQueuedEntity drains it; because
        /// TryAdd is used, a repeated request for the same entity keeps the first end time.
        /// </summary>
        public static ConcurrentDictionary<int, ConcurrentDictionary<ICostableEntity, DateTime>> entityForResync = new ConcurrentDictionary <int, ConcurrentDictionary<ICostableEntity, DateTime>>();
        /// <summary>
        /// Pending entity resyncs, drained by the executor loop in ResyncPuRuleForEntity.
        /// Office365PuRuleBackUp also re-enqueues the in-flight item here, and
        /// ProcessOffice365BackUp refills the queue from the backup files.
        /// </summary>
        public static ConcurrentQueue<ResyncEntityParam> entityResyncQueue = new ConcurrentQueue<ResyncEntityParam>();

        /// <summary>
        /// Guards only the check-and-set of executorRunning, not the queue processing itself.
        /// </summary>
        public static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);

        /// <summary>
        /// Keys of SharePoint/OneDrive entities that resyncForSharepointAndOnedriveEntity is
        /// currently processing; a second call with a key already in this list returns without
        /// doing any work.
        /// </summary>
        public static List<string> resyncSharepointOneDriveEntity = new List<string>();

        /// <summary>
        /// Reprocesses every row of persistentType whose dateTimePropInfo value lies between
        /// startTime and endTime inclusive, plus any custom criterion, recording only
        /// PersistentModelUpdate. The type must expose an Id of type Guid and a CreationTime of
        /// type DateTime when updateAuditProcess is true, and an updateStat method when spoUpdate
        /// is true, because of the reflection casts and the Invoke call.
        /// </summary>
        public static void ResyncForPuRuleProcess(DateTime startTime, DateTime endTime,  Type persistentType, AuditDataSource source, AuditDataModule module, PropertyInfo dateTimePropInfo, int tenantId, ICriterion customCritieria = null, bool updateAuditProcess = true, bool spoUpdate = false)
        {
            Conjunction initialCriterion = new Conjunction();
            var idProp = persistentType.GetProperty("Id");
            var creationProp = persistentType.GetProperty("CreationTime");
            // A startTime of default, which callers pass when no lookback duration was found,
            // makes the lower bound DateTime.MinValue, so every row up to endTime matches.
            initialCriterion.Add(Restrictions.Ge(dateTimePropInfo.Name, startTime));
            initialCriterion.Add(Restrictions.Le(dateTimePropInfo.Name, endTime));
            if (customCritieria != null)
                initialCriterion.Add(customCritieria);

            var UpdateStatMethod = persistentType.GetMethod("updateStat");
            var entities = new List<object>();
            foreach (var updateEntity in DBService.FetchDatabaseItemsForType(persistentType, initialCriterion))
            {
                // Stops fetching when the engine is switched off; rows already collected are still
                // flushed by the writes after the loop.
                if (PuRuleOrganizer.engineOff)
                {
                    break;
                }
                // When spoUpdate is set, each row's updateStat runs before rule execution, and the
                // row is collected so the recalculated values are written back in bulk.
                if (spoUpdate)
                {
                    UpdateStatMethod.Invoke(updateEntity, null);
                    entities.Add(updateEntity);
                }
                PuRuleExecution.Execute(updateEntity, source, module, "", persistentType, persistentType.FullName, 0, null, new List<PURecordingTypes>() { PURecordingTypes.PersistentModelUpdate}, true);
                // Flushes once the list reaches 10001 rows and then starts a fresh list, which
                // keeps memory bounded on large result sets.
                if(entities.Count > 10000)
                {
                    DBService.BulkInsertOrUpdate(entities, true);
                    entities = new List<object>();
                }
                if (updateAuditProcess)
                {
                    // Buffers processed ids in the shared "entity" list and persists them with
                    // status argument 1 once the list grows past 5000.
                    var record = AuditRecordProcessStatus.PrepareAuditProcessData(tenantId, (Guid)idProp.GetValue(updateEntity), (DateTime)creationProp.GetValue(updateEntity));
                    auditProcessedData["entity"].Add(record);
                    if (auditProcessedData["entity"].Count > 5000)
                    {
                        AuditRecordProcessStatus.persistToTable(auditProcessedData["entity"], tenantId, persistentType.Name, false, 1);
                        auditProcessedData["entity"] = new List<string>();
                    }
                }
            }
            // Persists whatever is left in the "entity" buffer after the loop, then resets it.
            if (auditProcessedData.Count > 0)
            {
                AuditRecordProcessStatus.persistToTable(auditProcessedData["entity"], tenantId, persistentType.Name, false, 1);
                auditProcessedData["entity"] = new List<string>();
            }
            if(entities.Count > 0)
            {
                DBService.BulkInsertOrUpdate(entities, true);
            }
        }
        /// <summary>
        /// Two shared buffers of processed audit ids: "entity" is used by ResyncForPuRuleProcess
        /// and persisted with argument 1, and "cpanel" is used by resyncForAuditRecordType and
        /// persisted with argument 2. Office365PuRuleBackUp writes out any buffer that is not
        /// empty.
        /// </summary>
        public static ConcurrentDictionary<string, List<string>> auditProcessedData = new ConcurrentDictionary<string, List<string>>(new Dictionary<string, List<string>>()
        {
            {"entity", new List<string>() },{"cpanel", new List<string>()}
        });

        /// <summary>
        /// Releases the entities parked for a tenant. Each one is looked up again in TableCache by
        /// its "id" value and resynced in the background only if the cached copy is an enabled
        /// ICostableEntity; the others are dropped when the tenant entry is removed.
        /// </summary>
        public static void resynQueuedEntity(int tenantId)
        {
            if (entityForResync.ContainsKey(tenantId) && entityForResync[tenantId].Count>0)
            {
                foreach (var entity in entityForResync[tenantId])
                {
                    var type = entity.Key.GetType();
                    var id = entity.Key.GetPropertyValue("id");
                    var fetchedFromcache = Zalmevan.ProductCore.Essentials.Caching.TableCache.GetForType(type, id.ToString());
                    var costableEntity = fetchedFromcache as ICostableEntity;
                    if (costableEntity != null && costableEntity.IsEnabled())
                    {
                        // Passes sync as false so the request is not parked again and goes
                        // straight to entityResyncQueue; the task is started without being
                        // awaited.
                        _ = Task.Run(() => ResyncPuRuleForEntity(entity.Key,type, entity.Value, false));
                    }
                }
                ConcurrentDictionary<ICostableEntity, DateTime>? dummy;
                // Removes the whole tenant entry after the loop, so the parked entities are handed
                // off only once.
                entityForResync.Remove(tenantId, out dummy);
            }
        }

        /// <summary>
        /// Finds the property mapped to the global identifier "o365.tenant:id" for the type and
        /// reads it as an int; the cast throws if that property holds another type.
        /// </summary>
        public static int GetTenantIdFromEntity(object entity,Type entityType)
        {
            var attribute = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string>() { "o365.tenant:id"}, entityType.FullName);
            var property = entityType.GetProperty(attribute.attributeName);
            return (int)property.GetValue(entity);
        }

        /// <summary>
        /// Without triggerExecutor, it first routes the request: it parks the entity for later when
        /// sync is set and the tenant's AuditSyncJob status is 3 or 7, or otherwise enqueues it.
        /// Either way it then tries to become the single executor and drains the queue. With
        /// triggerExecutor, entity and entityType are not read, and the call only starts draining.
        /// Because it is async void, callers cannot await it or catch its exceptions.
        /// </summary>
        public static async void ResyncPuRuleForEntity<T>(T entity, Type entityType, DateTime endTime=default, bool sync = true, bool triggerExecutor = false) where T : class, ICostableEntity
        {
            if (!triggerExecutor)
            {
                // A default end time becomes the current local time when the request arrives.
                endTime = endTime == default ? DateTime.Now : endTime;
                var tenantId = entity.ScopeId;
                Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskInfo taskInfo = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskInfo.Get("AuditSyncJob", tenantId);
                if ((taskInfo.runStatus == 3 || taskInfo.runStatus == 7) && sync)
                {
                    if (entityForResync.NotContainsKey(tenantId))
                    {
                        entityForResync[tenantId] = new ConcurrentDictionary<ICostableEntity, DateTime>();
                    }
                    // A parked entity returns here without starting the executor;
                    // resynQueuedEntity picks it up later.
                    entityForResync[tenantId].TryAdd(entity, endTime);
                    return;
                }
                else
                {
                    var param = new ResyncEntityParam(entity, endTime, entityType);
                    entityResyncQueue.Enqueue(param);
                }
            }   
            // Callers that find an executor already running return after enqueueing, relying on
            // that executor's loop to reach their item.
            await _semaphoreSlim.WaitAsync();
            try
            {
                if (!executorRunning)
                {
                    executorRunning = true;
                }
                else
                {
                    return;
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }

            try
            {
                // Drains the queue item by item until it is empty or the engine is switched off.
                if (entityResyncQueue.Count > 0)
                {
                    while (entityResyncQueue.Count > 0)
                    {
                        if (PuRuleOrganizer.engineOff)
                        {
                            break;
                        }
                        ResyncEntityParam param = null;
                        entityResyncQueue.TryDequeue(out param);
                        try
                        {
                            // Exposes the in-flight item so Office365PuRuleBackUp can re-enqueue
                            // it as partial. The field is left set when the engine turns off, so a
                            // later backup still sees the item.
                            currentExecutingEntity = param;
                            ResyncEntityExecutor(param);
                            if(!PuRuleOrganizer.engineOff)currentExecutingEntity = null;
                        }
                        catch (Exception ex)
                        {
                            // Logs a failure for one item without stopping the loop, so the rest
                            // of the queue is still processed.
                            Log.PuruleError($"Entity Level Trend Process failed for Entity {param} {ex.ToJsonString(false)}");
                        }
                        param = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError(ex.ToJsonString(false));
            }
            finally
            {
                // Releases the executor role, so the next ResyncPuRuleForEntity call can start
                // draining again.
                executorRunning = false;
            }
        }
        public static ResyncEntityParam currentExecutingEntity = null;
        /// <summary>
        /// Runs one entity resync under the application delegation context. It builds an
        /// entity-level context keyed by the entity's id properties, then for each related filter
        /// model derives a criterion limited to this entity, chooses a lookback window and
        /// reprocesses the matching rows through ResyncForPuRuleProcess. Only entities that
        /// implement IPuRuleCostableEntity have rows reprocessed, but the entity trend is triggered
        /// in every case that gets past the tenant check. Errors are logged, not thrown.
        /// </summary>
        public static async Task ResyncEntityExecutor(ResyncEntityParam param)
        {
            try
            {
                using var delegationContext = DelegationContext.App;
                Log.PuruleInfo($"Entity came for resync {param.entity.ToJsonString(false)}");
                var resyncContext = new DataAnalyticsContext();
                var config = MonitoringEntityConfig.Get(param.entityType);
                var filtersMPM = config.relatedPersistentModelsForFilter[0];
                if (filtersMPM.Contains(","))
                {
                    filtersMPM = filtersMPM.Split(",")[0];
                }
                AuditDataSource source = AuditDataSource.EntityLevel;
                resyncContext.entityPersistentModel = param.entityType.FullName;
                resyncContext.resync = true;
                resyncContext.auditDataSource = AuditDataSource.EntityLevel;
                var tenantId = param.entity.ScopeId;
                // An entity with ScopeId 0 has no tenant, so it is logged with its config and
                // skipped.
                if (tenantId == 0)
                {
                    Log.PuruleError(" Entity did not have scopeId " + config.ToJsonString(false));
                    return;
                }
                
                
                // Adds one key property per id property, so an entity with a composite id is
                // matched on all of its parts.
                foreach (var idPropName in PersistentManager.NHibernatePersistentManager.GetIdProperties(param.entityType))
                {
                    resyncContext.trendEntityKeyProperties.Add(idPropName,param.entityType.GetProperty(idPropName).GetValue(param.entity));
                }

                // Registers the entity-level source name in TrendPuRule.restrictRawDataDeletion
                // once, before any rows are reprocessed.
                if (!TrendPuRule.restrictRawDataDeletion.Contains(source.ToString()))
                {
                    TrendPuRule.restrictRawDataDeletion.Add(source.ToString());
                }
                // The context set here is what DataAnalyticsContext.GetCurrent returns inside the
                // loop; it is disposed when the method exits.
                using var dataAnalyticsContextInstance = DataAnalyticsContext.SetTaskContext(resyncContext);
                foreach (var filterMPM in config.relatedPersistentModelsForFilter)
                {
                    if (PuRuleOrganizer.engineOff)
                    {
                        break;
                    }
                    var col = filterMPM;
                    // Entries may carry extra comma-separated parts, and only the first part is
                    // the model name; for example, "Ns.Model,Col" resolves to "Ns.Model".
                    if (filterMPM.Contains(","))
                    {
                        col = filterMPM.Split(",")[0];
                    }
                    var type = ReportConfigCache.GetPersistentModelType(col);
                    string cluster = null;
                    // Item1 is the criterion that restricts the model's rows to this entity; it is
                    // passed on to both FindBestDuration and the reprocessing call.
                    var searchCriteria = PuRuleUtil.CreateCriteriaForDataAnalyticsContext(type, DataAnalyticsContext.GetCurrent(), ref cluster, param.entityType);
                    var entityTime = param.entity as IPuRuleCostableEntity;

                    if (entityTime != null)
                    {
                        DateTime endDateTime = default;
                        // When the entity has a CostingStatusChangeDateTime, that value goes to
                        // FindBestDuration; otherwise default is passed and the
                        // SharePoint/OneDrive property update step runs first.
                        if (entityTime.CostingStatusChangeDateTime != default)
                        {
                            var durationToConsider = PuRuleUtil.FindBestDuration(type, type.GetProperty("InsertTime"), param.endDateTime, 200000, entityTime.CostingStatusChangeDateTime, searchCriteria.Item1);
                            // Turns the duration in days into a start time; with 7, rows from 7
                            // days before param.endDateTime up to param.endDateTime are
                            // reprocessed, and with 0 the start is default, so there is no lower
                            // bound.
                            endDateTime = durationToConsider == 0 ? default : param.endDateTime.AddDays(-durationToConsider);
                            Office365PuRuleUtil.ResyncForPuRuleProcess(endDateTime, param.endDateTime, type, AuditDataSource.EntityLevel, AuditDataModule.EXCHANGE, type.GetProperty("InsertTime"), tenantId, searchCriteria.Item1, true);
                        }
                        else
                        {
                            var durationToConsider = PuRuleUtil.FindBestDuration(type, type.GetProperty("InsertTime"), param.endDateTime, 200000, default(DateTime), searchCriteria.Item1);
                            endDateTime = durationToConsider == 0 ? default : param.endDateTime.AddDays(-durationToConsider);
                            // The flag returned here is passed as spoUpdate, which decides whether
                            // each row's updateStat runs and the rows are bulk-written back.
                            var ProcessForSpoODCategory = SpodUtil.updateNewPropertiesForSPODAuditPersistentModel(param, dataAnalyticsContextInstance, endDateTime, type);
                            Office365PuRuleUtil.ResyncForPuRuleProcess(endDateTime, param.endDateTime, type, AuditDataSource.EntityLevel, AuditDataModule.EXCHANGE, type.GetProperty("InsertTime"), tenantId, searchCriteria.Item1, true, ProcessForSpoODCategory);
                        }          
                    }
                }
                // Runs even when the loop broke early because the engine was switched off.
                PuRuleUtil.TriggerEntityTrend(param.entity);                
                Log.PuruleInfo($"Entity finished resync {param.entity.ToJsonString(false)}");
            }
            catch(Exception ex)
            {
                Log.PuruleError($"Resync failed for an entity {ex.ToJsonString(false)}");
            }
        }
        /// <summary>
        /// Works in two passes. First it collects, without duplicates and in first-seen order,
        /// every source model of each rule-table config that depends on any of recordTypes, and
        /// returns that list. Unless doNotDelete is set, it then deletes the tenant's rows from
        /// every config that depends on any collected model, limited to trend tables when OnlyTrend
        /// is set. Example: recordTypes [A], T1 depends on [A,B] and T2 on [B]; the collected list
        /// is [A,B], and both T1 and T2 are cleared.
        /// </summary>
        public static List<string> removeDataFromPuRuleTables(int tenantId,DateTime startDate, DateTime endDate,List<string> recordTypes,string dateTimeAttribute=null, bool OnlyTrend = true, DataAnalyticsContext dac = null, Type entityType=null, bool doNotDelete = false, bool deleteAllTables = false)
        {
            var affectedTableConfigs = (from config in PuRulesCache.puRuleTableConfigs.Values where (config.dependentSourcePersistentModels.Intersect(recordTypes).Any()) select config);
            List<string> dependentPersistentModels = new List<string>();
            foreach (var config in affectedTableConfigs)
            {
                foreach (var source in config.dependentSourcePersistentModels)
                {
                    if (!dependentPersistentModels.Contains(source))
                    {
                        dependentPersistentModels.Add(source);
                    }
                }
            }
            if (!doNotDelete)
            {
                var impactedConfigs = (from config in PuRulesCache.puRuleTableConfigs.Values
                                       where (dependentPersistentModels.Any(source => config.dependentSourcePersistentModels.Contains(source)) && (config.dataRecordingType == PURecordingTypes.TREND_RECORDING || !OnlyTrend))
                                       select config).ToList();
                foreach (var config in impactedConfigs)
                {
                    var criteria = new Conjunction();
                    // With no dateTimeAttribute there is no date bound, so startDate and endDate
                    // are ignored and all of the tenant's rows in matching tables are targeted.
                    if (dateTimeAttribute != null)
                    {
                        criteria.Add(Restrictions.Ge(dateTimeAttribute, startDate));
                        criteria.Add(Restrictions.Le(dateTimeAttribute, endDate));
                    }
                    var tenantAttribute = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string>() { "o365.tenant:id" }, config.puRuleTableName);
                    // Every delete is limited to the tenant, so the table must have an attribute
                    // mapped to "o365.tenant:id".
                    criteria.Add(Restrictions.Eq(tenantAttribute.attributeName, tenantId));
                    var type = ReportConfigCache.GetPersistentModelType(config.puRuleTableName);
                    if (dac != null)
                    {
                        string cluster = null;
                        var searchCriteria = PuRuleUtil.CreateCriteriaForDataAnalyticsContext(type, dac, ref cluster, entityType);
                        // When Item2 is true, the table is skipped unless deleteAllTables is set,
                        // and in that case it is deleted without the context filter; when Item2 is
                        // false, the context filter is added.
                        if (searchCriteria.Item2 && !deleteAllTables)
                        {
                            continue;
                        }
                        if (!searchCriteria.Item2)
                        {
                            criteria.Add(searchCriteria.Item1);
                        }
                    }
                    if (entityType != null)
                    {
                        // Limits SharePoint resyncs to rows with site type 2 and OneDrive resyncs
                        // to rows with site type 1; tables without a site type attribute get no
                        // such filter.
                        if (entityType.Name.Equals("SharepointEntity"))
                        {
                            var siteType = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { "o365.sposite:sitetype" }, config.puRuleTableName);
                            if(siteType != null)
                            {  
                                criteria.Add(Restrictions.Eq(siteType.attributeName, 2));
                            }
                        }
                        else if (entityType.Name.Equals("OneDriveEntity"))
                        {
                            var siteType = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { "o365.sposite:sitetype" }, config.puRuleTableName);
                            if (siteType != null)
                            {
                                criteria.Add(Restrictions.Eq(siteType.attributeName, 1));
                            }
                        }
                    }
                    var deleteCount = DBService.DeleteDatabaseItemsUsingType(type, criteria);
                    Log.PuruleInfo($"{config.puRuleTableName}  data cleared due to audit resync : {deleteCount}");
                }
            }
            return dependentPersistentModels;
        }
        /// <summary>
        /// Runs a tenant-wide resync for one audit record type over a date window. The trend key is
        /// "{tenantId}-{recordType.Name}", so tenant 42 with type AuditRecord gives
        /// "42-AuditRecord". It first deletes the matching trend-table rows in the window, then
        /// reprocesses each dependent model's rows for that window and tenant with four recording
        /// types, persists processed ids per model with argument 2, and triggers the trend for the
        /// key.
        /// </summary>
        public static void resyncForAuditRecordType(int tenantId, DateTime startDate, DateTime endDate, Type recordType,string dateTimeAttribute, AuditDataSource auditDataSource)
        {
            try
            {
                TrendPuRule.trendLog.Info($"Audit ReSync came for recordType :{recordType.FullName} startDate {startDate} endDate {endDate}");
                var resyncContext = new DataAnalyticsContext();
                resyncContext.auditDataSource = auditDataSource;
                resyncContext.module = AuditDataModule.EXCHANGE;
                resyncContext.trendEntityKey = $"{tenantId}-{recordType.Name}";
                // The same date criterion on dateTimeAttribute is applied to every dependent
                // model, so each of those types needs a property with that name.
                var defaultCriteria = new Conjunction();
                defaultCriteria.Add(Restrictions.Ge(dateTimeAttribute, startDate));
                defaultCriteria.Add(Restrictions.Le(dateTimeAttribute, endDate));
                resyncContext.trendEntityKeyProperties.Add("o365.tenant:id", $"{tenantId}");
                resyncContext.endTime = endDate;
                resyncContext.resync = true;
                if (!TrendPuRule.restrictRawDataDeletion.Contains(auditDataSource.ToString()))
                {
                    TrendPuRule.restrictRawDataDeletion.Add(auditDataSource.ToString());
                }
                // Deletion runs before the context is set; OnlyTrend keeps its default of true
                // here, so only trend tables are cleared.
                var dependentPersistentModels = removeDataFromPuRuleTables(tenantId, startDate, endDate, new List<string>() { recordType.FullName }, dateTimeAttribute);
                using var dataAnalyticsContextInstance = DataAnalyticsContext.SetTaskContext(resyncContext);
                foreach (var destinationModel in dependentPersistentModels)
                {
                    var destinationType = ReportConfigCache.GetPersistentModelType(destinationModel);
                    var idProp = destinationType.GetProperty("Id");
                    var creationProp = destinationType.GetProperty("CreationTime");
                    var tenantAttribute = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string>() { "o365.tenant:id" }, destinationModel);
                    var modelCriteria = new Conjunction();
                    modelCriteria.Add(defaultCriteria);
                    modelCriteria.Add(Restrictions.Eq(tenantAttribute.attributeName, tenantId));

                    // Starts an empty "cpanel" buffer per model. All ids for a model accumulate
                    // before one persist call, with no size-based flush.
                    auditProcessedData["cpanel"] = new List<string>();
                    foreach (var source in DBService.FetchDatabaseItemsForType(destinationType, modelCriteria))
                    {
                        // Rows that TrackedEntityFilter rejects are neither executed nor recorded
                        // as processed.
                        var isUpdateRequiredForEntity = TrackedEntityFilter.isAllowedToTrack(source, destinationType);
                        if (isUpdateRequiredForEntity)
                        {
                            var record = AuditRecordProcessStatus.PrepareAuditProcessData(tenantId, (Guid)idProp.GetValue(source), (DateTime)creationProp.GetValue(source));
                            PuRuleExecution.Execute(source, dataAnalyticsContextInstance.auditDataSource, dataAnalyticsContextInstance.module, "", destinationType, destinationType.FullName, 0, null, new List<PURecordingTypes>() { PURecordingTypes.ALERT_INCIDENT_RECORDING, PURecordingTypes.GROUPING_RECORDING, PURecordingTypes.PersistentModelUpdate, PURecordingTypes.OFFICE_TREND_RECORDING}, true);
                            auditProcessedData["cpanel"].Add(record.ToString());
                        } 
                    }
                    AuditRecordProcessStatus.persistToTable(auditProcessedData["cpanel"], tenantId, destinationModel, false, 2);
                    auditProcessedData["cpanel"] = new List<string>();
                }
                PuRuleUtil.TriggerEntityTrend(dataAnalyticsContextInstance.trendEntityKey);
            }
            catch(Exception ex)
            {
                // Failures go to both the general error log and the trend log; nothing is
                // rethrown, so callers cannot tell a failed resync from a finished one.
                Log.PuruleError($"Resync failed for recordType {recordType.FullName} .." + ex.ToJsonString(false));
                TrendPuRule.trendLog.Info($"Resync failed for recordType {recordType.FullName} .." + ex.ToJsonString(false));
            }
        }

        public static Dictionary<string, Dictionary<DateTime, bool>> siteDetailForBackUp = new Dictionary<string, Dictionary<DateTime, bool>>();
    
        /// <summary>
        /// Resyncs one SharePoint or OneDrive entity across all dates. It builds a key from the id
        /// values joined with "_" (ids "s1" and 7 give "s1_7") and skips the call if that key is
        /// already running. It then clears every dependent rule table for this tenant and entity
        /// unless doNotDelete is set, reprocesses each dependent model's rows newer than the
        /// lookback start, and triggers the trend under a "_Resync" key.
        /// </summary>
        public static void resyncForSharepointAndOnedriveEntity(ResyncEntityParam param, bool doNotDelete = false)
        {
            string key = string.Empty;
            try
            {
                Log.PuruleInfo($"Entity came for resync {param.entity.ToJsonString(false)}");
                var resyncContext = new DataAnalyticsContext();
                var config = MonitoringEntityConfig.Get(param.entityType);
                AuditDataSource source = AuditDataSource.EntityLevel;
                resyncContext.entityPersistentModel = param.entityType.FullName;
                resyncContext.resync = true;
                resyncContext.auditDataSource = AuditDataSource.EntityLevel;
                var idProp = typeof(AuditRecord).GetProperty("Id");
                var creationProp = typeof(AuditRecord).GetProperty("CreationTime");
                var tenantId = param.entity.ScopeId;
                if (tenantId == 0)
                {
                    Log.PuruleError(" Entity did not have scopeId " + config.ToJsonString(false));
                    return;
                }
                if (!TrendPuRule.restrictRawDataDeletion.Contains(source.ToString()))
                {
                    TrendPuRule.restrictRawDataDeletion.Add(source.ToString());
                }

                foreach (var idPropName in PersistentManager.NHibernatePersistentManager.GetIdProperties(param.entityType))
                {
                    var property = param.entityType.GetProperty(idPropName).GetValue(param.entity);
                    resyncContext.trendEntityKeyProperties.Add(idPropName, property);
                    if (key == string.Empty)
                    {
                        key = property.ToString();
                    }
                    else
                    {
                        key += "_" + property;
                    }
                }
                if (resyncSharepointOneDriveEntity.Contains(key))
                {
                    // Clears the key before returning so the finally block does not remove the
                    // entry owned by the call that is already running.
                    key = string.Empty;
                    return;
                }
                else
                {
                    resyncSharepointOneDriveEntity.Add(key);
                }
                var listOfModels = new List<string>();
                foreach (var model in config.relatedPersistentModelsForFilter)
                {
                    if (model.Contains(','))
                    {
                        listOfModels.Add(model.Split(',')[0]);
                    }
                    else
                    {
                        listOfModels.Add(model);
                    }
                    
                }
                // Passes null for the date attribute and false for OnlyTrend, so the empty dates
                // are ignored and all table kinds are cleared, filtered by this entity's context
                // and site type.
                var dependentPersistentModels = removeDataFromPuRuleTables(tenantId, new DateTime(), new DateTime(), listOfModels, null, false, resyncContext, param.entityType, doNotDelete, false);
                using var dataAnalyticsContextInstance = DataAnalyticsContext.SetTaskContext(resyncContext);
                // The suffix keeps this resync's trend key separate from the entity's normal key.
                dataAnalyticsContextInstance.trendEntityKey = dataAnalyticsContextInstance.trendEntityKey + "_Resync";
                foreach (var destinationModel in dependentPersistentModels)
                {
                    var destinationType = ReportConfigCache.GetPersistentModelType(destinationModel);
                    var auditRecords = new List<string>();
                    Conjunction criteria = new Conjunction();
                    string cluster = null;
                    var filter = PuRuleUtil.CreateCriteriaForDataAnalyticsContext(destinationType, DataAnalyticsContext.GetCurrent(), ref cluster, param.entityType);
                    criteria.Add(filter.Item1);
                    var durationToConsider = PuRuleUtil.FindBestDuration(destinationType, destinationType.GetProperty("InsertTime"), param.endDateTime, 200000, default(DateTime), filter.Item1);
                    var duration = durationToConsider == 0 ? default : param.endDateTime.AddDays(-durationToConsider);
                    // Uses a strict greater-than on InsertTime; a duration of 0 gives default as
                    // the bound, so every row for the entity matches.
                    criteria.Add(Restrictions.Gt("InsertTime", duration));
                    foreach (var sourceItem in DBService.FetchDatabaseItemsForType(destinationType, criteria))
                    {
                        var isUpdateRequiredForEntity = TrackedEntityFilter.isAllowedToTrack(sourceItem, destinationType);
                        if (isUpdateRequiredForEntity)
                        {
                            var record = AuditRecordProcessStatus.PrepareAuditProcessData(tenantId, (Guid)idProp.GetValue(sourceItem), (DateTime)creationProp.GetValue(sourceItem));
                            PuRuleExecution.Execute(sourceItem, dataAnalyticsContextInstance.auditDataSource, dataAnalyticsContextInstance.module, "", destinationType, destinationType.FullName, 0, null, new List<PURecordingTypes>() { PURecordingTypes.PersistentModelUpdate}, true);
                            auditRecords.Add(record.ToString());
                            // Persists processed ids in batches once the list grows past 5000,
                            // with the third argument set to true.
                            if (auditRecords.Count > 5000)
                            {
                                AuditRecordProcessStatus.persistToTable(auditRecords, tenantId, destinationModel, true);
                                auditRecords = new List<string>();
                            }
                        }

                    }
                    if (auditRecords.Count > 0)
                    {
                        AuditRecordProcessStatus.persistToTable(auditRecords, tenantId, destinationModel, true);
                    }
                }
                PuRuleUtil.TriggerEntityTrend(dataAnalyticsContextInstance.trendEntityKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString(false));
            }
            finally
            {
                // Releases the key whether the resync succeeded or failed, so the entity can be
                // resynced again.
                if (key != string.Empty)
                {
                    resyncSharepointOneDriveEntity.Remove(key);
                }
            }
        }
        /// <summary>
        /// Saves state so pending resyncs can be restored later. The in-flight item is re-enqueued
        /// with partialProcess set, buffered audit ids are persisted under tenant 0 and the name
        /// "backup", and the queue is written to two files, each mapping an entity id to its end
        /// time and partial flag. Any item that is not a SharepointEntity is cast to
        /// OneDriveEntity, and only the first item per id is kept.
        /// </summary>
        public static void Office365PuRuleBackUp()
        {
            if(currentExecutingEntity != null)
            {
                currentExecutingEntity.partialProcess = true;
                entityResyncQueue.Enqueue(currentExecutingEntity);
            }
        
            // Persists only the buffers that are not empty, so empty lists are not written under
            // "backup".
            if(auditProcessedData.Count > 0)
            {
                foreach (var key in auditProcessedData)
                {
                    if(key.Value.Count > 0) AuditRecordProcessStatus.persistToTable(auditProcessedData[key.Key], 0, "backup", false);
                }
            }
            
            var backupResyncQueueSPO = new Dictionary<string, Dictionary<DateTime, bool>>();
            var backupResyncQueueODB = new Dictionary<string, Dictionary<DateTime, bool>>();
            foreach (var param in entityResyncQueue)
            {
                if (param.entityType == typeof(SharepointEntity))
                {
                    var entity = (SharepointEntity)param.entity;
                    if (backupResyncQueueSPO.NotContainsKey(entity.id)) backupResyncQueueSPO.Add(entity.id, new Dictionary<DateTime, bool>() { { param.endDateTime, param.partialProcess } });
                    
                }
                else
                {
                    var entity = (OneDriveEntity)param.entity;
                    if (backupResyncQueueODB.NotContainsKey(entity.id)) backupResyncQueueODB.Add(entity.id, new Dictionary<DateTime, bool>() { { param.endDateTime, param.partialProcess } });
                }
            }
            // Writes null instead of an empty dictionary when no SharePoint or OneDrive items were
            // queued.
            PuRuleExecution.ProcessedDataBackupToFile("backupResyncQueueSPO", backupResyncQueueSPO.Count > 0 ? backupResyncQueueSPO : null, ProductCore.AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
            PuRuleExecution.ProcessedDataBackupToFile("backupResyncQueueOD", backupResyncQueueODB.Count > 0 ? backupResyncQueueODB : null, ProductCore.AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
        }

        /// <summary>
        /// Reads the two backup files and rebuilds each entity from TableCache. Items saved as
        /// partial are resynced at once in the background through
        /// resyncForSharepointAndOnedriveEntity, which clears their rule tables again; the others
        /// go back on entityResyncQueue. Only the first end-time entry of each id is used.
        /// </summary>
        public static void ProcessOffice365BackUp()
        {
            try
            {
                var backupResyncQueueSPO = PuRuleExecution.ReadFromFile<Dictionary<string, Dictionary<DateTime, bool>>>("backupResyncQueueSPO");
                var backupResyncQueueODB = PuRuleExecution.ReadFromFile<Dictionary<string, Dictionary<DateTime, bool>>>("backupResyncQueueOD");
                if (backupResyncQueueSPO !=null && backupResyncQueueSPO.Count > 0)
                {
                    foreach (var entityEntries in backupResyncQueueSPO)
                    {
                        if (entityEntries.Value.FirstOrDefault().Value)
                        {
                            var entity = TableCache.GetForType(typeof(SharepointEntity), entityEntries.Key.ToString());
                            var param = new ResyncEntityParam((ICostableEntity)entity, entityEntries.Value.First().Key, typeof(SharepointEntity));
                            _=Task.Run(() => resyncForSharepointAndOnedriveEntity(param));
                        }
                        else
                        {
                            var entity = TableCache.GetForType(typeof(SharepointEntity), entityEntries.Key.ToString());
                            var param = new ResyncEntityParam((ICostableEntity)entity, entityEntries.Value.First().Key, typeof(SharepointEntity));
                            entityResyncQueue.Enqueue(param);
                        }
                    }
                }
                if(backupResyncQueueODB != null && backupResyncQueueODB.Count > 0)
                {
                    foreach (var entityEntries in backupResyncQueueODB)
                    {
                        if (entityEntries.Value.FirstOrDefault().Value)
                        {
                            var entity = TableCache.GetForType(typeof(OneDriveEntity), entityEntries.Key.ToString());
                            var param = new ResyncEntityParam((ICostableEntity)entity, entityEntries.Value.First().Key, typeof(OneDriveEntity));
                            _ = Task.Run(() => resyncForSharepointAndOnedriveEntity(param));
                        }
                        else
                        {
                            var entity = TableCache.GetForType(typeof(OneDriveEntity), entityEntries.Key.ToString());
                            var param = new ResyncEntityParam((ICostableEntity)entity, entityEntries.Value.First().Key, typeof(OneDriveEntity));
                            entityResyncQueue.Enqueue(param);
                        }
                    }
                }
                ICostableEntity dummy = null;
                // Starts the executor with triggerExecutor set, so the null entity and the type
                // argument are never read and only the restored queue is drained.
                _ = Task.Run(() => ResyncPuRuleForEntity<ICostableEntity>(dummy, typeof(int), endTime:default, sync:true, triggerExecutor:true));
            }
            catch (Exception ex)
            {
                Log.Error("Exception while process backup for Office365PuRuleUtil : " + ex.ToJsonString(false));
            }
    
        }
    }
}
