/*
 * Loads the default notifier templates from the "NotifierTemplate" sheet of a configuration
 * workbook and brings the stored defaults in line with it. A row is rewritten only when no latest
 * non-draft record exists for its profileId or that record's version differs; the replaced record
 * is deleted after the new one is handled. Every profileId that ends up stored or is already
 * current is collected, and after the sheet is read, stored default templates not in that list are
 * deleted. The table cache is then cleared, mail defaults are copied from NotificationUtil, and
 * search links are rebuilt for attributes, deployed policies and templates.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NotifierTemplate = Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.NotifierTemplate;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class DefaultNotifierTemplateLoader
{
    public static Configurations.Attributes.AttributeTag readingAttributeSheet;
    public static void Initialize(string configFile)
    {
        Log.Info("Loading Default NotificationTemplates");
        try
        {
            // Sample template notifications are cleaned before any row is read.
            NTemplateHandler.CleanSampleTemplateNotifications();
            var definedTemplates = new List<int>();
            ExcelLoader.LoadExcelSheet1<NotifierTemplate>(configFile, "NotifierTemplate",
                template =>
                {
                    var criteria = new Conjunction();
                    criteria.Add(Restrictions.Eq("profileId", template.profileId));
                    criteria.Add(Restrictions.Eq("draftId", 0));
                    criteria.Add(Restrictions.Eq("isLatestVersion", true));
                    var existingTemplate = DBService.FetchDatabaseFirstItem<NotifierTemplate>(criteria);

                    // A missing record or a differing version triggers a reload; the same version
                    // keeps the stored record and just marks its profileId as defined.
                    if (existingTemplate == null || (existingTemplate.version != template.version))
                    {
                        Log.Info($"Loading xls Reminder template - {template.profileId}");
                        try
                        {
                            // The usage count carries over from the replaced record so reloading a
                            // template does not reset it.
                            template.numberOfTimesUsed = existingTemplate != null ? existingTemplate.numberOfTimesUsed : 0;
                            template.profileType = (int)Configurations.ConfigurationProfile.ConfigurationProfileType.NotifierTemplate;
                            template.isDefault = true;
                            template.isTemplate = true;
                            template.notificationControlType = template.templateControlType;
                            template.isActive = false;
                            template.isPublic = true;
                            template.isLatestVersion = true;
                            template.notificationRules =
                                NotificationRule.GetAddedRules<NotifierTemplate>(template.profileId);

                            // Both creation and modification events start enabled for both
                            // modification behaviours.
                            template.isNotifyTypeEnabled = new Dictionary<int, Dictionary<int, bool>> { { (int)OnEventType.Creation, new Dictionary<int, bool> { { (int)ModificationBehaviorType.ClosebyUser, true },{ (int)ModificationBehaviorType.ClosedByZalmevan, true } } }, { (int)OnEventType.Modification, new Dictionary<int, bool> { { (int)ModificationBehaviorType.ClosebyUser, true },{ (int)ModificationBehaviorType.ClosedByZalmevan, true } } } };  

                            if (existingTemplate != null)
                            {
                                // The row's report id wins when positive, else the stored one when
                                // positive, else 0; for example row 0 and stored 7 gives 7.
                                template.templateReportId = template.templateReportId > 0
                                    ? template.templateReportId
                                    : existingTemplate.templateReportId > 0 ? existingTemplate.templateReportId : 0;
                            }

                            if (template.notificationRules != null && template.notificationRules.Count > 0)
                            {
                                var result = Configurations.ConfigurationProfile.ConfigurationProfileInfo
                                    .PreserveObject(
                                        template);
                                // Only a status code of 1 counts as stored; any other result
                                // leaves the profileId out of definedTemplates, so the cleanup
                                // below deletes it.
                                if (result is Zalmevan.Configurations.Entities.ApiResponse resp && resp.statusCode == 1)
                                    definedTemplates.Add(template.profileId);
                            }
                            else
                            {
                                var refId =
                                    NotificationRule.GetCallBackRefrenceId<NotifierTemplate>(template.profileId);
                                // When rule loading left messages under this reference id, a line
                                // is appended to that shared list and the whole list is logged.
                                if (DefaultNotificationLoader.ruleErrorMessages.ContainsKey(refId))
                                {
                                    Log.Error($"Error loading xls Reminder template - {template.profileId}");
                                    var ruleInfo = DefaultNotificationLoader.ruleErrorMessages[refId];
                                    if (ruleInfo != null)
                                    {
                                        ruleInfo.Add(
                                            $"Unable to get notification rules for template {template.profileId}");
                                        Log.Error(string.Join("\n", ruleInfo));
                                    }
                                }
                                else
                                {
                                    Log.Error($"Unable to get notification rules for template {template.profileId}");
                                }
                            }

                            // The old record is deleted whether or not the new one was stored, as
                            // long as no exception occurred first.
                            if (existingTemplate != null)
                                DBService.Delete(existingTemplate);
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                            // An exception skips deletion of the old record and the
                            // definedTemplates entry for this row.
                            return false;
                        }
                    }
                    else
                    {
                        definedTemplates.Add(template.profileId);
                    }

                    return true;
                });

            var deletionCriteria = new Conjunction();
            // Default templates whose profileId was neither stored nor already current are removed
            // here, including those that failed to load.
            deletionCriteria.Add(Restrictions.Not(Restrictions.In("profileId", definedTemplates)));
            deletionCriteria.Add(Restrictions.Eq("isDefault", true));
            deletionCriteria.Add(Restrictions.Eq("isTemplate", true));
            DBService.DeleteDatabaseItems<NotifierTemplate>(deletionCriteria);
            TableCache.ClearType<NotifierTemplate>();
            LoadNotificationDefaultConfigs();
            SetAttributeLinkForSearch();
            SetNotifierModelsLinkForSearch();
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    /// <summary>
    /// Each value is taken from key 0 of the matching NotificationUtil dictionary, and becomes null
    /// when key 0 is missing.
    /// </summary>
    public static void LoadNotificationDefaultConfigs()
    {
        NTemplateHandler.defaultMailTemplateIds = NotificationUtil.defaultMailTemplateIds.ContainsKey(0)
            ? NotificationUtil.defaultMailTemplateIds[0]
            : null;
        NTemplateHandler.mailStructures = NotificationUtil.mailStructures.ContainsKey(0)
            ? NotificationUtil.mailStructures[0]
            : null;
        NTemplateHandler.defaultMailContents = NotificationUtil.defaultMailContents.ContainsKey(0)
            ? NotificationUtil.defaultMailContents[0]
            : null;
    }

    /// <summary>
    /// Each default template's dependencies are removed before the template itself, then the table
    /// cache is initialised again.
    /// </summary>
    public static void DeleteDefaultTemplates()
    {
        foreach (var defaultTemplate in NTemplateHandler.GetDefaultTemplates())
        {
            defaultTemplate.DeleteDependencies(defaultTemplate);
            DBService.Delete(defaultTemplate);
        }

        TableCache.Initialize<NotifierTemplate>();
    }

    /// <summary>
    /// Deployed policies are linked with true and templates with false.
    /// </summary>
    public static void SetNotifierModelsLinkForSearch()
    {
        var deployedPolicies = NTemplateHandler.GetDeployedPolicies();
        foreach (var policy in deployedPolicies) NotificationSearch.AddProductLinkForTemplate(policy, true);
        var templates = NTemplateHandler.GetTemplates();
        foreach (var item in templates) NotificationSearch.AddProductLinkForTemplate(item, false);
    }

    /// <summary>
    /// Each tracked module is mapped to its notification persistent; only attributes with a
    /// showOrder above zero get a search link. A failure for one module is logged and the loop
    /// moves on.
    /// </summary>
    public static void SetAttributeLinkForSearch()
    {
        var dataMap =
            Configurations.Attributes.AttributesCache.GetAttributesesByIdMap();
        var modules = Essentials.DynamicTable.ChangeTrackPersistent.persistentToAuditDataModule.Keys;
        foreach (var module in modules)
            try
            {
                var attrPersistent = NotificationService.GetNotifPersistentForTrackingPersistent(module);

                if (attrPersistent != null) 
                {
                    if (dataMap.ContainsKey(attrPersistent))
                        foreach (var item in dataMap[attrPersistent])
                        {
                            var attribute = item.Value;
                            if (attribute.showOrder <= 0) continue;
                            NotificationSearch.AddProductLinkForAttribute(attribute, attrPersistent);
                        }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while adding persistent search link");
            }
    }
}
