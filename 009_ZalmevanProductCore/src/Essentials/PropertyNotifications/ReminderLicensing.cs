/*
 * Answers licensing questions for reminders and policy templates of the current product: feature
 * packs, whether a limit still has room, how much has been used, and how many policies sit on hold
 * for license reasons. On license activation it creates or updates one usage tracker per resource
 * from the feature pack limits, then calls CheckPoliciesForHoldStatus to re-evaluate policy
 * states. When the reminder limit is exceeded, every deployed policy of the affected service is
 * switched off with the LicenseExceeded reason. Limit checks and usage lookups use the product id
 * of the current microservice context, so callers must run inside the right context.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate.Criterion;
using Projections = NHibernate.Criterion.Projections;
using LicenseResouceName = Zalmevan.ProductCore.Essentials.PropertyNotifications.ReminderLicenseResource;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications;

public class ReminderLicensing : IResourceManager
{
    public virtual int resourceType { get; set; }

    /// <summary>
    /// The feature pack is looked up by the Reminder feature name for the given service id.
    /// </summary>
    public static FeaturePack GetReminderFeaturePack(int serviceId)
    {
        return LicenseManagement.GetFeaturePack(FeatureNames.Reminder, "", serviceId);
    }

    /// <summary>
    /// The feature name is composed as Reminder, a dot, then PolicyTemplates, so it addresses a
    /// sub-feature of the reminder feature.
    /// </summary>
    public static FeaturePack GetTemplateFeaturePack(int serviceId)
    {
        return LicenseManagement.GetFeaturePack(FeatureNames.Reminder + "." + FeatureNames.PolicyTemplates, "",
            serviceId);
    }

    public static bool CheckTemplateLimitAvailable()
    {
        var available = (int)CpiLicenseInfo.CheckResourceLimit(typeof(ReminderLicensing).FullName,
            (int)LicenseResouceName.PolicyTemplate,
            MicroserviceContext.GetCurrentContext().GetCurrentProductId());
        // A result of -1 is treated as available whatever the count; otherwise there is room only
        // while the remaining value is above zero, so 0 or any other negative value returns false.
        if (available == -1) return true;
        return available > 0;
    }

    public static bool CheckReminderLimitAvailable()
    {
        var available = (int)CpiLicenseInfo.CheckResourceLimit(typeof(ReminderLicensing).FullName,
            (int)LicenseResouceName.Reminder,
            MicroserviceContext.GetCurrentContext().GetCurrentProductId());
        // Same rule as the template check: -1 passes, otherwise the remaining amount must be above
        // zero.
        if (available == -1) return true;
        return available > 0;
    }

    /// <summary>
    /// Returns -1 when the service has no resource record for reminders or no tracker exists, so
    /// callers cannot tell "none used" (0) from "not tracked" (-1).
    /// </summary>
    public static int GetReminderUsageCount()
    {
        var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
        var info = ResourceManager.Get(typeof(ReminderLicensing).FullName, serviceId,
            (int)LicenseResouceName.Reminder);
        if (info != null)
        {
            // The tracker is keyed by the resource record's profileId with 0 as the second key.
            var usageTracker = ResourceUsageTracker.Get(info.profileId, 0, (int)LicenseResouceName.Reminder);
            return usageTracker != null ? usageTracker.usageCount : -1;
        }

        return -1;
    }

    public static int GetTemplateUsageCount()
    {
        var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
        var info = ResourceManager.Get(typeof(ReminderLicensing).FullName, serviceId,
            (int)LicenseResouceName.PolicyTemplate);
        if (info != null)
        {
            var usageTracker = ResourceUsageTracker.Get(info.profileId, 0, (int)LicenseResouceName.PolicyTemplate);
            return usageTracker != null ? usageTracker.usageCount : -1;
        }

        return -1;
    }

    /// <summary>
    /// Counts non-template records with a positive profileId whose hold reason is OldLicense or
    /// LicenseExceeded; any failure is logged and yields 0.
    /// </summary>
    public static int GetOnholdPoliciesCount()
    {
        try
        {
            var parentCriteria = new Conjunction();
            parentCriteria.Add(Restrictions.Gt("profileId", 0));
            parentCriteria.Add(Restrictions.Eq("isTemplate", false));
            parentCriteria.Add(Restrictions.In("onHoldReason",
                new object[]
                {
                    (int)OnHoldTime.OldLicense,
                    (int)OnHoldTime.LicenseExceeded
                }));
            var policies = DBService.FetchDatabaseItems<NotifierTemplate>(parentCriteria).ToList();
            if (policies != null) return policies.Count;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return 0;
    }

    /// <summary>
    /// Returns a dictionary with "available" holding the raw limit result (so -1 can appear) and
    /// "consumed" from GetReminderUsageCount, which can also be -1.
    /// </summary>
    public static object GetReminderLimitInfo()
    {
        var respMap = new Dictionary<string, object>();

        respMap["available"] = (int)CpiLicenseInfo.CheckResourceLimit(
            typeof(ReminderLicensing).FullName,
            (int)LicenseResouceName.Reminder,
            MicroserviceContext.GetCurrentContext().GetCurrentProductId());
        respMap["consumed"] = GetReminderUsageCount();
        return respMap;
    }

    public static object GetTemplateLimitInfo()
    {
        var respMap = new Dictionary<string, object>();
        respMap["available"] = (int)CpiLicenseInfo.CheckResourceLimit(
            typeof(ReminderLicensing).FullName,
            (int)LicenseResouceName.PolicyTemplate,
            MicroserviceContext.GetCurrentContext().GetCurrentProductId());
        respMap["consumed"] = GetTemplateUsageCount();
        return respMap;
    }

    /// <summary>
    /// Runs in three steps whose order matters: policies matching the configured on-hold filter
    /// rule are put on hold with OldLicense; deployed policies whose profileType and profileId pair
    /// is mapped to the current service are loaded; then the active ones are updated again, and
    /// only if the template limit has room are the inactive ones (minus those just put on hold)
    /// updated as well, oldest creationTime first.
    /// </summary>
    public static void CheckPoliciesForHoldStatus()
    {
        var type = typeof(NotifierTemplate);
        var criteria = new Conjunction();
        var cacheInfo = ConfigurationProfileCache.GetConfigByClassType(type.FullName);
        CustomFilterHelper.SetCustomFilterCriteria(null, PropertyDescriptorCollectionCache.Get(type), criteria, type,
            cacheInfo.onHoldFilterRule, true);
        var onholdSources = ConfigurationProfileInfo.GetOnholdSource<NotifierTemplate>(criteria);

        if (onholdSources != null)
            foreach (var nSource in onholdSources)
                NTemplateHandler.UpdatePolicyStatus(nSource, false, OnHoldTime.OldLicense);

        var searchCriteria = new Conjunction();

        // The subquery projects ManagementProfileType and ManagementProfileId together, so a
        // policy matches only when both values pair up with one mapping row for the current
        // service.
        var subQuery = DetachedCriteria
            .For<ConfigurationProfileServiceIdMap>()
            .Add(Restrictions.Eq("ServiceId", MicroserviceContext.GetCurrentContext().GetCurrentProductId()))
            .SetProjection(Projections.ProjectionList()
                .Add(Projections.Property("ManagementProfileType"))
                .Add(Projections.Property("ManagementProfileId"))
            );

        var multiSubQuery = new MultiPropertiesSubqueryExpression(new[] { "profileType", "profileId" }, "in", subQuery);
        searchCriteria.Add(multiSubQuery);

        var policies = NTemplateHandler.GetDeployedPolicies(null, false, searchCriteria);

        var exisitingActives = policies.Where(x => x.isActive).ToList();
        foreach (var policy in exisitingActives) NTemplateHandler.UpdatePolicyStatus(policy, true, OnHoldTime.InActive);

        if (CheckTemplateLimitAvailable())
        {
            // Excluding the sources put on hold above keeps this loop from turning them straight
            // back on; a null source list is replaced by an empty one.
            var nonActives = policies.Where(x => !x.isActive).Except(onholdSources ?? new List<NotifierTemplate>());
            var activablePolicies = nonActives.OrderBy(x => x.creationTime).ToList();

            foreach (var policy in activablePolicies)
                NTemplateHandler.UpdatePolicyStatus(policy, true, OnHoldTime.InActive);
        }
    }

    /// <summary>
    /// Only the Reminder resource type triggers action; the ForProduct scope makes
    /// GetDeployedPolicies run for the resource's own service. The method always returns null.
    /// </summary>
    public virtual object OnLimitExceededAsync(ResourceInfo resourceInfo)
    {
        if (resourceInfo.resourceType.EqualsAnyOf((int)LicenseResouceName.Reminder))
            using (MicroserviceContext.ForProduct(resourceInfo.serviceId))
            {
                var policies = NTemplateHandler.GetDeployedPolicies();
                foreach (var policy in policies)
                    NTemplateHandler.UpdatePolicyStatus(policy, false, OnHoldTime.LicenseExceeded);
            }

        return null;
    }

    public static void OnLicenseActivate(int serviceId)
    {
        try
        {
            var featurePack = GetReminderFeaturePack(serviceId);
            var templateFeaturePack = GetTemplateFeaturePack(serviceId);
            // The template tracker is written before the reminder tracker; if either feature pack
            // lookup or tracker update throws, the remaining steps, including the hold-status
            // check, are skipped and the error is only logged.
            CpiLicensing.CreateUpdateUsageTracker<ReminderLicensing>(
                templateFeaturePack.usageLimit, serviceId, (int)LicenseResouceName.PolicyTemplate);
            CpiLicensing.CreateUpdateUsageTracker<ReminderLicensing>(
                featurePack.usageLimit, serviceId, (int)LicenseResouceName.Reminder);
            CheckPoliciesForHoldStatus();
        }
        catch (Exception e)
        {
            Log.Exception(e, "Failed to update reminder license resource.");
        }
    }
}
