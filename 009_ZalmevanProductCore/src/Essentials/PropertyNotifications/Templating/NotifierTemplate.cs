/*
 * Models a reminder template or deployed reminder policy as a configuration profile, and
 * implements the profile lifecycle hooks that deploy, update, delete, authorize and license-check
 * it. Insert and Update first build each NotificationRule's report details from the template's
 * filters. They then register or update the rules, set up the policy report and persist the
 * template through HandleDBCache. HandleDBCache runs every table-cache write and delete behind one
 * static lock. Templates with a negative profileId are only cached and never deployed, and drafts
 * keep their rules as a JSON string that Assemble reads back. Identity is the profileId, version
 * and draftId triple, which id, the cache key, Equals and GetHashCode all share.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    public class NotifierTemplate : ConfigurationProfileInfo, Caching.ITableCache, INotify
    {
        public override long createdBy { get; set; }
        public virtual bool isActive { get; set; }
        public virtual bool isTemplate { get; set; }
        public virtual int parentId { get; set; }
        /// <summary>
        /// UpdateParentTemplateDeployedCount raises this on the parent when a derived policy is
        /// deployed and lowers it on delete, never below zero.
        /// </summary>
        public virtual int numberOfTimesUsed { get; set; } = 0;
        public virtual string dynamicScope { get; set; }
        public virtual int addedByScopeId { get; set; } = 0;
        /// <summary>
        /// Insert sets 2 when the template feature pack is not allowed and 8 when the template or
        /// reminder limit is exhausted; it otherwise stays 0.
        /// </summary>
        public virtual int onHoldReason { get; set; } = 0;
        public virtual List<NotificationRule> notificationRules { get; set; }
        /// <summary>
        /// JSON copy of notificationRules written by Insert for drafts; Assemble deserializes it
        /// back when isDraft is set.
        /// </summary>
        public virtual string notificationRulesString { get; set; }
        public virtual int templateReportId { get; set; }
        public virtual int policyViewId { get; set; }
        /// <summary>
        /// The constructor seeds keys 0 and 1 with value 0 when this is still null.
        /// </summary>
        public virtual Dictionary<int, int> customMailTemplateId { get; set; }
        public virtual Dictionary<int, int> draftMailTemplateId { get; set; }
        public virtual int templateControlType { get; set; } = 0; // 0 - Editable by client, 1: Auto apply on accounts, 2: Non Editable
        public virtual int notificationControlType { get; set; } = 0; // 0 - Editable by client, 1: Auto apply on accounts, 2: Non Editable
        public virtual List<FilterInfo> filterTemplates { get; set; }
        public virtual ReportDetails customFilter { get; set; }
        public virtual string dynamicRecipients { get; set; }
        /// <summary>
        /// Concatenation of the per-rule filter keys in rule order, with no separator, built during
        /// Insert.
        /// </summary>
        public virtual string easyReportFilterKey { get; set; }
        /// <summary>
        /// Composite key "profileId|version|draftId"; for example profileId 12, version 3, draftId
        /// 0 gives "12|3|0". The setter discards its value, so assigning or deserializing id cannot
        /// change it.
        /// </summary>
        public virtual string id
        {
            get
            {
                return string.Join("|", this.profileId, this.version, this.draftId);
            }
            set
            {

            }
        }

        //Internal unserializable fields for internal usage
        public virtual Dictionary<int, Dictionary<int, bool>> isNotifyTypeEnabled { get; set; }
        public virtual bool IsNotifyEnabled { get; set; }
        public virtual int NotifyId { get; set; }
        public virtual int NotifyVersion { get; set; }
        public virtual Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; }
        public virtual string RecipientsString { get; set; }

        /// <summary>
        /// Explicit interface key with the same format as the public id, so cache entries match the
        /// key Update builds for the previous version.
        /// </summary>
        string Caching.ITableCache.id
        {
            get
            {
                return string.Join("|", this.profileId, this.version, this.draftId);
            }
            set
            {

            }
        }

        /// <summary>
        /// Runs after the base constructor and only fills customMailTemplateId when it has not
        /// already been set.
        /// </summary>
        public NotifierTemplate() : base()
        {
            if (customMailTemplateId == null)
                customMailTemplateId = new Dictionary<int, int>() { { 0, 0 }, { 1, 0 } };
        }

        //Cache isnt used bcoz of serialisation-deserialisation issues
        private static Dictionary<int, int> deployedPolicyCountCache = new Dictionary<int, int>();

        /// <summary>
        /// Static, so one lock is shared by every instance and serializes all HandleDBCache puts
        /// and deletes across threads.
        /// </summary>
        private static readonly object templateLock = new object();

        /// <summary>
        /// On delete it removes the entry keyed by profileId alone and always returns true.
        /// Otherwise it returns the Put result, which Insert uses to decide whether the
        /// post-deployment steps run.
        /// </summary>
        public static bool HandleDBCache(NotifierTemplate template, bool doDelete = false)
        {
            lock (templateLock)
            {
                if (doDelete)
                {
                    TableCache.Delete<NotifierTemplate>(template.profileId.ToString(), false);
                    return true;
                }
                else
                    return TableCache.Put<NotifierTemplate>(template, true);
            }
        }

        /// <summary>
        /// Returns the profileId for not-ready templates and an ApiResponse otherwise. Input that
        /// is not a NotifierTemplate falls through to the initial "OK" success without any work.
        /// </summary>
        public override object Insert(object obj)
        {
            ApiResponse res = ApiResponse.Success("OK");
            if (obj is NotifierTemplate)
            {
                NotifierTemplate template = (NotifierTemplate)obj;
                try
                {
                    if (template.profileId < 0) // template is not ready to deploy yet
                    {
                        // Only cached: no rules are registered and no license usage is counted.
                        NotifierTemplate.HandleDBCache(template);
                        return template.profileId;
                    }
                    int numberOfRules = 0;
                    // Drafts are stored inactive with their rules serialized, so Assemble can
                    // restore them. The cache result is not checked and res stays "OK".
                    if (template.isDraft)
                    {
                        template.isActive = false;
                        template.notificationRulesString = template.notificationRules.ToJsonString();
                        bool draftSaved = NotifierTemplate.HandleDBCache(template);
                    }
                    else
                    {
                        // Non-default templates go through licensing and rule registration;
                        // default templates only compute their filter key and usage metadata.
                        if (!template.isDefault)
                        {
                            int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                            FeaturePack templateFp = ReminderLicensing.GetTemplateFeaturePack(productId);
                            bool isTemplatesAvl = ReminderLicensing.CheckTemplateLimitAvailable();
                            bool isRemondersAvl = ReminderLicensing.CheckReminderLimitAvailable();
                            // Activation needs all three checks to pass: the template feature pack
                            // must be allowed, and both the template and the reminder limits must
                            // still have room.
                            if (templateFp.isAllowed & isTemplatesAvl & isRemondersAvl)
                                template.isActive = true;
                            else
                            {
                                template.isActive = false;
                                // When the feature pack is disallowed, reason 2 wins even if the
                                // limits are also exhausted.
                                if (!templateFp.isAllowed)
                                {
                                    template.onHoldReason = 2;
                                }
                                else if (!isTemplatesAvl || !isRemondersAvl)
                                {
                                    template.onHoldReason = 8;
                                }
                                // Still a success response; the template is deployed but inactive,
                                // so its rules are registered disabled.
                                res = ApiResponse.Success("Template created and put on hold due to license restriction.", new List<object> { template });
                            }
                            // Each AddRule call receives filterKeys, and the list is joined into
                            // easyReportFilterKey once the loop ends.
                            List<string> filterKeys = new List<string>();
                            foreach (NotificationRule rule in template.notificationRules)
                            {
                                // Must run first, since UpdateTenantGlobalFilter just below reads
                                // rule.reportDetails.
                                PrepareReportDetails(rule);
                                if (!template.isTemplate)
                                {
                                    NotificationService.UpdateTenantGlobalFilter(template.dynamicScope, template.createdBy, rule.reportDetails);
                                }
                                rule.isActive = false; // Disabling here to avoid initial evaluation while deploying
                                if (!template.isTemplate)
                                {
                                    rule.isActive = template.isActive; // Only enable if its a reminder
                                }
                                rule.createdBy = template.createdBy;
                                rule.dynamicScope = template.dynamicScope;
                                rule.bufferNotification = true;
                                // Only rules that AddRule accepts count toward numberOfRules; if
                                // none are accepted, the error branch below runs.
                                if (rule.AddRule<NotifierTemplate>(NTemplateHandler.SendNotification, template.profileId, template.createdBy, false, filterKeys))
                                {
                                    numberOfRules++;
                                    // Records the rule report's persistent model under
                                    // NotificationDetailedView so object usage monitoring tracks
                                    // it.
                                    string persistentModel = ReportConfigCache.GetPersistentModel(rule.reportId);
                                    ObjectUsageMonitor.Config.ObjectUsageMonitorMetaInfo.AddMetaInfo(typeof(NotificationDetailedView).FullName, new HashSet<string> { persistentModel }, new HashSet<string>());
                                }
                            }
                            //Update the derivedFromCount
                            if (!template.isTemplate && template.notificationRules.Count > 0)
                                template.UpdateParentTemplateDeployedCount();
                            // Joined with no separator; for example keys "a" and "b" give "ab".
                            template.easyReportFilterKey = string.Join("", filterKeys);
                        }
                        else
                        {
                            // Default templates count every rule without registering any, so a
                            // default with at least one rule always takes the deployment path
                            // below.
                            numberOfRules = template.notificationRules.Count;
                            string fKey = "";
                            foreach (NotificationRule rule in template.notificationRules)
                            {
                                string filter = rule.GetEasyReportFilterKey();
                                fKey += filter;
                                string persistentModel = ReportConfigCache.GetPersistentModel(rule.reportId);
                                ObjectUsageMonitor.Config.ObjectUsageMonitorMetaInfo.AddMetaInfo(typeof(NotificationDetailedView).FullName, new HashSet<string> { persistentModel }, new HashSet<string>());
                            }
                            template.easyReportFilterKey = fKey;
                        }
                        // Mail customization, the policy report and caching happen only when at
                        // least one rule counted.
                        if (numberOfRules > 0)
                        {
                            NTemplateHandler.UpdateMailCustomization(template, MailTemplateType.user);
                            NTemplateHandler.UpdateMailCustomization(template, MailTemplateType.recipient);
                            // CreateOrLoadPolicyReport sets templateReportId and policyViewId
                            // before the cache write, so the cached copy carries them.
                            if (!template.isDefault)
                                template.CreateOrLoadPolicyReport();
                            // Resource usage, labels, product links, the trial and monitoring are
                            // updated only when the cache Put succeeds. A failed Put still returns
                            // res unchanged.
                            bool cached = NotifierTemplate.HandleDBCache(template);
                            if (cached)
                            {
                                // Adds one unit of reminder resource usage for the current
                                // product.
                                ResourceManager.UpdateResourceUsage<ReminderLicensing>(0, MicroserviceContext.GetCurrentContext().GetCurrentProductId(), 1);
                                Label.UpdateLabelUsageTrack(template.label, template);
                                if (!template.isDefault)
                                {
                                    //Add or update as nevertheless its cloning
                                    NotificationSearch.AddProductLinkForTemplate(template, !template.isTemplate);
                                    int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                                    ComputedLicenseDetails.StartCapabilityTrial(productId, "manage", "Reminder");
                                }
                                Notify.UpdateObjectUsageMonitoring(this, ObjectUsageMonitor.Schema.ChangeType.Added);
                                // Rules run immediately only for active templates, so on-hold
                                // policies are not evaluated.
                                if (template.isActive)
                                {
                                    foreach (NotificationRule rule in template.notificationRules)
                                    {
                                        rule.ExecuteTask();
                                    }
                                }
                            }
                        }
                        else
                        {
                            Log.Error("Template not created - no valid rules present or incorrectly defined");
                            res = ApiResponse.Error("Template not created - no valid rules present or incorrectly defined");
                        }
                    }
                    return res;
                }
                catch (Exception ex)
                {
                    // Rollback path for any failure during deployment.
                    Log.Exception(ex, "Unable to deploy the policy.");
                    List<NotificationRule> dbRules = NotificationRule.GetAddedRules<NotifierTemplate>(template.profileId);
                    if (!template.isDefault)
                    {
                        // For non-default templates, deletes each rule that already received a
                        // ruleId and then removes the cached template.
                        foreach (NotificationRule rule in template.notificationRules)
                        {
                            if (rule.ruleId > 0)
                                rule.DeleteRule();
                        }
                        NotifierTemplate.HandleDBCache(template, true);
                    }

                    return ApiResponse.Error("Failed to deploy reminder template.");
                }
            }

            // Reached only when obj is not a NotifierTemplate.
            return res;
        }

        /// <summary>
        /// Persists a new version of a deployed template and marks the previous version as no
        /// longer latest.
        /// </summary>
        public override object Update(object obj)
        {
            if (obj is NotifierTemplate)
            {
                NotifierTemplate template = (NotifierTemplate)obj;
                try
                {
                    if (template.profileId < 0) // template is not ready to deploy yet
                    {
                        NotifierTemplate.HandleDBCache(template);
                        return template.profileId;
                    }
                    // Default templates are redeployed through Insert, which skips the access
                    // check below.
                    if (template.isDefault)
                    {
                        return Insert(template);
                    }
                    // VerifyAccessRule with 2 must pass before any rule is touched; otherwise the
                    // method returns an error response.
                    if (!AccessRuleVerifier.VerifyAccessRule<NotifierTemplate>(template, 2))
                    {
                        return ApiResponse.Error("Modifying permission is not available.");
                    }
                    // The previous version is looked up from the passed template's profileId,
                    // version and draftId. A missing previous version is reported as
                    // on hold and nothing is changed.
                    NotifierTemplate oldTemplate = TableCache.Get<NotifierTemplate>(string.Join("|", template.profileId, template.version - 1, template.draftId));
                    if (oldTemplate != null)
                    {
                        foreach (NotificationRule rule in template.notificationRules)
                        {
                            PrepareReportDetails(rule);
                            if (!template.isTemplate)
                                NotificationService.UpdateTenantGlobalFilter(template.dynamicScope, template.createdBy, rule.reportDetails);
                            rule.isActive = false; // Disabling here to avoid initial evaluation while deploying
                            if (!template.isTemplate)
                            {
                                rule.isActive = template.isActive; // Only enable if its a reminder
                            }

                            rule.createdBy = template.createdBy;
                            rule.dynamicScope = template.dynamicScope;
                            PrepareReportDetails(rule);
                            // A ruleId of 0 means the rule has never been registered, so it is
                            // added; every other rule is updated in place.
                            if (rule.ruleId == 0)
                            {
                                rule.AddRule<NotifierTemplate>(NTemplateHandler.SendNotification, template.profileId, template.createdBy, true);
                            }
                            else
                            {
                                rule.UpdateRule();
                            }
                        }
                        if (oldTemplate != null)
                            Notify.UpdateObjectUsageMonitoring(this, oldTemplate);
                        // The new version is cached first, then the old version is flagged not
                        // latest and re-cached, leaving only the new version as latest.
                        NotifierTemplate.HandleDBCache(template);
                        if (oldTemplate != null)
                        {
                            oldTemplate.isLatestVersion = false;
                            NotifierTemplate.HandleDBCache(oldTemplate);
                        }
                        // Moves label usage from the old label to the new one.
                        Label.UpdateLabelUsageTrack(template.label, template, oldTemplate.label);
                        return ApiResponse.Success("Reminder Policy Update Successfully");
                    }
                    else
                    {
                        return ApiResponse.Error("Reminder Policy not Update. Due to on hold.");
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and falls through to the generic failure response
                    // below.
                    Log.Exception(e, "Template not updated.");
                }
            }
            return ApiResponse.Error("Failed to update reminder Policy.");
        }

        /// <summary>
        /// Undoes deployment side effects when a template is deleted. It always returns true,
        /// including for input that is not a NotifierTemplate.
        /// </summary>
        public override bool DeleteDependencies(object deletedObjects)
        {
            if (deletedObjects is NotifierTemplate)
            {
                NotifierTemplate template = (NotifierTemplate)deletedObjects;
                // Looked up before the profileId check; its persistentModel is later used to
                // delete the report filter.
                ReportConfig reportConfig = ReportConfigCache.Get(template.templateReportId);
                // Nothing was deployed for a negative profileId, so there is nothing to clean up.
                if (template.profileId < 0) // template is not ready to deploy yet
                    return true;
                else
                    template.Assemble();
                NTemplateHandler.CleanTemplateRecords(template.profileId);
                // Report column configs are removed only for templates without a parent, that is,
                // parentId of 0 or less.
                if (template.parentId <= 0)
                    NotificationViewsManager.DeleteColumnConfigsForReport(template.templateReportId);

                if (!template.isDefault)
                {
                    if (template.notificationRules != null)
                    {
                        foreach (NotificationRule rule in template.notificationRules)
                        {
                            rule.DeleteRule();
                        }
                    }

                    // Deployed policies lower their parent template's usage count.
                    if (!template.isTemplate)
                        template.UpdateParentTemplateDeployedCount(true);
                }
                // Captured before the cache delete: reminder resource usage is released only if
                // the template was active.
                bool wasLicenseUsed = template.isActive;
                HandleDBCache(template, true);
                Label.DeleteLabelUsageTracks(template.label, template);
                ReportHelper.deleteReportFilter(template.policyViewId, template.templateReportId, reportConfig.persistentModel);
                Notify.UpdateObjectUsageMonitoring(this, ChangeType.Removed);
                if (wasLicenseUsed)
                    ResourceManager.removeResourceUsage<ReminderLicensing>(0, MicroserviceContext.GetCurrentContext().GetCurrentProductId(), 1);
            }
            return true;
        }

        /// <summary>
        /// No setup is needed; always succeeds.
        /// </summary>
        public override bool InitialSetup(object obj, bool isClone = false)
        {
            return true;
        }

        /// <summary>
        /// No source dependency to update; returns the object unchanged.
        /// </summary>
        public override object UpdateSourceDependency(object obj)
        {
            return obj;
        }

        /// <summary>
        /// Sets a public property by name through reflection and re-caches the template. An unknown
        /// name changes nothing but still re-caches and returns true. Input that is not a
        /// NotifierTemplate returns false.
        /// </summary>
        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            if (obj is NotifierTemplate)
            {
                NotifierTemplate template = (NotifierTemplate)obj;
                System.Reflection.PropertyInfo prop = template.GetType().GetProperty(propertyName);
                if (prop != null)
                {
                    // SetValue throws if propertyValue is not assignable to the property type; the
                    // exception is not caught here.
                    prop.SetValue(template, propertyValue);
                }
                NotifierTemplate.HandleDBCache(template);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Grants access only if the user can see the first rule's report and its class type, and
        /// the user's admin scope covers the template's expanded scope. Exceptions and unknown
        /// users yield false.
        /// </summary>
        public override bool VerifyLowLevelAccess(object sourceObject, long userId)
        {
            try
            {
                if (sourceObject is NotifierTemplate)
                {
                    NotifierTemplate template = (NotifierTemplate)sourceObject;
                    // Access checks run inside a delegation context for userId.
                    using (DelegationContext.User(userId))
                    {
                        if (template.notificationRules == null)
                            template.Assemble();
                        // Only the first rule's report is checked, so notificationRules must hold
                        // at least one rule.
                        bool hasAccess = ReportAccessVerifier.Verify(template.notificationRules[0].reportId);
                        if (hasAccess)
                        {
                            ReportConfig reportConfig = ReportConfigCache.Get(template.notificationRules[0].reportId);
                            // Class access is checked only once report access has passed.
                            hasAccess = ReportAccessVerifier.VerifyClassAccess(userId, reportConfig.classType);
                        }

                        Account tech = AccountManager.GetTechnicianById(userId);
                        if (tech != null && hasAccess)
                        {
                            // Super admins skip the scope comparison.
                            if (tech.isSuperAdmin)
                            {
                                return true;
                            }
                            else
                            {
                                int tenantId = AppSettings.DelegationControlTenantId(tech.dataSourceType);
                                List<int> adminScope = ScopeInfoCache.GetEnumerator(tenantId).Select(x => x.ScopeId).ToList();
                                List<int> tScope = DynamicScopeManager.GetExpandedScopeData(template.dynamicScope, template.createdBy);
                                // An admin scope of exactly [0] is treated as unrestricted.
                                // Otherwise every template scope must be in the admin scope; for
                                // example template {1,2} against admin {1} leaves diff {2}, so
                                // access is denied.
                                if (!(adminScope.Count == 1 && adminScope[0] == 0))
                                {
                                    List<int> diffScope = tScope.Except(adminScope).ToList();
                                    if (diffScope.Any())
                                    {
                                        return false;
                                    }
                                    return hasAccess;
                                }
                                else
                                    return hasAccess;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to verify report access.");
            }
            return false;
        }

        /// <summary>
        /// Collects the feature names the template uses and ORs their availableInMask bits into one
        /// license mask. For example, followUps with mask 1 and mail with mask 2 give 3.
        /// </summary>
        public override (long, List<FeatureDetail>) ValidateLicenseMask(object obj)
        {
            try
            {
                if (obj is NotifierTemplate)
                {
                    string capability = "reminder";
                    HashSet<string> usedFeatures = new HashSet<string>();
                    NotifierTemplate template = (NotifierTemplate)obj;
                    long licenseMask = 0;
                    List<FeatureDetail> licenseUsageData = new List<FeatureDetail>();
                    FeaturePack capabilityFP = LicenseManagement.GetFeaturePackFromGlobalFeatures(capability);
                    if (capability != null)
                    {
                        if (template.notificationRules == null)
                            template.Assemble();
                        // Only the first rule's events are inspected for follow-up triggers.
                        foreach (var notificationEvent in template.notificationRules[0].notificationEvents)
                        {
                            notificationEvent.Value.ForEachTriggers((trigger, notifType) =>
                            {
                                if (trigger.followupSettings != null) // Not null, so followups enabled
                                    usedFeatures.Add("followUps");
                            });
                        }
                        Notify notify = Notify.Get(template);
                        if (notify != null)
                        {
                            var teamsInfo = notify.GetNotifyInfo<TeamsNotifyInfo>();
                            var emailInfo = notify.GetNotifyInfo<EmailNotifyInfo>();
                            if (teamsInfo != null && teamsInfo.IsEnabled)
                            {
                                usedFeatures.Add("teamsBot");
                            }
                            if (emailInfo != null && emailInfo.IsEnabled)
                            {
                                usedFeatures.Add("mail");
                            }
                        }
                        // usedFeatures is a HashSet, so each feature adds its mask and its detail
                        // only once even when several triggers use it.
                        foreach (var usedFeature in usedFeatures)
                        {
                            // Looks up keys such as "reminder.followUps" or "reminder.mail";
                            // unknown keys are skipped.
                            var featureDetail = LicenseManagement.GetFeaturePackFromGlobalFeatures(capability + "." + usedFeature);
                            if (featureDetail != null)
                            {
                                licenseMask |= featureDetail.availableInMask;
                                FeatureDetail fd = new FeatureDetail();
                                fd.PrepareFromFeaturePack(featureDetail);
                                licenseUsageData.Add(fd);
                            }
                        }
                        // The result is stored on the template as well as returned.
                        template.LicenseUsageData = licenseUsageData;
                        template.licenseMask = licenseMask;
                        return (licenseMask, licenseUsageData);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Returned for input that is not a NotifierTemplate and after any exception.
            return (0, null);
        }

        /// <summary>
        /// Builds or reloads the policy report from the first rule's event attributes and report. A
        /// null result keeps the existing ids, and exceptions are logged and swallowed so Insert
        /// continues.
        /// </summary>
        public virtual void CreateOrLoadPolicyReport(bool isTemp = false)
        {
            try
            {
                var res = NotificationViewsManager.CreateOrLoadPolicyReport(notificationRules[0].GetEventAttributeNames(), notificationRules[0].reportId, name, templateReportId, profileId, isTemplate, isTemp, profileId);
                if (res != null)
                {
                    this.templateReportId = res.templateReportId;
                    this.policyViewId = res.filterId;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while preparing views for template - {profileId}");
            }
        }

        /// <summary>
        /// The rule source depends on isDraft: drafts deserialize notificationRulesString, while
        /// other templates reload the rules registered under profileId.
        /// </summary>
        public virtual void Assemble()
        {
            if (isDraft)
                notificationRules = JsonConvert.DeserializeObject<List<NotificationRule>>(this.notificationRulesString);
            else
                notificationRules = NotificationRule.GetAddedRules<NotifierTemplate>(profileId);
        }

        /// <summary>
        /// Combines the selected filter templates and any unsaved rule from customFilter into a
        /// single type 1 group. For example, two selected filters plus one custom rule give a group
        /// of three. The method then assigns the result to the rule.
        /// </summary>
        public virtual void PrepareReportDetails(NotificationRule rule)
        {
            List<QueryRule> queries = new List<QueryRule>();
            if (filterTemplates != null)
            {
                foreach (var filter in filterTemplates)
                {
                    if (filter.isSelected)
                    {
                        queries.Add(filter.queryRule);
                    }
                }
            }
            ReportDetails reptdetails = null; ;
            // Without a custom filter the report comes from the rule. With one, the JSON round
            // trip gives each rule its own copy, so customFilter itself is not modified.
            if (customFilter == null)
                reptdetails = new ReportDetails { reportId = rule.reportId};
            else
                reptdetails = customFilter.ToJsonString().DeserializeFromJson<ReportDetails>(true);
            if (reptdetails.unsavedQueryRules != null)
                queries.Add(reptdetails.unsavedQueryRules);
            // With no queries, unsavedQueryRules is left as it was: null, or the custom filter's
            // own rule.
            if (queries.Count > 0)
            {
                reptdetails.unsavedQueryRules = new QueryRule
                {
                    type = 1,
                    not = false,
                    expression = new List<QueryRule>(queries)
                };
            }
            rule.reportDetails = reptdetails;
        }

        /// <summary>
        /// Looks up the parent for any nonzero parentId; nothing happens when the parent is not
        /// found.
        /// </summary>
        public virtual void UpdateParentTemplateDeployedCount(bool isDelete = false)
        {
            if (this.parentId != 0)
            {
                NotifierTemplate template = NTemplateHandler.GetNotificationModel(this.parentId);
                if (template != null)
                {
                    if (isDelete)
                    {
                        // Guards the count so repeated deletes cannot push it below zero.
                        if (template.numberOfTimesUsed > 0)
                            template.numberOfTimesUsed--;
                    }
                    else
                        template.numberOfTimesUsed++;
                    NotifierTemplate.HandleDBCache(template);
                }
            }
        }

        /// <summary>
        /// Equal when profileId, version and draftId all match, the same triple that GetHashCode
        /// and id use.
        /// </summary>
        public override bool  Equals(Object obj)
        {
            //Check for null and compare run-time types.
            if (obj is NotifierTemplate)
            {
                NotifierTemplate template = (NotifierTemplate)obj;
                return (template?.profileId == profileId) && (template?.version == version) && (template?.draftId == draftId);
            }
            else return false;
        }

        public override int GetHashCode()
        {
            // Hashes the joined triple string, so templates that are equal also produce equal hash
            // codes.
            return string.Join("|", new List<object> { profileId, version, draftId }).GetHashCode();
        }
    }
}
