/*
 * Loads default notification settings from spreadsheet sheets into static lookup tables and stores
 * the default notification rules in the database. Initialize first fills NotificationUtil's mail
 * template, mail structure, operator mapping and trigger helper tables from a fixed config file.
 * It then reads the given file's NotificationTrigger, NotificationEvent and NotificationRule
 * sheets in that order, because each stage groups its rows for the next: triggers by event id,
 * events by rule id, and rules take their events before AddRule runs. Error text flows through the
 * same stages and ends in ruleErrorMessages. Further helpers cache the allowed report ids, delete
 * stored default rules and clear the notification tables with raw SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    public class DefaultNotificationLoader
    {
        /// <summary>
        /// Triggers nested as event id, then notification type as int, then trigger operator as
        /// int, then the list of triggers; for example an After trigger for event 5 with no
        /// operator is stored under [5][(int)After][(int)Exceeding].
        /// </summary>
        private static Dictionary<long, Dictionary<int, Dictionary<int, List<NotificationTrigger>>>> defaultTriggers;
        /// <summary>
        /// Created anew by each Initialize call and null before the first one; holds the error
        /// lines of rules whose load reported problems, keyed by callBackReferId, each group
        /// starting with its rule's header line.
        /// </summary>
        public static Dictionary<string, List<string>> ruleErrorMessages;

        /// <summary>
        /// Default operator on specific notification type
        /// </summary>
        /// <param name="notifType"></param>
        public static ComparisonOperator GetDefaultOperatorForType(NotificationType notifType) => notifType switch
        {
            NotificationType.After => ComparisonOperator.Exceeding,
            NotificationType.Before => ComparisonOperator.Remaining,
            NotificationType.Onchange => ComparisonOperator.EqualTo,
            NotificationType.Onincrement => ComparisonOperator.GreaterThan,
            NotificationType.Ondecrement => ComparisonOperator.LessThan,
            _ => ComparisonOperator.Empty
        };

        /// <summary>
        /// Loads default notification rule in resources/essentials/notification/notificationRules.xls in DB
        /// </summary>
        /// <param name="configFile"></param>
        public static void Initialize(string configFile)
        {
            Log.Info("Loading Default NotificationRules");

            // Clearing stored default rules first means the version check in the rule stage finds
            // no existing rule, so every sheet rule is added again.
            if (AppConfig.IsDevMode) DeleteDefaultRules(); //remove rules with ids -ve

            // Both static tables are replaced on each call, so a repeated Initialize drops earlier
            // triggers and error messages.
            defaultTriggers = new Dictionary<long, Dictionary<int, Dictionary<int, List<NotificationTrigger>>>>();
            ruleErrorMessages = new Dictionary<string, List<string>>();
            // Per-call error maps carry messages forward: trigger errors by event id, then event
            // errors by rule id, read by the rule stage.
            Dictionary<long, List<string>> triggerErrorMsg = new Dictionary<long, List<string>>();
            Dictionary<long, List<string>> eventErrorMsg = new Dictionary<long, List<string>>();
            Dictionary<long, Dictionary<int, NotificationEvent>> defaultEvents = new Dictionary<long, Dictionary<int, NotificationEvent>>();

            // A failure in the default configs is only logged, and the trigger, event and rule
            // sheets are still loaded.
            try
            {
                LoadNotificationDefaultConfigs();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to load Notification configs");
            }
            
            // Triggers are read first because the event stage looks its triggers up in
            // defaultTriggers.
            ExcelLoader.LoadExcelSheet1<NotificationTrigger>(configFile, "NotificationTrigger", (trigger) =>
            {
                try
                {
                    long eventId = trigger.eventId;
                    // The text from GetDefaultNotificationType must parse as a NotificationType
                    // name; otherwise the trigger is not stored and an error is recorded under its
                    // event id.
                    if (Enum.TryParse<NotificationType>(trigger.GetDefaultNotificationType(), out NotificationType notifType))
                    {
                        trigger.notificationType = (int)notifType;
                        trigger.isEnabled = true;
                        // Only an Empty operator is replaced by the type's default; an operator
                        // given in the sheet is kept.
                        if (trigger.triggerOperator == (int)ComparisonOperator.Empty) trigger.triggerOperator = (int)GetDefaultOperatorForType(notifType);
                        trigger.InitMailContent();
                        // Missing levels of the nested table are created before the trigger is
                        // appended, so several triggers can share one event, type and operator.
                        if (!defaultTriggers.ContainsKey(eventId)) defaultTriggers.Add(eventId, new Dictionary<int, Dictionary<int, List<NotificationTrigger>>>());
                        if (!defaultTriggers[eventId].ContainsKey((int)notifType)) defaultTriggers[eventId].Add((int)notifType, new Dictionary<int, List<NotificationTrigger>>());
                        if (!defaultTriggers[eventId][(int)notifType].ContainsKey(trigger.triggerOperator)) defaultTriggers[eventId][(int)notifType].Add(trigger.triggerOperator, new List<NotificationTrigger>());
                        defaultTriggers[eventId][(int)notifType][trigger.triggerOperator].Add(trigger);
                    }
                    else
                    {
                        // A fresh list is made when the event has no entry yet or its entry is
                        // null.
                        if (!triggerErrorMsg.ContainsKey(eventId) || triggerErrorMsg[eventId] == null) triggerErrorMsg[eventId] = new List<string>();
                        triggerErrorMsg[eventId].Add($"Notification type defined {trigger.GetDefaultNotificationType()} is incorrect or not supported by the attribute, for event {eventId}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Unable to load trigger " + trigger.ToJsonString());
                }
                // Each row returns true, also after a logged exception, so one bad trigger row
                // does not change how the remaining rows are handled.
                return true;
            });

            // Events are read second, after all triggers are grouped, and before rules, which pick
            // them up from defaultEvents.
            ExcelLoader.LoadExcelSheet1<NotificationEvent>(configFile, "NotificationEvent", (notifEvent) =>
            {
                try
                {
                    notifEvent.eventTriggers = defaultTriggers[notifEvent.eventId];
                    if (notifEvent.eventTriggers != null)
                    {
                        // Events are grouped by rule id and then attribute id; a later row with
                        // the same rule and attribute ids replaces the earlier one.
                        if (defaultEvents.ContainsKey(notifEvent.ruleId))
                        {
                            defaultEvents[notifEvent.ruleId][notifEvent.attributeId] = notifEvent;
                        }
                        else
                        {
                            defaultEvents[notifEvent.ruleId] = new Dictionary<int, NotificationEvent>() { [notifEvent.attributeId] = notifEvent };
                        }
                    }
                    else
                    {
                        // The rule's error list first receives any trigger errors recorded for
                        // this event, then an event-level message.
                        if (!eventErrorMsg.ContainsKey(notifEvent.ruleId) || eventErrorMsg[notifEvent.ruleId] == null) eventErrorMsg[notifEvent.ruleId] = new List<string>();
                        if (triggerErrorMsg.ContainsKey(notifEvent.eventId)) eventErrorMsg[notifEvent.ruleId].AddRange(triggerErrorMsg[notifEvent.eventId]);
                        eventErrorMsg[notifEvent.ruleId].Add($"Notification triggers defined incorrectly or id not mapped correctly for event {notifEvent.eventId}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Unable to load default rule " + notifEvent.ToJsonString());
                }
                return true;
            });

            // Rules are read last so each can be given its grouped events.
            ExcelLoader.LoadExcelSheet1<NotificationRule>(configFile, "NotificationRule", (rule) =>
            {
                // Stored default rules are looked up under the negated sheet id, so sheet rule 12
                // is matched against a stored ruleId of -12.
                NotificationRule existingRule = DBService.FetchDatabaseFirstItem<NotificationRule>(Restrictions.Eq("ruleId", rule.ruleId * -1));
                // A rule is loaded only when none is stored or the sheet version is higher: stored
                // version 2 with sheet version 3 is loaded, sheet version 2 is skipped and records
                // no error.
                if (existingRule == null || existingRule.version < rule.version)
                {
                    // The list starts with one header line, so a count above one means AddRule or
                    // the branch below added at least one real message.
                    List<string> error = new List<string>() { $"Error loading reminder rule - {rule.ruleId}" };
                    try
                    {
                        // When no event row was grouped under this rule id, no events are set and
                        // the null branch below records the error for this rule.
                        rule.notificationEvents = defaultEvents.ContainsKey(rule.ruleId) ? defaultEvents[rule.ruleId] : null;
                        // A row without report details gets one carrying only its reportId.
                        rule.reportDetails = rule.reportDetails ?? new ReportDetails() { reportId = rule.reportId };
                        if (rule.notificationEvents != null)
                        {
                            rule.AddRule<NotificationRule>(null, null, 0, isDefault: true, errorMsg: error); //Error list is created to log errors if it happens, if success then this list is ignored
                        }
                        else
                        {
                            if (eventErrorMsg.ContainsKey(rule.ruleId)) error.AddRange(eventErrorMsg[rule.ruleId]);
                            error.Add($"Notification events defined incorrectly or id not mapped correctly for rule {rule.ruleId}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "Unable to load default rule " + rule.ToJsonString());
                        // After an exception the rule's errors are not added to ruleErrorMessages;
                        // only the exception log remains.
                        return false;
                    }
                    if (error.Count > 1)
                    {
                        Log.Error(string.Join("\n", error));
                        // Rules sharing one callBackReferId append to the same list; a missing or
                        // null entry is replaced by a new list.
                        if (!ruleErrorMessages.ContainsKey(rule.callBackReferId) || ruleErrorMessages[rule.callBackReferId] == null) ruleErrorMessages[rule.callBackReferId] = new List<string>();
                        ruleErrorMessages[rule.callBackReferId].AddRange(error);
                    }
                }
                return true;
            });

            // Runs once all three sheets are processed.
            NotificationService.LoadEventAttributesToTrack();
        }

        /// <summary>
        /// Default notification configs <c>NotificationRule</c>
        /// </summary>
        public static void LoadNotificationDefaultConfigs()
        {
            Log.Info("Loading Default NotificationDefaultConfig");

            // The file name is fixed inside the Essentials config directory and does not depend on
            // the file passed to Initialize.
            string configFile = Plugin.Essentials.configDirectory + "/NotificationDefaultConfig.xls";

            // All five tables are replaced by empty ones, so rows from an earlier load do not
            // remain.
            NotificationUtil.defaultMailTemplateIds = new Dictionary<int, Dictionary<NotificationType, Dictionary<AttributeTag, Dictionary<MailTemplateType, int>>>>();
            NotificationUtil.defaultMailContents = new Dictionary<int, Dictionary<string, Dictionary<string, string>>>();
            NotificationUtil.mailStructures = new Dictionary<int, Dictionary<string, string>>();
            NotificationUtil.operatorsMappings = new Dictionary<int, Dictionary<NotificationType, OperatorsMapping>>();
            NotificationUtil.triggerUtils = new Dictionary<int, Dictionary<NotificationType, Dictionary<AttributeTag, TriggerUtil>>>();


            // LoadDefaultTriggerUtils loads the operator mappings itself before its own sheet,
            // since trigger helpers derive operator names from them.
            PrepareCommonMailContent(configFile);
            PrepareDefaultStructures(configFile);
            LoadDefaultTriggerUtils(configFile);
        }

        /// <summary>
        /// Load allowed reports for manual notification(Reminder rules can be created from these reports).
        /// </summary>
        public static void LoadAllowedReports()
        {
            try
            {
                // Reports whose hideEditOption is set go to the not-allowed set, all others to the
                // allowed set; both sets are cached only after the whole sheet is read.
                HashSet<int> allowedReports = new HashSet<int>();
                HashSet<int> notAllowedList = new HashSet<int>();
                Log.Info("Loading Allowed Report Ids.");
                // Read from the Office365 plugin's config directory, not the Essentials one used
                // by the other loaders.
                string notificationRule = Plugin.Office365.configDirectory + "/notificationRules.xls";
                ExcelLoader.LoadExcelSheet1<Essentials.Reporting.Configuration.ReportConfig>
                    (notificationRule, "AllowedReports", (reportInfo) =>
                    {
                        if (reportInfo.hideEditOption) notAllowedList.Add(reportInfo.reportId); else allowedReports.Add(reportInfo.reportId);

                        return true;
                    });
                CacheManager.Put(NotificationService.NOTIFICATION_MANUAL_ALLOWED_REPORTS, allowedReports, true);
                CacheManager.Put(NotificationService.NOTIFICATION_MANUAL_NOT_ALLOWED_REPORTS, notAllowedList, true);
            }
            catch (Exception ex)
            {
                // When loading fails before the cache writes, the cache entries are left as they
                // were.
                Log.Exception(ex, "Failed to load Reminder allowed reports");
            }
        }

        public static void LoadDefaultTriggerUtils(string configFile)
        {
            // Operator mappings must be in place first, because rows without operator names derive
            // them from the mapping for their type and config type.
            LoadSupportedOperatorMapping(configFile);
            ExcelLoader.LoadExcelSheet1<TriggerUtil>(configFile, "TriggerUtil", (triggerUtil) => {
            try
            {
                // Operator names are built from the mapping's operators, each converted by
                // StringUtil.CamelCaseToSpaceSeparated and keyed by the operator's int value; with
                // no mapping the result is an empty dictionary, not null.
                if (triggerUtil.operatorNames == null)
                {
                    Dictionary<ComparisonOperator, string> operatorNames = new Dictionary<ComparisonOperator, string>();
                    OperatorsMapping opMapping = NotificationUtil.GetOperatorsMapping(triggerUtil.notifType, triggerUtil.configType);
                    if (opMapping != null)
                    {
                        foreach (ComparisonOperator comparisonOperator in opMapping.operators)
                        {
                            operatorNames[comparisonOperator] = StringUtil.CamelCaseToSpaceSeparated(comparisonOperator.ToString());
                        }
                    }
                    triggerUtil.operatorNames = operatorNames.ToDictionary(x => (int)x.Key, x => x.Value);
                }
                // Missing config type and notification type levels are created; a later row with
                // the same config type, notification type and attribute tag replaces the earlier
                // one.
                if (!NotificationUtil.triggerUtils.ContainsKey(triggerUtil.configType)) NotificationUtil.triggerUtils[triggerUtil.configType] = new Dictionary<NotificationType, Dictionary<AttributeTag, TriggerUtil>>();
                if (!NotificationUtil.triggerUtils[triggerUtil.configType].ContainsKey(triggerUtil.notifType)) NotificationUtil.triggerUtils[triggerUtil.configType][triggerUtil.notifType] = new Dictionary<AttributeTag, TriggerUtil>();
                NotificationUtil.triggerUtils[triggerUtil.configType][triggerUtil.notifType][triggerUtil.attributeTag] = triggerUtil;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unable to load default rule " + triggerUtil.ToJsonString());
                // A failing row is logged and returns false.
                return false;
            }
            return true;
            });
        }

        public static void LoadSupportedOperatorMapping(string configFile)
        {
            ExcelLoader.LoadExcelSheet1<OperatorsMapping>(configFile, "OperatorsMapping", (mapping) => {
                try
                {
                    // Mappings are keyed by config type, then notification type; a later row with
                    // the same pair replaces the earlier one.
                    if (!NotificationUtil.operatorsMappings.ContainsKey(mapping.configType)) NotificationUtil.operatorsMappings[mapping.configType] = new Dictionary<NotificationType, OperatorsMapping>();
                    NotificationUtil.operatorsMappings[mapping.configType][mapping.notifType] = mapping;
                }
                catch
                {
                    return false;
                }
                return true;
            });
        }

        public static void PrepareDefaultStructures(string configFile)
        {
            ExcelLoader.LoadExcelSheet1<MailStructure>(configFile, "MailStructure", (structure) => {
                try
                {
                    // Structures are keyed by config type, then structure name; a repeated name
                    // keeps the last row's data.
                    if (!NotificationUtil.mailStructures.ContainsKey(structure.configType)) NotificationUtil.mailStructures[structure.configType] = new Dictionary<string, string>();
                    NotificationUtil.mailStructures[structure.configType][structure.structureName] = structure.structureData;
                }
                catch
                {
                    return false;
                }
                return true;
            });
        }

        public static void PrepareCommonMailContent(string configFile)
        {
            ExcelLoader.LoadExcelSheet1<DefaultMailContent>(configFile, "DefaultMailContent", (mailContent) => {
                try
                {
                    // Only rows whose templateType holds a MailTemplateType value are stored;
                    // other rows are logged and return false.
                    if (mailContent.templateType is MailTemplateType templateType)
                    {
                        // Template ids are nested by config type, notification type, attribute tag
                        // and template type, with missing levels created on the way.
                        if (!NotificationUtil.defaultMailTemplateIds.ContainsKey(mailContent.configType)) NotificationUtil.defaultMailTemplateIds[mailContent.configType] = new Dictionary<NotificationType, Dictionary<AttributeTag, Dictionary<MailTemplateType, int>>>();
                        if (!NotificationUtil.defaultMailTemplateIds[mailContent.configType].ContainsKey(mailContent.notificationType)) NotificationUtil.defaultMailTemplateIds[mailContent.configType][mailContent.notificationType] = new Dictionary<AttributeTag, Dictionary<MailTemplateType, int>>();
                        if (!NotificationUtil.defaultMailTemplateIds[mailContent.configType][mailContent.notificationType].ContainsKey(mailContent.attributeTag)) NotificationUtil.defaultMailTemplateIds[mailContent.configType][mailContent.notificationType][mailContent.attributeTag] = new Dictionary<MailTemplateType, int>(); ;
                        NotificationUtil.defaultMailTemplateIds[mailContent.configType][mailContent.notificationType][mailContent.attributeTag][mailContent.templateType] = mailContent.templateId;

                        // The content key joins the int values with "|"; for example type 1, tag
                        // 2, template type 0 and template id 7 give "1|2|0|7".
                        string key = string.Join("|", new List<int>() { (int)mailContent.notificationType, (int)mailContent.attributeTag, (int)templateType, mailContent.templateId });
                        Dictionary<string, string> value = new Dictionary<string, string>
                        {
                            ["triggerContent"] = mailContent.triggerContent,
                            ["followupContent"] = mailContent.followupContent
                        };
                        // Contents are grouped per config type; a repeated key keeps the last
                        // row's trigger and follow-up content.
                        if (!NotificationUtil.defaultMailContents.ContainsKey(mailContent.configType)) NotificationUtil.defaultMailContents[mailContent.configType] = new Dictionary<string, Dictionary<string, string>>();
                        NotificationUtil.defaultMailContents[mailContent.configType][key] = value;
                    }
                    else
                    {
                        Log.Error("Unable to parse enums for mail default content in row");
                        return false;
                    }
                    return true;
                }
                catch
                {
                    // Any exception in a row returns false without logging.
                    return false;
                }
            });
        }

        public static void DeleteDefaultRules()
        {
            // Every stored rule with ruleId at or below NOTIFICATION_RULE_START_INDEX is deleted
            // through DeleteRule, then the "default" sequence for NotificationInfo is reset.
            DBService.FetchDatabaseItems<NotificationRule>(Restrictions.Le("ruleId", NotificationService.NOTIFICATION_RULE_START_INDEX)).ToList().ForEach(rule => rule.DeleteRule());
            SequenceIdGenerator.Reset<NotificationInfo>("default");
        }

        public static void EmptyNotificationTable()
        {
            // The session is disposed once all four deletes have run.
            using (var s = DBService.GetSession())
            {
                List<string> tablesToDelete = new List<string>() { "productcore_notifier_template", "productcore_notification_rule",
                                                             "productcore_notification_event","productcore_notification"};
                foreach (string table in tablesToDelete)
                {
                    // The table names are fixed literals in the public schema; each statement
                    // deletes all rows of its table, in the list's order.
                    string deleteStr = "DELETE FROM public." + table + ";";
                    int result = s.CreateSQLQuery(deleteStr).ExecuteUpdate();
                }
            }
        }
    }
}
