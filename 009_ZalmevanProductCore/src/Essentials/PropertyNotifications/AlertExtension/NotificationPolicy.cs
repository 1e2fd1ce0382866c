/*
 * Turns alert policies into notification rules and raises alerts and alert emails from the
 * notifications those rules produce. Policy changes add, replace, delete or toggle the rule stored
 * under the policy's id, with ExecuteTemplate registered as the rule's callback. When the callback
 * fires, or when a preview runs the rule at once, the notifications go through the Execute
 * overloads. These pick one alert for all notifications or one alert per notification, based on
 * the policy's raise method. GetTableContentForNotifications builds report-style rows and filters
 * from stored notifications, and the license check can switch a rule off when the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.AlertExtension
{
    /// <summary>
    /// Stateless helpers; all state lives in the rule store, the policy objects passed in, the
    /// table cache and the notification records.
    /// </summary>
    public class NotificationPolicy
    {
        /// <summary>
        /// The notification event is stored as a JSON string under "notificationEvent" in the
        /// policy's dynamic properties and is deserialized before the rule is built.
        /// </summary>
        public static void AddNotificationRule(AlertPolicy alertPolicy)
        {
            string notificationEventStr = alertPolicy.alertSettings.dynamicProperties["notificationEvent"].ToString();
            var notificationEvent = notificationEventStr.DeserializeFromJson<NotificationEvent>();

            // The JSON round trip gives the rule its own ReportDetails instance; a policy without
            // report details gets an empty one.
            var rd = alertPolicy.reportDetails!=null ? JsonConvert.DeserializeObject<ReportDetails>(alertPolicy.reportDetails.ToJsonString()) : new ReportDetails();

            NotificationRule rule = NotificationRule.New(rd, notificationEvent);
            rule.dynamicScope = alertPolicy.dynamicScope;
            rule.bufferNotification = true;
            // The rule is registered under the policy id with ExecuteTemplate as its callback,
            // which is how ExecuteTemplate later finds its way back to this policy.
            rule.AddRule<AlertPolicy>(ExecuteTemplate, alertPolicy.id, alertPolicy.addedBy, true);
        }

        public static void UpdateNotificationRule(AlertPolicy alertPolicy)
        {
            // Deleting first clears the rule stored under this policy id, so the add that follows
            // replaces it.
            DeleteNotificationRule(alertPolicy);
            AddNotificationRule(alertPolicy);
        }

        public static void DeleteNotificationRule(AlertPolicy alertPolicy)
        {
            NotificationRule.DeleteRule<AlertPolicy>(alertPolicy.id);
        }

        /// <summary>
        /// Status 0 enables the rule and any other value disables it, so 0 gives true and 1 or 2
        /// gives false.
        /// </summary>
        public static void UpdateStatus(long policyId, int status)
        {
            if (status == 0)
                NotificationRule.UpdateStatus<AlertPolicy>(policyId, true);
            else
                NotificationRule.UpdateStatus<AlertPolicy>(policyId, false);
        }

        /// <summary>
        /// Runs the policy's rule right away and returns the number of alerts raised, or 0 when the
        /// rule yields no notifications.
        /// </summary>
        public static int Execute(AlertPolicy alertPolicy,bool tempTrigger = false)
        {
            int alertsCount = 0;
            string notificationEventStr = alertPolicy.alertSettings.dynamicProperties["notificationEvent"].ToJsonString();
            var notificationEvent = notificationEventStr.DeserializeFromJson<NotificationEvent>();
            var dynamicProperties = alertPolicy.alertSettings.dynamicProperties;
            var notificationTemplateId = dynamicProperties.ContainsKey("notificationTemplateId") ? Convert.ToInt32(dynamicProperties["notificationTemplateId"]) : 0;

            // A deep copy keeps the transient rule built below from changing the policy's own
            // report details.
            var rd = alertPolicy.reportDetails.DeepCopy();

            NotificationRule tempRule = new NotificationRule();
            // In temp mode (preview) a throwaway rule is built from the policy; otherwise the
            // first rule registered for the policy id is used.
            if (tempTrigger)
            {
                tempRule = NotificationRule.New(rd, notificationEvent);
                tempRule.dynamicScope = alertPolicy.dynamicScope;
            }
            else
            {
                tempRule = NotificationRule.GetAddedRules<AlertPolicy>(alertPolicy.id).FirstOrDefault();
            }
           
            // The tempTrigger flag is passed on, so the notification service can treat a preview
            // run differently from a real one.
            var notifications = NotificationService.ExecuteNotificationRule(tempRule,false,tempTrigger);

            Log.Preview("Received notificationRule: "+tempRule.ToJsonString());

            // Alerts are only created when at least one notification came back; a null or empty
            // list leaves the count at 0.
            if (notifications != null && notifications.Count > 0)
            {
                Log.Info($"Generated followup notifications count : {notifications.Count} list: {notifications.ToJsonString()}");
                alertsCount = Execute(notifications,notificationEvent,alertPolicy, tempTrigger);
            }

            return alertsCount;
        }

        /// <summary>
        /// Callback for registered rules. Status-update callbacks do nothing and report success;
        /// other callbacks raise alerts and return false on a missing license or any exception.
        /// </summary>
        public static bool ExecuteTemplate(NotificationCallBackArguments callBackArguments)
        {
            if (!callBackArguments.isStatusUpdate)
            {
                var notifications = callBackArguments.notifications;
                // The event and rule are looked up from the first notification, so the callback
                // expects a non-empty list whose items share that event.
                var notificationEvent = NotificationEvent.GetEvent(notifications[0].eventId);
                var notificationRule = NotificationRule.GetRule(notificationEvent.ruleId);

                // Without the on-change alerts license, the rule is disabled so it stops firing,
                // and the callback reports failure.
                if (!IsOnchangeAlertLicenseActive())
                {
                    notificationRule.UpdateStatus(false);
                    return false;
                }

                try
                {
                    // The rule's authorId is read as the alert policy id.
                    AlertPolicy alertPolicy = AlertPolicyHandler.GetAlertPolicy(Convert.ToInt64(notificationRule.authorId));

                    // Each run is tracked as a ScheduledAlertJob task keyed by the policy id; the
                    // task context scope wraps Start, the alert run and Finish.
                    var taskInfo = TaskInfo.Get<ScheduledAlertJob>((int)alertPolicy.id, 0);
                    taskInfo.PrepareNew(alertPolicy.addedBy, alertPolicy.name, 0);

                    using (var taskCtx = TaskContext.SetTaskContext(taskInfo))
                    {

                        taskInfo.Start();
                        var count = Execute(notifications, notificationEvent, alertPolicy);

                        // The execution time is written to the policy and then put back into the
                        // table cache.
                        alertPolicy.recentExecution = DateTime.UtcNow;
                        TableCache.Put<AlertPolicy>(alertPolicy, true);
                        taskInfo.Finish(new TaskResult(true, taskInfo.progressInfo));
                    }
                }
                catch (Exception e)
                {   
                    Log.Exception(e, "Unable to generate notification alert");
                    return false;
                }            
                return true;
            }
            else
                return true;
            
        }

        /// <summary>
        /// Policies set to Multiple raise one alert per notification; any other raise method folds
        /// all notifications into one alert.
        /// </summary>
        public static int Execute(List<NotificationInfo> notifications, NotificationEvent notifEvent, AlertPolicy alertPolicy, bool tempTrigger = false)
        {
            if (alertPolicy.alertSettings.alertRaiseMethod == AlertRaiseMethod.Multiple)
                return TriggerMultipleAlert(notifications, notifEvent, alertPolicy, tempTrigger);
            return TriggerSingleAlert(notifications, notifEvent, alertPolicy, tempTrigger);
        }
        /// <summary>
        /// Raises one alert (number 1) with one sub-alert per notification, sends a single mail and
        /// returns 1. For example, 3 notifications give one alert with sub-alerts 1, 2 and 3.
        /// </summary>
        public static int TriggerSingleAlert(List<NotificationInfo> notifications, NotificationEvent notifEvent, AlertPolicy alertPolicy, bool tempTrigger)
        {
            int alertsCount = 0;
            var reportDetails = alertPolicy.reportDetails;
            // The alert period runs from now to now plus AlertScheduler.MIN_FIRE_INTERVAL minutes.
            Dictionary<string, DateTime> alertPeriodRange = new Dictionary<string, DateTime>
            {
                { AlertEngine.START_DATE_TIME, DateTime.UtcNow },
                { AlertEngine.END_DATE_TIME, DateTime.UtcNow.AddMinutes(AlertScheduler.MIN_FIRE_INTERVAL) }
            };

            List<SubAlerts> subAlerts = new List<SubAlerts>();
            // The message is built from the first notification plus the total count, using a fresh
            // rule around the event instead of the policy's stored rule.
            var message = NotificationUtil.GetUtilForNotification(notifications[0],tempTrigger, 
                    NotificationRule.New(new ReportDetails(), notifEvent)).GetNotificationMessage(notifications[0],notifications.Count);
            var alert = Alerts.CreateAlert(alertPolicy, ++alertsCount, reportDetails, message, alertPeriodRange);

            for (int i = 0; i < notifications.Count; i++)
            {
                // Each sub-alert stores the notification's rule string and new value; on-change
                // notifications also carry the old value.
                var dynamicProps = new Dictionary<string, Object>
                {
                    ["reportRules"] = notifications[i].objectRuleStr,
                    ["value"] = notifications[i].newValue
                };
                if (notifications[i].notificationType == NotificationType.Onchange)
                    dynamicProps.Add("oldValue", notifications[i].oldValue);

                var subAlert = SubAlerts.CreateAlert(alertPolicy, i + 1, 0, reportDetails, alert.alertId, dynamicProps.ToJsonString(), alertPeriodRange);
                subAlerts.Add(subAlert);

                // Notifications are marked as notified in memory; the save further down only
                // happens outside temp mode.
                notifications[i].status = (int)NotificationStatus.Notified;
                notifications[i].recentNotifiedAt = DateTime.UtcNow;
            }

            AlertHandler.SendAlertMail(alertPolicy, alert, subAlerts);
            if (alertsCount > 0)
            {
                alertPolicy.lastTriggeredTime = DateTime.UtcNow;
                AlertHandler.UpdateAlertsCount(alertPolicy, alertsCount);
            }

            // Previews skip the save, so running a preview does not change stored notification
            // status.
            if(!tempTrigger)
                DBService.BulkSaveOrUpdate(notifications);

            return alertsCount;
        }
        /// <summary>
        /// Raises a separate alert and mail for each notification, numbering the alerts 1..n; every
        /// alert gets exactly one sub-alert numbered 1. Notification status is not updated or saved
        /// on this path.
        /// </summary>
        public static int TriggerMultipleAlert(List<NotificationInfo> notifications, NotificationEvent notifEvent, AlertPolicy alertPolicy, bool tempTrigger)
        {
            int alertsCount = 0;
            var reportDetails = alertPolicy.reportDetails;
            Dictionary<string, DateTime> alertPeriodRange = new Dictionary<string, DateTime>
            {
                { AlertEngine.START_DATE_TIME, DateTime.UtcNow },
                { AlertEngine.END_DATE_TIME, DateTime.UtcNow.AddMinutes(AlertScheduler.MIN_FIRE_INTERVAL) }
            };

            // The name attribute lookup is only used to log when it is missing; alerts are still
            // raised.
            var attributeList = AttributesCache.GetAttributeInfo(reportDetails.reportId, AttributesCache.GetNameProperty(ReportConfigCache.GetPersistentModel(reportDetails.reportId)), false);
            if (attributeList == null)
                Log.Info("Unable to get Name Attribute for the persistentModel " + ReportConfigCache.GetPersistentModel(reportDetails.reportId));
            // One util, chosen from the first notification, builds the messages for every
            // notification in the list.
            var util = NotificationUtil.GetUtilForNotification(notifications[0], false);
            foreach (var notificationInfo in notifications)
            {
                // This writes into the policy's own report details object, so after the loop it
                // holds the filters of the last notification.
                reportDetails.intelligentFilters = JsonConvert.DeserializeObject<List<ReportRule>>(notificationInfo.objectRuleStr);

                var message = util.GetNotificationMessage(notificationInfo);
                var alert = Alerts.CreateAlert(alertPolicy, ++alertsCount, reportDetails, message, alertPeriodRange);

                var dynamicProps = new Dictionary<string, Object>();
                dynamicProps.Add("reportRules", notificationInfo.objectRuleStr);
                var subAlert = SubAlerts.CreateAlert(alertPolicy, 1, 0, reportDetails, alert.alertId, dynamicProps.ToJsonString(), alertPeriodRange);

                AlertHandler.SendAlertMail(alertPolicy, alert, new List<SubAlerts> { subAlert });
            }

            if (alertsCount > 0)
            {
                alertPolicy.lastTriggeredTime = DateTime.UtcNow;
                AlertHandler.UpdateAlertsCount(alertPolicy, alertsCount);
            }

            return alertsCount;
        }

        /// <summary>
        /// Runs the policy in temp mode and packs the result for the preview response. The fired
        /// and last-executed times stay at DateTime's default unless at least one alert was raised.
        /// </summary>
        public static Dictionary<string, object> Preview(AlertPolicy alertPolicy, List<DateTime> alertPeriodRange)
        {
            Log.Info(alertPolicy.idForLog+" Start");
            int alertsForPreview = 0;
            var firedON = new DateTime();
            var lastExecuted = new DateTime();
            var noDataToShow = false;
            int maximumRowCount = 0;
            var reportDetail = ReportConfigCache.Get(alertPolicy.reportDetails.reportId);
            var filterProperty = reportDetail.GetIntelligentFilterColumn();
            alertsForPreview = Execute(alertPolicy, true);
            if (alertsForPreview > 0)
            {
                firedON = DateTime.UtcNow;
                lastExecuted = DateTime.UtcNow;
            }
            return Alerting.PolicyExecution.PolicyExecutionCommonUtil.GetDictionaryToReturn(alertPolicy.alertSettings.type, alertsForPreview, firedON, lastExecuted, noDataToShow, maximumRowCount);
        }

        /// <summary>
        /// Builds a report-shaped result (rows, columns, filters) for the rows behind a set of
        /// notifications. Each notification's row has the watched property's cell replaced by the
        /// notification's new value.
        /// </summary>
        public static Dictionary<string, object> GetTableContentForNotifications(int reportId, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes property, List<NotificationInfo> notifications)
        {
            var affectedResults = new List<Dictionary<int, object>>();
            var affectedRawResults = new List<Dictionary<int, object>>();
            var reportConfig = ReportConfigCache.Get(reportId);

            var selectedColumnList = new List<Dictionary<string, object>>();
            var reportToFiltersForClient = new object();
            ReportDetails details = new ReportDetails();
            bool onChangeInDisplay = false;
            // Passed by ref to the report call below, which may change it.
            long recordLimit = 20;
            var fetchIntelligenceFilters = new Dictionary<int, List<object>>();
            var persitentModelinfo = PersistentModelInfo.Items[ReportConfigCache.GetPersistentModel(reportId)];
            Attributes emptyAttribute = new Attributes() { attributeId = -1 };
            // Candidate columns are the model's main display column, its id column, a -1
            // placeholder and the watched property.
            var columnsToDisplay = new List<Attributes> { AttributesCache.GetAttributeInfo(reportId, persitentModelinfo.mainColumnForDisplay), AttributesCache.GetAttributeInfo(reportId, persitentModelinfo.mainColumnForDisplayId), emptyAttribute, property };
            foreach (var notificationInfo in notifications)
            {
                var tmpRowRules = JsonConvert.DeserializeObject<List<ReportRule>>(notificationInfo.objectRuleStr);

                // Each rule value is a JSON array; its first element is collected under the rule
                // id. For example, two notifications with rule 5 values ["a"] and ["b"] give 5 →
                // ["a","b"].
                foreach (var tmp in tmpRowRules)
                {
                    var filterProperty = JsonConvert.DeserializeObject<List<object>>(tmp.value);
                    if (filterProperty != null)
                    {
                        if (fetchIntelligenceFilters.ContainsKey(tmp.id))
                            fetchIntelligenceFilters[tmp.id].Add(filterProperty[0]);
                        else
                            fetchIntelligenceFilters.Add(tmp.id, new List<object> { filterProperty[0] });
                    }
                }
                details.intelligentFilters = tmpRowRules;

                // The report is run with this notification's rules as intelligent filters; rows[0]
                // and sbmAlertsdetails[0] below assume it returns at least one row.
                var sbmalertsRes = (ReportsResult)ReportHelper.GetReport(0, ref recordLimit, reportId, null, 0, details, null, null, -1,true,false, "row");
                // The generic raw-object method is called through reflection with the report's
                // class type, so the value transformer gets the typed object.
                var sbmAlertsdetails = (System.Collections.IList)NotificationService.getRawObjectsOfTypeMethodInfo.MakeGenericMethod(reportConfig.classType).Invoke(null, new object[] { reportConfig, details, tmpRowRules, 1 });
                // CompactItems holds display values and RawCompactItems holds raw values; both are
                // read by reflection because the paged list type varies.
                var rowsConfigset = (List<Dictionary<int, object>>)sbmalertsRes.pagedList.GetType().GetProperty("CompactItems").GetValue(sbmalertsRes.pagedList);
                var rows = (List<Dictionary<int, object>>)sbmalertsRes.pagedList.GetType().GetProperty("RawCompactItems").GetValue(sbmalertsRes.pagedList);
                var propertyNewValue = notificationInfo.newValue;
                var transformPropertyNewValue = ValueTransformer.ValueTransformer.Transform(reportConfig.reportId, property.attributeId, propertyNewValue, sbmAlertsdetails[0]);

                // The raw row gets the notification's new value, and the display row gets its
                // transformed form.
                rows[0][property.attributeId] = propertyNewValue;
                rowsConfigset[0][property.attributeId] = transformPropertyNewValue;

                // On-change rows also get the new value under key -1, and the flag lets
                // negative-id columns through the column filter below.
                if (notificationInfo.notificationType == NotificationType.Onchange)
                {
                    onChangeInDisplay = true;
                    rows[0].Add(-1, propertyNewValue);
                    rowsConfigset[0].Add(-1, transformPropertyNewValue);
                }
                affectedRawResults.AddRange(rows);
                affectedResults.AddRange(rowsConfigset);
                // Only the last notification's client filters and report details end up in the
                // result.
                reportToFiltersForClient = sbmalertsRes.reportsToFiltersForClient;
                details = sbmalertsRes.reportDetails;
            }

            foreach (var item in columnsToDisplay)
            {
                if (item != null)
                {
                    // Columns that are null are logged and skipped. The -1 placeholder is always
                    // skipped, and other negative ids are kept only when an on-change notification
                    // was seen.
                    if (item.attributeId == -1 || (item.attributeId < 0 && !onChangeInDisplay))
                        continue;
                    selectedColumnList.Add(new Dictionary<string, object> { { "attributeId", item.attributeId }, { "priority", 0 }, { "sortBy", 0 }, { "sortByPriority", 0 }, { "attributeDisplayName", item.attributeDisplayName }, { "width", 150} });
                }
                else
                {
                    Log.Info("Attribute name is null in columns to display " + columnsToDisplay.ToJsonString());
                }
            }
            var fetchFilters = new List<ReportRule>();
            foreach (var keyValPair in fetchIntelligenceFilters)
            {
                // Each rule id becomes one Is filter whose value is the JSON array of the values
                // collected for that id.
                fetchFilters.Add(new ReportRule() { id = keyValPair.Key, condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Is, value = keyValPair.Value.ToJsonString() });
            }
            // The keys mirror a report response so the rows and filters can be shown like a normal
            // report.
            return new Dictionary<string, object>
            {
                { "reportsToFiltersForClient", reportToFiltersForClient },
                {"reportDetails", details },
            {"pagedList" ,new Dictionary<string, object> { { "CompactItems", affectedResults}, { "RawCompactItems", affectedRawResults} }},
            { "selectedColumnList", selectedColumnList },
            { "filtersInfo",new Dictionary<string, List<ReportRule>> { { reportConfig.displayPersistentModelName, fetchFilters } } }
            };
        }

        public static bool IsOnchangeAlertLicenseActive()
        {
            // The feature pack name is the alerts feature and the on-change alerts feature joined
            // by a dot; a missing pack counts as not allowed.
            var featurePack = LicenseManagement.GetFeaturePack(FeatureNames.AlertsFeature + "." + FeatureNames.OnChangeAlerts, "", 0);
            return featurePack != null ? featurePack.isAllowed : false;
        }
    }
}
