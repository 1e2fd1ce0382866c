/*
 * Narrows audit workloads, sync jobs and application permissions to the microservices enabled for
 * a tenant. Tenant 0, or a tenant with the root Office365 service enabled, gets everything
 * unchanged. Otherwise the plugin's raw configuration lists are matched against the tenant's
 * enabled service ids. These lists hold AuditLogWorkloadConfig and ServiceAppPermissionConfig
 * entries. The workload methods share GetAllowedWorkloadTypeForTenant. ApplyServiceAppPermission
 * also repairs the tenant's module flags in the scope cache before building the permission list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Microsoft.Graph.Models;

namespace Zalmevan.Office365.Office365Microservices;

public class Office365DelegatedFeaturesLookup : MicroServiceDelegatedFeaturesLookup
{
    public override void OnActivatingService(int scopeType, int scopeId, List<MicroserviceInfo> services)
    {
    }

    public override void OnDeActivatingService(int scopeType, int scopeId, List<MicroserviceInfo> services)
    {
    }

    public static readonly WellKnownOffice365Microservice RootProduct = WellKnownOffice365Microservice.Office365;

    /// <summary>
    /// Reloads the Office365 plugin configuration on every read, and the setter discards
    /// assignments.
    /// </summary>
    public static IReadOnlyDictionary<Type, List<object>> rawConfig
    {
        get => GetRawConfig(Plugin.Office365);
        private set { }
    }

    public static List<AuditBackgroundSyncInfo> GetAllowedAuditBackgroundSyncInfosForTenant(
        int tenantId, List<AuditBackgroundSyncInfo> auditBackgroundSyncInfos)
    {
        List<int> enabledServices = GetEnabledMicroserviceItems(Office365DelegationControl.Tenant.id, tenantId).Select(x => x.ServiceId).ToList();

        //supervisor tenant, and - "non - MT version" -> all are allowed
        if (tenantId == 0 || enabledServices.Any(x => x == (int)WellKnownOffice365Microservice.Office365))
        {
            return auditBackgroundSyncInfos;
        }

        // Keeps only the sync entries whose workload type is allowed; an empty allowed list yields
        // an empty result.
        var allowedWorkload = GetAllowedWorkloadTypeForTenant(tenantId);
        return auditBackgroundSyncInfos.Where(x => allowedWorkload.Contains(x.WorkloadType)).ToList();
    }

    public static List<AuditLogWorkloadType> GetAllowedWorkloadTypeForTenant(int tenantId)
    {
        List<int> enabledServices = GetEnabledMicroserviceItems(Office365DelegationControl.Tenant.id, tenantId).Select(x => x.ServiceId).ToList();

        List<AuditLogWorkloadType> auditWorkloadTypes = new List<AuditLogWorkloadType>();
        List<object> auditLogWorkloadConfigs = rawConfig[typeof(AuditLogWorkloadConfig)];

        if (auditLogWorkloadConfigs == null)
        {
            Log.Error(nameof(AuditLogWorkloadConfig) + " not found");
        }
        else
        {
            var configs = auditLogWorkloadConfigs.Select(x => (AuditLogWorkloadConfig)x).ToList();
            foreach (var config in configs)
            {
                if (enabledServices.Contains(config.ServiceId))
                {
                    // Workload names that do not parse into the enum are skipped without logging.
                    // Two services naming the same workload add it twice.
                    if (Enum.TryParse(config.WorkloadType, out AuditLogWorkloadType auditLogWorkloadEnumParsed))
                    {
                        auditWorkloadTypes.Add(auditLogWorkloadEnumParsed);
                    }
                }
            }
        }
        return auditWorkloadTypes;
    }

    public static Dictionary<string, List<AuditLogRecordType>> GetAuditWorkLoadTypeForEnabledMicroservice(int tenantId, Dictionary<string, List<AuditLogRecordType>> auditWorkLoadsWithRecordTypes)
    {
        List<int> enabledServices = GetEnabledMicroserviceItems(Office365DelegationControl.Tenant.id, tenantId).Select(x => x.ServiceId).ToList();

        //supervisor tenant, and - "non - MT version" -> all are allowed
        if (tenantId == 0 || enabledServices.Any(x => x == (int)WellKnownOffice365Microservice.Office365))
        {
            return auditWorkLoadsWithRecordTypes;
        }

        Dictionary<string, List<AuditLogRecordType>> auditWorkLoads = new Dictionary<string, List<AuditLogRecordType>>();
        var allowedWorkload = GetAllowedWorkloadTypeForTenant(tenantId);

        foreach (var workload in allowedWorkload)
        {
            // Every allowed workload's name must be a key of the input dictionary, since the
            // Dictionary indexer throws on a missing key; repeated workloads just overwrite the
            // same entry.
            auditWorkLoads[GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(workload)] = auditWorkLoadsWithRecordTypes[GetAuditLogWorkLoad.GetAuditWorkLoadNameByEnum(workload)];
        }

        return auditWorkLoads;
    }

    /// <summary>
    /// Builds the tenant's permissions from configuration entries for enabled services, this
    /// application and the tenant's modules. When anything matches, the passed sequence is replaced
    /// rather than merged.
    /// </summary>
    public static void ApplyServiceAppPermission(int tenantId, ServiceApplicationName appName, ref IEnumerable<RequiredResourceAccess> permissions)
    {
        List<RequiredResourceAccess> permissionsToAdd = new();
        List<RequiredResourceAccess> permissionsToRemove = new();

        List<object> appPermissionConfigs = rawConfig[typeof(ServiceAppPermissionConfig)];

        var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
        // Tenants flagged for AdvancedReporting get that module bit, and every tenant gets
        // CommonMode. The cache is written once, only when a bit was added, and before the
        // configuration is checked.
        bool isModuleUpdated = false;
        //If AdvancedReporting module is not present then add AdvancedReporting and CommonMode modules 
        if (!((Office365ModuleType)tenantInfo.enabledModules).HasFlag(Office365ModuleType.AdvancedReporting) && tenantInfo.AdvancedReporting)
        {
            tenantInfo.enabledModules |= (long)Office365ModuleType.AdvancedReporting;
            isModuleUpdated = true;
        }
        if (!((Office365ModuleType)tenantInfo.enabledModules).HasFlag(Office365ModuleType.CommonMode))
        {
            tenantInfo.enabledModules |= (long)Office365ModuleType.CommonMode;
            isModuleUpdated = true;
        }
        if (isModuleUpdated) ScopeInfoCache<TenantInfo>.Update(tenantInfo);

        var enabledModules = (Office365ModuleType)tenantInfo.enabledModules;

        if (appPermissionConfigs == null)
        {
            Log.Error($"{typeof(ServiceAppPermissionConfig)} not found");
            return;
        }

        List<ServiceAppPermissionConfig> serviceAppPermissions = appPermissionConfigs.Select(x => (ServiceAppPermissionConfig)x).ToList();
        if (serviceAppPermissions == null || serviceAppPermissions.Count == 0) return;

        var enabledServices = GetEnabledMicroserviceItems(Office365DelegationControl.Tenant.id, tenantId).Select(x => x.ServiceId).ToList();

        foreach (var serviceAppPermission in serviceAppPermissions)
        {
            if (enabledServices.Contains(serviceAppPermission.ServiceId) && serviceAppPermission.serviceAppEnum == appName)
            {
                // An entry whose module type is zero matches every tenant, because HasFlag of zero
                // is always true.
                if (enabledModules.HasFlag(serviceAppPermission.office365ModuleType))
                {
                    List<RequiredResourceAccess> rras = null;

                    // Each entry goes to the add or remove list, grouped by resource app id, with
                    // access ids kept unique inside each group.
                    if (serviceAppPermission.ToAdd)
                    {
                        rras = permissionsToAdd;
                    }
                    else
                    {
                        rras = permissionsToRemove;
                    }

                    if (!rras.Any(x => x.ResourceAppId == serviceAppPermission.ResourceAppId))
                        rras.Add(new RequiredResourceAccess { ResourceAppId = serviceAppPermission.ResourceAppId, ResourceAccess = new List<ResourceAccess>() });

                    var rr = rras.First(x => x.ResourceAppId == serviceAppPermission.ResourceAppId);

                    if (!rr.ResourceAccess.Any(x => x.Id == serviceAppPermission.ResourceAccessId))
                    {
                        // Copies the access list, appends to the copy, and assigns the copy back
                        // to the group.
                        var resourceAccess = new List<ResourceAccess>(rr.ResourceAccess);
                        resourceAccess.Add(new ResourceAccess { Id = serviceAppPermission.ResourceAccessId, Type = serviceAppPermission.Type });
                        rr.ResourceAccess = resourceAccess;
                    }
                }
            }
        }

        // With no matching entries, the caller's permissions stay as they were.
        if (permissionsToAdd.Any() || permissionsToRemove.Any())
        {
            //Clone first
            List<RequiredResourceAccess> clonedPermission = new();
            // The result contains only additions, minus any access id also listed for removal
            // under the same app. For example, adding A{1,2} and removing A{2} gives A{1};
            // removals alone give an empty list.
            foreach (var reqResourceAccess in permissionsToAdd)
            {
                if (!clonedPermission.Any(x => x.ResourceAppId == reqResourceAccess.ResourceAppId))
                    clonedPermission.Add(new RequiredResourceAccess { ResourceAppId = reqResourceAccess.ResourceAppId, ResourceAccess = new List<ResourceAccess>() });

                var clonedRra = clonedPermission.First(x => x.ResourceAppId == reqResourceAccess.ResourceAppId);
                // The empty fallback has a null access list, so the condition below treats it as
                // removing nothing.
                var removePermission = permissionsToRemove.FirstOrDefault(x => x.ResourceAppId == reqResourceAccess.ResourceAppId) ?? new RequiredResourceAccess();
                foreach (var resourceAccess in reqResourceAccess.ResourceAccess)
                {
                    if ((removePermission?.ResourceAccess == null ||
                         !removePermission.ResourceAccess.Any(x => x.Id == resourceAccess.Id)) &&
                        !clonedRra.ResourceAccess.Any(x => x.Id == resourceAccess.Id))
                    {
                        var resourceAccess1 = new List<ResourceAccess>(clonedRra.ResourceAccess);
                        resourceAccess1.Add(new ResourceAccess { Id = resourceAccess.Id, Type = resourceAccess.Type });
                        clonedRra.ResourceAccess = resourceAccess1;
                    }
                }
            }

            permissions = clonedPermission;
        }
    }

    /// <summary>
    /// True when the root Office365 service is enabled, or when the three-argument overload reports
    /// the sync job type enabled for this tenant.
    /// </summary>
    public static bool IsEnabledForSync(int tenantId, string syncJobType)
    {
        if (IsServiceEnabled(Office365DelegationControl.Tenant.id, tenantId, (int)WellKnownOffice365Microservice.Office365) ||
            IsEnabledForSync(Office365DelegationControl.Tenant.id, tenantId, syncJobType))
            return true;

        return false;
    }
}
