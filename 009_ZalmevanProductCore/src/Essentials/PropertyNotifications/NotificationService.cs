/*
 * Finds report objects whose watched attribute values meet the triggers of stored notification
 * rules, records each hit as a NotificationInfo row with a status, and hands finished batches to a
 * callback method that each rule names by class and method. Work enters by two routes. The first
 * is a daily run that queries each active rule's report for date windows
 * (DailyDateTimeNotificationCheck to ExecuteNotificationRule). The second is a change-tracking
 * callback, registered by TrackAttribute, that re-checks one changed object
 * (GeneratePossibleNotifications to CheckReportObjectForNotification). Both routes end in
 * RegisterNotification, which decides whether a notification is new, reinitiated or left alone,
 * and schedules followups. Triggers are grouped by notification type and then by comparison
 * operator, and are walked in a fixed preference order in which a matching group can stop the
 * groups after it. The static eventProcessingCache and the SnapshotConfig maps are shared by every
 * caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Newtonsoft.Json.Linq;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    public partial class NotificationService : IPeriodicTask
    {
        /// <summary>
        /// Task id that DailyDateTimeNotificationCheck passes to TaskInfo.Get; the lastSucccessTime
        /// of that task decides whether the daily check has already run today.
        /// </summary>
        public static int MORNING_JOB_TASK_ID = 1;
        public static long NOTIFICATION_RULE_START_INDEX = 1000L;
        public static long NOTIFICATION_EVENT_START_INDEX = 1000L;
        public static long NOTIFICATION_TRIGGER_START_INDEX = 1000L;
        /// <summary>
        /// Static and shared by every caller: an event id maps to true while
        /// NotificationServiceWrapper is running work for that event, and back to false once the
        /// work returns.
        /// </summary>
        public static Dictionary<long, bool> eventProcessingCache = new Dictionary<long, bool>();
        /// <summary>
        /// Handle to the generic GetRawObjectsOfType. The report's entity type is known only at
        /// runtime from ReportConfig.classType, so callers close it with MakeGenericMethod and call
        /// Invoke with a null target, because the method is static.
        /// </summary>
        public static readonly MethodInfo getRawObjectsOfTypeMethodInfo = typeof(NotificationService).GetMethod("GetRawObjectsOfType");
        /// <summary>
        /// Cache keys for two HashSet&lt;int&gt; of report ids. GetIsNotificationEnabledReport
        /// reads them to force a report on or off before the schedule-type rule is applied.
        /// </summary>
        public static string NOTIFICATION_MANUAL_ALLOWED_REPORTS = "notificationAllowedReports";
        public static string NOTIFICATION_MANUAL_NOT_ALLOWED_REPORTS = "notificationNotAllowedReports";

        /// <summary>
        /// No condition is checked before starting, so every task id and every set of task data is
        /// allowed to start.
        /// </summary>
        public TaskResult CanStart(int taskId, Dictionary<string, dynamic> taskData)
        {
            return TaskResult.Success;
        }

        /// <summary>
        /// Builds the access rule that the task framework calls with a task id and a user id. It
        /// works out to this: user 0 may access every task; any other user may access only negative
        /// task ids, and only those whose TaskInfo records that same user in executedBy; every
        /// other case, and any exception, denies access.
        /// </summary>
        public Func<int, long, bool> RegisterAccessChecker()
        {
            return new Func<int, long, bool>((taskId, userId) =>
            {
                try
                {
                    if (userId == 0)
                        return true;
                    if (taskId < 0)
                    {
                        // Checking access from user id here. user can only get access of its own tasks.
                        return TaskInfo.Get<NotificationService>(taskId)?.executedBy == userId;
                    }
                    // Reached only with a non-zero user, so this comparison is false: non-negative
                    // task ids, such as MORNING_JOB_TASK_ID, are open only to user 0.
                    return userId == 0;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Every task id gets DateTime.MinValue, so no next run time is computed here; the daily
        /// check gates itself on the date of its last success.
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return new Func<int, DateTime>(taskId =>
            {
                return DateTime.MinValue;
            });
        }

        /// <summary>
        /// Left empty; the daily check drives its own TaskInfo lifecycle (PrepareNew, Queue, Start,
        /// Finish) inside DailyDateTimeNotificationCheck.
        /// </summary>
        public void Start(int key, Dictionary<string, dynamic> taskData)
        {
        }

        /// <summary>
        /// Maps the persistent model that notifications use to the persistent model whose changes
        /// are tracked. With a single mapped candidate, that candidate is returned without looking
        /// at the attribute. With several, the first whose model type has a public property named
        /// attributeName wins. An unmapped name, or no candidate holding the attribute, returns the
        /// input unchanged. Example: "A" mapped to ["B","C"] with attribute "amount" only on C
        /// returns "C".
        /// </summary>
        public static string GetTrackingPersistentForNotifPersistent(string notifPersistent, string attributeName)
        {
            if (SnapshotConfig.trackedPersistentByNotificationMap.ContainsKey(notifPersistent))
            {
                if (SnapshotConfig.trackedPersistentByNotificationMap[notifPersistent].Count == 1)
                    return SnapshotConfig.trackedPersistentByNotificationMap[notifPersistent][0];
                foreach (var persistent in SnapshotConfig.trackedPersistentByNotificationMap[notifPersistent])
                {
                    if (ReportConfigCache.GetPersistentModelTypeForFullName(persistent).GetProperty(attributeName) != null)
                        return persistent;
                }
            }

            return notifPersistent;
        }

        /// <summary>
        /// Reverse of the map above: an unmapped tracked persistent is its own notification
        /// persistent. With shortName set, the bare Type.Name of the resolved model type is
        /// returned instead of the full name.
        /// </summary>
        public static string GetNotifPersistentForTrackingPersistent(string persistent, bool shortName = false)
        {
            var notifPersistentName = SnapshotConfig.notificationPersistentByTrackedMap.ContainsKey(persistent)
                ? SnapshotConfig.notificationPersistentByTrackedMap[persistent]
                : persistent;

            return shortName ? ReportConfigCache.GetPersistentModelTypeForFullName(notifPersistentName).Name : notifPersistentName;
        }

        /// <summary>
        /// Registers a change callback for every attribute named by every event of every stored
        /// rule. No isActive filter is applied, so inactive rules register too; repeated runs add
        /// nothing new because TrackAttribute checks for an existing callback first.
        /// </summary>
        public static void LoadEventAttributesToTrack()
        {
            var notificationRules = DBService.FetchDatabaseItems<NotificationRule>();

            foreach (var rule in notificationRules)
            {
                foreach (var notifEvent in rule.notificationEvents)
                {
                    TrackAttribute(rule.reportId, notifEvent.Value.attributeName);
                }
            }
        }

        /// <summary>
        /// Resolves the report's persistent model to its CLR type and tracks it by full name; a
        /// report whose model type cannot be resolved is skipped without logging.
        /// </summary>
        public static void TrackAttribute(int reportId,string attributeName)
        {
            var persistentModel = ReportConfigCache.GetPersistentModel(reportId);
            var persistentType = ReportConfigCache.GetPersistentModelType(persistentModel);
            if (persistentType != null)
            {
                TrackAttribute(persistentType.FullName, attributeName);
            }
        }

        /// <summary>
        /// A callback is added only when the tracking persistent is known to the change-tracking
        /// module map and SnapshotConfig reports the attribute as tracked. An untracked attribute
        /// on a tracked persistent is skipped with no log, while an unknown persistent is logged as
        /// an error. The callback is stored as this class's full name plus the method name
        /// GeneratePossibleNotifications, so renaming that method or its parameters changes what
        /// the stored callback points to.
        /// </summary>
        public static void TrackAttribute(string persistentModel, string attributeName)
        {
            try
            {
                var trackingPersistent = GetTrackingPersistentForNotifPersistent(persistentModel, attributeName);
                if (trackingPersistent != null)
                {
                    if (ChangeTrackPersistent.persistentToAuditDataModule.ContainsKey(trackingPersistent))
                    {
                        if (SnapshotConfig.CheckAttributeTracked(trackingPersistent, attributeName))
                        {
                            // The IsCallbackAsked check keeps the registration idempotent:
                            // LoadEventAttributesToTrack and rule edits can call this for the same
                            // pair many times without adding the same callback twice.
                            if (!ChangeManagementService.ChangeManagementCallbackService.IsCallbackAsked(trackingPersistent, attributeName, typeof(NotificationService).FullName, nameof(GeneratePossibleNotifications)))
                            {
                                ChangeManagementService.ChangeManagementCallbackService.AddChangeManagementCallbackService(trackingPersistent, attributeName, typeof(NotificationService).FullName, nameof(GeneratePossibleNotifications));
                            }
                        }
                    }
                    else
                    {
                        Log.Error("Following persistent model is not tracked by change Management - " + persistentModel);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, "Unable to track attribute- " + attributeName + " of " + persistentModel);
            }
        }

        /// <summary>
        /// Runs the date-based check for all active rules at most once per calendar day. Passing
        /// isForced runs it again on a day that already succeeded. The outer catch covers failures
        /// before the task is prepared, such as the TaskInfo lookup; the inner catch marks the
        /// prepared task as failed.
        /// </summary>
        public static void DailyDateTimeNotificationCheck(bool isForced = false)
        {
            try
            {
                var userId = AppAuthenticator.GetLoggedInUserId();
                var taskInfo = TaskInfo.Get<NotificationService>(MORNING_JOB_TASK_ID);

                // Compares the date of the last success with DateTime.Today, which is local time.
                // Example: last success yesterday at 23:00 makes isSameDay false, so a run starts.
                var isSameDay = taskInfo.lastSucccessTime.Date == DateTime.Today;

                if (!isSameDay || isForced)
                {
                    // PrepareNew returns the TaskInfo that is used from here on; the context is
                    // set before Queue and Start so that the per-rule work and its progress are
                    // reported against this run.
                    taskInfo = taskInfo.PrepareNew(userId, $"DailyDateNotificationCheck", 0);
                    using (TaskContext.SetTaskContext(taskInfo))
                    {
                        try
                        {
                            taskInfo.Queue(userId, true);
                            taskInfo.Start();
                            // Only rules with isActive true are loaded; each goes through
                            // ExecuteNotificationRule with both flags false, so only DateTime
                            // attributes are checked and results are written to the database.
                            var notificationRules = DBService.FetchDatabaseItems<NotificationRule>(Restrictions.Eq(nameof(NotificationRule.isActive), true));
                            Log.Preview($"Running daily DateTime notification check with {notificationRules.Count()} templates");
                            foreach (var notificationRule in notificationRules)
                            {
                                // ExecuteNotificationRule catches its own exceptions and returns
                                // null, so a failing rule neither stops the remaining rules nor
                                // turns the task result into a failure.
                                ExecuteNotificationRule(notificationRule);
                            }
                            taskInfo.Finish(new TaskResult(true, taskInfo.progressInfo, null));
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, "Daily notification Check failed to execute..");
                            taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, null));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to run DailyNotificationCheck for date time notifications");
            }
        }

        /// <summary>
        /// Finds the attribute-summary snapshot row that belongs to one attribute-history row. The
        /// history row's value for each primary property, plus its snapshot time taken from
        /// snapshotColumnName, must all match. The dictionary must hold every one of those keys.
        /// The first match is returned, or null when nothing matches.
        /// </summary>
        public static object GetSnapshotObjetcMetaInfoByTime(string trackingPersistent, List<PropertyInfo> primaryProperties, string snapshotColumnName, Dictionary<string, dynamic> attributeHistoryObj)
        {
            var snapshotType = SnapshotConfig.GetSnapshotType(trackingPersistent, SnapshotTable.AttributeSummary);
            // Using summary table to get correct versionId.
            // Get Snapshot Object
            var conjunction = new Conjunction();
            foreach (var property in primaryProperties)
            {
                conjunction.Add(Restrictions.Eq(property.Name, attributeHistoryObj[property.Name]));
            }
            conjunction.Add(Restrictions.Eq(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, attributeHistoryObj[snapshotColumnName]));
            return DBService.FetchDatabaseItemsForType(snapshotType, conjunction).ToList().ElementAtOrDefault(0);
        }

        /// <summary>
        /// Returns the public instance properties of the snapshot table type whose names match its
        /// primary-key reference columns, compared case-insensitively. Column names with no
        /// matching property are left out. Null means the table type could not be resolved, which
        /// callers treat differently from an empty list.
        /// </summary>
        public static List<PropertyInfo> GetIdPropertyInfosForSnapshotTable(string tableName)
        {
            List<PropertyInfo> propertyInfos = null;
            var targetType = ReportConfigCache.GetPersistentModelType(tableName);
            if (targetType != null)
            {
                var refColumnNameValues = PuRuleExecution.GetPrimaryKeysReference(tableName, targetType);

                propertyInfos = new List<PropertyInfo>();
                foreach (var refColumn in refColumnNameValues)
                {
                    var pi = targetType.GetProperty(refColumn.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (pi != null)
                        propertyInfos.Add(pi);
                }
            }

            return propertyInfos;
        }

        /// <summary>
        /// Evaluates one rule across its report, event by event, in three modes. Scheduled (both
        /// flags false): only DateTime attributes are checked, hits go through
        /// RegisterNotification, and the event is scheduled. initialRun: every attribute is checked
        /// and RegisterNotification applies allowInitialEvents. tempRun: NotificationInfo.Temp
        /// objects are collected and nothing is saved. The return value is the temp list in
        /// tempRun, otherwise null, and null after any exception.
        /// </summary>
        public static List<NotificationInfo> ExecuteNotificationRule(NotificationRule notifRule, bool initialRun = false, bool tempRun = false)
        {
            try
            {
                var tempNotifications = tempRun ? new List<NotificationInfo>() : null;
                // The primary-key attributes fix both the projection columns and the object
                // identifier; their order here must match the order of the values read back at the
                // GetRange call below.
                var PKAttributes = AttributesCache.GetPrimaryKeyAttributeList(ReportConfigCache.GetPersistentModel(notifRule.reportId));
                var PKNames = PKAttributes.Select(x => x.attributeName).ToList();
                foreach (var notifEventDict in notifRule.notificationEvents)
                {
                    // Counts only notifications that RegisterNotification left in ToNotify for
                    // this event; the count decides below whether the event is handed to
                    // ScheduledNotificationJob.
                    int raisedNotifications = 0;
                    var attribute = AttributesCache.GetAttributeInfo(notifRule.reportId, notifEventDict.Value.attributeId);
                    if (!tempRun && !initialRun)
                    {
                        // Date triggers measure the distance from today (GetDoubleValue uses
                        // DateTime.UtcNow), so their outcome changes with time alone and must be
                        // re-evaluated each day; other attribute types are skipped in the
                        // scheduled mode.
                        if (attribute.valueInfo != ValueInfo.DateTime)
                        {
                            continue;
                        }
                        Log.Preview($"Checking notification for attribute - {attribute.attributeName} for rule - {notifRule.ruleId} on {DateTime.UtcNow}");
                    }
                    // The event id is flagged in eventProcessingCache for as long as this lambda
                    // runs.
                    NotificationServiceWrapper(new List<long>() { notifEventDict.Value.eventId }, () =>
                    {
                        Log.Preview($"Executing NotifRule - {notifRule.ruleId} settings: initialRun {initialRun} | isTempRun {tempRun} | branch {notifRule.ruleId} | propertyEvent {notifEventDict.Value.eventId}");

                        // Deserializing the JSON form yields a separate ReportDetails, so the
                        // tenant filter and the rules added below do not change the details stored
                        // on notifRule.
                        var reportDetails = JsonConvert.DeserializeObject<ReportDetails>(notifRule.reportDetails.ToJsonString(false));
                        // Each report row comes back as an object[] with the watched attribute at
                        // index 0, followed by the primary-key attributes in PKNames order.
                        var projections = Projections.ProjectionList().Add(Projections.Property(attribute.attributeName), attribute.attributeName);

                        PKNames.ForEach(name => { projections.Add(Projections.Property(name), name); });

                        // Replaces globalFilters with the tenant restriction derived from the
                        // rule's dynamic scope and its creator, so the report only returns objects
                        // inside that scope.
                        UpdateTenantGlobalFilter(notifRule.dynamicScope, notifRule.createdBy, reportDetails);

                        // Prepare notification info for each trigger and add into database or temp notifications
                        foreach (var notifTypeGroup in notifEventDict.Value.eventTriggers)
                        {
                            // eventTriggers is keyed by notification type, and each value is keyed
                            // by comparison operator, with the list of triggers for that operator.
                            NotificationType notifType = (NotificationType)notifTypeGroup.Key;
                            var operatorGroups = notifTypeGroup.Value;
                            // This lambda always returns false (see its last line), so no operator
                            // group stops the ones after it: every group that
                            // ForEachOperatorGroupByPreferenceOrder visits is processed.
                            ForEachOperatorGroupByPreferenceOrder(operatorGroups, operatorGroup =>
                            {
                                bool preferredOperatorMatch = true;
                                // Change-type triggers have no time window to query. In tempRun
                                // without initialRun they are checked against the
                                // attribute-history snapshot rows; in every other mode
                                // preferredOperatorMatch becomes false and the group is skipped,
                                // so scheduled and initial runs never raise change notifications.
                                if (notifType.EqualsAnyOf(NotificationType.Onchange, NotificationType.Onincrement, NotificationType.Ondecrement))
                                {
                                    if (tempRun && !initialRun)
                                    {
                                        preferredOperatorMatch = false;
                                        // Only the first trigger of a change-type operator group
                                        // is used, and a disabled first trigger ends the group at
                                        // once.
                                        var trigger = operatorGroup.Value[0];
                                        if (!trigger.isEnabled)
                                            return false;
                                        var trackingPersistent = GetTrackingPersistentForNotifPersistent(ReportConfigCache.GetPersistentModel(reportDetails.reportId), attribute.attributeName);
                                        var snapshotTable = SnapshotConfig.GetSnapshotTableName(trackingPersistent, SnapshotTable.AttributeHistory);
                                        var snapshotType = ReportConfigCache.GetPersistentModelType(snapshotTable);
                                        var criterion = new Conjunction();
                                        criterion.Add(Restrictions.Eq(SnapshotConfig.ATTRIBUTE_NAME, attribute.attributeName));
                                        // Keeps history rows for this attribute where the value,
                                        // the previous value, or the inequality of the two holds,
                                        // which leaves out rows in which both values are null.
                                        criterion.Add(
                                            Restrictions.Or(
                                            Restrictions.Or(
                                                Restrictions.IsNotNull(SnapshotConfig.ATTRIBUTE_VALUE),
                                                Restrictions.IsNotNull(SnapshotConfig.PREVIOUS_VALUE)),
                                            Restrictions.NotEqProperty(SnapshotConfig.ATTRIBUTE_VALUE, SnapshotConfig.PREVIOUS_VALUE))
                                            );
                                        var idPropertyInfos = GetIdPropertyInfosForSnapshotTable(snapshotTable);
                                        if (idPropertyInfos != null)
                                        {
                                            var rowObjects = DBService.FetchDatabaseItemsForType(snapshotType, criterion).ToList();
                                            if (rowObjects.Count > 0)
                                            {
                                                foreach (var rowObject in rowObjects)
                                                {
                                                    // Receive the identifying attributes
                                                    var uniqueAttributes = new List<object>();
                                                    var attributes = new List<Configurations.Attributes.Attributes>();
                                                    var dict = rowObject.ObjectToDictionary();
                                                    foreach (var i in idPropertyInfos)
                                                    {
                                                        // attributeName and versionId belong to the history
                                                        // table's key but do not identify the report object.
                                                        // Only key columns that are also report attributes
                                                        // and are present in the row dictionary go into the
                                                        // identifier.
                                                        if (!i.Name.EqualsAnyOf("attributeName", "versionId"))
                                                        {
                                                            var attrInfo = AttributesCache.GetAttributeInfo(reportDetails.reportId, i.Name);
                                                            if (attrInfo != null)
                                                            {
                                                                if (dict.ContainsKey(i.Name))
                                                                {
                                                                    attributes.Add(attrInfo);
                                                                    uniqueAttributes.Add(dict[i.Name]);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    var objectRule = GetObjectIdentifier(attributes, uniqueAttributes);
                                                    // Loads the current report object for that
                                                    // identifier, at most one row. It is null when the
                                                    // report's filters or delegation rules no longer
                                                    // return it, and such history rows produce no
                                                    // sample.
                                                    var snapshotRowObj = GetRowItemFromObjectRule(reportDetails.reportId, objectRule.ToJsonString(false));

                                                    var newValue = dict[SnapshotConfig.ATTRIBUTE_VALUE];
                                                    var oldValue = dict[SnapshotConfig.PREVIOUS_VALUE];
                                                    // For change types, the new value is passed as the
                                                    // property and the old value as the triggering
                                                    // value, with doubleValue 0, so ValidateOperator
                                                    // compares new against old instead of against a
                                                    // configured level.
                                                    if (snapshotRowObj != null && RestrictionCleared(trigger.restriction, snapshotRowObj.GetType(), snapshotRowObj) && ValidateOperator(newValue, oldValue, 0, trigger, notifType, attribute))
                                                    {
                                                        var notificationInfo = NotificationInfo.Temp(notifEventDict.Value.eventId, notifTypeGroup.Key, operatorGroup.Key, objectRule, notifRule.reportId,
                                                            attribute.attributeId, trigger.value, (int)trigger.valueAttributeId);
                                                        notificationInfo.SetRowItem(snapshotRowObj);
                                                        notificationInfo.newValue = dict[SnapshotConfig.ATTRIBUTE_VALUE];
                                                        notificationInfo.oldValue = dict[SnapshotConfig.PREVIOUS_VALUE];
                                                        // Unlike the report path below, no Contains check is
                                                        // made here, so two history rows for the same object
                                                        // can each add a sample.
                                                        tempNotifications.Add(notificationInfo);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Changed again to previous value. No rows in snapshot table
                                                if (notifType == NotificationType.Onchange & tempRun)
                                                    preferredOperatorMatch = true;
                                            }
                                        }
                                        else
                                        {
                                            Log.Error($"Unable to get snapshot table primary keys for " + snapshotTable);
                                        }
                                    }
                                    else
                                    {
                                        preferredOperatorMatch = false;
                                    }
                                }

                                // Run Notification rule for operate these options
                                if (preferredOperatorMatch)
                                {
                                    // The callback runs once per enabled trigger, with the date or
                                    // value window that
                                    // ForEachTriggersInOperatorGroupGetReportRules built for it;
                                    // change types other than Onchange get no callback there.
                                    ForEachTriggersInOperatorGroupGetReportRules(operatorGroup, notifType, attribute, reportDetails.reportId, (trigger, reportRules) =>
                                    {
                                        if (!trigger.isEnabled)
                                            return;
                                        // A fresh copy for each trigger, so one trigger's window
                                        // rules and restriction never leak into the query of the
                                        // next trigger.
                                        var rd = JsonConvert.DeserializeObject<ReportDetails>(reportDetails.ToJsonString(false));
                                        // -1 is passed as pageSize whenever the trigger has window
                                        // rules, and on initial runs; the limit of 10 applies only
                                        // to a trigger with no rules (Onchange) outside an initial
                                        // run.
                                        int limit = -1;
                                        if (reportRules != null)
                                        {
                                            if (rd.unSavedFilterRules == null)
                                                rd.unSavedFilterRules = reportRules;
                                            else
                                                rd.unSavedFilterRules.AddRange(reportRules);
                                        }
                                        else if (!initialRun)
                                        {
                                            // Limit the return rows if notification trigger type is multiple. Like attribute membership change. filtering with all notifier in a single query (filtering without rules as well)
                                            limit = 10;
                                        }

                                        // Restrictions (filtering further)
                                        if (rd.unsavedQueryRules == null)
                                            rd.unsavedQueryRules = trigger.restriction;
                                        else if (trigger.restriction?.GetType() == typeof(QueryRule))
                                            rd.unsavedQueryRules = QueryGenerator.CombineQueryRulesListToSingleQueryRule(new List<QueryRule> { rd.unsavedQueryRules, trigger.restriction }, CriteriaType.AND, false);

                                        // This gets -> objectValue + Presistent Identifier
                                        var reportGeneratedValues = (List<dynamic>)ReportHelper.GetReport(rd, projections, pageSize: limit);
                                        if (reportGeneratedValues != null)
                                        {
                                            Log.Preview($"Receive {reportGeneratedValues.Count} report objects with filter - {notifRule.reportDetails.unSavedFilterRules?.ToJsonString(false)}");
                                            foreach (object[] values in reportGeneratedValues)
                                            {
                                                object objectValue = values[0];
                                                // Empty-looking values never notify: null or empty
                                                // text, "[]" or "{}" from empty collections, and
                                                // DateTime.MinValue for an unset date.
                                                if ($"{objectValue}".IsNullOrEmpty() || objectValue.ToString().EqualsAnyOf("[]", "{}") || (objectValue is DateTime && (DateTime)objectValue == DateTime.MinValue))
                                                    continue;
                                                // Takes the key values that follow the attribute
                                                // value in the projected row. Example: with two key
                                                // attributes, a row [date, 17, "EU"] yields In rules
                                                // for 17 and for "EU".
                                                var objectRule = GetObjectIdentifier(PKAttributes, new List<object>(values).GetRange(1, PKAttributes.Count));
                                                if (tempRun)
                                                {
                                                    var notification = NotificationInfo.Temp(notifEventDict.Value.eventId, notifTypeGroup.Key, operatorGroup.Key, objectRule, notifRule.reportId,
                                                        attribute.attributeId, trigger.value, (int)trigger.valueAttributeId);
                                                    notification.newValue = objectValue;

                                                    // Uses NotificationInfo's equality, so a temp
                                                    // notification that matches under several operator
                                                    // groups or triggers is listed once.
                                                    if (!tempNotifications.Contains(notification))
                                                        tempNotifications.Add(notification);
                                                }
                                                else
                                                {
                                                    // oldValue is passed as null; for a new notification
                                                    // it becomes the stored old value, while a
                                                    // reinitiated one moves its previous newValue into
                                                    // oldValue instead.
                                                    NotificationStatus notifStatus = RegisterNotification(
                                                        objectValue, notifEventDict.Value, notifType, (ComparisonOperator)operatorGroup.Key, trigger, objectRule, notifRule.reportId,
                                                        attribute.attributeId, null, initialRun);

                                                    if (notifStatus == NotificationStatus.ToNotify)
                                                        raisedNotifications++;
                                                }
                                            }
                                        }
                                    });
                                }

                                return false;
                            });
                        }
                    });
                    // Scheduling happens per event, outside the wrapper, and only when at least
                    // one notification was left in ToNotify.
                    if (!tempRun)
                        if (raisedNotifications > 0)
                            ScheduledNotificationJob.ScheduleNotifications(notifEventDict.Value.eventId);
                }
                return tempNotifications;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Builds the object for a stored identifier using the original report's configuration,
        /// because snapshot reports use different attribute names. The identifier JSON is parsed
        /// back into rules and at most one row is fetched; the result is null when nothing matches.
        /// </summary>
        public static object GetRowItemFromObjectRule(int reportId, string objectRule)
        {
            // Attributes metaInfo is getting from original reportId. not snapshot report which has different attrNames
            var reportInfo = ReportConfigCache.Get(reportId);
            var reportDetails = new ReportDetails { reportId = reportId };

            var filterRule = JsonConvert.DeserializeObject<List<ReportRule>>(objectRule);
            dynamic raw = getRawObjectsOfTypeMethodInfo.MakeGenericMethod(reportInfo.classType).Invoke(null, new object[] { reportInfo, reportDetails, filterRule, 1 });
            return raw != null && raw.Count > 0 ? raw[0] : null;
        }

        /// <summary>
        /// Turns each enabled trigger of one operator group into report filter rules, so that a
        /// single report query finds the objects for that trigger. Triggers are sorted first, so
        /// each window can be bounded by the trigger before it. Disabled triggers are dropped after
        /// sorting. An empty group, and the types Onincrement and Ondecrement, produce no call.
        /// </summary>
        public static void ForEachTriggersInOperatorGroupGetReportRules(KeyValuePair<int, List<NotificationTrigger>> operatorGroup, NotificationType notificationType, Configurations.Attributes.Attributes attribute, int reportId,
            Action<NotificationTrigger, List<ReportRule>> filterOperation)
        {
            var triggers = SortTriggersInOperatorGroup(notificationType, operatorGroup);
            triggers = triggers.Where(x => x.isEnabled).ToList();
            if (triggers != null && triggers.Count > 0)
            {
                switch (notificationType)
                {
                    case NotificationType.Before:
                        // Before: triggers run nearest first, each window ending at the start of
                        // day (value+1) from today. Example: values 1 and 7 give (now, today+2
                        // days] for 1, then (now+1 day, today+8 days] for 7.
                        for (int i = 0; i < triggers.Count; i++)
                        {
                            var list = new List<ReportRule>();
                            // For triggers after the first, the lower bound is the previous
                            // trigger's day count added to the current UTC time, so the time of
                            // day is kept; the upper bound is truncated to a date.
                            var startDate = i != 0 ? DateTime.UtcNow.AddDays(Convert.ToInt32(triggers[i - 1].value)) : DateTime.UtcNow;
                            var endDate = DateTime.UtcNow.Date.AddDays(Convert.ToInt32(triggers[i].value) + 1);
                            list.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.GreaterThan, value = startDate.ToString() });
                            list.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.LessThanOrEqualTo, value = endDate.ToString() });
                            filterOperation(triggers[i], list);
                        }
                        break;
                    case NotificationType.After:
                        // After: triggers run largest first. Example: values 30 and 7 give dates
                        // on or before today-29 for 30, then dates after now-30 days and on or
                        // before today-6 for 7.
                        for (int i = 0; i < triggers.Count; i++)
                        {
                            var list = new List<ReportRule>();
                            var endDate = DateTime.UtcNow.Date.AddDays(-Convert.ToInt32(triggers[i].value) + 1);
                            var startDate = i != 0 ? DateTime.UtcNow.AddDays(-Convert.ToInt32(triggers[i - 1].value)) : default;
                            list.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.LessThanOrEqualTo, value = endDate.ToString() });
                            // The first After trigger has no lower bound: default marks it, so
                            // every older date falls to the largest trigger.
                            if (startDate != default)
                                list.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.GreaterThan, value = startDate.ToString() });
                            filterOperation(triggers[i], list);
                        }
                        break;
                    case NotificationType.Ondue:
                        // Ondue uses only the first trigger, with one window covering today in
                        // UTC: on or after midnight and before tomorrow's midnight.
                        var reportRules = new List<ReportRule>();
                        var startToday = DateTime.UtcNow.Date;
                        var startTomorrow = DateTime.UtcNow.Date.AddDays(1);
                        reportRules.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.GreaterThanOrEqualTo, value = startToday.ToString() });
                        reportRules.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.LessThan, value = startTomorrow.ToString() });
                        filterOperation(triggers[0], reportRules);
                        break;
                    case NotificationType.Info:
                        // Info matches when the attribute equals any listed value. The trigger
                        // value is read as a JSON list; if that fails, the single value is wrapped
                        // into a list of one. Example: "Open" becomes ["Open"].
                        for (int triggerInd = 0; triggerInd < triggers.Count; triggerInd++)
                        {
                            var reportRule = new List<ReportRule>();
                            object arrayValue = null; // required to filter attribute is in the array
                            ExceptionUtil.JustTry(() =>
                            {
                                arrayValue = JsonConvert.DeserializeObject<List<object>>(triggers[triggerInd].value.ToJsonString(false));
                            });
                            if (arrayValue == null) arrayValue = new List<object>() { triggers[triggerInd].value }; // Shouldn't come here
                            reportRule.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.InOperator, value = arrayValue.ToJsonString(false) });
                            filterOperation(triggers[triggerInd], reportRule);
                        }
                        break;
                    // Onchange gets no filter rules from the trigger, so the caller falls back to
                    // the 10-row limit outside initial runs.
                    case NotificationType.Onchange:
                        // No filtering
                        filterOperation(triggers[0], null);
                        break;
                    // Criteria sends each trigger's own operator and value. valuePropertyName lets
                    // the value come from another property of the same object. Operators not
                    // listed here, such as CriteriaNotMet or InOperator, produce no call.
                    case NotificationType.Criteria:
                        switch ((ComparisonOperator)operatorGroup.Key)
                        {
                            case ComparisonOperator.GreaterThanOrEqualTo:
                                for (int y = 0; y < triggers.Count; y++)
                                {
                                    var reportRule = new List<ReportRule> {
                                        new ReportRule { id = attribute.attributeId, condition = operatorGroup.Key, value = triggers[y].valueStr, valuePropertyName = triggers[y].GetValuePropertyName(reportId) }
                                    };
                                    // Adds the opposite bound from the previous trigger when both
                                    // compare to constants, so the levels form bands. Example: >=
                                    // with values 100 and 50 gives >=100, then >=50 and <100, so
                                    // 120 matches only the 100 level.
                                    if (y != 0 && triggers[y].valueAttributeId == 0 && triggers[y - 1].valueAttributeId == 0)
                                        reportRule.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.LessThan, value = triggers[y - 1].valueStr, valuePropertyName = triggers[y - 1].GetValuePropertyName(reportId) });
                                    filterOperation(triggers[y], reportRule);
                                }
                                break;
                            case ComparisonOperator.GreaterThan:
                                for (int y = 0; y < triggers.Count; y++)
                                {
                                    var reportRule = new List<ReportRule> {
                                        new ReportRule { id = attribute.attributeId, condition = operatorGroup.Key, value = triggers[y].valueStr, valuePropertyName = triggers[y].GetValuePropertyName(reportId) }
                                    };
                                    // Same banding for >: values 100 and 50 give >100, then >50
                                    // and <=100. A trigger that compares with another attribute,
                                    // or one that follows such a trigger, keeps a single open
                                    // bound.
                                    if (y != 0 && triggers[y].valueAttributeId == 0 && triggers[y-1].valueAttributeId == 0)
                                        reportRule.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.LessThanOrEqualTo, value = triggers[y - 1].valueStr, valuePropertyName = triggers[y - 1].GetValuePropertyName(reportId) });
                                    filterOperation(triggers[y], reportRule);
                                }
                                break;
                            case ComparisonOperator.LessThanOrEqualTo:
                                for (int y = 0; y < triggers.Count; y++)
                                {
                                    var reportRule = new List<ReportRule> {
                                        new ReportRule { id = attribute.attributeId, condition = operatorGroup.Key, value = triggers[y].valueStr, valuePropertyName = triggers[y].GetValuePropertyName(reportId) }
                                    };
                                    // Banding for <= with ascending values: 10 and 50 give <=10,
                                    // then <=50 and >10.
                                    if (y != 0 && triggers[y].valueAttributeId == 0 && triggers[y - 1].valueAttributeId == 0)
                                        reportRule.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.GreaterThan, value = triggers[y - 1].valueStr, valuePropertyName = triggers[y - 1].GetValuePropertyName(reportId) });
                                    filterOperation(triggers[y], reportRule);
                                }
                                break;
                            case ComparisonOperator.LessThan:
                                for (int y = 0; y < triggers.Count; y++)
                                {
                                    var reportRule = new List<ReportRule> {
                                        new ReportRule { id = attribute.attributeId, condition = operatorGroup.Key, value = triggers[y].valueStr, valuePropertyName = triggers[y].GetValuePropertyName(reportId) }
                                    };
                                    // Banding for < with ascending values: 10 and 50 give <10,
                                    // then <50 and >=10.
                                    if (y != 0 && triggers[y].valueAttributeId == 0 && triggers[y - 1].valueAttributeId == 0)
                                        reportRule.Add(new ReportRule { id = attribute.attributeId, condition = (int)ComparisonOperator.GreaterThanOrEqualTo, value = triggers[y - 1].valueStr, valuePropertyName = triggers[y - 1].GetValuePropertyName(reportId) });
                                    filterOperation(triggers[y], reportRule);
                                }
                                break;
                            case ComparisonOperator.EqualTo:
                                for (int y = 0; y < triggers.Count; y++)
                                {
                                    // EqualTo levels cannot overlap, so each trigger gets a single
                                    // equality rule with no band.
                                    var reportRule = new List<ReportRule> { new ReportRule { id = attribute.attributeId, condition = operatorGroup.Key, value = triggers[y].valueStr, valuePropertyName = triggers[y].GetValuePropertyName(reportId) } };
                                    filterOperation(triggers[y], reportRule);
                                }
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Records one trigger hit for one object, starting from the most recent notification for
        /// the same event and object. The result is the status left on that notification, which
        /// callers count when it is ToNotify. A notification that was bypassed returns the status
        /// it already had, so a pending ToNotify still counts.
        /// </summary>
        public static NotificationStatus RegisterNotification(object objectValue, NotificationEvent notifEvent, NotificationType notifType, ComparisonOperator operatorGroup, NotificationTrigger trigger, List<ReportRule> objectRule, int reportId, int attributeId,
                 object oldValue, bool isInitial = false)
        {
            var notification = NotificationInfo.GetRecentlyNotifiedNotification(notifEvent.eventId, objectRule);
            bool existingTrigger = false, isReinitiated = false;
            bool isNew = notification == null;
            if (isNew)
                isReinitiated = false;
            else
            {
                // Despite its name, existingTrigger is true when the stored trigger reference
                // differs from this trigger's, meaning the object moved to another trigger level.
                existingTrigger = notification.GetTriggerReference() != trigger.GetReferenceString(notifType);
                // Reinitiation rules, in order: a notification already marked Unnotified is
                // reused; a changed value, compared as text, is reused; a Notified one is reused
                // only when the trigger level changed. Any other status with the same value, such
                // as Ignored or Error, is left unchanged.
                if (notification.status == (int)NotificationStatus.Unnotified) // Reinitializing Notification again if notification already resolved
                    isReinitiated = true;
                else if ($"{notification.newValue}" != $"{objectValue}") // value changed -> 2 to date
                    isReinitiated = true;
                else if (notification.status == (int)NotificationStatus.Notified)
                    if (existingTrigger)
                    {
                        Log.Preview("Trigger level changing: previous - " + notification.GetTriggerReference() + ", new - " + trigger.GetReferenceString(notifType));
                        isReinitiated = true;
                    }
                    else
                        // 2nd time for notification already notified that raises same trigger again
                        isReinitiated = false;
            }

            if (isReinitiated)
            {
                // The status-update callback runs before UpdateTrigger, so the receiver still sees
                // the old trigger reference next to the change flag.
                if (existingTrigger)
                {
                    SendNotificationForStatusUpdate(notifEvent, notification, false, true);
                }
                Log.Preview($"Modifying old notification status: {notification.status}");
                notification.status = (int)NotificationStatus.ToNotify;
                notification.UpdateTrigger(trigger.value, (int)notifType, (int)operatorGroup);
            }

            // New Notification - Trigger not similar or created yet
            if (isNew)
            {
                notification = NotificationInfo.New(notifEvent.eventId, (int)notifType, (int)operatorGroup, objectRule,
                        reportId, attributeId, trigger.value, (int)trigger.valueAttributeId);
                // On initial runs, values that already met a trigger when the rule was set up
                // become ToNotify only when the trigger has allowInitialEvents; otherwise they are
                // stored as Ignored, which suppresses them until the value or the trigger level
                // changes.
                if (isInitial)
                    notification.status = trigger.allowInitialEvents ? (int)NotificationStatus.ToNotify : (int)NotificationStatus.Ignored;
                else
                    notification.status = (int)NotificationStatus.ToNotify;

                Log.Preview("Creating new notification " + notification.ToJsonString(false));
            }

            if (isNew | isReinitiated)
            {
                // Followups are scheduled only for notifications left in ToNotify, so Ignored rows
                // get none. A reinitiated notification first deletes the followup instance that
                // holds its id as reference, so at most one followup per notification and trigger
                // stays scheduled.
                if (trigger.followupSettings != null && !notifEvent.disableFollowups && notification.status == (int)NotificationStatus.ToNotify)
                {
                    // Last notified followup refer id is released when updating the notification
                    if (!isNew)
                    {
                        FollowupHandler.DeleteFollowupInstance(trigger.followupSettings.id, notification.infoId.ToString());
                    }
                    FollowupHandler.ScheduleFollowups(notification.infoId.ToString(), trigger.followupSettings.id, new Dictionary<string, object>() {
                        {"notification",notification.infoId }
                    });
                }
                // A reinitiated notification moves its previous newValue into oldValue; a new one
                // takes the caller's oldValue, which is null on the report path.
                notification.oldValue = isNew ? oldValue : notification.newValue;
                notification.newValue = objectValue;
                // The second argument is !isNew, so a new notification takes the insert path and a
                // reinitiated one the update path.
                DBService.InsertOrUpdate(notification, !isNew);
            }
            else
            {
                Log.Preview($"Notification bypassed - {(NotificationStatus)notification.status} - isReinitiated: {isReinitiated}");
            }
            return (NotificationStatus)notification.status;
        }

        /// <summary>
        /// Collects the notifications that would be raised for an object's current value, without
        /// saving anything. The report comes from the mainReport of the object's notification
        /// persistent, and events are matched by attribute name and id, optionally limited to
        /// ruleIds. No history row is passed, so the version is 1 and change-type triggers are
        /// skipped.
        /// </summary>
        public static List<NotificationInfo> GetSampleNotificationsForObjectChanges(object rowObject, string attributeName, List<long> ruleIds = null)
        {
            // This is used to Get sample notifications for changed attribute of an object. even for low trigger. (Used in notification template detailview)
            List<NotificationInfo> notifications = new List<NotificationInfo>();
            int reportId = PersistentModelInfo.Items[NotificationService.GetNotifPersistentForTrackingPersistent(rowObject.GetType().FullName)].mainReport;
            var attrInfo = AttributesCache.GetAttributeInfo(reportId, attributeName, false);
            int attributeId = attrInfo.attributeId;
            var conjunction = new Conjunction();
            if (ruleIds != null)
                conjunction.Add(Restrictions.In(nameof(NotificationEvent.ruleId), ruleIds));
            conjunction.Add(Restrictions.Eq(nameof(NotificationEvent.attributeName), attributeName));
            conjunction.Add(Restrictions.Eq(nameof(NotificationEvent.attributeId), attributeId));
            var propertyEvents = DBService.FetchDatabaseItems<NotificationEvent>(conjunction).ToList();
            GeneratePossibleNotificationsForTheEvents(propertyEvents, rowObject, attributeName, tempNotifications: notifications);

            return notifications;
        }

        /// <summary>
        /// Change-tracking callback registered by TrackAttribute; its parameter list must stay
        /// compatible with ChangeManagementCallbackService. The snapshot row's type and the
        /// attribute lead back to the tracked persistent and then to the notification persistent,
        /// whose attribute info selects the events to check. All exceptions are logged rather than
        /// thrown back into change management.
        /// </summary>
        public static void GeneratePossibleNotifications(object snapshotHistoryRow, string attributeName, object snapShotRowObject)
        {
            try
            {
                Log.Preview("RowObject - " + snapShotRowObject.GetType().Name);
                string trackingPersistent = SnapshotConfig.GetSourcePersistentOfAttr(snapShotRowObject.GetType().FullName, attributeName);
                var notifPersistent = GetNotifPersistentForTrackingPersistent(trackingPersistent);

                var attribute = AttributesCache.GetAttributeInfo(notifPersistent, attributeName); // For some reason entity attr is indicated as properties here
                var conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq(nameof(NotificationEvent.attributeName), attribute.attributeName));
                conjunction.Add(Restrictions.Eq(nameof(NotificationEvent.attributeId), attribute.attributeId));
                var propertyEvents =
                    DBService.FetchDatabaseItems<NotificationEvent>(conjunction).ToList();
                Log.Preview($"Received properties -> {attribute.attributeName},  notification rules count - {propertyEvents.Count}");
                // Every matched event is flagged in eventProcessingCache for the whole batch, not
                // one event at a time.
                NotificationServiceWrapper(propertyEvents.Select(x => x.eventId).ToList(), () =>
                {
                    GeneratePossibleNotificationsForTheEvents(propertyEvents, snapShotRowObject, attribute.attributeName, snapshotHistoryRow);
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Change Track Call Back Could not execute");
            }
        }

        /// <summary>
        /// Reads the previous value, the persistent name and the scope value from the history row
        /// through cached property descriptors, then builds an equality filter on attribute name,
        /// previous value and scope. The null-conditional reads give null for any property the row
        /// type lacks.
        /// </summary>
        public static void GetPreviousAttributeValueByType(string attributeName, object snapshotHistoryRow)
        {
            Conjunction conjunction = new Conjunction();

            var hisRowType = snapshotHistoryRow.GetType();

            var snapDesc = PropertyDescriptorCollectionCache.Get(hisRowType);

            object oldValue = snapDesc?.Find(SnapshotConfig.PREVIOUS_VALUE, false)?.GetValue(snapshotHistoryRow);

            string persistentModel = snapDesc?.Find(SnapshotConfig.PERSISTENT, false)?.GetValue(snapshotHistoryRow)?.ToString();

            ChangeTrackPersistent changeTrackPersistent = ChangeTrackPersistent.GetChangeTrackPersistents(persistentModel);

            object scopeId = snapDesc?.Find(changeTrackPersistent.scopeName, false)?.GetValue(snapshotHistoryRow);

            conjunction.Add(Restrictions.Eq(SnapshotConfig.ATTRIBUTE_NAME, attributeName));
            conjunction.Add(Restrictions.Eq(SnapshotConfig.ATTRIBUTE_VALUE, oldValue));
            conjunction.Add(Restrictions.Eq(changeTrackPersistent.scopeName, scopeId));
        }

        /// <summary>
        /// Checks each event against one object, catching errors per event so that one failing
        /// event does not stop the rest. Inactive rules are skipped. Everything runs as the rule's
        /// creator through DelegationContext, so the report query applies that user's delegation
        /// rules. With tempNotifications, results are collected without saving or scheduling.
        /// </summary>
        private static void GeneratePossibleNotificationsForTheEvents(List<NotificationEvent> notifEvents, object rowObject, string attributeName, object snapshotHistoryRow = null, List<NotificationInfo> tempNotifications = null)
        {
            foreach (var notifEvent in notifEvents)
            {
                try
                {
                    var notifRule = DBService.FetchDatabaseFirstItem<NotificationRule>(Restrictions.Eq(nameof(NotificationEvent.ruleId), notifEvent.ruleId));
                    if (!notifRule.isActive)
                        continue;
                    using (DelegationContext.User(notifRule.createdBy))
                    {
                        // The event ids came from attribute matches on the notification
                        // persistent, but the attribute info is taken again from the rule's own
                        // report, because the rule's events are keyed by that report's attribute
                        // id.
                        var attribute = AttributesCache.GetAttributeInfo(notifRule.reportId, notifEvent.attributeId);
                        var propertyValue = rowObject.GetType().GetProperty(attributeName).GetValue(rowObject);
                        var oldValue = snapshotHistoryRow != null ? snapshotHistoryRow.GetType().GetProperty(SnapshotConfig.PREVIOUS_VALUE).GetValue(snapshotHistoryRow) : null;
                        // With no history row, the version is 1, which
                        // CheckReportObjectForNotification treats as having no prior value, so
                        // change-type triggers are skipped. The history row's VersionId must be an
                        // int for this cast.
                        int version = snapshotHistoryRow != null ? (int)snapshotHistoryRow.GetType().GetProperty("VersionId").GetValue(snapshotHistoryRow) : 1;
                        // First find the primary and unique attribue values of att rowObject

                        var uniqueAttributes = AttributesCache.GetPrimaryKeyAttributeList(rowObject.GetType().Name);
                        var uniqueValues = uniqueAttributes.Select(x => rowObject.GetType().GetProperty(x.attributeName, BindingFlags.Instance | BindingFlags.Public).GetValue(rowObject)).ToList();
                        var primaryAttr = new List<Configurations.Attributes.Attributes>();
                        var primaryValues = new List<object>();
                        // Only key attributes that the rule's report and the row type share go
                        // into the identifier, matched by lower-cased name. Example: "OrderId" on
                        // the report matches "orderid" on the row.
                        foreach (var idAttr in AttributesCache.GetPrimaryKeyAttributeList(ReportConfigCache.GetPersistentModel(notifRule.reportId))) // PRIMARY IN Notif
                        {
                            var indAttrVal = uniqueAttributes.FindIndex(x => x.attributeName.ToLower() == idAttr.attributeName.ToLower()); // PK in trackedRow or snapshotHistory
                            if (indAttrVal >= 0)
                            {
                                primaryAttr.Add(idAttr);
                                primaryValues.Add(uniqueValues[indAttrVal]);
                            }
                        }
                        var objectRule = GetObjectIdentifier(primaryAttr, primaryValues);
                        var reportDetails = JsonConvert.DeserializeObject<ReportDetails>(notifRule.reportDetails.ToJsonString(false));
                        UpdateTenantGlobalFilter(notifRule.dynamicScope, notifRule.createdBy, reportDetails);
                        // Adding the identifier to the rule's own filters means the object is
                        // checked only if it still passes the report's filters and tenant scope;
                        // an empty result skips the event.
                        if (reportDetails.unSavedFilterRules == null) reportDetails.unSavedFilterRules = objectRule;
                        else reportDetails.unSavedFilterRules.AddRange(objectRule);

                        var projections = Projections.ProjectionList().Add(Projections.Property(attribute.attributeName), attribute.attributeName);

                        var resultItems = (List<dynamic>)ReportHelper.GetReport(reportDetails, projections);
                        if (resultItems == null || !(resultItems.Count > 0))
                        {
                            Log.Preview($"The following object is filtered out for eventId - {notifEvent.eventId}");
                            if (AppConfig.IsReminderDev)
                            Log.Preview("reportDetails - " + reportDetails.ToJsonString(true));
                            continue;
                        }

                        // Triggers are taken from the rule's notificationEvents keyed by attribute
                        // id, not from the event row loaded by the caller.
                        var raisedNotifications = CheckReportObjectForNotification(notifRule, notifRule.notificationEvents[attribute.attributeId], attribute, objectRule, propertyValue, oldValue, version, tempNotifications);
                        Log.Preview($"raisedNotification for the object - {raisedNotifications}");
                        // Scheduling uses the rule's bufferNotification and runs only for real
                        // runs that left at least one notification in ToNotify.
                        if (raisedNotifications > 0 && tempNotifications == null)
                            ScheduledNotificationJob.ScheduleNotifications(notifEvent.eventId, notifRule.bufferNotification);
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Exception(ex, "Failed to handle event " + attributeName + " \n " + rowObject.ToJsonString(false));
                }
            }
        }
        /// <summary>
        /// Return the number of notification triggered in particular database insert interval
        /// </summary>
        /// <param name="objectRule">Unique object identifier for users</param>
        public static int CheckReportObjectForNotification(NotificationRule rule, NotificationEvent notifEvent, Configurations.Attributes.Attributes attribute, List<ReportRule> objectRule, object objectValue, object oldValue, int attributeVersion, List<NotificationInfo> tempNotifications = null)
        {
            // Walks type groups, then operator groups, then sorted triggers. Within an operator
            // group, the first trigger that raises ends the group, so only the highest level is
            // recorded. Whether an operator group raised decides whether the next operator group
            // runs, and whether a type group raised decides whether the next type group runs.
            int notificationCount = 0;
            bool isTemp = tempNotifications != null;
            ForEachNotifiGroupByPreferenceOrder(notifEvent.eventTriggers, notifTypeGroup =>
            {
                bool isNotifTypeTriggeredAnyNotification = false;

                NotificationType notificationType = (NotificationType)notifTypeGroup.Key;
                var operatorGroups = notifTypeGroup.Value;
                ForEachOperatorGroupByPreferenceOrder(operatorGroups, operatorGroup =>
                {
                    bool isOperatorCriteriaTriggered = false;
                    var triggers = SortTriggersInOperatorGroup(notificationType, operatorGroup);
                    foreach (var trigger in triggers)
                    {
                        if (trigger.isEnabled)
                        {
                            bool isTriggerRaise = false;
                            if (notificationType.EqualsAnyOf(NotificationType.Onincrement, NotificationType.Ondecrement, NotificationType.Onchange))
                            {
                                // Version 1 is the first recorded value and has nothing to compare
                                // with, so increment, decrement and change triggers are skipped
                                // for it.
                                if (attributeVersion == 1) // Ignore Eveything -Onchange Operation also include permanent change now. (not preview NG -> Updated Pu is also permanent)
                                    continue;
                                // The row object is loaded only to test the restriction; the new
                                // and old values come from the change record, not from the object.
                                var rowObject = GetReportObjectFromRules(rule.reportId, objectRule);

                                if (RestrictionCleared(trigger.restriction, rowObject.GetType(), rowObject))
                                    isTriggerRaise = ValidateOperator(objectValue, oldValue, 0, trigger, notificationType, attribute);
                            }
                            else
                            {
                                isTriggerRaise = ValidateTrigger(objectValue, trigger, notificationType, attribute, objectRule, rule.reportId);
                            }
                            // Both flags stay true once set; they feed the return values that stop
                            // lower-preference operator and type groups.
                            isOperatorCriteriaTriggered = isOperatorCriteriaTriggered ? isOperatorCriteriaTriggered : isTriggerRaise;
                            isNotifTypeTriggeredAnyNotification = isNotifTypeTriggeredAnyNotification ? isNotifTypeTriggeredAnyNotification : isOperatorCriteriaTriggered;
                            if (isTriggerRaise)
                            {
                                if (!isTemp)
                                {
                                    NotificationStatus notifStatus = RegisterNotification(
                                        objectValue, notifEvent, notificationType, (ComparisonOperator)operatorGroup.Key, trigger, objectRule, rule.reportId,
                                        attribute.attributeId, oldValue);

                                    if (notifStatus == NotificationStatus.ToNotify)
                                        notificationCount++;
                                }
                                else
                                {
                                    // Temp entries skip RegisterNotification, so the preview
                                    // ignores existing statuses and allowInitialEvents.
                                    tempNotifications.Add(NotificationInfo.Temp(notifEvent.eventId, notifTypeGroup.Key, operatorGroup.Key, objectRule, rule.reportId, attribute.attributeId, trigger.value, (int)trigger.valueAttributeId));
                                }
                                // Break once cretia met in each compare operator. - High Trigger Level raised once other triggers in similar operator are should be igonored.
                                break;
                            }
                        }
                    }

                    return isOperatorCriteriaTriggered;
                });
                return isNotifTypeTriggeredAnyNotification;
            });

            // If object not notified -> unnotify the last notified notification
            if (notificationCount == 0 && !isTemp)
            {
                var notification = NotificationInfo.GetRecentlyNotifiedNotification(notifEvent.eventId, objectRule);
                if (notification != null)
                {
                    if (!notification.notificationType.EqualsAnyOf(NotificationType.Onincrement, NotificationType.Ondecrement, NotificationType.Onchange))
                    {
                        if (notification.status == (int)NotificationStatus.Notified)
                        {
                            notification.status = (int)NotificationStatus.Unnotified;
                            notification.oldValue = notification.newValue;
                            notification.newValue = objectValue;
                            DBService.InsertOrUpdate(notification, true);

                            notifEvent.ForEachTriggers((trigger, notifType) =>
                            {
                                // Removing the followupReferenceId
                                if (trigger.followupSettings != null && notification.GetTriggerReference() == trigger.GetReferenceString(notifType))
                                    FollowupHandler.DeleteFollowupInstance(trigger.followupSettings.id, notification.infoId.ToString());
                            });
                            Log.Preview("Notification is resolved now and can be notifiable next time, notification ->: " + notification.ToJsonString(false));
                            SendNotificationForStatusUpdate(notifEvent, notification, isResolved: true);
                        }
                    }
                }
            }
            return notificationCount;
        }

        public static void ForEachOperatorGroupByPreferenceOrder(Dictionary<int, List<NotificationTrigger>> operatorGroups, Func<KeyValuePair<int, List<NotificationTrigger>>, bool> preferredOperator)
        {
            // Operators by preference order
            var prefferedOrderOfComparisonOperator = new List<ComparisonOperator> { ComparisonOperator.GreaterThanOrEqualTo, ComparisonOperator.GreaterThan, ComparisonOperator.LessThan, ComparisonOperator.LessThanOrEqualTo, ComparisonOperator.EqualTo, ComparisonOperator.CriteriaNotMet };
            // With several operator groups, only operators in the preference list are visited, in
            // that order, and the first group whose callback returns true stops the rest. Example:
            // groups {<, >} run > first, and a raise there skips <. Keys outside the list, such as
            // InOperator, are never visited.
            if (operatorGroups.Keys.Count > 1)
            {
                foreach (var op in prefferedOrderOfComparisonOperator)
                {
                    if (operatorGroups.ContainsKey((int)op))
                    {
                        var preferredMatched = preferredOperator(new KeyValuePair<int, List<NotificationTrigger>>((int)op, operatorGroups[(int)op]));
                        if (preferredMatched)
                        {
                            break;
                        }
                    }
                }
            }
            else if (operatorGroups.Keys.Count == 1)
            {
                foreach (var operatorGroup in operatorGroups)
                {
                    preferredOperator(operatorGroup);
                }
            }
        }

        /// <summary>
        /// Orders the triggers of one operator so that the first match is the one to raise: Before
        /// windows nearest first; After windows and "more than" levels from the largest value down;
        /// "less than" levels from the smallest value up. Other groups keep their order.
        /// </summary>
        public static List<NotificationTrigger> SortTriggersInOperatorGroup(NotificationType notificationType, KeyValuePair<int, List<NotificationTrigger>> operatorGroup)
        {
            var op = (ComparisonOperator)operatorGroup.Key;
            // Before always sorts ascending and After always descending, whatever the operator;
            // for other types, the greater-than family sorts descending and the less-than family
            // ascending.
            bool descending = notificationType == NotificationType.After ||
                (notificationType != NotificationType.Before && op.EqualsAnyOf(ComparisonOperator.GreaterThan, ComparisonOperator.GreaterThanEqual, ComparisonOperator.GreaterThanOrEqualTo));
            bool ascending = notificationType == NotificationType.Before ||
                (notificationType != NotificationType.After && op.EqualsAnyOf(ComparisonOperator.LessThan, ComparisonOperator.LessThanEqual, ComparisonOperator.LessThanOrEqualTo));
            // Values are parsed with the invariant culture; text that does not parse, null, or a
            // list all count as 0. Example: "2.5" gives 2.5, "abc" gives 0, and ties keep their
            // stored order.
            Func<NotificationTrigger, double> numericValue = t => double.TryParse(t.value?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            if (descending) return operatorGroup.Value.OrderByDescending(numericValue).ToList();
            if (ascending) return operatorGroup.Value.OrderBy(numericValue).ToList();
            return operatorGroup.Value.ToList();
        }

        public static void ForEachNotifiGroupByPreferenceOrder(Dictionary<int, Dictionary<int, List<NotificationTrigger>>> notifTypeGroups, Func<KeyValuePair<int, Dictionary<int, List<NotificationTrigger>>>, bool> preferredNotifType)
        {
            // Change types come first, then Info and Criteria, then the date types. With several
            // types, a raising group stops the later ones, except Onincrement, whose match still
            // lets Ondecrement and the rest run. Types outside the list are never visited.
            var prefferedOrder = new List<NotificationType> { NotificationType.Onincrement, NotificationType.Ondecrement, NotificationType.Onchange, NotificationType.Info, NotificationType.Criteria, NotificationType.Before, NotificationType.Ondue, NotificationType.After };
            if (notifTypeGroups.Keys.Count > 1)
            {
                foreach (var notifType in prefferedOrder)
                {
                    if (notifTypeGroups.ContainsKey((int)notifType))
                    {
                        if (preferredNotifType(new KeyValuePair<int, Dictionary<int, List<NotificationTrigger>>>((int)notifType, notifTypeGroups[(int)notifType])) && notifType != NotificationType.Onincrement)
                        {
                            break;
                        }
                    }
                }
            }
            else if (notifTypeGroups.Keys.Count == 1)
            {
                foreach (var notifTypeGroup in notifTypeGroups)
                {
                    preferredNotifType(notifTypeGroup);
                }
            }
        }

        /// <summary>
        /// Sets the flag for every id before the work and clears it afterwards.
        /// </summary>
        private static void NotificationServiceWrapper(List<long> eventIds, Action innerTasks)
        {
            // To wait for all tasks in notification processing to finish, Until all task complete preventing other tasks to continue and load wrong values  --> Kind of locking
            eventIds.ForEach(x => eventProcessingCache[x] = true);
            innerTasks();
            eventIds.ForEach(x => eventProcessingCache[x] = false);
        }
        // Returns reportObject from rules
        public static object GetReportObjectFromRules(int reportId, List<ReportRule> objectRule)
        {
            var reportInfo = ReportConfigCache.Get(reportId);
            var reportDetails = new ReportDetails { reportId = reportId, unSavedFilterRules = objectRule };
            return ((IList)getRawObjectsOfTypeMethodInfo.MakeGenericMethod(reportInfo.classType).Invoke(null, new object[] { reportInfo, reportDetails, objectRule, 1 }))[0];
        }

        /// <summary>
        /// Validates the trigger condition.
        /// </summary>
        /// <param name="propertyValue">The property value.</param>
        /// <param name="triggerRule">The trigger rule.</param>
        /// <param name="notificationType">The notification type.</param>
        /// <param name="attribute">The attribute.</param>
        /// <param name="objectRule">The object identifier rules.</param>
        /// <param name="reportId">The report id.</param>
        public static bool ValidateTrigger(object propertyValue, NotificationTrigger triggerRule,
            NotificationType notificationType, Configurations.Attributes.Attributes attribute, List<ReportRule> objectRule, int reportId = 0)
        {
            // Checks a non-change trigger against the object's current value, converting it to a
            // number unless the attribute is DynamicValue.
            var isYesOnlyType = attribute.attributeTag == AttributeTag.YesOnly;
            // Onchange always raises here, before any null check or restriction, so any value
            // counts.
            if (notificationType == NotificationType.Onchange) return true;
            // A missing value, including an unset DateTime, fails every numeric trigger;
            // DynamicValue attributes continue and compare it as an empty string.
            if (propertyValue == null || (propertyValue is DateTime && (DateTime)propertyValue == default(DateTime)))
            {
                if (attribute.valueInfo != ValueInfo.DynamicValue) return false;
                propertyValue = "";
            }
            object triggerValue = triggerRule.value ?? "";
            // For dates this is whole days from today in UTC: negative in the past, 0 today,
            // positive in the future.
            double doubleValue = attribute.valueInfo != ValueInfo.DynamicValue ? GetDoubleValue(propertyValue) : 0;

            // Calculating Value restriction
            if (triggerRule.restriction != null || triggerRule.valueAttributeId != 0)
            {
                // The object is loaded only when a restriction must be tested or the trigger
                // compares with another attribute.
                var rowObject = GetReportObjectFromRules(reportId, objectRule);
                if (triggerRule.restriction != null && !RestrictionCleared(triggerRule.restriction, rowObject.GetType(), rowObject))
                    return false;
                if (triggerRule.valueAttributeId != 0)
                {
                    var valuePropertyName = AttributesCache.GetAttributeInfo(reportId, triggerRule.valueAttributeId).attributeName;
                    triggerValue = rowObject.GetType().GetProperty(valuePropertyName).GetValue(rowObject);
                    // The trigger now holds the other attribute's value; NotificationInfo rows
                    // built later from trigger.value record that value rather than the attribute
                    // id.
                    triggerRule.value = triggerValue;
                    if (attribute.valueInfo != ValueInfo.DynamicValue) triggerValue = Convert.ToDouble(triggerValue);
                }
            }

            // Trigger with $in multiple values
            if (triggerValue.GetType() == typeof(List<object>) || triggerValue is Array || triggerValue is JArray)
            {
                foreach (var trigVal in JsonConvert.DeserializeObject<List<object>>(triggerValue.ToJsonString(false)))
                {
                    if (ValidateOperator(propertyValue, trigVal, doubleValue, triggerRule, notificationType,
                        attribute)) return true; // Return true if any criteria met
                }
                return false;
            }
            else
            {
                return ValidateOperator(propertyValue, triggerValue, doubleValue, triggerRule, notificationType,
                        attribute);
            }
        }

        public static bool ValidateOperator(object propertyValue, object triggeringValue, double doubleValue,
            NotificationTrigger triggerRule, NotificationType notificationType, Configurations.Attributes.Attributes attribute)
        {
            // For change types, triggeringValue is the old value and doubleValue is 0, so the
            // increment and decrement branches compare new against old; for other types,
            // doubleValue is the converted current value and triggeringValue is the configured
            // level.
            var isYesOnlyType = attribute.attributeTag == AttributeTag.YesOnly;
            triggeringValue = triggeringValue ?? "";
            switch ((ComparisonOperator)triggerRule.triggerOperator)
            {
                case ComparisonOperator.CriteriaNotMet:
                    // CriteriaNotMet raises when the trimmed text forms differ, with "[]" and "{}"
                    // treated as empty. Example: "[]" against "" does not raise, "A" against "B"
                    // does.
                    string prop = $"{propertyValue}".Trim(), val = $"{triggeringValue}".Trim();
                    if (prop.EqualsAnyOf("[]", "{}")) prop = ""; if (val.EqualsAnyOf("[]", "{}")) val = "";
                    return prop != val;
                case ComparisonOperator.EqualTo:
                    // -> on due will raise notification when date is within 0 - 24h
                    if (notificationType == NotificationType.Ondue)
                        return doubleValue == 0;
                    // YesOnly attribute having one notifier indicates raising notification when value is 1 -> i.e. false to true change
                    else if (notificationType == NotificationType.Info & isYesOnlyType)
                        return doubleValue == 1;
                    // DynamicValue attributes compare as text; all others compare as numbers, so
                    // the trigger value must convert to a double.
                    if (attribute.valueInfo == ValueInfo.DynamicValue) return propertyValue.ToString() == triggeringValue.ToString();
                    else return doubleValue == Convert.ToDouble(triggeringValue);
                case ComparisonOperator.LessThan:
                    // There are three scenarios that less than applies  on
                    if (doubleValue >= 0) // to ignore negative value for date range
                    {
                        // before -> less than raise notification
                        if (notificationType == NotificationType.Before)
                            return doubleValue <= Convert.ToDouble(triggeringValue);
                        // onDecrement - Yesonly & multiselect
                        else if (notificationType == NotificationType.Ondecrement)
                        {
                            // Raises when any old item is missing from the new value, even if the
                            // item count stayed the same. Example: old "a, b" and new "b, c" share
                            // "b" but lost "a", so it raises.
                            if (attribute.attributeTag == AttributeTag.Multiple)
                                // Any item is removed -> there is a possibility of equal numbers (only24 -> only23 old items 1000 new items 1)
                                return GetMultivalueItems(attribute, triggeringValue).Except(GetMultivalueItems(attribute, propertyValue)).ToList().Count > 0;
                            else
                                return GetDoubleValue(propertyValue) < GetDoubleValue(triggeringValue);
                        }
                        else if (doubleValue < Convert.ToDouble(triggeringValue))
                            return true;
                    }
                    return false;
                case ComparisonOperator.LessThanOrEqualTo:
                    // Non-negative and no greater than the level: a date 2 days ahead meets 2, a
                    // date 1 day ago does not.
                    if (doubleValue >= 0)
                    {
                        if (doubleValue <= Convert.ToDouble(triggeringValue))
                            return true;
                    }
                    return false;
                case ComparisonOperator.GreaterThan: // same rule for less than
                    // Onincrement mirrors Ondecrement: added items for multi-value attributes,
                    // otherwise new greater than old, numerically.
                    if (notificationType == NotificationType.Onincrement)
                    {
                        if (attribute.attributeTag == AttributeTag.Multiple)
                            return GetMultivalueItems(attribute, propertyValue).Except(GetMultivalueItems(attribute, triggeringValue)).ToList().Count > 0;
                        else
                            return GetDoubleValue(propertyValue) > GetDoubleValue(triggeringValue);
                    }
                    else if (attribute.valueInfo == ValueInfo.DateTime)
                    {
                        // A past date is measured as days ago. Example: a date 10 days ago gives
                        // -10, and 10 > 7 raises a 7-day trigger.
                        if (doubleValue < 0)
                            return doubleValue * -1 > Convert.ToDouble(triggeringValue);
                    }
                    return doubleValue > Convert.ToDouble(triggeringValue);
                case ComparisonOperator.GreaterThanOrEqualTo: // same rule for less than or equalto
                    // Every date is read as days ago here: 7 days ago gives 7 >= 7 and raises,
                    // while any future date turns negative and fails a non-negative level.
                    if (attribute.valueInfo == ValueInfo.DateTime)
                    {
                        return doubleValue * -1 >= Convert.ToDouble(triggeringValue); // Number of days diff is converted to negative
                    }
                    return doubleValue >= Convert.ToDouble(triggeringValue);
                // Operators not handled above, including InOperator and the GreaterThanEqual and
                // LessThanEqual members, never raise.
                default:
                    return false;
            }
        }
        /// <summary>
        /// Tests a trigger restriction against one object. A null restriction always passes; a
        /// parse that yields null, or any exception, fails. The object is exposed to the query
        /// under its type's short name.
        /// </summary>
        public static bool RestrictionCleared(QueryRule restriction, Type objectType, object rowObject)
        {
            if (restriction == null) return true;
            try
            {
                var expression = QueryGenerator.ParseExpression(restriction.ToJsonString(false), new Dictionary<string, dynamic> { { objectType.Name, rowObject } });
                if (expression == null)
                {
                    Log.Error("expression is null " + expression?.ToJsonString(false));
                    return false;
                }
                bool queryResult = QueryGenerator.CompileQuery(expression);
                Log.Preview($"QueryResult : {queryResult}");
                return queryResult;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }


        /// <summary>
        /// Splits a multi-value attribute into trimmed item strings. BitMask attributes go through
        /// the enum transformer named by dataTransformationTypeString, which must hold a type name
        /// and a key separated by ':'. A result of "-" means no items. Example: "a, b" gives
        /// ["a","b"].
        /// </summary>
        public static List<string> GetMultivalueItems(Configurations.Attributes.Attributes attribute, object value)
        {
            string modifiedValue;
            if (attribute.valueInfo == ValueInfo.BitMask)
            {
                var typeNameAndTransformerKey = attribute.dataTransformationTypeString.Split(':');
                modifiedValue = ValueTransformer.ValueTransformer.EnumTransformer(typeNameAndTransformerKey[0], typeNameAndTransformerKey[1], value);
            }
            else
            {
                modifiedValue = ValueTransformer.ValueTransformer.ArrayTransformer_withComma(value);
            }

            return modifiedValue != "-" ? modifiedValue.Split(',').Select(x => x.Trim()).ToList() : new List<string>();
        }

        public static double GetDoubleValue(object propertyValue)
        {
            if (propertyValue is DateTime)
            {
                var diff = Convert.ToDateTime(propertyValue).Date - DateTime.UtcNow.Date;
                return diff.TotalDays;
            }
            else if (propertyValue is bool)
                return Convert.ToDouble((bool)propertyValue);
            else
                return Convert.ToDouble(propertyValue);
        }

        /// <summary>
        /// Merges the identifiers of many notifications into one In rule per attribute id, so a
        /// single query can load every object in the batch. Values are appended in notification
        /// order without removing duplicates.
        /// </summary>
        public static List<ReportRule> CombineNotificationObjectRules(List<NotificationInfo> notifications)
        {
            Dictionary<int, List<object>> rulesByAttribute = new Dictionary<int, List<object>>();
            foreach (var notification in notifications)
            {
                List<ReportRule> rules = JsonConvert.DeserializeObject<List<ReportRule>>(notification.objectRuleStr);
                foreach (var rule in rules)
                {
                    if (rulesByAttribute.ContainsKey(rule.id))
                        rulesByAttribute[rule.id].Add(rule.value);
                    else
                        rulesByAttribute.Add(rule.id, new List<object> { rule.value });
                }
            }
            var newReportRules = new List<ReportRule>();
            foreach (var item in rulesByAttribute)
            {
                newReportRules.Add(new ReportRule
                {
                    id = item.Key,
                    condition = (int)ComparisonOperator.InOperator,
                    value = item.Value.ToJsonString(false)
                });
            }
            return newReportRules;
        }


        /// <summary>
        /// Builds one In rule per key attribute, pairing the two lists by index, so uniqueValues
        /// needs at least as many entries as primaryAttributes. Example: attribute 12 with value
        /// 345 becomes id 12, In, ["345"] as JSON, or [345] for a number.
        /// </summary>
        public static List<ReportRule> GetObjectIdentifier(List<Configurations.Attributes.Attributes> primaryAttributes, List<object> uniqueValues)
        {
            List<ReportRule> reportRules = new List<ReportRule>();
            for (int i = 0; i < primaryAttributes.Count; i++)
            {
                reportRules.Add(new ReportRule
                {
                    id = primaryAttributes[i].attributeId,
                    condition = (int)ComparisonOperator.InOperator,
                    value = new List<object> { uniqueValues[i] }.ToJsonString(false)
                });
            }

            return reportRules;
        }

        /// <summary>
        /// Followup callback: sends the notification again only if it still exists, its rule is
        /// active, its stored trigger reference still matches one of the event's current triggers,
        /// and followupInfo was supplied. It returns true only when it sent. The "notification"
        /// property must hold a boxed long for the cast.
        /// </summary>
        public static bool FollowupNotify(Followup followup, FollowupInfo followupInfo)
        {
            // Required to get notification from followup log
            // Check whether notification is present
            if (followup.dynamicProperties.ContainsKey("notification"))
            {
                long notificationId = (long)followup.dynamicProperties["notification"];
                if (notificationId > 0)
                {
                    var notification = NotificationInfo.GetNotification(notificationId);
                    if (notification != null)
                    {
                        var eventm = NotificationEvent.GetEvent(notification.eventId);
                        var notifRule = NotificationRule.GetRule(eventm.ruleId);

                        // will be required if multiple triggers are present
                        bool isTriggerPresent = false;
                        // Visits every trigger of the event; the flag stays true once any
                        // reference matches.
                        eventm.ForEachTriggers((trigger, notifType) =>
                        {
                            isTriggerPresent = isTriggerPresent ? isTriggerPresent : notification.GetTriggerReference() == trigger.GetReferenceString(notifType);
                        });

                        if (notifRule.isActive)
                        {
                            if (notification != null & isTriggerPresent)
                            {
                                Log.Preview($"Following up notification {notification.infoId}");
                                if (followupInfo != null)
                                {
                                    SendNotifications(notification.eventId, new List<NotificationInfo> { notification }, followupInfo);
                                    return true;
                                }
                                else
                                {
                                    Log.Error("Followup info not found");
                                }
                            }
                            else
                            {
                                Log.Preview($"Trigger changed in event - {eventm.eventId} for notification - {notification.infoId}");
                            }
                        }
                        else
                        {
                            Log.Preview($"Followup for notification - {notification.infoId} cancelled because rule - {notifRule.ruleId} is not active.");
                        }
                    }
                    else
                    {
                        Log.Preview($"Followup for notification - {notificationId} cancelled because notificationInfo not present.");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tells the rule's callback about a change to an existing notification: resolved, or moved
        /// to another trigger level. No status is written afterwards and the callback's result is
        /// not used.
        /// </summary>
        public static void SendNotificationForStatusUpdate(NotificationEvent notifEvent, NotificationInfo notification, bool isResolved = false, bool isTriggerChanged = false)
        {
            var notifRule = DBService.FetchDatabaseFirstItem<NotificationRule>(Restrictions.Eq(nameof(NotificationRule.ruleId), notifEvent.ruleId));
            object[] parameters = new object[]{
                new NotificationCallBackArguments{
                    rule = notifRule,
                    isStatusUpdate = true,
                    notifications = new List<NotificationInfo> { notification },
                    isResolved = isResolved,
                    isTriggerChanged = isTriggerChanged
                }
            };
            try
            {
                Log.Preview($"Notifying to {notifRule.callBackReferId} ; method - {notifRule.callBackMethod} ; class - {notifRule.callBackMethodClass}");
                var callBackType = ExcelLoader.GetBaseTypeFromClassName(notifRule.callBackMethodClass);
                // An instance is created if possible; if that fails, the instance is null and only
                // a static callback method can still be invoked.
                var methodClassInstance = ExceptionUtil.JustTry(() => Activator.CreateInstance(callBackType));
                var MethodInfo = callBackType.GetMethod(notifRule.callBackMethod);
                var result = (bool)MethodInfo.Invoke(methodClassInstance, parameters);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Unable to call update status method with arguments {parameters.ToJsonString(false)} for notificationRule {notifRule.ruleId}");
            }
        }

        /// <summary>
        /// Delivers one batch for an event through the rule's callback, found by class and method
        /// name. The returned bool sets every notification in the batch to Notified or Error; a
        /// missing callback class or an exception also gives Error. The whole batch is then saved
        /// in bulk.
        /// </summary>
        public static void SendNotifications(long eventId, List<NotificationInfo> notifications, FollowupInfo followupInfo = null)
        {
            bool isFollowup = followupInfo != null;

            Log.Preview($"Sending Notifications count - {notifications.Count} of event - {eventId}");

            var notifEvent = NotificationEvent.GetEvent(eventId);

            var notifRule = DBService.FetchDatabaseFirstItem<NotificationRule>(Restrictions.Eq(nameof(NotificationRule.ruleId), notifEvent.ruleId)); // whenever notification rule is edited, notification event is updated.

            NotificationStatus notifStatus;
            if (notifRule.callBackMethodClass == null)
            {
                Log.Preview($"Unable to notify {notifRule.callBackReferId} as call back Class or method is not present for notificationRule {notifRule.ruleId}");
                notifStatus = NotificationStatus.Error;
            }
            else
            {
                object[] parameters = new object[]{
                    new NotificationCallBackArguments{
                        rule = notifRule,
                        notifications = notifications,
                        followupInfo = followupInfo
                    }
                };
                try
                {
                    Log.Preview($"Notifying to {notifRule.callBackReferId} ; method - {notifRule.callBackMethod} ; class - {notifRule.callBackMethodClass}");
                    var callBackType = ExcelLoader.GetBaseTypeFromClassName(notifRule.callBackMethodClass);
                    var methodClassInstance = ExceptionUtil.JustTry(() => Activator.CreateInstance(callBackType));
                    var MethodInfo = callBackType.GetMethod(notifRule.callBackMethod);
                    var result = (bool)MethodInfo.Invoke(methodClassInstance, parameters);
                    notifStatus = result ? NotificationStatus.Notified : NotificationStatus.Error;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"Unable to call method with arguments {parameters.ToJsonString(false)} for notificationRule {notifRule.ruleId}");
                    notifStatus = NotificationStatus.Error;
                }
            }
            // One outcome for the whole batch: every notification gets the same status, even if
            // the callback handled only some of them.
            foreach (var notification in notifications)
            {
                Log.Preview($"notification obj values - " + notification.objectValues.ToJsonString(false));
                notification.status = (int)notifStatus;
            }
            DBService.BulkSaveOrUpdate(notifications, false);
        }

        /// <summary>
        /// Fetches at most maxResults raw entities of type T inside a new session. Filters come
        /// from a copy of the report config, the details and the rules, and delegation rules are
        /// applied on top. The single criteria goes through CreateMultiCriteria, so the first
        /// element of the outer result is the entity list that callers cast to IList or dynamic.
        /// </summary>
        public static object GetRawObjectsOfType<T>(ReportConfig reportConfig, ReportDetails reportDetails, List<ReportRule> reportRules, int maxResults = 20) where T : class
        {
            ReportConfig reportConfigClone = JsonConvert.DeserializeObject<ReportConfig>(reportConfig.ToJsonString(false));
            using (ISession session = DBService.GetSession(false))
            {
                ICriteria criteria = session.CreateCriteria<T>();
                ReportHelper.UpdateCriteria<T>(criteria, reportConfigClone, reportDetails, reportRules, false, false);
                DelegationRuleManager.UpdateDelegationRules(criteria, true);

                var rawObjects = session.CreateMultiCriteria().Add<T>(criteria.SetFirstResult(0).SetMaxResults(maxResults)).List();
                return rawObjects[0];
            }
        }

        public static bool GetIsNotificationEnabledReport(int reportId) => GetIsNotificationEnabledReport(ReportConfigCache.Get(reportId));
        /// <summary>
        /// The cached allow set wins over the deny set, and either overrides the default. Without
        /// an entry, a report is enabled unless its scheduleType has more than two entries. Both
        /// cache entries must exist, since Contains is called on them directly.
        /// </summary>
        public static bool GetIsNotificationEnabledReport(ReportConfig reportInfo)
        {
            // We need to cache allowed manual allowed reports. If user allows we should update in database again
            var allowedManualNotifReports = CacheManager.Get<HashSet<int>>(NOTIFICATION_MANUAL_ALLOWED_REPORTS);
            var notAllowedManualNotifReports = CacheManager.Get<HashSet<int>>(NOTIFICATION_MANUAL_NOT_ALLOWED_REPORTS);
            if (allowedManualNotifReports.Contains(reportInfo.reportId))
                return true;
            else if (notAllowedManualNotifReports.Contains(reportInfo.reportId))
                return false;
            if (reportInfo.scheduleType != null && reportInfo.scheduleType.Count > 2)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Only reports whose class has a tenant attribute get a filter, and it replaces any
        /// existing globalFilters. A scope that parses supplies its own condition and value.
        /// Otherwise the scope is expanded for the creator into tenant ids joined into an In list.
        /// Example: tenants 4 and 9 give "[4,9]".
        /// </summary>
        public static void UpdateTenantGlobalFilter(string dynamicScope, long createdBy, ReportDetails reportDetails)
        {
            var data = DynamicScopeManager.ParseScopeString(dynamicScope);
            string exValue = "";
            int exCond = 0;
            var reportInfo = ReportConfigCache.Get(reportDetails.reportId);
            Configurations.Attributes.Attributes tenantAttr = GlobalAttributeReference.Get(reportInfo.classType, AppSettings.DelegationControlNameForTenant(reportInfo.classType));
            if (tenantAttr != null)
            {
                if (data != null)
                {
                    exValue = data.filter.value; exCond = data.filter.condition;
                }
                else
                {
                    var tenants = DynamicScopeManager.GetExpandedScopeData(dynamicScope, createdBy);
                    exValue = "[" + string.Join<int>(",", tenants) + "]"; exCond = (int)ComparisonOperator.InOperator;
                }
                reportDetails.globalFilters = new List<ReportRule> {
                    new ReportRule { id = tenantAttr.attributeId,
                    condition = exCond,
                    value = exValue}
                };
            }
        }
    }
}
