using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using HtmlAgilityPack;
using Newtonsoft.Json;
using NHibernate.Criterion;

// ReSharper disable once CheckNamespace
namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// Every member here is static, so the public static fields below are one shared set of
    /// defaults and flags for all callers in the process.
    /// </summary>
    public class NTemplateHandler
    {
        /// <summary>
        /// The NHibernate conjunction, taking its criteria in a collection initializer as this
        /// class writes them (new Conjunction { criterion, ... }).
        /// </summary>
        private class Conjunction : NHibernate.Criterion.Conjunction, IEnumerable<ICriterion>
        {
            /// <summary>
            /// Holds a copy of each criterion passed to Add only so the type can be enumerated,
            /// which C# requires for collection-initializer syntax. NHibernate builds the query
            /// from what base.Add stored, not from this list.
            /// </summary>
            private readonly List<ICriterion> criteria = new List<ICriterion>();

            /// <summary>
            /// Declared with new, not override: a call made through a reference typed as the
            /// NHibernate base class reaches only the base Add and skips this list. That changes
            /// what enumeration yields but not the query. Returning this lets calls chain.
            /// </summary>
            public new Conjunction Add(ICriterion criterion)
            {
                base.Add(criterion);
                criteria.Add(criterion);
                return this;
            }

            public IEnumerator<ICriterion> GetEnumerator() => criteria.GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }


        public static int SAMPLE_NOTIFS_REPORT_ID = 120006;

        /// <summary>
        /// Key into mailStructures for the HTML fragment that
        /// SendFilteredSummaryNotificationToAdmin renders for each policy, with the recipient
        /// macros and a policyTriggers element.
        /// </summary>
        public static string SUMMARY_MAIL_POLICY_TABLE_STRUCTURE = "summaryMailPolicyTableStructure";
        public static string TRIGGER_WRAPPER_STRUCTURE = "triggerWrapperStructure";
        public static string SUMMARY_MAIL_TRIGGER_FOLLOWUP_STRUCTURE = "summaryMailTriggerFollowupStructure";
        public static string SUMMARY_MAIL_CONTENT_REPLACE_KEY = "summaryContent";

        /// <summary>
        /// Cache key of the map from notification template id to drafted mail template id. The two
        /// methods at the end of the class read and write it through CacheManager.
        /// </summary>
        private static string DRAFTED_NOTIF_MAIL_TEMPLATES_CACHE_KEY = "DraftedNotifMailTemplates";

        /// <summary>
        /// Default mail template id looked up by notification type, then attribute tag, then mail
        /// type. It stays null until it is assigned from outside this class, and
        /// GetDefaultMailTemplateId returns 0 while it is null.
        /// </summary>
        public static Dictionary<NotificationType, Dictionary<AttributeTag, Dictionary<MailTemplateType, int>>> defaultMailTemplateIds;

        /// <summary>
        /// Default mail text keyed by the pipe-joined string built in GetDefaultMailContent. Each
        /// value maps content names such as triggerContent and followupContent to text. It is read
        /// through ContainsKey with no null check, so it must be assigned before any default
        /// content is looked up.
        /// </summary>
        public static Dictionary<String, Dictionary<string, string>> defaultMailContents;
        /// <summary>
        /// HTML structures keyed by names such as SUMMARY_MAIL_POLICY_TABLE_STRUCTURE. They are
        /// read through the indexer, so a missing key throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> mailStructures;

        /// <summary>
        /// SendNotification sets this to true while it generates reminders and back to false when
        /// that run ends, also after a caught failure. Being static, it is a single flag for the
        /// whole process, shared by concurrent runs.
        /// </summary>
        public static bool isGeneratingNotifications = false;

        public static int NOTIFICATION_LIST_REPORT_ID = 120003;
        public static int NOTIF_ID_ATTRIBUTE_ID = 815000;
        /// <summary>
        /// Attribute id of the trigger-id column. GetTriggerAttachmentInfo filters the policy
        /// report on it so that the exported file lists only one trigger's notifications.
        /// </summary>
        public static int NOTIF_TRIGGERID_ATTR_ID = 815007;

        /// <summary>
        /// Static lock that serializes every GetMailContentForTemplateByTriggers call in the
        /// process. Two such calls therefore never interleave their reads and rewrites of the
        /// stored message ids.
        /// </summary>
        private static readonly object notifAssigneeUpdateLock = new object();

        /// <summary>
        /// Falls back in two steps. A null table gives 0. A missing type, tag or mail-type level
        /// makes the indexer throw KeyNotFoundException, which is caught and answered from the
        /// Ondue and None row. For example, Onchange with a tag that has no row gets Ondue's None
        /// value, not Onchange's None value.
        /// </summary>
        public static int GetDefaultMailTemplateId(MailTemplateType mailType, NotificationType type = NotificationType.Ondue, AttributeTag tag = AttributeTag.None)
        {
            if (defaultMailTemplateIds != null)
            {
                try
                {
                    return defaultMailTemplateIds[type][tag][mailType];
                }
                catch
                {
                    // This fallback lookup is outside the try, so if the Ondue/None row lacks
                    // mailType the KeyNotFoundException reaches the caller.
                    return defaultMailTemplateIds[NotificationType.Ondue][AttributeTag.None][mailType];
                }
            }
            else return 0;
        }

        /// <summary>
        /// For an attribute whose tag is not set: the template of the untagged (None) row.
        /// </summary>
        public static int GetDefaultMailTemplateId(MailTemplateType mailType, NotificationType type, AttributeTag? tag)
        {
            return GetDefaultMailTemplateId(mailType, type, tag ?? AttributeTag.None);
        }

        public static Dictionary<string, string> GetDefaultMailContent(NotificationType notificationType, AttributeTag? attributeTag, MailTemplateType mailType, int templateId)
        {
            // A null tag is read as AttributeTag.None and passed on to the non-nullable overload
            // below.
            return GetDefaultMailContent(notificationType, attributeTag ?? AttributeTag.None, mailType, templateId);
        }

        public static Dictionary<string, string> GetDefaultMailContent(NotificationType notificationType, AttributeTag attributeTag, MailTemplateType mailType, int templateId)
        {
            // The key joins the enum values as integers with the template id. For example, values
            // 1, 0 and 2 with template 5 give "1|0|2|5". The key must match the form used when
            // defaultMailContents was filled.
            string key = string.Join("|", new List<int>() { (int)notificationType, (int)attributeTag, (int)mailType, templateId });
            if (defaultMailContents.ContainsKey(key))
            {
                return defaultMailContents[key];
            }
            // Null means there is no default content for this combination. SendSingleReminder
            // substitutes its own placeholder. GetMailContentForTemplateByTriggers indexes the
            // result without a null check when a trigger has no content of its own.
            return null;
        }

        /// <summary>
        /// Loads one exact profile, draft and version, with no cache and no fallback to another
        /// version. Returns null when that row does not exist.
        /// </summary>
        public static NotifierTemplate GetModelDraft(int profileId, int draftId, int version)
        {
            Conjunction crit = new Conjunction
            {
                Restrictions.Eq("profileId", profileId),
                Restrictions.Eq("draftId", draftId),
                Restrictions.Eq("version", version)
            };
            NotifierTemplate template = DBService.FetchDatabaseFirstItem<NotifierTemplate>(crit);

            // Every loader in this class runs Assemble before it hands a template out. The
            // null-conditional makes a missing row return null instead of throwing.
            template?.Assemble();

            return template;
        }

        /// <summary>
        /// Version 0 means "latest": it forces a database read with no version filter. A nonzero
        /// version with fromDB false is read from TableCache under "profileId|version|draftId", so
        /// profile 42, version 3, draft 0 gives "42|3|0". With fromDB true, that same version is
        /// matched in the database instead.
        /// </summary>
        public static NotifierTemplate GetNotificationModel(int profileId, int version = 0, int draftId = 0, bool fromDB = false)
        {
            NotifierTemplate template = null;
            if (version == 0) fromDB = true;

            if (fromDB)
            {
                Conjunction versionCrit = new Conjunction
                {
                    Restrictions.Eq("profileId", profileId),
                    Restrictions.Eq("draftId", draftId)
                };

                // Only an explicit version narrows the query to that exact version. Otherwise
                // every version of the profile and draft matches, and the ordering below picks the
                // highest.
                if (version != 0)
                    versionCrit.Add(Restrictions.Eq("version", version));

                // The query filters on versionCrit and orders by version descending, so the
                // first row is the highest matching version.
                var templateModel = DBService.FetchDatabaseItems<NotifierTemplate>(versionCrit, new List<Order>() { Order.Desc("version") }).ToList();

                // An empty result leaves template null, which callers such as SendNotification
                // check before they go on.
                if (templateModel != null && templateModel.Count > 0) template = templateModel[0];
            }
            else template = TableCache.Get<NotifierTemplate>($"{profileId}|{version}|{draftId}");

            template?.Assemble();

            return template;
        }

        /// <summary>
        /// Returns the latest released version of each default template; drafts and older versions
        /// are left out.
        /// </summary>
        public static List<NotifierTemplate> GetDefaultTemplates()
        {
            var c = new Conjunction {
                Restrictions.Eq("isDefault", true),
                Restrictions.Eq("isLatestVersion", true),
                Restrictions.Eq("isDraft", false)
            };

            var userDefaultTemplates = DBService.FetchDatabaseItems<NotifierTemplate>(c).ToList();

            userDefaultTemplates.ForEach(x => x.Assemble());
            return userDefaultTemplates;
        }

        /// <summary>
        /// Filters only on isDefault being false, so every stored version and draft of a custom
        /// template is returned.
        /// </summary>
        public static List<NotifierTemplate> GetCustomTemplates()
        {
            var customTemplates = DBService.FetchDatabaseItems<NotifierTemplate>(Restrictions.Eq("isDefault", false)).ToList();

            customTemplates.ForEach(x => x.Assemble());
            return customTemplates;
        }

        /// <summary>
        /// With onlyNotActive set, an already active policy is left alone and reported as success
        /// with an empty message; otherwise the request goes to the full overload. The template is
        /// loaded as its latest version. A missing profile makes template.isActive throw here,
        /// outside any catch.
        /// </summary>
        public static ApiResponse UpdatePolicyStatus(int profileId, bool isActive, bool onlyNotActive = false)
        {
            NotifierTemplate template = GetNotificationModel(profileId);
            if (onlyNotActive)
            {
                if (template.isActive == false)
                {
                    return UpdatePolicyStatus(template, isActive);
                }
                else return ApiResponse.Success("");
            }

            return UpdatePolicyStatus(template, isActive);
        }

        public static ApiResponse UpdatePolicyStatus(NotifierTemplate template, bool isActive, OnHoldTime onHoldReason = OnHoldTime.None)
        {
            try
            {
                // wasActive holds whether the requested state differs from the stored one. Stored
                // true with requested false gives true; stored false with requested false gives
                // false. The resource-usage changes below depend on it.
                bool wasActive = template.isActive != isActive;

                //To resolve all agents as deactivated
                if (isActive == false)
                {
                    // The deactivation branch runs no license checks and returns success unless
                    // one of its calls throws.
                    template.isActive = isActive;
                    // Only notifications still in UserConsideration are moved to OnHold; rows in
                    // any other resolve status keep that status.
                    Conjunction crit = new Conjunction
                    {
                        Restrictions.Eq("templateId", template.profileId),
                        Restrictions.Eq("resolveStatus", (int)ReminderResolutionType.UserConsideration)
                    };
                    var templateNotifs = DBService.FetchDatabaseItems<TemplateNotification>(crit).ToList();
                    if (templateNotifs != null)
                    {
                        foreach (TemplateNotification templateNotif in templateNotifs)
                        {
                            templateNotif.resolveStatus = (int)ReminderResolutionType.OnHold;
                        }
                        // All changed rows are written in one bulk call rather than one update per
                        // row.
                        DBService.BulkInsertOrUpdate(templateNotifs, true, false);
                    }

                    NotificationRule.UpdateStatus<NotifierTemplate>(template.profileId, isActive);
                    template.onHoldReason = (int)onHoldReason;
                    DBService.Update(template);
                    // License usage is released only for a plain deactivation that changed state.
                    // A hold with a reason such as LicenseChange or TrialExpired leaves the usage
                    // count as it is.
                    if (onHoldReason == OnHoldTime.None && wasActive == true) ResourceManager.removeResourceUsage<ReminderLicensing>(0, MicroserviceContext.GetCurrentContext().GetCurrentProductId());
                    return ApiResponse.Success("Successfully put agent on hold.");
                }

// Activation path: every check below is computed first, and the template is activated only if all
// of them pass.
var currentProductId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
var featurePack = ReminderLicensing.GetTemplateFeaturePack(currentProductId);
// Without a feature pack for the current product, the error returns before any status is written
// to the template.
if (featurePack == null)
    return ApiResponse.Error("Agent can not be activated. Due to License restriction.");

bool isAllowed = ReminderLicensing.CheckTemplateLimitAvailable();
bool isReminderLimitAvailable = ReminderLicensing.CheckReminderLimitAvailable();

// A rule whose report view contains a query rule marks the policy as premium. A premium policy
// passes only when the active product pack's edition value is 3 or more.
bool containsPremium = false;
foreach (var notifRule in template.notificationRules)
{
        if (notifRule.reportDetails != null)
        {
                if (notifRule.reportDetails.IsQueryRulePresentInView())
                {
                        containsPremium = true;
                }
        }
}
var currentProductLicense = LicenseManagement.GetActiveProductPack();
var isPlannerAllowed = true;
if (containsPremium && currentProductLicense.edition < 3)
{
        isPlannerAllowed = false;
}

// The per-profile license check is evaluated last, but in the failure branch below its result is
// reported before the others.
bool isLicenseAllowed = ConfigurationProfileInfo.CheckLicenseAccess<NotifierTemplate>(template.profileId);

if ((featurePack.isAllowed && isAllowed && isReminderLimitAvailable && isPlannerAllowed && isLicenseAllowed))
{
    template.isActive = isActive;
    NotificationRule.UpdateStatus<NotifierTemplate>(template.profileId, isActive);
    template.onHoldReason = (int)OnHoldTime.None;
    DBService.Update(template);
    // Usage is counted again only when the call turns an inactive policy active; activating an
    // already active one leaves the count unchanged.
    if (wasActive) ResourceManager.UpdateResourceUsage<ReminderLicensing>(0, MicroserviceContext.GetCurrentContext().GetCurrentProductId());
    return ApiResponse.Success("Successfully activated agent.");
}
else
{
    // Rejection path: usage is released if the stored template was active, because the template is
    // forced inactive and saved even if it was running before the call.
    if (template.isActive) ResourceManager.removeResourceUsage<ReminderLicensing>(0, MicroserviceContext.GetCurrentContext().GetCurrentProductId());
    template.isActive = false;
    // The hold reason records the failing license check: no feature-pack permission gives
    // LicenseChange, and a reached template or reminder limit gives TrialExpired. A premium or
    // per-profile license failure leaves the earlier reason unchanged.
    if (!featurePack.isAllowed) template.onHoldReason = (int)OnHoldTime.LicenseChange;
    else if (!isAllowed || !isReminderLimitAvailable) template.onHoldReason = (int)OnHoldTime.TrialExpired;
    DBService.Update(template);
    // A failed per-profile license check takes precedence over the other messages and returns the
    // code LICENSE_DATA instead of text.
    if (!isLicenseAllowed)
    {
        return ApiResponse.Error("LICENSE_DATA");
    }
    // The message names only the first failing check, in the order template limit, reminder limit,
    // premium filters. If only the feature pack failed, the text ends after the first sentence.
    string msg = "Agent can not be activated. ";
    if (!isAllowed) 
        msg += "You are restricted to 1 Agent only.";
    else if (!isReminderLimitAvailable) 
        msg += "Reminder Limit Consumed";
    else if (!isPlannerAllowed) msg += "As it contains Premium Filters.";
    return ApiResponse.Error(msg);
}
}
            catch (Exception e)
            {
                // Any exception is logged and turned into the generic failure response below.
                Log.Exception(e);
            }
            return ApiResponse.Error("Failed to update status");
        }

        /// <summary>
        /// Lists the latest released templates: isTemplate true, not temporary, not draft. Planner
        /// mode keeps only templates whose numberOfTimesUsed is 0 or less.
        /// </summary>
        public static List<NotifierTemplate> GetTemplates(string searchStr = null, string easyFilter = null, bool isPlanner = false)
        {
            var crit = new Conjunction
            {
                Restrictions.Eq("isTemporary", false),
                Restrictions.Eq("isTemplate", true),
                Restrictions.Eq("isDraft", false),
                Restrictions.Eq("isLatestVersion", true)
            };

            if (isPlanner)
                crit.Add(Restrictions.Le("numberOfTimesUsed", 0));

            // The easy filter is a JSON list of ReportRule. It is applied as extra criteria using
            // the property info of report config 120001, and the parsing and applying both run
            // inside ExceptionUtil.Try.
            ExceptionUtil.Try(() =>
            {
                if (!easyFilter.IsNullOrEmpty())
                {
                    ReportConfig reportConfig = ReportConfigCache.Get(120001);
                    List<ReportRule> rules = JsonConvert.DeserializeObject<List<ReportRule>>(easyFilter);
                    CustomFilterHelper.SetCustomFilterCriteria(rules, reportConfig.propertyInfo, crit);
                }
            });

            if (!searchStr.IsNullOrEmpty())
            {
                // With a search string, the result keeps the order of the ids the search returned;
                // a null id list becomes empty. For example, search ids [7, 3, 9] sort fetched
                // rows 3, 7, 9 into 7, 3, 9.
                List<int> templateIds = NotificationSearch.GetTemplateSearchIdsForStr(searchStr, false) ?? new List<int>();
                crit.Add(Restrictions.In("profileId", templateIds));
                List<NotifierTemplate> tempTemplates = DBService.FetchDatabaseItems<NotifierTemplate>(crit).ToList();
                tempTemplates = tempTemplates.OrderBy(x => templateIds.IndexOf(x.profileId)).ToList();
                tempTemplates.ForEach(template => template.Assemble());
                return tempTemplates;
            }
            // Without a search, the templates come back in ascending profileId order.
            var templates = DBService.FetchDatabaseItems<NotifierTemplate>(crit, new List<Order>() { Order.Asc("profileId") }).ToList();

            templates.ForEach(template => template.Assemble());

            return templates;
        }

        /// <summary>
        /// Built like GetTemplates but for deployed policies: non-template, non-temporary latest
        /// versions, optionally only active ones, and narrowed by the caller's extra criterion.
        /// There is no isDraft filter here.
        /// </summary>
        public static List<NotifierTemplate> GetDeployedPolicies(string searchStr = null, bool activeOnly = false, ICriterion crit = null)
        {
            Conjunction con = new Conjunction
            {
                Restrictions.Eq("isTemporary", false),
                Restrictions.Not(Restrictions.Eq("isTemplate", true)),
                Restrictions.Eq("isLatestVersion", true)
            };

            if (activeOnly)
                con.Add(Restrictions.Eq("isActive", true));

            if (crit != null)
                con.Add(crit);

            if (!searchStr.IsNullOrEmpty())
            {
                // Search results keep the search's id order, as in GetTemplates; without a search,
                // rows come in ascending creation-time order.
                List<int> policyIds = NotificationSearch.GetTemplateSearchIdsForStr(searchStr, true) ?? new List<int>();
                con.Add(Restrictions.In("profileId", policyIds));
                List<NotifierTemplate> tempPolicies = DBService.FetchDatabaseItems<NotifierTemplate>(con).ToList();
                tempPolicies = tempPolicies.OrderBy(x => policyIds.IndexOf(x.profileId)).ToList();
                tempPolicies.ForEach(template => template.Assemble());
                return tempPolicies;
            }
            List<NotifierTemplate> notifierTemplates = DBService.FetchDatabaseItems<NotifierTemplate>(con, new List<Order>() { Order.Asc("creationTime") }).ToList();
            notifierTemplates.ForEach(template => template.Assemble());
            return notifierTemplates;
        }

        /// <summary>
        /// Promotes the drafted mail template for one mail type into the template's custom mail
        /// template and clears the draft slot. Only the dictionaries on template change; saving the
        /// template is left to the caller.
        /// </summary>
        public static void UpdateMailCustomization(NotifierTemplate template, MailTemplateType mailType)
        {
            if (template != null)
            {
                //Update Mail Customization
                if (template.draftMailTemplateId != null && template.draftMailTemplateId.ContainsKey((int)mailType)
                        && template.draftMailTemplateId[(int)mailType] != 0)
                {
                    // The draft id may be stored as a negative number; profileId gets its absolute
                    // value, so -1507 becomes 1507. That value is kept only when a new custom
                    // template is added below.
                    EmailTemplateInfo mailTemplate = EmailTemplateHandler.GetById(template.draftMailTemplateId[(int)mailType]);
                    mailTemplate.profileId = template.draftMailTemplateId[(int)mailType] < 0 ? -1 * template.draftMailTemplateId[(int)mailType] : template.draftMailTemplateId[(int)mailType];
                    // An existing custom template counts only if its id is nonzero and at least
                    // CustomProfileIdStartRange; the draft's content then overwrites it in place
                    // under that id. customMailTemplateId is read through the indexer, so it must
                    // already hold an entry for mailType.
                    if (template.customMailTemplateId[(int)mailType] != 0
                            && template.customMailTemplateId[(int)mailType] >= ConfigurationProfileInfo.CustomProfileIdStartRange)
                    {
                        mailTemplate.profileId = template.customMailTemplateId[(int)mailType];
                        EmailTemplateHandler.Update(mailTemplate);
                    }
                    else
                    {
                        // Otherwise CopyTemplateAsset is called with the draft's base id and the
                        // draft id, the draft is added as a new template, and its profileId
                        // becomes the custom id.
                        EmailTemplateHandler.CopyTemplateAsset(mailTemplate.baseId, template.draftMailTemplateId[(int)mailType]);
                        EmailTemplateHandler.Add(mailTemplate);
                        template.customMailTemplateId[(int)mailType] = mailTemplate.profileId;
                    }
                    // Setting the slot to 0 makes a second call for the same mail type do nothing,
                    // because 0 fails the check above.
                    template.draftMailTemplateId[(int)mailType] = 0;
                }
            }
        }

        /// <summary>
        /// Deletes rows with negative ids from every id-mapping table that the usage monitor
        /// configures for the notification detailed view. The tables are known only as runtime
        /// Types, so DBService.DeleteDatabaseItemsByCriteria is closed over each Type by reflection
        /// and invoked statically with the same criterion.
        /// </summary>
        public static void CleanIdMappingTableForSampleNotification()
        {
            ObjectUsageMonitorConfig usageConfig = ObjectUsageMonitorConfig.GetConfig(new NotificationDetailedView());
            if (usageConfig != null)
            {
                Conjunction crit = new Conjunction { Restrictions.Lt("id", 0L)};
                foreach (KeyValuePair<string, Type> tablePersistentType in usageConfig.IdMapperTablesPersistentType)
                {
                    Type dbService = typeof(DBService);
                    MethodInfo deleteDatabaseItemsByCriteriaMethod = dbService.GetMethod("DeleteDatabaseItemsByCriteria", BindingFlags.Public | BindingFlags.Static);
                    // A table entry with no persistent type is skipped.
                    if (tablePersistentType.Value != null)
                    {
                        MethodInfo deleteDatabaseItemsByCriteria = deleteDatabaseItemsByCriteriaMethod.MakeGenericMethod(tablePersistentType.Value);
                        // Invoke wraps any exception from the delete in TargetInvocationException.
                        // Nothing here catches it, so one failing table stops the remaining
                        // tables.
                        deleteDatabaseItemsByCriteria.Invoke(null, new object[] { crit });
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every template with a negative profileId together with its delegation rows. It
        /// then deletes all notifications with a negative templateId, resets the temporary id
        /// sequences and finally clears the id-mapping tables.
        /// </summary>
        public static void CleanSampleTemplateNotifications()
        {
            List<NotifierTemplate> templates = new List<NotifierTemplate>();
            // The templates are read under the App delegation context, while each delete below
            // runs under the template creator's context.
            using (DelegationContext.App)
            {
                templates = DBService.FetchDatabaseItems<NotifierTemplate>(Restrictions.Lt("profileId", 0)).ToList();
            }
            // The generic Delete is resolved once by reflection, closed over NotifierTemplate and
            // reused for each template.
            MethodInfo deleteConfigProfileGeneric = typeof(ConfigurationProfileInfo).GetMethod("Delete", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(typeof(NotifierTemplate));
            foreach (NotifierTemplate notifierTemplate in templates)
            {
                try
                {

                    using (DelegationContext.User(notifierTemplate.createdBy))
                    {

                        // ConfigurationProfileInfo.Delete gets the profile id and true; delegation
                        // rows that match the same profile id and profile type are deleted right
                        // after.
                        deleteConfigProfileGeneric.Invoke(null, new object[] { notifierTemplate.profileId, true});
                        Conjunction crit = new Conjunction
                        {
                            Restrictions.Eq("profileId", notifierTemplate.profileId),
                            Restrictions.Eq("profileType", notifierTemplate.profileType)
                        };
                        DBService.DeleteDatabaseItems<ConfigurationProfileDelegation>(crit);
                    }
                }
                catch
                {
                    // A failure for one template, including an exception wrapped by Invoke, is
                    // logged and the loop continues, so the remaining templates are still deleted.
                    Log.Error($"Unable to delete temp reminder policy - {notifierTemplate.profileId}");
                }
            }
            // Notification rows are deleted for all negative template ids at once, even if
            // deleting some of those templates failed above.
            DBService.DeleteDatabaseItems<TemplateNotification>(Restrictions.Lt("templateId", 0));
            // The template sequence "temporary" is reset, and for each configured microservice a
            // notification sequence "temp_<serviceId>" is reset; service 4 resets "temp_4".
            SequenceIdGenerator.Reset<NotifierTemplate>("temporary");
            foreach (int serviceId in MicroserviceConfigCache.GetAllMicroserviceIds())
            {
                SequenceIdGenerator.Reset<TemplateNotification>($"temp_{serviceId}");
            }
            CleanIdMappingTableForSampleNotification();
        }

        /// <summary>
        /// Deletes both the count rows and the notification rows kept for one template; the
        /// template itself stays.
        /// </summary>
        public static void CleanTemplateRecords(int templateId)
        {
            TemplateNotificationCount.CleanNotificationCount(templateId);
            TemplateNotification.CleanNotificationsForTemplate(templateId);
        }

        /// <summary>
        /// Exports the policy report, filtered to one trigger, as a PDF into a folder under the
        /// temp root, and records the file in the database. Returns null on any failure, including
        /// an empty notification list, because templateNotifs[0] then throws inside the try.
        /// </summary>
        public static ScheduledReportFileInfo GetTriggerAttachmentInfo(NotifierTemplate template, List<TemplateNotification> templateNotifs, string triggerDisplayName, long triggerId, DateTime attachmentGrpTime)
        {
            try
            {
                // The folder layout is reminders, then the group time as yyyy-MM-dd_HH-mm-ss, then
                // the template name, then the trigger display name. Attachments created with the
                // same group time share one time folder.
                string path = $"{ProductFolder.tempRoot}\\reminders\\{attachmentGrpTime.ToString("yyyy-MM-dd_HH-mm-ss")}\\{template.name}\\{triggerDisplayName}";
                Directory.CreateDirectory(path);
                // The file path keeps the literal placeholders {FileName} and {FileExtension}.
                // This method does not fill them; it passes the pattern to ReportExporter.Do.
                string filePath = path + "\\{FileName}.{FileExtension}";

                // The name carries the first notification's recentlyNotified value and the local
                // time of the export.
                string fileName = $"{triggerDisplayName}_{template.name}_{templateNotifs[0].recentlyNotified}_{DateTime.Now}";
                // One unsaved rule restricts the report to rows whose trigger-id attribute is Like
                // this trigger's id.
                List<ReportRule> rules = new List<ReportRule>()
                {
                        new ReportRule(){id = NOTIF_TRIGGERID_ATTR_ID, condition = (int)ComparisonOperator.Like, value = $"{triggerId}"}
                };
                ReportDetails reportDetails = new ReportDetails()
                {
                    reportId = template.templateReportId,
                    unSavedFilterRules = rules
                };
                Dictionary<string, ReportDetails> exportInfo = new Dictionary<string, ReportDetails>
                {
                    [fileName] = reportDetails
                };
                // The template's stored dynamic scope takes precedence; the current context's
                // scope is used only when parsing the template's scope returns null.
                var scopeData = DynamicScopeManager.ParseScopeString(template.dynamicScope) ?? DelegationContext.GetCurrentContext().scopeData;
                DelegationContext currentContext = DelegationContext.GetCurrentContext();
                IDisposable delegationContext = null;
                // The export runs as the template creator unless the caller is a super admin under
                // impersonation; in that case the current context is kept.
                if (!currentContext.impersonation.isSet || !currentContext.user.isSuperAdmin)
                    delegationContext = DelegationContext.User(template.createdBy, scopeData);
                var exportConfiguration = new ExportConfiguration(FileExtension.PDF);
                Dictionary<string, ReportExportLog> fileLogs = ReportExporter.Do(exportInfo, exportConfiguration, filePath, template.createdBy);
                delegationContext?.Dispose();
                // Only the first exported file is recorded, and whether its name ends in .zip
                // (case-insensitively) is passed as the third constructor argument.
                List<string> fileNameList = fileLogs.Keys.ToList();
                var attachmentFile = new ScheduledReportFileInfo(fileNameList[0], DateTime.Now, fileNameList[0].EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
                DBService.Insert(attachmentFile);
                return attachmentFile;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Unable to generate attachment for - {template.profileId}");
            }

            return null;
        }

        /// <summary>
        /// True when the content contains the reportLink macro of the event info, written as the
        /// persistent model's display name followed by .reportLink. A null content throws.
        /// </summary>
        public static bool IsAttachmentRequiredForTrigger(string mailContent)
        {
            return mailContent.Contains($"{PersistentModelInfo.Items[typeof(ReminderEventInfo).FullName].displayName}.reportLink");
        }

        /// <summary>
        /// Builds and sends one reminder per trigger to one admin for a template's notifications. A
        /// per-trigger PDF is attached unless skipAttachments is set. The returned message ids are
        /// then written to freshly loaded copies of those notifications. The caller's mailInfo is
        /// shared across triggers, and its multiAttachmentPaths is overwritten for each trigger.
        /// </summary>
        public static void GetMailContentForTemplateByTriggers(int templateId, List<TemplateNotification> templateNotifications, RecipientIdentity adminIdentity, ReminderRecipientInfo mailInfo, DateTime attachmentGrpTime, bool mailEnabled, bool teamsEnabled, bool isFollowup = false, bool skipAttachments = false)
        {
            lock (notifAssigneeUpdateLock)
            {

                try
                {
                    long loginId = AppAuthenticator.GetLoggedInUserId();
                    // The template is the latest stored version, and only its first notification
                    // rule supplies the report and the events.
                    NotifierTemplate template = GetNotificationModel(templateId);
                    ReportConfig reportConfig = ReportConfigCache.Get(template.notificationRules[0].reportId);
                    Dictionary<int, NotificationEvent> notificationEvents = template.notificationRules[0].notificationEvents;
                    mailInfo = mailInfo == null ? new ReminderRecipientInfo() : mailInfo;
                    foreach (var attrEvent in notificationEvents)
                    {
                        Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute = AttributesCache.GetAttributeInfo(template.notificationRules[0].reportId, attrEvent.Key);
                        attrEvent.Value.ForEachTriggers((trigger, notifType) =>
                         {
                             // The default text is looked up with the trigger's own type and the
                             // attribute's tag, but with the template id of the Ondue/None
                             // recipient default.
                             Dictionary<string, string> defaultContent = GetDefaultMailContent(notifType, attribute.attributeTag, MailTemplateType.recipient,
                                      GetDefaultMailTemplateId(MailTemplateType.recipient, NotificationType.Ondue, AttributeTag.None));
                             // A trigger with no notifications in this batch produces no message.
                             List<TemplateNotification> triggerNotifications = templateNotifications.Where(x => x.triggerId == trigger.triggerId).ToList();
                             if (triggerNotifications.Count > 0)
                             {
                                 // recentFollowupNo is one-based: number 2 selects frequencies[1].
                                 // A number of 0 gives index -1, for which ElementAtOrDefault
                                 // returns null, so no follow-up info is used.
                                 FollowupInfo followupInfo = isFollowup && trigger.followupSettings != null &&  trigger.followupSettings.frequencies.ElementAtOrDefault(triggerNotifications[0].recentFollowupNo - 1) != null ? trigger.followupSettings.frequencies[triggerNotifications[0].recentFollowupNo - 1] : null;
                                 NotificationUtil util = NotificationUtil.GetTempNotificationUtilForTrigger(attribute.attributeId, reportConfig.reportId, notifType, trigger);
                                 ReminderEventInfo triggerInfo = util.GetTriggerMacrosForMail(trigger, triggerNotifications.Count, followupInfo, template.name, false, MailTemplateType.recipient);
                                 // For date attributes, the day count in the mail is recomputed
                                 // from the notifications. Each value is today (UTC) minus the
                                 // stored date in days: positive for past dates, negative for
                                 // future ones.
                                 if (util.property.valueInfo == ValueInfo.DateTime)
                                 {
                                     var distinctDates = triggerNotifications.Where(n => n.propertyValueDateTime != default).Select(n => (DateTime.UtcNow.Date - n.propertyValueDateTime.Date).TotalDays).ToList();
                                     if (distinctDates.Count > 0)
                                     {
                                         if (distinctDates.Any(d => d > 0) && distinctDates.Any(d => d < 0))
                                             Log.Error($"Unexpected mixed past/future day counts in trigger {trigger.triggerId}: [{string.Join(", ", distinctDates)}]");
                                         // Max, then Abs. Past dates 3 and 5 days ago give [3, 5]
                                         // and a dayCount of 5. Future dates 2 and 7 days ahead
                                         // give [-2, -7], so Max is -2 and dayCount is 2.
                                         var dayCount = (int)Math.Abs(distinctDates.Max());
                                         ApplyDateTimeTriggerOverride(triggerInfo, dayCount, util.suffixes, trigger, MailTemplateType.recipient);
                                     }
                                 }

                                 // Macros are resolved by the full type name of each info object,
                                 // so these keys must match the names the mail templates
                                 // reference.
                                 Dictionary<string, object> objectValues = new Dictionary<string, object>
                                 {
                                     [typeof(ReminderEventInfo).FullName] = triggerInfo,
                                     [typeof(ReminderRecipientInfo).FullName] = mailInfo
                                 };

                                 // The trigger's own recipient content takes precedence over the
                                 // default triggerContent. mailSettings must hold a recipient
                                 // entry, or the indexer throws.
                                 string content = !trigger.mailSettings[(int)MailTemplateType.recipient].mailContent.IsNullOrEmpty() ? trigger.mailSettings[(int)MailTemplateType.recipient].mailContent : defaultContent["triggerContent"];
                                 content = content ?? "";
                                 string followupContent = "";
                                 // Follow-up text is taken only on follow-up runs, and only for
                                 // triggers that have follow-up settings; otherwise it stays
                                 // empty.
                                 if (isFollowup && trigger.followupSettings != null)
                                 {
                                     if (trigger.followupSettings.mailSettings != null)
                                     {
                                         followupContent = !trigger.followupSettings.mailSettings[(int)MailTemplateType.recipient].mailContent.IsNullOrEmpty() ?
                                                            trigger.followupSettings.mailSettings[(int)MailTemplateType.recipient].mailContent : defaultContent?["followupContent"];
                                         followupContent = followupContent ?? "";
                                     }
                                 }

                                 if (!skipAttachments)
                                 {
                                     // Each attachment export is tracked by a temporary task,
                                     // which is queued and started before the export and finished
                                     // with success or failure afterwards.
                                     TaskInfo mailAttachmentTask = TaskInfo.CreateTempTask<NotifierTemplateTask>(0).PrepareNew(loginId, "Mail Attachment Preparation", 0, true);
                                     // Clearing the paths first means the list below holds only
                                     // this trigger's file. SendReminder later splits this
                                     // comma-joined value to find the folder for Teams.
                                     mailInfo.multiAttachmentPaths = "";
                                     try
                                     {
                                         using (TaskContext.SetTaskContext(mailAttachmentTask))
                                         using (DelegationContext.User(template.createdBy))
                                         {
                                             mailAttachmentTask.Queue(loginId, true);
                                             mailAttachmentTask.Start();
                                             var triggerAttachmentInfo = GetTriggerAttachmentInfo(template, triggerNotifications, triggerInfo.triggerDisplayName, trigger.triggerId, attachmentGrpTime);
                                             if (triggerAttachmentInfo != null)
                                             {
                                                 // Only the first two dot-separated parts are used:
                                                 // "Report.pdf" gives the name Report and the type
                                                 // pdf.
                                                 var nameParts = triggerAttachmentInfo.fileName.Split('.');
                                                 triggerInfo.attachMentName = nameParts[0];
                                                 if (nameParts.ElementAtOrDefault(1) != null) triggerInfo.attachMentType = nameParts[1];
                                                 triggerInfo.attachmentPath = triggerAttachmentInfo.location;
                                                 triggerInfo.attachmentLink = ProductInfo.GetConfiguredEndpoint() + "#/reminder/list";
                                                 List<string> paths = mailInfo.multiAttachmentPaths.IsNullOrEmpty() ? new List<string>() : mailInfo.multiAttachmentPaths.Split(",").ToList();
                                                 paths.Add(triggerAttachmentInfo.filePath);
                                                 mailInfo.multiAttachmentPaths = String.Join(",", paths);
                                             }
                                             mailAttachmentTask.Finish(new TaskResult(true, mailAttachmentTask.progressInfo));
                                         }
                                     }
                                     catch (Exception e)
                                     {
                                         // An export failure is logged and the task is finished as
                                         // failed; the reminder is still sent, without an
                                         // attachment.
                                         Log.Exception(e, $"Failed to get attachment for the template - {template.profileId}");
                                         mailAttachmentTask.Finish(new TaskResult(false, mailAttachmentTask.progressInfo));
                                     }
                                 }

                                 // A positive custom mail template id takes precedence; otherwise
                                 // the default id for this trigger's type and the attribute's tag
                                 // is used.
                                 int mailTemplateId = template.customMailTemplateId[(int)MailTemplateType.recipient] > 0 ? template.customMailTemplateId[(int)MailTemplateType.recipient] :
                                                                        GetDefaultMailTemplateId(MailTemplateType.recipient, notifType, attribute.attributeTag);

                                 Dictionary<string, object> customContentForTemplateElements = new Dictionary<string, object>
                                 {
                                     ["triggerMessage"] = UpdateNotificationContent(content, objectValues)
                                 };

                                 // Nothing is sent unless the admin's address matches a stored
                                 // user, because message ids are stored under the user's DroidId.
                                 ProductUser admin = GetProductUserByMail(adminIdentity.Email);
                                 if (admin != null)
                                 {
                                     string messageId = "";
                                     // On follow-ups, the first notification's stored email id
                                     // (key 2) and Teams id (key 3) make both messages replies to
                                     // the earlier ones.
                                     if (followupInfo != null)
                                     {
                                         if (triggerNotifications[0].notifyMessageIds != null && triggerNotifications[0].notifyMessageIds.ContainsKey(admin.DroidId.ToString()))
                                         {
                                             if (triggerNotifications[0].notifyMessageIds[admin.DroidId.ToString()].ContainsKey((int)MailTemplateType.recipient))
                                             {
                                                 messageId = triggerNotifications[0].notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient].ContainsKey(2) ? triggerNotifications[0].notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient][2] : null;
                                                 adminIdentity.MessageId = triggerNotifications[0].notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient].ContainsKey(3) ? triggerNotifications[0].notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient][3] : null;
                                             }
                                         }
                                         // Follow-up macros are filled only when followupInfo was
                                         // found; otherwise the follow-up text, possibly empty, is
                                         // passed on unchanged.
                                         followupContent = UpdateNotificationContent(followupContent, objectValues);
                                     }
                                     customContentForTemplateElements["followupMessage"] = followupContent;
                                     NotifyExecutor notificationResult = SendReminder(new HashSet<RecipientIdentity> { adminIdentity }, mailTemplateId,
                                         objectValues, teamsEnabled, mailEnabled, messageId, customContentForTemplateElements, trigger.mailSettings[(int)MailTemplateType.recipient].mailSubject);
                                     if (notificationResult != null)
                                     {

                                         EmailMessageResponse emailResponse = notificationResult.GetOutputResponse<EmailMessageResponse>();
                                         BotMessengerResponse teamsResponse = notificationResult.GetOutputResponse<BotMessengerResponse>();
                                         Log.Preview($"Sending user reminder.. status - {emailResponse.ToJsonString()}, {teamsResponse.ToJsonString()}, userMail- {adminIdentity.Email}, isFollowup {followupInfo != null}");

                                         foreach (TemplateNotification triggerNotif in triggerNotifications)
                                         {
                                             // Each notification is reloaded from its service
                                             // before the ids are written, and the reloaded copy
                                             // is the one that gets saved.
                                             ConfigurationProfileServiceIdMap serviceMap = ConfigurationProfileServiceIdMap.GetProductIdForCPI(8, template.profileId);
                                             TemplateNotification tempNotif = TemplateNotification.Get(triggerNotif.id, serviceMap.ServiceId);
                                             // The nested map goes user DroidId, then mail type,
                                             // then channel key: 2 holds the email message id and
                                             // 3 the Teams bot reply id. Missing levels are
                                             // created first.
                                             if (tempNotif.notifyMessageIds == null) tempNotif.notifyMessageIds = new Dictionary<string, Dictionary<int, Dictionary<int, string>>>();
                                             if (!tempNotif.notifyMessageIds.ContainsKey(admin.DroidId.ToString())) tempNotif.notifyMessageIds[admin.DroidId.ToString()] = new Dictionary<int, Dictionary<int, string>>();
                                             if (!tempNotif.notifyMessageIds[admin.DroidId.ToString()].ContainsKey((int)MailTemplateType.recipient)) tempNotif.notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient] = new Dictionary<int, string>();

                                             if (emailResponse != null)
                                                 tempNotif.notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient][2] = emailResponse.MessageId;
                                             if (teamsResponse != null && teamsResponse.BotResponses != null)
                                             {
                                                 Dictionary<string, DetailedBotResponse> botResponses = teamsResponse.BotResponses.ToDictionary(x => x.RecipientId, x => x);
                                                 if (botResponses.ContainsKey(adminIdentity.ObjectId))
                                                     tempNotif.notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient][3] = botResponses[adminIdentity.ObjectId].BotResponse.Id;
                                             }
                                             // The assignment is recorded only when
                                             // notificationControlType is 0.
                                             if (template.notificationControlType == 0)
                                                 UpdateTemplateNotificationAfterNotificationSent(isFollowup, tempNotif, ReminderAssigneeType.Admin, admin.DroidId.ToString(), tempNotif.notifyMessageIds[admin.DroidId.ToString()][(int)MailTemplateType.recipient], followupInfo);
                                             DBService.Update(tempNotif);
                                         }
                                     }
                                     else Log.Error("Execution result returned null for admin - " + adminIdentity.Email);
                                 }
                             }
                         });
                    }
                }
                catch (Exception e)
                {
                    // Any failure ends the run for the remaining triggers and is logged; triggers
                    // already sent stay sent.
                    Log.Exception(e, "Unable to generate mail content");
                }
            }
        }

        /// <summary>
        /// Changes the notification's counters in memory only; the caller saves it. A follow-up
        /// call without followupInfo changes nothing.
        /// </summary>
        public static void UpdateTemplateNotificationAfterNotificationSent(bool isFollowup, TemplateNotification templateNotif, ReminderAssigneeType assigneeType, string assigneeInfoStr = "", Dictionary<int, string> notifyMessageId = null, FollowupInfo followupInfo = null)
        {
            if (isFollowup)
            {
                if(followupInfo == null) return;
                // Follow-up: stores the follow-up number, adds one to the sent count and takes the
                // next follow-up date from the follow-up's next execution date.
                templateNotif.recentFollowupNo = followupInfo.no;
                ++templateNotif.followupSentCount;
                templateNotif.nextFollowupOn = followupInfo.GetNextExecutionDate();
            }
            else
            {
                // First send: assigneeInfoStr must be a user DroidId in GUID form, which
                // GetProductUserById parses, and a message id map must be given.
                if (assigneeInfoStr.IsNullOrEmpty() || notifyMessageId == null) return;
                ProductUser triggerAdmin = GetProductUserById(assigneeInfoStr);
                if (triggerAdmin != null)
                {
                    List<int> mailTypes = new List<int>();
                    // The mail types passed on are the keys whose message id is not empty. A map
                    // of {2: id, 3: empty} gives "2"; with both set, it gives "2,3".
                    foreach (KeyValuePair<int, string> messageId in notifyMessageId)
                    {
                        if (!messageId.Value.IsNullOrEmpty())  mailTypes.Add(messageId.Key);
                    }
                    ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(templateNotif.GetDetailedViewObject(),
                        triggerAdmin, ChangeType.Added, String.Join(',', mailTypes));
                    // Each call adds one assignee, so calling it once per recipient entry of a
                    // notification counts each recipient once.
                    templateNotif.assignees += 1;
                    templateNotif.assigneeType = (int)assigneeType;
                    templateNotif.UpdateAssigneeInfo(triggerAdmin.GetMail());
                }
            }

        }

        /// <summary>
        /// Makes two passes over content: element-id replacement from customContentByElementId,
        /// then macro substitution from objectValues. Returns null on any failure, including a null
        /// content, which throws on ToString.
        /// </summary>
        public static string UpdateNotificationContent(string content, Dictionary<string, object> objectValues, Dictionary<string, object> customContentByElementId = null)
        {
            try
            {
                EmailTemplateHandler eth = new EmailTemplateHandler();
                eth.mailContent = content.ToString();
                eth.UpdateCustomContents(customContentByElementId);
                string updatedContent = EmailTemplateHandler.DynamicContentChange(eth.mailContent, objectValues, false, false);
                return updatedContent;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Groups recipients by tenant id into one user-type Teams entry per tenant; three
        /// recipients in tenants 1, 1 and 2 give two entries.
        /// </summary>
        public static HashSet<TeamsRecipientsInfo> GetTeamsRecipientInfoFromRecipients(HashSet<RecipientIdentity> emails)
        {
            HashSet<TeamsRecipientsInfo> recipients = new HashSet<TeamsRecipientsInfo>();
            var recipientsByTenantId = emails.GroupBy(x => x.TenantId).ToDictionary(x => x.Key, x => x.ToHashSet());
            foreach (KeyValuePair<int, HashSet<RecipientIdentity>> map in recipientsByTenantId)
            {
                recipients.Add(new TeamsRecipientsInfo { RecipientType = TeamsRecipientType.User, TenantId = map.Key, Recipients = map.Value });
            }
            return recipients;
        }

        /// <summary>
        /// Builds a Notify with an email part, a Teams part or both, executes it at once and
        /// returns the executor so callers can read each channel's response. Any exception returns
        /// null, which callers treat as nothing sent.
        /// </summary>
        public static NotifyExecutor SendReminder(HashSet<RecipientIdentity> emails, int templateId, Dictionary<string, object> objectValues, bool teamsEnabled, bool mailEnabled,
                                                    string emailMessageId = null, Dictionary<string, object> customContent = null, string customSubject = "")
        {

            try
            {
                Notify notifyConfig = new Notify
                {
                    Notifies = new Dictionary<NotifyType, object>(),
                    SendNotifyOn = new HashSet<NotifyType>()
                };
                ProductGeneralProperties generalProperties = new ProductGeneralProperties();
                // This adds to the caller's dictionary, and Add throws if the key is already
                // present. The same objectValues passed to a second call therefore ends in null
                // through the catch.
                objectValues.Add(typeof(ProductGeneralProperties).FullName, generalProperties);

                EmailTemplateInfo template = EmailTemplateHandler.GetById(templateId);

                if (!customSubject.IsNullOrEmpty())
                {
                    // Macros in a custom subject are filled in and the HTML is flattened to plain
                    // text, with &nbsp; turned into spaces.
                    customSubject = EmailTemplateHandler.DynamicContentChange(customSubject, objectValues, false, true);
                    customSubject = EmailTemplateHandler.ConvertHTMLToText(customSubject);
                    customSubject = customSubject.Replace("&nbsp;", " ");
                }

                EmailNotifyInfo emailNotifyInfo = EmailTemplateHandler.GetTemplateContent(template, objectValues, null,
                    null, customContent, customSubject);
                if (mailEnabled)
                {
                    emailNotifyInfo.MessageId = emailMessageId;
                    emailNotifyInfo.Recipients = new EmailRecipients { ToRecipients = emails };
                    emailNotifyInfo.IsEnabled = true;
                    // A non-empty message id makes the email a reply to that message instead of a
                    // new one.
                    if (!emailNotifyInfo.MessageId.IsNullOrEmpty()) emailNotifyInfo.MessageType = (int)EmailHandler.Enums.MailMessageType.Reply;

                    notifyConfig.Notifies.Add(NotifyType.Email, emailNotifyInfo);
                    notifyConfig.SendNotifyOn.Add(NotifyType.Email);
                }

                if (teamsEnabled)
                {
                    HashSet<string> localFilesContainers = new HashSet<string>();
                    // Teams takes a folder rather than files: each comma-separated attachment path
                    // contributes its directory, and only the first directory found becomes
                    // LocalFilesContainer.
                    string attachmentLinks = objectValues.ContainsKey(typeof(ReminderRecipientInfo).FullName) ? ((ReminderRecipientInfo)objectValues[typeof(ReminderRecipientInfo).FullName]).multiAttachmentPaths : null;
                    if(attachmentLinks != null) foreach (var attachmentLink in attachmentLinks.Split(","))
                    {
                        var directoryName = Path.GetDirectoryName(attachmentLink);
                        if (!directoryName.IsNullOrEmpty()) localFilesContainers.Add(directoryName);
                    }

                    List<string> messageContent = new List<string>();
                    // customContent is read without a null check here, so a caller that enables
                    // Teams must pass it. Follow-up text is placed before the trigger text.
                    if (customContent.ContainsKey("followupMessage") && customContent["followupMessage"] != null)
                        messageContent.Add(EmailTemplateHandler.ConvertHTMLToText(customContent["followupMessage"].ToString()));
                    if (customContent.ContainsKey("triggerMessage") && customContent["triggerMessage"] != null)
                        messageContent.Add(EmailTemplateHandler.ConvertHTMLToText(customContent["triggerMessage"].ToString()));
                    TeamsNotifyInfo teamsNotifyInfo = new TeamsNotifyInfo
                    {
                        IsEnabled = true,
                        TemplateId = (int)TeamsBotMessageTemplate.ReminderSummary,
                        Recipients = new TeamsRecipients { RecipientsInfo = GetTeamsRecipientInfoFromRecipients(emails) },
                        Content = new TeamsContent
                        {
                            Messages = messageContent,
                            Name = EmailTemplateHandler.ConvertHTMLToText(emailNotifyInfo.Content.Subject),
                            LocalFilesContainer = localFilesContainers.ToList().ElementAtOrDefault(0)
                        }
                    };
                    // The reply flag follows emailNotifyInfo.MessageId, which this method sets
                    // from emailMessageId only when mail is enabled.
                    if (!emailNotifyInfo.MessageId.IsNullOrEmpty())
                        teamsNotifyInfo.MessageType = (int)TeamsMessageType.Reply;
                    teamsNotifyInfo.IsEnabled = true;
                    notifyConfig.Notifies.Add(NotifyType.Teams, teamsNotifyInfo);
                    notifyConfig.SendNotifyOn.Add(NotifyType.Teams);
                }

                NotifyExecutor notifyResult = new NotifyExecutor(notifyConfig, new InternalTaskExecutionLogInfo(false, false));
                notifyResult.Execute();
                return notifyResult;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Sends one admin the reminders for a set of notifications, template by template, through
        /// GetMailContentForTemplateByTriggers, on the channels the admin has enabled for each
        /// template.
        /// </summary>
        private static void SendFilteredSummaryNotificationToAdmin(AdminNotifInfo adminInfo, List<TemplateNotification> templateNotifications, bool isFollowup = false, bool isTemp = false)
        {
            string adminTriggerContent = "";
            string adminPolicyContent = "";
            string recipientPolicyContent = "";
            // mailInfo and adminIdentity are shared by every template and trigger in this run, so
            // values set on them for one template carry over into the next.
            ReminderRecipientInfo mailInfo = new ReminderRecipientInfo() { recipientName = adminInfo.admin.DisplayName };
            Dictionary<int, List<TemplateNotification>> templateNotifsById = templateNotifications.GroupBy(x => x.templateId).ToDictionary(x => x.Key, x => x.ToList());
            RecipientIdentity adminIdentity = new RecipientIdentity() { DisplayName = adminInfo.admin.DisplayName, Email = adminInfo.admin.GetMail(), ObjectId = adminInfo.admin.ObjectId.ToString(), TenantId = adminInfo.admin.DataSourceTypeId };
            foreach (var templateNotifs in templateNotifsById)
            {
                string templatePolicyContent = "";
                string templateTriggerContent = "";
                int templateId = templateNotifs.Key;
                NotifierTemplate template = NTemplateHandler.GetNotificationModel(templateId);
                bool teamsEnabled = false;
                bool emailEnabled = false;
                // An admin with no entry for the template gets both channels off; the send still
                // runs but builds neither part.
                if (adminInfo.templateIdsByNotifTypeMap.ContainsKey(templateId))
                {
                    teamsEnabled = adminInfo.templateIdsByNotifTypeMap[templateId].Contains(NotifyType.Teams);
                    emailEnabled = adminInfo.templateIdsByNotifTypeMap[templateId].Contains(NotifyType.Email);
                }
                if (isFollowup)
                {
                    // Follow-ups are split by recentFollowupNo because the sender takes follow-up
                    // settings from the first notification's number, so all notifications in one
                    // call must share it.
                    Dictionary<int, List<TemplateNotification>> followupNotifs = templateNotifs.Value.GroupBy(x => x.recentFollowupNo).ToDictionary(x => x.Key, x => x.ToList());
                    foreach (var followupInfo in followupNotifs)
                    {
                        GetMailContentForTemplateByTriggers(templateId, followupInfo.Value, adminIdentity, mailInfo, adminInfo.initTime, emailEnabled, teamsEnabled, isFollowup,false);
                    }
                }
                else
                {
                    GetMailContentForTemplateByTriggers(templateId, templateNotifs.Value, adminIdentity, mailInfo, adminInfo.initTime, emailEnabled, teamsEnabled, isFollowup);
                }

                // mailStructures must hold the policy table structure key. A missing key throws
                // KeyNotFoundException, which SendExecutionNotificationToAdmin catches and logs.
                if (emailEnabled)
                {
                    adminPolicyContent += UpdateNotificationContent(mailStructures[SUMMARY_MAIL_POLICY_TABLE_STRUCTURE], new Dictionary<string, object>()
                    {
                        [typeof(ReminderRecipientInfo).FullName] = mailInfo
                    }, new Dictionary<string, object>()
                    {
                        ["policyTriggers"] = templatePolicyContent
                    });
                }
                if (teamsEnabled)
                {
                    recipientPolicyContent += UpdateNotificationContent(mailStructures[SUMMARY_MAIL_POLICY_TABLE_STRUCTURE], new Dictionary<string, object>()
                    {
                        [typeof(ReminderRecipientInfo).FullName] = mailInfo
                    }, new Dictionary<string, object>()
                    {
                        ["policyTriggers"] = templateTriggerContent
                    });
                }
            }
        }

        /// <summary>
        /// Splits the batch into first notices and follow-ups and sends the first notices first. A
        /// notification counts as a follow-up when its recentlyNotified differs from its original
        /// notifiedTime.
        /// </summary>
        public static void SendExecutionNotificationToAdmin(AdminNotifInfo adminInfo, List<TemplateNotification> templateNotifications, bool isTemp = false)
        {
            try
            {
                var followupNotifs = templateNotifications.Where(x => x.notifiedTime != x.recentlyNotified).ToList();
                // Except removes the follow-up objects from the list. It also drops duplicates, so
                // an object listed twice is sent once.
                var initialNotifs = templateNotifications.Except(followupNotifs).ToList();
                if (initialNotifs.Count > 0) SendFilteredSummaryNotificationToAdmin(adminInfo, initialNotifs, false, isTemp);
                if (followupNotifs.Count > 0) SendFilteredSummaryNotificationToAdmin(adminInfo, followupNotifs, true, isTemp);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Rewrites the event info for a date trigger: triggerValue becomes the day count, and the
        /// suffix is suffixes[0] for 0 or 1 and suffixes[1] above 1, so 5 gives suffixes[1]. A
        /// custom subject on the trigger is rendered again so that it shows the new day count.
        /// </summary>
        private static void ApplyDateTimeTriggerOverride(ReminderEventInfo triggerInfo, int dayCount, List<string> suffixes, NotificationTrigger trigger, MailTemplateType templateType)
        {
            triggerInfo.triggerValue = dayCount.ToString();
            triggerInfo.suffix = suffixes != null ? (dayCount > 1 ? suffixes[1] : suffixes[0]) : "";
            var newSubject = trigger.mailSettings.ContainsKey((int)templateType) ? trigger.mailSettings[(int)templateType].mailSubject : "";
            if (!newSubject.IsNullOrEmpty())
            {
                triggerInfo.eventSubject = EmailTemplateHandler.DynamicContentChange(
                    newSubject, new Dictionary<string, object>() { [typeof(ReminderEventInfo).FullName] = triggerInfo }, true, true);
            }
        }

        /// <summary>
        /// Sends one reminder for one notification to one recipient. The channel flags come from
        /// the template's isNotifyTypeEnabled for this mail type, key 3 for Teams and key 2 for
        /// email, and both stay off when the entry is missing. Any exception returns null.
        /// </summary>
        public static NotifyExecutor SendSingleReminder(RecipientIdentity userIdentity, NotifierTemplate template, NotificationUtil notifUtil, NotificationInfo notification, MailTemplateType templateType, FollowupInfo followupInfo = null, string messageId = null)
        {
            try
            {
                
                int mailTemplateId = template.customMailTemplateId[(int)templateType] > 0 ? template.customMailTemplateId[(int)templateType] :
                                                                            GetDefaultMailTemplateId(templateType, notification.notificationType, notifUtil.property.attributeTag);
                // The default content is looked up with the mail template id actually chosen, so a
                // custom id finds a default row only if one was loaded under that id.
                Dictionary<string, string> defaultContent = GetDefaultMailContent(notification.notificationType, notifUtil.property.attributeTag, templateType, mailTemplateId);
                if (defaultContent == null)
                {
                    if(AppConfig.IsDevMode) Log.Error($"Could not found default contents for notificationType - {notification.notificationType}, tag - {notifUtil.property.attributeTag}, tempType - {templateType}, mailtempId - {mailTemplateId}");
                    // In dev mode a missing default is logged and shown as visible placeholder
                    // text; otherwise the default trigger text is empty.
                    defaultContent = new Dictionary<string, string> { ["triggerContent"] = (AppConfig.IsDevMode ? "Need to add in xls" : "") };
                }
                NotificationTrigger trigger = notifUtil.GetTriggerFromEventTriggers(notification);
                string triggerContent = !trigger.mailSettings[(int)templateType].mailContent.IsNullOrEmpty() ? trigger.mailSettings[(int)templateType].mailContent : defaultContent["triggerContent"];
                triggerContent = triggerContent ?? "";
                var customContentForTemplateElements = new Dictionary<string, object>
                {
                    ["triggerMessage"] = triggerContent
                };

                ReminderEventInfo triggerInfo = notifUtil.GetTriggerMacrosForMail(trigger, 0, followupInfo, template.name, false, templateType);
                ReminderRecipientInfo recipientInfo = notifUtil.GetRecipientMacrosForNotify(notification, userIdentity);
                // The day-count override needs a date attribute, a DateTime new value and a
                // recipient day count that parses as a number. The int cast truncates fractions,
                // so 2.9 becomes 2.
                if (notifUtil.property.valueInfo == ValueInfo.DateTime && notification.newValue is DateTime && !recipientInfo.propValueDateCount.IsNullOrEmpty() && Double.TryParse(recipientInfo.propValueDateCount, out var dayCount))
                {
                    ApplyDateTimeTriggerOverride(triggerInfo, (int)dayCount, notifUtil.suffixes, trigger, templateType);
                }

                Dictionary<string, object> objectValues = new Dictionary<string, object>
                {
                    [typeof(ReminderEventInfo).FullName] = triggerInfo,
                    [typeof(ReminderRecipientInfo).FullName] = recipientInfo
                };

                string followup = "";
                // Follow-up text precedence: the follow-up info's own content for this mail type,
                // then the follow-up rule's content, then the default followupContent.
                if (followupInfo != null)
                {
                    FollowupRule rule = FollowupHandler.GetRule(followupInfo.ruleId);
                    if (followupInfo.mailContent != null && !followupInfo.mailContent[(int)templateType].IsNullOrEmpty())
                        followup = followupInfo.mailContent[(int)templateType];
                    else if (!rule.mailSettings[(int)templateType].mailContent.IsNullOrEmpty())
                        followup = rule.mailSettings[(int)templateType].mailContent;
                    else
                        followup = defaultContent?["followupContent"];
                }

                customContentForTemplateElements["followupMessage"] = followup;
                bool teamsEnabled = false;
                bool emailEnabled = false;
                if (template.isNotifyTypeEnabled != null && template.isNotifyTypeEnabled.ContainsKey((int)templateType))
                {
                    teamsEnabled = template.isNotifyTypeEnabled[(int)templateType][3];
                    emailEnabled = template.isNotifyTypeEnabled[(int)templateType][2];
                }
                return SendReminder(new HashSet<RecipientIdentity>() { userIdentity }, mailTemplateId, objectValues, teamsEnabled, emailEnabled, messageId, customContentForTemplateElements, trigger.mailSettings[(int)templateType].mailSubject);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Stores sample notifications as TemplateNotification rows and writes each new row's id
        /// back into the notification's objectValues under templateNotificationId. SendNotification
        /// reads that key for status updates and follow-ups. If tempTemplateNotifs is given, the
        /// rows are also collected there.
        /// </summary>
        public static void SendSampleNotification(List<NotificationInfo> notifications, NotifierTemplate template, NotificationUtil notifUtil = null, List<TemplateNotification> tempTemplateNotifs = null)
        {
            try
            {
                // Counts are updated only for a template with a positive profileId.
                if (template.profileId > 0) TemplateNotificationCount.UpdateNotificationCount(template, MailTemplateType.user, notifications.Count);
                foreach (NotificationInfo notification in notifications)
                {
                    // The util is reused while consecutive notifications share an attribute; when
                    // the attribute changes, it is rebuilt from the template's first rule.
                    notifUtil = notifUtil != null && notification.attributeId == notifUtil.property.attributeId ? notifUtil : NotificationUtil.GetUtilForNotification(notification, true, template.notificationRules[0]);
                    notification.recentNotifiedAt = DateTime.UtcNow;
                    int producId = MicroserviceConfigCache.SingleProductIdFromHeader();
                    // A negative product id from the header is stored as 0.
                    producId = producId > 0 ? producId : 0;
                    TemplateNotification templateNotif = TemplateNotification.AddNotification(producId, template.profileId, notification, notifUtil, true);
                    if (templateNotif != null)
                    {
                        if(tempTemplateNotifs != null) tempTemplateNotifs.Add(templateNotif);
                        if (notification.objectValues == null) notification.objectValues = new Dictionary<string, object>();
                        notification.objectValues["templateNotificationId"] = templateNotif.id;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Matches the address against either the user principal name or the mail field and returns
        /// the first matching user, or null for an empty address.
        /// </summary>
        public static ProductUser GetProductUserByMail(string recipientMail)
        {
            if (recipientMail.IsNullOrEmpty()) return null;
            return DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Or
                (Restrictions.Eq("UserPrincipalName", recipientMail), Restrictions.Eq("Mail", recipientMail)));
        }

        /// <summary>
        /// id must be a GUID string: Guid.Parse throws FormatException for any other text and
        /// ArgumentNullException for null.
        /// </summary>
        public static ProductUser GetProductUserById(string id)
        {
            return DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DroidId", Guid.Parse(id)));
        }

        /// <summary>
        /// Sends the reminder to each configured recipient that maps to a stored user and records
        /// the returned email and Teams ids on templateNotif, under the user's DroidId and this
        /// mail type. templateNotif is not saved here.
        /// </summary>
        public static void SendReminderToConfiguredRecipients(List<RecipientNotifyConfig> recipientConfigs, NotifierTemplate template,
            TemplateNotification templateNotif, NotificationUtil notifUtil, NotificationInfo notification,
            MailTemplateType templateType, FollowupInfo followupInfo)
        {
            foreach (RecipientNotifyConfig recipientConfig in recipientConfigs)
            {
                RecipientIdentity recipient = recipientConfig.recipientIdentity;
                ProductUser user = GetProductUserByMail(recipient.Email);
                if (user != null)
                {
                    string messageId = "";
                    // For follow-ups, the earlier email id becomes the reply target.
                    // notifyMessageIds is read without a null check on this path; SendNotification
                    // creates it before calling with followupInfo.
                    if (followupInfo != null && templateNotif.notifyMessageIds.ContainsKey(user.DroidId.ToString()))
                    {
                        messageId = templateNotif.notifyMessageIds[user.DroidId.ToString()].ContainsKey((int)templateType) ? (templateNotif.notifyMessageIds[user.DroidId.ToString()][(int)templateType].ContainsKey(2) ? templateNotif.notifyMessageIds[user.DroidId.ToString()][(int)templateType][2] : null) : null;
                    }

                    NotifyExecutor notificationResult = SendSingleReminder(
                                   recipientConfig.recipientIdentity, template, notifUtil, notification,
                                   templateType, followupInfo, messageId);
                    if (notificationResult != null)
                    {
                        EmailMessageResponse emailResponse = notificationResult.GetOutputResponse<EmailMessageResponse>();
                        BotMessengerResponse teamsResponse = notificationResult.GetOutputResponse<BotMessengerResponse>();
                        Log.Preview($"Sending user reminder.. status - {emailResponse.ToJsonString()}, {teamsResponse.ToJsonString()}, userMail- {recipient.Email}, isFollowup {followupInfo != null}");
                        if (templateNotif.notifyMessageIds == null) templateNotif.notifyMessageIds = new Dictionary<string, Dictionary<int, Dictionary<int, string>>>();
                        if (!templateNotif.notifyMessageIds.ContainsKey(user.DroidId.ToString())) templateNotif.notifyMessageIds[user.DroidId.ToString()] = new Dictionary<int, Dictionary<int, string>>();
                        if (!templateNotif.notifyMessageIds[user.DroidId.ToString()].ContainsKey((int)templateType)) templateNotif.notifyMessageIds[user.DroidId.ToString()][(int)templateType] = new Dictionary<int, string>();

                        if (emailResponse != null)
                            templateNotif.notifyMessageIds[user.DroidId.ToString()][(int)templateType][2] = emailResponse.MessageId;
                        if (teamsResponse != null && teamsResponse.BotResponses != null)
                        {
                            Dictionary<string, DetailedBotResponse> botResponses = teamsResponse.BotResponses.ToDictionary(x => x.RecipientId, x => x);
                            if (botResponses.ContainsKey(recipient.ObjectId))
                                templateNotif.notifyMessageIds[user.DroidId.ToString()][(int)templateType][3] = botResponses[recipient.ObjectId].BotResponse.Id;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns one config per user DroidId with the channels to use. With no notification, a
        /// control type other than Off and both recipient sets given, the template's email and
        /// Teams recipients are merged. With a notification, only the object's owner is used, on
        /// both channels. Otherwise the result is empty.
        /// </summary>
        public static Dictionary<string, RecipientNotifyConfig> PrepareRecipientConfigs(NotifierTemplate template,
            EmailRecipients emailRecipients, TeamsRecipients teamsRecipients, TemplateNotification tempNotif, NotificationInfo notification)
        {
            Dictionary<string, RecipientNotifyConfig> recipientConfigs = new Dictionary<string, RecipientNotifyConfig>();
            if (template.notificationControlType != (int)TemplateMailNotificationConfig.Off && emailRecipients != null && teamsRecipients != null && notification == null)
            {
                foreach (RecipientIdentity recipient in emailRecipients.ToRecipients)
                {
                    ProductUser user = GetProductUserByMail(recipient.Email);
                    if (user != null)
                    {
                        // A user listed twice among the email recipients keeps only the last
                        // config.
                        recipientConfigs[user.DroidId.ToString()] = new RecipientNotifyConfig() { recipientIdentity = recipient, notifyTypes = new List<NotifyType> { NotifyType.Email } };
                        // For the Manual and EveryTrigger control types, each matched recipient
                        // also gets an admin notification scheduled. This happens on every call
                        // that takes this branch, even when the returned configs are not used.
                        if (template.notificationControlType.EqualsAnyOf((int)TemplateMailNotificationConfig.Manual, (int)TemplateMailNotificationConfig.EveryTrigger)) ScheduledNotifExecutionJob.ScheduleAdminNotification(user, TeamsRecipientType.None, NotifyType.Email, template.profileId);
                    }
                }
                foreach (TeamsRecipientsInfo recipientsInfo in teamsRecipients.RecipientsInfo)
                {
                    foreach (RecipientIdentity recipient in recipientsInfo.Recipients)
                    {
                        ProductUser user = GetProductUserByMail(recipient.Email);
                        if (user != null)
                        {
                            if (tempNotif != null)
                            {
                                // The stored Teams id (key 3) under the recipient mail type is set
                                // on the recipient so that a Teams send can reply to it.
                                if (tempNotif.notifyMessageIds != null && tempNotif.notifyMessageIds.ContainsKey(user.DroidId.ToString()))
                                    recipient.MessageId = tempNotif.notifyMessageIds[user.DroidId.ToString()].ContainsKey((int)MailTemplateType.recipient) ? (tempNotif.notifyMessageIds[user.DroidId.ToString()][(int)MailTemplateType.recipient].ContainsKey(3) ? tempNotif.notifyMessageIds[user.DroidId.ToString()][(int)MailTemplateType.recipient][3] : null) : null;
                            }
                            // A user already added from the email list gets Teams added to the
                            // same config, so email and then Teams gives [Email, Teams].
                            if (recipientConfigs.ContainsKey(user.DroidId.ToString()))
                            {
                                recipientConfigs[user.DroidId.ToString()].notifyTypes.Add(NotifyType.Teams);
                            }
                            else
                            {
                                recipientConfigs[user.DroidId.ToString()] = new RecipientNotifyConfig() { recipientIdentity = recipient, notifyTypes = new List<NotifyType> { NotifyType.Teams } };
                            }
                            if (template.notificationControlType.EqualsAnyOf((int)TemplateMailNotificationConfig.Manual, (int)TemplateMailNotificationConfig.EveryTrigger)) ScheduledNotifExecutionJob.ScheduleAdminNotification(user, recipientsInfo.RecipientType, NotifyType.Teams, template.profileId);
                        }
                    }
                }
            }
            else if (notification != null)
            {
                ProductUser user = GetProductUserByMail(notification.GetObjectMail());
                if (user != null)
                {
                    var recipient = new RecipientIdentity
                    {
                        Email = user.GetMail(),
                        DisplayName = user.DisplayName,
                        TenantId = user.DataSourceTypeId,
                        ObjectId = user.ObjectId.ToString()
                    };
                    if (tempNotif != null)
                    {
                        if (tempNotif.notifyMessageIds != null && tempNotif.notifyMessageIds.ContainsKey(user.DroidId.ToString()))
                        {
                            // Here the stored Teams id is read from the entry under key 0, not
                            // from the mail type used above.
                            recipient.MessageId = tempNotif.notifyMessageIds[user.DroidId.ToString()].ContainsKey(0) ? (tempNotif.notifyMessageIds[user.DroidId.ToString()][0].ContainsKey(3) ? tempNotif.notifyMessageIds[user.DroidId.ToString()][0][3] : null) : null;
                        }
                    }
                    recipientConfigs[user.DroidId.ToString()] = new RecipientNotifyConfig() { recipientIdentity = recipient, notifyTypes = new List<NotifyType> { NotifyType.Email, NotifyType.Teams } };
                }
            }

            return recipientConfigs;
        }

        /// <summary>
        /// Callback for a notification rule. A status update closes the stored
        /// TemplateNotification; otherwise each notification is stored and sent, grouped by
        /// trigger. The template is looked up by the rule's authorId as its latest stored version.
        /// A missing template or missing license access returns false.
        /// </summary>
        public static bool SendNotification(NotificationCallBackArguments callbackArguments)
        {
            NotificationRule rule = callbackArguments.rule;
            List<NotificationInfo> notifications = callbackArguments.notifications;
            FollowupInfo followupInfo = callbackArguments.followupInfo;
            NotifierTemplate template = GetNotificationModel(Convert.ToInt32(rule.authorId), 0, 0, true);
            if (template == null)
            {
                return false;
            }
            if (!ConfigurationProfileInfo.CheckLicenseAccess<NotifierTemplate>(template.profileId))
            {
                return false;
            }
            if (callbackArguments.isStatusUpdate)
            {
                // Only the first notification is used for a status update, and it must carry the
                // templateNotificationId written when it was stored.
                var templateNotifId = notifications[0].objectValues.ContainsKey("templateNotificationId") ? notifications[0].objectValues["templateNotificationId"] : null;

                if (templateNotifId != null)
                {
                    ConfigurationProfileServiceIdMap serviceMap = ConfigurationProfileServiceIdMap.GetProductIdForCPI(8, template.profileId);
                    TemplateNotification templateNotif = TemplateNotification.Get(Convert.ToInt64(templateNotifId), serviceMap.ServiceId);
                    
                    templateNotif.closedOn = DateTime.UtcNow;
                    // resolveTime is the open duration in ticks; one hour gives 36,000,000,000.
                    templateNotif.resolveTime = Convert.ToDouble((templateNotif.closedOn - templateNotif.notifiedTime).Ticks);
                    // The status changes only for rows whose resolveStatus is not None. A resolved
                    // callback takes precedence; a trigger change closes the row only if it was
                    // not already resolved. closedOn and resolveTime are written either way.
                    if (templateNotif.resolveStatus != (int)ReminderResolutionType.None)
                    {
                        if (callbackArguments.isResolved)
                        {
                            templateNotif.resolveStatus = (int)ReminderResolutionType.Resolved;
                            templateNotif.status = (int)TemplateNotificationStatus.Closed;
                        }
                        if (templateNotif.resolveStatus != (int)ReminderResolutionType.Resolved)
                        {
                            if (callbackArguments.isTriggerChanged)
                            {
                                templateNotif.resolveStatus = (int)ReminderResolutionType.TriggerConditionChanged;
                                templateNotif.status = (int)TemplateNotificationStatus.Closed;
                            }
                        }
                    }
                    Log.Preview($"Updating reminder action status {templateNotif.id} - {templateNotif.resolveStatus}");
                    DBService.Update(templateNotif);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Generation runs under a temporary task, and isGeneratingNotifications stays true
                // until the task ends.
                TaskInfo createNofication = TaskInfo.CreateTempTask<NotifierTemplateTask>(0).PrepareNew(0, "Reminder Notification", 0, false, true);
                using (TaskContext.SetTaskContext(createNofication))
                {
                    createNofication.Start();
                    isGeneratingNotifications = true;
                    try
                    {

                        // Grouping by trigger reference lets the util and the active trigger be
                        // built once, from each group's first notification.
                        Dictionary<string, List<NotificationInfo>> notificationByTriggerRef = notifications.GroupBy(x => x.GetTriggerReference()).ToDictionary(x => x.Key, x => x.ToList());
                        // attachmentId counts the new notifications for which a row add was
                        // attempted under the reminder limit; after the loop it is written as the
                        // count to TemplateNotificationCount.
                        int attachmentId = 0;
                        foreach (var triggerWiseNotif in notificationByTriggerRef)
                        {
                            NotificationUtil util = NotificationUtil.GetUtilForNotification(triggerWiseNotif.Value[0], false, null);
                            NotificationTrigger activeTrigger = util.GetTriggerFromEventTriggers(triggerWiseNotif.Value[0]);

                            // Templates marked isTemplate send and store nothing here.
                            if (!template.isTemplate)
                            {
                                //Sends mail if enabled

                                NotifyExecutor notifyReminderMails = template.NotifyId > 0 ? new NotifyExecutor(template) : null;
                                EmailRecipients allRecipientFromTemplate = null;
                                TeamsRecipients allRecipientFromTemplateForTeams = null;
                                // Recipients come from the template's own notify configuration.
                                // Without one, notifyReminderMails is null and no reminders are
                                // sent, but rows are still stored.
                                if (notifyReminderMails != null)
                                {
                                    allRecipientFromTemplate = notifyReminderMails.GetNotifyObject<EmailNotifyInfo>().GetRecipients();
                                    allRecipientFromTemplateForTeams = notifyReminderMails.GetNotifyObject<TeamsNotifyInfo>().GetRecipients();
                                    // The result of this call is discarded. It runs for its side
                                    // effect of scheduling admin notifications for Manual and
                                    // EveryTrigger templates, once per trigger group.
                                    if (template.notificationControlType !=
                                        (int)TemplateMailNotificationConfig.Off)
                                        PrepareRecipientConfigs(template, allRecipientFromTemplate, allRecipientFromTemplateForTeams,
                                                                                null, null);
                                }
                                // Notification rows live in the profile's service, so the reads
                                // and writes below run in that service's context.
                                ConfigurationProfileServiceIdMap microSvcForProfile = ConfigurationProfileServiceIdMap.GetProductIdForCPI(8, template.profileId);
                                      using (MicroserviceContext.ForProduct(microSvcForProfile.ServiceId))
                                      {
                                          foreach (NotificationInfo notification in triggerWiseNotif.Value)
                                          {
                                              if (notification.attributeId != util.property.attributeId)
                                                  util = NotificationUtil.GetUtilForNotification(notification, false, null);
                                              // Every control type except EveryTrigger sends user
                                              // reminders directly in this loop. EveryTrigger
                                              // sends nothing here; for it, the recipient-config
                                              // calls schedule admin notifications instead.
                                              MailTemplateType templateType = (template.notificationControlType != (int)TemplateMailNotificationConfig.EveryTrigger) ? MailTemplateType.user : MailTemplateType.recipient;
                                              if (followupInfo != null)
                                              {

                                                  // A follow-up needs the row stored with the first
                                                  // notice; without its id, the notification is logged
                                                  // and skipped.
                                                  object templateNotifId = notification.objectValues.ContainsKey("templateNotificationId") ? notification.objectValues["templateNotificationId"] : null;
                                                  if (templateNotifId == null)
                                                  {
                                                      Log.Error("Can not send followup mail initial notification not present. notification - " + notification.ToJsonString(false));
                                                      continue;
                                                  }
                                                  var templateNotif = TemplateNotification.Get(Convert.ToInt64(templateNotifId), microSvcForProfile.ServiceId);
                                                  notification.recentNotifiedAt = DateTime.UtcNow;
                                                  if (templateNotif.notifyMessageIds == null)
                                                  {
                                                      Log.Error($"Recent mail messageIds expected for followups but null present for {templateNotif.id}");
                                                      templateNotif.notifyMessageIds = new Dictionary<string, Dictionary<int, Dictionary<int, string>>>();
                                                  }

                                                  // EveryTrigger passes no notification, so its
                                                  // configs come from the template's recipients; the
                                                  // other types target the object's owner.
                                                  Dictionary<string, RecipientNotifyConfig> recipientConfigs = notifyReminderMails != null ? PrepareRecipientConfigs(
                                                      template, allRecipientFromTemplate, allRecipientFromTemplateForTeams, templateNotif, template.notificationControlType == (int)TemplateMailNotificationConfig.EveryTrigger ? null : notification) : null;
                                                  templateNotif.recentlyNotified = notification.recentNotifiedAt;
                                                  if (templateType == MailTemplateType.user)
                                                  {
                                                      if (notifyReminderMails != null)
                                                          SendReminderToConfiguredRecipients(recipientConfigs.Values.ToList(), template, templateNotif, util, notification,
                                                            templateType, followupInfo);
                                                      // The follow-up counters advance even when no mail
                                                      // was sent, for example when the template has no
                                                      // notify configuration.
                                                      UpdateTemplateNotificationAfterNotificationSent(true, templateNotif, ReminderAssigneeType.User, "", null, followupInfo);
                                                  }
                                                  DBService.Update(templateNotif);
                                              }
                                              else
                                              {
                                                  // When the reminder limit is reached, the policy is
                                                  // put on hold and this notification is not stored.
                                                  if (ReminderLicensing.CheckReminderLimitAvailable())
                                                  {
                                                      notification.recentNotifiedAt = DateTime.UtcNow;
                                                      TemplateNotification templateNotif = TemplateNotification.AddNotification(microSvcForProfile.ServiceId, template.profileId, notification, util);
                                                      ++attachmentId;
                                                      if (templateNotif != null)
                                                      {
                                                          // A notification awaits user action when its trigger
                                                          // monitors actions or its type is neither Onchange
                                                          // nor Info.
                                                          if (activeTrigger.monitorActions || !notification.notificationType.EqualsAnyOf(NotificationType.Onchange, NotificationType.Info))
                                                              templateNotif.resolveStatus = (int)ReminderResolutionType.UserConsideration;
                                                          notification.objectValues["templateNotificationId"] = templateNotif.id;
                                                          try
                                                          {
                                                              Dictionary<string, RecipientNotifyConfig> recipientConfigs = notifyReminderMails != null ?
                                                                  PrepareRecipientConfigs(template, allRecipientFromTemplate, allRecipientFromTemplateForTeams, null, template.notificationControlType == (int)TemplateMailNotificationConfig.EveryTrigger ? null : notification) : null;

                                                              if (templateType == MailTemplateType.user)
                                                              {
                                                                  if (notifyReminderMails != null)
                                                                  {
                                                                      SendReminderToConfiguredRecipients(recipientConfigs.Values.ToList(), template, templateNotif, util, notification,
                                                                          templateType, followupInfo);
                                                                      // Each user entry written by the sends above records
                                                                      // one assignee.
                                                                      foreach (var recipientMessageId in templateNotif.notifyMessageIds ?? new Dictionary<string, Dictionary<int, Dictionary<int, string>>>())
                                                                      {
                                                                          if (recipientMessageId.Value != null)
                                                                          {
                                                                              UpdateTemplateNotificationAfterNotificationSent(false, templateNotif, ReminderAssigneeType.User, recipientMessageId.Key, recipientMessageId.Value.ContainsKey((int)templateType) ? recipientMessageId.Value[(int)templateType]: null);
                                                                          }
                                                                      }
                                                                      
                                                                  }
                                                              }
                                                              DBService.Update(templateNotif);
                                                          }
                                                          catch (Exception e)
                                                          {
                                                              // A failure here is logged, and the changes made to
                                                              // this notification after it was added, including
                                                              // its resolve status, are not saved.
                                                              Log.Exception(e, "Unable to complete Reminders Notification");
                                                          }
                                                      }
                                                  }
                                                  else
                                                  {
                                                      // With onlyNotActive false this is the full
                                                      // deactivation: open notifications move to OnHold,
                                                      // and license usage is released if the policy was
                                                      // active.
                                                      UpdatePolicyStatus(template.profileId, false, false);
                                                  }
                                              }
                                          }
                                      }
                            }
                        }
                        // Counts are recorded only for first notices on deployed policies.
                        if (!template.isTemplate && followupInfo == null)
                        {
                            TemplateNotificationCount.UpdateNotificationCount(template, MailTemplateType.user, attachmentId);
                        }
                        createNofication.Finish(TaskResult.Success);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        createNofication.Finish(TaskResult.Error);
                    }
                    isGeneratingNotifications = false;
                    // Returns true even when generation failed; the failure shows only in the log
                    // and in the task result.
                    return true;
                }
            }
        }

        /// <summary>
        /// Runs a template once as a temporary copy to preview its notifications. The passed
        /// template is changed in place: profileId 0, " Temp" appended to the name ("Overdue"
        /// becomes "Overdue Temp"), and the temporary, private and unversioned flags set. A JSON
        /// copy is then preserved and its new id written back. The rule runs through
        /// DataSyncHub.ExecuteAsync under a task, and its result dictionary is returned with
        /// tempTemplateId added.
        /// </summary>
        public static object GenerateSampleNotificationsForTemplate(NotifierTemplate template, bool isMissedOut = false)
        {
            try
            {
                var loginId = AppAuthenticator.GetLoggedInUserId();
                TaskInfo sampleExecution = TaskInfo.CreateTempTask<NotifierTemplateTask>(0).PrepareNew(loginId, "Sample Notification Generation", 0, true, true);
                template.profileId = 0; //For temp profileId value is always zero
                template.name = template.name + " Temp";
                template.isDefault = false;
                template.isLatestVersion = true;
                template.isVersionNeeded = false;
                template.isTemporary = true;
                template.isPrivate = true;
                MethodInfo preserveObjectGeneric = typeof(ConfigurationProfileInfo).GetMethod("PreserveObject", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(template.GetType());
                // The JSON round trip gives PreserveObject a separate object, so later changes to
                // template, such as the report details set inside the delegate, do not reach the
                // preserved copy.
                object tempTemplateId = preserveObjectGeneric.Invoke(null, new object[] { JsonConvert.DeserializeObject<NotifierTemplate>(template.ToJsonString(false)) }); //temporary template id
                template.profileId = Convert.ToInt32(tempTemplateId);
                // The delegate does the work: it queues and starts the task, runs the first rule,
                // stores the results, and finishes the task with its data, or with null data on
                // failure.
                Func<object> createSampleReports = () => {
                    using (TaskContext.SetTaskContext(sampleExecution))
                    {
                        try
                        {
                            sampleExecution.Queue(loginId, true);
                            sampleExecution.Start();
                            template.PrepareReportDetails(template.notificationRules[0]);
                            // The rule gets the template's dynamic scope before it is executed.
                            template.notificationRules[0].dynamicScope = template.dynamicScope;
                            List<NotificationInfo> generatedNotifications = NotificationService.ExecuteNotificationRule(template.notificationRules[0], isMissedOut, true);
                            Dictionary<string, object> taskData = new Dictionary<string, object>();
                            taskData["tempTemplateId"] = tempTemplateId;
                            if (generatedNotifications.Count > 0)
                            {
                                SendSampleNotification(generatedNotifications, template);

                                template.CreateOrLoadPolicyReport(true);
                                // Counts are stored per attribute id, then per trigger id, each
                                // counted in the database by the temporary template id and trigger
                                // id. Attribute 7 with triggers 11 and 12 gives {7: {11: n, 12:
                                // m}}.
                                Dictionary<int, Dictionary<long, int>> notificationCountByEventTriggers = new Dictionary<int, Dictionary<long, int>>();
                                Dictionary<int, NotificationEvent> eventTriggers = template.notificationRules[0].notificationEvents;
                                foreach (var attrEvent in eventTriggers)
                                {
                                    notificationCountByEventTriggers[attrEvent.Key] = new Dictionary<long, int>();
                                    attrEvent.Value.ForEachTriggers((trigger, notifType) =>
                                    {

                                        Conjunction crit = new Conjunction()
                                        {
                                            Restrictions.Eq("templateId", Convert.ToInt32(tempTemplateId)),
                                            Restrictions.Eq("triggerId", trigger.triggerId)
                                        };
                                        notificationCountByEventTriggers[attrEvent.Key][trigger.triggerId] = (int)DBService.GetCount(typeof(TemplateNotification), crit);
                                    });
                                }
                                taskData["notificationCount"] = notificationCountByEventTriggers;
                                taskData["viewId"] = template.policyViewId;
                            }
                            else
                            {
                                // When no notifications were generated, notificationCount is null
                                // and no viewId is set.
                                taskData["notificationCount"] = null;
                            }
                            TaskResult taskResult = new TaskResult(true, sampleExecution.progressInfo);
                            sampleExecution.SetTaskData(taskData);
                            sampleExecution.Finish(taskResult);
                            return "SUCCESS";
                        }
                        catch
                        {
                            // Any failure inside the run finishes the task as failed with null
                            // data and returns ERROR instead of throwing.
                            TaskResult taskResult = new TaskResult(false, sampleExecution.progressInfo);
                            sampleExecution.SetTaskData(null);
                            sampleExecution.Finish(taskResult);
                            return "ERROR";
                        }
                    }
                };
                // The result is cast to Dictionary<string, object>. Any other type throws
                // InvalidCastException, which the outer catch turns into the error response.
                Dictionary<string, object> result = (Dictionary<string, object>)DataSyncHub.ExecuteAsync(createSampleReports, loginId, sampleExecution.taskId);
                result.Add("tempTemplateId", template.profileId);
                return ApiResponse.Success($"Temp execution of notification template executed successfully.", result);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Unable to generate sample notifications for report - {template.notificationRules[0].reportId}");
                return new ApiResponse("Error", $"Failed to execute temp execution of notification template");
            }
        }


        /// <summary>
        /// A name is a duplicate when a stored row with the same isTemplate value has it. When
        /// editing, a match on the template's own profileId is not a duplicate. Versions and drafts
        /// are not filtered.
        /// </summary>
        public static bool CheckIsDuplicateName(NotifierTemplate template, bool isEdit = false)
        {
            Conjunction crit = new Conjunction
                {
                    Restrictions.Eq("isTemplate", template.isTemplate),
                    Restrictions.Eq("name", template.name)
                };
            NotifierTemplate duplicateTemplate = DBService.FetchDatabaseFirstItem<NotifierTemplate>(crit);

            if (duplicateTemplate == null) return false;

            if (isEdit && duplicateTemplate.profileId == template.profileId)
                return false;

            return duplicateTemplate != null;
        }

        public static void DeleteTemplatesByCreator(long creatorId)
        {
        }

        /// <summary>
        /// Sums every stored count row for the template across all dates and mail types; rows of 4,
        /// 0 and 7 give 11.
        /// </summary>
        public static int GetNotificationCount(NotifierTemplate template)
        {
            int count = 0;
            Conjunction crit = new Conjunction();
            List<TemplateNotificationCount> templateNotificationCounts = GetTemplateNotificationCounts(new List<int> { template.profileId });
            templateNotificationCounts.ForEach(x => count += x.notificationCount);
            return count;
        }

        /// <summary>
        /// A default date leaves that side of the range open; both bounds are inclusive.
        /// </summary>
        public static List<TemplateNotificationCount> GetTemplateNotificationCounts(List<int> templateIds, DateTime startDate = default, DateTime endDate = default)
        {
            Conjunction crit = new Conjunction();
            if (startDate != default) crit.Add(Restrictions.Ge("generatedDate", startDate));
            if (endDate != default) crit.Add(Restrictions.Le("generatedDate", endDate));
            crit.Add(Restrictions.In("templateId", templateIds.ToArray()));
            return DBService.FetchDatabaseItems<TemplateNotificationCount>(crit)?.ToList();
        }

        /// <summary>
        /// Runs one count query for each template that GetTemplates returns with its default
        /// filters.
        /// </summary>
        public static Dictionary<int, int> GetRecentNotificationCount()
        {
            return GetTemplates().ToDictionary(x => x.profileId, x => GetNotificationCount(x));
        }

        /// <summary>
        /// For each template, builds a graph of daily counts by scanning the periods in the order
        /// listed and adding only dates not yet seen. A template's datePeriod and dateValue are
        /// overwritten whenever a period adds a new date, so they end at the last period that
        /// contributed one. Templates with no count rows are absent from the result.
        /// </summary>
        public static Dictionary<int, MiniGraph> GetMiniGraphData(List<NotifierTemplate> templates)
        {
            Dictionary<int, MiniGraph> result = new Dictionary<int, MiniGraph>();
            List<DatePeriod> datePeriodTypes = new List<DatePeriod>() { DatePeriod.ThisWeek, DatePeriod.MonthToDate, DatePeriod.ThisQuarter, DatePeriod.ThisYear, DatePeriod.LastNWeeks, DatePeriod.AllTime };
            // Drafts, older versions and non-positive ids are dropped. A duplicate profileId makes
            // ToDictionary throw, which is logged and leaves the result empty.
            templates = templates.Where(x => !x.isDraft && x.profileId > 0 && x.isLatestVersion).ToList();
            try
            {
                Dictionary<int, NotifierTemplate> templateIds = templates.ToDictionary(x => x.profileId, x => x);
                Dictionary<long, List<DateTime>> visitedDate = new Dictionary<long, List<DateTime>>();
                // For example, ThisWeek finds rows on two dates and MonthToDate finds those two
                // plus one more: the graph gets three points and its period is MonthToDate.
                foreach (DatePeriod datePeriod in datePeriodTypes)
                {
                    if (templateIds.Count == 0) break;
                    Conjunction crit = new Conjunction();

                    // The period bounds come from DateRangeUtil's duration table: the start is at
                    // index 0, the end at index 1.
                    DateRangeUtil dates = DateRangeUtil.Compute(startTime: default, endTime: default);
                    crit.Add(Restrictions.Ge("generatedDate", dates.duration[datePeriod][0]));
                    crit.Add(Restrictions.Le("generatedDate", dates.duration[datePeriod][1]));
                    crit.Add(Restrictions.In("templateId", templateIds.Keys.ToList<int>().Cast<object>().ToArray()));
                    List<TemplateNotificationCount> templateNotificationCounts = DBService.FetchDatabaseItems<TemplateNotificationCount>(crit)?.ToList();
                    foreach (var item in templateNotificationCounts)
                    {
                        int templateId = item.templateId;
                        DateTime generatedDate = item.generatedDate;
                        MiniGraph miniGraph = result.ContainsKey(templateId) ? result[templateId] : new MiniGraph();

                        visitedDate[templateId] = visitedDate.NotContainsKey(templateId) ? new List<DateTime>() : visitedDate[templateId];
                        if (!visitedDate[templateId].Contains(generatedDate))
                        {
                            // dateValue is parsed from the period's integer value written as a
                            // string, the same form GetMiniGraphDataById receives.
                            miniGraph.dateValue = AlertPolicyHandler.ParseDateTimeValue(((int)datePeriod).ToString());
                            miniGraph.datePeriod = datePeriod;
                            miniGraph.data.Add(new MiniGraphData() { date = generatedDate, total = item.notificationCount });
                            visitedDate[templateId].Add(generatedDate);
                        }
                        if (result.NotContainsKey(templateId))
                        {
                            result.Add(templateId, miniGraph);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return result;
        }

        /// <summary>
        /// Builds one template's graph for a period given as its integer value in text, reading
        /// only user mail counts. A value that fails to parse throws. The catch then returns an
        /// empty graph, or a partly filled one when int.Parse fails after dateValue was already
        /// set.
        /// </summary>
        public static MiniGraph GetMiniGraphDataById(int templateId, string dateComponentSelectedValue)
        {
            MiniGraph miniGraph = new MiniGraph();
            try
            {
                Dictionary<string, DateTime> dateValue = AlertPolicyHandler.ParseDateTimeValue(dateComponentSelectedValue);
                Conjunction crit = new Conjunction
                {
                    Restrictions.Eq("mailType", (int)MailTemplateType.user)
                };
                DateRangeUtil dates = DateRangeUtil.Compute(startTime: default, endTime: default);
                crit.Add(Restrictions.Ge("generatedDate", dateValue["startDate"]));
                crit.Add(Restrictions.Le("generatedDate", dateValue["endDate"]));
                crit.Add(Restrictions.Eq("templateId", templateId));
                List<TemplateNotificationCount> templateNotificationCounts = DBService.FetchDatabaseItems<TemplateNotificationCount>(crit)?.ToList();
                miniGraph.dateValue = dateValue;
                miniGraph.datePeriod = (DatePeriod)int.Parse(dateComponentSelectedValue);
                foreach (TemplateNotificationCount item in templateNotificationCounts)
                {
                    miniGraph.data.Add(new MiniGraphData() { date = item.generatedDate, total = item.notificationCount });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return miniGraph;
        }

        /// <summary>
        /// Reads, changes and writes back the whole map under one cache key. The map goes from
        /// notification template id to drafted mail template id, and a later call for the same id
        /// replaces the value.
        /// </summary>
        public static void UpdateDraftedNotificationMailTemplateId(int notificationTemplateId, int mailTemplateId)
        {
            var draftedTemplates = CacheManager.Get<Dictionary<int, int>>(DRAFTED_NOTIF_MAIL_TEMPLATES_CACHE_KEY);
            if (draftedTemplates == null) draftedTemplates = new Dictionary<int, int>();
            draftedTemplates[notificationTemplateId] = mailTemplateId;
            CacheManager.Put(DRAFTED_NOTIF_MAIL_TEMPLATES_CACHE_KEY, draftedTemplates);
        }

        /// <summary>
        /// 0 means no drafted mail template, both when the map is missing and when the id has no
        /// entry.
        /// </summary>
        public static int GetDraftedNotificationMailTemplateId(int notificationTemplateId)
        {
            var draftedTemplates = CacheManager.Get<Dictionary<int, int>>(DRAFTED_NOTIF_MAIL_TEMPLATES_CACHE_KEY);
            if (draftedTemplates != null) return draftedTemplates.ContainsKey(notificationTemplateId) ? draftedTemplates[notificationTemplateId] : 0;
            return 0;
        }
    }
}
