/*
 * Routes audit and change events to property update rules and turns each rule's recording types
 * into table rows handed to PuRulesCache. The public Execute overloads build a PuRuleTriggerParams
 * and call Executor, which resolves the rule set, drops rules blocked by the entity monitoring
 * filter, and splits the rest by the "ChangeTrackThroughAudit" setting. General rules go to
 * PuRuleOrganizer.AddToQueue, and audit-tracked rules run at once through Execute(Params,
 * taskExecutorId). That Execute runs each rule and its associated rules through _Execute, which
 * builds one or more rows per recording type. It then sends them through the expansion helpers (UA
 * trend, UA combinations, row expand, column expand, aggregation combinations), all of which end
 * in PuRulesCache.AddToProcessedData. Shared static state includes the PuRulesCache dictionaries,
 * the AUDIT_TRACK_MAX counter and IGNORE_ENTITY_KEY.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public partial class PuRuleExecution
    {
        /// <summary>
        /// Reports whether a rule publishes only through its tracked rows. _Execute uses this to
        /// skip the standalone Publish step and instead publish from inside the ChangeTrack or
        /// History row loop.
        /// </summary>
        public static bool IsPublishWithChangedValue(PuRule puRule)
        {
            // Publish counts as "with changed value" only when paired with ChangeTrack or History.
            // For example, [ChangeTrack, Publish] gives true, while [Publish, Aggregation] or
            // [History] alone gives false.
            if (puRule.dataRecordingTypes.Contains(PURecordingTypes.ChangeTrack) && puRule.dataRecordingTypes.Contains(PURecordingTypes.Publish))
                return true;
            else if (puRule.dataRecordingTypes.Contains(PURecordingTypes.History) && puRule.dataRecordingTypes.Contains(PURecordingTypes.Publish))
                return true;

            return false;
        }

        /// <summary>
        /// Entry point for a single audit row object. Rules are resolved later by Executor through
        /// CanExecute, because no applicable rule ids are given here.
        /// </summary>
        public static void Execute(object auditRowObject, AuditDataSource auditDataSource, AuditDataModule auditDataModule, string auditDataSubModule, Type auditLogRecordType, string sourceDataModelIdentifier, int operationId=0, List<string> changedAttributes = null, List<PURecordingTypes> excludeRecordTypes = null, bool entityMonitoringAllowed = true)
        {
            // A global engine-off setting or a missing row stops all processing before any params
            // are built.
            if (AppConfig.ReadConfig<bool>(DATA_ANALYTICS_ENGINE_OFF) || auditRowObject == null)
                return;
            // EntityMonitoringAllowed travels on the params so that Executor and Execute can both
            // apply the same entity filter later.
            PuRuleTriggerParams Params = new PuRuleTriggerParams(auditRowObject, auditDataSource, auditDataModule, auditDataSubModule, auditLogRecordType, sourceDataModelIdentifier, operationId: operationId, changedAttributes: changedAttributes, excludeRecordTypes: excludeRecordTypes)
            {
                EntityMonitoringAllowed = entityMonitoringAllowed
            };
            Executor(Params);
        }

        /// <summary>
        /// Entry point for a caller that has already chosen the rule ids. Because ApplicableRules
        /// is non-empty, Executor takes the cache lookup branch and does not call CanExecute.
        /// </summary>
        public static void Execute(object auditRowObject, AuditDataSource auditDataSource, AuditDataModule auditDataModule, string auditDataSubModule, Type auditLogRecordType, string sourceDataModelIdentifier, List<int> applicablePuRules)
        {
            // Unlike the first overload, this one also needs a record type and at least one rule
            // id. An empty or null list returns without doing anything.
            if (AppConfig.ReadConfig<bool>(DATA_ANALYTICS_ENGINE_OFF) || auditRowObject == null || auditLogRecordType == null || applicablePuRules.IsNullOrEmpty())
                return;

            // ToHashSet removes duplicate ids, so [3, 3, 7] becomes {3, 7} and each rule runs at
            // most once for this trigger.
            PuRuleTriggerParams Params = new PuRuleTriggerParams(auditRowObject: auditRowObject, auditDataSource: auditDataSource, auditDataModule: auditDataModule,
                auditDataSubModule: auditDataSubModule, auditLogRecordType: auditLogRecordType, sourceDataModelIdentifier: sourceDataModelIdentifier, applicableRules: applicablePuRules.ToHashSet());
            Executor(Params);
        }

        /** Remove this execute method may cause some side effects */
        public static void Execute(AuditDataSource auditDataSource, AuditDataModule auditDataModule, Type persistentType, string sourceIdentifier, Dictionary<string, object> changedAttributes, Dictionary<string, object> primaryIdentifier)
        {
            // Accepted only for the AuditLog source and only when both the identifier map and the
            // changed attribute map hold entries. No row object is passed, so the values have to
            // come from these maps.
            if (AppConfig.ReadConfig<bool>(DATA_ANALYTICS_ENGINE_OFF) || auditDataSource != AuditDataSource.AuditLog || primaryIdentifier.IsNullOrEmpty() || changedAttributes.IsNullOrEmpty())
                return;

            // The changed attributes and primary identifier are passed as name/value maps. The
            // ChangeTrack path in _Execute reads Params.primaryIdentifiers and
            // changedAttributesWithValues when AuditRowObject is null.
            var Params = new PuRuleTriggerParams(auditDataSource: auditDataSource, auditDataModule: auditDataModule, auditRecordType: persistentType, sourceDataModelIdentifier: sourceIdentifier, changedAttributes: changedAttributes, primaryIdentifier: primaryIdentifier);
            Executor(Params);
        }

        /// <summary>
        /// A rule may run when the trigger allows entity monitoring, or when the rule itself
        /// bypasses the monitoring entity filter.
        /// </summary>
        private static bool CanRunUnderEntityFilter(PuRule puRule, PuRuleTriggerParams Params)
        {
            return Params.EntityMonitoringAllowed || puRule.BypassesMonitoringEntityFilter();
        }

        /// <summary>
        /// Keeps a parent rule in the candidate set when the parent or any cached associated rule
        /// may run. Execute later checks each rule on its own, so a blocked parent with an allowed
        /// associate still runs only the associate.
        /// </summary>
        private static bool GroupCanRunUnderEntityFilter(PuRule puRule, PuRuleTriggerParams Params)
        {
            if (CanRunUnderEntityFilter(puRule, Params))
                return true;

            // Associated ids missing from the cache are ignored here, rather than logged as they
            // are in Execute.
            return puRule.associatedPuRules != null
                && puRule.associatedPuRules.Any(associatedId => PuRulesCache.puRules.ContainsKey(associatedId) && CanRunUnderEntityFilter(PuRulesCache.puRules[associatedId], Params));
        }

        /// <summary>
        /// Resolves the rules for one trigger, records context, and dispatches: general rules are
        /// queued, and audit-tracked rules run at once. Params is changed in place
        /// (TaskContextInfo, trendEntityKey, ApplicableRules), and that same object is what gets
        /// queued.
        /// </summary>
        public static void Executor(PuRuleTriggerParams Params)
        {
            HashSet<PuRule> puRuleToProcess;

            // Pre-resolved ids come from the second Execute overload or from a caller that filled
            // ApplicableRules. Otherwise the rules are found by matching the trigger through
            // CanExecute.
            if (!Params.ApplicableRules.IsNullOrEmpty())
            {
                // Applicable PuRules are already resolved
                puRuleToProcess = new HashSet<PuRule>();
                foreach (var puRuleId in Params.ApplicableRules)
                {
                    // Ids missing from the cache are logged and skipped one by one. The remaining
                    // rules still run.
                    if (PuRulesCache.puRules.TryGetValue(puRuleId, out PuRule puRuleObj))
                    {
                        puRuleToProcess.Add(puRuleObj);
                    }
                    else
                    {
                        Log.PuruleError($"Pre-resolved PuRule {puRuleId} is not present in PuRulesCache. Skipping it.");
                    }
                }
                // When none of the pre-resolved ids are cached, nothing is queued and no sync
                // count is updated.
                if (puRuleToProcess.Count == 0)
                {
                    return;
                }
            }
            else
            {
                // A null result means no rule matched the trigger, and nothing further happens.
                puRuleToProcess = CanExecute(Params);
                if (puRuleToProcess == null)
                    return;
            }

            // Filter only the puRules that can run under entity filter.
            if (!Params.EntityMonitoringAllowed)
            {
                // Uses the group check so that parents stay in the set when only an associated
                // rule is allowed. An empty set after filtering ends the call.
                puRuleToProcess.RemoveWhere(puRule => !GroupCanRunUnderEntityFilter(puRule, Params));
                if (puRuleToProcess.Count == 0)
                {
                    return;
                }
            }
            // The current task id is stored on Params, so that ChangeTrack sync info and processed
            // data can be tied back to the task that raised the event.
            TaskInfo taskInfo = TaskContext.GetCurrent();
            string taskContextInfo = null;
            if (taskInfo != null)
            {
                taskContextInfo = taskInfo.id;
            }
            Params.TaskContextInfo = taskContextInfo;

            var dataAnalyticsContext = DataAnalyticsContext.GetCurrent();

            // Only contexts with a trend entity key and sync-level trending are cached, and each
            // is keyed by that entity key. A later context for the same key replaces the earlier
            // one.
            if (dataAnalyticsContext.trendEntityKey != null && dataAnalyticsContext.syncLevelTrend)
            {
                PuRulesCache.contextCache.AddOrUpdate(dataAnalyticsContext.trendEntityKey, dataAnalyticsContext, (key, val) => dataAnalyticsContext);
            }
            // This marks the trigger as queued for sync tracking. Execute's finally block calls
            // IncreaseProcessedCountForSync on the matching Params.
            PuRulesCache.UpdateQueueCountForSync(Params);

            var generalPuRules = new HashSet<int>();
            var AuditPuRules = new HashSet<int>();
            foreach (var puRule in puRuleToProcess)
            {
                // Only the presence of the "ChangeTrackThroughAudit" key decides the split; its
                // value is never read. Each rule ends up in exactly one of the two sets.
                if (puRule.otherSettings != null && puRule.otherSettings.ContainsKey("ChangeTrackThroughAudit"))
                    AuditPuRules.Add(puRule.id);
                else
                    generalPuRules.Add(puRule.id);
            }

            if (generalPuRules.Any())
            {
                // The trend entity key is copied onto Params only for the queued general path.
                // Execute compares it against IGNORE_ENTITY_KEY, and the row-building helpers pass
                // it on to the cache.
                if (!dataAnalyticsContext.trendEntityKey.IsNullOrEmpty())
                {
                    Params.trendEntityKey = dataAnalyticsContext.trendEntityKey;
                }
                // ApplicableRules is overwritten, so the queued Params carries only general rule
                // ids, whatever it held before.
                Params.ApplicableRules = generalPuRules;
                PuRuleOrganizer.AddToQueue(Params);
            }
            if (AuditPuRules.Any())
            {
                // Counts Executor calls that contained audit-tracked rules. This drives the
                // periodic InitializeCheckDump below.
                AUDIT_TRACK_MAX++;
                // When Params has already been queued, audit rules run on a copy. Assigning the
                // audit id set to the copy leaves the queued Params' ApplicableRules unchanged.
                if (generalPuRules.Any())
                {
                    var AuditPuRuleParams = new PuRuleTriggerParams();
                    Params.CopyPropertiesTo(AuditPuRuleParams);
                    AuditPuRuleParams.ApplicableRules = AuditPuRules;
                    // Runs inline on the calling thread with the default executor id 10, so no
                    // organizer bookkeeping entry is touched.
                    Execute(AuditPuRuleParams);
                }
                else
                {
                    // With no general rules, Params was never queued, so it can be reused directly
                    // for the audit rules.
                    Params.ApplicableRules = AuditPuRules;
                    Execute(Params);
                }
            }


            // Fires on every fifth audit-carrying call. For example, the counter goes 4 to 5, the
            // dump check starts, and the counter resets to 0, so the next trigger occurs after
            // five more such calls.
            if (AUDIT_TRACK_MAX == 5)
            {
                AUDIT_TRACK_MAX = 0;
                PuRuleOrganizer.InitializeCheckDump();
            }


        }

        /// <summary>
        /// Runs every rule id in Params.ApplicableRules, followed by each rule's associated rules.
        /// An executor id of 10 marks a direct call. Any other value indexes
        /// PuRuleOrganizer.processingPuRuleTriggerParams, whose rule set is shrunk as each rule
        /// finishes.
        /// </summary>
        public static void Execute(PuRuleTriggerParams Params, int taskExecutorId = 10)
        {
            try
            {
                // A trigger whose trend entity key is in the ignore set is dropped whole. Because
                // the return is inside try, the finally block still increments the processed
                // count.
                if (IGNORE_ENTITY_KEY.Count > 0)
                {
                    if (Params.trendEntityKey != null)
                    {
                        if (IGNORE_ENTITY_KEY.Contains(Params.trendEntityKey))
                        {
                            return;
                        }
                    }
                }
                // One status map is shared by reference across every rule and associated rule of
                // this trigger, so that PreparePuTableRow calls can see results recorded by
                // earlier rules in the same run.
                var subPuRuleStatus = new Dictionary<int, bool>();

                foreach (var puRuleId in Params.ApplicableRules)
                {
                    // The indexer throws for an id not in the cache. The outer catch then logs it
                    // and no later rules in this trigger run.
                    var puRule = PuRulesCache.puRules[puRuleId];

                    // Any overlap between the excluded types and the rule's recording types skips
                    // the whole rule, not just those types. For example, excluding [Publish] skips
                    // a rule recording [Aggregation, Publish].
                    if ((Params.excludeRecordTypes == null || !Params.excludeRecordTypes.Intersect(puRule.dataRecordingTypes).Any()) && CanRunUnderEntityFilter(puRule, Params))
                    {
                        _Execute(puRule, Params, ref subPuRuleStatus);
                    }

                    // Associated rules are processed whether or not their parent ran. Each one
                    // faces its own exclusion and entity filter checks, and an id listed twice
                    // runs twice.
                    if (puRule.associatedPuRules != null)
                    {
                        foreach (var associatedPuRuleId in puRule.associatedPuRules)
                        {
                            if (PuRulesCache.puRules.ContainsKey(associatedPuRuleId))
                            {
                                var associatedPuRule = PuRulesCache.puRules[associatedPuRuleId];

                                if ((Params.excludeRecordTypes == null || !Params.excludeRecordTypes.Intersect(associatedPuRule.dataRecordingTypes).Any()) &&
                                    CanRunUnderEntityFilter(associatedPuRule, Params))
                                {
                                    Log.PuruleInfo($"Executing Associated PuRule {associatedPuRule.id}");
                                    _Execute(associatedPuRule, Params, ref subPuRuleStatus);
                                }
                            }
                            else
                            {
                                Log.PuruleError($"Associated PuRule entry does not have PuRules defined.");
                            }
                        }
                    }
                    // Removing the finished id from the organizer's entry lets that entry reflect
                    // the rules still pending while this loop goes on.
                    if (taskExecutorId != 10)
                        PuRuleOrganizer.processingPuRuleTriggerParams[taskExecutorId].ApplicableRules.Remove(puRule.id);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                // Runs on success, on exception and on the ignored-key return, so each Execute
                // call adds to the processed count exactly once.
                PuRulesCache.IncreaseProcessedCountForSync(Params);
            }
        }


        /// <summary>
        /// Builds and records rows for one rule, one recording type at a time. originalPuRule is
        /// passed through to PreparePuTableRow unchanged. Any exception aborts the remaining
        /// recording types of this rule only; the caller's loop continues.
        /// </summary>
        public static void _Execute(PuRule puRule, PuRuleTriggerParams Params, ref Dictionary<int, bool> subPuRuleStatus, PuRule originalPuRule = null)
        {
            try
            {
                foreach (var recordingType in puRule.dataRecordingTypes)
                {
                    Log.PuruleInfo($"Process PuRule:{puRule.id}, table Name: {puRule.destinationTableNameManual}");
                    // Advanced audit types are handled entirely by DroidAuditDataProcess, with no
                    // table row built here.
                    if (recordingType == PURecordingTypes.AdvanceDroidAudit)
                    {
                        DroidAuditDataProcess.Process(Params, puRule, false, "");
                        continue;
                    }

                    // Publish combined with ChangeTrack or History is skipped here. It is instead
                    // handled per row inside the tracked-column loop below.
                    if (recordingType == PURecordingTypes.Publish && IsPublishWithChangedValue(puRule))
                    {
                        continue;
                    }

                    if (recordingType == PURecordingTypes.Publish)
                    {
                        // A standalone publish notifies with an empty attribute name and no table
                        // row.
                        PublishPuRule.Notify(puRule, new NotificationData(Params.AuditRowObject, Params.AuditLogRecordType, attributeName: ""), null);
                    }
                    else
                    {
                        // A missing table config is only logged. The indexer on the next line then
                        // throws, and the method's catch ends this rule's processing.
                        if (PuRulesCache.puRuleTableConfigs.NotContainsKey(puRule.puRuleTableName))
                        {
                            Log.Error($"PuRuleTableConfig not available for this PuRule {puRule.id}");
                        }
                        var tableConfig = PuRulesCache.puRuleTableConfigs[puRule.puRuleTableName];
                        bool columnExpand = tableConfig.columnExpand;
                        bool rowExpand = tableConfig.rowExpand;
                        string tableName = puRule.puRuleTableName;
                        List<PrimaryKeyCombinationTableConfig> rowExpandAggregationCombination = null;
                        List<PeriodType> uaTrendUnits = new List<PeriodType>();
                        // Unique aggregation writes to a separate details table named in the table
                        // config, and it can fan out by trend units. Other types use the rule's
                        // own table and an empty unit list.
                        if (recordingType == PURecordingTypes.UniqueAggregation)
                        {
                            tableName = tableConfig.GetOtherSettings<string>("UniqueAggregationDetailsTableName");
                            uaTrendUnits = tableConfig.GetOtherSettings<List<PeriodType>>("UATrendUnits");
                        }
                        if (recordingType == PURecordingTypes.Aggregation)
                        {
                            // Only Aggregation carries the combination list. For every other type
                            // it stays null, so the later combination steps are skipped.
                            rowExpandAggregationCombination = tableConfig.primaryKeyCombinationsTableConfig;
                        }

                        // A null type means the persistent model for the target table could not be
                        // resolved. That recording type is skipped, but the rule's other types
                        // still run.
                        Type puTableType = ReportConfigCache.GetPersistentModelType(tableName, true);

                        if (puTableType == null)
                        {
                            Log.PuruleError($"There is error in table creation for PuRuleId:{puRule.id} details :{puRule.ToJsonString()}");
                            continue;
                        }

                        var trackedColumns = new List<string>();
                        Type snapshotType = null;
                        // ChangeTrack produces one row per tracked attribute that actually
                        // changed. With no changed attributes the list stays empty, so the loop
                        // below never runs and no change track object is created.
                        if (recordingType == PURecordingTypes.ChangeTrack)
                        {
                            ChangeManagement.ChangeManagementService.ChangeTrackSyncInfo.AddSyncInfo(Params.TaskContextInfo);
                            snapshotType = SnapshotConfig.GetSnapshotType(puTableType.FullName, SnapshotTable.ObjectSummary, true);
                            if (!Params.ChangedAttributes.IsNullOrEmpty() && Params.ChangedAttributes.Count > 0)
                            {
                                // The intersection keeps only attributes that both changed in this
                                // event and are configured as tracked for the module and record
                                // type.
                                trackedColumns = IntersectModifiedAndTrackedAttributes(SnapshotConfig.GetTrackedAttributes(Params.AuditDataModule.ToString(), Params.AuditLogRecordType.FullName), Params.ChangedAttributes);
                            }
                        }
                        else
                        {
                            // Non-ChangeTrack types use a single empty attribute name, so the loop
                            // runs exactly once.
                            trackedColumns.Add(string.Empty);
                        }

                        // Maps primary key names to property descriptors for the target table.
                        // GetIdentifiersValue uses it to compose the row's identifier string.
                        var primaryKeysReference = GetPrimaryKeysReference(tableName, puTableType);

                        var channelledPrimaryIdentifiers = new Dictionary<string, object>();

                        bool isChangeTrackInserted = false;

                        // The identifiers channelled from the trigger are used only when building
                        // ChangeTrack rows. Every other type gets an empty map.
                        if (recordingType == PURecordingTypes.ChangeTrack && !Params.primaryIdentifiers.IsNullOrEmpty())
                        {
                            channelledPrimaryIdentifiers = Params.primaryIdentifiers;
                        }
                        ChangeTrackObject changeTrackObject = null;
                        for (int trackedFilesCounter = 0; trackedFilesCounter < trackedColumns.Count; trackedFilesCounter++)
                        {
                            var sw = Stopwatch.StartNew();
                            string identifierValue = "";
                            PropertyInfo propertyInfo = null;

                            string trackedAttributeName = trackedColumns[trackedFilesCounter];
                            object puTableRow;
                            if (recordingType == PURecordingTypes.ChangeTrack)
                            {
                                // Without a row object, the attribute's value is looked up by name
                                // in changedAttributesWithValues. A tracked name missing from that
                                // map makes the indexer throw, which aborts the rule.
                                if (Params.AuditRowObject == null)
                                {
                                    puTableRow = PreparePuTableRowForChangeTrack(puTableType, Params.AuditLogRecordType, null, puRule, recordingType, channelledPrimaryIdentifiers, trackedAttributeName,
                                       Params.changedAttributesWithValues[trackedAttributeName], snapshotType);
                                }
                                else
                                {
                                    puTableRow = PreparePuTableRowForChangeTrack(puTableType, Params.AuditLogRecordType, Params.AuditRowObject, puRule, recordingType, channelledPrimaryIdentifiers, trackedAttributeName,
                                       snapshotType);
                                }
                            }
                            else
                                puTableRow = PreparePuTableRow(puTableType, Params.AuditLogRecordType, Params.AuditRowObject, puRule, recordingType, ref subPuRuleStatus, out propertyInfo, trackedAttributeName, originalPuRule);

                            // A null row means nothing should be recorded for this attribute or
                            // type, and the loop moves on.
                            if (puTableRow == null)
                                continue;


                            identifierValue = GetIdentifiersValue(primaryKeysReference, puTableRow);

                            if (recordingType == PURecordingTypes.ChangeTrack)
                            {
                                try
                                {
                                    // Only ChangeTrack identifiers are lowercased, so keys
                                    // differing only by case map to the same entry.
                                    identifierValue = identifierValue.ToLower();
                                    // A single change track object is created from the first row
                                    // and reused for every tracked attribute of this recording
                                    // type.
                                    if (changeTrackObject == null)
                                        changeTrackObject = new ChangeTrackObject(puRule.destinationTableName, puTableRow, false);
                                    if (Params.AuditRowObject != null)
                                    {
                                        // With a row object, the object table is updated once per
                                        // recording type from the audit row, however many
                                        // attributes were tracked. Without one, each built row
                                        // updates it.
                                        if (!isChangeTrackInserted)
                                        {
                                            changeTrackObject.UpdateObjectTable(Params.AuditRowObject, false, null);
                                            isChangeTrackInserted = true;
                                        }
                                    }
                                    else
                                    {
                                        changeTrackObject.UpdateObjectTable(puTableRow, true, null);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Failures in object table updates are logged and do not stop
                                    // the row from being recorded below.
                                    Log.Exception(e);
                                }
                            }


                            if (!String.IsNullOrEmpty(identifierValue))
                            {
                                // A non-empty advanced audit entry also sends the row's identifier
                                // to DroidAuditDataProcess, alongside the normal recording.
                                if (!String.IsNullOrEmpty(puRule.advancedAuditDataEntry))
                                {
                                    DroidAuditDataProcess.Process(Params, puRule, true, identifierValue);
                                }

                                if (IsPublishWithChangedValue(puRule))
                                {
                                    // For ChangeTrack, a notification with the row is sent only
                                    // when a callback is configured for the first source data
                                    // model identifier and this attribute. The row is recorded
                                    // either way.
                                    if (PURecordingTypes.ChangeTrack == recordingType)
                                    {
                                        if (SnapshotConfig.IsCallbackAsked(puRule.sourceDataModelIdentifier[0], trackedAttributeName))
                                        {
                                            var snapShotPropertyInfo = PropertyDescriptorCollectionCache.Get(puTableType).Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, true);
                                            var currentSnapshotTime = snapShotPropertyInfo.GetValue(puTableRow);
                                            // The unique id combines the identifier with the row's
                                            // snapshot time. It is only logged, and is not passed
                                            // to Notify.
                                            string uniqueId = $"{identifierValue}-{currentSnapshotTime}";
                                            Log.PuruleDev("UniqueIdentifier:" + uniqueId);
                                            PublishPuRule.Notify(puRule, new NotificationData(Params.AuditRowObject, Params.AuditLogRecordType, trackedAttributeName), puTableRow);
                                        }
                                    }
                                    var contextInfo = Params.TaskContextInfo;
                                    PuRulesCache.AddToProcessedData(puTableRow, puRule, recordingType, identifierValue, tableName, taskContextInfo: contextInfo);
                                }
                                else
                                {
                                    // Split-value handling takes precedence over every other
                                    // branch, including the UA trend and aggregation branches.
                                    if (propertyInfo != null)
                                    {
                                        PrepareSplitValuesPuTableRows(puTableRow, puRule, tableConfig, propertyInfo, recordingType, Params, primaryKeysReference, puTableType, rowExpandAggregationCombination, uaTrendUnits, tableName);
                                    }
                                    else if (recordingType == PURecordingTypes.UniqueAggregation && uaTrendUnits?.Count > 0)
                                    {
                                        if (uaTrendUnits?.Count > 0)
                                            PrepareUATrendData(puRule, tableConfig, puTableRow, puTableType, uaTrendUnits, primaryKeysReference, tableName);
                                    }
                                    else if (recordingType == PURecordingTypes.Aggregation && propertyInfo == null)
                                    {
                                        if (rowExpandAggregationCombination?.Count > 0)
                                        {
                                            // Combination rows are prepared in addition to the
                                            // base row, which is then recorded on the next line.
                                            AggregationCombinations.PrepareAggregationCombinationsData(puRule, puTableType, new List<object>() { puTableRow }, rowExpandAggregationCombination);
                                        }
                                        PuRulesCache.AddToProcessedData(puTableRow, puRule, recordingType, identifierValue, tableName);
                                    }
                                    else if (columnExpand)
                                    {
                                        // Column expansion hands the row to
                                        // PreparePuTableRowsForStatsColumns. Unlike the row expand
                                        // branch, it makes no separate AddToProcessedData call for
                                        // the base row here.
                                        PreparePuTableRowsForStatsColumns(new List<object>() { puTableRow }, puRule, tableConfig, recordingType, puTableType, primaryKeysReference, rowExpandAggregationCombination, Params.trendEntityKey);
                                    }
                                    else if (rowExpand)
                                    {
                                        // Row expansion records one copy per row-expand
                                        // combination, and then records the original row as well.
                                        PreparePuTableRowsForRowExpand(new List<object>() { puTableRow }, puRule, tableConfig, recordingType, puTableType, primaryKeysReference, Params.trendEntityKey);
                                        PuRulesCache.AddToProcessedData(puTableRow, puRule, recordingType, identifierValue, tableName, Params.trendEntityKey);
                                    }
                                    else
                                    {
                                        PuRulesCache.AddToProcessedData(puTableRow, puRule, recordingType, identifierValue, tableName, Params.trendEntityKey);
                                    }
                                    // UA combinations run after whichever branch above handled the
                                    // row. This includes the trend branch, so a UA rule can yield
                                    // both trend copies and combination copies.
                                    if (PURecordingTypes.UniqueAggregation == recordingType)
                                    {
                                        var uaCombinations = tableConfig.GetOtherSettings<JArray>("UACombinations");
                                        if (uaCombinations?.Count > 0)
                                        {
                                            PrepareUACombinations(uaCombinations, uaTrendUnits, puTableRow, puRule, tableConfig, recordingType, puTableType, primaryKeysReference, tableName, Params.trendEntityKey);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Log.PuruleError("This puTableRow will not be inserted as its identifiers is empty. (SourceDataModelIdentifier and SourceAttributeName entry is missing");
                            }

                            sw.Stop();
                        }


                        // The change track object's data is inserted once after all tracked
                        // attributes, rather than once per row.
                        if (recordingType == PURecordingTypes.ChangeTrack)
                        {
                            changeTrackObject?.InsertCurrentData();
                        }
                    }


                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.PuruleError($"PuRule Execution failed for PuRule id {puRule.id}. {e.ToJsonString()}");
            }
        }

        /// <summary>
        /// Fans a unique aggregation row out into one copy per trend period. Each copy's date is
        /// moved to the start of its period, and its identifier is recomputed. For example, a row
        /// stamped mid-afternoon with units Day and Month yields two copies: one at the start of
        /// that day and one at the start of that month.
        /// </summary>
        public static void PrepareUATrendData(PuRule puRule, PuRuleTableConfig tableConfig, object puTableRow, Type puTableType, List<PeriodType> UATrendPeriods, Dictionary<string, PropertyDescriptor> primaryKeyRefference
            , string UATableName)
        {
            try
            {
                string uaTrendColumn = tableConfig.GetOtherSettings<string>("UATrendDateColumn");
                // The unit column is optional. If the table has no such property, copies differ
                // only by their adjusted date.
                var UAUnitProp = puTableType.GetProperty(UniqueAggregationPuRule.UA_UNIT);
                // With no date column configured, nothing is recorded, not even the original row.
                if (!uaTrendColumn.IsNullOrEmpty())
                {
                    var datePropertyInfo = puTableType.GetProperty(uaTrendColumn);
                    if (datePropertyInfo != null)
                    {
                        // The cast requires a non-null DateTime value. Otherwise it throws, and
                        // the catch below logs the failure for the whole call.
                        DateTime date = (DateTime)datePropertyInfo.GetValue(puTableRow);
                        // An unset date produces no trend copies at all.
                        if (date != default(DateTime))
                            foreach (var unit in UATrendPeriods)
                            {
                                // A deep copy is taken for each unit, so changing the date and
                                // unit on one copy does not affect the source row or the other
                                // copies.
                                var uaTrendData = puTableRow.DeepCopy();
                                var uaDate = DateTimeExtension.GetStartingOrEndingTimeOfPeriodType(DateTimeExtension.TimeType.StartingTime, date, unit);
                                datePropertyInfo.SetValue(uaTrendData, uaDate);
                                if (UAUnitProp != null)
                                {
                                    UAUnitProp.SetValue(uaTrendData, (int)unit);
                                }
                                var uniqueIdentifierVal = GetIdentifiersValue(primaryKeyRefference, uaTrendData);
                                PuRulesCache.AddToProcessedData(uaTrendData, puRule, PURecordingTypes.UniqueAggregation, uniqueIdentifierVal, UATableName);
                            }
                    }
                    else
                    {
                        Log.PuruleError("UATrendDateColumn not present in the PuRule Table  -" + uaTrendColumn + "--" + puRule.puRuleTableName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError($"UATrend Data Preparation failed for PuRule Id {puRule.id} Due to {e.ToJsonString()}");
            }
        }

        /// <summary>
        /// Each UACombinations entry names a scope and the primary fields that stay unique. Every
        /// other primary key is reset on a copy of the row, so rows differing only in those fields
        /// collapse onto one identifier. For example, keys {Region, Product} with unique [Region]
        /// and scope "ByRegion" clear Product and set the scope column to "ByRegion".
        /// </summary>
        public static void PrepareUACombinations(JArray UACombinations, List<PeriodType> UATrendUnits, object puTableRow, PuRule puRule, PuRuleTableConfig tableConfig, PURecordingTypes puRuleDataRecordingType, Type puTableType,
            Dictionary<string, PropertyDescriptor> primaryKeyRefference, string uaTableName, string trendEntityKey = null)
        {
            try
            {
                // The foreach cast expects every array element to be a JObject. Any other element
                // throws, and the catch ends processing of the remaining combinations.
                foreach (JObject uaCombination in UACombinations)
                {
                    string scope = uaCombination.GetValue(UniqueAggregationPuRule.UA_SCOPE_KEY)?.ToString();
                    List<string> uniqueFields = uaCombination.GetValue(UniqueAggregationPuRule.UA_PRIMARY)?.ToObject<List<string>>();
                    var uaPuTableRow = puTableRow.DeepCopy();
                    var scopePropInfo = puTableType.GetProperty(UniqueAggregationPuRule.UA_SCOPE_KEY);
                    // An entry missing its scope or field list, or a table without a scope column,
                    // is logged and skipped. The other entries still run.
                    if (uniqueFields != null && scope != null && scopePropInfo != null)
                    {
                        foreach (var prop in primaryKeyRefference)
                        {
                            if (!uniqueFields.Contains(prop.Key))
                            {
                                var defaultValue = prop.Value.PropertyType.GetDefaultValue();
                                // When the type's default comes back null, an empty string is
                                // written instead.
                                if (defaultValue == null)
                                    defaultValue = string.Empty;
                                prop.Value.SetValue(uaPuTableRow, defaultValue);
                            }
                        }

                        scopePropInfo.SetValue(uaPuTableRow, scope);

                        string uniqueIdentifierVal = GetIdentifiersValue(primaryKeyRefference, uaPuTableRow);

                        // With trend units, the reduced copy fans out per period through
                        // PrepareUATrendData, which recomputes the identifiers. The identifier
                        // computed above is used only in the else branch.
                        if (UATrendUnits?.Count > 0)
                        {
                            PrepareUATrendData(puRule, tableConfig, uaPuTableRow, puTableType, UATrendUnits, primaryKeyRefference, uaTableName);
                        }
                        else
                        {
                            PuRulesCache.AddToProcessedData(uaPuTableRow, puRule, puRuleDataRecordingType, uniqueIdentifierVal, uaTableName, trendEntityKey);
                        }
                    }
                    else
                    {
                        Log.PuruleError($"UniqueAggregation config error for puRule Id : {puRule.id}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError($"Prepare PuTableRows for UA combinations has been failed for PuRule id {puRule.id} {e.ToJsonString()}");
            }
        }

        /// <summary>
        /// Copies each row once per combination flagged for row expansion. In each copy, primary
        /// keys not in that combination are reset, and the scope column is stamped with
        /// "{table}-{combination}". For example, table "Sales" with combination "ByRegion" gives
        /// the scope "Sales-ByRegion".
        /// </summary>
        public static void PreparePuTableRowsForRowExpand(List<object> puTableRows, PuRule puRule, PuRuleTableConfig tableConfig, PURecordingTypes puRuleDataRecordingType, Type puTableType,
            Dictionary<string, PropertyDescriptor> primaryKeyRefference, string trendEnityKey = null)
        {
            try
            {
                var aggregationCombination = tableConfig.primaryKeyCombinationsTableConfig;
                // Only combinations flagged rowExpand are kept, keyed by table name. A repeated
                // table name makes ToDictionary throw, which the catch logs.
                var rowExpandAggregationCombination = aggregationCombination != null ? aggregationCombination.Where(item => item.rowExpand).ToDictionary(item => item.tableName, item => item.primaryAttributes) : null;
                // Identifiers are tracked across all input rows, so two rows that reduce to the
                // same combination key are recorded only once per call.
                var alreadyProcessedData = new List<string>();
                foreach (var puTableRow in puTableRows)
                {
                    if (rowExpandAggregationCombination != null && rowExpandAggregationCombination.Count > 0)
                    {
                        string trendDateColumn = null;
                        if (puRuleDataRecordingType == PURecordingTypes.Trend)
                        {
                            // For Trend rules, the first periodic column's date column is found,
                            // so that the trend date is never cleared when other keys are reset.
                            trendDateColumn = PuRulesCache.trendPeriodicColumnDetailsCache?[puRule.puRuleTableName]?[0]?.dateColumn;
                        }
                        foreach (var prop in rowExpandAggregationCombination)
                        {
                            var aggPuTableRow = puTableRow.DeepCopy();
                            foreach (var puPoperty in primaryKeyRefference)
                            {
                                // Skipping the trend date keeps each expanded trend row in its own
                                // period rather than merging all periods.
                                if (puRuleDataRecordingType == PURecordingTypes.Trend && trendDateColumn.Equals(puPoperty.Key))
                                {
                                    continue;
                                }
                                if (!prop.Value.Contains(puPoperty.Key))
                                {
                                    var defaultValue = puPoperty.Value.PropertyType.GetDefaultValue();
                                    if (defaultValue == null)
                                        defaultValue = String.Empty;
                                    puPoperty.Value.SetValue(aggPuTableRow, defaultValue);
                                }
                            }
                            var scopePropInfo = puTableType.GetProperty(PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME);
                            scopePropInfo.SetValue(aggPuTableRow, $"{puRule.puRuleTableName}-{prop.Key}");
                            string identifierValue = GetIdentifiersValue(primaryKeyRefference, aggPuTableRow);
                            // A copy whose identifier has already been seen in this call is
                            // dropped before it reaches the cache.
                            if (alreadyProcessedData.Contains(identifierValue))
                            {
                                continue;
                            }
                            else
                            {
                                alreadyProcessedData.Add(identifierValue);
                            }
                            // Expanded rows are recorded under the rule's own table name, and the
                            // trend entity key is passed through so each row keeps the same entity
                            // context as its source.
                            PuRulesCache.AddToProcessedData(aggPuTableRow, puRule, puRuleDataRecordingType, identifierValue, puRule.puRuleTableName, trendEnityKey);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure aborts the remaining expansions for this rule. The caller still
                // records the original row afterwards.
                Log.PuruleError($"Row Expand feature failed for puRule {puRule.id}.{e.ToJsonString()}");
            }
        }

    }
}
