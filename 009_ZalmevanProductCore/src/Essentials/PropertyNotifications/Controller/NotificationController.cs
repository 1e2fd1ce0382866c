/*
 * Exposes HTTP endpoints under the "notification" route for notifier templates, reminder records,
 * limit information and mail previews. Most actions hand their arguments straight to
 * NTemplateHandler, ReminderLicensing, NotificationUtil or DBService and return the result for
 * serialization. The preview actions build a temporary NotificationUtil for each trigger, resolve
 * that trigger's macros into a ReminderEventInfo and render mail content against it. A second
 * group of actions is usable only when AppConfig.IsReminderDev is set; with the flag off they
 * return an "Api unavailable" error or do nothing. The controller holds no state of its own, so
 * calls can come in any order.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate.Criterion;
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.ProductCore.Persistence;
using static Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.DefaultNotifierTemplateLoader;
using System.Linq;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.MicroserviceManagement;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Controller {
    /// <summary>
    /// Controller whose actions each read or change notification data in one request; no action
    /// relies on an earlier one having been called.
    /// </summary>
    [Route("notification")]
    [ApiController]
    public class NotificationController: ControllerBase {
        [AcceptVerbs("GET")]
        [Route("templates")]
        public object? AllTemplates(string? searchStr = null, string? easyFilter = "") {
            // Passing false as the third argument separates ordinary templates from the planner
            // list, which passes true with the same search and filter values.
            return NTemplateHandler.GetTemplates(searchStr, easyFilter, false);
        }

        [AcceptVerbs("GET")]
        [Route("planners")]
        public object? PlannerTemplates(string? searchStr = null, string? easyFilter = "") {
            // Same lookup as AllTemplates but with true as the third argument, so both lists share
            // one handler and one filter path.
            return NTemplateHandler.GetTemplates(searchStr, easyFilter, true);
        }

        [AcceptVerbs("GET")]
        [Route("deployedList")]
        public object? DeployedItems(string? searchStr = null) {
            return NTemplateHandler.GetDeployedPolicies(searchStr);
        }

        [AcceptVerbs("GET")]
        [Route("template/{id}")]
        public NotifierTemplate? GetTemplate(int id) {
            // Loads a template by id only, passing 0 for the two other model arguments that the
            // draft route fills in.
            return NTemplateHandler.GetNotificationModel(id, 0, 0);
        }

        [AcceptVerbs("GET")]
        [Route("getDraft")]
        public NotifierTemplate? GetTemplate(int profileId, int draftId, int version) {
            return NTemplateHandler.GetModelDraft(profileId, draftId, version);
        }

        [AcceptVerbs("GET")]
        [Route("getReminderLimits")]
        public object GetReminderLimits() {
            // Any exception is logged and the action falls through to return null, so callers must
            // accept a null body as well as the limit info.
            try {
                return ReminderLicensing.GetReminderLimitInfo();
            } catch {
                Log.Error("Unable to get reminder template filter ids.");
            }
            return null;
        }

        [AcceptVerbs("GET")]
        [Route("getNotificationConfigs")]
        public object GetNotificationConfigs() {
            // Enum-keyed nested maps are rebuilt with keys cast to int, so the JSON keys are the
            // numeric enum values and the client can look them up by number at each nesting level.
            object data = new Dictionary<string, object> {
                ["defaultMailTemplateIds"] = NotificationUtil.defaultMailTemplateIds.ToDictionary(x => x.Key, x => x.Value.ToDictionary(x => (int)x.Key, x => x.Value.ToDictionary(x => (int)x.Key, x => x.Value.ToDictionary(x => (int)x.Key, x => x.Value)))),
                ["defaultMailContents"] = NotificationUtil.defaultMailContents,
                ["operatorsMappings"] = NotificationUtil.operatorsMappings.ToDictionary(x => x.Key, x => x.Value.ToDictionary(x => (int)x.Key, x => x.Value)),
                ["triggerUtils"] = NotificationUtil.triggerUtils.ToDictionary(x => x.Key, x => x.Value.ToDictionary(x => (int)x.Key, x => x.Value.ToDictionary(x => (int)x.Key, x => x.Value))),
                ["countTransformers"] = ValueTransformer.ValueTransformer.countTransformers,
                ["transformerSuffixes"] = ValueTransformer.ValueTransformer.transformerSuffixes,
                ["onHoldPolicies"] = ReminderLicensing.GetOnholdPoliciesCount(),
                ["reminderLimits"] = ReminderLicensing.GetReminderLimitInfo(),
                ["templateLimits"] = ReminderLicensing.GetTemplateLimitInfo()
            };

            // Filled in separately and guarded, so a failure here only drops
            // "parentReportFilterIds" from the response. The other keys are still returned. The
            // cast is needed because data is typed as object. ToDictionary throws on a duplicate
            // profileId, and that case lands in the catch as well.
            try {
                ((Dictionary<string, object>)data)["parentReportFilterIds"] = NTemplateHandler.GetTemplates(null, null, false).ToDictionary(x => x.profileId, x => x.templateReportId);
            } catch {
                Log.Error("Unable to get reminder template filter ids.");
            }

            return data;
        }

        [AcceptVerbsAttribute("GET")]
        [Route("getLatestLimits")]
        public object GetLatestLimits() {
            // Returns only the three limit-related keys that GetNotificationConfigs also sends, so
            // the client can refresh counts without reloading the full config. On any exception it
            // logs and returns null.
            try {
                var data = new Dictionary<string, object> {
                    ["onHoldPolicies"] = ReminderLicensing.GetOnholdPoliciesCount(),
                    ["reminderLimits"] = ReminderLicensing.GetReminderLimitInfo(),
                    ["templateLimits"] = ReminderLicensing.GetTemplateLimitInfo()
                };
                return data;
            } catch {
                Log.Error("Unable to get latest limits.");
            }
            return null;
        }

        [AcceptVerbs("GET")]
        [Route("getGeneratedNotifications")]
        public object GetGeneratedNotifications() {
            // Walks three tables in order: rules whose callBackReferId matches the
            // NotifierTemplate type name, then the events of those rules, then the notifications
            // of those events. An empty result at any step gives an In restriction over an empty
            // list.
            string classTypeName = typeof(NotifierTemplate).FullName;
            // Restrictions.Like with no MatchMode uses the type name as the whole pattern, so it
            // adds no wildcards of its own.
            List<long> ruleIds = DBService.FetchDatabaseItems<NotificationRule>(Restrictions.Like("callBackReferId", classTypeName)).Select(x => x.ruleId).ToList();
            List<long> eventIds = DBService.FetchDatabaseItems<NotificationEvent>(Restrictions.In("ruleId", ruleIds)).Select(x => x.eventId).ToList();
            return DBService.FetchDatabaseItems<NotificationInfo>(Restrictions.In("eventId", eventIds));
        }

        [AcceptVerbs("GET")]
        [Route("template/notificationCounts")]
        public object GetNotificationCounts() {
            return NTemplateHandler.GetRecentNotificationCount();
        }

        [AcceptVerbs("POST")]
        [Route("template/DefaultPossibilitiesTrigger")]
        public object DeaultPossibilitiesTrigger([FromBody] NotifierTemplate template) {
            // Only templates flagged isDefault get sample notifications; any other template gets
            // an error ApiResponse instead of a list.
            if(template.isDefault) {
                return NTemplateHandler.GenerateSampleNotificationsForTemplate(template);
            } else
                return new ApiResponse("Error", "Given template is not default.");
        }

        [AcceptVerbs("POST")]
        [Route("template/updateNotificationMail")]
        public ApiResponse UpdateNotificationMail(int notifTemplateId, [FromBody] EmailTemplateInfo emailTemplateInfo) {
            // The drafted template is first pointed at the mail template's profileId, then the
            // mail template itself is saved, and the result of that save is what the client gets
            // back.
            NTemplateHandler.UpdateDraftedNotificationMailTemplateId(notifTemplateId, emailTemplateInfo.profileId);
            return EmailTemplateHandler.Update(emailTemplateInfo);
        }

        [AcceptVerbs("GET")]
        [Route("template/getEditedNotificationMailId")]
        public int GetEditedNotificationMail(int notifTemplateId) {
            return NTemplateHandler.GetDraftedNotificationMailTemplateId(notifTemplateId);
        }

        [AcceptVerbs("GET")]
        [Route("template/MiniGraphData")]
        public object GetMiniGraphDataById(int templateId, string? dateComponentSelectedValue = "") {
            return NTemplateHandler.GetMiniGraphDataById(templateId, dateComponentSelectedValue);
        }

        [AcceptVerbs("GET")]
        [Route("template/getAllMiniGraphData")]
        public object GetMiniGraphData() {
            // Works on every NotifierTemplate in the table cache, not only on active or deployed
            // ones.
            return NTemplateHandler.GetMiniGraphData(Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<NotifierTemplate>().ToList());
        }

        [AcceptVerbs("POST")]
        [Route("template/getTriggerMacros")]
        public object GetTriggerMacros([FromBody] List<NotificationTrigger> triggers, int attributeId, int reportId, string templateName, int mailType) {
            // A null trigger list returns null. An empty list returns an empty list, and otherwise
            // the result has one entry per trigger in input order.
            if(triggers != null) {
                List<Dictionary<string, object>> retData = new List<Dictionary<string, object>>();
                for(int i = 0; i < triggers.Count; i++) {
                    NotificationTrigger trigger = triggers[i];
                    NotificationEvent notificationEvent = NotificationEvent.GetEvent(trigger.eventId);
                    // If the trigger's event exists, its attributeId replaces the current value.
                    // Otherwise the value carries over, from the query argument for the first
                    // trigger or from the previous trigger after that. For example, with argument
                    // 5 and an event of attribute 9 on the first trigger and no event on the
                    // second, both triggers use 9.
                    attributeId = notificationEvent != null ? notificationEvent.attributeId : attributeId;
                    NotificationUtil triggerUtil = NotificationUtil.GetTempNotificationUtilForTrigger(attributeId, reportId, (NotificationType)trigger.notificationType, trigger);
                    ReminderEventInfo reminderEventInfo = triggerUtil.GetTriggerMacrosForMail(trigger, 0, null, templateName, false, (MailTemplateType)mailType);
                    // Each macro set is keyed by the full ReminderEventInfo type name, the same
                    // key UpdateCommonMacrosForpreview hands to
                    // EmailTemplateHandler.DynamicContentChange.
                    retData.Add(new Dictionary<string, object> { { typeof(ReminderEventInfo).FullName, reminderEventInfo } });
                }
                return retData;
            } else
                return null;
        }

         [AcceptVerbs("POST")]
        [Route("updateCommonMacros")]
        public string? UpdateCommonMacrosForpreview([FromBody] NotificationTrigger? trigger, int mailType, int notifType, int attributeId, int reportId, string templateName, bool isFollowup, int followupIndex){
             if(trigger != null) {
                // Builds the same temporary util and macro set as GetTriggerMacros, but for a
                // single trigger with the notification type taken from the query instead of from
                // the trigger.
                NotificationUtil triggerUtil = NotificationUtil.GetTempNotificationUtilForTrigger(attributeId, reportId, (NotificationType)notifType, trigger);
                ReminderEventInfo reminderEventInfo = triggerUtil.GetTriggerMacrosForMail(trigger, 0, null, templateName, false, (MailTemplateType)mailType);

                //Getting the content
                string mailContent = "";
                // Content is chosen in order. For follow-ups it comes from the shared follow-up
                // mail settings when repeatMailContent is set, otherwise from the frequency at
                // followupIndex. For the first mail, clientCustomSubject wins over the mail
                // settings for that mailType.
                if(isFollowup){
                    if(trigger.followupSettings.repeatMailContent)
                        mailContent = trigger.followupSettings.mailSettings[mailType].mailContent;
                    else
                    mailContent = trigger.followupSettings.frequencies[followupIndex].mailContent[mailType];
                } else {
                    if (!trigger.clientCustomSubject.IsNullOrEmpty()){
                        mailContent = trigger.clientCustomSubject;
                    }
                    else {
                        mailContent = trigger.mailSettings[mailType].mailContent;
                    }
                }

                // Empty content falls back to the default mail template for this mail type,
                // notification type and attribute tag. Its map supplies "followupContent" or
                // "triggerContent" depending on isFollowup.
                if(mailContent.IsNullOrEmpty()){
                    int defaultTemplateId = NTemplateHandler.GetDefaultMailTemplateId((MailTemplateType)mailType, (NotificationType)notifType, triggerUtil.property.attributeTag);
                    var mailContentMap = NTemplateHandler.GetDefaultMailContent((NotificationType)notifType, triggerUtil.property.attributeTag, (MailTemplateType)mailType, defaultTemplateId);

                    if(mailContentMap != null) {
                        mailContent = isFollowup ? mailContentMap["followupContent"] : mailContentMap["triggerContent"];
                    }
                    
                    // If even the default is empty, dev mode shows a reminder text so the gap is
                    // visible, and other modes render an empty string.
                    if(mailContent.IsNullOrEmpty()) {
                        mailContent = AppConfig.IsDevMode ? "Default content is missing Please Configure in xls." : "";
                    }
                }

                // Replaces macros in the chosen content using the trigger's ReminderEventInfo
                // under the same type-name key GetTriggerMacros uses.
                return EmailTemplateHandler.DynamicContentChange(mailContent, new Dictionary<string, object> { { typeof(ReminderEventInfo).FullName, reminderEventInfo } });
            } else
                return null;
         }

        [AcceptVerbs("POST")]
        [Route("template/getMissedOutInitialNotifications")]
        public object GenerateMissedOutInitialNotifications(NotifierTemplate template) {
            try {
                 // Any exception from generating the notifications is logged and the action
                 // returns null rather than an error response.
                 object notifications = NTemplateHandler.GenerateSampleNotificationsForTemplate(template, true);
                 return notifications;
             } catch(Exception e) {
                 Log.Exception(e);
             }

            return null;
         }

        [AcceptVerbs("POST")]
        [Route("template/updateActiveStatus/{id}")]
        public ApiResponse UpdateActiveStatus(int id, bool status, bool onlyNotActive = false) {
            return NTemplateHandler.UpdatePolicyStatus(id, status, onlyNotActive);
        }
         
        [AcceptVerbs("POST")]
        [Route("reminder/updateStatus/{id}")]
        public ApiResponse UpdateAtiveStatus(long id, int status) {
            try {
                // A header that yields zero or a negative product id is normalized to 0 before the
                // reminder is loaded.
                var productId = MicroserviceConfigCache.SingleProductIdFromHeader();
                productId = productId > 0 ? productId : 0;
                var tmp = TemplateNotification.Get(id, productId);
                tmp.status = status;

                // Resolve state is adjusted only for reminders that already have one (non-zero).
                // Disabling (0) moves RealizedWillResolve or RealizedResolved back to Created.
                // Enabling (1) moves Created to RealizedResolved. Other status values change no
                // resolve state.
                if(tmp.resolveStatus != 0) {
                    switch(tmp.status) {
                        case 0:// disable
                            if (tmp.resolveStatus.EqualsAnyOf((int)ReminderResolveStatus.RealizedWillResolve, (int)ReminderResolveStatus.RealizedResolved))
                                tmp.resolveStatus = (int)ReminderResolveStatus.Created;
                            break;
                        case 1://enble
                            if (tmp.resolveStatus == (int)ReminderResolveStatus.Created)
                                tmp.resolveStatus = (int)ReminderResolveStatus.RealizedResolved;
                            break;
                    }
                }

                // Saves the status and any resolve change together; any exception from the lookup
                // or the save ends in the generic error response below.
                DBService.Update(tmp, true);
                return ApiResponse.Success("Reminder " + id + " status update - " + status);
            } catch { }

            return ApiResponse.Error("Failed to updat status");
        }

        [AcceptVerbs("GET")]
        [Route("template/checkAvailability")]
        public int GetMiniGraphData(int reportId, string attributeName) {
            ReportConfig reportConfig = ReportConfigCache.Get(reportId);
            // Key format is persistentModel, a pipe, the attribute name and a semicolon; model "M"
            // and attribute "size" give "M|size;". It is matched case-insensitively with no
            // wildcards added.
            string reportNameKey = reportConfig.persistentModel + "|"+ attributeName + ";";
            Conjunction classTypeCondition = new Conjunction();
            classTypeCondition.Add(Restrictions.Eq("isTemplate", true));
            classTypeCondition.Add(Restrictions.Gt("profileId", 0));
            classTypeCondition.Add(Restrictions.InsensitiveLike("easyReportFilterKey", reportNameKey));
            NotifierTemplate notifierTemplate = DBService.FetchDatabaseFirstItem<NotifierTemplate>(classTypeCondition);
            if(notifierTemplate != null) {
                return notifierTemplate.profileId;
            } else
                return 0;
        }

        [AcceptVerbs("GET")]
        [Route("testReminderTriggerNames/{id}")]
        public ApiResponse TestReminderTriggerNames(long id) {
            // Dev-only: logs the generated name of every trigger in every event of the rule, using
            // a temporary util per trigger as the preview actions do.
            if(AppConfig.IsReminderDev) {
                NotificationRule rule = NotificationRule.GetRule(id);
                foreach(KeyValuePair<int,NotificationEvent> nEvent in rule.notificationEvents) {
                    nEvent.Value.ForEachTriggers((trigger, notifType) => {
                        NotificationUtil triggerUtil = NotificationUtil.GetTempNotificationUtilForTrigger(nEvent.Value.attributeId, rule.reportId, notifType, trigger);
                        Log.Info("Trigger Name - " + triggerUtil.GetNameForTrigger(trigger));
                    });
                }
                return ApiResponse.Success("Updating Notification Views.");
            }
            return ApiResponse.Error("Api unavailable");
        }

        [AcceptVerbs("GET")]
        [Route("updateNotifViews")]
        public ApiResponse UpdateNotifViews() {
            if(AppConfig.IsReminderDev) {
                NotificationViewsManager.InitializeDefaultReports();
                return ApiResponse.Success("Updating Notification Views.");
            }
            return ApiResponse.Error("Api unavailable");
        }

        [AcceptVerbs("POST")]
        [Route("triggerChanges")]
        public ApiResponse TriggerChanges([FromBody] List<Dictionary<string, object>> param) {
            if(AppConfig.IsReminderDev) {
                foreach(Dictionary<string, object> argument in param) {
                    ReportConfig reportConfig = ReportConfigCache.Get(Convert.ToInt32(argument["reportId"]));
                    string attributeName = (string)argument["attributeName"];
                    // The row arrives as loose JSON, so it is reserialized and then deserialized
                    // into the report's own class type before it is handed to notification
                    // generation.
                    object rowObject = JsonConvert.DeserializeObject(argument["rowObject"].ToJsonString(), reportConfig.classType);
                    NotificationService.GeneratePossibleNotifications(null, attributeName, rowObject);
                }
                return ApiResponse.Success("Executing Notification Changes. Check NotifLogs for details");
            }
            return ApiResponse.Error("Api unavailable");
        }

        [AcceptVerbs("POST")]
        [Route("triggerSampleMail")]
        public void SendSampleMail([FromBody] List<Dictionary<string, object>> objectChanges, int templateId, bool sendAdminMail, bool sendUserMail, int followupNo = 0, string commonMailId = "") {
            if(AppConfig.IsReminderDev) {
                List<NotificationInfo> sampleNotificationsForObjectChanges = new List<NotificationInfo>();
                NotifierTemplate template = NTemplateHandler.GetNotificationModel(templateId, 0, 0);
                Account currentUser = DelegationContext.GetCurrentContext().user;
                // An empty commonMailId falls back to the signed-in user's mail address from the
                // delegation context.
                commonMailId = commonMailId.IsNullOrEmpty() ? currentUser.mail : commonMailId;
                foreach(Dictionary<string, object> objectChange in objectChanges) {
                    ReportConfig reportConfig = ReportConfigCache.Get(Convert.ToInt32(objectChange["reportId"]));
                    string attributeName = (string)objectChange["attributeName"];
                    object rowObject = JsonConvert.DeserializeObject(objectChange["rowObject"].ToJsonString(), reportConfig.classType);
                    // With templateId 0 no rule filter is passed; otherwise samples are limited to
                    // the template's first rule.
                    sampleNotificationsForObjectChanges.AddRange(NotificationService.GetSampleNotificationsForObjectChanges(rowObject, attributeName, templateId == 0 ? null : new List<long> { template.notificationRules[0].ruleId }));
                }
                List<TemplateNotification> emailStatus = new List<TemplateNotification>();
                // The util is built from the first sample, so at least one object change must
                // yield a notification; an empty list makes this index throw.
                NotificationUtil notifUtil = NotificationUtil.GetUtilForNotification(sampleNotificationsForObjectChanges[0], false);
                NTemplateHandler.SendSampleNotification(sampleNotificationsForObjectChanges, template, notifUtil, emailStatus);
                // Every status entry that SendSampleNotification added to emailStatus is stamped
                // with the requested follow-up number.
                emailStatus.ForEach((x => x.recentFollowupNo = followupNo));
                if(sendUserMail) {
                    foreach(NotificationInfo info in sampleNotificationsForObjectChanges) {
                        NotificationTrigger notificationTrigger = notifUtil.GetTriggerFromEventTriggers(info);
                        FollowupInfo recentFollowup = followupNo <= 0 || notificationTrigger.followupSettings == null || notificationTrigger.followupSettings.frequencies.ElementAt(followupNo) == null ? null : notificationTrigger.followupSettings.frequencies[followupNo];
                    }
                }
            }
        }

        [AcceptVerbs("GET")]
        [Route("updateNotifXls")]
        public ApiResponse UpdateNotifXls() {
            if (AppConfig.IsReminderDev)
            {
                // Both loaders read the same notificationRules.xls from the Office365 plugin
                // config directory, rule definitions first and templates second.
                DefaultNotificationLoader.Initialize(Plugin.Office365.configDirectory + "/notificationRules.xls");
                DefaultNotifierTemplateLoader.Initialize(Plugin.Office365.configDirectory + "/notificationRules.xls");
                return ApiResponse.Success("Updating Notification XLS.");
            }
            return ApiResponse.Error("Api unavailable");
        }

        [AcceptVerbs("GET")]
        [Route("saveDefaultLabels")]
        public ApiResponse SaveDefaultLabels() {
            if(AppConfig.IsReminderDev) {
                Label.SaveDefaultLabels(Convert.ToInt64('0'));
                return ApiResponse.Success("Updating Label Tabel.");
            }
            return ApiResponse.Error("Api unavailable");
        }
        
        [AcceptVerbs("GET")]
        [Route("dailyCheck")]
        public ApiResponse DailyCheck() {
            if (AppConfig.IsReminderDev)
            {
                // Runs the daily date-based notification check and then the follow-up check, the
                // same follow-up pass that FollowupCheck runs alone.
                NotificationService.DailyDateTimeNotificationCheck(true);
                FollowupHandler.DailyFollowupCheck();
                return ApiResponse.Success("Daily Notification and followup check Executed.");
            }
            return ApiResponse.Error("Api unavailable");
        }
          
        [AcceptVerbs("GET")]
        [Route("followupCheck")]
        public ApiResponse FollowupCheck() {
            if (AppConfig.IsReminderDev)
            {
                FollowupHandler.DailyFollowupCheck();
                return ApiResponse.Success("Followup check executed");
            }
            return ApiResponse.Error("Api unavailable");
        }
        
        [AcceptVerbs("GET")]
        [Route("checkId/{id}")]
        public object CheckId(int id) {
            if (AppConfig.IsReminderDev)
            {
                return ReportConfigCache.GetIsReportHasPrimaryAndFilterAsDate(ReportConfigCache.Get(id), false);
            }
            return ApiResponse.Error("Api unavailable");
        }
         
        [AcceptVerbs("GET")]
        [Route("reportData/{id}")]
        public object ReportData(string id) {
            if (AppConfig.IsReminderDev)
            {
                // The id holds a report id and a tenant value separated by a comma; "12,abc" gives
                // report 12 and tenant value "abc". A missing second part makes ids[1] throw.
                string[] ids = id.Split(',');
                ReportConfig reportConfig = ReportConfigCache.Get(Convert.ToInt32(ids[0]));
                Attributes attributes = GlobalAttributeReference.Get(reportConfig.classType, "o365.tenant:id");
                ReportDetails reportDetails = new ReportDetails {
                    reportId = Convert.ToInt32(ids[0])
                };
                List<ReportRule> list = new List<ReportRule> {
                    new ReportRule() {
                        id = attributes.attributeId,
                        condition = 0,
                        value = ids[1]
                    }
                };
                // The raw-object fetch is generic, so its MethodInfo is closed over the report's
                // class type at runtime and invoked statically with the config, details, tenant
                // rule and 50.
                return NotificationService.getRawObjectsOfTypeMethodInfo.MakeGenericMethod(reportConfig.classType).Invoke(null, new object[] { reportConfig, reportDetails, list, 50 });
            }
            return ApiResponse.Error("Api unavailable");
        }
          
        [AcceptVerbs("GET")]
        [Route("executeFollowup/{id}")]
        public void ExecuteFollowup(int id) {
            if (AppConfig.IsReminderDev)
            {
                // Runs one follow-up rule immediately, passing true as the second argument; with
                // the dev flag off the action returns an empty response.
                FollowupHandler.ExecuteFollowupRule(FollowupHandler.GetRule(id), true);
            }
        }

        [AcceptVerbs("GET", "POST")]
        [Route("getTriggersDevInfo/{id}")]
        public object GetTriggersDevInfo(int id) {
            if(AppConfig.IsReminderDev) {
                try {
                    NotifierTemplate template = NTemplateHandler.GetNotificationModel(id, 0, 0);
                    Dictionary<string, object> retData = new Dictionary<string, object>();
                    // Only the template's first rule is read. Each event key is shown together
                    // with its attribute name, and that label maps to the event's trigger dev
                    // info.
                    foreach(KeyValuePair<int, NotificationEvent> notificationEvent in template.notificationRules[0].notificationEvents) {
                        retData[$"{notificationEvent.Key}: {AttributesCache.GetAttributeInfo(template.notificationRules[0].reportId, notificationEvent.Key).attributeName}"] = notificationEvent.Value.GetTriggersDevInfo(template.notificationRules[0].reportId);
                    }
                    return retData;
                } catch {
                    // Any failure, such as a template with no rules, returns false instead of an
                    // error ApiResponse.
                    return false;
                }
            }
            return ApiResponse.Error("Api unavailable");
        }
    }
}
